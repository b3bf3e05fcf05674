using System;
using Microsoft.Win32;

namespace PSVCore.Web
{
    /// <summary>
    /// HTTP proxy settings: auto-detect, proxy on or off, the proxy's address and port.
    /// </summary>
    public class HttpProxyConfig
    {
        private bool _AutoDetect;
        private bool _Enabled;
        private string _Address;
        private ushort _Port;

        public HttpProxyConfig(bool autoDetect, bool enabled, string address, ushort port)
        {
            _AutoDetect = autoDetect;
            _Enabled = enabled;
            _Address = address;
            _Port = port;
        }

        public bool AutoDetect { get { return _AutoDetect; } }
        public bool Enabled { get { return _Enabled; } }
        public string Address { get { return _Address; } }
        public ushort Port { get { return _Port; } }

        /// <summary> Auto-detect on, no proxy, port 80. </summary>
        public static HttpProxyConfig Default
        {
            get { return new HttpProxyConfig(true, false, String.Empty, 80); }
        }

        /// <summary>
        /// The current user's Internet Explorer proxy settings ("ProxyEnable" and "ProxyServer",
        /// "host:port" or "http=host:port;..."); Default where they are not set.
        /// </summary>
        public static HttpProxyConfig LoadFromIE()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (key == null)
                    return Default;
                bool enabled = Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0;
                string server = (string)key.GetValue("ProxyServer", String.Empty);
                foreach (string entry in server.Split(';'))
                {
                    if (entry.StartsWith("http=", StringComparison.OrdinalIgnoreCase) || entry.IndexOf('=') < 0)
                    {
                        server = entry.Substring(entry.IndexOf('=') + 1);
                        break;
                    }
                }
                int colon = server.LastIndexOf(':');
                string address = colon < 0 ? server : server.Substring(0, colon);
                ushort port = colon < 0 ? (ushort)80 : ushort.Parse(server.Substring(colon + 1));
                return new HttpProxyConfig(true, enabled, address, port);
            }
        }
    }
}
