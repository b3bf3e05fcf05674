namespace OBTAVEL.Common.VELSAREXCustomService
{
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.Web.Services;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void ProcessAlertsCompletedEventHandler(object sender, ProcessAlertsCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void UserData4EmailAlertsCompletedEventHandler(object sender, UserData4EmailAlertsCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void VersionCompletedEventHandler(object sender, VersionCompletedEventArgs e);
}
