/*
 * Renders one printer's detail page or, in compact view, a short list of printers picked by a
 * menu. Page_Load reads the request, loads the PSVPrinter into p, and decides whether stored
 * values are old enough to refresh. When they are, the RefreshKey, RefreshStatus and
 * RefreshCapabilities methods queue SNMP OIDs on the shared SnmpUtil in snmpu, and GetSnmpData
 * fetches them, checks the MAC address and saves the values. The Show methods then build HTML
 * tables from the printer's values. The "my printers" list lives in a browser cookie handled by
 * the nested MyPrinters class.
 */
namespace OBTAVEL.Web
{
    using Microsoft.VisualBasic;
    using OBTAVEL.Common;
    using OBTAVEL.DataDict;
    using PSVCore;
    using PSVCore.Network;
    using PSVCore.Web;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Text;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Xml;

    /// <summary>
    /// Page_Load is the only entry point; it fills the fields below before any Show or Refresh
    /// method runs. Those methods dereference p, and the Refresh methods also dereference snmpu, so
    /// none of them may be called before Page_Load has set them.
    /// </summary>
    public class Printer1 : PageBase4
    {
        /// <summary>
        /// Printer id taken from the P_ID request value. In desktop or usb mode it instead holds
        /// the id of the last site record listed. It is used in every link the page builds and in
        /// the usage-log lookups.
        /// </summary>
        private int iP_ID;
        private string pName;
        private string ModelName;
        private string Location;
        private string strCommunity;
        /// <summary>
        /// Image URL from ModelPicture. ShowStatus draws an img tag only when this is not the empty
        /// string, and ShowMenu passes it on to the drivers link.
        /// </summary>
        private string Picture;
        private bool blnShowAddress;
        private bool uIsAdmin;
        private bool blnShowMAC;
        private bool blnConfigSaveMode;
        /// <summary>
        /// True when the configuration is read-only, the printer uses the PJL protocol, or it
        /// belongs to a remote site (RS_ID not 0). It blocks live refresh and hides the
        /// configuration and refresh buttons in ShowMenu.
        /// </summary>
        private bool bShowCachedValues;
        /// <summary>
        /// Whether this request fetches live SNMP data. Page_Load sets it from the refresh=true
        /// request value or from the one-hour age rule. GetUsageReport also reads it to decide
        /// whether to collect new usage data.
        /// </summary>
        private bool bRefresh;
        private PSVPrinter p;
        /// <summary>
        /// Created in Page_Load only when bRefresh is true and the protocol is not XML. RefreshKey
        /// and GetSnmpData use it without a null check, so they must run only on that path.
        /// </summary>
        private SnmpUtil snmpu;
        /// <summary>
        /// Threshold compared with the level returned by TryKey in RefreshKey. It defaults to 1,
        /// and a retry=true request lowers it to 0, which queues lower-level keys as well and stops
        /// the early exit on level-2 keys.
        /// </summary>
        private int iRefreshLevel = 1;
        /// <summary>
        /// Starts from the configured SNMP get community and is replaced by the printer's own
        /// community when a refresh starts. RefreshKey uses it for the indexed status-code
        /// requests.
        /// </summary>
        private string sCommunity = PsvConfig.SnmpGetCommunity;
        private bool bCompact;
        /// <summary>
        /// Lower-cased, trimmed mode from the request. ShowCompactMenu may rewrite it, for example
        /// myadd or mydel become my.
        /// </summary>
        private string sMode;
        /// <summary>
        /// Address returned by GetAgentAddress and formatted by FormatAddress. In the compact menu
        /// it decides which PJL printers are listed and which count as the user's own.
        /// </summary>
        private string sAgentAddress;
        /// <summary>
        /// Out value of ModelPicture. ShowCapabilities draws the input table only when it is true,
        /// so ModelPicture must run before ShowCapabilities.
        /// </summary>
        private bool bModelImgFromDD;
        /// <summary>
        /// Passed to TryKey in RefreshKey. No code in this class assigns it, so it keeps the
        /// default false.
        /// </summary>
        private bool bMC560Filter;

        /// <summary>
        /// Returns true when sItemMode is the current mode. In that case the title is written as
        /// red text with no link; otherwise it becomes a compact-view link that selects that mode.
        /// </summary>
        private bool CMenuItem(string sItemMode, string sTitle)
        {
            if (this.sMode == sItemMode)
            {
                this.w("<font color=red>" + sTitle + "</font>");
                return true;
            }
            this.w("<a href='printer.aspx?view=compact&mode=" + sItemMode + "'>" + sTitle + "</a>");
            return false;
        }

        /// <summary>
        /// Runs only in compact view. It returns true when one of the my, near or net lists was
        /// drawn, and Page_Load then stops without showing a single printer.
        /// </summary>
        private bool ShowCompactMenu()
        {
            MyPrinters printers = null;
            // The add and remove actions change the cookie list first, then fall through to show
            // the my list. An unparsable p_id is ignored, and removing an id that is not in the
            // list does nothing.
            if ((this.sMode == "myadd") || (this.sMode == "mydel"))
            {
                printers = new MyPrinters(this.d);
                string s = this.q("p_id");
                int result;
                if (int.TryParse(s, out result))
                {
                    if (this.sMode == "myadd")
                    {
                        printers.Add(result);
                    }
                    else if (printers.Contains(result))
                    {
                        printers.Delete(result);
                    }
                }
                this.sMode = "my";
            }
            // OR-ing the three CMenuItem results gives true if any of them matched the current
            // mode. All three items are always written.
            bool bMenuMode = false;
            this.w("<font size=1><nobr>");
            bMenuMode |= this.CMenuItem("my", this.StringName(DDK.MyPrinters));
            this.w("|");
            bMenuMode |= this.CMenuItem("near", this.StringName(DDK.NearMe));
            this.w("|");
            bMenuMode |= this.CMenuItem("net", this.StringName(DDK.NetworkPrinters));
            this.w("</nobr>");
            if (bMenuMode)
            {
                // MyPrinters is loaded here only when the add or remove branch above did not
                // already create it.
                if ((this.sMode == "my") && (printers == null))
                {
                    printers = new MyPrinters(this.d);
                }
                this.wTable();
                int iRowCount = 0;
                string sSubnetPrefix = (this.sMode == "near") ? this.Request.UserHostAddress.Substring(0, this.Request.UserHostAddress.LastIndexOf(".") + 1) : null;
                int index = 0;
                foreach (PSVPrinter printer in this.d.AllPrintDevices)
                {
                    // A PJL device is listed only if its address equals the agent address. Near
                    // mode also requires the subnet prefix. My mode also requires the agent
                    // address or an id in the cookie list.
                    if (((printer.Protocol != "PJL") || (printer.Address == this.sAgentAddress)) && (((this.sMode != "near") || printer.Address.StartsWith(sSubnetPrefix)) && ((this.sMode != "my") || ((printer.Address == this.sAgentAddress) || printers.Contains(printer.P_ID)))))
                    {
                        this.w("<tr bgcolor=white><td>");
                        this.w("<a title='Show Printer' href='printer.aspx?view=compact&p_id=" + printer.P_ID + "'>");
                        this.w("<img src='icons/netprinter16.gif' border='0'></a>");
                        this.wtd(printer.Address);
                        // The model text is cut at the first semicolon, so "ABC;x" shows as "ABC".
                        // A semicolon at position 0, or none at all, leaves the whole text.
                        index = printer.Model.IndexOf(';');
                        this.wtd(HttpUtility.HtmlEncode((index > 0) ? printer.Model.Substring(0, index) : printer.Model));
                        // Outside my mode the row gets a + link (mode=myadd); in my mode it gets a
                        // - link (mode=mydel). Both go back through ShowCompactMenu on the next
                        // request.
                        this.wtd("<a href='printer.aspx?view=compact&p_id=" + printer.P_ID + ((this.sMode != "my") ? ("&mode=myadd' title='" + this.StringName(DDK.VA_Add2MyPrinters) + "'>" + "+" + "</a>") : ("&mode=mydel' title='" + this.StringName(DDK.VA_RemoveFromMyPrinters) + "'>" + "-" + "</a>")));
                        this.w("");
                        iRowCount++;
                    }
                }
                this.w("</table>");
            }
            return bMenuMode;
        }

        /// <summary>
        /// Returns null when the request has no cookie with that name, so callers must handle null.
        /// </summary>
        public static string GetCookie(string cookiename)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[cookiename];
            if (cookie == null)
            {
                return null;
            }
            return cookie.Value;
        }

        /// <summary>
        /// Status 1 maps to the good name and 0 to offline; any other value falls through to the
        /// bad name.
        /// </summary>
        private string MonStateName(int iMonState)
        {
            switch (iMonState)
            {
                case 1:
                    return this.StringName(DDK.LogMStateGood);

                case 0:
                    return this.StringName(DDK.VA_Offline);
            }
            return this.StringName(DDK.LogMStateBad);
        }

        /// <summary>
        /// Expiry is set through the response collection after Add, counted from local time, so
        /// iDaysToExpire 100 keeps the cookie for about 100 days.
        /// </summary>
        public static void SetCookie(string cookiename, string cookievalue, int iDaysToExpire)
        {
            HttpCookie cookie = new HttpCookie(cookiename) {
                Value = cookievalue
            };
            HttpContext.Current.Response.Cookies.Add(cookie);
            HttpContext.Current.Response.Cookies[cookiename].Expires = DateTime.Now.AddDays(iDaysToExpire);
        }

        /// <summary>
        /// Diagnostic output used when the test request value is "picture": it shows the
        /// ModelPicture result for a fixed model string with no printer.
        /// </summary>
        private void TestPicture()
        {
            bool bFromDD;
            string sPicture = DataDictX.ModelPicture("MC561", null, out bFromDD);
            this.w("Picture: " + sPicture);
        }

