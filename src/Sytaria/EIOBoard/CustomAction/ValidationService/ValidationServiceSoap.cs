namespace Sytaria.EIOBoard.CustomAction.ValidationService {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://licensing.example/", ConfigurationName="ValidationService.ValidationServiceSoap")]
    public interface ValidationServiceSoap {
        
        [OperationContractAttribute(Action="http://licensing.example/ValidateKey", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        string ValidateKey(string userData);
        
        [OperationContractAttribute(Action="http://licensing.example/ValidateKeyEx", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        string ValidateKeyEx(string userData, int interfaceSys);
        
        [OperationContractAttribute(Action="http://licensing.example/AddInstallStatus", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        long AddInstallStatus(string userData);
        
        [OperationContractAttribute(Action="http://licensing.example/AddInstallStatusEx", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        long AddInstallStatusEx(string userData, int interfaceSys);
        
        [OperationContractAttribute(Action="http://licensing.example/UpdateInstallStatus", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        void UpdateInstallStatus(string statusSys, string status);
        
        [OperationContractAttribute(Action="http://licensing.example/UpdateInstallMACStatus", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        void UpdateInstallMACStatus(string mac, string status);
        
        [OperationContractAttribute(Action="http://licensing.example/UpdateInstallMACStatusEx", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        void UpdateInstallMACStatusEx(string mac, string status, int interfaceSys);
        
        [OperationContractAttribute(Action="http://licensing.example/GetTrialDaysLeft", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetTrialDaysLeft(string mac, int interfaceSys);
        
        [OperationContractAttribute(Action="http://licensing.example/InsertUpdateTrialStatus", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        string InsertUpdateTrialStatus(string userData, int interfaceSys, string installStatus);
    }
}
