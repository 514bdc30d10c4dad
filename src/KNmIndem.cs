/*
 * Exposes a remote session-based WCF service to COM clients, forwarding each COM call to the
 * channel and turning every failure into a COMException. Set_Appserver must run first: it keeps
 * its two values and builds the channel, and until then `com` is null, so every call fails with a
 * wrapped NullReferenceException. ProgramLogin keeps its input, so InicializaServer can rebuild
 * the channel and log in again with the same data. Some methods react to a CommunicationException
 * by calling InicializaServer and repeating the call once. Others only report it to the caller
 * using the inactivity message.
 */
using Midas;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmIndemBD.ServiceReference;
using KactusDiscovery;

namespace KNmIndemBD
{
    /// <summary>
    /// With AutoDual, COM clients can bind to every public member of the class through a generated
    /// class interface, as well as through IKNmIndem.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("9CF8ABC9-0315-4AA6-AC5C-B433AC50D915")]
    [ProgId("KNmIndemBD.KNmIndem")]
    public class KNmIndem : IKNmIndem, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the session-based service; it is replaced on every reconnect, and the earlier
        /// channel is aborted.
        /// </summary>
        private IKNmIndemWCF com = null;
        /// <summary>
        /// Appended to the exception type name when a call times out, and in some methods when
        /// communication fails. With no separator the message reads "System.TimeoutException"
        /// followed directly by this text; other methods put two spaces between them.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Input of the most recent ProgramLogin call, replayed by InicializaServer when it logs in
        /// again after a reconnect.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of the re-login done by InicializaServer; it is not passed back to
        /// any caller.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text from the re-login, used as the COMException message when that login returns
        /// 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// The two values given to the last Set_Appserver call, kept so InicializaServer can
        /// rebuild the channel against the same service.
        /// </summary>
        string g_valueA;
        string g_valueB;

        public KNmIndem()
        {

        }

        /// <summary>
        /// Rebuilds the channel and logs in again; it assumes Set_Appserver and ProgramLogin have
        /// already stored their inputs. Only a return of 1 counts as failure; any other login
        /// result lets the caller go on to repeat its call.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            // ProgramLogin swallows CommunicationException and TimeoutException and returns 1 for
            // them, so a failed re-login is reported here like any other login failure.
            int i = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (i == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// The values are stored before the channel is replaced, so a later reconnect uses these
        /// values and not earlier ones.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;            
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The channel is cast to IClientChannel in Abort and Dispose, so the proxy returned by
            // ServiceWrapper.Channel has to implement that interface.
            com = new ServiceWrapper<IKNmIndemWCF>(valueA,valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IKNmSistema_WCF Members

        /// <summary>
        /// FaultException derives from CommunicationException, so its catch must come first;
        /// otherwise a service-side fault would start a reconnect and retry. TimeoutException is
        /// not a CommunicationException and has its own branch.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object ovalue;
            try
            {
                ovalue = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ovalue == null)
                {
                    // COM interop marshals DBNull.Value as a VT_NULL variant, so the COM client
                    // gets a null variant instead of an empty object.
                    return DBNull.Value;
                }                
            }
            catch (FaultException ex)
            {
                // Fault messages are passed through as they are, without the exception type name
                // that the other branches add.
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                // Reconnect and retry once. Anything thrown by InicializaServer or by the retry is
                // raised inside this catch block, so it reaches the caller unwrapped instead of
                // going through the later catch clauses.
                InicializaServer();
                ovalue = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ovalue == null)
                {
                    return DBNull.Value;
                }
            }
            catch(TimeoutException e)
            {
                // The server may have applied the updates before the timeout, so they are not sent
                // again; the caller gets the inactivity message, as with AS_DataRequest.
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            return ovalue;
        }