        /// <summary>
        /// Any exception thrown below is reported by the outer catch as a one-line error, with the
        /// stack trace added only in debug mode.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                this.SetExpirePage();
                this.PrintTextHead();
                TraceUtil.LogMessage("Printer1.aspx");
                this.w("<body bgcolor='white'>");
                this.uIsAdmin = this.UserIsAdmin();
                // Compact view is chosen by view=compact or by the isPPC flag from the base page.
                this.bCompact = (this.q("view") == "compact") || this.isPPC;
                this.sMode = this.RequestStr("mode").ToLower().Trim();
                string sP_ID = this.RequestStr("P_ID");
                // Compact view with no mode and no printer id defaults to the near list.
                if ((this.bCompact && (this.sMode == "")) && (sP_ID == ""))
                {
                    this.sMode = "near";
                }
                this.sAgentAddress = FormatAddress(this.GetAgentAddress());
                if (this.q("test") == "picture")
                {
                    this.TestPicture();
                }
                else
                {
                    // A nomenu request value skips the compact menu so a single printer can be
                    // shown in compact view.
                    if (this.bCompact && !this.bq("nomenu"))
                    {
                        if (this.ShowCompactMenu())
                        {
                            return;
                        }
                    }
                    // Desktop and usb modes list the active printers whose value for key 0xbcd
                    // equals the SiteGUID request value.
                    if ((this.sMode == "desktop") || (this.sMode == "usb"))
                    {
                        this.Session["view"] = "assistant";
                        string strSiteGuid = this.q("SiteGUID");
                        List<PrinterRecord> list = this.GetPrintersForSite(strSiteGuid);
                        int iPrinterCount = 0;
                        StringBuilder builder = new StringBuilder("<b>");
                        builder.Append("<br><table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");
                        builder.Append("<tr bgcolor='white' align='center'><td>" + this.StringName(DDK.VA_EditView_Picture) + "</td><td>" + this.StringName(DDK.LogArrHostAddress) + "</td><td>" + this.StringName(DDK.LogMPrinterModel) + "</td><td>" + this.StringName(DDK.LogMSVSerialNumber) + "</td></tr>");
                        foreach (PrinterRecord record in list)
                        {
                            iPrinterCount++;
                            // Assigning iP_ID inside the loop means that, when the site has
                            // exactly one printer, the code falls through with that printer's id
                            // and shows its full details.
                            this.iP_ID = record.iP_ID;
                            builder.Append("<tr bgcolor='white'><td><a href='Printer1.aspx?P_ID=" + record.iP_ID + "'> <IMG class='img1' src='icons/netprinter16.gif'> </a></td>");
                            builder.Append("<td> " + HttpUtility.HtmlEncode(record.Address) + "</td><td>" + HttpUtility.HtmlEncode(record.ModelName) + " </td><td> " + HttpUtility.HtmlEncode(record.SerialNumber) + "</td></tr>");
                        }
                        builder.Append("</table>");
                        // With 0 printers only the not-found message is written; with 2 or more
                        // the table is written. In both cases the method returns here.
                        if (iPrinterCount != 1)
                        {
                            if (!this.bCompact)
                            {
                                this.ShowHeaderNomenu("Printers from PC: " + this.sAgentAddress, "icons/printcomp.gif", null);
                            }
                            if (iPrinterCount > 1)
                            {
                                this.w(builder.ToString());
                            }
                            else
                            {
                                this.w(this.StringName(DDK.VA_NoPrintersFound) + ": " + this.sAgentAddress);
                            }
                            return;
                        }
                    }
                    else if (!int.TryParse(sP_ID, out this.iP_ID))
                    {
                        this.Response.Redirect("printers.aspx", true);
                    }
                    this.p = this.d.GetPrinter(this.iP_ID);
                    // A missing printer, or one whose Type is not 0, redirects in full view; in
                    // compact view the not-found text is written instead.
                    if ((this.p == null) || (this.p.Type != 0))
                    {
                        if (!this.bCompact)
                        {
                            this.Response.Redirect("printers.aspx", true);
                        }
                        this.w(this.StringName(DDK.VA_PrinterNotFound));
                    }
                    else
                    {
                        this.p.LoadVarVal();
                        if (this.sMode == "addtomyprinters")
                        {
                            this.AddToMyPrinters();
                        }
                        else
                        {
                            this.p.LoadVarVal();
                            // Cached values are shown for read-only mode, PJL printers and
                            // remote-site printers; no SNMP query is made for them.
                            this.bShowCachedValues = PsvConfig.ReadOnlyMode || (this.p.Protocol == "PJL");
                            this.bShowCachedValues = this.bShowCachedValues || (this.p.RS_ID != 0);
                            // A printer whose monitor status is not 0 is also never refreshed
                            // live; the banner below explains that cached values are shown.
                            if (this.bShowCachedValues || (this.p.Status != 0))
                            {
                                this.bRefresh = false;
                            }
                            else
                            {
                                // The attribute record is created when missing so the refresh
                                // timestamps below can be read and later written.
                                if (this.p.attr == null)
                                {
                                    this.p.attr = new PSVPrinter.Pattr();
                                }
                                if (this.RequestStr("refresh") == "true")
                                {
                                    this.bRefresh = true;
                                }
                                else
                                {
                                    // Each view keeps its own timestamp: the default view uses
                                    // dtRefreshedProperties, and the printer and network tabs use
                                    // their own. For example, a printer tab last refreshed 90
                                    // minutes ago refreshes again. Any other mode never refreshes
                                    // on its own.
                                    DateTime dtHourAgo = DateTime.Now.Subtract(new TimeSpan(0, 60, 0));
                                    if (((this.sMode == "") && (this.p.attr.dtRefreshedProperties < dtHourAgo)) || (((this.sMode == "printer") && (this.p.attr.dtRefreshedPrinter < dtHourAgo)) || ((this.sMode == "network") && (this.p.attr.dtRefreshedNetwork < dtHourAgo))))
                                    {
                                        this.bRefresh = true;
                                    }
                                }
                            }
                            // XML printers never get an SnmpUtil, even when bRefresh is true; the
                            // later branches test the protocol again before using it.
                            if (this.bRefresh && (this.p.Protocol != "XML"))
                            {
                                this.snmpu = new SnmpUtil(PsvConfig.SnmpGetTimeout);
                                // Gives SnmpUtil the page's IsClientConnected method as a
                                // callback.
                                this.snmpu.IsClientConnected += new SnmpUtil.IsClientConnectedDelegate(this.IsClientConnected);
                                this.sCommunity = this.p.GetCommunity();
                                // In debug mode SnmpUtil's ResponseWrite events are passed to w,
                                // so its trace appears inline in the page.
                                this.bDebug = this.RequestStr("debug") == "true";
                                if (this.bDebug)
                                {
                                    this.snmpu.ResponseWrite += new SnmpUtil.ResponseWriteDelegate(this.w);
                                }
                                // Any request value containing "true" for retry lowers the refresh
                                // threshold to 0, so RefreshKey queues every level.
                                if (this.RequestStr("retry").IndexOf("true") >= 0)
                                {
                                    this.iRefreshLevel = 0;
                                }
                            }
                            this.blnShowAddress = true;
                            this.blnShowMAC = true;
                            // Model, name and location are read once here; the model feeds
                            // ModelPicture, the drivers link and the supplies order form.
                            this.ModelName = this.VarValQCE(this.p, Engine.KEY_MODEL).Trim();
                            this.pName = this.VarValQCE(this.p, Engine.KEY_NAME).Trim();
                            this.Location = this.VarValQCE(this.p, Engine.KEY_LOCATION).Trim();
                            this.strCommunity = this.p.GetCommunity();
                            // The title bar and tab menu appear only in full view; compact view
                            // starts directly with content.
                            if (!this.bCompact)
                            {
                                this.ShowTitle(null);
                                this.ShowMenu();
                            }
                            if (this.p.Status != 0)
                            {
                                this.w("<font color=red>" + this.StringName(DDK.VA_PrinterStatusIs) + " \"" + this.MonStateName(this.p.Status) + "\" ");
                                this.w(this.StringName(DDK.VA_ShowingCachedValues) + "</font>");
                            }
                            // The printer and network tabs draw a whole data-dictionary subtree
                            // (key 0x73 or 0x76) through ShowKey instead of the fixed status and
                            // capability tables.
                            if ((this.sMode == "printer") || (this.sMode == "network"))
                            {
                                StringBuilder sbRes = new StringBuilder(0x2710);
                                // Flushing sends the header and menu to the browser before the
                                // slow SNMP round trip starts.
                                base.Response.Flush();
                                int key = 0;
                                if (this.sMode == "printer")
                                {
                                    key = 0x73;
                                }
                                else
                                {
                                    key = 0x76;
                                }
                                if (this.bRefresh && (this.p.Protocol != "XML"))
                                {
                                    this.wf(this.StringName(DDK.VA_RefreshingData) + "...");
                                    DateTime now = DateTime.Now;
                                    // The MAC key is queued explicitly only on the printer tab;
                                    // GetSnmpData refuses to save results that lack a MAC value
                                    // matching the stored one.
                                    this.RefreshKey(0x146f);
                                    if (this.sMode == "printer")
                                    {
                                        this.RefreshKey(Engine.KEY_MACADDR);
                                    }
                                    this.RefreshKey(key);
                                    this.GetSnmpData();
                                    TimeSpan span = DateTime.Now - now;
                                    // Reports how many OIDs were queued and the elapsed time in
                                    // seconds.
                                    this.wf(" " + this.StringName(DDK.VA_Requested) + ": " + this.snmpu.lOidsQueue.Count + " " + this.StringName(DDK.VA_ValuesIn) + " " + span.TotalSeconds + " " + this.StringName(DDK.VA_Seconds) + ".");
                                    if (this.sMode == "printer")
                                    {
                                        // The timestamp is stored whether or not GetSnmpData
                                        // succeeded, so a failed fetch still holds off the next
                                        // automatic refresh for an hour.
                                        this.p.attr.dtRefreshedPrinter = now;
                                    }
                                    else
                                    {
                                        this.p.attr.dtRefreshedNetwork = now;
                                    }
                                }
                                this.Picture = this.ModelPicture();
                                if (!string.IsNullOrEmpty(this.Picture))
                                {
                                    this.w("<img src='" + this.Picture + "' align='right'>");
                                }
                                // ShowKey starts at level 0 with writeResponse true, so each
                                // level-1 subtree is written and flushed as soon as it is built.
                                this.ShowKey(key, 0, ref sbRes, 1, null, this.p.IPaddress, Engine.IsMSIEOrFF(), this.iP_ID, this.blnShowAddress, this.blnShowMAC, "", this.strCommunity, true);
                                // ShowHide toggles a div between inline and none and swaps the
                                // plus and minus images; ShowKey's onClick handlers call it.
                                this.w("<script>function ShowHide(dwhat,dimg) { if (dwhat.style.display == 'none') { dwhat.style.display = 'inline'; dimg.src = 'img/minus.gif'; } else { dwhat.style.display = 'none'; dimg.src = 'img/plus.gif'; }}</script>");
                            }
                            else
                            {
                                // The default view refreshes the status and capability keys
                                // together, then draws the status, capability and usage sections.
                                if (this.bRefresh)
                                {
                                    bool bXml = this.p.Protocol == "XML";
                                    if (!bXml)
                                    {
                                        this.wf(this.StringName(DDK.VA_RefreshingData) + "...");
                                        DateTime start = DateTime.Now;
                                        this.RefreshStatus();
                                        this.RefreshCapabilities();
                                        this.GetSnmpData();
                                        TimeSpan elapsed = DateTime.Now - start;
                                        this.wf(" " + this.StringName(DDK.VA_Requested) + ": " + this.snmpu.lOidsQueue.Count + " " + this.StringName(DDK.VA_ValuesIn) + " " + elapsed.TotalSeconds + " " + this.StringName(DDK.VA_Seconds) + ".");
                                        this.p.attr.dtRefreshedProperties = start;
                                    }
                                    // For printers meeting condition 0xd9, MonoMfp data is fetched
                                    // from the device address and each key/value pair is saved.
                                    // This also runs for XML printers, and TryCatch wraps it so a
                                    // failure does not stop the page.
                                    if (this.p.CheckCondCached(0xd9))
                                    {
                                        this.TryCatch(delegate {
                                            if (this.bDebug)
                                            {
                                                this.w(" " + this.StringName(DDK.VA_HP_MonoMeter_RefreshingData) + " ... ");
                                            }
                                            Dictionary<int, string> monoMfpData = MonoMfp.GetMonoMfpData(this.p.Address, this.DataDict);
                                            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                                            {
                                                foreach (KeyValuePair<int, string> pair in monoMfpData)
                                                {
                                                    if (this.bDebug)
                                                    {
                                                        this.w("<li>" + pair.Key + " = " + HttpUtility.HtmlEncode(pair.Value));
                                                    }
                                                    this.SaveVarVal(db, this.p, pair.Key, pair.Value);
                                                }
                                            }
                                        });
                                    }
                                }
                                // The picture must be resolved before ShowCapabilities, which
                                // reads bModelImgFromDD, and before ShowStatus, which reads
                                // Picture.
                                this.Picture = this.ModelPicture();
                                // UpdatePanel has to be defined before ShowUsageReport calls it at
                                // the end of the page.
                                this.UpdateUsageReportPanelJS();
                                // Compact view stacks status, capabilities and usage. Full view
                                // puts capabilities on the left and status on the right in a
                                // two-column table.
                                if (this.bCompact)
                                {
                                    this.ShowStatus();
                                    this.w("<br>");
                                    this.ShowCapabilities();
                                    this.ShowUsageReport();
                                }
                                else
                                {
                                    this.w("<table width='100%'><tr><td width='50%' valign='top' align='center'>");
                                    this.ShowCapabilities();
                                    // Extra usage counts are shown for condition 0xd3; the empty
                                    // catch means a failing device query leaves that block out and
                                    // the page continues.
                                    if (this.CheckCond(this.p, 0xd3))
                                    {
                                        try
                                        {
                                            Dictionary<int, string> usageCounts = PX724LMFP.GetC5550UsageCounts(this.p.Address);
                                            this.w(PX724LMFP.C5550UsageHtml(usageCounts));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    this.w("</td><td width='50%'>");
                                    this.ShowStatus();
                                    this.w("</td></tr></table>");
                                    this.ShowUsageReport();
                                }
                            }
                            this.w("</body></html>");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                this.w("Error: " + exception.Message);
                if (this.bDebug)
                {
                    this.w("<hr>" + exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Adds the current printer to the logged-in user's list by inserting a PrinterGroup row
        /// whose ParentP_ID is the negated user id. A user id that is missing, not an integer or 0
        /// sends the user to the login form. Any failure in the insert still lands on the
        /// my-printers list.
        /// </summary>
        private void AddToMyPrinters()
        {
            using (PsvDatabase db = EditionOption.NewPsvDatabase())
            {
                try
                {
                    int iUserId = 0;
                    if (!int.TryParse(this.iU_ID, out iUserId) || (iUserId == 0))
                    {
                        this.Response.Redirect("LoginForm.aspx");
                    }
                    else
                    {
                        PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("PrinterGroup");
                        sp.SetEq("ParentP_ID", -iUserId, DType.Int);
                        sp.SetEq("P_ID", this.p.P_ID, DType.Int);
                        sp.SetEq("LastUpdate", DateTime.Now, DType.DateTime);
                        db.ExecSqlInsertParams(sp);
                        this.Response.Redirect("Printers.aspx?mode=myprinters");
                    }
                }
                catch
                {
                    this.Response.Redirect("Printers.aspx?mode=myprinters");
                }
            }
        }

        /// <summary>
        /// Returns one PrinterRecord per distinct active printer (status iStatusActive) that has a
        /// value row with key 0xbcd equal to the site GUID. An unknown GUID gives an empty list,
        /// which Page_Load reports as no printers found.
        /// </summary>
        private List<PrinterRecord> GetPrintersForSite(string strSiteGuid)
        {
            List<PrinterRecord> list = new List<PrinterRecord>();
            using (PsvDatabase dotsqldb = EditionOption.NewPsvDatabase())
            {
                dotsqldb.DotSql.Select.Distinct.Fld("VarVal", "P_ID").CM.Fld("Printer", "SerialNumber").CM.Fld("Printer", "Address").CM.Fld("Printer", "Model").From.Tbl("VarVal").CM.Tbl("Printer").Where.Fld("Printer", "P_ID").EQ.Fld("VarVal", "P_ID").And.Fld("Key").EQ.Val(0xbcd).And.Fld("Value").EQ.Val(strSiteGuid).And.Fld("Printer", "Status").EQ.Val(PSVPrinter.iStatusActive).GetReader();
                while (dotsqldb.Read())
                {
                    list.Add(new PrinterRecord { iP_ID = dotsqldb.ReadInt0("P_ID"), Address = dotsqldb.ReadStrE("Address"), ModelName = dotsqldb.ReadStrE("Model"), SerialNumber = dotsqldb.ReadStrE("SerialNumber") });
                }
            }
            return list;
        }

        /// <summary>
        /// Builds up to three blocks in order: an input table, a supplies table (with an order form
        /// when allowed), then the properties table, the usage-report div and an optional
        /// device-statistics iframe.
        /// </summary>
        public void ShowCapabilities()
        {
            string skdisp = null;
            string sDesc = null;
            string disp = null;
            string ridisp = null;
            int iKey = 0;
            int iVal = 0;
            StringBuilder sbRows = new StringBuilder(0x7d0);
            string sPaperSize;
            string sMediaWeight;
            string sMediaType;
            string sCapacity;
            // The input table is drawn only when the model picture came from the data dictionary
            // and condition 0xd9 does not hold.
            if (this.bModelImgFromDD && !this.p.CheckCondCached(0xd9))
            {
                KeyElement currentKey = this.DataDict.GetKey(0x94);
                sPaperSize = null;
                sMediaWeight = null;
                sMediaType = null;
                sCapacity = null;
                // For each subkey of key 0x94 whose condition holds, the four columns are reset
                // and then filled from its own subkeys. A column is matched by the subkey's string
                // name for id 0xb.
                foreach (KeyElement trayKey in currentKey.alSubkeys)
                {
                    if (this.CheckCond(this.p, trayKey.iCondition))
                    {
                        sPaperSize = "";
                        sMediaType = "";
                        sMediaWeight = "";
                        sCapacity = "";
                        if (trayKey.alSubkeys != null)
                        {
                            foreach (KeyElement element in trayKey.alSubkeys)
                            {
                                if (this.CheckCond(this.p, element.iCondition))
                                {
                                    disp = this.VarValQCE(this.p, element.iKey);
                                    if (!string.IsNullOrEmpty(disp))
                                    {
                                        ridisp = this.TranslateValue(element, disp);
                                        skdisp = this.DataDict.GetString(element.iKey, 0xb).Name;
                                        if (skdisp == "Paper Size")
                                        {
                                            sPaperSize = ridisp;
                                        }
                                        else if (skdisp == "Media Type")
                                        {
                                            sMediaType = ridisp;
                                        }
                                        else if (skdisp == "Media Weight")
                                        {
                                            sMediaWeight = ridisp;
                                        }
                                        else if ((skdisp == "Capacity") && (ridisp != "0"))
                                        {
                                            sCapacity = ridisp;
                                        }
                                    }
                                }
                            }
                            // A row is added only when at least one of the four columns has a
                            // value, so entries with no data produce no row.
                            if (((sPaperSize != "") || (sMediaType != "")) || ((sMediaWeight != "") || (sCapacity != "")))
                            {
                                sbRows.Append("<tr bgcolor='white' align='center'><td>" + this.ConvertTrayName(trayKey) + "</td>");
                                sbRows.Append("<td class='navy'>" + HttpUtility.HtmlEncode(sPaperSize) + "</td>");
                                sbRows.Append("<td class='navy'>" + HttpUtility.HtmlEncode(sMediaType) + "</td>");
                                sbRows.Append("<td class='navy'>" + HttpUtility.HtmlEncode(sMediaWeight) + "</td>");
                                sbRows.Append("<td class='navy'>" + HttpUtility.HtmlEncode(sCapacity) + "</td>");
                                sbRows.Append("</tr>");
                            }
                        }
                    }
                }
                if (sbRows.Length > 0)
                {
                    this.w("<table width='95%' cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse: collapse;'>");
                    this.w("<tr bgcolor='#e0e0e0'><th>" + this.StringName(DDK.VA_InputTray) + "</th><th>" + this.StringName(DDK.PaperSize) + "</th><th>" + this.StringName(DDK.VA_MediaType) + "</th><th>" + this.StringName(DDK.VA_MediaWeight) + "</th><th>" + this.StringName(DDK.Capacity) + "</th>");
                    this.w("");
                    this.w(sbRows.ToString());
                    this.w("</table>");
                }
            }
            XmlElement orderConfig = null;
            string sSource = null;
            // Ordering is offered only in full view, outside lite mode, for printers that are not
            // on a remote site, and when menu item 0x75c is enabled.
            bool bOrderSupplies = !this.bCompact && !this.bLite && (this.p.RS_ID == 0) && this.bShowMenuItem(0x75c);
            if (bOrderSupplies)
            {
                orderConfig = this.ConfigGet("OrderSupplies");
                // XmlElement.GetAttribute returns an empty string for a missing attribute, so
                // sSource is never null here.
                sSource = orderConfig.GetAttribute("xmlSource") ?? "";
            }
            // The same builder is reused for the supplies rows, so it is emptied first.
            sbRows.Length = 0;
            string color = null;
            string ddisp = null;
            string sName = null;
            // The supply list is the subkeys of 0x8da plus keys 0x1d0 and 0x1d1. The Contains
            // checks stop those two from being appended twice if the same list object comes back
            // on a later call.
            List<KeyElement> list = this.DataDict.GetKey(0x8da).alSubkeys;
            if (!list.Contains(this.DataDict.GetKey(0x1d0)))
            {
                list.Add(this.DataDict.GetKey(0x1d0));
            }
            if (!list.Contains(this.DataDict.GetKey(0x1d1)))
            {
                list.Add(this.DataDict.GetKey(0x1d1));
            }
            foreach (KeyElement supplyKey in list)
            {
                iKey = supplyKey.iKey;
                try
                {
                    // If GetString throws, the display and name strings become empty; the color
                    // word then comes out empty.
                    this.GetString(iKey, 1, ref ddisp, ref sName);
                }
                catch
                {
                    ddisp = "";
                    sName = "";
                }
                if (this.CheckCond(this.p, supplyKey.iCondition))
                {
                    disp = this.VarValQC(this.p, supplyKey);
                    // Only values that parse as integers of 0 or more are shown; null, text and
                    // negative readings skip the supply entirely.
                    if (((disp != null) && int.TryParse(disp, out iVal)) && (iVal >= 0))
                    {
                        // Some supply keys have a matching maximum-count key. Their reading is a
                        // count that is turned into a percentage of that maximum;
                        // RefreshCapabilities queues each of these maximum keys.
                        int iMaxCountKey = 0;
                        if (iKey == 0x1cf)
                        {
                            iMaxCountKey = 0x58a;
                        }
                        else if (iKey == 0x1d6)
                        {
                            iMaxCountKey = 0x58b;
                        }
                        else if (iKey == 0x1d7)
                        {
                            iMaxCountKey = 0x58c;
                        }
                        else if ((iKey == 0x1d8) && !this.p.CheckCondCached(0xd9))
                        {
                            iMaxCountKey = 0x589;
                        }
                        else if (iKey == 0x1492)
                        {
                            iMaxCountKey = 0x1494;
                        }
                        else if (iKey == 0x1493)
                        {
                            iMaxCountKey = 0x1495;
                        }
                        else if (iKey == 0x1d0)
                        {
                            iMaxCountKey = 0x58d;
                        }
                        else if (iKey == 0x1d1)
                        {
                            iMaxCountKey = 0x58e;
                        }
                        bool bShowBar = false;
                        // With a usable maximum the count becomes a percentage and gets a bar. If
                        // the maximum is 0 or less the raw count is kept with no bar, and above
                        // 100 only a blank cell is written.
                        if (iMaxCountKey > 0)
                        {
                            int iMaxCount = this.GetDrumMaxCount(iMaxCountKey);
                            if (iMaxCount > 0)
                            {
                                iVal = PSVPrinter.ValAndMaxToPercent(iVal, iMaxCount);
                                bShowBar = true;
                            }
                        }
                        else
                        {
                            if (iVal > 100)
                            {
                                continue;
                            }
                            bShowBar = true;
                        }
                        // The bar color is the first word of the supply name, so the image is
                        // img/3dbar_<word>.gif. A fixed set of keys always uses gray.
                        color = ((iKey == 0x1d0) || (iKey == 0x1d1) || (iKey == 0x1096)) ? "gray" : sName.Split(new char[] { ' ' })[0];
                        color = ((iKey == 0x1492) || (iKey == 0x1493)) ? "gray" : color;
                        sbRows.Append("<tr bgcolor='white'><td width='40%'>");
                        if (bOrderSupplies)
                        {
                            sbRows.Append("<input type='checkbox' ");
                            // Supplies below 15 percent are pre-checked in the order form.
                            if (iVal < 15)
                            {
                                sbRows.Append("checked ");
                            }
                            // For three listed model names the black toner entry is submitted as
                            // "consumable" instead.
                            if (sName.ToLower() == "black toner")
                            {
                                if ((this.ModelName == "B6200") || (this.ModelName == "B6300") || (this.ModelName == "B8300"))
                                {
                                    sName = "consumable";
                                }
                            }
                            sbRows.Append("name='model' value='" + HttpUtility.HtmlAttributeEncode(this.ModelName + " " + sName) + "'>");
                        }
                        sbRows.Append(this.StringName(iKey));
                        sbRows.Append("</td><td align='center' width='10%'>");
                        if (iVal < 0)
                        {
                            sbRows.Append("0");
                        }
                        else if (iVal > 100)
                        {
                            sbRows.Append("&nbsp;");
                        }
                        else
                        {
                            sbRows.Append(iVal);
                        }
                        sbRows.Append("</td><td width='50%' align='left'><nobr>");
                        // A bar is drawn only when it is allowed and the value is above 0; its
                        // width is the value as a percentage of the cell.
                        if (bShowBar && (iVal > 0))
                        {
                            sbRows.Append(string.Concat(new object[] { "<img src='img/3dbar_", color, ".gif' height='15' width='", iVal, "%'>" }));
                        }
                        sbRows.Append("</td></tr>");
                    }
                }
            }
            // The supplies table is wrapped in a form that posts to OrderSupplies.aspx in a new
            // window. Its hidden model value has a fixed leading word removed, compared
            // case-insensitively.
            if (sbRows.Length > 0)
            {
                this.w("<form method='post' target='_blank' action='OrderSupplies.aspx'>");
                this.w("<input type='hidden' name='mode' value='search'>");
                string sModel = Strings.Replace(this.ModelName, "XANTE ", "", 1, -1, CompareMethod.Text);
                this.w("<input type='hidden' name='model' value='" + HttpUtility.HtmlAttributeEncode(sModel) + "'>");
                this.w("<p><table width='95%' cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse:collapse;'>");
                this.w("<tr bgcolor='#e0e0e0'><th>" + this.StringName(0x571) + "</th><th>%</th><th width='220'>" + this.StringName(0x634) + "</th></tr>");
                this.w(sbRows.ToString());
                this.w("</table>");
                // The submit button appears only when ordering is allowed and the
                // OrderSupplies.aspx file exists.
                if (bOrderSupplies && this.DoesAspxFileExist("OrderSupplies.aspx"))
                {
                    string sLink = orderConfig.GetAttribute("onlineLink") ?? "";
                    // The online-order checkbox needs all five settings at once: brand not 0x11,
                    // default xml source, a non-empty online link, and supplies and language ids
                    // both "11".
                    if ((this.Brand != 0x11) && (sSource == "default") && (sLink != "") && (PsvConfig.SuppliesID == "11") && (PsvConfig.LanguageID == "11"))
                    {
                        this.w("<input type='checkbox' name='btnOnline'>" + this.SN(0x6a) + "&nbsp;&nbsp;&nbsp;");
                    }
                    this.GetString(0x75c, ref skdisp, ref sDesc);
                    this.w("<input type='submit' class='menubutton' value='" + skdisp + "'>");
                }
                this.w("</form>");
            }
            this.ShowPrinterPropertiesOnLeftSide();
            // An empty container that the UpdatePanel script fills later with the usage report.
            this.w("<div id='UsageReport'></div>");
            string sAddress = this.VarValQCE(this.p, 0xf1c);
            // For condition 0x130 an iframe loads a statistics page straight from the printer's
            // own web server. This happens only when the stored address for key 0xf1c is empty or
            // differs from p.Address.
            if (this.p.CheckCondCached(0x130))
            {
                if (string.IsNullOrEmpty(sAddress) || (sAddress != this.p.Address))
                {
                    this.w("<iframe width=300 height=500 src='http://" + this.p.Address + "/cgi-bin/dynamic/printer/config/reports/devicestatistics.html'></iframe>");
                }
            }
        }

        /// <summary>
        /// Returns the label for an input entry: its string name, optionally with a suffix, then
        /// passed to TrayName, which may replace it. Null input gives an empty string.
        /// </summary>
        private string ConvertTrayName(KeyElement currentKey)
        {
            if (currentKey == null)
            {
                return string.Empty;
            }
            int iKey = 0x146f;
            DataDictReader datadict = PsvConfig.datadict;
            KeyElement element = datadict.GetKey(iKey);
            int iCondTray2 = 0x135;
            int iCondTray3 = 0x136;
            int iCondMarkTrays = 0x173;
            string sSupplyName = this.StringName(currentKey.iKey);
            // Marking needs condition 0x173. If condition 0x136 also holds, only entries whose
            // Desc contains "3" are marked and condition 0x135 is ignored; otherwise entries
            // containing "2" are marked when 0x135 holds.
            if (this.p.CheckCond(iCondMarkTrays, false))
            {
                bool bMarkTray2 = this.p.CheckCond(iCondTray2, false);
                bool bMarkTray3 = this.p.CheckCond(iCondTray3, false);
                // The suffix is the Desc of key 0x146f in parentheses, appended with no space; a
                // name "A" and Desc "B" give "A(B)".
                string sSuffix = "(" + element.Desc + ")";
                if (bMarkTray3)
                {
                    if (currentKey.Desc.Contains("3"))
                    {
                        sSupplyName = sSupplyName + sSuffix;
                    }
                }
                else if (bMarkTray2 && currentKey.Desc.Contains("2"))
                {
                    sSupplyName = sSupplyName + sSuffix;
                }
            }
            return this.TrayName(currentKey, sSupplyName);
        }

        /// <summary>
        /// Scans subkeys with condition 340 or 0x157. When such a condition holds and its value
        /// starts with "Large Capacity", that value replaces the name, and the last match wins.
        /// ShowCapabilities calls this only for keys whose alSubkeys is not null.
        /// </summary>
        private string TrayName(KeyElement currentKey, string trayName)
        {
            foreach (KeyElement element in currentKey.alSubkeys)
            {
                if ((element.iCondition == 340) || (element.iCondition == 0x157))
                {
                    if (this.CheckCond(this.p, element.iCondition) && !string.IsNullOrEmpty(this.VarValQCE(this.p, element.iKey)) && this.VarValQCE(this.p, element.iKey).StartsWith("Large Capacity"))
                    {
                        trayName = this.VarValQCE(this.p, element.iKey);
                    }
                }
            }
            return trayName;
        }

        /// <summary>
        /// Writes one row per subkey of 0x8a1 that has a value. The control-panel key is left out
        /// because ShowStatus draws it.
        /// </summary>
        private void ShowPrinterPropertiesOnLeftSide()
        {
            this.w("<p><table width='95%' cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse:collapse;'>");
            KeyElement propertiesKey = this.DataDict.GetKey(0x8a1);
            foreach (KeyElement element in propertiesKey.alSubkeys)
            {
                int iKey = element.iKey;
                if (iKey != Engine.KEY_CONTPNL)
                {
                    string s = this.VarValQC(this.p, element);
                    if (s != null)
                    {
                        string sString = this.TranslateValue(element, s);
                        // Values that translate to a negative integer are hidden; IsNegativeNumber
                        // treats empty and non-numeric text as not negative.
                        if (!this.IsNegativeNumber(sString))
                        {
                            if (iKey == 0x8e)
                            {
                                sString = this.StringName(0x6d6) + " (" + sString + ")";
                            }
                            else if (iKey == 130)
                            {
                                // When condition 0x8d holds, the unit text " Bytes" is relabeled "
                                // MBytes".
                                if (this.CheckCond(this.p, 0x8d))
                                {
                                    sString = sString.Replace(" Bytes", " MBytes");
                                }
                            }
                            else if (((iKey == 0x1d8) && (this.p.Model != "B6300")) || ((iKey == 0x86) && (sString == "")))
                            {
                                continue;
                            }
                            this.w("<tr bgcolor='white'><td>" + this.StringName(iKey) + "</td><td class='navy'>" + HttpUtility.HtmlEncode(sString) + "</td></tr>");
                        }
                    }
                }
            }
            this.wf("</table>");
        }

        /// <summary>
        /// True only for text that parses as an integer below zero: "-1" gives true, while "5",
        /// "abc", empty and null give false.
        /// </summary>
        private bool IsNegativeNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            int result;
            bool parsed = int.TryParse(value, out result);
            if (parsed)
            {
                return result < 0;
            }
            return parsed;
        }

        /// <summary>
        /// Defines the script function UpdatePanel, which replaces the UsageReport div's inner HTML
        /// with the given string.
        /// </summary>
        private void UpdateUsageReportPanelJS()
        {
            this.w("<script>");
            this.w(" function UpdatePanel(varString){ ");
            this.w("   var objUsageReport = document.getElementById('UsageReport');");
            this.w("   objUsageReport.innerHTML = varString;");
            this.w(" }");
            this.w("</script>");
        }

        private void ShowUsageReport()
        {
            this.w("<script>");
            // The report HTML is placed inside a double-quoted script string, so its content must
            // not contain double quotes or line breaks. A null report becomes an empty string.
            this.w(" UpdatePanel(\"" + this.GetUsageReport() + "\")");
            this.w("</script>");
        }

        /// <summary>
        /// Returns null when the report is not visible, the collector's message when collection
        /// reports one, an enable link when the feature is off, and otherwise the parsed usage
        /// table or an empty string.
        /// </summary>
        private string GetUsageReport()
        {
            if (!PJLUsageData.UsageReportVisible())
            {
                return null;
            }
            // Flushing first lets the rest of the page reach the browser before the usage data,
            // which may be slow to collect.
            base.Response.Flush();
            StringBuilder builder = new StringBuilder();
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                // New usage data is collected only on refreshing requests; a non-empty message
                // from the collector replaces the report.
                if (this.bRefresh)
                {
                    string message = string.Empty;
                    PJLUsageData.CollectUsageReportDataForPrinter(db, this.p, this.bRefresh, out message);
                    if (!string.IsNullOrEmpty(message))
                    {
                        builder.Append("<br />" + message);
                        return builder.ToString();
                    }
                }
                VarValLog log = VarValLog.GetVarVal(db, this.iP_ID, 0x1177);
                if ((log == null) || ((log != null) && string.IsNullOrEmpty(log.sValue)))
                {
                    return string.Empty;
                }
                // Key 0x1177 holding "OFF" in any letter case means the feature is disabled, and
                // non-PJL printers get a link to enable it. PJL printers skip this check.
                if ((this.p.Protocol != "PJL") && (string.Compare(log.sValue, "OFF", StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    builder.Append("<br /> Usage report feature is not enabled for this device.");
                    builder.Append("<br /> <a href='UsageReportFeature.aspx?address=" + this.p.Address + "&mode=enable' target='_blank' > Click Here </a> to enable Usage report feature.");
                    return builder.ToString();
                }
                VarValLog pjlLog = VarValLog.GetVarVal(db, this.iP_ID, 0xd60);
                if ((pjlLog == null) || string.IsNullOrEmpty(pjlLog.sValue))
                {
                    return string.Empty;
                }
                // The PJL text is parsed in hex mode only when the model contains one particular
                // model string.
                bool hex = this.p.Model.Contains("MC860");
                Dictionary<string, string> dictionary = PJLParser.ParsePJL(pjlLog.sValue, hex);
                // A table is built only when the raw text contains the usage-report marker and
                // parsing produced at least one entry. It is followed by the log timestamp.
                if (pjlLog.sValue.ContainsInv(P9100AsyncAll.pjlUsageReportKey) && (dictionary != null) && (dictionary.Count > 0))
                {
                    builder.Append("<br />");
                    builder.Append(HtmlTables.GetUsageReportTable(this.p.Model, dictionary));
                    builder.Append("<br>" + pjlLog.dt);
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Queues every subtree and extra key that ShowCapabilities and the properties table read.
        /// This includes the six maximum-count keys 0x589 to 0x58e, keys 0x1494 and 0x1495, and the
        /// two supply keys ShowCapabilities appends.
        /// </summary>
        public void RefreshCapabilities()
        {
            this.RefreshKey(0x94);
            this.RefreshKey(0x8da);
            this.RefreshKey(0x8a1);
            for (int i = 0x589; i <= 0x58e; i++)
            {
                this.RefreshKey(i);
            }
            this.RefreshKey(0x1494);
            this.RefreshKey(0x1495);
            this.RefreshKey(0x1d0);
            this.RefreshKey(0x1d1);
            this.RefreshKey(0x146f);
        }

        /// <summary>
        /// Reads a maximum count for a supply. The result is the stored integer, or "25K" style
        /// text times 1000 (25000). A null value gives 0, and other text gives 0 because the failed
        /// TryParse leaves result at 0.
        /// </summary>
        public int GetDrumMaxCount(int Key)
        {
            string disp = this.VarValQC(this.p, this.DataDict.GetKey(Key));
            if (disp == null)
            {
                return 0;
            }
            int result = 0;
            // A negative stored value for keys 0x589 to 0x58c is replaced by the numeric name of
            // the last matching subkey of 0x641; if none matches, it stays negative. A non-number
            // name gives 0. Callers treat any result of 0 or less as no maximum.
            if (int.TryParse(disp, out result) && (result < 0))
            {
                if ((Key >= 0x589) && (Key <= 0x58c))
                {
                    KeyElement currentKey = this.DataDict.GetKey(0x641);
                    foreach (KeyElement subKey in currentKey.alSubkeys)
                    {
                        if (this.CheckCond(this.p, subKey.iCondition))
                        {
                            int.TryParse(this.DataDict.StringName(subKey.iKey, 1), out result);
                        }
                    }
                }
            }
            else if (Strings.UCase(Strings.Right(disp, 1)) == "K")
            {
                result = PageBase.SafeCInt(Strings.Left(disp, Strings.Len(disp) - 1)) * 1000;
            }
            return result;
        }

        /// <summary>
        /// Besides returning the picture URL, this sets bModelImgFromDD, which ShowCapabilities
        /// depends on.
        /// </summary>
        public string ModelPicture()
        {
            return DataDictX.ModelPicture(this.ModelName, this.p, out this.bModelImgFromDD);
        }

        /// <summary>
        /// Builds the status column: picture, control-panel text, one line per status code, update
        /// time and message, then a table of model, id, address, groups and the subkeys of 0x8a2.
        /// </summary>
        public void ShowStatus()
        {
            string str = null;
            string sName = null;
            string sVal = null;
            StringBuilder builder = new StringBuilder();
            if (this.Picture != "")
            {
                builder.Append("<center>");
                builder.Append("<img src='" + this.Picture + "' align='center'");
                // The onerror handler hides the image in the browser if the URL cannot be loaded.
                builder.Append(" alt='' onerror=\"this.style.display='none'\"");
                if (this.bCompact)
                {
                    builder.Append(" width=125");
                }
                builder.Append("></center>");
            }
            else
            {
                builder.Append("<p>");
            }
            string sPanelText = this.VarValQCE(this.p, Engine.KEY_CONTPNL);
            if (!string.IsNullOrEmpty(sPanelText))
            {
                builder.Append("<table width='95%' cellpadding=1 cellspacing=0 border=1>");
                builder.Append("<tr><td colspan='2' bgcolor='lightcyan' class='navy'>" + HttpUtility.HtmlEncode(sPanelText) + "&nbsp;</td></tr></table>");
            }
            // Codes and texts are two comma lists paired by position. A missing text leaves that
            // code with an empty text, which the fallback below replaces.
            string[] aStatusCodes = this.VarValQE(this.p, 0x529).Split(new char[] { ',' });
            string[] aStatusTexts = this.VarValQE(this.p, 0x52a).Split(new char[] { ',' });
            int severity = 0;
            int maxSeverity = 0;
            if (this.bCompact)
            {
                builder.Append("<font size=-1><nobr>");
            }
            for (int i = 0; i < aStatusCodes.Length; i++)
            {
                string text = "";
                string icon = "";
                string sCode = aStatusCodes[i];
                int iKey = this.DataDict.StatusCode2Key(sCode);
                // An unknown code keeps severity 2. A known code takes its severity from its
                // string for id 1, and text there that is not a number gives 0 because TryParse
                // fails.
                severity = 2;
                icon = sCode;
                if (iKey > 0)
                {
                    this.GetString1(iKey, 1, ref str, ref sName);
                    int.TryParse(str, out severity);
                }
                icon = "<img src='icons/" + aSmallIcons[severity] + "' alt='" + HttpUtility.HtmlAttributeEncode(sCode) + "' title='" + HttpUtility.HtmlAttributeEncode(sCode) + "' >";
                if (severity > maxSeverity)
                {
                    maxSeverity = severity;
                }
                // Texts that Engine.IsReadable rejects are dropped, so the code number is shown
                // instead.
                if (i < aStatusTexts.Length)
                {
                    text = aStatusTexts[i].Trim();
                    if (!Engine.IsReadable(text))
                    {
                        text = "";
                    }
                }
                // A code with no text is shown as "(code)", except code "0", which then has no
                // text and is skipped. With codes "0,1234" and empty texts only "(1234)" is
                // listed.
                if ((text == "") && (sCode != "0"))
                {
                    text = "(" + sCode + ")";
                }
                if ((sCode != "") && (text != ""))
                {
                    builder.Append(icon + "&nbsp;" + HttpUtility.HtmlEncode(text) + "<br>");
                }
            }
            builder.Append("<br>Latest Update: " + this.p.dtStatusUpdated);
            string message = this.p.VarVal(0xbca);
            if (message != null)
            {
                builder.Append("<br>" + this.StringName(0xbca) + ": " + HttpUtility.HtmlEncode(message));
            }
            if (this.bCompact)
            {
                builder.Append("</nobr></font>");
            }
            // The model is read again here, and one generic model string is displayed under a
            // fixed replacement name.
            this.ModelName = this.VarValQCE(this.p, Engine.KEY_MODEL);
            this.GetString(Engine.KEY_MODEL, ref str, ref sName);
            builder.Append("<br><table width='95%' cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse: collapse;'>");
            builder.Append("<tr bgcolor='white'>");
            string ModelName = (this.ModelName == "MF series printer") ? "B4545 MFP" : this.ModelName;
            builder.Append("<td>" + this.StringName(Engine.KEY_MODEL) + "</td><td class='navy'><b>" + HttpUtility.HtmlEncode(ModelName) + "</b></td></tr>");
            builder.Append("<td>ID</td><td>" + this.p.P_ID + "</td></tr>");
            builder.Append("<tr bgcolor='white'><td>" + this.StringName(0x2cb) + "</td><td>");
            // PJL printers show the stored address for key 0xf1c when there is one, IPX printers
            // show the raw address, and all others get the web link from Printers.PrinterWebLink.
            if (this.p.Protocol == "PJL")
            {
                int iReturnKey;
                int iAge;
                sVal = this.p.VarValQ(0xf1c, out iReturnKey, out iAge);
                builder.Append(HttpUtility.HtmlEncode(string.IsNullOrEmpty(sVal) ? this.p.Address : sVal));
            }
            else if (this.p.Protocol == "IPX")
            {
                builder.Append(this.p.Address);
            }
            else
            {
                builder.Append(Printers.PrinterWebLink(this.p, this.UserIsAdmin() && HTTPUtil.IsFirefox()));
            }
            builder.Append("</td></tr>");
            string sGroups = this.p.csvParentGroups;
            if (!string.IsNullOrEmpty(sGroups))
            {
                builder.Append("<tr bgcolor='white'><td>" + this.SN(0x1da) + "</td><td>" + HttpUtility.HtmlEncode(sGroups) + "</td>");
            }
            if (this.p.Protocol == "PJL")
            {
                sVal = this.p.VarVal(0xbc8);
                builder.Append("<tr bgcolor='white'><td>" + this.StringName(0xbc8) + "</td><td>" + HttpUtility.HtmlEncode(sVal) + "</td></tr>");
                sVal = this.p.VarVal(0xbcb);
                builder.Append("<tr bgcolor='white'><td>" + this.StringName(0xbcb) + "</td><td>" + HttpUtility.HtmlEncode(sVal) + "</td></tr>");
            }
            sVal = this.p.VarVal(0xbef);
            if (sVal != null)
            {
                builder.Append("<tr bgcolor='white'><td>" + this.StringName(0xbef) + "</td><td>" + HttpUtility.HtmlEncode(sVal) + "</td></tr>");
            }
            string sValue = null;
            foreach (KeyElement element in this.DataDict.GetKey(0x8a2).alSubkeys)
            {
                sVal = this.VarValQC(this.p, element);
                if (sVal != null)
                {
                    sValue = this.TranslateValue(element, sVal);
                    builder.Append("<tr bgcolor='white'><td>" + this.DataDict.StringName(element.iKey, this.iLanguageId) + "</td><td class='navy'>" + HttpUtility.HtmlEncode(sValue) + "</td></tr>");
                }
            }
            builder.Append("</table>");
            this.w(builder.ToString());
        }

        /// <summary>
        /// Queues exactly the keys ShowStatus reads: control panel, status codes and texts, model
        /// and the 0x8a2 subtree, plus key 0x146f.
        /// </summary>
        public void RefreshStatus()
        {
            this.RefreshKey(Engine.KEY_CONTPNL);
            this.RefreshKey(0x529);
            this.RefreshKey(0x52a);
            this.RefreshKey(Engine.KEY_MODEL);
            this.RefreshKey(0x8a2);
            this.RefreshKey(0x146f);
        }

        public void ShowTitle(string strStatusTime)
        {
            string picture = string.Empty;
            if (this.p.Protocol != "XML")
            {
                picture = "netprinter.gif";
            }
            string title = this.p.Address + " (" + this.p.Model + ")";
            // Remote-site printers get "@ site name" appended to the title.
            if (this.p.RS_ID != 0)
            {
                title = title + " @ " + OBTAVEL.Common.DataServiceUtil.RemoteSite.GetName(this.p.RS_ID);
            }
            // Assistant view uses the plain header; otherwise the full page header with the
            // printer menu is built.
            if (this.AssistantView())
            {
                this.ShowHeaderNomenu(title, "icons/printcomp.gif", null);
            }
            else
            {
                this.CreatePageHeader(picture, title, "help", "printerMenu", true, "", "", "", title);
            }
            this.createLineSpace();
        }

        public void ShowMenu()
        {
            string mode = null;
            string sTabModes = null;
            string sTabKeys = null;
            string sTabUrls = null;
            mode = this.RequestStr("mode");
            // Tab keys, modes and URLs are three parallel comma lists that grow by one entry each,
            // so their arrays stay aligned. A non-PJL printer without condition 0x3f gives three
            // tabs with modes "", "printer" and "network".
            sTabKeys = "1913";
            sTabModes = "";
            sTabUrls = "Printer1.aspx?P_ID=" + this.iP_ID;
            if (!this.CheckCond(this.p, 0x3f))
            {
                sTabKeys = sTabKeys + ",717";
                sTabModes = sTabModes + ",printer";
                sTabUrls = sTabUrls + ",Printer1.aspx?mode=printer&P_ID=" + this.iP_ID;
            }
            if (this.p.Protocol != "PJL")
            {
                sTabKeys = sTabKeys + ",118";
                sTabModes = sTabModes + ",network";
                sTabUrls = sTabUrls + ",Printer1.aspx?mode=network&P_ID=" + this.iP_ID;
            }
            this.w("<table width=\"100%\" border='0' cellspacing='0'><tr><td>");
            string[] aTabModes = sTabModes.Split(new char[] { ',' });
            string[] aTabKeys = sTabKeys.Split(new char[] { ',' });
            string[] aTabUrls = sTabUrls.Split(new char[] { ',' });
            Engine.ShowTabs(mode, aTabModes, aTabKeys, aTabUrls, this.iLanguageId, "");
            this.w("</td><td valign=\"top\" align=\"right\">");
            // The configuration button needs a non-"ez" edition, a local printer, admin or
            // group-admin rights or access 0xfda, and live values with status 0.
            if ((string.Compare(this.Edition, "ez", StringComparison.InvariantCultureIgnoreCase) != 0) && (this.p.RS_ID == 0))
            {
                if (this.uIsAdmin || this.UserInGroupAdmin2(this.iP_ID) || Features.HasAppAccess(0xfda))
                {
                    if (!this.bShowCachedValues && (this.p.Status == 0))
                    {
                        this.wButtonLink(this.StringName(0x869), "PrinterConfig.aspx?P_ID=" + this.iP_ID);
                    }
                }
            }
            if ((this.p.RS_ID == 0) && ("ez" != this.Edition))
            {
                this.wButtonLink(this.StringName(0x2ce), "MapShow.aspx?Printer=" + this.iP_ID);
            }
            if (!this.bLite && (this.p.RS_ID == 0) && this.bShowMenuItem(0x89e))
            {
                this.wButtonLink(this.StringName(0x89e), "Drivers.aspx?model=" + HttpUtility.UrlEncode(this.ModelName) + "&picture=" + this.Picture);
            }
            if (!this.bLite)
            {
                this.wButtonLink(this.SN(0xbcc), "PrintersLog.aspx?P_ID=" + this.iP_ID + "&mode=single");
                KeyElement element = this.DataDict.GetKey(0xcb3);
                if (this.CheckCond(this.p, element.iCondition))
                {
                    this.wButtonLink("Attributes", "Attr.aspx?P_ID=" + this.iP_ID);
                }
            }
            // Alerts, reports, edit and add-to-my-printers links appear only for a logged-in user
            // (iU_ID not empty); an "easy" feature set drops the alerts and reports links.
            if (this.iU_ID != "")
            {
                if (this.sFeatures != "easy")
                {
                    if (this.p.Status == 0)
                    {
                        this.wButtonLink(this.StringName(0x66), "AlertList.aspx?P_ID=" + this.iP_ID);
                    }
                    this.wButtonLink(this.StringName(0x68), "PrinterReports.aspx?P_ID=" + this.iP_ID);
                }
                if (this.p.RS_ID == 0)
                {
                    if (this.uIsAdmin || Features.HasAppAccess(0xbc7))
                    {
                        this.wButtonLink(this.StringName(0x2c9), "PrinterEdit.aspx?P_ID=" + this.iP_ID);
                    }
                    if ("ez" != this.Edition)
                    {
                        this.wButtonLink(this.DataDict.GetString(0x420, this.iLanguageId).Desc, "Printer1.aspx?&P_ID=" + this.iP_ID + "&mode=addtomyprinters");
                    }
                }
            }
            // The refresh button is shown only when a live refresh would be allowed, matching the
            // bShowCachedValues and Status rules in Page_Load.
            if (((this.p.RS_ID == 0) && !this.blnConfigSaveMode) && (!this.bShowCachedValues && (this.p.Status == 0)))
            {
                this.ShowRefreshButton();
            }
            this.w("</td></tr></table>");
        }

        /// <summary>
        /// Recursively builds an indented tree for one data-dictionary key. Leaves become
        /// name/value rows and branches become folders holding their children's markup. Key 0x94 is
        /// never drawn here; ShowCapabilities draws its subkeys as a table.
        /// </summary>
        public void ShowKey(int key, int level, ref StringBuilder sbRes, int xlevel, string iMode, string IPaddress, bool IEflag, int iP_ID, bool blnShowAddress, bool blnShowMAC, string FromMem, string strCommunity, bool writeResponse)
        {
            if (!blnShowAddress && ((key == Engine.KEY_IPADDR) || (key == 0x170)))
            {
                return;
            }
            if (!blnShowMAC && (key == Engine.KEY_MACADDR))
            {
                return;
            }
            if (key == 0x94)
            {
                return;
            }
            // Each level-1 call empties the builder it shares with its siblings, fills it with its
            // own subtree, then writes and flushes it at the end. Subtrees therefore stream one at
            // a time, and what the level-0 call adds to sbRes afterwards is never written by this
            // method.
            if (level == 1)
            {
                sbRes.Length = 0;
            }
            string sText = null;
            string sName = null;
            string keyName = null;
            string disp = null;
            bool bHasValue = false;
            string idisp = null;
            string divId = null;
            string imgId = null;
            StringBuilder builder = null;
            KeyElement keyElement = this.DataDict.GetKey(key);
            if (keyElement == null)
            {
                return;
            }
            // Non-admin users never see keys whose GUI value is "15"; keys with flag "5" or a
            // failed condition are hidden for everyone.
            if (!this.uIsAdmin && (keyElement.GUI == "15"))
            {
                return;
            }
            if ((keyElement.sFlag == "5") || !this.CheckCond(this.p, keyElement.iCondition))
            {
                return;
            }
            this.GetString(key, ref keyName, ref disp);
            if (keyName == "")
            {
                keyName = keyElement.Desc;
            }
            if (keyElement.iType == 3)
            {
                // Page_Load passes a null mode, so values are always read here. Leaves with GUI
                // "15" get ">" as text but keep bHasValue false, so they appear only in tree mode.
                if (iMode != "tree")
                {
                    if (keyElement.sGUI == "15")
                    {
                        if (keyElement.Flag != "4")
                        {
                            sText = ">";
                        }
                    }
                    else if (keyElement.sGUI != "18")
                    {
                        sText = this.VarValQC(this.p, keyElement);
                        sText = PSVPrinter.ChangeNegativeNumber(keyElement.iKey, sText);
                        bHasValue = !ReferenceEquals(null, sText);
                        // Enumeration-style GUI types 9, 8 and 5 are translated through
                        // TranslateValue; GUI "21" values are blanked.
                        if (bHasValue & ((keyElement.sGUI == "9") || ((keyElement.sGUI == "8") || (keyElement.sGUI == "5"))))
                        {
                            sText = this.TranslateValue(keyElement, sText);
                        }
                        else if (keyElement.sGUI == "21")
                        {
                            sText = "";
                        }
                        if (keyElement.sDataType == "TimeTicks")
                        {
                            sText = Engine.ConvertTime(sText);
                        }
                        if (key == 130)
                        {
                            sText = Engine.ConvertRAM(sText);
                        }
                        else if (((key == Engine.KEY_NAME) | (key == Engine.KEY_LOCATION)) || (key == Engine.KEY_CONTACTNAME))
                        {
                            bHasValue = true;
                        }
                    }
                    else
                    {
                        sText = this.VarValQC(this.p, keyElement);
                        bHasValue = !ReferenceEquals(null, sText);
                    }
                }
                if (bHasValue || (iMode == "tree"))
                {
                    xlevel++;
                    sbRes.Append("<table width=500 cellpadding=0 cellspacing=0 border=0><tr><td width='250'><nobr>");
                    // Indentation is one empty image per level from 2 upward plus one more, so a
                    // level-3 leaf gets three.
                    for (int i = 2; i <= level; i++)
                    {
                        sbRes.Append("<img src='img/empty.gif'>");
                    }
                    sbRes.Append("<img src='img/empty.gif'>");
                    sbRes.Append("<img title=\"" + keyName + ": " + disp + "\" src='img/doc.gif'>&nbsp;");
                    sbRes.Append(keyName);
                    sbRes.Append(":</td><td width='250'><nobr>");
                    sbRes.Append("&nbsp;<span class='treeValue'>" + HttpUtility.HtmlEncode(sText) + "</span>");
                    sbRes.Append("</td></tr></table>");
                }
            }
            else if (keyElement.sType != "4")
            {
                builder = new StringBuilder(0x7d0);
                xlevel++;
                // Below the top level, GUI "2" branches are not expanded; they become a link to
                // PrinterVariables.aspx for that key instead.
                if ((level == 0) || (keyElement.sGUI != "2"))
                {
                    if (keyElement.alSubkeys != null)
                    {
                        foreach (KeyElement element in keyElement.alSubkeys)
                        {
                            this.ShowKey(element.iKey, level + 1, ref builder, xlevel, iMode, IPaddress, IEflag, iP_ID, blnShowAddress, blnShowMAC, FromMem, strCommunity, writeResponse);
                        }
                    }
                }
                // A branch is drawn only if some child produced output or it is a GUI "2" link, so
                // empty folders disappear.
                if ((builder.Length > 0) || (keyElement.sGUI == "2"))
                {
                    sbRes.Append("<table cellpadding=0 cellspacing=0 border=0><tr><td width='450'><nobr>");
                    for (int i = 2; i <= level; i++)
                    {
                        sbRes.Append("<img src='img/empty.gif'>");
                    }
                    if (level > 1)
                    {
                        sbRes.Append("<img src='img/empty.gif'>");
                    }
                    divId = "Key" + key;
                    imgId = "Img" + key;
                    if (level > 0)
                    {
                        this.GetString(0x483, ref sText, ref sName);
                        if (keyElement.sGUI != "2")
                        {
                            // The clickable toggle image is added only when IEflag is set;
                            // otherwise a spacer keeps the indent.
                            if (IEflag)
                            {
                                sbRes.Append("<img title='" + sText + "' src='img/minus.gif' id='" + imgId + "'");
                                sbRes.Append(" onClick='javascript:ShowHide(" + divId + "," + imgId + ");'");
                                sbRes.Append(">");
                            }
                            else
                            {
                                sbRes.Append("<img src='img/empty.gif'>");
                            }
                        }
                        else
                        {
                            sbRes.Append("<a href='PrinterVariables.aspx?P_ID=" + iP_ID + "&KeyID=" + key + "'>");
                            sbRes.Append("<img title='" + sName + "' src='img/link.gif' border='0'></a>");
                        }
                    }
                    sbRes.Append("<img title=\"" + keyName + "\" src='img/folderdoc.gif'> ");
                    sbRes.Append("<font color='navy'>" + keyName + "</font>");
                    idisp = "inline";
                    sbRes.Append("<div id='" + divId + "' style='display:" + idisp + "'>");
                    sbRes.Append(builder.ToString());
                    if (keyElement.sType == "2")
                    {
                        sbRes.Append("</div>");
                    }
                    sbRes.Append("</td></tr></table>");
                }
            }
            if ((level == 1) && writeResponse)
            {
                this.w(sbRes.ToString());
                base.Response.Flush();
            }
        }

        /// <summary>
        /// Unknown keys are ignored, so callers may pass keys the data dictionary lacks.
        /// </summary>
        public void RefreshKey(int iKey)
        {
            KeyElement element = this.DataDict.GetKey(iKey);
            if (element != null)
            {
                this.RefreshKey(element);
            }
        }

        /// <summary>
        /// Queues the OIDs for one key or, for branches, recursively for all subkeys. It skips keys
        /// with GUI "15", flag "5" or a failed condition.
        /// </summary>
        public void RefreshKey(KeyElement ke)
        {
            if ((ke.sGUI == "15") || (ke.sFlag == "5") || !this.CheckCond(this.p, ke.iCondition))
            {
                return;
            }
            // The status code and text keys also issue an indexed SNMP request immediately, on top
            // of any queued OID.
            if ((ke.iKey == 0x529) || (ke.iKey == 0x52a))
            {
                this.snmpu.GetIndexed(this.p.IPaddress, this.sCommunity, ke.iKey, ke.sOID);
            }
            if (ke.iType == 3)
            {
                if (ke.sGUI == "18")
                {
                    return;
                }
                // With the default threshold 1, a TryKey level of 0 is skipped and 1 is queued
                // before its sub-variables are scanned. A level of 2 is queued and ends the
                // method. With retry (threshold 0) every level is queued and there is no early
                // exit.
                int level = this.p.TryKey(ke, this.bMC560Filter);
                if ((level >= this.iRefreshLevel) && !string.IsNullOrEmpty(ke.sOID))
                {
                    // Key 0x8e is never queued when the configured customer equals one fixed name.
                    if ((PsvConfig.Customer != "BRAVERIA") || (ke.iKey != 0x8e))
                    {
                        this.snmpu.QueueAdd(ke.sOID, ke.iKey);
                        if ((level == 2) && (this.iRefreshLevel == 1))
                        {
                            return;
                        }
                    }
                }
                if (ke.alSubVars == null)
                {
                    return;
                }
                foreach (KeyElement element in ke.alSubVars)
                {
                    int subLevel = this.p.TryKey(element, this.bMC560Filter);
                    if ((subLevel >= this.iRefreshLevel) && !string.IsNullOrEmpty(element.sOID))
                    {
                        this.snmpu.QueueAdd(element.sOID, element.iKey);
                        if ((subLevel == 2) && (this.iRefreshLevel == 1))
                        {
                            // This return leaves the whole method, so sub-variables after the
                            // first level-2 one are not queued.
                            return;
                        }
                    }
                }
            }
            else if ((ke.iType != 4) && (ke.alSubkeys != null))
            {
                foreach (KeyElement subKey in ke.alSubkeys)
                {
                    this.RefreshKey(subKey);
                }
            }
        }

        /// <summary>
        /// Inserts a line break after every period, comma and exclamation mark, so "A. B!" becomes
        /// "A.&lt;br&gt; B!&lt;br&gt;". It always returns false so GetSnmpData can return its
        /// result directly.
        /// </summary>
        private bool ShowError(string sMsg)
        {
            string[] aMarks = new string[] { ".", ",", "!" };
            foreach (string sMark in aMarks)
            {
                sMsg = sMsg.Replace(sMark, sMark + "<br>");
            }
            this.w("<p><font color=red>" + sMsg);
            this.w("<p>" + this.StringName(DDK.VA_ShowingCachedValues));
            this.w("</font><p>");
            return false;
        }

        /// <summary>
        /// Sets Status to 2 both in the Printer table and on the object, so later checks for Status
        /// 0 in this request also fail.
        /// </summary>
        private void MakePrinterInactive(PSVPrinter p)
        {
            using (PSVDB psvdb = this.NewPSVDB())
            {
                psvdb.db.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Int(2).Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
            }
            p.Status = 2;
        }

        /// <summary>
        /// Fetches the queued OIDs and saves them only if the returned MAC matches the stored one.
        /// It returns true on success and false after writing an error, in which case nothing is
        /// saved.
        /// </summary>
        private bool GetSnmpData()
        {
            try
            {
                if (this.bDebug)
                {
                    this.w("<br>Geting SNMP Data... ");
                }
                // Condition 0xa7 forces one-request-per-OID mode from the start; condition 0x134
                // means the printer may be sent a wake-up.
                bool bGetOneByOne = this.p.CheckCond(0xa7, false);
                bool bCanWakeUp = this.p.CheckCond(0x134, false);
                bool bWakeUp = false;
                if (!bGetOneByOne)
                {
                    try
                    {
                        if (this.bDebug)
                        {
                            this.w("<br>SNMP Get by 10 requesting: " + this.snmpu.lOidsQueue.Count);
                        }
                        // A failed batch get switches to one-by-one. If the printer can be woken
                        // and only 1 to 9 non-null values came back (for example 4), a wake-up is
                        // sent first.
                        bGetOneByOne = !this.snmpu.QueueGetSync(this.p.IPaddress, this.p.GetCommunity());
                        if (bGetOneByOne && bCanWakeUp)
                        {
                            int iValueCount = 0;
                            foreach (string value in this.snmpu.dKey2Value.Values)
                            {
                                if (value != null)
                                {
                                    iValueCount++;
                                }
                            }
                            if ((iValueCount > 0) && (iValueCount < 10))
                            {
                                bWakeUp = true;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        if (this.bDebug)
                        {
                            this.w("<br>Exception: " + exception.StackTrace + "<p>" + exception.StackTrace);
                        }
                        // A timeout also switches to one-by-one and, where possible, to a wake-up;
                        // any other exception goes to the outer catch.
                        if (exception.Message.IndexOf("Timeout") >= 0)
                        {
                            if (this.bDebug)
                            {
                                this.w(" TIMEOUT ");
                            }
                            bGetOneByOne = true;
                            if (bCanWakeUp)
                            {
                                bWakeUp = true;
                            }
                        }
                        else
                        {
                            throw exception;
                        }
                    }
                }
                if (bWakeUp)
                {
                    this.TryCatch(delegate {
                        this.w(this.SN(0x12d3));
                        PSVCore.Network.Util.WakeUpPrinter(this.p.Address);
                    });
                }
                string message = this.MacAddressValue();
                // The single-OID pass also runs after a batch that returned no MAC value, since
                // verification below needs one.
                if (bGetOneByOne || string.IsNullOrEmpty(message))
                {
                    if (this.bDebug)
                    {
                        this.w("<p>SNMP Get by 1 requesting: " + this.snmpu.lOidsQueue.Count);
                    }
                    this.snmpu.QueueGet1(this.p.IPaddress, this.p.GetCommunity());
                    message = this.MacAddressValue();
                }
                if (this.bDebug)
                {
                    this.w("<p>Received total: " + this.snmpu.dKey2Value.Count);
                }
                this.wf(" " + this.StringName(DDK.MHU_VerifyingRequest) + "...");
                string mACaddress = this.p.MACaddress;
                if (string.IsNullOrEmpty(message))
                {
                    return this.ShowError(this.StringName(DDK.VA_CannotReadMacAddress));
                }
                // A MAC different from the stored one is taken to mean another device now answers
                // at this address, so the printer is marked inactive and nothing is saved.
                if (message != mACaddress)
                {
                    this.MakePrinterInactive(this.p);
                    return this.ShowError(this.StringName(DDK.MHU_PrinterIsInactive) + "!" + this.StringName(DDK.MHU_Reason) + " " + this.StringName(DDK.MHU_ThisPrinterIsNotResponding));
                }
                // Supply percentages are derived from the fetched values before saving, and all
                // values then share one timestamp.
                PrinterMib.CalcSuppliesPercents(this.p, this.snmpu.dKey2Value);
                if (this.bDebug)
                {
                    foreach (KeyValuePair<int, string> pair in this.snmpu.dKey2Value)
                    {
                        KeyElement element = this.DataDict.GetKey(pair.Key);
                        if (element != null)
                        {
                            this.w("<li>" + element.sDesc + " : " + pair.Key + " : " + element.sOID + " = " + ((pair.Value == null) ? "[null]" : ("<b>" + HttpUtility.HtmlEncode(pair.Value) + "</b>")) + "<br>");
                        }
                    }
                }
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    DateTime now = DateTime.Now;
                    foreach (KeyValuePair<int, string> pair in this.snmpu.dKey2Value)
                    {
                        this.p.SaveVarVal(db, pair.Key, pair.Value, now);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                this.w("<p><font color=red>Error getting data. ");
                if (this.bDebug)
                {
                    this.w(exception.Message + "<br>" + exception.StackTrace);
                }
                this.w("<p>Showing cached values.");
                this.w("<p></font>");
            }
            return false;
        }

        /// <summary>
        /// Returns the primary MAC key's value, or the second MAC key's value when the first is
        /// null or empty.
        /// </summary>
        private string MacAddressValue() 
        {
            string r = snmpu.KeyValue(Engine.KEY_MACADDR);
            if (string.IsNullOrEmpty(r))
                r = snmpu.KeyValue(Key.keyMacAddress2);
            return r;
        }

        /// <summary>
        /// Links back to this page with refresh=true added when missing. A request that already
        /// refreshed also adds retry=true, so "P_ID=5" becomes
        /// "P_ID=5&amp;refresh=true&amp;retry=true" and the next load lowers the refresh threshold.
        /// </summary>
        private void ShowRefreshButton()
        {
            string query = this.Request.ServerVariables["QUERY_STRING"];
            if (query != "")
            {
                if (query.IndexOf("refresh=true") < 0)
                {
                    query = query + "&refresh=true";
                }
            }
            else
            {
                query = "refresh=true";
            }
            if (this.bRefresh)
            {
                query = query + "&retry=true";
            }
            this.wButtonLink(this.StringName(0xbd8), "Printer1.aspx?" + query);
        }

        /// <summary>
        /// Returns the trimmed value, or "" for null. When a subkey whose condition holds has a
        /// string for id 3 equal to the trimmed value, it returns that subkey's string in the page
        /// language instead; the first match wins.
        /// </summary>
        public string TranslateValue(KeyElement ke, string Value)
        {
            string sResult = (Value == null) ? "" : Value.Trim();
            if ((Value != null) && (ke.alSubkeys != null))
            {
                string sDesc = null;
                string sName = null;
                foreach (KeyElement element in ke.alSubkeys)
                {
                    if (this.CheckCond(this.p, element.iCondition))
                    {
                        this.GetString1(element.iKey, 3, ref sDesc, ref sName);
                        if (sDesc.Trim() == Value.Trim())
                        {
                            this.GetString(element.iKey, this.iLanguageId, ref sResult, ref sName);
                            break;
                        }
                    }
                }
            }
            return sResult;
        }

        /// <summary>
        /// Keeps the user's chosen printer ids in a cookie named "my" as a comma list such as
        /// "3,7", loaded when constructed. Every change rewrites the whole cookie with a 100-day
        /// expiry.
        /// </summary>
        private class MyPrinters
        {
            private const string csCookieName = "my";
            /// <summary>
            /// Used as a set: only the keys matter, so repeated ids collapse into one entry.
            /// </summary>
            private Dictionary<int, bool> dMy;
            private PSVData psvdata;

            public MyPrinters(PSVData d)
            {
                this.psvdata = d;
                this.Load();
            }

            /// <summary>
            /// Adds or re-adds the id and always saves, which also renews the cookie's expiry.
            /// </summary>
            public void Add(int iP_ID)
            {
                this.dMy[iP_ID] = true;
                this.Save();
            }

            public bool Contains(int iP_ID)
            {
                return this.dMy.ContainsKey(iP_ID);
            }

            /// <summary>
            /// Saves only when the id was present, so removing an unknown id leaves the cookie
            /// alone.
            /// </summary>
            public void Delete(int iP_ID)
            {
                if (this.dMy.ContainsKey(iP_ID))
                {
                    this.dMy.Remove(iP_ID);
                    this.Save();
                }
            }

            /// <summary>
            /// Entries that do not parse as integers are dropped; a missing or empty cookie gives
            /// an empty list.
            /// </summary>
            public void Load()
            {
                this.dMy = new Dictionary<int, bool>();
                string cookie = Printer1.GetCookie(csCookieName);
                if (!string.IsNullOrEmpty(cookie))
                {
                    string[] aIds = cookie.Split(new char[] { ',' });
                    foreach (string sId in aIds)
                    {
                        int iP_ID;
                        if (int.TryParse(sId, out iP_ID))
                        {
                            this.dMy[iP_ID] = true;
                        }
                    }
                }
            }

            /// <summary>
            /// An empty list saves an empty cookie value with a fresh expiry rather than deleting
            /// the cookie.
            /// </summary>
            public void Save()
            {
                string cookievalue = "";
                foreach (int iP_ID in this.dMy.Keys)
                {
                    if (!string.IsNullOrEmpty(cookievalue))
                    {
                        cookievalue = cookievalue + ",";
                    }
                    cookievalue = cookievalue + iP_ID.ToString();
                }
                Printer1.SetCookie(csCookieName, cookievalue, 100);
            }
        }

        /// <summary>
        /// One row returned by GetPrintersForSite: printer id, serial number, model and address
        /// from the Printer table.
        /// </summary>
        private class PrinterRecord
        {
            public int iP_ID;
            public string SerialNumber;
            public string ModelName;
            public string Address;
        }
    }
}
