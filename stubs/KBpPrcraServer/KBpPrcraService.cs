// The stand-in application server's answers: one instance per connection, that is one session.
// Every answer is computed from the call and the session: the calls echo what they were given after
// the session's user and company.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using KBpPrcraBD.ServiceReference;

namespace KBpPrcraServer
{
    public class KBpPrcraService : IKBpPrcraWCF
    {
        readonly string providers;
        readonly Dictionary<string, object[]> processes = new Dictionary<string, object[]>();
        string user;
        object company;

        public KBpPrcraService(string providers)
        {
            this.providers = providers;
        }

        object[] Echo(params object[] given)
        {
            if (user == null) throw new FaultException("No hay sesión: ingrese primero con ProgramLogin");
            object[] answer = new object[given.Length + 2];
            answer[0] = user;
            answer[1] = company;
            given.CopyTo(answer, 2);
            return answer;
        }

        object[] Provider(string providerName, params object[] given)
        {
            object[] answer = Echo(given);
            if (Array.IndexOf(providers.Split(','), providerName) < 0) throw new FaultException("Proveedor desconocido: " + providerName);
            return answer;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN[0] as string;
            if (string.IsNullOrEmpty(name))
            {
                pDataOUT = null;
                pStError = "Usuario no válido";
                return 1;
            }
            user = name;
            pDataOUT = Echo();
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Echo();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = Echo(pDataIN);
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Echo();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Echo(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = Echo(pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Echo();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = Echo(pDataIN);
            pStError = "";
            if (!string.IsNullOrEmpty(pDataIN[0] as string)) return 0;
            pDataOUT = null;
            pStError = "Sentencia SQL vacía";
            return 1;
        }

        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            pDataOut = Echo(pDataIn);
            pStError = "";
            processes[(string)pDataIn[0]] = pDataIn;
            return 0;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Echo();
            object[] started;
            if (!processes.TryGetValue(pDataIn[0] as string ?? "", out started))
            {
                pDataOut = null;
                pStError = "Proceso desconocido: " + pDataIn[0];
                return 1;
            }
            pDataOut = Echo(started);
            pStError = "";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            Echo();
            return providers;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = Count;
            return Provider(ProviderName, ProviderName, Options, CommandText, Params, OwnerData);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Provider(ProviderName, ProviderName, OwnerData);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object[] answer = Provider(ProviderName, ProviderName, Delta, MaxErrors, OwnerData);
            ErrorCount = 0;
            return Delta == null ? null : answer;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Provider(ProviderName, ProviderName, Row, RequestType, OwnerData);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Provider(ProviderName, ProviderName, Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = Provider(ProviderName, ProviderName, CommandText, Params);
        }
    }
}
