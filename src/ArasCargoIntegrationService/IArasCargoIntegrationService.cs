namespace Opencart_Pazaryeri_Entegrasyonu.ArasCargoIntegrationService
{
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ArasCargoIntegrationService.IArasCargoIntegrationService", SessionMode=System.ServiceModel.SessionMode.NotAllowed)]
    public interface IArasCargoIntegrationService
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryDS", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryDSResponse")]
        System.Data.DataSet GetQueryDS(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryDS", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryDSResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetQueryDSAsync(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryXML", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryXMLResponse")]
        string GetQueryXML(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryXML", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryXMLResponse")]
        System.Threading.Tasks.Task<string> GetQueryXMLAsync(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryJSON", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryJSONResponse")]
        string GetQueryJSON(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/GetQueryJSON", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/GetQueryJSONResponse")]
        System.Threading.Tasks.Task<string> GetQueryJSONAsync(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/SetDataXML", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/SetDataXMLResponse")]
        string SetDataXML(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/SetDataXML", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/SetDataXMLResponse")]
        System.Threading.Tasks.Task<string> SetDataXMLAsync(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/CallCourier", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/CallCourierResponse")]
        CallCourierReturn CallCourier(string loginInfo, string queryInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IArasCargoIntegrationService/CallCourier", ReplyAction="http://tempuri.org/IArasCargoIntegrationService/CallCourierResponse")]
        System.Threading.Tasks.Task<CallCourierReturn> CallCourierAsync(string loginInfo, string queryInfo);
    }
}