        /// <summary>
        /// Normalises COM-style inputs before calling the service. Afterwards it sets Params to ""
        /// and does not hand the server's array back. Unlike the other AS_ methods, it also
        /// reconnects and retries after a timeout.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            //validacion para cuando vienen nulos
            if (CommandText == null)
            {
                // A null string becomes "", so the service always receives a CommandText value.
                CommandText = "";
            }
            if (Params is System.DBNull)
            {
                // DBNull becomes "", and the wrapping step below turns it into { "" }. For
                // example, Params = 5 is sent as { 5 }, and an object[] is sent as it is.
                Params = "";
            }
            object[] olst;
            // A single scalar parameter is wrapped as { value } so the contract always receives an
            // array.
            if (Params is object[])
            {
                olst = (object[])Params;
            }
            else
            {
                olst = new object[1];
                olst[0] = Params;
            }
            object ovalue;
            try
            {
                ovalue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref olst, ref OwnerData);                
                // The caller's ref Params is cleared on success; any values the service wrote into
                // olst are not copied back.
                Params = "";
                return ovalue;
            }
            catch (FaultException ex)
            {                
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                ovalue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref olst, ref OwnerData);
                Params = "";
                return ovalue;
            }
            catch(TimeoutException)
            {
                // A timeout is handled like a lost connection here: the server is re-initialised
                // and the read is repeated once.
                InicializaServer();
                ovalue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref olst, ref OwnerData);
                Params = "";
                return ovalue;
            }
            catch (Exception e)
            {                
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data that is not DBNull is cast to object[]. This cast happens before the try, so a
        /// non-array value raises InvalidCastException directly to the caller. DBNull is sent as {
        /// "" }.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] olst;
            if (!(Data is System.DBNull))
            {
                olst = (object[])Data;
            }
            else
            {
                olst = new object[1];
                olst[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, olst);
            }
            catch (FaultException ex)
            {                
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                // The retry sends the same olst array as the first attempt.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, olst);
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern: a fault keeps its message, a lost connection gets one
        /// reconnect and retry, and a timeout reports the inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {                
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by ref both times, so after a successful retry the caller sees the
        /// value written by the second call.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {                
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Follows the same reconnect-and-retry pattern as AS_GetParams, with Row and RequestType
        /// passed through unchanged.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Does not reconnect or retry: a lost connection is reported using the
        /// CommunicationException's own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException cex)
            {
                throw new COMException(cex.Message);
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }        

        #endregion

        /// <summary>
        /// Stores the input before calling the service, so later reconnects replay this data even
        /// when this login fails. The int returned by the service is passed through unchanged.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] pdata_out;
                // The cast to object[] is inside the try, so a non-array input ends up as a
                // COMException from the last catch.
                int i = com.ProgramLogin((object[])p_data_in, out pdata_out, out p_txtError);
                p_data_out = pdata_out;
                return i;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Connection failures are reported as a failed login, through the return value and
                // p_txtError instead of throwing.
                p_data_out = 0;
                // p_data_out becomes the boxed integer 0, not an array, whenever the connection
                // fails.
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception e)
            {
                // Unlike most other methods, this branch uses only the message, without the
                // exception type name.
                throw new COMException(e.Message);
            }
        }
        

        /// <summary>
        /// DBNull input is sent as { "" }, as in AS_DataRequest, and any other input is cast to
        /// object[]. A lost connection gets no retry and is reported with the inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] olst;
            if (pDataIN is System.DBNull)
            {
                olst = new object[1];
                olst[0] = "";
            }
            else
            {
                olst = (object[])pDataIN;
            }
            try
            {
                object[] pdataout;
                int iout = com.Generic(olst, out pdataout);
                pDataOUT = pdataout;
                return iout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException cex)
            {
                // A communication failure is reported with the same text as a timeout, so the COM
                // client sees both as an expired session.
                throw new COMException(cex.GetType().FullName + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the DateTime produced by the service, with no local conversion. Failures put two
        /// spaces between the type name and the message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the single string to the service and has no result. It follows the same error
        /// mapping as BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]; the array the service returns is handed back through
        /// pDataOUT as a plain object.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pdata;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pdata);
                pDataOUT = pdata;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Passes the service's int result straight through. A non-array pDataIN fails the cast
        /// inside the try and is wrapped by the last catch.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends pDataIN as an object[]; nothing is returned.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch(TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// pdataout is declared outside the try so the first attempt and the retry after
        /// reconnecting can both fill it.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pdataout;
            try
            {
                int i = com.EjecutarSQL((object[])pDataIN, out pdataout, out pStError);
                pDataOUT = pdataout;
                return i;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                // The retry sends the same array as the first attempt.
                int i = com.EjecutarSQL((object[])pDataIN, out pdataout, out pStError);
                pDataOUT = pdataout;
                return i;

            }
            catch(TimeoutException ex)
            {
                // The server may have run the statement before the timeout, so it is not run again.
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Closing a channel that is already Faulted throws in WCF, so a faulted channel is aborted
        /// instead. Any other state gets an orderly Close.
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
    }

    /// <summary>
    /// COM interface for the non-AS_ methods; the AS_ methods are reached through IAppServer and
    /// the class interface.
    /// </summary>
    [Guid("7BB85651-7E15-4C18-B57A-871082C60AC0"), ComVisible(true)]
    public interface IKNmIndem
    {
        void Set_Appserver(string valueA, string valueB);

        /// <summary>
        /// The implementation returns 1, along with the exception message, when the connection
        /// fails or times out; other values come from the service.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        /// <summary>
        /// pStError is filled by the service. Connection and timeout failures arrive as
        /// COMException, not through pStError.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
