/*
 * Renders the online help as HTML built from a help XML file and the DataDict key tree. Page_Load
 * reads the query string and gets the topic table, keyed by hid, through SetHelpHashTable. On a
 * session's first request that method loads the XML, merged with English for other languages, and
 * walks the key tree from key 843 in LoadHelpInHashTable. Page_Load then picks one of four views.
 * The renderers share htHelp, hdType, strPopUp, strSearchText and strSearchType, and they branch
 * on hdType and strSearchType, so those two must be set before GetHelpTopics, GetHelpSubTopics,
 * ShowHelpTopic or AccessCondition run.
 */
namespace OBTAVEL.Web
{
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Xml;
    using OBTAVEL.Common;
    using PSVCore.Web;


    /// <summary>
    /// Serves the help pages. The query string picks the mode: showall, searchkey, hid, or
    /// subtopics for the tree. Topics are read from a per-language table kept in Session state.
    /// </summary>
    public class Help2 : PageBase4
    {
        /// <summary>
        /// Set once per request from Engine.IsMSIE(); its only use in this page is choosing the
        /// search box width, 30 characters when true and 20 otherwise.
        /// </summary>
        bool blnIsMSIE;
        /// <summary>
        /// Holds the raw popUp query value, or "false" when it is absent. It is URL-encoded into
        /// every generated help link so the popup mode survives navigation. GetHelpBar tests for
        /// "true", while the frames checks in GetHelpSubTopics test for "false", so any other value
        /// counts as neither.
        /// </summary>
        string strPopUp;

        /// <summary>
        /// Parsed only when the session has no table yet; LoadHelpInHashTable looks up each topic's
        /// div in it. On later requests it stays an empty document, because the table comes from
        /// Session.
        /// </summary>
        XmlDocument xmlHelpDoc = new XmlDocument();

        /// <summary>
        /// Maps a hid string to its HelpTopic. It is either filled by LoadHelpInHashTable or
        /// replaced by the instance stored in Session. Because HelpTopic is a struct, each read
        /// through the cast yields a copy, and changing that copy does not change the table.
        /// </summary>
        Hashtable htHelp = new Hashtable();

        /// <summary>
        /// Selects the rendering mode. Index is the default value and is what hdType keeps when
        /// Page_Load shows a single topic by hid, because that branch does not assign it.
        /// </summary>
        enum HelpDisplayType
        {
            Index,
            Search,
            ShowAll,
            Tree
        }

        /// <summary>
        /// Read by the rendering and access methods. ShowAll changes the link targets to in-page
        /// anchors and switches AccessCondition to its file and key-condition checks.
        /// </summary>
        HelpDisplayType hdType;

        /// <summary>
        /// Trimmed searchkey value. The literal "none" is what the help bar's search link sends; it
        /// shows an empty form with no results.
        /// </summary>
        string strSearchText;
        /// <summary>
        /// Assigned only in ShowSearchForm, before the result tree is built. "KeyWords" matches
        /// against topic keywords; any other value, including the form's '.', matches against the
        /// full topic text.
        /// </summary>
        string strSearchType;
        /// <summary>
        /// Marked Serializable because the table holding these values is stored in Session.
        /// Children and Siblings hold raw comma-separated key lists from DataDict SubKeys. Parent
        /// is the numeric parent key, 0 for the starting key. Show is the link target for the
        /// feature the topic describes.
        /// </summary>
        [Serializable]
        struct HelpTopic
        {
            public string Title;
            public string Text;
            public string Keywords;
            public string Show;
            public int Key;
            public int AccessCondition;
            public int Parent;
            public string Children;
            public string Siblings;
            public string FeatureLevel;
        }

        bool uIsAdmin;
        bool uIsLogin;

        #region Web Form Designer generated code
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            base.OnInit(e);
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Only keys in this list get a feature level other than "easy" in LoadHelpInHashTable. For
        /// example, 102 and 105 become "pro" and 1726 becomes "advanced".
        /// </summary>
        int[] arrTabs = { 100, 1726, 102, 104, 105, 1386, 103, 107 };
                
        /// <summary>
        /// Reset to "easy" at the start of each topic's processing, so a topic does not inherit its
        /// parent's level. A child of key 102 ("pro") is stored as "easy" unless the child is
        /// itself in arrTabs.
        /// </summary>
        string strCurrentFeatureLevel = "easy";


        protected void Page_Load(object sender, System.EventArgs e)
        {
            string strHID;
            string strSubTopics;
            string strShowAll;

            // Each parameter falls back to an empty string, so the comparisons below never meet
            // null.
            strHID = Request.QueryString["hid"] ?? "";
            strSearchText = System.Convert.ToString(Request.QueryString["searchkey"] ?? "").Trim();
            strSubTopics = Request.QueryString["subtopics"] ?? "";
            strShowAll = Request.QueryString["showall"] ?? "";
            strPopUp = Request.QueryString["popUp"] ?? "";
            if (strPopUp == "")
                strPopUp = "false";

            blnIsMSIE = Engine.IsMSIE();

            // A user counts as logged in whenever the user id string is non-empty.
            uIsLogin = (iU_ID != "");
            uIsAdmin = UserIsAdmin();

            // When the table cannot be built, SetHelpHashTable or LoadXMLGetErrors has already
            // written an error page, so nothing else is rendered.
            if (!SetHelpHashTable())
                return;

            // Only the "Okips" header type gets a body without the yellow background class; the
            // title comes from string 107 in both cases.
            if (headerType == "Okips")
            {
                Hx.w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'><title>" + StringName(107) + "</title></HEAD><body>");
            }
            else
            {
                Hx.w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'><title>" + StringName(107) + "</title></HEAD><body class='bgcolorYellow' >");
            }

            // The parameters take precedence in a fixed order: showall, then searchkey, then hid,
            // then subtopics. For example, ?hid=X&searchkey=Y shows the search page, not topic X.
            if (strShowAll != "")  // showall
            {
                hdType = HelpDisplayType.ShowAll;
                ShowAllHelpTopics();
            }
            else
            {
                if (strSearchText != "")  // search
                {
                    hdType = HelpDisplayType.Search;
                    ShowSearchForm();
                }
                else if (strHID != "")	//specefic help topic
                {
                    // hdType stays at its default Index here, so ShowHelpTopic renders the full
                    // page with header, help bar and related topics.
                    ShowHelpTopic(strHID);
                }
                else  // tree-view (default)
                {
                    hdType = HelpDisplayType.Tree;

                    // With no subtopics parameter the tree starts at the "Root" hid, which
                    // GetHelpTopics requires to be present in htHelp to draw anything.
                    if (strSubTopics == "")
                        strSubTopics = "Root";

                    ShowHelpTopics(strSubTopics);
                }
            }
        }

