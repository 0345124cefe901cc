namespace KNmHmdemBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContract(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmHmdemWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IKNmHmdemWCF
    {
        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmHmdemWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmHmdemWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmHmdemWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmHmdemWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_GetParams", ReplyAction="http://kactus/IKNmHmdemWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmHmdemWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AS_Execute", ReplyAction="http://kactus/IKNmHmdemWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/ProgramLogin", ReplyAction="http://kactus/IKNmHmdemWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/Generic", ReplyAction="http://kactus/IKNmHmdemWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmHmdemWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmHmdemWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmHmdemWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/GenerarRMT", ReplyAction="http://kactus/IKNmHmdemWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmHmdemWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [System.ServiceModel.OperationContract(Action="http://kactus/IKNmHmdemWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmHmdemWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
