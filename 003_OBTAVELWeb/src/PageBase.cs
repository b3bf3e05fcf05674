/*
 * Base class for the application's pages; it writes HTML straight to the response and wraps the
 * data dictionary, edition settings and database helpers. The constructor picks a feature level
 * from the edition and hooks Page_Load, which caches admin state and may take a feature level from
 * session. Header and menu helpers then read the frames cookie through cookiecheck and the static
 * headerType to choose between framed and unframed, Classic and Okips layouts. Every page header
 * passes through CheckAccessCondition, which checks file existence, edition lists and a recursive
 * condition tree. Other helpers build printer drop-downs, cache XML in Application state and
 * estimate supply change dates stored in SuppliesStart.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Net;
using System.Xml;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using System.Globalization;
using System.Text;
using PSVCore;
using PSVCore.Web;
using Microsoft.VisualBasic;
namespace OBTAVEL.Web
{
    public class PageBase: System.Web.UI.Page
    {
        /// <summary>
        /// Cached user id text, filled on the first read of iU_ID and then kept for the rest of
        /// this page instance, so a session change during the request is not seen.
        /// </summary>
        private string U_ID;
        /// <summary>
        /// Filled from UserIsAdmin in Page_Load, DisplayHeader and CreateDropDownMenusForFrames;
        /// CheckCondition1 reads this field rather than calling UserIsAdmin, so it stays false
        /// until one of those has run.
        /// </summary>
        protected bool IsUserAdmin;
        /// <summary>
        /// Region code copied from PsvConfig in the constructor; the menu filters compare it to
        /// text codes such as "11" and "15", so it must stay a string.
        /// </summary>
        protected string sRegion;
        /// <summary>
        /// Feature level "easy", "advanced" or "pro", chosen by the constructor and possibly
        /// replaced in Page_Load from Session["features"]; it gates header tabs, setup wizard steps
        /// and the initial frame widths.
        /// </summary>
        protected string sFeatures;
        protected string strSNMPValue;
        protected string strROID;
        protected string strRAddress;
        protected bool blnSNMPOK;
        /// <summary>
        /// Receives the Application-cached config document on every ConfigGet; ConfigSave writes
        /// whatever this instance last received, so ConfigGet has to run first on the same page
        /// object.
        /// </summary>
        public XmlDocument xmlConfig;
        protected bool IsDemoMode;
        protected bool UseCache = false;
        /// <summary>
        /// Set only by cookiecheck from the COOKIEFRAME cookie; it stays false until some header
        /// helper calls cookiecheck.
        /// </summary>
        public bool bFrames;
        /// <summary>
        /// Set by the constructor for the "nlite" edition, by ModeNlite, or by Page_Load when the
        /// Application flag is present; it strips help icons and the full header.
        /// </summary>
        public bool bLite;

        #region " Public Procedures "
        /// <summary>
        /// Every HTML helper below writes through these overloads, so output order equals call
        /// order and nothing is encoded here.
        /// </summary>
        protected void w(string s)
        {
            Response.Write(s);
        }

        protected void w(object o)
        {
            Response.Write(o);
        }

        /// <summary>
        /// Appends a CR LF pair so the generated markup or script stays readable line by line.
        /// </summary>
        protected void wl(string s)
        {
            Response.Write(s + "\r\n");
        }

        /// <summary>
        /// Flushes after writing so the client receives what is buffered so far instead of waiting
        /// for the page to finish.
        /// </summary>
        protected void wf(string s)
        {
            Response.Write(s);
            Response.Flush();
        }

        /// <summary>
        /// These properties forward to static PsvConfig values on each read; nothing is cached in
        /// the page.
        /// </summary>
        protected DataDictReader DataDict
        {
            get
            {
                return PsvConfig.datadict;
            }
        }

        protected string Version
        {
            get
            {
                return PsvConfig.Version;
            }
        }

        protected int Brand
        {
            get
            {
                return PsvConfig.Brand;
            }
        }

        protected string Edition
        {
            get
            {
                return PsvConfig.Edition;
            }
        }

        /// <summary>
        /// Built on each read from a fixed start year, a hyphen and the current server year.
        /// </summary>
        protected string COPYRIGHT
        {
            get
            {
                return "2001-" + DateTime.Now.Year.ToString();
            }
        }

        /// <summary>
        /// Comma-separated list of dictionary keys kept as plain text for callers to split.
        /// </summary>
        protected string DefaultColumns = "715,126,125,122,123";
        /// <summary>
        /// Starts as Engine.RSIDCONDITION and is appended to the printer SQL; the drop-down
        /// builders overwrite it whenever RS_ID is above 0, and the new text then stays for any
        /// later call on the same page instance.
        /// </summary>
        protected string strRSIDCondition = Engine.RSIDCONDITION;
        protected string BrandAppName = "PrintSuperVision";
        public string VelrotroBgColor = "navy";
        /// <summary>
        /// Static, so one value is shared by every page instance and request in the application;
        /// CreatePageHeader falls back to "Okips" when it is empty.
        /// </summary>
        public static string headerType = "";
        /// <summary>
        /// Null until the first read of iLanguageId, which then keeps the PsvConfig answer for this
        /// page instance.
        /// </summary>
        private int? _iLanguageId = null;
        /// <summary>
        /// Null until the first UserIsAdmin call; later calls reuse the stored answer.
        /// </summary>
        private bool? _userIsAdmin = null;

        /// <summary>
        /// Runs before Page_Load, so the edition mapping and BrandAppName are ready for any event
        /// handler in derived pages.
        /// </summary>
        public PageBase()
        {
            try
            {
                sRegion = PsvConfig.Region;
                // "nlite" also turns on bLite; any unknown edition text falls back to "easy", the
                // same level as "nlite".
                if (Edition == "nlite")
                {
                    bLite = true;
                    sFeatures = "easy";
                }
                else if (Edition == "ent")
                {
                    sFeatures = "advanced";
                }
                else if (Edition == "pro")
                {
                    sFeatures = "pro";
                }
                else
                {
                    sFeatures = "easy";
                }
                // Convert.ToString turns a missing Application entry into an empty string, which
                // replaces the default name set in the field initializer.
                BrandAppName = Convert.ToString(Context.Application["BrandAppName"]);

                // The handlers are attached last, so an exception above skips them and the page
                // then runs without Page_Load and without the pdbx disposal in Page_Unload.
                Unload += new System.EventHandler(this.Page_Unload);
                Load += new System.EventHandler(this.Page_Load);
            }
            catch(Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Lazily asks PsvConfig for the language once per page instance; the setter lets a page
        /// force another language for every later StringName, StringDesc and GetString call.
        /// </summary>
        protected int iLanguageId
        {
            get
            {
                if (_iLanguageId == null)
                {
                    _iLanguageId = PsvConfig.GetLanguageId();
                }
                return _iLanguageId.Value;
            }
            set
            {
                _iLanguageId = value;
            }
        }

        /// <summary>
        /// Detects the handheld user agent once per session and stores the result in
        /// Session["isPPC"], where the setter can also override it.
        /// </summary>
        public bool isPPC
        {
            get
            {
                bool isppc = false;
                try
                {
                    if (Context.Session["isPPC"] == null)
                    {
                        String UserAgent = Context.Request.ServerVariables["HTTP_USER_AGENT"];
                        // IndexOf plus one above zero is a contains test; upper-casing both sides
                        // makes it case-insensitive. A missing user agent throws, the empty catch
                        // returns false, and nothing is cached, so the test repeats on the next
                        // read.
                        isppc = (UserAgent.ToUpper().IndexOf("Windows CE; PPC;".ToUpper(), 0) + 1) > 0;
                        Context.Session["isPPC"] = isppc;
                    }
                    else
                    {
                        isppc = Convert.ToBoolean(Context.Session["isPPC"]);
                    }
                }
                catch
                {
                }
                return isppc;
            }
            set
            {
                Context.Session["isPPC"] = value;
            }
        }
        /// <summary>
        /// Returns the session user id as text, "" when nobody is logged in; many checks compare
        /// against "" rather than parsing a number.
        /// </summary>
        protected string iU_ID
        {
            get
            {
                if (U_ID == null)
                {
                    // For the "ez" edition a fixed id is used and the session is not consulted, so
                    // every visitor counts as logged in.
                    if (this.Edition.ToLower()=="ez")
                    {

                        U_ID = "48";
                    }
                    else
                    {
                        // Convert.ToString returns "" for a missing session entry, which is the
                        // not-logged-in value used throughout.
                        U_ID = Convert.ToString(Context.Session["U_ID"]);
                        if (U_ID == null)
                        {
                            U_ID = "";
                        }
                    }
                }
                return U_ID;
            }
        }

        /// <summary>
        /// Localized name for a dictionary key in the page's current language.
        /// </summary>
        protected string StringName(int key)
        {
            return PsvConfig.StringName(key, iLanguageId);
        }

        protected string StringName(DDK eDDK)
        {
            return PsvConfig.StringName((int)eDDK, iLanguageId);
        }

        /// <summary>
        /// Localized description for a key, the companion text to StringName.
        /// </summary>
        protected string StringDesc(int key)
        {
            return PsvConfig.StringDesc(key, iLanguageId);
        }

        protected string StringDesc(DDK eDDK)
        {
            return PsvConfig.StringDesc((int) eDDK, iLanguageId);
        }
        // get string with onlt one connection
        protected void GetString(DDK eDDK, ref string name, ref string desc)
        {
            GetString((int)eDDK, ref name, ref desc);
        }

        protected void GetString(int key, ref string name, ref string desc)
        {
            StringElement stringElement = PsvConfig.datadict.GetString(key, iLanguageId);
            name = stringElement.Name;
            desc = stringElement.Desc;
        }

        // get keystring with onlt one connection
        protected StringElement KeyString(int key)
        {
            return PsvConfig.datadict.GetString(key, iLanguageId);
        }

        // get string with onlt one connection
        protected void GetString(int key, int lang, ref string name, ref string desc)
        {
            StringElement stringElement = null;
            stringElement = this.DataDict.GetString(key, lang);
            name = stringElement.Name;
            desc = stringElement.Desc;
            stringElement = null;
        }

        // get string with onlt one connection & does NOT do a GetString
        // use only for String arrays that are already initialized
        protected void GetString1(int key, int lang, ref string name, ref string desc)
        {
            // Reads the preloaded seArray directly; any exception, such as a key or language
            // outside the array, is logged and both outputs become "".
            try
            {
                if (this.DataDict != null && this.DataDict.seArray[key, lang] != null)
                {
                    name = this.DataDict.seArray[key, lang].Name;
                    desc = this.DataDict.seArray[key, lang].Desc;
                }
                else
                {
                    name = "";
                    desc = "";
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogMessage("Error: " + ex + " in GetString1(key=" + key + " lang=" + lang);
                name = desc = "";
            }
        }

        // get name only with one connection & does NOT do a GetString
        // use only for String arrays that are already initialized
        protected string StringName1(int key, int lang)
        {
            if (this.DataDict != null && this.DataDict.seArray[key, lang] != null)
            {
                return this.DataDict.seArray[key, lang].Name;
            }
            else
            {
                return "";
            }
        }

        #region Gen Procedures used by RpLink
        /// <summary>
        /// Asks PsvConfig once per page instance and caches the answer; Page_Load and the header
        /// builders all reuse it.
        /// </summary>
        public bool UserIsAdmin()
        {
            if (_userIsAdmin == null)
            {
                _userIsAdmin = PsvConfig.UserIsAdmin();
            }
            return _userIsAdmin.Value;
        }

        /// <summary>
        /// Overload without a key, so non-admins get the inline message rather than a redirect.
        /// </summary>
        public bool NoAccess()
        {
            return NoAccess(0);
        }

        /// <summary>
        /// Returns true when the caller must stop because the user is not an admin. With a positive
        /// key the user is sent to LoginForm.aspx with that key in redir; Response.Redirect ends
        /// the request, so the return is only reached on the message path.
        /// </summary>
        public bool NoAccess(int iKey)
        {
            if (!this.UserIsAdmin())
            {
                if (iKey > 0)
                {
                    Response.Redirect("LoginForm.aspx?redir=" + iKey);
                }
                else
                {
                    w("<br><span class=textBold>This feature is for Administrators only.</span>");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows dictionary string 2909 as a full error page; PopError clears any buffered output
        /// first.
        /// </summary>
        public void NoAccessMsg()
        {
            PopError(StringName(2909), true);
        }

        /// <summary>
        /// Conversion.Val reads the leading number of the user id text, so "" and "0" both mean no
        /// user and return false before any printer lookup.
        /// </summary>
        public bool UserInGroupAdmin2(int iP_ID)
        {
            if (iU_ID == "")
            {
                return false;
            }
            int intU_ID = Convert.ToInt32(Conversion.Val(iU_ID));
	        if (intU_ID == 0)
            {
               return false;
            }

            // The printer comes from the cached PSVData snapshot, so no database query is made
            // here.
            PSVData psvdata = PSVDataCache.Get();
            PSVPrinter p = psvdata.GetPrinter(iP_ID);
            return UserIsGroupAdmin3(intU_ID, p);
        }

        /// <summary>
        /// Walks up the parent group chain and returns true at the first printer or group whose
        /// Admin equals the user id; reaching a null parent returns false. Example: printer admin
        /// 3, its group admin 7, user 7 gives true on the second level.
        /// </summary>
        public bool UserIsGroupAdmin3(int intU_ID, PSVPrinter p)
        {
            if (p == null)
                return false;
            if (p.Admin == intU_ID)
                return true;
            return UserIsGroupAdmin3(intU_ID, p.pGroup);
        }

        /// <summary>
        /// Assistant view is on when the request has mode=desktop or the session view is
        /// "assistant"; ShowPageHeader then draws the menu-less header.
        /// </summary>
        public bool AssistantView()
        {
            return (Request["mode"] == "desktop" || (string)Session["view"] == "assistant");
        }

        /// <summary>
        /// Emits a script that calls HelpUpdate in the top-level psvheader frame, which
        /// DisplayHeader defines; the script's own try/catch hides the call when that frame is
        /// absent.
        /// </summary>
        public void HeaderHelpUpdate(string sHelpID)
        {
            w("<script>try{top.psvheader.HelpUpdate('"+sHelpID+"');}catch(e){}</script>"+Environment.NewLine);
        }

        // Create the tags for the page header and also add the help icon.
        // iKey is the string key of the page help information.
        // iKey + 1 is the key of the short help description.
        // iKey + 10 is the key of the detail help description.
        public void ShowPageHeader(DDK key)
        {
            ShowPageHeader((int)key);
        }

        /// <summary>
        /// Chooses between the menu-less assistant header and the normal header; in the normal path
        /// the title and help text come from the key and the icon from language slot 8.
        /// </summary>
        public void ShowPageHeader(int iKey)
        {
            if (AssistantView())
            {
                ShowHeaderNomenu(iKey);
            }
            else
            {
                string PageTitle = null;
                string PageHelp = null;
                GetString(iKey, ref PageTitle, ref PageHelp);
                string IconImg = StringName1(iKey, 8);
                // Positional call into the four-argument overload: the help text arrives as sDesc
                // and the slot-8 icon text as sHelp, which later becomes the help id.
                ShowPageHeader(iKey, PageTitle, PageHelp, IconImg);
            }
        }

        /// <summary>
        /// Uses language slot 9 for the icon, while the normal header path reads slot 8 for its
        /// fourth argument.
        /// </summary>
        public void ShowHeaderNomenu(int iKey)
        {
            string sPageTitle = StringName(iKey);
            string sDescription = StringDesc(iKey);
            string sIconImg = StringName1(iKey, 9);
            ShowHeaderNomenu(sPageTitle, sIconImg, null, sDescription);
        }

        public void ShowHeaderNomenu(string sPageTitle, string sIconImg, string sCustomLogo)
        {
            ShowHeaderNomenu(sPageTitle, sIconImg,sCustomLogo, null);
        }

        /// <summary>
        /// Writes a full html/head/body opening with the title inside a fixed layout; title, icon,
        /// logo and description are inserted raw, so callers must pass ready-made HTML-safe text.
        /// </summary>
        public void ShowHeaderNomenu(string sPageTitle, string sIconImg, string sCustomLogo, string sDescription)
        {
            w("<html><head>");
            w("<link rel='stylesheet' href='css/textstyle.css'><link rel='stylesheet' href='css/okips.css' >");
            w("<title>PrintSuperVision: "+sPageTitle+"</title></head><body>");
            if (!string.IsNullOrEmpty(sCustomLogo))
            {
                w("<img align=right src='" + sCustomLogo + "'>");
            }
            w("<div id=Logo><img class='img1' src='"+PSVHeader.logoimg+"'></div><div id=TopNav></div>");
            w("<div>HeaderSpacer</div>");
            w("<div id=SubNav><div id=SubNavTitle>PrintSuperVision<br><span id=PSVEdition>Enterprise&nbsp;Edition</span></div></div>");
            w("<br><div id=contentHeadOneTxtImg><h2><img src='"+sIconImg+"'>&nbsp;"+sPageTitle+"</h2></div>");
            w("<div id=contentHeadOneImg></div><div id=SubHeadTwo></div><div id=flclear></div>");
            if (sDescription != null)
            {
            	w(sDescription + "<br>");
            }
        }

        /// <summary>
        /// Variant for pages one folder down: every stylesheet and logo path is prefixed with ../
        /// and the logo block is wrapped in a link to the parent folder.
        /// </summary>
        public void ShowHeaderNomenuApp(string sPageTitle, string sIconImg, string sCustomLogo, string sDescription)
        {
            w("<html><head>");
            w("<a href='../'>");
            w("<link rel='stylesheet' href='../css/textstyle.css'><link rel='stylesheet' href='../css/okips.css' >");
            w("<title>PrintSuperVision: " + sPageTitle + "</title></head><body>");
            if (!string.IsNullOrEmpty(sCustomLogo))
            {
                w("<img align=right src='" + sCustomLogo + "'>");
            }
            w("<div id=Logo><img class='img1' src='../" + PSVHeader.logoimg + "'><br><br></div><div id=TopNav></div>");
            w("<div>HeaderSpacer</div>");
            w("<div id=SubNav><div id=SubNavTitle>PrintSuperVision<br><span id=PSVEdition>Enterprise&nbsp;Edition</span></div></div>");
            w("</a>");
            w("<br><div id=contentHeadOneTxtImg><h2><img src='" + sIconImg + "'>&nbsp;" + sPageTitle + "</h2></div>");
            w("<div id=contentHeadOneImg></div><div id=SubHeadTwo></div><div id=flclear></div>");
            if (sDescription != null)
            {
                w(sDescription + "<br>");
            }
        }

        /// <summary>
        /// Builds a breadcrumb title "first&gt;second" from two keys; help text and icon both come
        /// from the first key.
        /// </summary>
        public void ShowPageHeader1(int iKey1, int iKey2)
        {

            string Title = null;
            string Help = null;
            string Title2 = null;
            string Help2 = null;
            GetString(iKey1, ref Title, ref Help);
            GetString(iKey2, ref Title2, ref Help2);
            Title = Title + ">" + Title2;
            string IconImg = StringName1(iKey1, 8);
            ShowPageHeader(iKey1, Title, Help, IconImg);
        }
        /// <summary>
        /// Like the two-key version, but the second part of the title is caller text, e.g. key
        /// title "Printers" with sName "Lab" gives "Printers&gt;Lab".
        /// </summary>
        public void ShowPageHeader1(int iKey1, string sName)
        {

            string Title = null;
            string Help = null;
            
            GetString(iKey1, ref Title, ref Help);
            Title = Title + ">" + sName;
            string IconImg = StringName1(iKey1, 8);
            ShowPageHeader(iKey1, Title, Help, IconImg);
        }

        /// <summary>
        /// Title and help come from iKey1, while the slot-8 icon text comes from iKey2.
        /// </summary>
        public void ShowPageHeader1(int iKey1, int iKey2, string sName)
        {

            string Title = null;
            string Help = null;

            GetString(iKey1, ref Title, ref Help);
            Title = Title + ">" + sName;
            string IconImg = StringName1(iKey2, 8);
            ShowPageHeader(iKey1, Title, Help, IconImg);
        }

        /// <summary>
        /// Same title as ShowPageHeader1(int, int), but the slot-8 icon text is taken from the
        /// second key.
        /// </summary>
        public void ShowPageHeader2(int iKey1, int iKey2)
        {

            string Title = null;
            string Help = null;
            string Title2 = null;
            string Help2 = null;
            GetString(iKey1, ref Title, ref Help);
            GetString(iKey2, ref Title2, ref Help2);
            Title = Title + ">" + Title2;
            string IconImg = StringName1(iKey2, 8);
            ShowPageHeader(iKey1, Title, Help, IconImg);
        }

        // Another version
        public void ShowPageHeader(int iKey, string sTitle, string sDesc, string sHelp)
        {
            // Order matters: access is checked before any output, then the html head, then the
            // header bar, then the bold description line.
            try
            {
                KeyElement k = DataDict.GetKey(iKey);
                // A refused key redirects to the login page with the key in redir; key 1733 skips
                // the check entirely.
                if (!CheckAccessCondition(iKey) && iKey != 1733)
                {
                    Response.Redirect("LoginForm.aspx?redir=" + iKey);
                }
                string IconImg = StringName1(iKey, 9);
                // CreatePageHeader adds the "icons/" folder itself, so a stored "icons/x.gif"
                // becomes "x.gif" here to avoid a doubled folder.
                IconImg = IconImg.Replace("icons/", "");
                PrintTextHead();
                CreatePageHeader(IconImg, "&nbsp;" + sTitle, "help", sHelp, true);
                w("<b>" + sDesc + "</b><br>");
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;   // the refused request's redirect ends the response
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the key and shown inline, so the page may carry
                // a partly written header followed by the error text.
                TraceUtil.LogMessage("ShowPageHeader(" + iKey + ")");
                TraceUtil.LogError(ex);
                w("<p>Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes its own HTML head with the language charset and a white body, then the full
        /// header with no icon link, demo file or custom title.
        /// </summary>
        public void CreatePageHeader3(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup)
        {
            w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'><meta http-equiv='Content-Type' content='text/html; charset=" + GetCharset() + "'></HEAD><body bgcolor=white>");
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, bToPopup, "", "", "", "");
        }

        // Create the tags for the page header of the PrinterPage
        // Text and Category are optional
        //bToPopUp : only false for online demo

        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup, string linkToIcon, string sDemoFile, string sDemoID)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, bToPopup, linkToIcon, sDemoFile, sDemoID, "");
        }

        // Create the tags for the page header of the PrinterPage
        // Text and Category are optional
        // Used only in ReportPrinter
        //bToPopUp : only false for online demo
        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup, string linkToIcon, string sDemoFile)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, bToPopup, linkToIcon, sDemoFile, "", "");
        }
        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup, string linkToIcon)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, bToPopup, linkToIcon, "", "", "");
        }

        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, bToPopup, "", "", "", "");
        }

        /// <summary>
        /// The shorter overloads fill the remaining arguments with empty strings and a false popup
        /// flag.
        /// </summary>
        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, sHelpID, false, "", "", "", "");
        }

        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile)
        {
            CreatePageHeader(sIconFile, sCaption, sHelpFile, "", false, "", "", "", "");
        }
        public void CreatePageHeader(string sIconFile, string sCaption)
        {
            CreatePageHeader(sIconFile, sCaption, "", "", false, "", "", "", "");
        }

        /// <summary>
        /// Central header writer: remote access gate, frame detection, optional site header,
        /// help-frame sync, then the Classic table or Okips block. Passing "" for sHelpID
        /// suppresses the help icon in both layouts.
        /// </summary>
        public void CreatePageHeader(string sIconFile, string sCaption, string sHelpFile, string sHelpID, bool bToPopup, string linkToIcon, string sDemoFile, string sDemoID, string strTitle)
        {
            string ua;
            ua = Context.Request.UserHostAddress;
            // With remote access turned off only loopback clients (IPv4 or IPv6) pass; the
            // redirect ends the request before anything else is written.
            if (PsvConfig.AllowRemoteAccess == false && ua != "127.0.0.1" && ua != "::1")
            {
                Response.Redirect("~/AccessDenied.aspx?");
            }

            // Must run before the bFrames test below, because bFrames keeps its default of false
            // until cookiecheck reads the cookie.
            cookiecheck();
            if (!bFrames)
            {
                // Pop-up windows and the handheld view skip the title and site header and get only
                // the compact header bar.
                if ((!(Request["popUp"] == "true")) && !isPPC)
                {
                    if (strTitle == "")
                    {
                        strTitle = sCaption;
                    }
                    w("<title>" + BrandAppName + ": " + strTitle + "</title>");
                    if (headerType == null || headerType == "")
                    {
                        // should not happen but sanity check : got cookie, but not Session("header") ...
                        headerType = "Okips";
                    }
                    // The lite mode only links the stylesheet; every other mode writes the whole
                    // site header through DisplayHeader.
                    if (bLite)
                    {
                        w("<LINK href='css/okips.css' rel='stylesheet'>");
                        // During install (plugin), header may not exist yet until right after
                    }
                    else
                    {
                        DisplayHeader();
                    }
                    if (headerType == "Classic")
                    {
                        w("<BR>");
                    }
                }
            }
            // Always emitted, so the help frame follows the page even when the title and site
            // header were skipped above.
            HeaderHelpUpdate(sHelpID);

            if (headerType == "Classic")
            {
                w("<table border=0 cellpadding=0 cellspacing=0 width=100%");
                w("><tr><td rowspan=2 width=4% valign=top>");
                // With a link target the icon is wrapped in an anchor opening in the psvoptions
                // window.
                if (!(linkToIcon == ""))
                {
                    w("<a href='" + linkToIcon + "' target='psvoptions'>");
                }
                w("<img border=0 src='icons/" + sIconFile + "' align='left'>");
                if (!(linkToIcon == ""))
                {
                    w("</a>");
                }
                w("</td><td align=left valign=center width=86%><span class='pageHeader'> " + sCaption + "</span></td>");

                w("<td align='right' width='3%'>");
                w("<a href='javascript:window.print()'><img src='icons/print16.gif' border='0' title=\"" + this.StringName(2632) + "\"></a>&nbsp;");
                w("<td align=left valign=center width=7%>");
                // The help icon is left out in lite mode or when no help id is given.
                if (!(bLite || sHelpID == ""))
                {
                    ShowHelpIcon(sHelpID, sHelpFile, bToPopup);
                }
                w("");
                w("<tr><td colspan=3 valign=top><img width=100% height=1 src='img/dot_red.gif' border=0 valign=top></td></tr></table><span class=textPlain>");
            }
            else if (headerType == "Okips")
            {
                // In framed mode the site header was not written by this page above, so the
                // stylesheet and spacer are added here.
                if (bFrames)
                {
                    w("<LINK href='css/okips.css' rel='stylesheet'>");
                    w("<nobr><DIV id=HeaderSpacer></DIV>");
                }
                w("<DIV id=contentHeadOneTxtImg><H2><img src='icons/" + sIconFile + "'>" + sCaption + "</H2></DIV>");
                w("<DIV id=contentHeadOneImg></DIV>");
                w("<DIV id=SubHeadTwo><a href='javascript:window.print()'><img class='img1' border='0' src='img/print16.gif' align='right' alt='Print this page'></a>");
                // Okips still shows help in lite mode; only the empty id hides it.
                if (!(sHelpID == ""))
                {
                    ShowHelpIcon(sHelpID, sHelpFile, bToPopup);
                }
                w("</DIV>");
                w("<DIV id=flclear></DIV></nobr>");
            }
        }

        /// <summary>
        /// Defaults the help window to in-place navigation rather than a popup.
        /// </summary>
        public void ShowHelpIcon(string sHelpID, string sHelpFile)
        {
            ShowHelpIcon(sHelpID, sHelpFile, false);
        }

        /// <summary>
        /// Uses the help file name "help" and in-place navigation.
        /// </summary>
        public void ShowHelpIcon(string sHelpID)
        {
            ShowHelpIcon(sHelpID, "help", false);
        }

        public void ShowHelpIcon(string sHelpID, string sHelpFile, bool bToPopup)
        {
            // Handheld clients get a link to the start menu page instead of help and return early,
            // before the help file test.
            if (isPPC)
            {
                // If PPC, do not show a Help link since Help files are wider than the PPC .
                w("<a href='intro.aspx?menu=intro'><img src='icons/psvppc.gif' border='0' title='PrintSuperVision Start Menu'></a>");
                return;
            }
            // An empty help file name writes nothing at all, not even the script.
            if (sHelpFile == "") return;
            string HelpURL = null;
            string str = null;
            string HelpTitle = null;
            string helpMsg = null;
            string HelpPage = null;

            HelpPage = "Help2.aspx";

            // Example: id "abc", file "help", popup on gives
            // "Help2.aspx?hid=abc&file=help&popUp=true"; the bool is lower-cased to match the
            // query value test elsewhere.
            HelpURL = HelpPage + "?hid=" + sHelpID + "&file=" + sHelpFile + "&popUp=" + (bToPopup == true).ToString().ToLower();

            w("<script language=JavaScript>");
            w("function Help(){" + Environment.NewLine);
            if (bToPopup)
            {
                // The popup is sized from the screen: on a 1000x800 screen it is 400 wide, 480
                // high and placed at left 550, top 0.
                w("    var sw=screen.width; var sh=screen.height;"+Environment.NewLine);
                w("    var sOpt='resizable=yes,scrollbars=yes,toolbar=no,menubar=no,statusbar=no,width=' + (sw * 0.4) + ',height=' + (sh * 0.6) + ',left=' + (sw * 0.55) + ',top=0';"+Environment.NewLine);
                w("    wnd = window.open('" + HelpURL + "', 'help', sOpt);"+Environment.NewLine);
                // When Engine.IsMSIE reports true but Engine.CanTryCatch does not, the move and
                // focus calls are written without the try wrapper.
                if (Engine.IsMSIE())
                {
                    if (Engine.CanTryCatch())
                    {
                        w("    try{ wnd.moveTo(sw * 0.55,0); wnd.focus();}catch(e){}"+Environment.NewLine);
                    }
                    else
                    {
                        w("    wnd.moveTo(sw * 0.55,0); wnd.focus();"+Environment.NewLine);
                    }
                }
                else
		        {
			        w("    wnd.moveTo(sw * 0.55,0); wnd.focus();"+Environment.NewLine);
		        }
            }
            else
            {
                // Without a popup the Help function replaces the current page with the help URL.
                w("    window.document.location = '" + HelpURL + "';");
            }
            w("}</script>");
            w("<table border=0 align=right cellpadding=1 cellspacing=0><tr>");
            // The description of key 107 becomes the tooltip; the apostrophe-escaped copy is for
            // the single-quoted JavaScript in onMouseOver, while the title attribute uses the
            // original text.
            this.GetString(107, ref str, ref helpMsg);
            // Provide common text messages from the title bar
            HelpTitle = helpMsg.Replace("'", "\\'");
            // Lite mode writes the Help script and an empty table but no icon.
            if (!bLite)
            {
                w("<td valign=top width=20 align=right><a href='JavaScript: Help();'><img onMouseOver=\"JavaScript: window.status='" + HelpTitle + "'; return true;\" onMouseOut=\"JavaScript: window.status=''; return true;\" border=0 src='icons/help16.gif' title=\"" + helpMsg + "\"></a></td>");
            }
            w("</tr></table>");
        }

        #endregion
        #region "General Procedures"
        // Get the language variables for a given IMI Major Language 
        // ByRef variables are set to the IMI language variable.
        public int GetLanguage(int iLang, ref string name, ref string LType, ref string ShortName, ref string charset)
        {
            // Returns 1 and fills all four outputs when the dictionary knows the language; returns
            // 0 and leaves them unchanged otherwise.
            int retValue = 0;
            LanguageElement le = null;
            le = this.DataDict.GetLanguage(iLang);
            if (le == null)
            {
                return 0;
            }
            else
            {
                name = le.Name;
                LType = le.LType;
                ShortName = le.ShortName;
                charset = le.CharSet;
                retValue = 1;
            }
            return retValue;
        }


        // Gets the Character set that is used for this language
        public string GetCharset()
        {
            // Falls back to Windows-1252 when the current language has no dictionary entry;
            // otherwise returns that entry's charset.
            string ret = null;
            string lName = null;
            string lType = null;
            string lShortName = null;
            string lcharset = null;
            int lreturn = 0;
            ret = "Windows-1252";

            lreturn = GetLanguage(iLanguageId, ref lName, ref lType, ref lShortName, ref lcharset);
            if (lreturn == 1)
            {
                return lcharset;
            }
            return ret;
        }

        protected void WriteHtmlTable()
        {
            // Opens a table only; the caller writes the rows and the closing tag.
            w("<table cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse: collapse;'>");
        }

        public void PrintTextHead()
        {
            // Writes html and head with the text stylesheet and charset meta, and closes head; the
            // caller must open body.
            w("<html><head>");
            w("<link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
            w("<meta http-equiv='Content-Type' content='text/html; charset=" + GetCharset() + "'></head>");
        }

        public void createLineSpace()
        {
            // Default gap of 8 pixels.
            createLineSpace(8);
        }

        public void createLineSpace(int iHeight)
        {
            // A full-width spacer image of the given height followed by a line break.
            w("<img src='img/empty.gif' width=100% height=" + iHeight + " border=0><br>");
        }

        // From beginning
        // These two methods take from DataDict directly
        public int GetKey(int iKey, ref string kDesc, ref short kType, ref short kFlag, ref short kGui, ref string DataType, ref string kCond, ref string sStatusCodes)
        {
            // Fills the reference outputs from the page's data dictionary through Engine.GetKey;
            // the return value comes from Engine unchanged.
            return Engine.GetKey(this.DataDict,iKey,ref kDesc,ref kType,ref kFlag,ref kGui,ref DataType,ref kCond,ref sStatusCodes);
        } 
        
    
        public int GetCondition(int Cond,ref string CondName,ref int Relation,ref int key,ref string Value,ref int Cond1,ref  int Cond2)
        {
            // Same forwarding for condition records, using this page's dictionary.
            return Engine.GetCondition(this.DataDict,Cond,ref CondName, ref Relation,ref key, ref Value,ref Cond1,ref Cond2);
        }

        public void PopError(string strMessage)
        {
            // Shows the error with the back-button flag set.
            PopError(strMessage, true);
        }

        public void PopError(string strMessage, bool blnShowBackButton)
        {
            // Clears buffered output first, so the error page replaces anything already written
            // but not yet flushed.
            Response.Clear();
            w("<HTML>");
            PrintTextHead();
            w("<body bgcolor='white'>");
            CreatePageHeader("warning.gif", StringName(1149));
            w("<br><br>");
            // A literal backslash-n pair in the message becomes <br>, so "a\nb" prints on two
            // lines; the rest is inserted without encoding.
            w("<span class=textError>"+strMessage.Replace("\\n", "<br>")+"</span><br>");
            w("</body></html>");
        }

        public void PrintCalendarJS()
        {
            // Passes the server culture's short date pattern, separator and twelve month plus
            // seven weekday names (keys 1564-1575 and 1576-1582) as globals; this block is written
            // before the calendar.js include, so the globals exist by the time that script runs.
            w("<SCRIPT LANGUAGE=\"JavaScript\">" + Environment.NewLine +
                "calDateFormat = '" + CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "';" + Environment.NewLine +
                "dateSeparator = '" + CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator + "';" + Environment.NewLine +
                "todayString = \"" + StringName(1563) + "\";" + Environment.NewLine +
                "function setMonthArray() {" + Environment.NewLine +
                "   monthArray = new Array(\"" + StringName(1564) + "\", \"" + StringName(1565) + "\", \"" + StringName(1566) + "\", \"" + StringName(1567) + "\", \"" + StringName(1568) + "\",                           " +
                          "\"" + StringName(1569) + "\", \"" + StringName(1570) + "\", \"" + StringName(1571) + "\", \"" + StringName(1572) + "\", \"" + StringName(1573) + "\", \"" + StringName(1574) + "\", \"" + StringName(1575) + "\");" + Environment.NewLine +
                "}" + Environment.NewLine +
                "" + Environment.NewLine +
                "function setWeekdayArray() {" + Environment.NewLine +
                "   weekdayArray = new Array(\"" + StringName(1576) + "\",\"" + StringName(1577) + "\",\"" + StringName(1578) + "\",\"" + StringName(1579) + "\",\"" + StringName(1580) + "\",\"" + StringName(1581) + "\",\"" + StringName(1582) + "\");" + Environment.NewLine +
                "}" + Environment.NewLine +
                "" + Environment.NewLine +
                "</SCRIPT>" + Environment.NewLine);
            w("<SCRIPT LANGUAGE=\"JavaScript\" SRC=\"javascript/calendar.js\"></SCRIPT>" + Environment.NewLine);
        }

        /// <summary>
        /// Targets the second form on the page, forms[1], unless a form name is given.
        /// </summary>
        public void PrintCalendarField(string FieldName, string FieldValue)
        {
            PrintCalendarField(FieldName, FieldValue, "forms[1]");
        }
        public void PrintCalendarField(string FieldName)
        {
            PrintCalendarField(FieldName, "", "forms[1]");
        }

        public void PrintCalendarField(string FieldName, string FieldValue, string FormName)
        {
            string str;
            // Builds the markup through HtmlInputCalendar and hands it to Hx.w instead of the
            // page's own w.
            str = HtmlInputCalendar(FieldName, FieldValue, FormName);
            Hx.w(str);
        }

        protected string HtmlInputCalendar(string FieldName, string FieldValue, string FormName)
        {
            string str;
            // The value is HTML-encoded, while field name and title are inserted raw; the
            // 10-character limit matches the YYYY-MM-DD tooltip.
            str = "<input title=\"" + GetDateFormat() + "\" type=\"text\" name=\"" + FieldName + "\" value='" + HttpUtility.HtmlEncode(FieldValue) + "' size=\"10\" maxlength=\"10\">";

            // InStr returns 0 when the user agent lacks that substring; only then is the picker
            // link and icon added, so matching clients get a plain text box.
            if ((Strings.InStr(HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"], "Opera", Microsoft.VisualBasic.CompareMethod.Text) == 0))
            {
                str = str + " <A href=\"javascript:doNothing()\" onClick=\"setDateField(document." + FormName + "." + FieldName + "); top.newWin = window.open('calendar.htm','cal','dependent=yes,TOP=0,LEFT=500,WIDTH=210,HEIGHT=230,titlebar=yes,RESIZABLE=NO');\">";
                str = str + "<IMG alt=\"" + StringName(1562) + "\" align='top' border='0' height='21' src=\"img/calendar1.gif\" width='22'></A> ";
            }
            return (str);
        }

        /// <summary>
        /// Fixed text used only as the input tooltip; it does not follow the culture pattern sent
        /// to the calendar script.
        /// </summary>
        public static string GetDateFormat()
        {
            return "YYYY-MM-DD";
        }

        /// <summary>
        /// Shows the dictionary string for Key as an error page.
        /// </summary>
        public void ShowErrorPage(int Key)
        {
            ShowErrorPage(Key, true);
        }
        public void ShowErrorPage(int Key, bool blnShowBackButton)
        {
            // Looks up the key in the current language and passes the flag on to PopError.
            PopError(StringName(Key), blnShowBackButton);
        }

        /// <summary>
        /// The shorter overloads fill defaults: groups and the all-printers option on, remote
        /// printers off, nothing selected, no parent, no blank row and no move group.
        /// </summary>
        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int SelectP_ID, int ParentP_ID, bool blnAddBlankOption, bool blnShowGroupsOnly)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups,
                blnShowAllPrinters, blnShowRemotePrinters,
                SelectP_ID, ParentP_ID, blnAddBlankOption,
                blnShowGroupsOnly, 0);
        }

        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int SelectP_ID, int ParentP_ID, bool blnAddBlankOption)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, blnShowAllPrinters, blnShowRemotePrinters, SelectP_ID, ParentP_ID, blnAddBlankOption, false, 0);
        }
        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int SelectP_ID, int ParentP_ID)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, blnShowAllPrinters, blnShowRemotePrinters, SelectP_ID, ParentP_ID, false, false, 0);
        }
        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int SelectP_ID)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, blnShowAllPrinters, blnShowRemotePrinters, SelectP_ID, 0, false, false, 0);

        }

        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, blnShowAllPrinters, blnShowRemotePrinters, 0, 0, false, false, 0);
        }

        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, blnShowAllPrinters, false, 0, 0, false, false, 0);
        }

        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, blnShowGroups, true, false, 0, 0, false, false, 0);
        }

        public string PrintPrinterDropDown(int RS_ID, string strFieldName)
        {
            return PrintPrinterDropDown(RS_ID, strFieldName, true, true, false, 0, 0, false, false, 0);
        }

        /// <summary>
        /// Returns a complete SELECT element as text rather than writing it. Options appear in
        /// order: optional blank, optional all-printers entry with value 0, groups from Engine,
        /// then printers by address descending.
        /// </summary>
        public string PrintPrinterDropDown(int RS_ID, string strFieldName, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int SelectP_ID, int ParentP_ID, bool blnAddBlankOption, bool blnShowGroupsOnly, int MoveGroupID)
        {
            String strSQL = null;
            int intTempP_ID = 0;
            String strTempAddress = null;
            String strTempName = null;
            String strTempModel = null;
            String strTempLocation = null;
            String strTempOption = null;
            bool blnUpdateTonerCore = false;
            bool blnUpdateTonerColor = false;
            bool blnUpdateModeMono = false;

            StringBuilder sbDropDown = new StringBuilder();

            // The field name is placed in the name attribute without encoding.
            sbDropDown.Append("<SELECT name='" + strFieldName + "'>" + Environment.NewLine);
            if (blnAddBlankOption == true)
            {
                sbDropDown.Append("<OPTION></OPTION>" + Environment.NewLine);
            }
            if (blnShowAllPrinters == true)
            {
                sbDropDown.Append("<OPTION value='0'> " + StringName(473) + "</OPTION>" + Environment.NewLine);
            }

            // A positive RS_ID narrows the printer query to that RS_ID; 0 or below keeps the
            // existing strRSIDCondition text.
            if (RS_ID > 0)
            {
                strRSIDCondition = " AND RS_ID = " + RS_ID + " ";
            }


            // The using block disposes the database object after groups and printers have been
            // read.
            using (PSVDB pdb = NewPSVDB())
            {

                if (blnShowGroups == true)
                {
                    if (blnShowGroupsOnly == true)
                    {
                        // The label passed to Engine.GetGroupsForDropDown is empty for groups-only
                        // lists and dictionary string 833 otherwise.
                        strTempAddress = "";
                    }
                    else
                    {
                        strTempAddress = StringName(833);
                    }
                    sbDropDown.Append(Engine.GetGroupsForDropDown(pdb, RS_ID, strTempAddress, SelectP_ID, ParentP_ID, MoveGroupID));
                }

                if (blnShowGroupsOnly == false)
                {

                    // With a parent group only printers linked to it in PrinterGroup with status 0
                    // or null are listed; otherwise every printer of type 0 is.
                    if (ParentP_ID != 0)
                    {
                        strSQL = "SELECT [Printer].* FROM [Printer] INNER JOIN [PrinterGroup] ON [PrinterGroup].[P_ID] = [Printer].[P_ID] WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND ParentP_ID = " + ParentP_ID + " AND Type = 0 " + strRSIDCondition + Engine.STATUS_CONDITION + " ORDER BY Address Desc";
                    }
                    else
                    {
                        strSQL = "SELECT P_ID, Address, Name, Model, Location FROM [Printer] WHERE Type = 0 " + strRSIDCondition + Engine.STATUS_CONDITION + " ORDER BY Address Desc";
                    }

                    // Any read error ends the loop silently, and the SELECT is still closed and
                    // returned with the options gathered so far.
                    try
                    {
                        pdb.db.GetReader(strSQL);
                        while (pdb.db.Read())
                        {
                            intTempP_ID = pdb.db.ReadInt0("P_ID");
                            strTempAddress = pdb.db.ReadStrE("Address");
                            strTempName = pdb.db.ReadStrE("Name");
                            strTempModel = pdb.db.ReadStrE("Model");
                            strTempLocation = pdb.db.ReadStrE("Location");

                            // Copied from printers.aspx
                            blnUpdateTonerCore = false;
                            blnUpdateTonerColor = false;
                            blnUpdateModeMono = false;

                            // Each option label is built by Engine.GetPrinterString from address,
                            // name, model and location, with 60 passed as its last argument.
                            strTempOption = Engine.GetPrinterString(strTempAddress, strTempName, strTempModel, strTempLocation, 60);

                            sbDropDown.Append("<Option value='" + intTempP_ID + "'");
                            // Only the printer whose id equals SelectP_ID is marked SELECTED; 0
                            // never matches a stored printer here.
                            if (intTempP_ID == SelectP_ID)
                            {
                                sbDropDown.Append(" SELECTED");
                            }
                            sbDropDown.Append(">" + strTempOption + "</option>" + Environment.NewLine);
                            // Only the unfiltered list pushes each row back through
                            // Engine.UpdatePrinterData, with all three update flags false.
                            if (RS_ID == 0)
                            {
                                Engine.UpdatePrinterData(intTempP_ID, blnUpdateTonerCore, blnUpdateTonerColor, blnUpdateModeMono, strTempName, strTempModel, strTempLocation);
                            }
                        }
                    }
                    catch
                    {
                        
                    }

                }
            }
            sbDropDown.Append("</SELECT>" + Environment.NewLine);

            return sbDropDown.ToString();

        }

        /// <summary>
        /// Same selection rules as PrintPrinterDropDown, but returns value/label pairs and has no
        /// selected id; the blank option flag is accepted but adds nothing.
        /// </summary>
        public List<Engine.PrinterDropDown> GetPrinterList(int RS_ID, bool blnShowGroups, bool blnShowAllPrinters, bool blnShowRemotePrinters, int ParentP_ID, bool blnAddBlankOption, bool blnShowGroupsOnly, int MoveGroupID)
        {
            String strSQL = null;
            int intTempP_ID = 0;
            String strTempAddress = null;
            String strTempName = null;
            String strTempModel = null;
            String strTempLocation = null;
            String strTempOption = null;
            bool blnUpdateTonerCore = false;
            bool blnUpdateTonerColor = false;
            bool blnUpdateModeMono = false;

            List<Engine.PrinterDropDown> list = new List<Engine.PrinterDropDown>();
            if (blnShowAllPrinters == true)
            {
                // The all-printers entry uses the value "0".
                list.Add(new Engine.PrinterDropDown("0", StringName(473)));
            }

            if (RS_ID > 0)
            {
                strRSIDCondition = " AND RS_ID = " + RS_ID + " ";
            }


            using (PSVDB pdb = NewPSVDB())
            {
                if (blnShowGroups == true)
                {
                    if (blnShowGroupsOnly == true)
                    {
                        strTempAddress = "";
                    }
                    else
                    {
                        strTempAddress = StringName(833);
                    }
					// This overload of GetGroupsForDropDown appends the group entries straight
					// into list.
					Engine.GetGroupsForDropDown(pdb, RS_ID, strTempAddress, ParentP_ID, MoveGroupID, list);
                }

                if (blnShowGroupsOnly == false)
                {

                    if (ParentP_ID != 0)
                    {
                        strSQL = "SELECT [Printer].* FROM [Printer] INNER JOIN [PrinterGroup] ON [PrinterGroup].[P_ID] = [Printer].[P_ID] WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND ParentP_ID = " + ParentP_ID + " AND Type = 0 " + strRSIDCondition + Engine.STATUS_CONDITION + " ORDER BY Address Desc";
                    }
                    else
                    {
                        strSQL = "SELECT P_ID, Address, Name, Model, Location FROM [Printer] WHERE Type = 0 " + strRSIDCondition + Engine.STATUS_CONDITION + " ORDER BY Address Desc";
                    }

                    // As in the HTML version, a read error stops quietly and returns the partial
                    // list.
                    try
                    {
                        pdb.db.GetReader(strSQL);
                        while (pdb.db.Read())
                        {
                            intTempP_ID = pdb.db.ReadInt0("P_ID");
                            strTempAddress = pdb.db.ReadStrE("Address");
                            strTempName = pdb.db.ReadStrE("Name");
                            strTempModel = pdb.db.ReadStrE("Model");
                            strTempLocation = pdb.db.ReadStrE("Location");

                            // Copied from printers.aspx
                            blnUpdateTonerCore = false;
                            blnUpdateTonerColor = false;
                            blnUpdateModeMono = false;

                            strTempOption = Engine.GetPrinterString(strTempAddress, strTempName, strTempModel, strTempLocation, 60);

							list.Add(new Engine.PrinterDropDown(intTempP_ID.ToString(), strTempOption));
							if (RS_ID == 0)
							{
								Engine.UpdatePrinterData(intTempP_ID, blnUpdateTonerCore, blnUpdateTonerColor, blnUpdateModeMono, strTempName, strTempModel, strTempLocation);
							}
                        }
                    }
                    catch
                    {

                    }

                }
            } return list;

        }

        #endregion
        /// <summary>
        /// Database null becomes "", anything else goes through Convert.ToString.
        /// </summary>
        public string ToStr(object s)
        {
            if (Convert.IsDBNull(s))
            {
                return "";
            }
            return Convert.ToString(s);
        }
        /// <summary>
        /// Returns 1 and sets Value when a VarValue row exists for printer, key, language and
        /// index; returns 0 with Value "" when none does, and 0 with Value unchanged if an error
        /// occurs before the reset.
        /// </summary>
        public int GetVarValueFromDB(int P_ID, int Key, string Index, int SNMPLang, ref string Value)
        {
            int function_return_value = 0;
            try
            {
                string strSQL = null;
                // Single quotes in the index are doubled and null becomes empty, e.g. a'b is sent
                // as 'a''b'.
                strSQL = "SELECT [Value] FROM [VarValue] WHERE Printer=" + P_ID + " AND [Key]=" + Key + " AND [Language]=" + SNMPLang + " AND [Index]='" + (Index ?? "").Replace("'", "''") + "'";
                Value = "";
                using(PSVDB pdb = NewPSVDB())
                {
                    pdb.db.GetReader(strSQL);
                    if (pdb.db.Read())
                    {
                        Value = pdb.db.ReadStrE("Value");
                        function_return_value = 1;
                    }
                    else
                    {
                        function_return_value = 0;
                    }
                    // The reader is closed before the database object is disposed.
                    pdb.db.CloseReader();
                }
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                function_return_value = 0;
            }
            return function_return_value;
        }

        #region Config Utility
        string ConfigFilename()
        {
            // config.xml sits in the PsvConfig data directory.
            return PsvConfig.DataDirectory + "\\config.xml";
        }
        /// <summary>
        /// Returns the first element anywhere in config.xml with the given name, creating it under
        /// the root when missing. The document is shared through Application state, so changes are
        /// seen by every request but reach disk only through ConfigSave.
        /// </summary>
        public XmlElement ConfigGet(string section)
        {
            XmlElement node = null;
            xmlConfig = (XmlDocument)HttpContext.Current.Application["config.xml"];
            if (xmlConfig == null)
            {
                xmlConfig = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities.
                xmlConfig.XmlResolver = null;
                try
                {
                    xmlConfig.Load(ConfigFilename());
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    // A failed load returns null and caches nothing, so the next call tries the
                    // file again.
                    return null;
                }
                HttpContext.Current.Application["config.xml"] = xmlConfig;
            }
            // The "//" path matches at any depth; with several elements of that name the first one
            // in document order is returned.
            node = (XmlElement)xmlConfig.SelectSingleNode("//" + section);
            if (node == null)
            {
                // The new element exists in memory only until ConfigSave writes the file.
                node = xmlConfig.CreateElement(section);
                xmlConfig.DocumentElement.AppendChild(node);
            }
            return node;
        }

        public bool ConfigSave()
        {
            // Returns false when ConfigGet has not been called on this instance or the save
            // throws; errors are not logged.
            if (xmlConfig == null) return false;
            try
            {
                xmlConfig.Save(ConfigFilename());
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion
        #region Utility
        /// <summary>
        /// With cached true the Application copy keyed by the URL is reused; with false the
        /// document is always reloaded, and the fresh copy still replaces the cached one. A failed
        /// load returns false with xmlDoc holding an empty document.
        /// </summary>
        public bool LoadCacheXML(string url, bool cached, ref XmlDocument xmlDoc)
        {
            if (cached == true)
            {
                xmlDoc = (XmlDocument)Application[url];
            }
            else
            {
                xmlDoc = null;
            }
            if (xmlDoc == null)
            {
                xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.Load(url);
                }
                catch
                {
                    return false;
                }
                Application[url] = xmlDoc;
            }
            return true;
        }

        // Search XML document for a keyword
        // Returns true with the URL and search result
        public bool EcomLink(XmlDocument xmlDoc, string keywords, ref string sURL)
        {
            int i = 0;
            int intTotal = 0;
            string str = null;
            string[] keys = null;
            XmlNodeList nodes = null;
            XmlElement node = null;
            bool fnd = false;
            keys = keywords.Split(' ');
            fnd = true;
            nodes = xmlDoc.SelectNodes("//item");
            intTotal = nodes.Count;
            for (i = 0; i <= intTotal-1; i++)
            {
                node = (XmlElement)nodes[i];
                str = node.GetAttribute("Product_Name") + "";
                fnd = true;
                foreach (string k in keys)
                {
                    // IndexOf plus one at or below zero means the keyword is absent, so this item
                    // fails and the next item is tried.
                    if ((str.ToUpper().IndexOf(k.ToUpper(), 0) + 1) <= 0)
                    {
                        fnd = false;
                        break;
                    }
                }
                if (fnd == true)
                {
                    sURL = node.GetAttribute("URL") + "";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the wizard step keys in display order as a comma list and sets needSetup to the
        /// first step still pending, 0 when all look done. Example: feature level "pro" with
        /// everything set up gives "1079,476,855,1472,1080" and 0.
        /// </summary>
        public string GetSetupWizardPageList(ref int needSetup)
        {
            string str = "";
            needSetup = 0;//0=false

            str = str + "1079";
            using (PSVDB pdb = NewPSVDB())
            {
                string strSQL;
                // The first step is pending when exactly one admin user still matches the encoded
                // literal from Engine.GetEncodedString; zero or several matches leave it done.
                strSQL = "SELECT COUNT(*) FROM [User] WHERE Username='admin' AND Password='" + Engine.GetEncodedString("password") + "'";
                int count = Convert.ToInt32(pdb.db.ExecSqlScalar(strSQL));
                if (count == 1)
                    needSetup = 1079;

                str = str + ",476"; //Printers

                // Each later check runs only while no earlier step is pending, so needSetup always
                // names the earliest incomplete step.
                if (needSetup == 0)
                {
                    strSQL = "SELECT COUNT(*) FROM [Printer]";
                    // A printer table with no rows marks the printers step pending.
                    count = Convert.ToInt32(pdb.db.ExecSqlScalar(strSQL));
                    if (count == 0)
                        needSetup = 476;
                }

                // Security moved to second option for V4.0 
                if (sFeatures == "advanced")
                {
                    // Only the "advanced" level adds this step; any Config row for key 1672 with a
                    // null value marks it pending, and no row at all leaves it done.
                    str = str + ",1726"; //Security
                    if (needSetup == 0)
                    {
                        strSQL = "SELECT Value FROM [Config] WHERE [Key] = 1672";
                        pdb.db.GetReader(strSQL);
                        while (pdb.db.Read())
                        {
                            if (Convert.IsDBNull(pdb.db.ReadStrN("Value")))
                            {
                                needSetup = 1726;
                                break;
                            }
                        }
                        pdb.db.CloseReader();
                    }
                }

                if (sFeatures != "easy")
                {
                    // Added for "advanced" and "pro"; a null value in Config key 670 or 671 marks
                    // it pending.
                    str = str + ",855"; //Alerts
                    if (needSetup == 0)
                    {
                        strSQL = "SELECT Value FROM [Config] WHERE [Key] In (670,671)";
                        pdb.db.GetReader(strSQL);
                        while (pdb.db.Read())
                        {
                            if (Convert.IsDBNull(pdb.db.ReadStrN("Value")))
                            {
                                needSetup = 855;
                                break;
                            }
                        }
                        pdb.db.CloseReader();
                    }
                }
            }

            if (str != "")
            {
                if (sFeatures != "easy")
                {
                    // The last step is appended for every feature level, while the one before it
                    // is left out for "easy".
                    str = str + ",1472";  //General Settings
                }
                str = str + ",1080"; //Status Monitor
            }


            return str;
        }

        public void SetExpirePage()
        {
            // Sets several expiry headers at once, with an absolute expiry in the past, so
            // browsers and proxies keep no copy of the page.
            Response.Expires = 0;
            Response.Cache.SetNoStore();
            Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            Response.CacheControl = "no-cache";
        }


        /// <summary>
        /// "nlite" sets an Application-wide flag as well as bLite, so every later page's Page_Load
        /// also switches to lite mode.
        /// </summary>
        protected void ModeNlite(string sMode)
        {
            if (sMode == "nlite")
            {
                Application["nlite"] = "true";
                bLite = true;
            }
        }

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Session.Timeout counts minutes, so sessions last ten hours of inactivity.
            Session.Timeout = 600;
            if ((string)Application["nlite"] == "true")
            {
                bLite = true;
            }
            try
            {
                // Failure is logged and IsUserAdmin stays false, so admin-only conditions fail for
                // this request.
                IsUserAdmin = UserIsAdmin();
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
            // check if we have Advacned Features
            try
            {
                // Only for the "ent" edition when the level is not already "advanced": an empty
                // session value promotes admins and stores the result, and a stored value replaces
                // sFeatures.
                if (sFeatures != "advanced" && Edition == "ent")
                {
                    if (Convert.ToString(Session["features"]) == "")
                    {
                        if (this.UserIsAdmin())
                        {
                            sFeatures = "advanced";
                            Session["features"] = sFeatures;
                        }
                    }
                    else
                    {
                        sFeatures = Convert.ToString(Session["features"]);
                    }
                }

            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the client's host name when reverse lookup succeeds, otherwise its address; ""
        /// only if the outer code fails.
        /// </summary>
        public string GetAgentAddress()
        {
            try
            {
                string sA = Request.UserHostName;
                try
                {
                    // For a loopback client the server's own IPv4 address is used; the loop
                    // overwrites sA on each IPv4 match, so the last listed one wins.
                    if (sA == "127.0.0.1")
                    {
                        IPHostEntry HosyEntry1 = Dns.GetHostEntry(Dns.GetHostName());
                        int I;
                        for (I = 0; I <= HosyEntry1.AddressList.Length - 1; I++)
                        {
                            if (HosyEntry1.AddressList[I].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                IPAddress oIpAddress = new IPAddress(HosyEntry1.AddressList[I].GetAddressBytes());
                                sA = oIpAddress.ToString();
                            }
                        }
                    }
                    // Reverse lookup replaces the address with the host name; a lookup failure is
                    // logged and the address found so far is returned.
                    string sName = System.Net.Dns.GetHostEntry(sA).HostName;
                    if (sName != "")
                    {
                        sA = sName;
                    }
                }
                catch (Exception exA)
                {
                    Engine.LogError(exA);
                }
                return sA;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return "";
            }
        }

        /// <summary>
        /// Cuts text at the first dot, e.g. "printer1.lan" becomes "printer1"; no dot, or a dot in
        /// the first position, leaves the text unchanged.
        /// </summary>
        protected string RemoveDomainName(string sAddress)
        {
            int intPos;
            intPos = sAddress.IndexOf('.');
            if (intPos <= 0)
            {
                return sAddress;
            }
            else
            {
                return sAddress.Substring(0, intPos);
            }
        }


        /// <summary>
        /// Addresses that Engine.IsIPFormated accepts are kept whole, since their dots are part of
        /// the address; names lose their domain part.
        /// </summary>
        protected string FormatAddress(string sAddress)
        {
            // check Id is valid IP
            if (!Engine.IsIPFormated(sAddress))
            {
                // text -> remove domain name
                return RemoveDomainName(sAddress);
            }
            else
            {
                return sAddress;
            }
        }

        public bool IsClientConnected()
        {
            // Lets long loops stop writing once the browser has gone away.
            return Response.IsClientConnected;
        }

        public string AddToGroup(int P_ID, string sG_ID, PSVDB pdb)
        {
            return AddToGroup(P_ID, sG_ID, pdb, true);
        }

        /// <summary>
        /// Adds the printer to group sG_ID unless it already sits in that group or any of its
        /// subgroups, and returns an HTML notice. The caller owns pdb and its connection.
        /// </summary>
        public string  AddToGroup(int P_ID,string sG_ID, PSVDB pdb, bool blnShowImageLink)
        {
            string sSQL = null;
            string sNotice = "";
            try
            {
                // Conversion.Val reads the leading number, so "", "0" and non-numeric text all
                // mean top level and return "" without touching the database.
                if (Conversion.Val(sG_ID) == 0)
                {
                    // to top level
                    return "";
                }
                else
                {
                    int intG_ID = System.Convert.ToInt32(Conversion.Val(sG_ID));
                    // Engine.GetSubgroupsCommaSeparatedList is appended right after the group id
                    // inside IN (...), so the membership check covers the whole subtree.
                    sSQL="select P_ID from [PRINTERGROUP] where ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )  and PARENTP_ID IN (" + intG_ID + Engine.GetSubgroupsCommaSeparatedList(intG_ID, pdb, 0) + ") AND P_ID=" + P_ID;
                    pdb.db.GetReader(sSQL);

                    // The reader is closed before the insert so the same connection can run the
                    // next statement.
                    if (!pdb.db.Read())
                    {
                        pdb.db.CloseReader();
                        // LastUpdate is written with DateTime.ToString, so its text follows the
                        // server culture's format.
                        sSQL = "INSERT INTO PrinterGroup ([P_ID], [ParentP_ID], [LastUpdate] )  VALUES (" + P_ID + ", " + intG_ID + ",'" + DateTime.Now.ToString() + "')";
                        pdb.db.ExecSql(sSQL);

                        if (blnShowImageLink)
                        {
                            sNotice = "<a href='PrinterShow.aspx?P_ID=" + P_ID + "'><img src='icons/netprinter16.gif' border=0 align=left title='Click here for Details'></a>";
                        }
                        sNotice = sNotice + "<font color='green'> &nbsp;Existing Printer added to that Group.</font>";
                    }
                    else
                    {
                        pdb.db.CloseReader();

                        if (blnShowImageLink)
                        {
                            sNotice = "<a href='PrinterShow.aspx?P_ID=" + P_ID + "'><img src='icons/netprinter16.gif' border=0 align=left title='Click here for Details'></a>";
                        }
                        sNotice = sNotice + "<font color='red'> &nbsp;Printer already exists in that Group.</font>";
                    }
                    return sNotice;
                }
            }
            catch(Exception ex)
            {
                // Any failure returns the exception text in place of the notice, so the caller
                // cannot tell an error from success by type.
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs the first network discovery at most once per application, and only for requests
        /// coming from 127.0.0.1.
        /// </summary>
        protected void AutoDiscovery(bool blnFromPrinterList)
        {
            try
            {
                string sKey = "autodisc";
                // The Application flag makes every later call return at once, even on requests
                // from other pages.
                if (Convert.ToString(Application[sKey]) == "done")
                {
                    return;
                }
                if (Request.UserHostAddress != "127.0.0.1")
                {
                    return;
                }
                string strSQL = "SELECT * FROM Subnet WHERE ID = 1";
                using (PSVDB pdb = NewPSVDB())
                {
                    pdb.db.GetReader(strSQL);
                    // A stored LastDiscovery on subnet row 1 means discovery already ran; the flag
                    // is set so the table is not read again.
                    if (pdb.db.Read() && !Convert.IsDBNull(pdb.db.ReadStrN("LastDiscovery")))
                    {
                        Application[sKey] = "done";
                        pdb.db.CloseReader();
                        return;
                    }
                    pdb.db.CloseReader();

                    if (blnFromPrinterList == true)
                    {
                        // When called from the printer list a progress line is flushed so the
                        // browser shows it before the slow discovery starts.
                        w("<BR>" + StringName(476) + "...<BR>");
                        Response.Flush();
                    }
                    StringWriter oWr = new StringWriter();
                    // DiscoverSNMP.aspx runs in this request with its output captured in a
                    // StringWriter that is then dropped.
                    Server.Execute("DiscoverSNMP.aspx?id=1&autodisc=true", oWr);
                    Application[sKey] = "done";

                    // Stamps the subnet so later application restarts also skip discovery.
                    pdb.db.DotSql.Update.Tbl("Subnet").Set.Fld("LastDiscovery").EQ.Val(DateTime.Now).Where.Fld("ID").EQ.Val(1).Exec();

                    if (blnFromPrinterList == false)
                    {
                        // Outside the printer list the request is handed over to Printers.aspx,
                        // which ends this page's processing.
                        Server.Transfer("Printers.aspx");
                    }
                }

            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
        }

        /// <summary>
        /// True when the time is at least 60 minutes old: last update 10:00 gives false at 10:59
        /// and true at 11:00, since CompareTo 0 counts as old.
        /// </summary>
        public bool OldLastUpdate(DateTime dtLastUpdate)
        {
            DateTime dtTime1;
            DateTime dtTime2;
            int intDifference = 0;

            dtTime1 = Convert.ToDateTime(dtLastUpdate);
            dtTime1 = dtTime1.AddMinutes(60);
            dtTime2 = DateTime.Now;
            intDifference = dtTime1.CompareTo(dtTime2);
            if (intDifference > 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        #endregion
        #region Features
        /// <summary>
        /// Decides whether a dictionary key's page may be shown, in a fixed order: page file
        /// present, edition lists, then Features.HasAppAccess, then the key's condition tree. Both
        /// ShowPageHeader and the menu builder call it.
        /// </summary>
        protected bool CheckAccessCondition(int iKey)
        {
            // check page exist, e.g. 4.0 Pages may not exist in 3.x

            try
            {
                switch (iKey)
                {
                    case 353:
                    case 2249:
                    case 2706:
                    case 2954:
                    case 3028:
                    case 4813:
                    case 4816:
                    case 5226:
                        // For these keys the page file named in language slot 1 must exist on
                        // disk; a missing file or any lookup error refuses access.
                        if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey,1).Name)))
                        {
                            return false;
                        }
                        break;
                }
                
            }
            catch
            {
                return false; 
            }

            // check page is available in this edition

            if (this.Edition != "ent")
            {
                // Every edition other than "ent" refuses this list of keys outright.
                switch (iKey)
                {
                    case 2855:
                    case 3370:
                    case 2895:
                    case 1357:
                    case 4390:
                    case 2706:
                    case 1800:
                    case 4640:
                    case 4143:
                    case 4687:
                    case 4691:
                    case 4813:
                    case 4816:
                        return false;
                }
            }

            // The "ez" edition refuses its own list, compared case-insensitively, before feature
            // access is consulted.
            if (Edition.ToLower()=="ez")
            {
                switch(iKey)
                {
                	case 2894 : //services
                	case 475 : //Manange Printers
                	case 2957 : //RPT:printer
                	case 1637 : //Printer Discovery
                	case 1480 : //Subnet ranges n
                	case 1484 : //Add printers
                	case 2992 : //Printer Groups
                	case 3382 : //Toner Tracking
                	case 2212 : //install assistant
                	case 2221 : //install assistant
                	case 353 : //Install Server Assistant
                	case 1781 : //Host Information: Agent Service Information
                	case 1785 : //Service notifier
                	case 2122 : //Service related news
                	case 1783 : //Host Information: Service Operation
                	case 1786 : //Host agent setup wizard
                	case 1788 : //StatusMonitor
                	case 1790 : //PSV Service Applet
                	case 3374 : //PSV Host Monitor
                	case 2140 : //Agent Service Login
                	case 1794 : //P Start/Stop service "
                	case 1357 : //P Receive Host Reports
                	case 3028 : //P Job Generation
                	case 2706 : //P Account Information "
                	case 1879 : //P Host Account
                	case 2954 : //P Email Setting
                	case 1732 : //PrintSuperVision: Getting Started
                	case 1161 : //getting started
                	case 2141 : //getting started
                	case 1079 : //self setup wizard
                	case 1263 : //password
                	case 1080 : //statusmonitor
                	case 3290 : // add snmp v3 write access
                	case 3349 : // easy review
                	{
                		return false; 
                	}
                    default : break;
                }
            }

            // Granted feature access wins over the key's condition.
            if(Features.HasAppAccess(iKey))
            {
                return true;
            }
            else
            {
                // A key missing from the dictionary is allowed, not refused.
                KeyElement k = this.DataDict.GetKey(iKey);
                if (k == null)
                {
                    // should not occurr (except DEMO or dev builds)
                    return true;
                }
                else
                {
                    int iCond = k.iCondition;
                    // Condition 0 means unconditional; one fixed customer and key pair is also let
                    // through without evaluation.
                    if (iCond == 0 || (PsvConfig.Customer=="BRAVERIA" && iKey==3761))
                    {
                        return true;
                    }
                    // Any other condition is evaluated recursively by CheckCondition1.
                    return CheckCondition1(iCond);
                }
            }
        }
        /// <summary>
        /// Evaluates a condition record by its Relation; compound relations recurse through Cond1
        /// and Cond2, a missing record is false, and unknown relations are false. Example: relation
        /// 3 joining an admin check with an edition check is true only for admins on "ent" with
        /// value EE.
        /// </summary>
        public bool CheckCondition1(int iCond)
        {
            ConditionElement ce = this.DataDict.GetCondition(iCond);
            if (ce == null)
            {
                return false;
            }
            else
            {
                switch (ce.Relation)
                {
                    case 3: // and
                        // && and || short-circuit, so the second branch is not evaluated when the
                        // first decides the result.
                        return CheckCondition1(ce.Cond1) && CheckCondition1(ce.Cond2);
                    case 4: // or
                        return CheckCondition1(ce.Cond1) || CheckCondition1(ce.Cond2);
                    case 5: // not
                        return !CheckCondition1(ce.Cond1);
                    case 6: // true
                        return true;
                    case 7: // false
                        return false;
                    case 17: // logged on
                        // Logged on means a non-empty user id, or the "ez" edition, which counts
                        // everyone as logged on.
                        return (iU_ID != "" || this.Edition.ToLower() == "ez");
                    case 18: // administrator
                        // Uses the IsUserAdmin field, which stays false until Page_Load or a
                        // header builder has filled it.
                        return (IsUserAdmin || this.Edition.ToLower() == "ez");
                    case 20: // release
                        // Compares version text case-insensitively, not numerically, so "10.0"
                        // sorts before "9.0".
                        return (string.Compare(PsvConfig.Version, ce.Value, StringComparison.InvariantCultureIgnoreCase) >= 0);
                    case 21: // edition
                        return CheckConditionEnabled(ce);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True only when the condition value trims to "EE" and the configured edition is "ent".
        /// </summary>
        public static bool CheckConditionEnabled(ConditionElement ce)
        {
            return ce.Value != null && ce.Value.Trim()=="EE" && PsvConfig.Edition == "ent";
        }


        #endregion



        /// <summary>
        /// Uses the key's own dictionary name for the tab text.
        /// </summary>
        protected void ShowHeaderTab(ref StringBuilder sbHeader, int intKey, string strURL)
        {
            ShowHeaderTab(ref sbHeader, intKey, strURL, 0);
        }

        /// <summary>
        /// Appends one header tab cell for a dictionary key; its layout follows headerType and
        /// bFrames, and a positive intKeyName replaces the tab text.
        /// </summary>
        protected void ShowHeaderTab(ref StringBuilder sbHeader, int intKey, string strURL, int intKeyName)
        {
            // Re-reads the frame cookie so bFrames is current even when this is the first helper
            // called.
            cookiecheck();
            string strName = null;
            string strDesc = null;
            string strTarget;
            string strID;
            GetString(intKey, ref strName, ref strDesc);
            if (intKeyName > 0)
                // IF we have an optional Key for a second string use that as the Name instead (Reports or Analysis)
                strName = StringName(intKeyName);
            if (headerType == "Okips") {
                if (bFrames) {
                    // Framed tabs load into the list frame and open popup menus through the
                    // popupmenu functions that CreateDropDownMenusForFrames writes with the same
                    // key.
                    strTarget = "target='list' onMouseOver='popupmenu"+intKey+"(this)' ";
                    strID = "";
                } else {
                    strTarget = "";
                    // Unframed tabs carry ids whose child id matches the hidden menu tables built
                    // later, e.g. key 100 points at PSVmenu_100M.
                    strID = " id='PSVmenu_"+intKey+"' igTag='' igChildId='PSVmenu_"+intKey+"M' igTop='1'";
                }
                sbHeader.Append("<td" + strID + "><a "+strTarget+" href='"+strURL+"' title=\"" + strDesc + "\">" + strName + "</a> &nbsp;|&nbsp; </td>");
            } else if (headerType == "Classic") {
                if (bFrames) {
                    strTarget = "target='list' onMouseOver='popupmenu"+intKey+"(this)' ";
                    strID = "";
                } else {
                    // The Classic unframed style colours the tab text inline on navy.
                    strTarget = "STYLE='FONT-WEIGHT:bold;FONT-SIZE:15px;COLOR:white;BACKGROUND-COLOR:navy;' ";
		            strID = " id='PSVmenu_"+intKey+"' igTag='' igChildId='PSVmenu_"+intKey+"M' igTop='1'";
                }
                // Classic tabs are framed by fold images on both sides.
                sbHeader.Append("<td><img border='0' src='icons/FoldLeft.gif'></td>");
                sbHeader.Append("<td"+strID+"><a "+strTarget+" href='"+strURL+"' title=\"" + strDesc + "\">" + strName + "</a></td>");
                sbHeader.Append("<td><img src='icons/FoldRight.gif' border='0'></td>");
            }
        }

        /// <summary>
        /// Builds one hidden drop-down per top-level menu under dictionary key 843: DIVs shown by
        /// popup scripts in framed mode, or absolutely placed tables driven by the igmenu scripts
        /// otherwise. Items pass a chain of region, edition, feature, site role, domain and access
        /// filters.
        /// </summary>
        protected void CreateDropDownMenusForFrames(ref StringBuilder sbHeader)
        {
            // this will add the templates for the drop down menus but only if Netscape or New IE
            cookiecheck();
            bool blnUserInDomain = false;
            // A non-empty WinDomain in the session marks a domain user, who loses two entries
            // below.
            if (Convert.ToString(Session["WinDomain"]).Length != 0)
            {
                blnUserInDomain = true;
            }
            IsUserAdmin = UserIsAdmin();
            // In framed mode the menus are only built when Engine.IsMSIE reports true; otherwise
            // nothing is appended.
            if (this.bFrames & !Engine.IsMSIE())
            {
                return;
            }
            KeyElement k = null;
            KeyElement ke = null;
            KeyElement kse = null;
            string[] menuKeys = new string[0];
            string[] subKeys = new string[0];
            int MenuKey = 0;
            int KeyInMenu = 0;
            int KeysMax = 0;
            int MenuStart = 0;
            string Name = null;
            string Tip = null;
            StringElement se = null;
            int SiteRole = 0;

            //Get the Site Role the first time this code is called for this Application Server and use cache after that to improve performance
            if (System.Web.HttpContext.Current.Application["SiteRole"] == null)
            {
                // The site role is read from Application when present, but this code never stores
                // it there, so the Engine call repeats while the entry is missing.
                SiteRole = Engine.GetSiteRole();
            }
            else
            {
                try
                {
                    SiteRole = Convert.ToInt32(System.Web.HttpContext.Current.Application["SiteRole"]);
                }
                catch (Exception ex)
                {
                    Engine.LogError(ex);
                    SiteRole = 0;
                }
            }

            if (bFrames == true)
            {
                sbHeader.Append("<script>");
                sbHeader.Append("var oPopup;");
                sbHeader.Append("function closePopup(){try{top.frames.psvheader.oPopup.hide();}catch(e){}}");
                sbHeader.Append("</script>");
            }
            k = this.DataDict.GetKey(843);
            // build menu entries for PrintSuperVision (Menu register)
            menuKeys = k.SubKeys.Split(',');
            MenuStart = 0;
            int tempDataDictKey = 0;
            foreach (string kt in menuKeys)
            {
                // Top-level entries use Convert.ToInt32, so a non-numeric entry throws here, while
                // sub-entries go through Conversion.Val and turn into 0, which is skipped.
                tempDataDictKey = Convert.ToInt32(kt);
                MenuKey = Convert.ToInt32(Conversion.Val(tempDataDictKey)); //PrintSuperVision, tools

                if (MenuKey > 0)
                {
                    ke = this.DataDict.GetKey(MenuKey);
                    // A top-level entry becomes a menu only when its GUI value is "16" and access
                    // is allowed.
                    if (ke.GUI == "16" && this.CheckAccessCondition(MenuKey))
                    {
                        MenuStart = MenuStart + 1;
                        KeysMax = 0;
                        if (bFrames == true)
                        {
                            sbHeader.Append(Environment.NewLine + "<DIV ID=\"menu" + MenuKey + "\" STYLE=\"display:none;\"><nobr>");
                        }
                        else
                        {
                            // The id PSVmenu_{key}M matches the igChildId written by
                            // ShowHeaderTab.
                            sbHeader.Append("<table border='0' cellpadding='2' cellspacing='0' id='PSVmenu_" + MenuKey + "M' class=\"MenuStyle\" style='position:absolute;z-index:10000;visibility:hidden;display:none;' onselectstart=\"igmenu_selectStart();\" onmouseover=\"igmenu_mouseover(this, event);\" onmouseout=\"igmenu_mouseout(this, event);\" onmousedown=\"igmenu_mousedown(this, event);\" onmouseup=\"igmenu_mouseup(this, event);\">");
                        }
                        subKeys = ke.SubKeys.Split(',');
                        foreach (string tt in subKeys)
                        {
                            KeyInMenu = Convert.ToInt32(Conversion.Val(tt));
                            // Setting KeyInMenu to 0 is how every filter below drops an item.
                            if (KeyInMenu == 1884 & sRegion == "15")
                            {
                                KeyInMenu = 0;
                            }

                            // The "ez" edition drops its own list of items; this test is
                            // case-sensitive, unlike the one in CheckAccessCondition.
                            if (Edition == "ez")
                            {
                                switch (KeyInMenu)
                                {
                                    case 1880 :
                                    case 475 :
                                    case 1637 :
                                    case 2992 :
                                    case 1357 :
                                    case 1733 :
                                    case 1734 :
                                    case 1079 :
                                    case 1080 :
                                    case 1161 :
                                    case 839 :
                                    {
                                        KeyInMenu = 0;
                                    }
                                    break;
                                }
                            }

                            if (PsvConfig.HideFeature(KeyInMenu))
                                KeyInMenu = 0;
                            if (KeyInMenu > 0)
                            {
                                kse = this.DataDict.GetKey(KeyInMenu);
                                // Only GUI "16" entries are pages; language slot 1 of such an
                                // entry holds its URL, which becomes the link target.
                                if (kse.GUI == "16")
                                {
                                    // page
                                    Name = this.DataDict.GetString1(KeyInMenu, 1).Name;
                                    // Key 1066 gets a clean query value chosen by the parent menu,
                                    // so it opens in a different state under menus 102, 104 and
                                    // 105.
                                    switch (KeyInMenu)
                                    {
                                        case 1066 :
                                            switch(MenuKey)
                                            {
                                                case 102 : // Register Alert
                                                    Name = Name + "?clean=alerts";
                                                    break;
                                                case 104 : // Register Reporting
                                                    Name = Name + "?clean=reports";
                                                    break;
                                                case 105 : // Register Maintenance
                                                    Name = Name + "?clean=maint";
                                                    break;
                                            }
                                            break;
                                    }

                                    // Difference between "Getting Started" between Sites
                                    // SITE is not chosen - can do anything
                                    if (SiteRole != 3)
                                    {
                                        // Role 3 keeps every entry; roles 0, 1 and 2 each blank
                                        // their own set of entries, and an empty Name drops the
                                        // item below.
                                        switch (SiteRole)
                                        {
                                            // SITE is Main
                                            case 0:
                                                if (KeyInMenu == 1801 || KeyInMenu == 1802 || KeyInMenu == 1804)
                                                {
                                                    // Getting Started , Welcome  : redefine key
                                                    Name = "";
                                                }
                                                break;
                                            // SITE is Remote
                                            case 1:
                                                if (KeyInMenu == 1801)
                                                {
                                                    // Getting Started : redefine key
                                                    Name = "";
                                                }
                                                break;
                                            // SITE is External
                                            case 2:
                                                if (KeyInMenu == 1802)
                                                {
                                                    // Getting Started : redefine key
                                                    Name = "";
                                                }
                                                break;
                                        }
                                    } ;
                                    // Domain users do not see entries 1733 and 1734.
                                    if (KeyInMenu == 1733 || KeyInMenu == 1734)
                                    {
                                        if (blnUserInDomain)
                                        {
                                            Name = "";
                                        }
                                    }

                                    // Under menu 107 two entries are dropped and the rest are
                                    // pointed at Help2.aspx instead of Help.aspx.
                                    if (MenuKey == 107)
                                    {
                                        if (KeyInMenu == 1296 || KeyInMenu == 1082)
                                        {
                                            Name = "";
                                        }
                                        else
                                        {
                                            Name = Name.Replace("Help.aspx", "Help2.aspx");
                                        }
                                    }

                                    // Entry 479 is dropped in framed mode.
                                    if (bFrames == true && KeyInMenu == 479)
                                    {
                                        Name = "";
                                    }

                                    // Remove if Horizontal
                                    if (bShowMenuItem(KeyInMenu) == false)
                                    {
                                        // bShowMenuItem applies the region, brand and language
                                        // file rules.
                                        Name = "";
                                    }

                                    // Access is checked again for each item, so a visible menu can
                                    // still hide single entries.
                                    if (CheckAccessCondition(KeyInMenu) == true)
                                    {

                                        if (Name != "")
                                        {

                                            se = this.DataDict.GetString(KeyInMenu, iLanguageId);
                                            // Language slot 9 holds the item's icon path; an empty
                                            // value gives no image in framed mode.
                                            Tip = this.DataDict.GetString1(KeyInMenu, 9).Name;
                                            if (bFrames == true)
                                            {
                                                // Clicking a framed item loads its URL into the list
                                                // frame and closes the popup through the closePopup
                                                // function written above.
                                                sbHeader.Append("    <DIV title=\"" + se.Desc + "\" style=\"CURSOR: hand\" onclick=\"top.psvmain.list.location.href='" + Name + "';top.frames.psvheader.closePopup();\" onmouseover=\"this.style.background='#99CCFF';\" onmouseout=\"this.style.background='white';\">");
                                                sbHeader.Append("    <SPAN>");
                                                if (Tip != "")
                                                    sbHeader.Append("<img src='" + Tip + "' height='16' border='0' title=\"" + se.Desc + "\">");
                                                sbHeader.Append("    <font face='verdana' size='-1' color='navy'>" + se.Name + "</font></SPAN></DIV>");
                                            }
                                            else
                                            {
                                                sbHeader.Append("<tr title=\"" + se.Desc + "\" id='PSVmenu_" + MenuKey + "_" + KeyInMenu + "' igTag='' igHov='HoverStyle' igUrl=\"" + Name + "\"><td><img src='" + Tip + "' height='16' border='0' title=\"" + se.Desc + "\"></td><td>" + se.Name + "</td><td>&nbsp;</td></tr>");
                                            }
                                            // Counts only rendered items, which sets the popup
                                            // height.
                                            KeysMax = KeysMax + 1;
                                        }
                                    } //If Name <> ""
                                }
                            }
                        }
                        if (bFrames == true)
                        {
                            sbHeader.Append("</DIV>");
                            sbHeader.Append(Environment.NewLine+"<script>");
                            sbHeader.Append("function popupmenu" + MenuKey + "(obj){try{");
                            if (headerType == "Classic")
                            {
                                // The popup is placed 18 pixels left of the tab; Classic drops it
                                // 51 pixels below the tab row, Okips 31.
                                sbHeader.Append("  oPopup = window.createPopup(); var x=obj.offsetParent.offsetLeft-18; var y=obj.offsetParent.offsetTop+51;");
                            }
                            else
                            {
                                sbHeader.Append("  oPopup = window.createPopup(); var x=obj.offsetParent.offsetLeft-18; var y=obj.offsetParent.offsetTop+31;");
                            }
                            sbHeader.Append("  var oPopupBody = oPopup.document.body;");
                            sbHeader.Append("  oPopupBody.style.border = \"1px black solid\";");
                            sbHeader.Append("  oPopupBody.style.padding = \"2px\";");
                            sbHeader.Append("  oPopupBody.innerHTML = menu" + MenuKey + ".innerHTML;");
                            if (headerType == "Classic")
                            {
                                // Height is 2 plus 23 pixels per item, e.g. five items give 117;
                                // width is 194 for Classic and 227 for Okips.
                                sbHeader.Append("  oPopup.show(x, y, 194, " + (2 + 23 * KeysMax) + ", document.body);");
                            }
                            else
                            {
                                sbHeader.Append("  oPopup.show(x, y, 227, " + (2 + 23 * KeysMax) + ", document.body);");
                            }
                            sbHeader.Append("}catch(e){}}");
                            sbHeader.Append("</script>");
                        }
                        else
                        {
                            sbHeader.Append("</table>");
                        }
                    }
                }
            }
            if (bFrames == false)
            {
                // Unframed pages get the hidden PSVmenu field and the igmenu start-up call after
                // all menu tables exist, so the tables are present when the scripts run.
                sbHeader.Append("<input type=\"hidden\" id=\"PSVmenu\" name=\"PSVmenu\" value=\"\">" + Environment.NewLine
                    + "<script language='javascript'>" + Environment.NewLine
                    + "igmenu_initMenu('PSVmenu');" + Environment.NewLine
                    + "igmenu_menuState['PSVmenu'].MenuLoaded=true;" + Environment.NewLine
                    + "</script>" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Builds the whole site header in a StringBuilder and writes it at the end with a single w
        /// call. Layout depends on headerType and bFrames; any other headerType value produces only
        /// the drop-down menus.
        /// </summary>
        protected void DisplayHeader()
        {
            StringBuilder sbHeader = new StringBuilder(500);
            bool blnUserInDomain = false;
            cookiecheck();
            string strCaption = null;
            string str = null;
            string TopLogo = null;
            string sUserInDomain = null;
            // The domain name is kept for display next to the user name.
            if (Convert.ToString(Session["WinDomain"]).Length != 0)
            {
                blnUserInDomain = true;
                sUserInDomain = Convert.ToString(Session["WinDomain"]);
            }
            // Refreshes the admin field so condition checks during tab building see it.
            IsUserAdmin = UserIsAdmin();

            strCaption = " bgcolor='" + "#6699CC" + "'";

            // Continue to build Horizontal header
            if (headerType == "Classic") {
                if (bFrames) {
                    // In framed mode the header is its own document, so it writes a full html head
                    // and body.
                    sbHeader.Append("<html><head><link rel='stylesheet' type='text/css' href='css/headerstyle.css'>");
                    sbHeader.Append("<meta http-equiv='Content-Type' content='text/html; charset=" + GetCharset() + "'>");
                    sbHeader.Append("</head><body bgcolor='white' link='white' alink='white' vlink='white' topmargin='0' leftmargin='0' STYLE='margin-top: 0px; margin-left: 0px; margin-right: 0px'>" + Environment.NewLine);
                } else {
                    // These Styles will get the menu to pop right under on firefox for users who do not have frames.
                    sbHeader.Append("<STYLE TYPE=\"text/css\">" + Environment.NewLine);
                    sbHeader.Append("BODY{margin-top:0px;margin-left:3px;}" + Environment.NewLine);
                    sbHeader.Append(".menuLogout{COLOR:white;FONT-SIZE:14px;FONT-WEIGHT:normal}" + Environment.NewLine);
                    sbHeader.Append("</STYLE>");

                    sbHeader.Append("<script language='javascript' src='javascript/ig_webmenu2.js'></script>" + Environment.NewLine);
                    sbHeader.Append("<script language='javascript'>" + Environment.NewLine);
                    sbHeader.Append("igmenu_PSVmenu_Menu=[\"PSVmenu\",1,1,\"\",\"Rollover\",\"\",\"\",false,\"300\",\"100\",\"NotSet\",\"#D3D3D3\",\"5\",\"200\",\"\",\"\",\"DisabledClass\",false];" + Environment.NewLine);
                    sbHeader.Append("igmenu_PSVmenu_Events = [[\"\",0],[\"\",0],[\"\",0],[\"\",0],[\"\",0]];" + Environment.NewLine);
                    sbHeader.Append("</script>");
                    sbHeader.Append("<style type=\"text/css\">" + Environment.NewLine);
                    sbHeader.Append(".MenuStyle { background:#FFFFFF; border-color:#000000; color:#000080; border-style:groove; border-width:1px; cursor:pointer; cursor:hand; }" + Environment.NewLine);
                    sbHeader.Append(".HoverStyle { background:#99CCFF; color:#000080; }" + Environment.NewLine);
                    sbHeader.Append("</style>");

                }

                // The Classic search form posts to Printer1.aspx, into the list frame when framed.
                sbHeader.Append("<form name='headersearchform' style='margin:0;padding:0;display:inline;' action='Printer1.aspx'");
                if (bFrames) {
                    sbHeader.Append(" target='list' ");
                }
                sbHeader.Append(">");
                sbHeader.Append("<table width='100%' cellpadding='0' cellspacing='0' border='0'>");
                sbHeader.Append("<tr bgcolor='white' valign='middle' align='left' height='32'>");

                sbHeader.Append("<td width='15%' align='center'><a target='_blank' href='http://www.printers.example'><img src='img/logo1_new.gif' title='VELROTRO Printing Solutions' border='0'></a></td>");
                // Determine PSV Edition
                if (Edition == "ent")
                {
                    sbHeader.Append("<td width='65%' align='center'><img src='img/EntPSVnet.gif' title='Enterprise PrintSuperVision'></td>");
                }
                else if (Edition == "pro")
                {
                    sbHeader.Append("<td width='65%' align='center'><p><img src='img/psvnet_new.gif' title='PrintSuperVision'></p></td>");
                }
                else if (Edition == "ez")
                {
                    sbHeader.Append("<td width='65%' align='center'><p><img src='img/ezpsvnet.gif' title='Ez PrintSuperVision'></p></td>");
                }

                sbHeader.Append("<td width='20%' align='center'><a target='_blank' href='http://www.corporate.example'><img src='img/netsollogo32.jpg' border='0' title='Velrotro, Network Solutions for a Global Society'></a></td>");
                sbHeader.Append("</td></tr>");
                sbHeader.Append("<tr bgcolor='"+VelrotroBgColor+"'><td colspan='4' valign='top'>");
                if (bFrames) {
                    sbHeader.Append("<table cellpadding='0' cellspacing='0' border='0'>");
                } else {
                    sbHeader.Append("<table id='PSVmenu_MainM' cellpadding='0' cellspacing='0' border='0' onselectstart=\"igmenu_selectStart();\" onmouseover=\"igmenu_mouseover(this, event);\" onmouseout=\"igmenu_mouseout(this, event);\" onmousedown=\"igmenu_mousedown(this, event);\" onmouseup=\"igmenu_mouseup(this, event);\" >");
                }
                sbHeader.Append("<tr valign='top'>");

                // Tab order is fixed; the services and reports tabs need a logged-on user or the
                // "ez" edition, and services also needs a level other than "easy".
                ShowHeaderTab(ref sbHeader, 100, "intro.aspx?menu=printers");
                if (iU_ID != "" || Edition.ToLower() == "ez")
                {
                    if (sFeatures != "easy") { ShowHeaderTab(ref sbHeader, 2894, "intro.aspx?menu=services"); }
                    ShowHeaderTab(ref sbHeader, 104, "intro.aspx?menu=reports");
                }
                // The accounting tab needs the "ent" edition and condition 266 to pass.
                if (Edition.ToLower() == "ent" && CheckCondition1(266))
                {
                    ShowHeaderTab(ref sbHeader, 4103, "intro.aspx?menu=accounting");
                }
                ShowHeaderTab(ref sbHeader, 1386, "intro.aspx?menu=tools");
                ShowHeaderTab(ref sbHeader, 103, "intro.aspx?menu=config");
                ShowHeaderTab(ref sbHeader, 107, "intro.aspx?menu=help");
                sbHeader.Append("<td><img border='0' src='icons/FoldLeft.gif'></td>");

                sbHeader.Append("</tr></table>");
                sbHeader.Append("</td></tr>");
                sbHeader.Append("<tr height='21'><td colspan='4' valign='top'>");
                sbHeader.Append("<table width=100% cellpadding=0 cellspacing=0 border=0 " + strCaption + " background='css/bgr.jpg'><tr valign=top align=left>");
                sbHeader.Append("<td width='3%' align='center'>");
                // The menu toggle is only offered in framed mode, when Engine.IsMSIE reports true
                // and the level is not "easy".
                if (bFrames && Engine.IsMSIE() && (sFeatures != "easy"))
                {
                    // Show Hide menubar not valid for NN7 due to circular reference problem
                    // Enahnced Users Only
                    sbHeader.Append("<a href='javascript:MenuFrame()'><img src='icons/showmenu.gif' border='0' title='Show/Hide Menu'></a>");
                }
                sbHeader.Append("</td>");
                sbHeader.Append("<td width='25%'>");
                sbHeader.Append("<input type='text' name='Search' STYLE='FONT-SIZE:14px;FONT-WEIGHT:normal;background:#E0E0E0;height:19;'>");
                sbHeader.Append("<input type='submit' value=\"" + StringName(479) + "\" STYLE='FONT-SIZE:14px;FONT-WEIGHT:normal;color:navy;background:#E0E0E0;height:19;'>");
                sbHeader.Append("</td>");
                sbHeader.Append("<td width='20%'>");
                string CONFIG_SITENAME = null;
                // The site name is shown only when Engine.GetLocalSiteName returns a non-empty
                // value.
                Engine.GetLocalSiteName(ref CONFIG_SITENAME);

                if (!string.IsNullOrEmpty(CONFIG_SITENAME))
                {
                    sbHeader.Append("<span class='menuLogout'>Site: " + CONFIG_SITENAME + "</span>");
                }
                sbHeader.Append("</td>");
                sbHeader.Append("<td width='25%'>");

                // The name of string 794 is the login link text and its description the logout
                // text.
                GetString(794, ref str, ref TopLogo);
                if (iU_ID == "")    // not logged in
                {
                    sbHeader.Append("&nbsp;</td>");
                    if (bFrames) {
                        sbHeader.Append("<td width='25%'><a href='LoginForm.aspx' target='list'><span class='menuLogout'>" + str + "</span></a>");
                    } else {
                        sbHeader.Append("<td width='25%'><a href='LoginForm.aspx'><span class='menuLogout'>" + str + "</span></a>");
                    }
                }
                else
                {
                    // User Name
                    string strSQL = null;
                    string strUser = null;
                    try
                    {
                        // Looks up the user's display name; any error is ignored and the session
                        // WinUserName is used when no name is found.
                        strSQL = "SELECT Name FROM [User] WHERE U_ID = " + iU_ID;
                        using (PSVDB psvdb = NewPSVDB())
                        {
                            psvdb.db.GetReader(strSQL);

                            if (psvdb.db.Read())
                            {
                                strUser = psvdb.db.ReadStrE("Name");
                            }
                            else
                            {
                                strUser = "";
                            }
                            psvdb.db.CloseReader();
                        }
                    }
                    catch
                    {
                    }
                    if (strUser == "")
                    {
                        strUser = Session["WinUserName"].ToString();
                    }
                    // User and domain names are HTML-encoded before they are placed in the header.
                    sbHeader.Append("<span>" + StringName(1232) + ": " + HttpUtility.HtmlEncode(strUser) + "&nbsp;</span></td>");
                    // Domain users see their domain instead of a logout link, and "ez" shows
                    // neither.
                    if (blnUserInDomain)
                    {
                        sbHeader.Append("<td width='32%'><span class='menuLogout'>" + StringName(2302) + ": " + HttpUtility.HtmlEncode(sUserInDomain) + "</span>");
                    }
                    else if (Edition == "ez")
                    {
                        sbHeader.Append("<td width='32%'> ");
                    }
                    else if (bFrames)
                    {
                        sbHeader.Append("<td width='32%'><a href='LogoutSave.aspx' target='list'><span class='menuLogout'>" + TopLogo + "</span></a>");
                    }
                    else
                    {
                        sbHeader.Append("<td width='32%'><a href='LogoutSave.aspx'><span class='menuLogout'>" + TopLogo + "</span></a>");
                    }
                }
                sbHeader.Append("</td><td width='40'><nobr>");
                if (bFrames)
                {
                    // Show Hide Helpbar
                    sbHeader.Append("<a href='javascript:HelpFrame()'><img src='icons/winHelp.gif' border='0' title='Show/Hide Help Frame'></a>&nbsp;&nbsp;");
                }
                sbHeader.Append("</td></tr></table>");
                sbHeader.Append("</td></tr></table>");
                sbHeader.Append("</form>");
                sbHeader.Append("<script language='JavaScript'><!--"+Environment.NewLine);
                // Sets the initial frame widths hw and mw: menu frame 16% with no help frame for
                // non-easy levels not reached from the demo, otherwise help 30% with no menu.
                if (sFeatures != "easy" & Request["fromdemo"] != "true")
                {
                    sbHeader.Append("hw='0';mw='16%';");
                }
                else
                {
                    sbHeader.Append("hw='30%';mw='0';");
                }
                // HelpFrame and MenuFrame flip the widths and set frameset1.cols to menu, main,
                // help; from "16%,*,0" HelpFrame gives "0,*,30%".
                sbHeader.Append("function HelpFrame(){try{if(hw=='0'){hw='30%';mw='0';}else{hw='0';};top.psvmain.frameset1.cols=(mw+',*,'+hw);"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
                sbHeader.Append("function MenuFrame(){try{if(mw=='0'){mw='16%';}else{mw='0';};top.psvmain.frameset1.cols=(mw+',*,'+hw);"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
                sbHeader.Append("hidNow='';"+Environment.NewLine);
                string HelpPage = null;
                HelpPage = "Help2.aspx";
                // HelpUpdate, which HeaderHelpUpdate calls from content pages, loads the help page
                // into the psvhelp frame whenever hw is non-empty and a help id is given.
                sbHeader.Append("function HelpUpdate(hid){try{if(hw!='' && hid!=''){top.psvmain.psvhelp.location='" + HelpPage + "?file=help&popUp=false&hid='+hid;hidNow=hid;}"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
                sbHeader.Append(" //--></script>");
            } else if (headerType == "Okips") {
                if (bFrames) {
                    // The Okips layout follows the same framed/unframed split as Classic, with
                    // text stylesheet and a 10 pixel left margin.
                    sbHeader.Append("<html><head><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
                    sbHeader.Append("<meta http-equiv='Content-Type' content='text/html; charset=" + GetCharset() + "'>");
                    sbHeader.Append("</head><body bgcolor='white' link='white' alink='white' vlink='white' topmargin='0' leftmargin='0' STYLE='margin-top: 0px; margin-left: 10px; margin-right: 0px'>" + Environment.NewLine);
                } else {
                    sbHeader.Append("<script language='javascript' src='javascript/ig_webmenu2.js'></script>" + Environment.NewLine);
                    sbHeader.Append("<script language='javascript'>" + Environment.NewLine);
                    sbHeader.Append("igmenu_PSVmenu_Menu=[\"PSVmenu\",1,1,\"\",\"Rollover\",\"\",\"\",false,\"300\",\"100\",\"NotSet\",\"#D3D3D3\",\"5\",\"200\",\"\",\"\",\"DisabledClass\",false];" + Environment.NewLine);
                    sbHeader.Append("igmenu_PSVmenu_Events = [[\"\",0],[\"\",0],[\"\",0],[\"\",0],[\"\",0]];" + Environment.NewLine);
                    sbHeader.Append("</script>");
                    sbHeader.Append("<style type=\"text/css\">" + Environment.NewLine);
                    sbHeader.Append(".MenuStyle { background:#FFFFFF; border-color:#000000; color:#000080; border-style:groove; border-width:1px; cursor:pointer; cursor:hand; }" + Environment.NewLine);
                    sbHeader.Append(".HoverStyle { background:#99CCFF; color:#000080; }" + Environment.NewLine);
                    sbHeader.Append("</style>");
                }
                sbHeader.Append("<LINK href='css/okips.css' rel='stylesheet'>");
                // The logo links to the site root and its image path comes from PSVHeader.logoimg.
                sbHeader.Append("<DIV id=Logo><A href='./'><IMG class='img1' src='" + PSVHeader.logoimg + "'></A></DIV>");
                sbHeader.Append("<DIV id=TopNav><br><br>");
                if (bFrames) {
                    sbHeader.Append("<table cellpadding='0' cellspacing='0' border='0'>");
                } else {
                    sbHeader.Append("<table id='PSVmenu_MainM' cellpadding='0' cellspacing='0' border='0' onselectstart=\"igmenu_selectStart();\" onmouseover=\"igmenu_mouseover(this, event);\" onmouseout=\"igmenu_mouseout(this, event);\" onmousedown=\"igmenu_mousedown(this, event);\" onmouseup=\"igmenu_mouseup(this, event);\" >");
                }
                sbHeader.Append("<tr valign='top'>");
                sbHeader.Append("<td width='150'></td>");
                // Same tab order and conditions as the Classic branch, after a fixed 150 pixel
                // spacer cell.
                ShowHeaderTab(ref sbHeader, 100, "intro.aspx?menu=printers");
                if (iU_ID != "" || Edition.ToLower()=="ez")
                {
                    if (sFeatures != "easy") { ShowHeaderTab(ref sbHeader, 2894, "intro.aspx?menu=services"); }
                    ShowHeaderTab(ref sbHeader, 104, "intro.aspx?menu=reports");
                }
                if (Edition.ToLower() == "ent" && CheckCondition1(266))
                {
                    ShowHeaderTab(ref sbHeader, 4103, "intro.aspx?menu=accounting");
                }
                ShowHeaderTab(ref sbHeader, 1386, "intro.aspx?menu=tools");
                ShowHeaderTab(ref sbHeader, 103, "intro.aspx?menu=config");
                ShowHeaderTab(ref sbHeader, 107, "intro.aspx?menu=help");
                sbHeader.Append("</tr></table></DIV>");
                sbHeader.Append("<DIV>HeaderSpacer</DIV>");
                if (!Engine.IsMSIE())
                {
                    sbHeader.Append("<DIV>HeaderSpacer1</DIV>"); // extra space in FireFox
                }
                sbHeader.Append("<DIV id=SubNav><DIV id=SubNavTitle>");
                // Lite mode shows a fixed title; otherwise the edition label appears only when
                // PsvConfig.IsEntEditionEnabled is true.
                if (bLite) {
                    sbHeader.Append("PrintSuperVision nLite");
                } else {
                    sbHeader.Append("PrintSuperVision<br><span id=PSVEdition>");
                    if(PsvConfig.IsEntEditionEnabled) sbHeader.Append("Enterprise&nbsp;Edition");
                    sbHeader.Append("</span></font>");
                }
                sbHeader.Append("</DIV>");
                sbHeader.Append("<DIV id=SubNavSearchOn>");
                // The Okips search form posts to Printers.aspx, unlike the Classic form.
                sbHeader.Append("<FORM class='form1' name='HeaderSearchform' action='Printers.aspx' >");
                sbHeader.Append("<INPUT class='input1' type='text' size=20 name='Search'>");
                sbHeader.Append("<INPUT type='submit'  value=\"" + StringName(479) + "\">&nbsp;</FORM></DIV></DIV>");

                // The "ez" edition gets only a spacer instead of the site, user and help row.
                if (Edition == "ez")
                {
                    sbHeader.Append("<div id='HeaderSpacer'></div>");
                }
                else
                {
                    string CONFIG_SITENAME = null;
                    Engine.GetLocalSiteName(ref CONFIG_SITENAME);

               sbHeader.Append("<TABLE cellSpacing=0 cellPadding=0><TBODY><TR>");
               if (bFrames && Engine.IsMSIE() && (sFeatures != "easy"))
               {
                       // Show Hide menubar not valid for NN7 due to circular reference problem
                       // Enahnced Users Only
                       sbHeader.Append("<td><a href='javascript:MenuFrame()'><img src='icons/showmenu.gif' border='0' title='Show/Hide Menu'></a></td>");
               }
               sbHeader.Append("<TD></TD>");

               sbHeader.Append("<TD>");
               sbHeader.Append("</TD>");
               sbHeader.Append("<TD class=breadcrumb2>");

               if (!string.IsNullOrEmpty(CONFIG_SITENAME))
                      sbHeader.Append("Site:" + CONFIG_SITENAME + "&nbsp;&nbsp;<SPAN class=breadcrumb_arrow2>»</SPAN>&nbsp;");
             GetString(794, ref str, ref TopLogo);
             // Same login and user display rules as the Classic branch, styled as breadcrumb text.
             if (iU_ID == "")
             {
                     // not logged in
                     if (bFrames)
                     {
                         sbHeader.Append("<td><a href='LoginForm.aspx' target='list'><span class='breadcrumb2'>" +  str + "</span></a></td>");
                     }
                     else
                     {
                         sbHeader.Append("<td width='25%'><a href='LoginForm.aspx'><span class='breadcrumb2'>" + str + "</span></a></td>");
                     }
             }
             else
             {
                 // User Name
                 string strSQL = null;
                 string strUser = null;
                 try
                 {
                     strSQL = "SELECT Name FROM [User] WHERE U_ID = " + iU_ID;
                     using (PSVDB psvdb = NewPSVDB())
                     {
                         psvdb.db.GetReader(strSQL);
                         if (psvdb.db.Read())
                         {
                             strUser = psvdb.db.ReadStrE("Name");
                         }
                         else
                         {
                             strUser = "";
                         }
                     }
                 }
                 catch
                 {
                 }
                 if (strUser == "")
                 {
                     strUser = Session["WinUserName"].ToString();
                 }
                 sbHeader.Append("<span class='breadcrumb2'>" + StringName(1232) + ": " + HttpUtility.HtmlEncode(strUser) + "&nbsp;</span>");
                 sbHeader.Append("<SPAN class=breadcrumb_arrow2>»</SPAN>&nbsp;");
                 if (blnUserInDomain)
                 {
                     sbHeader.Append("<td><span class='breadcrumb2'>" + StringName(2302) + ": " + HttpUtility.HtmlEncode(sUserInDomain) + "</span>");
                 }
                 else if (Edition == "ez")
                 {
                     sbHeader.Append("<td width='32%' nowrap> ");
                 }
                 else if (bFrames)
                 {
                     sbHeader.Append("<td><a href='LogoutSave.aspx' target='list'><span class='breadcrumb2'>" + TopLogo + "</span></a>");
                 }
                 else
                 {
                     sbHeader.Append("<td><a href='LogoutSave.aspx'><span class='breadcrumb2'>&nbsp;&nbsp;&nbsp;" + TopLogo + "</span></a>");
                 }
             }
                sbHeader.Append("</TD>");
                sbHeader.Append("</TD>");
                // The help toggle cell is wider when nobody is logged in, since the user cells are
                // shorter.
                if (bFrames == true)
                {
                    // Show Hide Helpbar
                    if (iU_ID == "")
                    {
                        sbHeader.Append("<TD align='right' width='83%' nowrap><a href='javascript:HelpFrame()'><img src='icons/winHelp1.gif' border='0' title='Show/Hide Help Frame'></a></TD>");
                    }
                    else
                    {
                        sbHeader.Append("<TD align='right' width='75%' nowrap><a href='javascript:HelpFrame()'><img src='icons/winHelp1.gif' border='0' title='Show/Hide Help Frame'></a></TD>");
                    }
                }
                sbHeader.Append("</TR></TBODY></TABLE>");
                }
                sbHeader.Append("<script language='JavaScript'><!--"+Environment.NewLine);
                // Same frame width start values and functions as in the Classic branch.
                if (sFeatures != "easy" && Request["fromdemo"] != "true")
                {
                	sbHeader.Append("hw='0';mw='16%';");
                }
                else
                {
                	sbHeader.Append("hw='30%';mw='0';");
                }
                sbHeader.Append("function HelpFrame(){try{if(hw=='0'){hw='30%';mw='0';}else{hw='0';};top.psvmain.frameset1.cols=(mw+',*,'+hw);"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
                sbHeader.Append("function MenuFrame(){try{if(mw=='0'){mw='16%';}else{mw='0';};top.psvmain.frameset1.cols=(mw+',*,'+hw);"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
                sbHeader.Append("hidNow='';"+Environment.NewLine);
                string HelpPage = null;
                HelpPage = "Help2.aspx";
                sbHeader.Append("function HelpUpdate(hid){try{if(hw!='' && hid!=''){top.psvmain.psvhelp.location='" + HelpPage + "?file=help&popUp=false&hid='+hid;hidNow=hid;}"+Environment.NewLine+"}catch(e){}}"+Environment.NewLine);
            
                sbHeader.Append(" //--></script>");
            }

            // The drop-down menus are appended after the header so the tab ids they pair with are
            // already in the markup.
            CreateDropDownMenusForFrames(ref sbHeader);

            // Only the framed header is a standalone document that needs closing tags.
            if (bFrames == true) sbHeader.Append("</body></html>");
            string retval = sbHeader.ToString();
            w(retval);
        }

        /// <summary>
        /// Extra visibility rules for single menu entries by region, brand and configuration; any
        /// key not listed is shown.
        /// </summary>
        protected bool bShowMenuItem(int intKey)
        {
            int tempKey = intKey;
            switch (tempKey)
            {
                case 1884:
                    // If Europe (not PA) or Supplies Tracking only then hide.
                    return (sRegion != "15" && (Brand != 27)) && PsvConfig.SuppliesID != null && (!(Brand == 21));
                case 2206:
                    // Shown only for brand 11 in regions 11 to 14.
                    return (Brand == 11 && (sRegion == "11" || sRegion == "12" || sRegion == "13" || sRegion == "14"));
                case 1078:
                    // if language file exists, show language option
                    // and global region does not allow anyway.
                    if (ConfigurationManager.AppSettings.Get("Multilingual") != "false")
                    {
                        // With Multilingual not set to "false", region 11 always shows the entry;
                        // other regions show it only when the strings file for the current
                        // language exists in the data folder.
                        if (!(sRegion == "11") )
                            return File.Exists(HttpContext.Current.Request.PhysicalApplicationPath + "..\\data\\Strings" + PsvConfig.GetLanguageId() + ".xml");
                        else return true;
                    }
                    else return false;
                case 1085:
                case 1306:
                    // Hidden for brands 21 and 16.
                    return (Brand != 21 && !(Brand == 16));
                case 1690:
                    return sRegion == "11";
                case 2093:
                    // Key 2093 is always hidden and 1726 always shown.
                    return false;
                case 1726:
                    return true;
            }
            return true;
        }

        /// <summary>
        /// These static helpers forward to the matching Engine conversions, supplying "", 0 or 0.0
        /// as the value returned for empty input.
        /// </summary>
        public static string SafeCStr(object arg)
        {
            return SafeCStr(arg, "");
        }
        
        public static string SafeCStr(object arg, string returnIfEmpty)
        {
            return Engine.SafeCStr(arg, returnIfEmpty);
        }
        
        public static int SafeCInt(object arg)
        {
            return SafeCInt(arg, 0);
        }

        public static int SafeCInt(object arg, int returnIfEmpty)
        {
            return Engine.SafeCInt(arg, returnIfEmpty);
        }

        public static bool SafeCBool(object arg)
        {
            return Engine.SafeCBool(arg);
        }

        public static double SafeCDbl(object arg)
        {
            return SafeCDbl(arg, 0);
        }

        public static double SafeCDbl(object arg, double returnIfEmpty)
        {
            return Engine.SafeCDbl(arg, returnIfEmpty);
        }

        /// <summary>
        /// Request[name] searches query string, form, cookies and server variables in that order; a
        /// missing value becomes "".
        /// </summary>
        public string RequestStr(string sName)
        {
            if( System.Web.HttpContext.Current.Request[sName] == null)
            {
                return "";
            }
            else
            {
                return System.Web.HttpContext.Current.Request[sName].ToString();
            }
        }

        /// <summary>
        /// Same lookup with a caller-supplied default for missing values.
        /// </summary>
        public string RequestStr(string sName, string sDefaultValue)
        {
            if (System.Web.HttpContext.Current.Request[sName] == null)
            {
                return sDefaultValue;
            }
            else
            {
                return System.Web.HttpContext.Current.Request[sName].ToString();
            }
        }


        /// <summary>
        /// True only for all-digit text holding at least one non-zero digit: "007" and "12" pass,
        /// while "000", "", "-5" and "1.5" fail.
        /// </summary>
        protected bool IsNumeric(string sValue)
        {

            System.Text.RegularExpressions.Regex reZero = new System.Text.RegularExpressions.Regex(@"[^0-9]");
            // remember to insert a dot before the brace if you want to get all zeros.
            System.Text.RegularExpressions.Regex reNegative = new System.Text.RegularExpressions.Regex(@"0*[1-9][0-9]*");

            return (!reZero.IsMatch(sValue) && reNegative.IsMatch(sValue));
        }


        #region Temporary Handle MAPS access
        protected void showButtonLink(DDK eDDK)
        {
            showButtonLink((int)eDDK);
        }

        /// <summary>
        /// Writes a button-style link whose URL is language slot 1 of the key and whose text is the
        /// key's localized name.
        /// </summary>
        protected void showButtonLink(int key)
        {
            string name = null;
            string desc = null;
            string UrlStr = this.DataDict.GetString1(key, 1).Name;
            GetString(key, ref name, ref desc);
            w("&nbsp;&nbsp;<div class='menubuttonlink'><nobr>&nbsp;&nbsp;<a href='" + UrlStr + "'>" + name + "</a>&nbsp;&nbsp;</nobr></div>&nbsp; ");
        }
        #endregion


        #region calc change by date
        /// <summary>  
        /// Calculate estimated dates for Toner change, Drum change or Fuser change.  
        /// </summary>  
        /// <param name="strSupplyType">string_type</param>
        public bool CalculateChangeByDate(int P_ID, int Key, string strSupplyType, int ValueStart, System.DateTime DTStart, int ValueNow, DateTime DTNow, int intMaxCount, bool blnUpdateSuppliesStart, ref long lngDaysLeft, ref DateTime DateEmpty)
        {
            // Estimates when a supply runs out by extending the change between the start and
            // current readings in a straight line. Returns true and fills lngDaysLeft and
            // DateEmpty only when the reading moved the right way over a positive number of days.
            long lngDiff = 0;
            bool blnLowered = false;
            int intPreviousValue = 0;

            try
            {
                // Init return variables
                lngDiff = 0;
                blnLowered = false;

                // Calculate difference
                lngDiff = Conversion.Int(Microsoft.VisualBasic.DateAndTime.DateDiff(Microsoft.VisualBasic.DateInterval.Day, DTStart, DTNow, Microsoft.VisualBasic.FirstDayOfWeek.Sunday, Microsoft.VisualBasic.FirstWeekOfYear.Jan1));

                // Calculate Change (lowered toner/ raised page count)
                if (strSupplyType == "toner")
                {
                    // (consider 100% - 0% only here)
                    blnLowered = (ValueStart > ValueNow);
                }
                else
                {
                    // Maximum Pages defined
                    blnLowered = (ValueNow > ValueStart) && (intMaxCount > 0);
                }

                // Toner must have dropped; page counts must have risen with a positive maximum;
                // the same day or an unchanged reading returns false.
                if (blnLowered && lngDiff > 0)
                {// change is lowered

                    // Calculate days left (if difference > 0)
                    // Days left until change necessary
                    if (strSupplyType == "toner")
                    {
                        // Toner example: 80 falling to 60 over 10 days drops 2 a day, so 10 * 60 /
                        // 20 gives 30 days left; Convert.ToInt64 rounds the result.
                        lngDaysLeft = Convert.ToInt64(lngDiff * ((Convert.ToDouble(ValueNow)) / (ValueStart - ValueNow))) - 0;
                    }
                    else if (intMaxCount > ValueNow)
                    {
                        // Page example: maximum 10000, count rising from 2000 to 4000 over 20 days
                        // gives 20 * 6000 / 2000 = 60 days; at or above the maximum lngDaysLeft
                        // keeps the caller's value.
                        lngDaysLeft = Convert.ToInt64(lngDiff * ((Convert.ToDouble(intMaxCount - ValueNow)) / (ValueNow - ValueStart))) - 0;
                    }

                    // set output date
                    // Consider Arithmetic overflow exception
                    try
                    {
                        // DateEmpty counts forward from the current reading's time; a result past
                        // the DateTime range throws ArgumentOutOfRangeException.
                        DateEmpty = DTNow.AddDays(lngDaysLeft);
                        // Whole days passed since the reading are removed; the cast truncates,
                        // e.g. a reading three days before today's midnight takes 3 off, one from
                        // earlier today takes nothing.
                        lngDaysLeft = lngDaysLeft - (int)DateTime.Now.Date.Subtract(DTNow).TotalDays;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // An estimate too far ahead is reported as the largest possible date.
                        DateEmpty = DateTime.MaxValue;
                    }

                    if (blnUpdateSuppliesStart)
                    {
                        // Update the TonerStart table
                        intPreviousValue = 0;
                        // The negated key and the maximum as text are stored; with a maximum of -1
                        // the call deletes the SuppliesStart rows instead of storing.
                        UpdateSuppliesStart(P_ID, -Key, SafeCStr(intMaxCount), DateEmpty, ref intPreviousValue);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any other error is logged and reported as no estimate.
                Engine.LogError(ex);
                return false;
            }
        }



        /// <summary>
        /// Update the SuppliesStart table for specified printer
        /// </summary>
        /// <param name="Printer"></param>
        /// <param name="iKey"></param>
        /// <param name="Value"></param>
        /// <param name="dtDateTime"></param>
        /// <returns></returns>
        static bool UpdateSuppliesStart(int Printer, int iKey, string Value, DateTime dtDateTime, ref int intPreviousValue)
        { // Must to update tonerstart table in case of a wrong replacement 

            // Static and opens its own connection from Engine.GetConnectionString, so it does not
            // need a page instance.
            bool returnValue = false;
            int giveValue = 0;
            bool fnd = false;
            string ParamAction = null;


            try
            {
                returnValue = false;
                try
                {
                    // A non-integer value returns false without touching the database.
                    giveValue = Convert.ToInt32(Value);
                }
                catch
                {
                    return returnValue;
                }
                fnd = false;
                ParamAction = null;

                string gCon = null;
                PSVDBType gDBType = default(PSVDBType);
                // Without a connection string nothing is changed and false is returned.
                if (!Engine.GetConnectionString(out gCon, out gDBType))
                    return false;
                using (PSVDB pdb = new PSVDB(gCon, gDBType))
                {

                    // For a positive key the new value is compared with the latest VarLog reading
                    // for the printer taken before now.
                    if (iKey > 0 && Convert.ToInt32(Value) != -1)
                    {
                        // consider previous value from varlog table ( "now" is on the way )
                        PsvDatabase.SqlParams sqlParams = new PsvDatabase.SqlParams(pdb.db.DBType);
                        ParamAction = "SELECT Value FROM VarLog WHERE [Key] = " + sqlParams.NewParam(iKey, DType.Int) + " AND Printer = " + sqlParams.NewParam(Printer, DType.Int) + " AND DateTime <" + sqlParams.NewParam(DateTime.Now, DType.Date) + " ORDER BY DateTime DESC";
                        pdb.db.GetReaderParams(ParamAction, sqlParams);
                        if (!pdb.db.Read())
                        {
                            // No earlier reading means the row is written, though the return value
                            // stays false.
                            fnd = true;
                        }
                        else
                        {
                            try
                            {
                                intPreviousValue = pdb.db.ReadInt0("Value");
                                // Readings outside 0 to 100 stop the update and return false.
                                if (intPreviousValue < 0 || intPreviousValue > 100)
                                {
                                    return false; //can use only with post 100 percent checks
                                }
                            }
                            catch
                            {
                                pdb.db.CloseReader();
                                return returnValue;
                            }

                            // Old Logic...Physical Device Value went up
                            if (iKey >= 466 & iKey <= 469 || iKey >= 2260 & iKey <= 2263 || iKey >= 1727 & iKey <= 1730 || iKey == 2268 || iKey == 2267 || iKey == 2354)
                            {
                                // For the listed key ranges a rise from the earlier reading
                                // triggers the write; for every other key a fall does.
                                if (intPreviousValue < giveValue)
                                {
                                    fnd = true;
                                }
                            }
                            else
                            {
                                if (intPreviousValue > giveValue)
                                    fnd = true;
                            }

                            // In this branch the return value reports whether the write was
                            // triggered.
                            returnValue = fnd; //if raised than check
                        }
                        pdb.db.CloseReader();
                    }
                    else if (Convert.ToInt32(Value) == -1)
                    {
                        // Delete entry in TonerStart table if current  toner value is max (100% or more, 200% in some cases)
                        // Must change if max value can be changed for some devices.
                        ParamAction = "DELETE FROM SuppliesStart WHERE P_ID = " + Printer + " AND [Key] IN (" + iKey + "," + (-iKey) + ")";
                        // A value of -1 deletes both the positive and negative key rows for the
                        // printer and writes nothing new.
                        pdb.db.ExecSql(ParamAction);
                    }
                    else
                    {
                        // Else Nothing to Update
                        fnd = true;
                    }

                    if (fnd == true)
                    {
                        // An existing row is updated in place; otherwise a new row is inserted, so
                        // each printer and key keeps one row.
                        pdb.db.GetReader("SELECT * FROM SuppliesStart WHERE [Key] = " + iKey + " AND P_ID=" + Printer);
                        if (pdb.db.Read())
                        {
                            ParamAction = "update"; // bestaande header update
                        }
                        pdb.db.CloseReader();

                        if (ParamAction == "update")
                        {
                            // Update
                            pdb.db.DotSql.Update.Tbl("SuppliesStart").Set.Fld("DateTime").EQ.Val(dtDateTime).CM.Fld("Value").EQ.Val(Value).CM.Fld("LastUpdate").EQ.Val(DateTime.Now).Where.Fld("Key").EQ.Val(iKey).And.Fld("P_ID").EQ.Val(Printer).Exec();
                        }
                        else
                        {
                            // Insert Value
                            pdb.db.Insert("SuppliesStart", "P_ID", Printer, "Key", iKey, "DateTime", dtDateTime, "Value", Value, "LastUpdate", DateTime.Now).Exec();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are passed to Hx.w as list items rather than logged, and the function
                // returns whatever returnValue held at that point.
                Hx.w("<li> UpdateSuppliesStart" + ex.Message);
                Hx.w("<li> UpdateSuppliesStart" + ex.StackTrace);
            }
            return returnValue;
        }
        #endregion

        #region Cookies
        // If the cookie collection contains "YES" then Hide the main menu, if it contains "NO" then show it. 
        // We will use this to store the state of the menu.
        public void cookiecheck()
        {
            // Sets bFrames from the COOKIEFRAME cookie: missing cookie or state "no" means no
            // frames, and any other state means frames.
            HttpCookie CookieQuery = null;

            // Check Frames first
            if (Request.Cookies["COOKIEFRAME"] == null)
            {
                // This should only happen on FireFox when you navigate once.
                bFrames = false;
                return;
            }

            // Check for the COOKIE
            CookieQuery = Request.Cookies["COOKIEFRAME"];
            if (CookieQuery.Values["state"] == "no")
            {
                bFrames = false;
                return;
            }
            else
            {
                bFrames = true;
                return;
            }
        }

		/// <summary>
		/// Returns "Classic" only when COOKIEHEADER holds header=Classic, and "Okips" for a missing
		/// cookie or any other value.
		/// </summary>
		public string headercheck()
		{
				HttpCookie CookieQuery=null;

				if (Request.Cookies["COOKIEHEADER"] == null)
				{
					return "Okips";
				}

				// Check for the COOKIE
				CookieQuery = Request.Cookies["COOKIEHEADER"];
				if (CookieQuery.Values["header"] == "Classic")
				{
					return "Classic";
				}
				else
				{
					return "Okips";
				}
						
		}
        #endregion


        /// <summary>
        /// Returns a fresh database object on each call; callers wrap it in using so it is disposed
        /// when they finish.
        /// </summary>
        protected PSVDB NewPSVDB()
        {
            return new PSVDB();
        }

        /// <summary>
        /// Created on first use of pdbx and disposed in Page_Unload.
        /// </summary>
        private PsvDatabase _pdbx = null;

        
        /// <summary>
        /// Lazily creates one PsvDatabase through EditionOption and shares it for the rest of the
        /// request.
        /// </summary>
        protected PsvDatabase pdbx
        {
            get
            {
                if (_pdbx == null)
                {
                    _pdbx = EditionOption.NewPsvDatabase();
                }
                return _pdbx;
            }
        } 

        #endregion
        #region Miscellaneous

        protected void Page_Unload(object sender, EventArgs e)
        {
            // Disposes the shared database only if pdbx was used; this runs only when the
            // constructor attached the Unload handler.
            if (_pdbx != null) _pdbx.Dispose();
        }

        #endregion
    }
}
