namespace OBTAVEL.Common.VELSAREXCustomService {
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="VELSAREXSoap", Namespace="http://fleetalerts.example/custom/")]
    public class VELSAREX : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback UserData4EmailAlertsOperationCompleted;
        
        private System.Threading.SendOrPostCallback VersionOperationCompleted;
        
        private System.Threading.SendOrPostCallback ProcessAlertsOperationCompleted;
        
        public VELSAREX(string sUrl) {
            this.Url = sUrl;
        }
        
        public event UserData4EmailAlertsCompletedEventHandler UserData4EmailAlertsCompleted;
        
        public event VersionCompletedEventHandler VersionCompleted;
        
        public event ProcessAlertsCompletedEventHandler ProcessAlertsCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetalerts.example/custom/UserData4EmailAlerts", RequestNamespace="http://fleetalerts.example/custom/", ResponseNamespace="http://fleetalerts.example/custom/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string UserData4EmailAlerts(string sLogin) {
            object[] results = this.Invoke("UserData4EmailAlerts", new object[] {
                        sLogin});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginUserData4EmailAlerts(string sLogin, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("UserData4EmailAlerts", new object[] {
                        sLogin}, callback, asyncState);
        }
        
        public string EndUserData4EmailAlerts(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        public void UserData4EmailAlertsAsync(string sLogin) {
            this.UserData4EmailAlertsAsync(sLogin, null);
        }
        
        public void UserData4EmailAlertsAsync(string sLogin, object userState) {
            if ((this.UserData4EmailAlertsOperationCompleted == null)) {
                this.UserData4EmailAlertsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnUserData4EmailAlertsOperationCompleted);
            }
            this.InvokeAsync("UserData4EmailAlerts", new object[] {
                        sLogin}, this.UserData4EmailAlertsOperationCompleted, userState);
        }
        
        private void OnUserData4EmailAlertsOperationCompleted(object arg) {
            if ((this.UserData4EmailAlertsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.UserData4EmailAlertsCompleted(this, new UserData4EmailAlertsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetalerts.example/custom/Version", RequestNamespace="http://fleetalerts.example/custom/", ResponseNamespace="http://fleetalerts.example/custom/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Version() {
            object[] results = this.Invoke("Version", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginVersion(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Version", new object[0], callback, asyncState);
        }
        
        public string EndVersion(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        public void VersionAsync() {
            this.VersionAsync(null);
        }
        
        public void VersionAsync(object userState) {
            if ((this.VersionOperationCompleted == null)) {
                this.VersionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnVersionOperationCompleted);
            }
            this.InvokeAsync("Version", new object[0], this.VersionOperationCompleted, userState);
        }
        
        private void OnVersionOperationCompleted(object arg) {
            if ((this.VersionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.VersionCompleted(this, new VersionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetalerts.example/custom/ProcessAlerts", RequestNamespace="http://fleetalerts.example/custom/", ResponseNamespace="http://fleetalerts.example/custom/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ProcessAlerts(AlertMessage am) {
            object[] results = this.Invoke("ProcessAlerts", new object[] {
                        am});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginProcessAlerts(AlertMessage am, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ProcessAlerts", new object[] {
                        am}, callback, asyncState);
        }
        
        public bool EndProcessAlerts(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        public void ProcessAlertsAsync(AlertMessage am) {
            this.ProcessAlertsAsync(am, null);
        }
        
        public void ProcessAlertsAsync(AlertMessage am, object userState) {
            if ((this.ProcessAlertsOperationCompleted == null)) {
                this.ProcessAlertsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnProcessAlertsOperationCompleted);
            }
            this.InvokeAsync("ProcessAlerts", new object[] {
                        am}, this.ProcessAlertsOperationCompleted, userState);
        }
        
        private void OnProcessAlertsOperationCompleted(object arg) {
            if ((this.ProcessAlertsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ProcessAlertsCompleted(this, new ProcessAlertsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class UserData4EmailAlertsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal UserData4EmailAlertsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class VersionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal VersionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ProcessAlertsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ProcessAlertsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
}
