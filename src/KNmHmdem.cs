/*
 * Exposes a COM object that serves Midas IAppServer calls and the IProgramGateway operations by
 * forwarding each one to a session-based WCF channel of type IKNmHmdemWCF. Set_Appserver must run
 * first: it stores host and port and builds the channel. ProgramLogin keeps its input so that
 * InicializaServer can later rebuild the channel and log in again. Each method converts COM
 * variants such as DBNull or single values into the object arrays the contract expects, and turns
 * faults, timeouts and other errors into COMException. On a CommunicationException several methods
 * reconnect through InicializaServer and retry the call once, while the others only report the
 * failure.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;
using KNmHmdemBD.ServiceReference;
using KactusDiscovery;

namespace KNmHmdemBD
{
    [ComVisible(true)]
    [Guid("89F2C5C2-1DF6-4D70-A188-DB5608AE578B")]
    [ProgId("KNmHmdemBD.KNmHmdem")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmHmdem : IAppServer, IProgramGateway, IDisposable
    {   
        /// <summary>
        /// Appended after the exception type name when a timeout or, in several methods, a
        /// communication failure is reported; some methods put no separator before it and others
        /// put two spaces.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Channel every call goes through; it is null until Set_Appserver runs, so an earlier call
        /// fails with a NullReferenceException that the general handler wraps in a COMException.
        /// </summary>
        private IKNmHmdemWCF com;
        /// <summary>
        /// Last login input, saved by ProgramLogin and replayed by InicializaServer after a
        /// reconnect.
        /// </summary>
        private Object g_data_in;
        /// <summary>
        /// This field and the next receive the outputs of a replayed login; only the error text is
        /// read, as the message of the exception thrown when that login returns 1.
        /// </summary>
        private Object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Kept together with the port so InicializaServer can rebuild the channel to the same
        /// endpoint.
        /// </summary>
        private string g_host;
        private string g_port;

        public KNmHmdem()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the saved host and port and repeats the last login; only a
        /// result of 1 is raised as a failure. ProgramLogin's own handlers return 0 for
        /// communication and timeout errors, so those cases do not throw here and the caller goes
        /// on to its retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Sets the endpoint and replaces the channel; the host and port saved here are also what
        /// InicializaServer reconnects to.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
           g_host = host;
           g_port = port;
           // Aborts the previous channel, which a reconnect finds broken, before replacing it.
           if (this.com != null) ((IClientChannel)this.com).Abort();
           // ServiceWrapper supplies the typed channel, which is cast to IClientChannel wherever
           // it must be aborted or closed.
           this.com = new ServiceWrapper<IKNmHmdemWCF>(host, port).Channel;
        }

        /// <summary>
        /// Applies a Delta through the service; a null result is handed back to the COM caller as
        /// DBNull.Value, on the first try and on the retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return System.DBNull.Value;
                return result;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and logs in again, then sends the update once more; an exception from
                // this retry is not caught by the handlers below and leaves the method unwrapped.
                InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return System.DBNull.Value;
                return result;
            }
            catch (TimeoutException e)
            {
                // The server may have applied the Delta before the reply timed out, so it is not
                // resent.
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                // Other errors carry the exception type name directly followed by its message,
                // with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments first: a null CommandText becomes an empty string, and
        /// Params is always sent as an object array, wrapping a single value. For example Params =
        /// 5 is sent as {5}, and DBNull is sent as {""}.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";
            Object[] arrparams;
            if (Params is System.Object[]) arrparams = (Object[])Params;
            else { arrparams = new Object[1]; arrparams[0] = Params; }
            try
            {
                
                Object records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrparams, ref OwnerData);
                // Params is reset to an empty string after each successful call, so the arrparams
                // array passed by reference to the service is not handed back to the caller.
                Params = "";
                return records;
            }
            catch (FaultException e)
            {

                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                Object records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrparams, ref OwnerData);
                Params = "";
                return records;
            }
            catch (TimeoutException)
            {
                // Unlike the other AS_ methods, a timeout here is handled like a communication
                // failure: reconnect, log in again and request the records once more.
                InicializaServer();
                Object records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrparams, ref OwnerData);
                Params = "";
                return records;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] arrdata;
            // Any non-DBNull Data is cast to an object array before the try block, so a value of
            // another type raises InvalidCastException to the caller unwrapped; DBNull is sent as
            // {""}.
            if (!(Data is System.DBNull)) arrdata = (Object[])Data;
            else { arrdata = new Object[1]; arrdata[0] = ""; }            
            try
            {
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (FaultException e)
            {

                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and repeats the request once; a failure of this retry is not wrapped.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Follows the same pattern as the other AS_ methods: a fault gives its message, a
        /// communication failure reconnects and retries once, and a timeout is reported.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {

                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// OwnerData is passed by reference so the service's value reaches the caller, on the first
        /// call and on the retry after a reconnect.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Unlike the other AS_ methods, a communication failure is not retried here; it is
        /// reported with the exception's own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }


        /// <summary>
        /// Saves the login input before the call, so a later reconnect replays it even when this
        /// login fails.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                // A non-array input throws InvalidCastException, which the last handler wraps in a
                // COMException.
                Object[] arrDatos_LogIN = (Object[])p_data_in;
                Object[] arrDatos_PROGRAMA;
                int res = com.ProgramLogin(arrDatos_LogIN, out arrDatos_PROGRAMA, out p_txtError);
                p_data_out = arrDatos_PROGRAMA;
                return res;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Communication and timeout errors are returned rather than thrown: result 0, the
                // message in p_txtError and a boxed 0 in p_data_out.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            Object[] values;
            // DBNull input is sent as {""}; any other non-array value fails the cast before the
            // try block and escapes unwrapped.
            if (pDataIN is System.DBNull) { values = new Object[1]; values[0] = ""; }
            else values = (Object[])pDataIN;
            try
            {
                Object[] arrDataOUT;
                int res = com.Generic(values, out arrDataOUT);
                pDataOUT = arrDataOUT;
                return res;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Communication failures are reported with the inactivity message instead of being
                // retried.
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// This method and the following ones up to AsignaEmpresa never reconnect, and they
        /// separate the type name from the message with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();

            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);

            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try block, so a non-array argument is reported as a
                // COMException that names InvalidCastException.
                Object[] arrprograma = (Object[])pArrPrograma;
                Object[] arrDataOUT;
                com.BuscarPathProgramaArreglo(arrprograma, pStParams, pStTipUsua, pStCodUsua, out arrDataOUT);
                pDataOUT = arrDataOUT;

            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                Object[] values = (Object[])pDataIN;
                return com.GenerarRMT(values);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                Object[] values = (Object[])pDataIN;
                com.AsignaEmpresa(values);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Reconnects and retries once on communication failures. A timeout is reported, not
        /// retried, because the statement may have run before the reply timed out.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                Object[] values= (Object[])pDataIN;
                Object[] Valores_OUT;
                int Valor=com.EjecutarSQL(values,out Valores_OUT,out pStError);
                pDataOUT=Valores_OUT;
                return Valor;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                // The array is cast again because the locals of the try block are out of scope
                // here; both out parameters are assigned only by this retry's call.
                Object[] values= (Object[])pDataIN;
                Object[] Valores_OUT;
                int Valor=com.EjecutarSQL(values,out Valores_OUT,out pStError);
                pDataOUT=Valores_OUT;
                return Valor;
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead, and so is a
        /// channel whose Close fails.
        /// </summary>
        public void Dispose()
        {
            // There is nothing to release if Set_Appserver never ran.
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    try
                    {
                        ((IClientChannel)com).Close();
                    }
                    catch
                    {
                        ((IClientChannel)com).Abort();
                        // Rethrows the Close failure after aborting, so the caller of Dispose
                        // still sees it.
                        throw;
                    }
                }
            }
        }
    }
}
