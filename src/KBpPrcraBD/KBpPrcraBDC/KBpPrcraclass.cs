/*
 * Exposes a remote WCF service to COM clients by forwarding every IKBpPrcra and Midas IAppServer
 * call to the channel held in com and returning its result. .NET exceptions are turned into
 * COMException. Set_Appserver has to run first because it builds the channel from host and port,
 * and ProgramLogin then sends the login data and keeps it in g_data_in. When a call fails with a
 * CommunicationException or TimeoutException, several methods call InicializaServer, which
 * rebuilds the channel, replays the stored login and lets the method retry once. Other methods
 * report code 1 or throw instead. Dispose closes or aborts the current channel.
 */
using System;
using KactusDiscovery;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;

namespace KBpPrcraBD
{
    /// <summary>
    /// COM clients create this class through this ProgId and GUID, and AutoDual exposes its public
    /// methods for both early and late binding.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("KBpPrcraBD.KBpPrcra"), GuidAttribute("CBF45875-4F8D-4B20-B0CC-55C004390BAF")]
    
    public class KBpPrcra : IKBpPrcra, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// WCF channel that every call goes through. It is null until Set_Appserver runs, and
        /// InicializaServer replaces it with a new one.
        /// </summary>
        ServiceReference.IKBpPrcraWCF com;
        
        /// <summary>
        /// Login parameters from the last ProgramLogin, which InicializaServer replays when it
        /// reconnects.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        /// <summary>
        /// Inactivity text appended to the exception type name when a communication or timeout
        /// error is reported rather than retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Error text from the replayed login, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver, kept so that InicializaServer can rebuild the
        /// channel to the same endpoint.
        /// </summary>
        private string g_host;
        private string g_port;


        #region IAppServer Members

