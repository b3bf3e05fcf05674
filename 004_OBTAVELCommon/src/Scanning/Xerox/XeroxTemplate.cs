/*
 * Reads scan templates from a Xerox device's web pages. The enumerating Load yields the default
 * template (id 0) first, then one template for each templateList[n] entry on the scan index page.
 * Load(id) reads a definition page and a scan-options page: id 0 uses the default-template
 * property pages, and other ids use the scan pages with a SCAN_LINK cookie. Values are pulled by
 * regex from JavaScript calls in those pages, and numbers are cast to enums.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using PSVCore.Web;

using OBTAVEL.Common.Accounting.Xerox;

namespace OBTAVEL.Common.Scanning.Xerox
{
    public class XeroxTemplate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public XeroxScanColorMode ScanColorMode { get; set; }
        public XeroxScanPageMode ScanPageMode { get; set; }
        public XeroxScanDocType ScanDocType { get; set; }

        private int _ScanDarkness;
        /// <summary>
        /// Any value outside 1 to 5 is replaced by 3, not clamped: 7 gives 3, 0 gives 3, and 4
        /// stays 4.
        /// </summary>
        public int ScanDarkness
        {
            get { return _ScanDarkness; }
            set { _ScanDarkness = value >= 1 && value <= 5 ? value : 3; }
        }

        public Boolean ScanSuppressBackground { get; set; }
        public XeroxScanPageSizeMode ScanPageSizeMode { get; set; }
        public XeroxScanPageSize ScanPageSize { get; set; }
        public double ScanPageSizeWidth { get; set; }
        public double ScanPageSizeHeight { get; set; }
        public Boolean ScanEraseEdge { get; set; }
        public XeroxScanResolution ScanResolution { get; set; }
        public XeroxScanQuality ScanQuality { get; set; }

        public Boolean ConfirmationReportEnabled { get; set; }
        public Boolean JobLogEnabled { get; set; }

        /// <summary>
        /// An iterator, so no request is made until enumeration starts. The default template is
        /// fetched before the index page, and each later template is fetched only when the
        /// enumeration reaches it.
        /// </summary>
        public static IEnumerable<XeroxTemplate> Load(PrinterDevice device)
        {
            yield return Load(0, device);

            string sHtml = XeroxWeb.Get(device.Address, "scan/index.dhtml", device.Password);

            int iPosOpen;
            if ((iPosOpen = Regex.Match(sHtml, "templateList\\[[0-9]+\\]=").Index) != -1)
            {
                int iPosClose = sHtml.IndexOf("}", iPosOpen);
                // Each templateList[n] occurrence in the block up to the next "}" yields one id,
                // in page order.
                MatchCollection mids = Regex.Matches(sHtml.Substring(iPosOpen, iPosClose - iPosOpen).Trim(), "templateList\\[(?<id>[0-9]+)\\]");
                foreach (Match mid in mids)
                {
                    // An id above 250 makes Load(id) throw ArgumentOutOfRangeException part way
                    // through the enumeration.
                    yield return Load(int.Parse(mid.Groups["id"].Value), device);
                }
            }
        }

        public static XeroxTemplate Load(int id, PrinterDevice device)
        {
            // The valid range is 0 to 250 inclusive, with 0 meaning the device's default template.
            if (id < 0 || id > 250)
            {
                throw new ArgumentOutOfRangeException("id", "Id must be between 0 and 250.");
            }

            XeroxTemplate template = new XeroxTemplate() { Id = id };

            template.LoadDefinition(device);
            template.LoadScanOptions(device);

            return template;
        }

        private void LoadDefinition(PrinterDevice device)
        {
            // Id 0 reads the default-template page without a cookie; any other id is passed both
            // in the query string and as the SCAN_LINK cookie.
            string sHtml = XeroxWeb.Get(device.Address, Id == 0 ?
                "properties/Services/networkScanning/netScan_defaultTemp.dhtml" :
                "scan/SCANTemplateDetails.cgi?SCAN_TEMPLATE_INDEX=" + Id, device.Password,
                Id > 0 ? new CookieList("SCAN_LINK=" + Id + ";") : null);

            // The argument text of "templateDetails = new Array(...)" is split on commas with the
            // quotes left in place, which is why the name is stripped of its quotes below.
            string[] saDetails = Regex.Match(sHtml,
                "\\s+templateDetails\\s*=\\s*new\\sArray\\((?<details>.*)\\);").Groups["details"].Value.Split(',');

            Name = Id == 0 ? "DEFAULT" : saDetails[1].RemoveLeadingAndTrailing('\"');
            // The field positions differ by page: the default page has the confirmation report at
            // 4 and the job log at 5, while other templates have them at 8 and 9. In both cases
            // "1" means enabled.
            ConfirmationReportEnabled = Id == 0 ? saDetails[4] == "1" : saDetails[8] == "1";
            JobLogEnabled = Id == 0 ? saDetails[5] == "1" : saDetails[9] == "1";
        }

        private void LoadScanOptions(PrinterDevice device)
        {
            string sHtml = XeroxWeb.Get(device.Address, Id == 0 ?
                "properties/Services/networkScanning/editDefTempScanOption.dhtml" :
                "scan/editScanOption.dhtml", device.Password, Id > 0 ? new CookieList("SCAN_LINK=" + Id + ";") : null);

            HtmlParser hp = new HtmlParser(sHtml);

            Match mtch = hp.Find("new\\sAddScanSettings\\((?<arg0>[0-9]+),(?<arg1>[0-9]+),(?<arg2>[0-9]+)\\)");
            // The three numbers from AddScanSettings map in order to page mode, document type and
            // color mode; casting an int to an enum does no range check.
            ScanPageMode = (XeroxScanPageMode)int.Parse(mtch.Groups["arg0"].Value);
            ScanDocType = (XeroxScanDocType)int.Parse(mtch.Groups["arg1"].Value);
            ScanColorMode = (XeroxScanColorMode)int.Parse(mtch.Groups["arg2"].Value);

            mtch = hp.Find("new\\sAddAdvImgSettings\\((?<arg0>[0-9]+),(?<arg1>[0-9]+),(?<arg2>[0-9]+),(?<arg3>[0-9]+)\\)");
            // The value goes through the property setter, so a darkness outside 1 to 5 becomes 3.
            ScanDarkness = int.Parse(mtch.Groups["arg0"].Value);
            ScanSuppressBackground = mtch.Groups["arg1"].Value == "1";
            ScanResolution = (XeroxScanResolution)int.Parse(mtch.Groups["arg2"].Value);
            ScanQuality = (XeroxScanQuality)int.Parse(mtch.Groups["arg3"].Value);

            // The width and height are quoted decimal strings, unlike the unquoted integers before
            // them.
            mtch = hp.Find("new\\sAddOriginalInput\\((?<arg0>[0-9]+),(?<arg1>[0-9]+),\\\"(?<arg2>[0-9.]+)\\\",\\\"(?<arg3>[0-9.]+)\\\"\\)");
            ScanPageSizeMode = (XeroxScanPageSizeMode)int.Parse(mtch.Groups["arg0"].Value);
            ScanPageSize = (XeroxScanPageSize)int.Parse(mtch.Groups["arg1"].Value);
            // Parsed with the invariant culture, so a "." decimal separator does not depend on the
            // culture in use.
            ScanPageSizeWidth = double.Parse(mtch.Groups["arg2"].Value, CultureInfo.InvariantCulture);
            ScanPageSizeHeight = double.Parse(mtch.Groups["arg3"].Value, CultureInfo.InvariantCulture);

            mtch = hp.Find("new\\sAddEraseEdge\\((?<arg0>[0-9]+)\\)");
            // "1" turns edge erase on, and any other value turns it off.
            ScanEraseEdge = mtch.Groups["arg0"].Value == "1";
        }
    }
}
