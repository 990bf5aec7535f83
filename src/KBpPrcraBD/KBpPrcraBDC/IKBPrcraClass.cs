/*
 * Declares the COM-visible interface for login, generic calls, SQL execution, processing and the
 * server date. In the shown implementation, Set_Appserver must be called before any other member,
 * because it builds the service channel.
 */
using System;
using Midas;
using System.Runtime.InteropServices;

namespace KBpPrcraBD
{
    /// <summary>
    /// This fixed GUID is the interface identity that COM clients bind to, so changing it breaks
    /// existing registrations.
    /// </summary>
    [ComVisible(true), GuidAttribute("AE7F9670-A5FF-4684-BABA-23FA0F0FA7E1")]

    public interface IKBpPrcra
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
    }
}
