/*
 * Gives callers a typed proxy for the licensing SOAP contract: it derives from WCF ClientBase and
 * implements the same interface, so each operation is passed straight to base.Channel, which
 * ClientBase builds from the endpoint chosen at construction. The constructors only decide where
 * that endpoint comes from. A failed call surfaces as an exception thrown from the channel, not as
 * a returned value.
 */
namespace Sytaria.EIOBoard.CustomAction.ValidationService {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ValidationServiceSoapClient : System.ServiceModel.ClientBase<Sytaria.EIOBoard.CustomAction.ValidationService.ValidationServiceSoap>, Sytaria.EIOBoard.CustomAction.ValidationService.ValidationServiceSoap {
        /// <summary>
        /// Takes endpoint settings from the application configuration for this contract, so a
        /// matching client endpoint entry must exist before the first call.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public ValidationServiceSoapClient() {
        }
        
        /// <summary>
        /// Picks the configuration entry by its name, for when several endpoints share this
        /// contract.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public ValidationServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// Keeps the named entry's binding but replaces its address with the given string, which
        /// must form an absolute URI.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public ValidationServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public ValidationServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Needs no configuration at all; the binding and address objects fully describe the
        /// endpoint.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public ValidationServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public string ValidateKey(string userData) {
            // Forwards unchanged; the service's string reply is returned as-is, with no checks
            // here.
            return base.Channel.ValidateKey(userData);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public string ValidateKeyEx(string userData, int interfaceSys) {
            return base.Channel.ValidateKeyEx(userData, interfaceSys);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public long AddInstallStatus(string userData) {
            return base.Channel.AddInstallStatus(userData);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public long AddInstallStatusEx(string userData, int interfaceSys) {
            // The long produced by the service is handed back untouched.
            return base.Channel.AddInstallStatusEx(userData, interfaceSys);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public void UpdateInstallStatus(string statusSys, string status) {
            // Returns nothing, yet the operation is not one-way, so the call waits for the reply
            // and a service fault raises an exception.
            base.Channel.UpdateInstallStatus(statusSys, status);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public void UpdateInstallMACStatus(string mac, string status) {
            base.Channel.UpdateInstallMACStatus(mac, status);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public void UpdateInstallMACStatusEx(string mac, string status, int interfaceSys) {
            base.Channel.UpdateInstallMACStatusEx(mac, status, interfaceSys);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public string GetTrialDaysLeft(string mac, int interfaceSys) {
            // The result comes back as text, not a number; any parsing is up to the caller.
            return base.Channel.GetTrialDaysLeft(mac, interfaceSys);
        }
        
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        public string InsertUpdateTrialStatus(string userData, int interfaceSys, string installStatus) {
            return base.Channel.InsertUpdateTrialStatus(userData, interfaceSys, installStatus);
        }
    }
}
