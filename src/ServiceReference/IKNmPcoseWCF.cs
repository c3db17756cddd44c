/*
 * Declares the client side of the sessionful WCF contract that KNmPcose forwards to. Each member
 * mirrors a COM-facing method, with object[] where the COM side has object, and out and ref values
 * return in the reply message. Because SessionMode is Required, each channel carries its own
 * session, so a channel opened by Set_Appserver does not share the previous session, and the
 * reconnect path in KNmPcose replays the login on it.
 */
namespace KNmPcoseBD.ServiceReference {
    using System;
    
    
    /// <summary>
    /// An endpoint in the client configuration binds to this interface through ConfigurationName.
    /// The namespace prefixes every Action below, so the service must use the same names for
    /// messages to match. A binding without session support is rejected.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmPcoseWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IKNmPcoseWCF {
        
        /// <summary>
        /// ServiceKnownType(object[]) lets the serializer carry an object array where a parameter
        /// or result is typed object, as Delta, OwnerData and the return value are here.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmPcoseWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is ref object[] here, so AS_GetRecords wraps a single value into a one-element
        /// array first.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmPcoseWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmPcoseWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        /// <summary>
        /// Unlike the other operations returning object, this one has no object[] known-type
        /// attribute.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmPcoseWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_GetParams", ReplyAction="http://kactus/IKNmPcoseWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmPcoseWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        /// <summary>
        /// Params is ref object here, so AS_Execute forwards it without wrapping.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AS_Execute", ReplyAction="http://kactus/IKNmPcoseWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// KNmPcose treats a result of 1 from this operation as a rejected login.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/ProgramLogin", ReplyAction="http://kactus/IKNmPcoseWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/Generic", ReplyAction="http://kactus/IKNmPcoseWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// Neither this operation nor ActualizarSalidas has a known-type attribute, since they
        /// exchange only a DateTime or a string.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmPcoseWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmPcoseWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmPcoseWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/GenerarRMT", ReplyAction="http://kactus/IKNmPcoseWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmPcoseWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// After a reconnect, EjecutarSQL in KNmPcose can send this operation a second time.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPcoseWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmPcoseWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
