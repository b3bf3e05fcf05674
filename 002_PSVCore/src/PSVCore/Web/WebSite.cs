/*
 * Describes a web site by protocol, host and port and builds URLs for it. The base class stores
 * either an IP address or a server name, depending on the constructor. IISWebSite adds an Id and
 * description and compares by Id. EWSWebSite is a loopback HTTP site that compares by port.
 * ServerType is overridden by each subclass.
 */
using System;
using System.DirectoryServices;
using System.Net;


namespace PSVCore.Web
{
    public class WebSite
    {
        private WebProtocol _Protocol;
        private IPAddress _Address;
        private string _ServerName;
        private ushort _Port;

        public WebSite(WebProtocol protocol, IPAddress address, ushort port)
        {
            this._Protocol = protocol;
            // A null address becomes IPAddress.Loopback, which GetUrl then turns into "localhost".
            this._Address = address ?? IPAddress.Loopback;
            this._Port = port;
        }

        public WebSite(WebProtocol protocol, string serverName, ushort port)
        {
            this._Protocol = protocol;
            // The server-name constructor leaves the address null. GetUrl uses ServerName first,
            // so the address is not read for such sites.
            this._ServerName = (!String.IsNullOrEmpty(serverName) ? serverName : "localhost");
            this._Port = port;
        }

        public WebProtocol Protocol
        {
            get { return this._Protocol; }
        }

        public virtual IPAddress Address
        {
            get { return this._Address; }
        }

        public string ServerName
        {
            get { return this._ServerName; }
        }

        public ushort Port
        {
            get { return this._Port; }
        }

        public virtual WebServerType ServerType
        {
            // Each subclass overrides this; the base class has no server type.
            get { throw new NotSupportedException("The base WebSite class is not associated with a server type."); }
        }

        public string GetUrl(string relativePath)
        {
            return Protocol.ToString().ToLowerInvariant()
                + "://"
                + (!String.IsNullOrEmpty(ServerName) ? ServerName : ((Address != IPAddress.Loopback)
                    ? Address.ToString() : "localhost"))
                + (((Protocol == WebProtocol.HTTP && Port != 80) || (Protocol == WebProtocol.HTTPS && Port != 443))
                    ? ":" + Port : String.Empty)
                + (!String.IsNullOrEmpty(relativePath) ? "/" + relativePath.Trim().RemoveLeading("/") : String.Empty);
        }

        public string GetUrl(string relativePath, bool getExternalAddress)
        {
            string serverName = (!String.IsNullOrEmpty(ServerName) ? ServerName : ((Address != IPAddress.Loopback)
                    ? Address.ToString() : "localhost"));
            // Only a host that resolves to "localhost" is replaced, so the URL can be used from
            // other machines.
            if (getExternalAddress && serverName.ToLowerInvariant() == "localhost")
                serverName = GetExternalAddress();

            return Protocol.ToString().ToLowerInvariant()
                + "://" + serverName
                + (((Protocol == WebProtocol.HTTP && Port != 80) || (Protocol == WebProtocol.HTTPS && Port != 443))
                    ? ":" + Port : String.Empty)
                + (!String.IsNullOrEmpty(relativePath) ? "/" + relativePath.Trim().RemoveLeading("/") : String.Empty);
        }

        private static string GetExternalAddress()
        {
            // Gets the proper host-name of the local machine.
            string SrvHostName = System.Net.Dns.GetHostName();

            // Retrieves IPv4 & IPv6 Addresses from the specified Host
            System.Net.IPHostEntry IPEntry = System.Net.Dns.GetHostByName(SrvHostName);
            // Gets the internal IP Address from the IP Address List (First Value).
            System.Net.IPAddress[] SrvIPAddresses = IPEntry.AddressList;
            if (SrvIPAddresses != null && SrvIPAddresses.Length > 0) {
                return SrvIPAddresses[0].ToString();
            } else {
                return "127.0.0.1";
            }
        }
    }

    public class IISWebSite : WebSite
    {
        private string _Id;
        private string _Description;

        public IISWebSite(string id, string description, IPAddress address, WebProtocol protocol, ushort port)
            : base(protocol, address, port)
        {
            this._Id = id;
            this._Description = description;
        }

        public string Id
        {
            get { return this._Id; }
        }

        public string Description
        {
            get { return this._Description; }
        }

        public override WebServerType ServerType
        {
            get { return WebServerType.IIS; }
        }

        public override bool Equals(object obj)
        {
            IISWebSite objT = (obj as IISWebSite);
            // An IISWebSite is equal to another with the same Id or to a string equal to its Id.
            // GetHashCode also uses Id, so hashed collections agree with this.
            return ((objT != null && objT.Id == this.Id) || (this.Id == (obj as string)));
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override string ToString()
        {
            return this.Description;
        }
    }

    public class EWSWebSite : WebSite
    {
        public EWSWebSite(ushort port)
            : base(WebProtocol.HTTP, IPAddress.Loopback, port) { }

        public override WebServerType ServerType
        {
            get { return WebServerType.EWS; }
        }

        public override bool Equals(object obj)
        {
            EWSWebSite objT = (obj as EWSWebSite);
            // This is equal to another EWSWebSite with the same port, a boxed int with that value,
            // or the port written as a decimal string, such as "8080" for port 8080.
            return ((objT != null && objT.Port == this.Port) || ((obj is int) && ((int)obj == this.Port) || ((this.Port.ToString() == (obj as string)))));
        }

        public override int GetHashCode()
        {
            return this.Port.GetHashCode();
        }
    }
}
