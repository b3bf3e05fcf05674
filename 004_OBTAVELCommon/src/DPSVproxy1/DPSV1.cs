/*
 * Client proxy for a SOAP web service with three operations. Each operation has a blocking call
 * plus a Begin/End pair for asynchronous use. Every call goes through the inherited
 * SoapHttpClientProtocol Invoke or BeginInvoke, which sends the argument array as a wrapped
 * document/literal request and returns the response parts as an object array. Element 0 of that
 * array is the string return value, and later elements carry by-reference parameters back in
 * declaration order. The methods copy those elements into their ref arguments. Calls share nothing
 * apart from inherited connection settings such as Url.
 */
namespace DPSVproxy1 {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Data;
    
    
    /// <summary>
    /// Each public method maps to one operation of the DPSVSoap binding, named by the SOAP action
    /// in its attribute.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DPSVSoap", Namespace="http://fleetwatch.example/")]
    public class DPSV1 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Defaults to a local endpoint; assign Url after construction to call a different server.
        /// </summary>
        public DPSV1() {
            this.Url = "http://localhost/obtavel210/dpsv.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetwatch.example/DistributedData", RequestNamespace="http://fleetwatch.example/", ResponseNamespace="http://fleetwatch.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DistributedData(ref System.Data.DataSet Data) {
            // The argument array must follow the service's parameter order, because the request is
            // built from it by position.
            object[] results = this.Invoke("DistributedData", new object[] {
                        Data});
            // results[1] is the DataSet as sent back by the service, and it replaces the caller's
            // reference.
            Data = ((System.Data.DataSet)(results[1]));
            return System.Convert.ToString(results[0]);
        }
        
        /// <summary>
        /// Only input values go out here; the DataSet returned by the service is obtained by
        /// passing this method's IAsyncResult to EndDistributedData.
        /// </summary>
        public System.IAsyncResult BeginDistributedData(System.Data.DataSet Data, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("DistributedData", new object[] {
                        Data}, callback, asyncState);
        }
        
        public string EndDistributedData(System.IAsyncResult asyncResult, ref System.Data.DataSet Data) {
            object[] results = this.EndInvoke(asyncResult);
            Data = ((System.Data.DataSet)(results[1]));
            return System.Convert.ToString(results[0]);
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetwatch.example/SendData", RequestNamespace="http://fleetwatch.example/", ResponseNamespace="http://fleetwatch.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SendData(string FromSiteName, System.Xml.XmlDocument Data, string Signature) {
            // SendData has no by-reference parameters, so only results[0], the string reply, is
            // read back.
            object[] results = this.Invoke("SendData", new object[] {
                        FromSiteName,
                        Data,
                        Signature});
            return System.Convert.ToString(results[0]);
        }
        
        public System.IAsyncResult BeginSendData(string FromSiteName, System.Xml.XmlDocument Data, string Signature, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SendData", new object[] {
                        FromSiteName,
                        Data,
                        Signature}, callback, asyncState);
        }
        
        public string EndSendData(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return System.Convert.ToString(results[0]);
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://fleetwatch.example/DistribData", RequestNamespace="http://fleetwatch.example/", ResponseNamespace="http://fleetwatch.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DistribData(ref string OBTAVELData, ref string Signature) {
            // Both strings travel both ways: results[1] and results[2] overwrite OBTAVELData and
            // Signature with the service's reply.
            object[] results = this.Invoke("DistribData", new object[] {
                        OBTAVELData,
                        Signature});
            OBTAVELData = System.Convert.ToString(results[1]);
            Signature = System.Convert.ToString(results[2]);
            return System.Convert.ToString(results[0]);
        }
        
        public System.IAsyncResult BeginDistribData(string OBTAVELData, string Signature, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("DistribData", new object[] {
                        OBTAVELData,
                        Signature}, callback, asyncState);
        }
        
        /// <summary>
        /// Mirrors DistribData: results[0] is returned, and the next two elements replace the ref
        /// arguments in declaration order.
        /// </summary>
        public string EndDistribData(System.IAsyncResult asyncResult, ref string OBTAVELData, ref string Signature) {
            object[] results = this.EndInvoke(asyncResult);
            OBTAVELData = System.Convert.ToString(results[1]);
            Signature = System.Convert.ToString(results[2]);
            return System.Convert.ToString(results[0]);
        }
    }
}
