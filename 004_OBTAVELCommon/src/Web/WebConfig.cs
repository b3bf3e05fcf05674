using PSVCore.Web;

namespace OBTAVEL.Common.Web
{
    /// <summary>
    /// The internal web site as PsvConfig stores it (port, site address, virtual directory and the
    /// site's URL), read once and kept until ClearCache.
    /// </summary>
    public class WebConfig
    {
        private static WebConfig _Current = null;
        private WebSite _InternalSite = null;

        public static WebConfig Current
        {
            get { return _Current ?? (_Current = new WebConfig()); }
        }

        public static void ClearCache()
        {
            _Current = null;
        }

        /// <summary> Forgets the settings read so far, so that the next read takes the stored ones. </summary>
        public void ClearPublicSiteCache()
        {
            ClearCache();
        }

        /// <summary> HTTPS when the stored site URL is an https one. </summary>
        public WebSite InternalSite
        {
            get
            {
                if (_InternalSite == null)
                {
                    string url = PsvConfig.InternalSiteUrl ?? string.Empty;
                    WebProtocol protocol = url.StartsWith("https:", System.StringComparison.OrdinalIgnoreCase) ? WebProtocol.HTTPS : WebProtocol.HTTP;
                    _InternalSite = new WebSite(protocol, string.IsNullOrEmpty(PsvConfig.SiteAddress) ? "localhost" : PsvConfig.SiteAddress, (ushort)PsvConfig.Port);
                }
                return _InternalSite;
            }
        }

        public string InternalSiteVirDir
        {
            get { return PsvConfig.VirtualDirectory; }
        }

        /// <summary> The stored site URL, or the one the site and virtual directory make. </summary>
        public string InternalSiteUrl
        {
            get
            {
                string url = PsvConfig.InternalSiteUrl;
                return !string.IsNullOrEmpty(url) ? url : InternalSite.GetUrl(InternalSiteVirDir);
            }
        }
    }
}