        /// <summary>
        /// Fills htHelp from Session state. It builds the table only on the first request for a
        /// language and user in the session. Returns false after writing an error page.
        /// </summary>
        bool SetHelpHashTable()
        {

            string sKey;
            string strErrMsg = null;
            string sTitle = null;

            // One table per language and user, kept in the session. Filtering done while loading,
            // by access condition and by bShowMenuItem, is therefore done once and then shared by
            // later requests of that user in that session.
            sKey = "HelpHashTable" + iLanguageId + "_" + iU_ID;
            try
            {
                // The table is built only when this session and language/user key has none; a
                // failed build stores nothing, so the next request tries again.
                if (Session[sKey] == null)
                {
                    // On failure LoadXMLGetErrors has written its own error page, so returning
                    // false here leaves the outer error output unused.
                    if (!LoadXMLGetErrors(ref xmlHelpDoc, ref strErrMsg))
                    {
                        xmlHelpDoc = null;
                        return false;
                    }

                    try
                    {
                        // The walk starts at key 843 with parent key 0 and recurses through all
                        // reachable subkeys.
                        LoadHelpInHashTable(843, 0);
                    }
                    catch (Exception exc)
                    {
                        // Rewrapping keeps only the message, which the outer catch shows in the
                        // error page after string 1848.
                        throw new ApplicationException(exc.Message);
                    }

                    // The table is stored only after the whole walk succeeds, so a session never
                    // holds a half-built table.
                    Session[sKey] = htHelp;
                }
                else
                {
                    htHelp = (Hashtable)Session[sKey];
                }
            }
            catch (Exception exc)
            {
                string strMessageBoxText = null;

                // GetString fills both out parameters from string 2126: the message text becomes
                // the page header and the title becomes the red heading.
                GetString(2126, ref strMessageBoxText, ref sTitle);
                CreatePageHeader("help.gif", strMessageBoxText);
                Hx.w(GetHelpBar());
                Hx.w("<br CLEAR='All'><span class=pageRedTopic>" + sTitle + "<P>" + StringName(1848) + ": " + exc.Message + ".</span>");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the topic for intKey, then recurses depth-first into its subkeys with intKey as
        /// their parent. Every shown path returns true. A key skipped for access, a missing or
        /// empty hid, or a hidden menu item returns before recursing, so its whole subtree is left
        /// out of the table.
        /// </summary>
        bool LoadHelpInHashTable(int intKey, int intParentKey)
        {
            // Access is checked before the hid lookup, so an inaccessible key is skipped even when
            // it has help.
            if (!CheckAccessCondition(intKey))
                return true;

            OBTAVEL.DataDict.KeyElement oKey = null;



            HelpTopic oHelpTopic;
            string sHid;
            string[] arrSubKeys;

            XmlNode oDiv;


            try
            {
                //throws exception if hid not defined
                sHid = this.DataDict.GetString1(intKey, 8).Name;
            }
            catch
            {
                //this is not a menu item
                return true;
            }

            // An empty hid string means the key has no help topic.
            if (sHid == "")
                return true;

            // Keys that bShowMenuItem rejects are left out together with their subtrees.
            if (!bShowMenuItem(intKey))
                return true;	//menu items that should not be displayed

            // A hid reached a second time keeps the first entry, and its subtree is not walked
            // again. This also stops the recursion when the key tree reaches the same hid twice.
            if (htHelp.ContainsKey(sHid))
                return true;	// was processed already


            //get help topic info and add to hashtable

            oKey = this.DataDict.GetKey(intKey);

            oHelpTopic = new HelpTopic();

            oHelpTopic.Title = StringName(intKey);

            oHelpTopic.Show = this.DataDict.GetString1(intKey, 1).Name;

            oHelpTopic.AccessCondition = oKey.iCondition;

            oHelpTopic.Parent = intParentKey;

            // Children lists every subkey, including those skipped above, so the renderers look
            // each one up in htHelp again.
            oHelpTopic.Children = oKey.SubKeys;

            // Siblings is the parent's full SubKeys list, which includes intKey itself;
            // ShowHelpTopic passes the current hid so it can be excluded. It is set only when the
            // parent key resolves.
            if (this.DataDict.GetKey(intParentKey) != null)
                oHelpTopic.Siblings = this.DataDict.GetKey(intParentKey).SubKeys;


            oDiv = xmlHelpDoc.SelectSingleNode("/html/body/div[@class='topic' and @id='" + sHid + "']"); //don't use semicolons/quotes

            // A topic without a matching div still gets an entry, with red placeholder text naming
            // the hid and empty keywords, so a keyword search never lists it.
            if (oDiv == null)
            {
                oHelpTopic.Keywords = "";
                oHelpTopic.Text = "<FONT COLOR=RED>" + StringName(2127) + "(hid=" + sHid + ").</FONT>";
            }
            else
            {
                // When the keywords div is missing, SelectSingleNode returns null and the property
                // access throws, which falls through to empty keywords.
                try
                {
                    oHelpTopic.Keywords = oDiv.SelectSingleNode("div[@class='keywords']").InnerText;
                }
                catch
                {
                    oHelpTopic.Keywords = "";
                }

                try
                {
                    // InnerXml keeps the markup inside the text div, so the stored text is HTML
                    // ready to write out.
                    oHelpTopic.Text = oDiv.SelectSingleNode("div[@class='text']").InnerXml;
                    oHelpTopic.Text = oHelpTopic.Text.Replace("<![CDATA[", "").Replace("]]>", "");  // remove CDATA - IE 5.5 doesn't like this
                }
                catch
                {
                    oHelpTopic.Text = "";
                }
            }

            // tab formatting

            strCurrentFeatureLevel = "easy";

            // The membership test only guards the switch; every value in arrTabs has a case. For
            // example, intKey 1726 gives "advanced", and a key such as 500 that is not in the list
            // stays "easy".
            if (Array.IndexOf(arrTabs, intKey) >= 0)
                switch (intKey)
                {
                    case 100:
                    case 104:
                    case 107:
                    case 1386:
                    case 103:
                        strCurrentFeatureLevel = "easy";
                        break;

                    case 102:
                    case 105:
                        strCurrentFeatureLevel = "pro";
                        break;

                    case 1726:
                        strCurrentFeatureLevel = "advanced";
                        break;
                }


            oHelpTopic.FeatureLevel = strCurrentFeatureLevel;


            oHelpTopic.Key = intKey;

            // The entry is stored before recursing, so the duplicate check above already sees it
            // while the subtree is walked.
            htHelp[sHid] = oHelpTopic;	//save help in hash table

            if (oKey.SubKeys == "")
                return true;

            // Each entry is parsed with Convert.ToInt32; a non-numeric entry throws, which
            // SetHelpHashTable reports as an error page.
            arrSubKeys = oKey.SubKeys.Split(',');

            foreach (string strSubKey in arrSubKeys)
            {
                LoadHelpInHashTable(Convert.ToInt32(strSubKey), intKey);
            }

            return true;
        }

        //like Com XMLDom Function Load
        bool LoadXMLGetErrors(ref XmlDocument oXML, ref string errMsg)
        {
            // Language 11 loads its own file directly; any other language loads English and
            // overlays its own topics.
            try
            {
                if (iLanguageId == 11)  //english
                    oXML.Load(HelpFilename(iLanguageId));
                else
                {
                    // LoadCombinedHelp returns an empty string on success and the exception
                    // message otherwise; throwing sends a failed merge to the fallback below.
                    errMsg = LoadCombinedHelp(oXML);	//get Primary Language and combine with English (Default)
                    if (errMsg != "")
                        throw new ApplicationException(errMsg);
                }
            }
            catch
            {
                // For English there is nothing to fall back to, so an error page built from
                // strings 1289 and 1299 is written and false is returned.
                if (iLanguageId == 11)  //english
                {
                    CreatePageHeader("help.gif", StringName(1289));
                    w(GetHelpBar());
                    w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1299) + ".</span>");
                    oXML = null;
                    return false;
                }
                else
                {
                    // For another language, errMsg becomes a red notice heading (string 1301) and
                    // plain English is loaded instead, which replaces any partly merged content;
                    // true is returned when that load succeeds.
                    errMsg = "<span class=pageRedTopic>" + StringName(1301) + ":</span><br CLEAR='All'>";

                    try
                    {
                        oXML.Load(HelpFilename(11));	//load English
                    }
                    catch
                    {
                        CreatePageHeader("help.gif", StringName(1289));
                        w(GetHelpBar());
                        w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1303) + ".</span>");
                        oXML = null;
                        return false;
                    }
                }
            }

