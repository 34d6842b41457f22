using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using KactusDiscovery;

namespace AppServerBridge.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmMEmGtWCF", SessionMode = SessionMode.Required)]
    public interface IAppServerService
    {

        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(             string      ProviderName,
                                            object      Delta,
                                            int         MaxErrors,
                                            out int     ErrorCount,
                                            ref object  OwnerData);
        
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, 
                                            int Count, 
                                            out int RecsOut, 
                                            int Options, 
                                            string CommandText, 
                                            ref object[] Params, 
                                            ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, 
                                            object[] Data);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, 
                                            ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(               string ProviderName, 
                                            object Row, 
                                            int RequestType, 
                                            ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AS_Execute", ReplyAction = "http://kactus/IKNmMEmGtWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName,
                                            string CommandText,
                                            ref object Params,
                                            ref object OwnerData);


        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmMEmGtWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT,out string pStError );
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/Generic", ReplyAction = "http://kactus/IKNmMEmGtWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmMEmGtWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmMEmGtWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmMEmGtWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmMEmGtWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmMEmGtWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        [OperationContract(Action = "http://kactus/IKNmMEmGtWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmMEmGtWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
