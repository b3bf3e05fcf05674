/*
 * Renders the online help from per-language XML help files in the docs folder, choosing what to
 * show from the query string: a whole-book page, a search form with results, a subtopic tree, the
 * topic index, or one topic or demo. Page_Load reads the parameters, sets the popup flag and
 * browser flag, and calls SetTopicFilters before any branch renders. Those steps fill the fields
 * that every later method reads. Help XML is obtained through LoadXMLGetErrors, which caches each
 * parsed document in Application state. Output is built by assembling XSLT stylesheets as strings,
 * with the topic key, search text and access filter spliced into their XPath, and transforming the
 * cached document with XslTransform.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.Xsl;
using System.IO;

using OBTAVEL.Common;
using OBTAVEL.Web;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for Help.
	/// </summary>
    public class Help : PageBase4
    {

        #region " Module Level Variables"
        /// <summary>
        /// "true" or "false" as text, appended as popUp= to every link the page builds so that
        /// navigation stays in popup mode; Page_Load turns any other value into "false".
        /// </summary>
        private string strPopUp;
        /// <summary>
        /// Base name of the help file; LoadXMLGetErrors appends the language id and ".xml" to it.
        /// Page_Load sets it to "help" when the file parameter is absent or empty.
        /// </summary>
        string sHelpFile;
        /// <summary>
        /// Boolean twin of strPopUp. GetHelpBar uses it to add a close link and to drop the
        /// subtopic navigation and the show-all link.
        /// </summary>
        bool blnPopUp;
        /// <summary>
        /// Set once per request before SetTopicFilters, which reads it to decide whether admin-only
        /// topics stay visible.
        /// </summary>
        bool uIsAdmin;
        /// <summary>
        /// Running counter that GetSubtopicsTree raises once for every topic it emits; it is
        /// appended to element ids so that a topic appearing in several branches still gets
        /// distinct ids. GetHelpSubtopics resets it to 1 before each tree.
        /// </summary>
        int intTreeLayer;
        string strAccessFilter;
        string strAccessFilterRelated;
        /// <summary>
        /// Chooses between the collapsible tree (plus icons and hidden divs) and a fully expanded
        /// static tree, and sets the width of the search box.
        /// </summary>
        bool blnIsMSIE;

        #endregion " Module Level Variables"

        //===========================================================

        #region " Web Form Designer Generated Code"

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// The base class initialises first; InitializeComponent has an empty body.
        /// </summary>
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }

        #endregion " Web Form Designer Generated Code"

        //===========================================================

        #region " Page_Load"

        protected void Page_Load(object sender, System.EventArgs e)
        {
            
            // strtemp and strshowall are reused below for unrelated values: the window title, the
            // search box value, a caption, the input size and rendered topic HTML. Each value is
            // only valid until the next assignment.
            string strtemp = null;
            string sTopicId,sRid,sCaption = null;
            string strSubtopicID;
            string strSearchKey;
            string strshowall;
            string errMsg;
            string sTitle = null;
            string sIcon = null;
            XmlDocument oHelp = null;

            iLanguageId.ToString();
            errMsg = "";
            // get a parameter
            sTopicId = CleanKey(Request.QueryString["hid"]);

            // get a parameter
            sRid = CleanKey(Request.QueryString["did"]);

            // This value is not passed through CleanKey; LoadXMLGetErrors keeps the resulting file
            // name inside the docs folder through IsInDocsFolder.
            sHelpFile = (Request.QueryString["file"]??"");
            if (sHelpFile=="") sHelpFile="help";

            // "none" acts as a marker meaning "show an empty search form"; the search links built
            // by GetHelpBar send searchkey=none.
            strSearchKey = System.Convert.ToString(Request.QueryString["searchkey"]??"").Trim();
            strSubtopicID = CleanKey(Request.QueryString["subtopics"]);
            strshowall = (Request.QueryString["showall"]??"");
            strPopUp = Request.QueryString["popUp"];
            // Only the exact text "true" turns popup mode on; null, empty or any other value
            // leaves both popup fields set to false.
            if ((strPopUp ?? "") == "")
            {
                strPopUp = "false";
            }

            if (strPopUp == "true")
            {
                blnPopUp = true;
            }
            else
            {
                blnPopUp = false;
                strPopUp = "false";
            }
            // now check to see if this user is an Administrator
            uIsAdmin = UserIsAdmin();

            // The browser flag has to be set before any branch runs, because the search form and
            // the subtopic tree both read it.
            blnIsMSIE = Engine.IsMSIE();

            // Filters must be settled before any branch below renders a list, tree or topic,
            // because every stylesheet and tree lookup embeds them.
            if (sRegion == "15")
            {
                // the password tool wants to see everything.
                strAccessFilter = "";
                strAccessFilterRelated = "";
            }
            else
            {
                SetTopicFilters();
            }

            // The show-all branch hands the whole response to HTMLHelp and stops here.
            if (strshowall != "")
            {
                HTMLHelp();
                return;
            }

            // see if a search  is being done
            if (strSearchKey != "")
            {
                // Quotes are replaced because the key is later placed inside a single-quoted XPath
                // literal in the search stylesheet and inside a value='...' attribute of the
                // search box.
                strSearchKey = strSearchKey.Replace("\"", " ");	// double quote
                strSearchKey = strSearchKey.Replace("'", " ");	// single quote

                // GetString returns two texts for one id through its ref arguments. Here only the
                // first is kept; the second lands in strtemp, which is overwritten on the next
                // line.
                GetString(479, ref sCaption, ref strtemp);
                GetString(107, ref strshowall, ref strtemp);

                strtemp = sCaption + ": " + strshowall;

                w("<HTML><HEAD>" + "<link rel='stylesheet' type='text/css' href='css/textstyle.css'>" + "<title>" + strtemp + "</title></HEAD>");

                w("<body class='bgcolorYellow' " + "onLoad=\"document.frmSearch.searchkey.focus(); document.frmSearch.searchkey.select()\">");

                // The form submits back to this page with GET, so its fields (searchkey, popUp,
                // rSearchTag) arrive as the query string read above.
                w("<form name=frmSearch action='Help.aspx?file=help' method=get>");
                // The head and the opening of the form are flushed early. This matters to
                // ShowSearchResults, whose Response.Clear can only discard output written after
                // the last flush.
                Response.Flush();

                // header start
                CreatePageHeader("help-search.gif", strtemp);
                // bar start
                w(GetHelpBar(true, false) + "<br><br>");
                w("<table width='100%' border=0 align=center>");

                w("<tr><td class='help'>" + StringName(1285) + ":</td></tr>");


                // strshowall is reused as the size attribute of the text box: 20 characters for
                // other browsers and 30 for the one reported by IsMSIE.
                if (blnIsMSIE == false)
                {
                    strshowall = "20";
                }
                else
                {
                    strshowall = "30";
                }

                // For the "none" marker the box is rendered empty instead of showing the word
                // itself.
                if (strSearchKey == "none")
                {
                    strtemp = "";
                }
                else
                {
                    strtemp = strSearchKey;
                }

                w("<tr><td><input type=text name=searchkey value='" + strtemp + "' maxlength=50 size=" + strshowall + ">&nbsp;");
                // The hidden field carries popup mode through the form submission, so the results
                // page keeps the close link.
                w("<input type=hidden name=popUp value='" + strPopUp + "'>");
                w("<input type=submit name=btnSearch value='" + sCaption + "'></td></tr>");

                // rSearchTag is passed to ShowSearchResults as the first argument of XPath
                // contains(). "KeyWords" tests only the topic's KeyWords element, while "." tests
                // the topic's whole string value.
                w("<tr><td valign=top><label for=r1><input id=r1 type=radio name=rSearchTag value=KeyWords checked> <span class='help'>" + StringName(1286) + "</span></label> &nbsp;&nbsp;");

                w("<label for=r2><input id=r2 type=radio name=rSearchTag value='" + "." + "'> <span class='help'>" + StringName(1287) + "</span></label></td></tr>" + "</table></form>" + "<span class=textPlain>" + "<br CLEAR='All'>");

                Response.Flush();

                // No search runs for the "none" marker. The key is lower-cased first; XPath
                // contains() compares case-sensitively, so a hit depends on the help text
                // containing the key in lower case.
                if (strSearchKey != "none")
                {
                    w(StringName(1288) + " <b>" + Server.HtmlEncode(strSearchKey) + "</b>:<br><br>");
                    ShowSearchResults(strSearchKey.ToLower(), "help", Request["rSearchTag"]);
                    w("<hr size=1>");
                }
                w("</body></html>");
                return;
            }

            // If no arguments, return full list of HELP Topics
            if (sRid == "")
            {
                // This branch is only reached with an empty search key, so strSearchKey receives
                // the unused second text from GetString.
                GetString(107, ref sTitle, ref strSearchKey);
                sIcon = "helpbook-open32.gif";
            }
            else
            {
                // must be a Demo
                sTitle = "Demo";
                // A non-empty did parameter selects a demo: the title and icon change, and sRid
                // later becomes the topic key.
                sIcon = "help-demo.gif";
            }

            w("<HTML><HEAD>" + "<link rel='stylesheet' type='text/css' href='css/textstyle.css'>" + "<title>" + sTitle + "</title></HEAD>");
            w("<body class='bgcolorYellow' >");
            Response.Flush();

            // Both operands are bool, so the non-short-circuit | gives the same result as ||.
            // hid=Root is copied into strSubtopicID so it is treated like subtopics=Root. sRid is
            // reused for the header suffix: text 1618 for Root and 1617 otherwise, the same ids
            // GetHelpBar uses for its Root and subtopic links.
            if ((strSubtopicID != "") | (sTopicId == "Root"))
            {
                if (sTopicId == "Root")
                {
                    strSubtopicID = sTopicId;
                }

                if (strSubtopicID == "Root")
                {
                    sRid = StringName(1618);
                }
                else
                {
                    sRid = StringName(1617);
                }

                // menu javascript code 
                w("<script>" + "function ShowHide(dwhat,dimg) {" + "    if (dwhat.style.display == 'none') {" + "       dwhat.style.display = 'inline';" + "       dimg.src = 'icons/minus.gif';" + "    }" + "    else {" + "       dwhat.style.display = 'none';" + "       dimg.src = 'icons/plus.gif';" + "    }" + "}" + "</script>");

                // The ShowHide script written just above toggles a div between hidden and inline
                // and swaps its plus/minus icon; GetSubtopicsTree emits the calls with matching
                // Key... and Img... ids.
                CreatePageHeader("helpbook-open32.gif", StringName(107) + ": " + sRid);
                w(GetHelpBar());
                w("<br>");

                w(GetHelpSubtopics(strSubtopicID));
                w("</body></html>");
                return;
            }

            // In this case, there is no ID set (ie. list of Help Topics)
            if ((sTopicId == "") & (sRid == ""))
            {
                // Index view: passing false hides the index link in the bar, which lets GetHelpBar
                // show the show-all link instead (unless in popup mode).
                CreatePageHeader("helpbook-open32.gif", StringName(107) + ": " + StringName(1296));
                w(GetHelpBar(false));
                w("<br>");
                w("<p>" + GetHelpList(false, strPopUp, sHelpFile) + "<p>");
            }
            else
            {
                // Topic or demo view. On failure LoadXMLGetErrors has already written its own
                // error header and message, so this method only returns.
                oHelp = new System.Xml.XmlDocument();

                // get the Help topic
                if (!LoadXMLGetErrors(ref oHelp, sHelpFile, sRid, ref errMsg))
                {
                    oHelp = null;
                    return;
                }

                // For a demo the did value becomes the topic key and no help bar is passed in. For
                // a normal topic the bar HTML goes in as HelpText, and the stylesheet places it
                // under the topic header.
                if (sRid != "")
                {
                    sTopicId = sRid;
                    strtemp = "";
                }
                else
                {
                    strtemp = GetHelpBar();
                }

                // Now render the HTML
                strtemp = GetHelpTopic(oHelp, sTopicId, sIcon: sIcon, HelpText: strtemp, errMsg: errMsg);

                // output the result
                if (strtemp == "")
                {
                    // An empty result means the stylesheet's for-each matched no topic with that
                    // hid, so a not-found message is written instead, using topic texts when no
                    // did was given and demo texts otherwise.
                    if (sRid == "")
                    {
                        // The first text becomes the header and the second the red message line.
                        GetString(1289, ref errMsg, ref strshowall);
                        CreatePageHeader("help.gif", errMsg);

                        w(GetHelpBar(true));
                        w("<br><span class=pageRedTopic>" + strshowall + ".</span>");
                    }
                    else
                    {
                        // specific demo message requested
                        GetString(1290, ref errMsg, ref strshowall);
                        CreatePageHeader("help-demo.gif", errMsg);

                        w("<br><span class=pageRedTopic>" + strshowall + ".</span>");
                    }
                }
                else
                {
                    // here is the topic
                    w(strtemp);
                }

                oHelp = null;
            }

            w("</body></html>");

            // turn off PopUp flag so that releted topics are not displayed as PopUps
            strPopUp = "false";
            blnPopUp = false;
        }

        /// <summary>
        /// Removes every ' " &lt; &gt; &amp; and ] character; null becomes "". For example a'b]c
        /// becomes abc. The keys are spliced into single-quoted XPath literals and into HTML
        /// attributes, and without these characters a key cannot end the literal, the predicate or
        /// the attribute.
        /// </summary>
        private static string CleanKey(string key)
        {
            return System.Text.RegularExpressions.Regex.Replace(key ?? "", "['\"<>&\\]]", "");
        }

        /// <summary>
        /// Builds the collapsible subtree for one topic: it writes the topic itself as the top
        /// link, then appends GetSubtopicsTree starting at level 1. Returns "" when the file cannot
        /// be loaded or no topic has that hid. On an exception it reports through PopError and also
        /// returns "". The top topic is looked up without the access filter; only its descendants
        /// are filtered.
        /// </summary>
        private string GetHelpSubtopics(string strHelpID)
        {
            string strHTMLHelp = null;

            try
            {
                XmlDocument oXML = null;
                XmlNode oSingleNode = null;
                string strErrMsg = null;
                string strHTML;
                string strDescr;
                strHTMLHelp = "";

                oXML = new System.Xml.XmlDocument();

                // get the Help topic
                if (!LoadXMLGetErrors(ref oXML, sHelpFile, "", ref strErrMsg))
                {
                    oXML = null;
                    return strHTMLHelp;
                }

                // now read the Subtopics
                oSingleNode = oXML.SelectSingleNode("/psv-help/topic[@hid='" + strHelpID + "']");
                if (oSingleNode == null)
                {
                    return strHTMLHelp;
                }

                // A matching topic without a Description element makes this line throw, which ends
                // in the catch below.
                strDescr = oSingleNode.SelectSingleNode("Description").InnerText;

                // now save the top level item
                strHTML = "<nobr><div id='toplayer' style='display:inline'><br clear='ALL'>" + "<img border=0 src=\"icons/help16.gif\"> <a class='onlineTopic' href='Help.aspx?" + "file=" + Server.HtmlEncode(HttpUtility.UrlEncode(sHelpFile)) + "&popUp=" + strPopUp + "&hid=" + strHelpID + "'>" + strDescr + "</a>";

                // set the tree layer for this topic
                intTreeLayer = 1;

                // intTreeLayer was reset just above; GetSubtopicsTree increments it once for every
                // topic it emits, so the ids in this tree are numbered from 2 upward.
                strHTML = strHTML + GetSubtopicsTree(oXML, strHelpID, intTreeLayer);
                strHTML = strHTML + "</div></nobr>";
                strHTMLHelp = strHTML;

                oXML = null;
                oSingleNode= null;
            }
            catch (Exception ex)
            {
                strHTMLHelp = "";
                PopError(ex.Message + "  Location : GetHelpSubtopics");
            }
            return strHTMLHelp;
        }

        /// <summary>
        /// Depth-first recursion over a topic's Related elements with d='s'; intTreeLevel is the
        /// depth, 1 for the top topic's children. Each child that exists and passes
        /// strAccessFilterRelated produces one line of connector bars, a plus or plain connector
        /// icon and a link. If that child has visible children of its own, the recursive call's
        /// output is wrapped in a div. Recursion stops only where a topic has no such children, so
        /// these links must not form a cycle.
        /// </summary>
        private string GetSubtopicsTree(XmlDocument oDOM, string strHelpID, int intTreeLevel)
        {
            XmlNode oSingleNode = null;
            XmlNode oChildNode = null;
            XmlNodeList oSingleNodeList;
            XmlNodeList oChildNodeList;

            string strTreeHTML;
            string strDescr;
            int i;
            int s;
            int j;
            int childCount;
            string strChildHelpID;
            string strImp;
            bool branchFound;
            bool imageFound;
            bool tooDeep;

            tooDeep = false;
            strTreeHTML = "";

            // Child hids come from the d='s' Related entries of the current topic, in document
            // order.
            oSingleNodeList = oDOM.SelectNodes("/psv-help/topic[@hid='" + strHelpID + "']" + "/Related[@d='s']");

            i = oSingleNodeList.Count;

            for (s = 0; s < i; s++)
            {
                oSingleNode = oSingleNodeList[s];

                strChildHelpID = oSingleNode.InnerText;
                // The child is looked up with the access filter joined into the hid test. A
                // missing or filtered-out child is skipped together with its whole subtree.
                oSingleNode = oDOM.SelectSingleNode("/psv-help/topic[@hid='" + strChildHelpID + "'" + strAccessFilterRelated + "]");

                if (oSingleNode != null)
                {
                    // get the description of this topic
                    strDescr = oSingleNode.SelectSingleNode("Description").InnerText;

                    // now add it to the string
                    strTreeHTML = strTreeHTML + "<br clear='ALL'>";

                    // set the bars
                    for (j = 2; j <= intTreeLevel; j++)
                    {
                        // One bar image is written for every level above the first; at level 3 the
                        // loop runs for j = 2 and 3, giving two bars before the icon.
                        strTreeHTML = strTreeHTML + "<img border=0 src='icons/bar.gif'>";
                    }

                    // imageFound decides the connector: it stays false, and sub.gif is used,
                    // unless a plus toggle was written. intTreeLayer is raised on the next line,
                    // so this child's toggle image and its div share one number that no other
                    // emitted topic uses.
                    imageFound = false;
                    // set tree layer
                    intTreeLayer = intTreeLayer + 1;


                    // A branch exists only if at least one of the child's own d='s' children is
                    // visible under the filter. The loop below stops at the first visible one, so
                    // at most one toggle icon is written.
                    oChildNodeList = oDOM.SelectNodes("/psv-help/topic[@hid='" + strChildHelpID + "']" + "/Related[@d='s']");

                    // check to see if there is another level
                    if (oChildNodeList.Count > 0)
                    {
                        branchFound = false;
                        childCount = oChildNodeList.Count;

                        for (j = 0; j < childCount; j++)
                        {
                            oChildNode = oChildNodeList[j];
                            if (oDOM.SelectSingleNode("/psv-help/topic[@hid='" + oChildNode.InnerText + "'" + strAccessFilterRelated + "]") != null)
                            {
                                if (blnIsMSIE == true)
                                {

                                    // The ids join the child hid and the layer number; hid T5 at
                                    // layer 4 gives ImgT54 and KeyT54. The onClick passes these
                                    // ids as bare names, which that browser resolves to the
                                    // elements themselves.
                                    strTreeHTML = strTreeHTML + "<img border=0 title='Show / Hide' src='icons/plus.gif' " + "id='Img" + strChildHelpID + intTreeLayer + "' onClick='javascript:ShowHide(Key" + strChildHelpID + intTreeLayer + ", Img" + strChildHelpID + intTreeLayer + ");'>";
                                    imageFound = true;
                                }
                                branchFound = true;
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        branchFound = false;

                        // can't go any deeper - do not confuse tree
                    }

                    // if this is not MSIE
                    if (!imageFound)
                    {
                        // Leaves, and every node when IsMSIE is false, get the static sub.gif
                        // connector.
                        strTreeHTML = strTreeHTML + "<img border=0 src='icons/sub.gif'>";
                    }

                    strTreeHTML = strTreeHTML + "<img border=0 src=\"icons/help16.gif\">" + "&nbsp;<a class='onlineTopic' href='Help.aspx?file=" + Server.HtmlEncode(HttpUtility.UrlEncode(sHelpFile)) + "&popUp=" + strPopUp + "&hid=" + strChildHelpID + "'>" + strDescr + "</a>";

                    if (branchFound)
                    {
                        // if MSIE, then hide the hriz. branch
                        if (blnIsMSIE == true)
                        {
                            // With the toggle icon present the branch starts collapsed. Without it
                            // there would be no way to open it, so other browsers get it expanded.
                            strImp = "none";
                        }
                        else
                        {
                            strImp = "inline";
                        }

                        // This id must equal the one in the toggle image above. Both read
                        // intTreeLayer before the recursive call below raises it further.
                        strTreeHTML = strTreeHTML + "<div id='Key" + strChildHelpID + intTreeLayer + "' style='display:" + strImp + "'>";
                    }

                    // now try to go deeper
                    strTreeHTML = strTreeHTML + GetSubtopicsTree(oDOM, strChildHelpID, intTreeLevel + 1);

                    if (branchFound)
                    {
                        strTreeHTML = strTreeHTML + "</div>";
                    }
                }
            }
            return strTreeHTML;
        }

        /// <summary>
        /// Resolves both the docs folder and docs/fileName to absolute paths and accepts the file
        /// only if its path begins with the folder path, compared ignoring case. The trailing
        /// separator added to the folder makes a sibling such as a folder named docs2 fail the
        /// test. A name like ../x11.xml resolves outside the folder and returns false.
        /// </summary>
        private bool IsInDocsFolder(string fileName)
        {
            string baseDir = Path.GetFullPath(Server.MapPath("docs/"));
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir = baseDir + Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Server.MapPath("docs/" + fileName));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true with oXML pointing at the parsed file, and otherwise writes an error header
        /// and message itself and returns false. The file name is base + language id + ".xml";
        /// "help" with language 2 gives help2.xml, which is also the Application cache key. One
        /// cached instance is handed to every request that uses that key, and the callers here only
        /// read it. sDemoKey only chooses between topic and demo error texts.
        /// </summary>
        private bool LoadXMLGetErrors(ref XmlDocument oXML, string sFileName, string sDemoKey, ref string errMsg)
        {
            // get the Help file from cache, if present
            string strHelpFile = "";
            try
            {
                strHelpFile = sFileName
                    + iLanguageId
                    + ".xml";

                // The exception raised here goes to the same catch as a load failure, so a name
                // outside docs ends in the fallback or error output.
                if (!IsInDocsFolder(strHelpFile))
                {
                    throw new ApplicationException("Help file not found");
                }

                // The stored object is compared to "" by reference, so this is true only when
                // nothing is cached under that key.
                if ((Application[strHelpFile] ?? "") == "")
                {
                    // Language 11 is parsed straight from its own file. Every other language goes
                    // through LoadCombinedHelp, which reads help11.xml and help<id>.xml by fixed
                    // name whatever sFileName is.
                    if (iLanguageId == 11)
                    {
                        oXML.Load(Server.MapPath("docs/" + strHelpFile));
                    }
                    else
                    {
                        errMsg = LoadCombinedHelp(oXML);
                        if (errMsg != "")
                        {
                            throw new ApplicationException(errMsg);
                        }
                    }
                    // Only a successful load reaches this line, so failed loads are never cached
                    // and are retried on the next request.
                    Application[strHelpFile] = oXML;
                }
                else
                {
                    oXML = (XmlDocument)Application[strHelpFile];
                }
            }
            catch (Exception ex)
            {
                // if the main file is English, build the message
                if (iLanguageId == 11)
                {
                    // For language 11 there is nothing to fall back to, so the error output is
                    // written here and false is returned.
                    if (sDemoKey=="")
                    {
                        CreatePageHeader("help.gif", StringName(1289)); ;
                        w(GetHelpBar(true));
                        w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1299) + ".</span>");
                        oXML = null;
                        return false;
                    }
                    else
                    {
                        CreatePageHeader("help-demo.gif", StringName(1290)); ;
                        w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1300) + ".</span>");
                        oXML = null;
                        return false;
                    }
                }

                // if thie message needs to be passed back
                if (sDemoKey=="")
                {
                    // For other languages errMsg becomes a red notice that the callers print above
                    // their content, and the base file is tried next.
                    errMsg = "<span class=pageRedTopic>" + StringName(1301) + ":</span><br CLEAR='All'>";
                }
                else
                {
                    errMsg = "<span class=pageRedTopic>" + StringName(1302) + ":</span><br CLEAR='All'>";
                }

                try
                {

                    // The fallback is cached under the base key (for example help11.xml). The key
                    // for the requested language stays empty, so the combined load is attempted
                    // again on later requests.
                    strHelpFile = sFileName + "11.xml";

                    if (!IsInDocsFolder(strHelpFile))
                    {
                        throw new ApplicationException("Help file not found");
                    }

                    if ((Application[strHelpFile] ?? "") == "")
                    {
                        oXML.Load(Server.MapPath("docs/" + strHelpFile));
                        Application[strHelpFile] = oXML;
                    }
                    else
                    {
                        oXML = (XmlDocument)Application[strHelpFile];
                    }
                }
                catch
                {
                    // Both loads failed: the error output is written and oXML is set to null.
                    if (sDemoKey=="")
                    {
                        CreatePageHeader("help.gif", StringName(1289)); ;
                        w(GetHelpBar(true));
                        w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1303) + ".</span>");
                        oXML = null;
                        return false;
                    }
                    else
                    {
                        CreatePageHeader("help-demo.gif", StringName(1290)); ;
                        w("<br CLEAR='All'><span class=pageRedTopic>" + StringName(1304) + ".</span>");
                        oXML = null;
                        return false;
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Keeps the search link and lets the caller decide on the index link.
        /// </summary>
        private string GetHelpBar(bool showIndex)
        {
            return this.GetHelpBar(showIndex, true);
        }

        /// <summary>
        /// Shows both the index and the search link.
        /// </summary>
        private string GetHelpBar()
        {
            return this.GetHelpBar(true, true);
        }

        /// <summary>
        /// Builds a one-row table of icon and text link pairs: back, navigation between the
        /// subtopic trees, the index, search, show-all and close. Show-all appears only when the
        /// index link is hidden and popup mode is off; close appears only in popup mode. The
        /// returned HTML ends inside an opened textPlain span.
        /// </summary>
        private string GetHelpBar(bool showIndex, bool showSearch)
        {
            string strHTML;
            string strTempText = null;
            string strReq;
            string strSubtopics;
            string strCaption = null;
            string strText = null;

            strHTML = "<table border=0 cellpadding=2 cellspacing=2 align=left><tr>";

            GetString(710, ref strTempText, ref strCaption);
            strHTML = strHTML + "<td width=42 align=right valign=middle><a title='" + strTempText + "' href='JavaScript: history.go(-1);'><img src='icons/back16.gif' border=0 alt='" + strTempText + "'></a></td>" + "<td><a class='help' title='" + strTempText + "' href='JavaScript: history.go(-1);'>" + strTempText + "</a>&nbsp;&nbsp;</td>";

            //	on menu help : not inside menu
            if (sRegion != "15" & !blnPopUp)
            {
                // When a topic other than Root is being viewed, the bar links to that topic's
                // subtree. When a subtree other than Root is being viewed, it links back to the
                // Root tree instead.
                strReq = CleanKey(Request.QueryString["hid"]);
                strSubtopics = (Request.QueryString["subtopics"]??"");

                if ((strReq != "") & (strReq != "Root"))
                {
                    GetString(1617, ref strTempText, ref strCaption);
                    strHTML = strHTML + "<td width=10 align=right valign=middle><a title='" + strCaption + "' href='Help.aspx?subtopics=" + strReq + "&popUp=" + strPopUp + "'>" + "<img src='icons/help-book16.gif' border=0 alt='" + strCaption + "'></a></td>" + "<td><a class='help' title='" + strCaption + "' href='Help.aspx?subtopics=" + strReq + "&popUp=" + strPopUp + "'>" + strTempText + "</a>&nbsp;&nbsp;</td>";
                }
                else
                {
                    if (strSubtopics != "" & strSubtopics != "Root")
                    {
                        GetString(1618, ref strTempText, ref strCaption);
                        strHTML = strHTML + "<td width=10 align=right valign=middle><a title='" + strCaption + "' href='Help.aspx?subtopics=Root&" + "popUp=" + strPopUp + "'><img src='icons/help-book16.gif' border=0 alt='" + strCaption + "'></a></td>" + "<td><a class='help' title='" + strCaption + "' href='Help.aspx?subtopics=Root&" + "popUp=" + strPopUp + "'>" + strTempText + "</a>&nbsp;&nbsp;</td>";
                    }
                }
            }

            // add Help Topics link
            if (showIndex)
            {
                // The index link carries only popUp, which makes Page_Load take the topic-list
                // branch.
                GetString(1296, ref strTempText, ref strCaption);
                strHTML = strHTML + "<td width=10 align=right valign=middle><a title='" + strCaption + "' href='Help.aspx?popUp=" + strPopUp + "'>" + "<IMG alt='" + strCaption + "' border=0 src='icons/help-book16.gif' align=left></a></td>" + "<td><a class='help' title='" + strCaption + "' href='Help.aspx?popUp=" + strPopUp + "'>" + strTempText + "</a>&nbsp;&nbsp;</td>";
            }

            // add Search Topics link
            if (showSearch)
            {
                GetString(479, ref strTempText, ref strCaption);
                // searchkey=none makes Page_Load render the empty search form.
                strHTML = strHTML + "<td width=10 align=right valign=middle><a title='" + strTempText + "' href='JavaScript: window.location = \"Help.aspx?" + "searchkey=none&file=help&" + "popUp=" + strPopUp + "\";'><img src='icons/help-search16.gif' border=0 alt='" + strTempText + "'></a></td>" + "<td><a class='help' title='" + strTempText + "' href='JavaScript: window.location = \"Help.aspx?" + "searchkey=none&file=help&" + "popUp=" + strPopUp + "\";'>" + strTempText + "</a>&nbsp;&nbsp;</td>";
            }

            // add Show all Help link, except in Popup mode
            if ((!showIndex) & !blnPopUp)
            {
                GetString(1606, ref strTempText, ref strCaption);
                // Opens the whole-book page (showall=yes) in a new window.
                strHTML = strHTML + "<td width=10 align=right valign=middle><a title='" + strCaption + "' target='_blank' href='Help.aspx?showall=yes'>" + "<img src='icons/helpbook-closed.gif' border=0 alt='" + strCaption + "'></a></td>" + "<td><a class='help' title='" + strCaption + "' target='_blank' href='Help.aspx?showall=yes'>" + strTempText + "</a>&nbsp;&nbsp;</td>";
            }

            // add close button if this is a popup
            if (blnPopUp)
            {
                // text message
                GetString(1297, ref strText, ref strCaption);
                // The close link uses the first text for both the tooltip and the label.
                strHTML = strHTML + "<td width=10 align=right valign=middle>" + "<a title='" + strText + "' href='JavaScript: window.close();'><img src='icons/help-close16.gif' border=0 alt='" + strText + "'></a></td>" + "<td><a class='help' title='" + strText + "' href='JavaScript: window.close();'>" + strText + "</a>&nbsp;&nbsp;</td>";
            }

            return strHTML + "</tr></table><br CLEAR='All'><span class=textPlain>";
        }

        #endregion " Page_Load"

        //===========================================================

        #region " ShowSearchResults"

        private void ShowSearchResults(string sToSearch, string sHelpFile, string rSearchTag)
        {
            // Searches by building a stylesheet that walks every topic passing strAccessFilter and
            // keeps those where contains(tag, key) is true, writing one link per hit. The
            // sHelpFile parameter hides the field of the same name within this method.
            XmlDocument oHelp = new System.Xml.XmlDocument();
            string txtOut1;
            string errMsg = null;
            string sModuleHeader;

            sModuleHeader = "";

            // Only "." survives unchanged; any other value, including null, becomes "KeyWords".
            // Only these two expressions ever reach the stylesheet.
            if (rSearchTag != ".") rSearchTag = "KeyWords";
            // Running CleanKey here removes any ' left in the key, so the key cannot end the
            // quoted literal. The key log in gives the test contains(KeyWords, 'log in').
            sToSearch = CleanKey(sToSearch);

            if (!LoadXMLGetErrors(ref oHelp, sHelpFile, "", ref errMsg))
            {
                oHelp = null;
                return;
            }
            XmlDocument oStyleSheet = new System.Xml.XmlDocument();
            // The result links are built in xsl:attribute from a CDATA prefix followed by the
            // topic's @hid, so each hit points back to this page with that topic.
            oStyleSheet.LoadXml("<?xml version=\"1.0\"?>" + "\n" + "\n" + "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:fo=\"http://www.w3.org/1999/XSL/Format\">" + "\n" + "\n" + "<xsl:output method=\"html\"/>" + "\n" + "\n" + "\n" + "<xsl:template match=\"psv-help\">" + "\n" + "<xsl:for-each select=\"topic" + strAccessFilter + "\">" + "\n" + "<xsl:if test=\"contains(" + rSearchTag + ", '" + sToSearch + "')\">" + "\n" + "<nobr>" + Engine.XslSpace(2) + "<a class='onlineTopic'" + sModuleHeader + ">" + "<xsl:attribute name=\"href\">" + "   <![CDATA[Help.aspx?file=" + sHelpFile + "&popUp=" + strPopUp + "&hid=]]>" + "<xsl:value-of select=\"@hid\"/>" + "\n" + "   </xsl:attribute>" + "\n" + "   <img border=\"0\" src=\"icons/help16.gif\" title=\"" + StringName(1295) + "\"/>" + Engine.XslSpace(1) + "\n" +

                                        "<xsl:value-of select=\"Description\"/></a></nobr>" + "<xsl:text disable-output-escaping=\"yes\"><![CDATA[<BR>]]></xsl:text>" + "\n" + "</xsl:if>" + "\n" + "</xsl:for-each>" + "\n" + "</xsl:template>" + "\n" + "\n" + "</xsl:stylesheet>");

            XslTransform oXSLDoc = new XslTransform();
            // The stylesheet is loaded with the evidence of the page's own assembly.
            oXSLDoc.Load(oStyleSheet, null, this.GetType().Assembly.Evidence);

            StringWriter writer = new System.IO.StringWriter();
            oXSLDoc.Transform(oHelp, null, writer, null);

            txtOut1 = writer.GetStringBuilder().ToString();

            // Response.Clear drops only output buffered since the last flush in Page_Load, that is
            // the line introducing the results, while the search form already sent stays on the
            // page.
            if (txtOut1 == "")
            {
                Response.Clear();
                w("<br><span class=pageRedTopic>" + StringName(1298) + ".</span>");
            }
            else
            {
                // errMsg is non-empty when the base-language fallback was used, so that notice is
                // shown above the results.
                w(errMsg + "<P>" + txtOut1);
            }

            writer = null;
            oXSLDoc = null;
            oStyleSheet = null;
            oHelp = null;
        }

        #endregion " ShowSearchResults"

        //===========================================================

        #region " GetHelpTopic"

        public string GetHelpTopic(XmlDocument oXML, string sHelpKey, string sIcon, string HelpText, string errMsg)
        {
            // Renders for normal page use, with the help bar text and the optional show link.
            return this.GetHelpTopic(oXML, sHelpKey, sIcon, HelpText, errMsg, false);
        }

        /// <summary>
        /// Builds a stylesheet for the topic whose hid equals sHelpKey. It writes a header table
        /// with the icon and Description, then the passed-in HelpText and errMsg, the topic's text,
        /// and a list of related topics. Returns "" when no topic matches and null after an
        /// exception reported through PopError. HelpText and errMsg are placed inside CDATA
        /// sections, so they cannot contain the sequence that closes one.
        /// </summary>
        public string GetHelpTopic(XmlDocument oXML, string sHelpKey, string sIcon, string HelpText, string errMsg, bool blnHTMLHelp)
        {
           
            string strHelpOut = null;
            XmlDocument oStyleSheet = null;
            XslTransform oXSLDoc = null;

            try
            {
                string strStyleSheet;
                string strImg;
                oStyleSheet = new XmlDocument();

                // The key is placed inside a single-quoted XPath literal, so a quote in it would
                // break the select expression.
                strStyleSheet = "<?xml version=\"1.0\"?>" + "\n" + "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" + "\n" + "<xsl:output method=\"html\"/>" + "\n" + "<xsl:template match=\"/\">" + "\n" + "<xsl:for-each select=\"psv-help/topic[@hid = '" + sHelpKey + "']\">" + "\n" + "<xsl:text disable-output-escaping=\"yes\"><![CDATA[<table border=0 cellpadding=0 cellspacing=0 width=100%><tr><td rowspan=2 width=4% valign=top>";


                // if this is for inplace, then html help, include a href in image
                if (blnHTMLHelp)
                {
                    // In whole-book mode the icon is wrapped in a link to "#".
                    strImg = "<A href=\"#\"><img border=0 src='icons/" + sIcon + "' align='left'></A>";
                }
                else
                {
                    strImg = "<img border=0 src='icons/" + sIcon + "' align='left'>";
                }
                strStyleSheet = strStyleSheet + strImg +

                                     "<td align=left valign=center><span class='pageHeader'>" +
                                     "<A name='" + sHelpKey + "'></A>" + "]]></xsl:text>" +
                                     "<xsl:value-of disable-output-escaping=\"yes\" select=\"Description\"/>" +
                                     "<xsl:text disable-output-escaping=\"yes\"><![CDATA[</span></td>";


                if (blnHTMLHelp)
                {
                    // Whole-book mode uses a two-column layout with a 60% rule and leaves out
                    // HelpText and the show link.
                    strStyleSheet = strStyleSheet + "</tr><tr><td colspan=2 valign=top>" +
                                                    "<img width=60% height=1 src='img/dot_red.gif' border=0 valign=top>" +
                                                    "</td></tr></table>]]></xsl:text>";
                }
                else
                {
                    // Otherwise the topic's show element, when present, becomes a link opened in
                    // the frame or window named list.
                    strStyleSheet = strStyleSheet + "<td align=right valign=center></td></tr><tr><td colspan=3 valign=top>" +
                                                    "<img width=100% height=1 src='img/dot_red.gif' border=0 valign=top>" +
                                                    "</td></tr></table>]]></xsl:text>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[" + HelpText + "<br>]]></xsl:text>" + "<xsl:if test='show'>" + "<xsl:text disable-output-escaping=\"yes\"><![CDATA[<a target='list' " + "class='help' href=']]></xsl:text>" + "<xsl:value-of disable-output-escaping=\"yes\" select=\"show\"/>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA['>" + "<img src='icons/showit.gif' border=0 alt='" + StringName(1291) + "'>&nbsp;" + StringName(1291) + "</a><br CLEAR='All'>" + "<br CLEAR='All'>]]></xsl:text>" + "</xsl:if>";
                }


                // The Related section is opened only if the topic has at least one Related
                // element.
                strStyleSheet = strStyleSheet + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[" + errMsg + "]]></xsl:text>" + "<p/>" + "<xsl:value-of disable-output-escaping=\"yes\" select='text'/>" +

                                 "<xsl:if test='Related'>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[<P><STRONG>" + StringName(1292) + ":</STRONG><BR>]]></xsl:text>" + "<xsl:for-each select=\"Related\">" + "\n";

                // if this is for inplace, then html help, include a href in image
                if (blnHTMLHelp)
                {

                    strImg = "#";
                    // Clearing the filters changes the fields for the rest of the request, so
                    // every later GetHelpTopic call in HTMLHelp also runs unfiltered.
                    strAccessFilterRelated = ""; // if we're here, then the data model
                    // as already been filtered by permissions
                    strAccessFilter = "";
                }
                else
                {
                    // The &amp; ends up inside a CDATA section, so it is copied literally into the
                    // HTML, where the browser reads it as &.
                    strImg = "Help.aspx?file=help&amp;popUp=" + strPopUp + "&amp;hid=";
                }

                // Each Related entry is shown only if a topic with that hid exists and passes the
                // filter. The icon follows @d: p gives an up arrow, s a down arrow, and no @d a
                // plain icon. The link text is the target topic's Description.
                strStyleSheet = strStyleSheet + "<xsl:if test=\"/psv-help/topic[@hid = current()" + strAccessFilterRelated + "]\">" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[<A href='" + strImg + "]]></xsl:text>" + "<xsl:value-of disable-output-escaping=\"yes\" select=\"current()\"/>" + "<xsl:if test='@d=\"p\"'>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA['><img src='icons/related_up.gif' " + "border='0' align='left'>]]></xsl:text>" + "</xsl:if>" + "<xsl:if test='@d=\"s\"'>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA['><img src='icons/related_down.gif' " + "border='0' align='left'>]]></xsl:text>" + "</xsl:if>" + "<xsl:if test='not(@d)'>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA['><img src='icons/related.gif' " + "border='0' align='left'>]]></xsl:text>" + "</xsl:if>" + "<xsl:value-of disable-output-escaping=\"yes\" " + "select=\"/psv-help/" + "topic[@hid = current()]/Description\"/>" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[</A><BR clear='left'>]]></xsl:text>" + "</xsl:if>" + "</xsl:for-each>" + "\n" + "<xsl:text disable-output-escaping=\"yes\">" + "<![CDATA[</P>]]></xsl:text>" + "</xsl:if>" + "</xsl:for-each>" + "\n" + "</xsl:template>" + "\n" + "</xsl:stylesheet>";

                //load the StyleSheet
                oStyleSheet.LoadXml(strStyleSheet);

                // now apply StyleSheet to the Text. This will render the Help Topic
                oXSLDoc = new XslTransform();
                oXSLDoc.Load(oStyleSheet, null, this.GetType().Assembly.Evidence);

                StringWriter w = new System.IO.StringWriter();
                // The transform runs on the document as passed, usually the cached instance from
                // LoadXMLGetErrors.
                oXSLDoc.Transform(oXML, null, w, null);

                strHelpOut = w.GetStringBuilder().ToString();

                w = null;
            }
           
            catch (Exception ex)
            {
                // strHelpOut stays null in this case.
                PopError(ex.Message + "  Location : GetHelpTopic");
            }
            finally
            {
                oStyleSheet = null;
                oXSLDoc = null;
                
            }

            return strHelpOut;
        }

        #endregion " GetHelpTopic"

        //===========================================================

        #region " HTMLHelp"

        public void HTMLHelp()
        {

            // Builds a single page holding the index and every indexed topic. GetHelpList with
            // "yes" produces links of the form href="#hid". Each such href is scanned, its key
            // extracted, and the topic rendered in whole-book mode and appended. Positions below
            // copy 1-based indexing: IndexOf result plus 1, so 0 means not found.
            try
            {
                string htmlText;
                String strtemp;
                string sKey;
                int startPos;
                int tempPos;
                int stopPos;
                int strOffSet;
                String HelpText;
                string errMsg = null;
                string strTopics = null;

                XmlDocument oXML = null;

                htmlText = GetHelpList(false, strPopUp, sHelpFile, "yes");

                startPos = 1;
                strtemp = "href=\"#";
                strOffSet = strtemp.Length;
                // Example: if href="# starts at index 40, tempPos is 41. Then startPos is 41 + 7 =
                // 48, the 1-based position of the key's first character. If the closing quote is
                // at index 49, stopPos is 50 and Substring(47, 2) yields the two-character key.
                tempPos = htmlText.ToUpper().IndexOf(strtemp.ToUpper(), startPos-1) + 1;

                // load the documentation file
                oXML = new System.Xml.XmlDocument();
                // The same cached document is used for every topic rendered below.
                if (!LoadXMLGetErrors(ref oXML, sHelpFile, "", ref errMsg))
                {
                    oXML = null;
                    return;
                }


                while (tempPos > 0)
                {
                    startPos = tempPos + strOffSet;
                    stopPos = htmlText.ToUpper().IndexOf("\"".ToUpper(), startPos - 1) + 1;


                    sKey = htmlText.Substring((startPos - 1), (stopPos - startPos));

                    // GetHelpTopic in whole-book mode clears the access filter fields on its first
                    // call.
                    HelpText = GetHelpTopic(oXML, sKey, sIcon: "helpbook-open32.gif", HelpText: "", errMsg: "", blnHTMLHelp: true);

                    int tempStart;
                    int tempStop;

                    //Now replace any links
                    tempStart = HelpText.ToUpper().IndexOf("Help.aspx".ToUpper(), 0) + 1;

                    // Rewrites each link of the form Help.aspx...hid=KEY followed by a quote into
                    // #KEY, so that related links jump within this page. For example
                    // href="Help.aspx?file=help&hid=T2" becomes href="#T2". The key ends at the
                    // next double quote, or at the next single quote if no double quote follows at
                    // all.
                    while (tempStart > 0)
                    {
                        tempStop = HelpText.ToUpper().IndexOf("hid=".ToUpper(), tempStart - 1) + 1;

                        tempStop = tempStop + 4;
                        int tempStop2 = HelpText.ToUpper().IndexOf("\"".ToUpper(), tempStop - 1) + 1;

                        if (tempStop2 <= 0)
                        {
                            tempStop2 = HelpText.ToUpper().IndexOf("\'".ToUpper(), tempStop - 1) + 1;
                        }

                        // Only a non-empty key is rewritten. The search then resumes after the
                        // replaced text; otherwise it resumes after the hid= found.
                        if (tempStop2 > tempStop)
                        {
                            sKey = HelpText.Substring((tempStop - 1), (tempStop2 - tempStop));

                            HelpText = HelpText.Substring(0, (tempStart - 1)) + "#" + sKey + HelpText.Substring(tempStop2 - 1);

                            tempStart = HelpText.ToUpper().IndexOf("Help.aspx".ToUpper(), (tempStop2 - 1)) + 1;
                        }
                        else
                        {
                            tempStart = HelpText.ToUpper().IndexOf("Help.aspx".ToUpper(), (tempStop - 1)) + 1;
                        }

                    }

                    // strTopics starts as null; concatenating null with a string in C# gives the
                    // string, so the first topic starts the list cleanly.
                    strTopics = strTopics + "<P>&nbsp;<P>" + HelpText;

                    // The next href is searched for from the start of the key just read.
                    tempPos = htmlText.ToUpper().IndexOf(strtemp.ToUpper(), startPos-1) + 1;

                }


                // The page is written only after every topic is rendered, with the index first and
                // the topics after it.
                w("<HTML>");
                PrintTextHead();
                w("<Body class='bgcolorYellow' >");
                CreatePageHeader("helpbook-open32.gif", StringName(107) + ": " + StringName(1296));

                createLineSpace(10);

                w(htmlText + "<P>");
                w(strTopics);

                w("</Body></HTML>");

                oXML = null;
            }
            catch (Exception ex)
            {
                PopError(ex.Message + "  Location : HTMLHelp");
            }
        }

        #endregion " HTMLHelp"

        //===========================================================

        #region " GetHelpList"

        public string GetHelpList(bool bForMenu, string strPopUp, string sHelpFile)
        {
            // Overloads fill in popup "false", the file "help" and no show-all mode.
            return this.GetHelpList(bForMenu, strPopUp, sHelpFile, "");
        }

        public string GetHelpList(bool bForMenu, string strPopUp)
        {
            return this.GetHelpList(bForMenu, strPopUp, "help", "");
        }

        public string GetHelpList(bool bForMenu)
        {
            return this.GetHelpList(bForMenu, "false", "help", "");
        }

        public string GetHelpList()
        {
            return this.GetHelpList(true, "false", "help", "");
        }

        /// <summary>
        /// Renders the topic index as one link per topic that passes strAccessFilter. bForMenu adds
        /// target='list' to every link. A non-empty strShowAll produces "#hid" anchors for
        /// HTMLHelp; otherwise the links always use file=help, whatever sHelpFile is. Returns null
        /// if loading fails, and an HTML fragment with the exception text if rendering throws.
        /// </summary>
        public string GetHelpList(bool bForMenu, string strPopUp, string sHelpFile, string strShowAll)
        {
            string strHelpOut = null;
            XmlDocument oHelpXML = new System.Xml.XmlDocument();
            XmlDocument oStyleSheet = new System.Xml.XmlDocument();
            XslTransform oXSLDoc = new System.Xml.Xsl.XslTransform();

            string sModuleHeader = null;
            string info;
            string errMsg = null;
            string strshowall = null;
            
            try
            {
            sModuleHeader = "";

            if (bForMenu)
            {
                sModuleHeader = " target='list'";
            }
            else
            {
                sModuleHeader = "";
            }

            oHelpXML = new System.Xml.XmlDocument();
            if (!LoadXMLGetErrors(ref oHelpXML, sHelpFile, "", ref errMsg))
            {
                oHelpXML = null;
                return null;
            }

            if (strShowAll != "")
            {
                strshowall = "   <![CDATA[#]]>" + "<xsl:value-of select=\"@hid\"/>";
            }
            else
            {
                strshowall = "   <![CDATA[Help.aspx?file=help&popUp=" + strPopUp + "&hid=]]>" + "<xsl:value-of select=\"@hid\"/>";
            }

            // For other regions this method uses whatever filters the fields already hold, so
            // SetTopicFilters must have run for filtering to apply.
            if (sRegion == "15")
            {
                // the password helper wants to see everything
                strAccessFilter = "";
                strAccessFilterRelated = "";
            }

            // The link text is the topic's Description, written without escaping, so markup in it
            // is rendered as HTML.
            oStyleSheet.LoadXml("<?xml version=\"1.0\"?>" + "\n" + "\n" + "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" + "\n" + "\n" + "<xsl:output method=\"html\"/>" + "\n" + "\n" + "\n" + "<xsl:template match=\"/\">" + "\n" + "<xsl:for-each select=\"psv-help/topic" + strAccessFilter + "\">" + "\n" + "<nobr>" + Engine.XslSpace(2) + "<a class='onlineTopic'" + sModuleHeader + ">" + "<xsl:attribute name=\"href\">" + strshowall + "\n" +

                                   "   </xsl:attribute>" + "\n" + "   <img border=\"0\" src=\"icons/help16.gif\" title=\"" + Server.HtmlEncode(this.DataDict.StringName(1295, iLanguageId)) + "\"/>" + Engine.XslSpace(1) + "\n" + "<xsl:value-of disable-output-escaping=\"yes\" select=\"Description\"/></a></nobr>" + "<xsl:text disable-output-escaping=\"yes\"><![CDATA[<BR>]]></xsl:text>" + "\n" + "</xsl:for-each>" + "\n" + "</xsl:template>" + "\n" + "</xsl:stylesheet>");

            oXSLDoc.Load(oStyleSheet, null, this.GetType().Assembly.Evidence);

            StringWriter w = new System.IO.StringWriter();
            oXSLDoc.Transform(oHelpXML, null, w, null);

            strHelpOut = w.GetStringBuilder().ToString();
            }
            catch (Exception ex)
            {
                info = "<nobr><label topic='Unexpected Error occurred'>" + "<span class='pageRedTopic'>" + ex.ToString() + "</span></label></nobr><br>";
                strHelpOut = info;
            }
            finally
            {
                oHelpXML = null;
                oStyleSheet = null;
                oXSLDoc = null;
            
            }
            return strHelpOut;
        }

        #endregion " GetHelpList"

        //===========================================================

        #region " SetTopicFilters()"

        private void SetTopicFilters()
        {
            // Builds the XPath filters from login state, admin flag and feature level. An
            // anonymous user (empty iU_ID) sees only @access='all', an admin has no access limit,
            // and other users lose @access='admin'. Example: a logged-in non-admin at level pro
            // gives [not(@access = 'admin') and (not(@features) or not(@features = 'advanced'))],
            // and the related form is the same condition after " and ".
            string strFeatures;

            if (iU_ID=="")
            {
                strAccessFilter = "@access = 'all'";
            }

            else
            {
                if (uIsAdmin)
                {
                    strAccessFilter = "";
                }
                else
                {
                    strAccessFilter = "not(@access = 'admin')";
                }
            }

            // now add the features filter: only,except it's blank or pro (ie. everything
            // except for admin level - advanced)

            if (sFeatures == "easy")
            {
                // easy keeps topics with no @features or with @features equal to easy.
                strFeatures = "((not(@features) or @features = 'easy'))";
            }
            else
            {
                if (sFeatures == "pro")
                {
                    // pro keeps everything except topics whose @features equals advanced.
                    strFeatures = "(not(@features) or not(@features = 'advanced'))";
                }
                else
                {
                    // since this is advanced - all @features are valid
                    strFeatures = "";
                }
            }

            // now combine the strings
            if (strAccessFilter == "")
            {
                if (strFeatures != "")
                {
                    strAccessFilter = strFeatures;
                }
            }
            else
            {
                if (strFeatures != "")
                {
                    strAccessFilter = strAccessFilter + " and " + strFeatures;
                }
            }

            // now put the final string together -
            // note gives us the string as XPATH quesry as well as a string
            if (strAccessFilter!="")
            {
                // The related form is joined after the @hid test inside an existing predicate; the
                // plain form gets its own brackets.
                strAccessFilterRelated = " and " + strAccessFilter;
                strAccessFilter = "[" + strAccessFilter + "]";
           }
            else
            {
                // With neither access nor feature limits, both filters stay empty and no predicate
                // is added.
                strAccessFilterRelated = "";
            }
        }

        #endregion " SetTopicFilters()"

        //===========================================================
        #region " LoadCombinedHelp"

        public string LoadCombinedHelp(XmlDocument oXML)
        {

            // Loads help11.xml into oXML, then streams help<language>.xml. Each topic element
            // selects the base topic with the same hid. Each KeyWords, Description or text element
            // that follows replaces the text of that base topic's same-named descendant, but only
            // when exactly one exists. Topics missing from the base file select null, so their
            // fields are skipped. Returns "" on success and the exception message otherwise.
            string hid;
            string errMsg;

            XmlElement topic = null;
            System.Xml.XmlNodeList NmList = null;

            errMsg = "";
            try
            {
                oXML.Load(Server.MapPath("docs/") + "help11.xml");

                // Both paths are built from the docs folder and fixed names, independent of the
                // file parameter passed to LoadXMLGetErrors.
                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(Server.MapPath("docs/") + "help" + iLanguageId  + ".xml");

                // Additional information available only in XmlTextReader

                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:

                            switch (reader.Name)
                            {
                                case "topic":
                                    hid = reader["hid"];
                                    // topic is replaced at every topic element, so fields are
                                    // never applied to the previous topic; a hid absent from the
                                    // base leaves it null.
                                    topic = (XmlElement)oXML.SelectSingleNode("/psv-help/topic[@hid='" + hid + "']");
                                    break;

                                case "KeyWords":
                                case "Description":
                                case "text":
                                    // if this is a display field or Help then 
                                    // overwrite the contents of the file
                                    if (topic != null)
                                    {
                                        // GetElementsByTagName searches all descendants of the
                                        // topic, so the count test also rejects topics that
                                        // contain the element more than once.
                                        NmList = topic.GetElementsByTagName(reader.Name);
                                        if (NmList.Count == 1)
                                        {
                                            ((XmlElement)NmList[0]).InnerText = reader.ReadString();
                                        }
                                    }
                                    break;

                                default:
                                    break;
                            }

                            break;
                    }
                }
                // Close is reached only when reading completes without an exception.
                reader.Close();
            }

            catch (Exception ex1)
            {
                errMsg = ex1.Message;
            }

            return errMsg;
        }

        #endregion " LoadCombinedHelp"

    }
}