            return true;
        }

        string GetHelpBar()
        {
            return GetHelpBar(true);	//default is with search icon
        }

        /// <summary>
        /// Builds the navigation bar as one HTML table: Back, Help Topics, an optional Search link,
        /// and Show All unless in popup mode. The result ends with an opened textPlain span.
        /// </summary>
        string GetHelpBar(bool showSearch)
        {
            string strMessageBoxText = null;
            string strTitle = null;
            string sFile;
            string sReturn;
            bool blnIsPopUp;

            if (strPopUp == "true")
                blnIsPopUp = true;
            else
                blnIsPopUp = false;

            sReturn = "<table border=0 cellpadding=2 cellspacing=2 align=left><tr>";

            // GetString fills the text and the title; the Back cell uses the text for both its
            // tooltip and its label.
            GetString(710, ref strMessageBoxText, ref strTitle);	//Back

            sReturn += "<td width=42 align=right valign=middle><a title=\"" + strMessageBoxText + "\" href='JavaScript: history.go(-1);'><img src='icons/back16.gif' border=0 alt=\"" + strMessageBoxText + "\"></a></td>";
            sReturn += "<td><a class=help title=\"" + strMessageBoxText + "\" href='JavaScript: history.go(-1);'>" + strMessageBoxText + "</a>&nbsp;&nbsp;</td>";

            GetString(1608, ref strMessageBoxText, ref strTitle);	//Help Topics

            // The Help Topics link returns to the tree at Root and carries the URL-encoded popup
            // mode.
            sReturn += "<td width=10 align=right valign=middle><a title=\"" + strTitle + "\" href='Help2.aspx?subtopics=Root&popUp=" + HttpUtility.UrlEncode(strPopUp) + "'><img src='icons/help-book16.gif' border=0 alt=\"" + strTitle + "\"></a></td>";
            sReturn += "<td><a class=help title=\"" + strTitle + "\" href='Help2.aspx?subtopics=Root&popUp=" + HttpUtility.UrlEncode(strPopUp) + "'>" + strMessageBoxText + "</a>&nbsp;&nbsp;</td>";

            if (showSearch)
            {
                sFile = Request.QueryString["hid"] ?? "";
                if (sFile == "")
                {
                    sFile = Request.QueryString["subtopics"] ?? "";
                }
                if (sFile == "")
                {
                    sFile = "Root";
                }
                GetString(479, ref strMessageBoxText, ref strTitle);	//Search

                // searchkey=none opens the search form without running a search.
                sReturn += "<td width=10 align=right valign=middle><a title=\"" + strMessageBoxText + "\" href='JavaScript: window.location = \"Help2.aspx?searchkey=none&file=help&popUp=" + HttpUtility.UrlEncode(strPopUp) + "\";'><img src='icons/help-search16.gif' border=0 alt=\"" + strMessageBoxText + "\"></a></td>";
                sReturn += "<td><a class=help title=\"" + strMessageBoxText + "\" href='JavaScript: window.location = \"Help2.aspx?searchkey=none&file=help&popUp=" + HttpUtility.UrlEncode(strPopUp) + "\";'>" + strMessageBoxText + "</a>&nbsp;&nbsp;</td>";
            }

            // Show All opens in a new window with popUp=true, so the bar in that window leaves out
            // this link.
            if (!blnIsPopUp)
            {
                GetString(1606, ref strMessageBoxText, ref strTitle);	//Show All Help Topics

                sReturn += "<td width=10 align=right valign=middle><a title=\"" + strTitle + "\" target='_blank' href='Help2.aspx?showall=yes&popUp=true'><img src='icons/helpbook-closed.gif' border=0 alt=\"" + strTitle + "\"></a></td>";
                sReturn += "<td><a class=help title=\"" + strTitle + "\" target='_blank' href='Help2.aspx?showall=yes&popUp=true'>" + strMessageBoxText + "</a>&nbsp;&nbsp;</td>";
            }

            sReturn += "</tr></table><br CLEAR='All'><span class=textPlain>";

            return sReturn;
        }

        //returns the path to the help file (checks for xml or htm)
        string HelpFilename(int lang)
        {
            string strFilename = Request.PhysicalApplicationPath + "docs\\help" + lang + ".xml";
            if (System.IO.File.Exists(strFilename))
            {
            }
            else  //old
            {
                // When the .xml file is absent the .htm name is returned without checking that it
                // exists; a load of a missing file then throws into the caller's catch.
                strFilename = strFilename.Replace(".xml", ".htm");
            }

            return strFilename;
        }

        /// <summary>
        /// Loads English into oXML and the current language into a second document. For each
        /// language topic div whose id matches an English topic div, the English keywords and text
        /// are replaced with the translated ones. Topics found only in the language file are
        /// ignored, and English topics without a translation stay in English. Returns an empty
        /// string on success, or the exception message after logging it.
        /// </summary>
        public string LoadCombinedHelp(XmlDocument oXML) //Add the Primary Language Help into the English version
        {
            string strReturn;

            strReturn = "";
            XmlElement el;
            XmlNodeList divNodes;

            XmlDocument oXML2 = new XmlDocument();

            try
            {
                oXML.Load(HelpFilename(11)); 	 //English (Default)
                oXML2.Load(HelpFilename(iLanguageId));  //Primary Language

                divNodes = oXML2.SelectNodes("/html/body/div[@class='topic']");

                foreach (XmlNode oDiv in divNodes)
                {
                    // A topic div without an id attribute makes this line throw; the outer catch
                    // then ends the whole merge and returns the message.
                    el = (XmlElement)oXML.SelectSingleNode("/html/body/div[@class='topic' and @id='" + oDiv.Attributes["id"].Value + "']");  //English
                    if (el != null)
                    {
                        // A keywords div missing from either copy throws here and is swallowed, so
                        // that English part stays unchanged.
                        try  //replace keywords
                        {
                            el.SelectSingleNode("div[@class='keywords']").InnerText = oDiv.SelectSingleNode("div[@class='keywords']").InnerText;
                        }
                        catch { }

                        // A text div missing from either copy throws here and is swallowed, so the
                        // English text is kept.
                        try  //replace Text
                        {
                            el.SelectSingleNode("div[@class='text']").InnerXml = oDiv.SelectSingleNode("div[@class='text']").InnerXml;
                        }
                        catch { }
                    }
                }
                oXML2 = null;
            }
            catch (Exception e)
            {
                strReturn = e.Message;
                Engine.LogError(e);
            }

            return strReturn;
        }

        /// <summary>
        /// Writes the tree page: a ShowHide script that toggles an element's display and its
        /// plus/minus icon, the header, the help bar, then the topic tree. The title is string 1608
        /// for Root and string 1617 for any other starting hid.
        /// </summary>
        void ShowHelpTopics(string strSubTopics)
        {
            string sTitle;

            if (strSubTopics == "Root")
                sTitle = StringName(1608);
            else
                sTitle = StringName(1617);

            w("<script>" +
              "function ShowHide(dwhat,dimg) {" +
              "    if (dwhat.style.display == 'none') {" +
              "       dwhat.style.display = 'inline';" +
              "       dimg.src = 'icons/minus.gif';" +
              "    }" +
              "    else {" +
              "       dwhat.style.display = 'none';" +
              "       dimg.src = 'icons/plus.gif';" +
              "    }" +
              "}" +
              "</script>");


            CreatePageHeader("helpbook-open32.gif", StringName(107) + ": " + sTitle);

            w(GetHelpBar());
            w("<br>");


            w(GetHelpTopics(strSubTopics));


            w("</body></html>");
        }

        /// <summary>
        /// Returns the starting topic's link followed by its visible subtree. The result is an
        /// empty string for an unknown hid, for a topic that fails AccessCondition, or after an
        /// error is passed to PopError.
        /// </summary>
        string GetHelpTopics(string strHelpID)
        {
            string sReturn, strTitle, strHref;
            HelpTopic oHelpTopic;

            try
            {
                sReturn = "";

                if (!htHelp.ContainsKey(strHelpID))	// invalid key
                {
                    return sReturn;
                }

                oHelpTopic = (HelpTopic)htHelp[strHelpID];

                if (!AccessCondition(oHelpTopic.Key, oHelpTopic.AccessCondition, oHelpTopic.FeatureLevel))	//users can not have access to intConditionNumber
                {
                    return sReturn;
                }

                strTitle = oHelpTopic.Title;
                sReturn = "<nobr>";
                // The toplayer wrapper is added only in the Tree and ShowAll views; search results
                // use GetHelpSubTopics directly.
                if (hdType == HelpDisplayType.Tree | hdType == HelpDisplayType.ShowAll)
                {
                    sReturn = sReturn + "<div id='toplayer' style='display:inline'>";
                }

                if (hdType == HelpDisplayType.ShowAll)
                {
                    // In the ShowAll view links are in-page anchors (#hid), which
                    // ShowAllHelpTopics later scans to decide which topics to print; in other
                    // views they reload this page with the hid.
                    strHref = "#" + strHelpID;
                }
                else
                {
                    strHref = "Help2.aspx?popUp=" + HttpUtility.UrlEncode(strPopUp) + "&hid=" + strHelpID;
                }

                sReturn = sReturn + "<br clear='ALL'><img border=0 src=\"icons/help16.gif\"> <a class='onlineTopic' href=\"" + strHref + "\">" + strTitle + "</a>";
                sReturn = sReturn + GetHelpSubTopics(strHelpID, 1, 1);

                if (hdType == HelpDisplayType.Tree | hdType == HelpDisplayType.ShowAll)
                {
                    sReturn = sReturn + "</div>";
                }
                sReturn = sReturn + "</nobr>";
            }
            catch (Exception exc)
            {
                sReturn = "";
                PopError(exc.Message + "  Location : GetHelpTopics");
            }
            return sReturn;
        }

        /// <summary>
        /// Recursively renders the children of strHelpID's topic. strHelpID must be a key of
        /// htHelp; the callers pass Root, a checked hid, or a hid found in the table. intTreeLevel
        /// sets the indentation, and intTreeLayer is added to div ids.
        /// </summary>
        string GetHelpSubTopics(string strHelpID, int intTreeLevel, int intTreeLayer)
        {
            string strTitle;
            string sPath;
            int i, j;
            bool blnKeyFound;
            bool blnDiv = false;
            bool blnIsItem;
            string sReturn = "";
            HelpTopic oHelpTopic;
            HelpTopic oHelpTopic2;
            string strSubKeys;
            string[] arrSubKeys;
            string strChildKeys;
            string[] arrChildKeys;
            string strHListOpen;
            string strSubTopics;
            string strHref;
            int intKey;
            int intKey2;
            OBTAVEL.DataDict.KeyElement oKey;
            OBTAVEL.DataDict.KeyElement oKey2;

            strSubKeys = ((HelpTopic)htHelp[strHelpID]).Children;

            if (strSubKeys == "")
                return sReturn;

            arrSubKeys = strSubKeys.Split(',');

            // A child is skipped when its key does not resolve, when its hid has no entry, or when
            // it fails AccessCondition; a skipped child's subtree is skipped too.
            for (j = 0; j < arrSubKeys.Length; j++)
            {
                intKey = Convert.ToInt32(arrSubKeys[j]);
                oKey = this.DataDict.GetKey(intKey);
                if (oKey != null)
                {
                    strSubTopics = this.DataDict.GetString1(intKey, 8).Name;	//get Help HID
                    if (htHelp.ContainsKey(strSubTopics))
                    {

                        oHelpTopic = (HelpTopic)htHelp[strSubTopics];

                        if (!AccessCondition(oHelpTopic.Key, this.DataDict.GetKey(intKey).iCondition, oHelpTopic.FeatureLevel))
                            continue;

                        strTitle = oHelpTopic.Title;
                        blnIsItem = true;

                        // In the search view, matching is a case-insensitive substring test. For
                        // example, searching "Print" matches keywords "printing, setup".
                        if (hdType == HelpDisplayType.Search)
                        {
                            if (strSearchType == "KeyWords")
                            {
                                if (oHelpTopic.Keywords.ToLower().IndexOf(strSearchText.ToLower()) == -1)
                                    blnIsItem = false;
                            }
                            else  // Entire Document
                            {
                                if (oHelpTopic.Text.ToLower().IndexOf(strSearchText.ToLower()) == -1)
                                    blnIsItem = false;
                            }
                        }

                        // A non-matching topic prints nothing, but the recursive call below is
                        // outside this block, so matches deeper down still appear.
                        if (blnIsItem)
                        {
                            sReturn = sReturn + "<br clear='ALL'>";
                            if (hdType == HelpDisplayType.Tree | hdType == HelpDisplayType.ShowAll)
                            {
                                // One bar icon is drawn per level beyond the first; at
                                // intTreeLevel 3 two bars come before the sub.gif connector.
                                for (i = 2; i <= intTreeLevel; i++)
                                    sReturn = sReturn + "<img border=0 src='icons/bar.gif'>";
                                blnKeyFound = false;
                                // The layer counter grows with each printed item and is passed
                                // down, so nested div ids get larger numbers.
                                intTreeLayer = intTreeLayer + 1;

                                strChildKeys = oHelpTopic.Children;

                                // blnDiv becomes true as soon as one child resolves, has an entry
                                // and passes AccessCondition. The check uses this topic's key with
                                // the child's condition and feature level, and only then is a
                                // collapsible div opened around the subtree.
                                if (strChildKeys != "")
                                {
                                    blnDiv = false;
                                    arrChildKeys = strChildKeys.Split(',');

                                    for (i = 0; i < arrChildKeys.Length; i++)
                                    {
                                        intKey2 = Convert.ToInt32(arrChildKeys[i]);
                                        oKey2 = this.DataDict.GetKey(intKey2);
                                        if (oKey2 != null)
                                        {
                                            sPath = this.DataDict.GetString1(intKey2, 8).Name;	//get Help HID
                                            if (htHelp.ContainsKey(sPath))
                                            {
                                                oHelpTopic2 = (HelpTopic)htHelp[sPath];
                                                if (AccessCondition(oHelpTopic.Key, oHelpTopic2.AccessCondition, oHelpTopic2.FeatureLevel))
                                                {
                                                    blnDiv = true;
                                                    break; // found a linked item
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                    blnDiv = false;

                                if (!blnKeyFound)
                                    sReturn = sReturn + "<img border=0 src='icons/sub.gif'>";
                            }
                            if (hdType == HelpDisplayType.ShowAll)
                            {
                                strHref = "#" + strSubTopics;
                            }
                            else
                            {
                                strHref = "Help2.aspx?popUp=" + HttpUtility.UrlEncode(strPopUp) + "&hid=" + strSubTopics;
                            }

                            // The frame target 'list' is added only in the tree view, outside
                            // popup mode, and when the session's frames value is not "no".
                            if (Convert.ToString(Session["frames"]) != "no" & strPopUp == "false" & hdType == HelpDisplayType.Tree)
                                sReturn = sReturn + "<img border=0 src=\"icons/help16.gif\">&nbsp;<a target='list' class='onlineTopic' href=\"" + strHref + "\">" + Server.HtmlEncode(strTitle) + "</a>";
                            else
                                sReturn = sReturn + "<img border=0 src=\"icons/help16.gif\">&nbsp;<a class='onlineTopic' href=\"" + strHref + "\">" + Server.HtmlEncode(strTitle) + "</a>";

                            if (blnDiv)
                            {
                                strHListOpen = "inline";

                                // The div id joins "Key", the hid and the layer; for hid T5 at
                                // layer 3 it is KeyT53. It starts open ("inline").
                                sReturn = sReturn + "<div id='Key" + strSubTopics + intTreeLayer + "' style='display:" + strHListOpen + "'>";
                            }
                        }
                        // The recursion happens even when this topic was not printed, so search
                        // results from all depths come out as a flat list.
                        sReturn = sReturn + GetHelpSubTopics(strSubTopics, intTreeLevel + 1, intTreeLayer);

                        // The div is closed only after the subtree, so the subtree sits inside it.
                        if (blnDiv)
                            sReturn = sReturn + "</div>";
                    }
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Renders one topic. In the ShowAll view it writes an anchored caption, the text with
        /// links turned into in-page anchors, and no closing tags. Otherwise it writes the header,
        /// the help bar, an optional link to the feature, the text and a related-topics table.
        /// Unknown and denied hids get the same message page built from string 1289.
        /// </summary>
        void ShowHelpTopic(string strHID)
        {
            HelpTopic oHelpTopic;

            oHelpTopic = new HelpTopic();

            string strMessageBoxText = null;
            string strTitle = null;
            string sReturn;

            if (htHelp.ContainsKey(strHID))//valid key
            {
                oHelpTopic = (HelpTopic)htHelp[strHID];
                // This branch runs when access is granted; the other branch shows the message
                // page.
                if (AccessCondition(oHelpTopic.Key, oHelpTopic.AccessCondition, oHelpTopic.FeatureLevel))	//not authorize
                {

                    if (hdType == HelpDisplayType.ShowAll)
                    {
                        //show a nice caption

                        w("<table border=0 cellpadding=0 cellspacing=0 width=100%><tr>");
                        w("<td rowspan=2 width=4% valign=top>");

                        string strImgURL = "<img border=0 src='icons/helpbook-open32.gif' align='left'>";

                        strImgURL = "<A href=\"#\">" + strImgURL + "</A>";

                        w(strImgURL);

                        w("<td align=left valign=center><span class='pageHeader'>");

                        // The named anchor lets the "#hid" links from the ShowAll tree jump to
                        // this caption.
                        w("<A name='" + strHID + "'></A>");

                        w(oHelpTopic.Title);

                        w("</span></td></tr>");
                        w("<tr><td colspan=2 valign=top><img width=60% height=1 src='img/dot_red.gif' border=0 valign=top></td></tr></table>");
                    }
                    else
                    {
                        CreatePageHeader("helpbook-open32.gif", oHelpTopic.Title);

                        w(GetHelpBar());
                        w("<br>");
                        // The feature link is written only when the topic has a Show target.
                        if (oHelpTopic.Show != "")
                        {
                            w("<a class='help'");
                            // In popup mode with frames "no", the link sets the opener window's
                            // location through onClick and has no href. In popup mode with frames
                            // it targets the 'list' frame. Outside popup mode it targets 'list'
                            // when frames are on, and otherwise it is a plain link.
                            if (strPopUp == "true")
                            {
                                if (Convert.ToString(Session["frames"]) == "no")
                                {
                                    w(" onClick='window.opener.location.href=\"" + oHelpTopic.Show + "\"'");
                                }
                                else
                                {
                                    w(" href='" + oHelpTopic.Show + "' target='list'");
                                }
                            }
                            else
                                if (Convert.ToString(Session["frames"]) != "no")
                                    w(" href='" + oHelpTopic.Show + "' target='list'");
                                else
                                    w(" href='" + oHelpTopic.Show + "'");

                            w("><img src='icons/showit.gif' border=0 alt=\"" + StringName(1291) + "\">&nbsp;" + StringName(1291) + "</a><br CLEAR='All'><br CLEAR='All'>");
                        }
                    }

                    sReturn = oHelpTopic.Text;
                    if (hdType == HelpDisplayType.ShowAll)
                    {
                        // In the ShowAll view, links to this page inside the text become in-page
                        // anchors, and a paragraph tag is added in front unless the text already
                        // starts with one.
                        ChangeURLRefToLocalRef(ref sReturn);
                        if (!sReturn.StartsWith("<P>") & !sReturn.StartsWith("<p>"))
                        {
                            sReturn = "<P>" + sReturn;
                        }
                    }

                    w(sReturn);

                    if (hdType != HelpDisplayType.ShowAll)
                    {
                        w("<P><STRONG>" + StringName(1292) + ":</STRONG><BR>");
                        w("<TABLE>");

                        // Parent is passed as its number in text, for example "0", and
                        // ShowRelatedTopics parses it back. Siblings are passed with the current
                        // hid so the topic does not list itself.
                        ShowRelatedTopics(oHelpTopic.Parent.ToString(), "Parent");
                        ShowRelatedTopics(oHelpTopic.Children, "Children");
                        ShowRelatedTopics(oHelpTopic.Siblings, "Siblings", strHID);

                        w("</TABLE>");
                    }
                }
                else
                {
                    GetString(1289, ref strMessageBoxText, ref strTitle);	//Help

                    CreatePageHeader("help.gif", strMessageBoxText);

                    w(GetHelpBar());

                    w("<br><span class=pageRedTopic>" + strTitle + ".</span>");
                }
            }
            else
            {
                GetString(1289, ref strMessageBoxText, ref strTitle);	//Help

                CreatePageHeader("help.gif", strMessageBoxText);

                w(GetHelpBar());

                w("<br><span class=pageRedTopic>" + strTitle + ".</span>");
            }

            // In the ShowAll view ShowAllHelpTopics writes the closing tags once after all topics.
            if (hdType != HelpDisplayType.ShowAll)
                w("</body></html>");
        }

        void ShowRelatedTopics(string strKeys, string RelatedType)
        {
            ShowRelatedTopics(strKeys, RelatedType, "");
        }

        /// <summary>
        /// Writes one table row per related key that resolves, has a hid other than strHID, is in
        /// the table and passes AccessCondition. The icon depends on RelatedType, and the key's
        /// DataDict description serves as both the tooltip and the subtitle.
        /// </summary>
        void ShowRelatedTopics(string strKeys, string RelatedType, string strHID)
        {
            string[] arrSubKeys;
            string strItem;
            string strImg = null;
            string strHref;
            int i, intItem;
            HelpTopic oHelpTopic = default(HelpTopic);
            OBTAVEL.DataDict.KeyElement oKey;

            // The two-argument overload passes an empty strHID, so only a key whose hid is empty
            // would be excluded.
            if (strKeys == null || strKeys == "")
                return;

            arrSubKeys = strKeys.Split(',');

            for (i = 0; i < arrSubKeys.Length; i++)
            {
                // Every entry must be numeric; Convert.ToInt32 throws on anything else.
                intItem = Convert.ToInt32(arrSubKeys[i]);
                oKey = this.DataDict.GetKey(intItem);
                if (oKey != null)
                {
                    strItem = this.DataDict.GetString1(intItem, 8).Name;	//get Help HID
                    if (strItem != strHID && htHelp.ContainsKey(strItem))
                    {
                        oHelpTopic = (HelpTopic)htHelp[strItem];
                        if (AccessCondition(oHelpTopic.Key, oHelpTopic.AccessCondition, oHelpTopic.FeatureLevel))
                        {
                            if (hdType == HelpDisplayType.ShowAll)
                            {
                                strHref = "#" + strItem;
                            }
                            else
                            {
                                strHref = "Help2.aspx?popUp=" + HttpUtility.UrlEncode(strPopUp) + "&hid=" + strItem;
                            }

                            w("<TR><TD VALIGN=\"TOP\">");

                            switch (RelatedType)
                            {
                                case "Parent":
                                    strImg = "related_up.gif";
                                    break;
                                case "Children":
                                    strImg = "related_down.gif";
                                    break;
                                case "Siblings":
                                    strImg = "related.gif";
                                    break;
                            }
                            w("<img src='icons/" + strImg + "' border='0' align='left'>");
                            w("</TD><TD><SPAN CLASS='textPlain'><A href='" + strHref + "' title=\"" + this.DataDict.GetString(intItem, iLanguageId).Desc + "\">");
                            w(oHelpTopic.Title);
                            w("</A></SPAN>");
                            w("<BR><SPAN CLASS='relatedDesc'>" + this.DataDict.GetString(intItem, iLanguageId).Desc + "</SPAN>");
                            w("</TR>");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the search page. The help bar has no search icon, and the GET form has searchkey,
        /// a hidden popUp and a radio choice between keywords (checked by default) and full text.
        /// When the search text is not "none", it lists matching topics from Root and ends with a
        /// script that focuses the search box.
        /// </summary>
        public void ShowSearchForm()	//Search Entire Web Site
        {
            string strMessageBoxText;
            string strTitle;
            string sSizeH1;

            strTitle = StringName(107) + ": " + StringName(479);

            CreatePageHeader("help-search.gif", strTitle);

            w(GetHelpBar(false));

            w("<br><br><form name=frmSearch action='Help2.aspx' method=get>");
            w("<table width='100%' border=0 align=center>");

            w("<tr><td class=help>" + StringName(1285) + ":</td></tr>");
            if (blnIsMSIE)
                sSizeH1 = "30";
            else
                sSizeH1 = "20";

            // The "none" sentinel is shown as an empty box, so the user never sees it.
            if (strSearchText == "none")
                strMessageBoxText = "";
            else
                strMessageBoxText = strSearchText;

            w("<tr><td><input type=text name=searchkey value='" + HttpUtility.HtmlEncode(strMessageBoxText) + "' maxlength=50 size=" + sSizeH1 + ">&nbsp;");
            w("<input type=hidden name=popUp value='" + HttpUtility.HtmlEncode(strPopUp) + "'>");
            w("<input type=submit name=btnSearch value='" + StringName(479) + "'></td></tr>");

            w("<tr><td valign=top><label for=r1><input id=r1 type=radio name=rSearchTag value=KeyWords checked> <span class=help>" + StringName(1286) + "</span></label> &nbsp;&nbsp;");
            w("<label for=r2><input id=r2 type=radio name=rSearchTag value='.'> <span class=help>" + StringName(1287) + "</span></label></td></tr>");
            w("</table></form><span class=textPlain><br CLEAR='All'>");

            if (strSearchText != "none")
            {
                // strSearchType must be set before GetHelpSubTopics runs, because the match test
                // reads it. Request looks up rSearchTag in the query string as well as the form,
                // and an absent value gives full-text search.
                strSearchType = Request["rSearchTag"] ?? "";
                w(StringName(1288) + " <b>" + HttpUtility.HtmlEncode(strSearchText) + "</b>:<br><br>");
                // hdType is Search here, so GetHelpSubTopics filters and does not indent. For
                // example, ?searchkey=tax&rSearchTag=KeyWords lists every accessible topic whose
                // keywords contain "tax".
                w(GetHelpSubTopics("Root", 1, 1));
                w("<hr size=1>");
            }

            w("<script language=javascript>document.frmSearch.searchkey.focus(); document.frmSearch.searchkey.select()</script>" + Environment.NewLine);
        }

        /// <summary>
        /// Builds the anchor-linked tree for Root, then scans that HTML for each href="# marker and
        /// renders the topic with that hid, so topics print in tree order below the tree.
        /// </summary>
        private void ShowAllHelpTopics()
        {
            try
            {
                string sURL;
                string sMarker;
                string sTopics;
                int intMarkerLen, intLastPos, intPos, intEndPos;

                w("<HTML>");
                PrintTextHead();
                w("<Body class='bgcolorYellow' >");

                CreatePageHeader("helpbook-open32.gif", StringName(107) + ": " + StringName(1606));	//Help: Show All Help Topics

                sTopics = GetHelpTopics("Root");

                w("<P>" + sTopics + "</P>");

                // Positions here are 1-based, with 0 meaning not found, because every IndexOf
                // result gets +1 and every lookup subtracts 1 again.
                intLastPos = 1;

                sMarker = "href=\"#";
                intMarkerLen = sMarker.Length;

                // Both strings are upper-cased, so the marker matches case-insensitively.
                intPos = sTopics.ToUpper().IndexOf(sMarker.ToUpper(), intLastPos - 1) + 1;

                while (intPos > 0)
                {
                    intLastPos = intPos + intMarkerLen;

                    intEndPos = sTopics.ToUpper().IndexOf("\"".ToUpper(), intLastPos - 1) + 1;

                    // Example: in <a href="#A">, the marker is found at index 3, so intPos is 4
                    // and intLastPos is 11. The closing quote is at index 11, so intEndPos is 12,
                    // and Substring(10, 1) yields "A".
                    sURL = sTopics.Substring(intLastPos - 1, intEndPos - intLastPos);

                    w("<P>");
                    ShowHelpTopic(sURL);
                    w("</P>");

                    // The next scan starts right after the marker just handled, so each anchor is
                    // read once.
                    intPos = sTopics.ToUpper().IndexOf(sMarker.ToUpper(), intLastPos - 1) + 1;
                }

                w("</Body></HTML>");
            }
            catch (Exception exc)
            {
                PopError(exc.Message + "  Location : HTMLHelp");
            }
        }

        /// <summary>
        /// Rewrites each link to this page inside a topic's HTML into an in-page anchor: the text
        /// from "Help2.aspx" through the end of the hid value becomes "#" plus the hid. Matching is
        /// case-insensitive, and the value ends at the next double quote, or at the next single
        /// quote when no double quote follows.
        /// </summary>
        void ChangeURLRefToLocalRef(ref string strHelpTopicHTML)	//Convert all the links in help topics into local links (ref by key on same web page)
        {
            int intLastPos, intPos, intStartPos, intEndPos;
            string s;

            intLastPos = 0;
            intPos = strHelpTopicHTML.ToUpper().IndexOf("Help2.aspx".ToUpper(), intLastPos) + 1;
            while (intPos > 0)
            {
                intStartPos = strHelpTopicHTML.ToUpper().IndexOf("hid=".ToUpper(), intPos - 1) + 1;
                // Skips the four characters of "hid=". If "hid=" is absent, intStartPos becomes 4
                // and the check below does not cut, nor when "hid=" lies past this link's quote.
                intStartPos = intStartPos + 4;
                intEndPos = strHelpTopicHTML.ToUpper().IndexOf("\"".ToUpper(), intStartPos - 1) + 1;
                if (intEndPos <= 0)
                    intEndPos = strHelpTopicHTML.ToUpper().IndexOf("'".ToUpper(), intStartPos - 1) + 1;
                // The rewrite happens only when "hid=" was found, a closing quote follows it, and
                // no quote lies between "Help2.aspx" and "hid=", which keeps the hid in the same
                // attribute. Example: <a href="Help2.aspx?hid=T5"> gives intPos 10, intStartPos
                // 25, intEndPos 27 and s "T5", so the link becomes <a href="#T5">.
                if (intStartPos > 4 && intEndPos > intStartPos && strHelpTopicHTML.IndexOfAny(new char[] { '"', '\'' }, intPos - 1, intStartPos - intPos) < 0)
                {
                    s = strHelpTopicHTML.Substring(intStartPos - 1, intEndPos - intStartPos);
                    strHelpTopicHTML = strHelpTopicHTML.Substring(0, intPos - 1) + "#" + s + strHelpTopicHTML.Substring(intEndPos - 1);
                    // The search resumes right after the inserted "#" and hid in the now shorter
                    // string, so it cannot miss a later link.
                    intPos = strHelpTopicHTML.ToUpper().IndexOf("Help2.aspx".ToUpper(), intPos + s.Length) + 1;
                }
                else
                {
                    // With no rewrite, the search resumes one character past this match.
                    intPos = strHelpTopicHTML.ToUpper().IndexOf("Help2.aspx".ToUpper(), intPos) + 1;
                }
            }
        }

        /// <summary>
        /// Decides whether a topic is shown. In the ShowAll view, six listed keys also need the
        /// file at their mapped Show path to exist; any exception means no. After that the key's
        /// DataDict condition decides: 0 allows, and any other value goes to CheckCondition1. In
        /// other views the user's feature setting filters by level before CheckAccessCondition
        /// decides.
        /// </summary>
        bool AccessCondition(int iKey, int intCondition, string strFeatureLevel)
        {
            if (hdType==HelpDisplayType.ShowAll)
            {
                try
                {
                    switch (iKey)
	                {
		                case 353:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;

                        case 2249:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;
                        case 2706:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;
                        case 2954:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;
                        case 4813:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;

                        case 4816:
                            if (!System.IO.File.Exists(Server.MapPath(this.DataDict.GetString1(iKey, 1).Name)))
                                return false;
                            break;

                        default:

		                break;
	                }
                }
                catch
                {
                    return false;
                }

                int intKeyCondition = this.DataDict.GetKey(iKey).iCondition;
                if (intKeyCondition == 0)
                    return true;

                return CheckCondition1(intKeyCondition);
            }

            // Level filter: with sFeatures "easy", only "easy" topics pass. With "pro", everything
            // except "advanced" passes. Any other setting passes all levels, so for example a
            // "pro" topic passes for a "pro" user and then goes to CheckAccessCondition.
            if (sFeatures == "easy")
            {
                if (strFeatureLevel != "easy")
                    return false;
            }
            else
            {
                if (sFeatures == "pro")
                {
                    if (strFeatureLevel == "advanced")
                        return false;
                }
            }

            return CheckAccessCondition(iKey);
        }
    }
}
