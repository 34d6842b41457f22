/*
 * Exposes a WCF session service to COM clients. Every call goes through one channel held in `com`.
 * Each method turns COM-style arguments (DBNull, single values, boxed arrays) into the `object[]`
 * shapes the service contract expects, forwards the call, and converts WCF failures into
 * `COMException`. `Set_Appserver` must run before any other call because `com` starts as null.
 * `ProgramLogin` saves its input so that `InicializaServer` can rebuild the channel and log in
 * again, and some methods then retry their call once after a communication failure or timeout.
 * `Dispose` closes the channel, or aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Net.Security;
using KactusDiscovery;

namespace AppServerBridge
{
    /// <summary>
    /// COM-visible contract with a fixed GUID. COM clients bind to the order and signatures of
    /// these members, so changing them breaks callers that are already compiled against it.
    /// </summary>
    [ComVisible(true)]
    [Guid("E8F84CDA-ADFA-421C-A1C1-398BA496049E")]
    public interface IAppServerProxy
    {
        void Set_Appserver(string server, string service);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// `AutoDual` generates a dual interface from the class's own public members, and the `ProgId`
    /// lets late-bound COM clients create the object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("4D07B46D-9B27-4ADC-BA27-249AFE5BCEE9")]
    [ProgId("KNmMEmGtBD.KNmMEmGt")]
    public class AppServerProxy : IAppServerProxy, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed session-expiry text that some catch blocks append to the exception type name in
        /// place of the original exception message.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Service channel created by `Set_Appserver`; it stays null until then. A call made before
        /// that fails inside the try block and reaches the caller as a `COMException` that names
        /// `NullReferenceException`.
        /// </summary>
        ServiceReference.IAppServerService com = null;
        /// <summary>
        /// Last login input given to `ProgramLogin`; `InicializaServer` replays it to restore the
        /// server session after the channel is rebuilt.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output of the replayed login; nothing in this class reads it afterwards.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from the replayed login; it becomes the `COMException` message when that
        /// login returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Server and service from the last `Set_Appserver` call, kept so `InicializaServer` can
        /// build a fresh channel to the same endpoint.
        /// </summary>
        private string g_server;
        private string g_service;

        public AppServerProxy()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the saved endpoint, then logs in again with the saved login
        /// data. `ProgramLogin` turns transport failures and timeouts into a return of 0, and only
        /// a result of 1 throws here. So if the re-login cannot reach the server, this method
        /// returns normally and the caller's retry then fails on the new channel.
        /// </summary>
        void InicializaServer()
        {
            this.Set_Appserver(g_server, g_service);
            int resultado = this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (resultado == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }


        /// <summary>
        /// Forwards a delta to the service. The catch order matters because `FaultException`
        /// derives from `CommunicationException`: a service-side fault is wrapped without a retry,
        /// while a transport failure or timeout re-logs in and repeats the call once. Anything
        /// thrown by the retry leaves the catch block unwrapped.
        /// </summary>
        public object AS_ApplyUpdates(
                                        string ProviderName,
                                        object Delta, int MaxErrors,
                                        out int ErrorCount,
                                        ref object OwnerData)
        {
            try
            {
                object resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result goes back as `DBNull.Value`, so the COM caller receives a Null
                // variant instead of an empty one.
                if (resultado == null)
                    return DBNull.Value;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                object resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return DBNull.Value;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return DBNull.Value;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before the call. A null `CommandText` becomes "". `Params`
        /// goes through two steps: DBNull becomes "" and is then wrapped, giving `{""}`. A scalar
        /// such as 5 becomes `{5}`, and an existing `object[]` passes through as is. Transport
        /// failures and timeouts trigger one re-login and retry.
        /// </summary>
        public object AS_GetRecords(
                                        string ProviderName,
                                        int Count,
                                        out int RecsOut,
                                        int Options,
                                        string CommandText,
                                        ref object Params,
                                         ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            if (Params is System.DBNull)
                Params = "";

            object[] arParams;
            if (Params is object[] && !(Params is System.DBNull))
                arParams = (object[])Params;
            else
            {
                arParams = new object[1];
                arParams[0] = Params;
            }
            try
            {
                object resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                // Resets the caller's `Params` to "", so the array the service hands back through
                // `ref` is not returned to COM.
                Params = "";
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                object resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// `Data` must be DBNull or an `object[]`. The cast runs outside the try block, so any
        /// other value reaches the caller as `InvalidCastException` rather than `COMException`.
        /// DBNull is sent as `{""}`. Only transport failures get a re-login and retry; a timeout is
        /// reported with the session-expiry text.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arParams;
            if (!(Data is System.DBNull))
                arParams = (object[])Data;
            else
            {
                arParams = new object[1];
                arParams[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, arParams);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arParams);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same failure mapping as `AS_DataRequest`: a fault is wrapped with its message, a
        /// communication failure triggers one re-login and retry, and a timeout is reported as the
        /// type name plus the session-expiry text.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Passes `OwnerData` by reference to the service, so the service's changes to it reach the
        /// COM caller. The retry and timeout handling match `AS_GetProviderNames`.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request with no argument conversion; `Row` goes to the service as it is.
        /// Failures are handled as in `AS_GetParams`.
        /// </summary>
        public object AS_RowRequest(
                                    string ProviderName,
                                    object Row,
                                    int RequestType,
                                    ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never retries. A communication failure is wrapped with its own message instead of
        /// triggering a re-login. `Params` is passed straight through without the DBNull or array
        /// conversion that `AS_GetRecords` applies.
        /// </summary>
        public void AS_Execute(
                                string ProviderName,
                                string CommandText,
                                ref object Params,
                                ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Saves the endpoint for later rebuilds, then replaces `com` with the `Channel` of a new
        /// `ServiceWrapper` built from the same two values.
        /// </summary>
        public void Set_Appserver(string server, string service)
        {
            g_server = server;
            g_service = service;
            com = new ServiceWrapper<ServiceReference.IAppServerService>(server, service).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A WCF channel in the Faulted state cannot be closed gracefully, because `Close` throws
        /// in that state, so it is aborted instead. The casts work because WCF client channels
        /// implement `IClientChannel`.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();
            }
        }

        /// <summary>
        /// Stores the input before casting it, so `InicializaServer` replays exactly what the
        /// caller passed. The input must be an `object[]`; any other value ends in a `COMException`
        /// through the general catch. A transport failure or timeout does not throw. Instead it
        /// returns 0, sets `p_data_out` to a boxed 0 and puts the exception message in
        /// `p_txtError`.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arParams = (object[])p_data_in;
                object[] o_data_out;
                int resultado = com.ProgramLogin(arParams, out o_data_out, out p_txtError);
                p_data_out = o_data_out;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

        }

        /// <summary>
        /// DBNull input is sent as `{""}`. Any other non-array input fails at a cast outside the
        /// try block, so it surfaces as `InvalidCastException`. There is no retry. A transport
        /// failure or timeout becomes the exception type name joined directly to the session-expiry
        /// text, with no separator between them.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arParams;
            if (pDataIN is System.DBNull)
            {
                arParams = new object[1];
                arParams[0] = "";
            }
            else
                arParams = (object[])pDataIN;
            try
            {
                object[] o_data_out;
                int resultado = com.Generic(arParams, out o_data_out);
                pDataOUT = o_data_out;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's `DateTime` unchanged. Transport failures and timeouts become the
        /// type name, two spaces and the session-expiry text, with no retry.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the program code as it is. Errors map the same way as in `BuscarFechaServidor`.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast to `object[]` happens inside the try block, so invalid `pArrPrograma` input
        /// comes back as a `COMException` naming `InvalidCastException`. The service's output array
        /// is passed back as an `object`.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arParams = (object[])pArrPrograma;
                object[] o_data_out;
                com.BuscarPathProgramaArreglo(arParams, pStParams, pStTipUsua, pStCodUsua, out o_data_out);
                pDataOUT = o_data_out;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Input must be an `object[]`. Returns the service's integer result, and errors map the
        /// same way as in `BuscarFechaServidor`.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arParams = (object[])pDataIN;
                return com.GenerarRMT(arParams);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input array to the service and returns nothing. Errors map the same way as in
        /// `GenerarRMT`.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arParams = (object[])pDataIN;
                com.AsignaEmpresa(arParams);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Behaves like `ProgramLogin` on success and passes the service's error text back through
        /// `pStError`. A transport failure or timeout triggers one re-login, then a repeat of the
        /// cast and the call. Any exception from that repeat leaves the catch block unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arParams = (object[])pDataIN;
                object[] o_data_out;
                int resultado = com.EjecutarSQL(arParams, out o_data_out, out pStError);
                pDataOUT = o_data_out;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                object[] arParams = (object[])pDataIN;
                object[] o_data_out;
                int resultado = com.EjecutarSQL(arParams, out o_data_out, out pStError);
                pDataOUT = o_data_out;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] arParams = (object[])pDataIN;
                object[] o_data_out;
                int resultado = com.EjecutarSQL(arParams, out o_data_out, out pStError);
                pDataOUT = o_data_out;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

    }
}
