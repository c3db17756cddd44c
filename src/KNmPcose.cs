/*
 * Exposes a COM object that forwards Midas application-server calls and a set of program calls to
 * a sessionful WCF service, turning COM variants into object arrays and WCF failures into
 * COMException. Set_Appserver must run first: it opens the channel held in com and stores the
 * endpoint values, while ProgramLogin stores the last accepted login payload. InicializaServer
 * uses those cached values to rebuild the channel and replay the login when a call hits a
 * communication failure, and then most AS_ methods and EjecutarSQL retry once. The remaining
 * methods report the failure without reconnecting. Dispose closes the channel, or aborts it when
 * it is faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel;
using KactusDiscovery;

namespace KNmPcoseBD
{
    /// <summary>
    /// AutoDual generates a dual class interface, so COM clients can reach every public member, the
    /// Midas and IDisposable ones included, through the class itself. COM clients create it by the
    /// ProgId.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("2673BC7F-4534-4841-BF48-6B1CE0E71121")]
    [ComVisible(true)]
    [ProgId("KNmPcoseBD.KNmPcose")]
    public class KNmPcose : KNmPcoseBD.IKNmPcose, Midas.IAppServer, IDisposable
    {
        
        /// <summary>
        /// Channel proxy to the WCF service. It is null until Set_Appserver runs, so any earlier
        /// call fails inside its try block with a NullReferenceException, which the generic catch
        /// turns into a COMException. Set_Appserver replaces it on each reconnect.
        /// </summary>
        ServiceReference.IKNmPcoseWCF com;
        /// <summary>
        /// Appended after the exception's type name when a timeout or communication failure is
        /// reported, so the COM caller sees, for example, System.TimeoutException followed by this
        /// text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        #region  CODIGO TEMPORAL
        /// <summary>
        /// Last login payload the server did not reject. ProgramLogin sets it and InicializaServer
        /// replays it. It stays null until a login returns something other than 1.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These receive the outputs of the replayed login in InicializaServer, and g_Txterror
        /// becomes the text of the COMException thrown when that replay fails.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint values from the last Set_Appserver call, reused to open a replacement channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;
        #endregion
        /// <summary>
        /// COM creation uses this parameterless constructor, and it opens no channel.
        /// </summary>
        public KNmPcose()
        {
        }
        /// <summary>
        /// Rebuilds the channel from the cached endpoint values and then replays the cached login
        /// on it, so Set_Appserver must have run before. It is called only from catch blocks, so
        /// its COMException goes straight to the COM caller and the interrupted call is not
        /// retried.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);

            // A result of 1 is a failed login. A lost connection during the replay returns 0 with
            // the integer 0 in g_data_out, so that is thrown too and no retry runs without a login.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
            {
                throw new COMException(g_Txterror);
            }
        }
        #region IAppServer Members

        /// <summary>
        /// A communication failure triggers exactly one reconnect and retry. The retry runs outside
        /// any try block, so a second failure reaches the COM caller as the raw exception rather
        /// than a COMException. A timeout is not retried, since the server may already have
        /// applied the updates; it is reported with the inactivity message.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which COM interop marshals as a Null variant
                // rather than an Empty one.
                return o == null ? DBNull.Value : o;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must come
                // before that one. The compiler rejects the reverse order, and with it a server
                // fault would trigger a reconnect. Only the server's message is passed on.
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return o == null ? DBNull.Value : o;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // A null com channel ends here as a NullReferenceException, reported with its full
                // type name as a prefix.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }       
        
        }

        /// <summary>
        /// The contract takes Params as an object array, so the COM arguments are normalized before
        /// the call. Both a communication failure and a timeout reconnect and retry once. The retry
        /// is unguarded, so a second failure reaches the COM caller raw.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null) CommandText = "";
            // DBNull is replaced by an empty string before wrapping, so it travels as a
            // one-element array holding an empty string. For example, Params = 5 becomes {5},
            // DBNull becomes {""}, and an existing object array is sent as it is.
            if (Params is DBNull) Params = "";
            object[] varparams;
            if (Params is object[])
                varparams = (object[])Params;
            else
            {
                varparams = new object[1];
                varparams[0] = Params;
            }
            try
            {
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref varparams, ref OwnerData);
                // The ref Params handed back to the COM caller is always an empty string, and
                // nothing the service wrote into varparams is copied into it.
                Params = "";
                return o;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref varparams, ref OwnerData);
                Params = "";
                return o;
            }
            catch (TimeoutException ex)
            {
                // Unlike AS_ApplyUpdates, a timeout here also reconnects and repeats the read.
                InicializaServer();
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref varparams, ref OwnerData);
                Params = "";
                return o;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] data2;
            // Any Data that is not DBNull must be an object array. This cast runs outside the try
            // block, so another type reaches the COM caller as a raw InvalidCastException. DBNull
            // is sent as a one-element array holding an empty string.
            if (!(Data is DBNull))
                data2 = (object[])Data;
            else
            {
                data2 = new object[1];
                data2[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, data2);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                // This is a single retry after reconnecting. Unlike AS_GetRecords, a timeout here is
                // not retried; it is reported with the inactivity message.
                return com.AS_DataRequest(ProviderName, data2);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Reconnects with the cached endpoint and login, then asks once more outside any
                // try block, so a second failure propagates raw.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // OwnerData receives the value from whichever attempt returns, since both attempts
                // pass it by reference.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // This is the same single reconnect and retry as AS_GetParams. Row is forwarded as
                // given, with no array conversion.
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // A communication failure is not retried here. It is reported with only the
                // exception's message, and the channel is left as it is for the next call.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// This stores the endpoint values for later reconnects and opens a new channel. The
        /// previous channel is aborted before it is replaced.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            // The cast works because WCF channel proxies implement IClientChannel. Abort releases
            // the channel at once, without the graceful close that throws on a faulted channel.
            if (com != null) ((IClientChannel)com).Abort();
            g_valueA = valueA;
            g_valueB = valueB;
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmPcoseWCF>(valueA, valueB).Channel;

        }

        /// <summary>
        /// Returns the service's code, where 1 marks a rejection. Communication failures and
        /// timeouts do not throw here. They return 0 with the integer 0 in p_data_out and the
        /// exception text in p_txtError, so a COM caller can tell them from a success only by
        /// p_data_out's type.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            object[] v_data_in;
            object[] v_data_out2;
            try
            {
                // The payload is cached only when the server does not reject it, so a later
                // reconnect replays the last accepted login. A value that is not an object array
                // ends in the generic catch as a COMException.
                v_data_in = (object[])p_data_in;
                int v_int = com.ProgramLogin(v_data_in, out v_data_out2, out p_txtError);
                if (v_int != 1) g_data_in = p_data_in;
                p_data_out = v_data_out2;
                return v_int;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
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
                // Unlike the other methods, errors reported here carry only their message, without
                // the type name.
                throw new COMException(ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }



        public void Dispose()
        {
            if (com != null)
            {
                // Close on a faulted channel throws, so a faulted channel is aborted instead.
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

        #region IKNmPcose Members


        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] varDatain2;
            // DBNull is sent as a one-element array holding an empty string. Any other value that
            // is not an array fails in the cast outside the try block and reaches the COM caller
            // as a raw InvalidCastException.
            if (pDataIN is System.DBNull)
            {
                varDatain2 = new object[1];
                varDatain2[0] = "";
            }
            else
                varDatain2 = (object[])pDataIN;

            try
            {

                object[] varDataout2;
                int intReturn = com.Generic(varDatain2, out varDataout2);
                pDataOUT = varDataout2;
                return intReturn;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Generic never reconnects. A communication failure is reported like a timeout,
                // with the inactivity message after the type name.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {

                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // From here on, reports put two spaces between the type name and the text. This
                // method and the ones after it, up to EjecutarSQL, leave a dropped channel in
                // place.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try block, so an argument that is not an array, DBNull
                // included, becomes a COMException naming InvalidCastException. DBNull gets no
                // substitution here, unlike in Generic.
                object[] pArrPrograma2 = (object[])pArrPrograma;
                object[] pDataOUT2;
                com.BuscarPathProgramaArreglo(pArrPrograma2, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);
                pDataOUT = pDataOUT2;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // As in BuscarPathProgramaArreglo, an argument that is not an array ends in the
                // generic catch as a COMException.
                object[] varDatain2 = (object[])pDataIN;

                return com.GenerarRMT(varDatain2);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The cast rule is the same as in GenerarRMT. The call returns nothing, so success
                // shows only as the absence of an exception.
                object[] varDatain2 = (object[])pDataIN;

                com.AsignaEmpresa(varDatain2);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        #region IKNmPcose Members


        /// <summary>
        /// A lost connection logs in again and runs the statement once more. The retry is not
        /// guarded, so its failure propagates raw. A statement that reached the server before the
        /// connection dropped can therefore run twice. A timeout is not retried, since the server
        /// may already have run the statement; it is reported with the inactivity message.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] varDatain2 = (object[])pDataIN;
                object[] varDataout2;
                int intReturn = com.EjecutarSQL(varDatain2, out varDataout2, out pStError);
                pDataOUT = varDataout2;
                return intReturn;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                // The array from the try block is out of scope here, so pDataIN is cast again.
                // This cast cannot fail, since the same object was already cast once.
                object[] varDatain2 = (object[])pDataIN;
                object[] varDataout2;
                int intReturn = com.EjecutarSQL(varDatain2, out varDataout2, out pStError);

                pDataOUT = varDataout2;
                return intReturn;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                // This catch also covers a pDataIN that is not an array, since the first cast is
                // inside the try block.
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
    }
}