        /// <summary>
        /// Forwards the update delta to the service and, on a communication or timeout error,
        /// reconnects and calls again once. In every returning path a null result comes back as
        /// DBNull.Value, so the COM caller receives a null variant.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object objResult;
            try
            {
                objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (null == objResult)
                {
                    return DBNull.Value;
                }
                else
                {
                    return objResult;
                }
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {

                // Reconnect and log in again, then retry. An exception from InicializaServer or
                // from this second call is not caught by the sibling catch clauses and leaves the
                // method with its own type.
                InicializaServer();
                objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (null == objResult)
                {
                    return DBNull.Value;
                }
                else
                {
                    return objResult;
                }
            }
            catch (System.TimeoutException excTime)
            {
                InicializaServer();
                objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (null == objResult)
                {
                    return DBNull.Value;
                }
                else
                {
                    return objResult;
                }
            }
            catch (Exception e)
            {
                // Any other exception becomes a COMException whose message is the type name
                // followed directly by the original message.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments before calling the service: a null CommandText becomes an
        /// empty string, and Params is always sent as an object array.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";
            if (Params is DBNull) Params = "";
            object[] arParams;
            // An array is passed through as it is, and any other value is wrapped. For example,
            // Params = 5 becomes {5}, and a DBNull Params, already replaced by an empty string,
            // becomes {""}.
            if (Params is object[] && !(Params is DBNull))
            {
                arParams = (object[])Params;
            }
            else
            {
                arParams = new object[1];
                arParams[0] = Params;
            }

            object objResult;
            try
            {
                objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                // Params is reset to an empty string after the call, so values the service writes
                // back into arParams do not reach the caller.
                Params = "";
                return objResult;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // The retry runs on the fresh channel with the same normalised arguments.
                InicializaServer();
                objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                Params = "";
                return objResult;
            }
            catch (System.TimeoutException excTime)
            {

                InicializaServer();
                objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                Params = "";
                return objResult;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data must be an object array or DBNull. The cast sits outside the try, so any other
        /// value raises InvalidCastException directly rather than a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arData;
            if (!(Data is DBNull))
            {
                arData = (object[])Data;
            }
            else
            {
                // A DBNull Data is sent as the one-element array {""}.
                arData = new object[1];
                arData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arData);
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // Communication errors reconnect and retry once.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arData);
            }
            catch (System.TimeoutException excTime)
            {
                // A timeout here is not retried and is reported with the inactivity message.
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Uses the same handling as AS_DataRequest: it reconnects and retries only on
        /// communication errors.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {

                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Passes OwnerData through by reference. Communication errors reconnect and retry once,
        /// while timeouts throw.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {

                return com.AS_GetParams(ProviderName, ref OwnerData);


            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row goes to the service without any conversion, unlike Data in AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {


                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Nothing is retried here: communication errors are reported with their own message and
        /// timeouts with the inactivity message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion
        /// <summary>
        /// Rebuilds the channel from the stored host and port, then replays the login stored in
        /// g_data_in. ProgramLogin returns 1 on a communication or timeout failure, and that result
        /// aborts the reconnect with a COMException carrying the login error text. This depends on
        /// Set_Appserver having stored the host and port earlier.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) { throw new COMException(g_Txterror); }
        }

        /// <summary>
        /// Stores the host and port before building the channel, so a later reconnect targets the
        /// same endpoint. Calling this again replaces the current channel.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            com = new ServiceWrapper<KBpPrcraBD.ServiceReference.IKBpPrcraWCF>(host, port).Channel;
        }

        /// <summary>
        /// Stores p_data_in before the cast so that InicializaServer can replay it. A non-array
        /// argument fails inside the try and ends in the general catch as a COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arParametros = (object[])p_data_in;
                object[] plstrError;

                int intResultado = com.ProgramLogin(arParametros, out plstrError, out p_txtError);
                p_data_out = plstrError;
                return intResultado;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // Transport failures are not thrown here. p_data_out becomes the boxed integer 0,
                // the error text is returned, and the result 1 signals failure, which is what
                // InicializaServer checks for.
                p_data_out = 0;
                p_txtError = excComm.Message;
                return 1;
            }
            catch (System.TimeoutException excTime)
            {
                p_data_out = 0;
                p_txtError = excTime.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        #region IKBpPrcra Members
        /// <summary>
        /// A DBNull input is replaced by {""}. Any other value is cast outside the try, so a
        /// non-array argument raises InvalidCastException directly.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            if (pDataIN is DBNull)
            {
                object[] UPdataIN = new object[1];
                UPdataIN[0] = "";
                pDataIN = UPdataIN;
            }
            object[] pArrays = (object[])pDataIN;
            try
            {
                object[] parDataOut;
                int intResultado = com.Generic(pArrays, out parDataOut);
                pDataOUT = parDataOut;
                return intResultado;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // Neither communication nor timeout errors are retried; both throw with the
                // inactivity message.
                throw new COMException(excComm.GetType().FullName + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }



        /// <summary>
        /// Returns the service's date and time. Failures are not retried, and the messages put two
        /// spaces between the type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Sends the program code to the service and does not reconnect on failure.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName+ "  " + e.Message);
            }
        }

        /// <summary>
        /// pArrPrograma is cast inside the try, so a non-array argument ends as a COMException from
        /// the general catch. The service's output array is handed back through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT)
        {
            try
            {
                object[] pArrays = (object[])pArrPrograma;
                object[] ppDataOUT;
                com.BuscarPathProgramaArreglo(pArrays, pStParams, pStTipUsua, pStCodUsua, out ppDataOUT);
                pDataOUT = ppDataOUT;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer unchanged; transport failures throw instead of
        /// reconnecting.
        /// </summary>
        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                object[] pArrays = (object[])pDataIN;
                int intRetorno = com.GenerarRMT(pArrays);
                return intRetorno;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the array to the service without a result; transport failures throw instead of
        /// reconnecting.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                object[] pArrays = (object[])pDataIN;
                com.AsignaEmpresa(pArrays);
               
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                throw new COMException(excComm.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException excTime)
            {
                throw new COMException(excTime.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// On a communication or timeout error it reconnects and sends the same data once more.
        /// pStError is filled by whichever call completes.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out Object pDataOUT, out String pStError)
        {
            try
            {
                object[] pArrays = (object[])pDataIN;
                object[] ppDataOUT;
                int intResultado = com.EjecutarSQL(pArrays, out ppDataOUT, out pStError);
                pDataOUT = ppDataOUT;
                return intResultado;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // The retry casts pDataIN again. A second failure escapes these catch clauses and
                // leaves with its original exception type.
                InicializaServer();
                object[] arraysComm = (object[])pDataIN;
                object[] ppDataOUTComm;
                int intResultadoComm = com.EjecutarSQL(arraysComm, out ppDataOUTComm, out pStError);
                pDataOUT = ppDataOUTComm;
                return intResultadoComm;
            }
            catch (System.TimeoutException excTime)
            {
                InicializaServer();
                object[] arraysTimeo = (object[])pDataIN;
                object[] ppDataOUTTime;
                int intResultadoTime = com.EjecutarSQL(arraysTimeo, out ppDataOUTTime, out pStError);
                pDataOUT = ppDataOUTTime;
                return intResultadoTime;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Unlike EjecutarSQL, transport failures are not retried. The method returns 1 with the
        /// error text in pStError and the boxed integer 0 in pDataOut, the same convention
        /// ProgramLogin uses.
        /// </summary>
        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] pArrays = (object[])pDataIn;
                object[] ppDataOut;
                int intResultado = com.Procesar(pArrays, out ppDataOut, out pStError);
                pDataOut = ppDataOut;
                return intResultado;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                pDataOut = 0;
                pStError = excComm.Message;
                return 1;
            }
            catch (System.TimeoutException excTime)
            {
                pDataOut = 0;
                pStError = excTime.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Reconnects and retries once on communication or timeout errors, following the same
        /// pattern as EjecutarSQL.
        /// </summary>
        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] pArrays = (object[])pDataIn;
                object[] ppDataOut;
                int intResultado = com.Progreso(pArrays, out ppDataOut, out pStError);
                pDataOut = ppDataOut;
                return intResultado;
            }
            catch (System.ServiceModel.FaultException excFaul)
            {
                throw new COMException(excFaul.Message);
            }
            catch (System.ServiceModel.CommunicationException excComm)
            {
                // The retry uses the channel rebuilt by InicializaServer and re-casts pDataIn; an
                // error from it propagates unwrapped.
                InicializaServer();
                object[] pArraysComm = (object[])pDataIn;
                object[] ppDataOutComm;
                int intResultadoComm = com.Progreso(pArraysComm, out ppDataOutComm, out pStError);
                pDataOut = ppDataOutComm;
                return intResultadoComm;



            }
            catch (System.TimeoutException excTime)
            {
                InicializaServer();
                object[] pArraysTime= (object[])pDataIn;
                object[] ppDataOutTime;
                int intResultadoTime = com.Progreso(pArraysTime, out ppDataOutTime, out pStError);
                pDataOut = ppDataOutTime;
                return intResultadoTime;

            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion


        #region IDisposable Members

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// A faulted channel is aborted instead of closed, because Close on a faulted WCF channel
        /// throws. A null com, which means Set_Appserver never ran, is left alone.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }


        #endregion
    }
}
