using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

#pragma warning disable 1591

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="DCRMPluginLicenseIService")]
public interface DCRMPluginLicenseIService
{
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid);

    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid);
    

    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);

    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);
}


[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class DCRMPluginLicenseIServiceClient : System.ServiceModel.ClientBase<DCRMPluginLicenseIService>, DCRMPluginLicenseIService
{
    public DCRMPluginLicenseIServiceClient()
    {
    }
    
    public DCRMPluginLicenseIServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName)
    {
    }
    
    public DCRMPluginLicenseIServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress)
    {
    }
    
    public DCRMPluginLicenseIServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress)
    {
    }
    
    public DCRMPluginLicenseIServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress)
    {
    }
    
    public string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid)
    {
        return base.Channel.AddPluginLicenseKey(encryptedData, templicensekey, crmzoneid);
    }
    
    public System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid)
    {
        return base.Channel.AddPluginLicenseKeyAsync(encryptedData, templicensekey, crmzoneid);
    }

    public string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
    {
        return base.Channel.GetLicenseKey(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }
    
    public System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
    {
        return base.Channel.GetLicenseKeyAsync(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }
}
#pragma warning restore 1591
