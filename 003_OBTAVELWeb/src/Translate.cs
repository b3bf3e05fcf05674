/*
 * Lets a translator edit data dictionary strings from source language 11 into a target language.
 * The target is taken from Lang2, or from the session when Lang2 is empty or "0". DataDict.xml and
 * the target's Strings file are loaded once and kept as XmlDocument objects in Application state.
 * List modes show source strings beside their translations, and the default mode hides
 * translations whose stored source time still matches. Form mode edits one key. Save mode writes
 * the key's entry, saves the file, updates the in-memory DataDict, and can redirect to the next
 * key. The prev and next helpers skip keys whose source name is empty.
 */
using System;
using PSVCore;
using System.IO;
using System.Xml;
using Microsoft.VisualBasic;


// **********************************************************************
namespace OBTAVEL.Web
{
	/// <summary>
	/// Let the language upkeeper translate values in DataDict for the languages
	/// in languages.xml. The translated strings for a language are kept in a
	/// separate xml file.
	/// </summary>
	public class Translate : PageBase4
	{
        /// <summary>
        /// Every link and form action on the page points back to this name.
        /// </summary>
        string modulename = "Translate.aspx";
		bool bShowDT; // Show DateTime

        string sMode;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			string sLocalePath;
			string sTranslatedFilePath;
			int i;
			string sEngName, sEngDesc;
			XmlElement sNode3;
			string sTxt, sNextTxt;
			string refName, refDesc, DatetimeNeedTranslation = null, DatetimeThisTranslation;
			int k;
            XmlNodeList nodes;
            XmlDocument dom, domDict;
            System.Collections.Hashtable strs = new System.Collections.Hashtable();
			string sSourceLanguageId;
			string sLangauge;
			
			// Any non-empty ShowDT value, such as a checked box's "on", adds the date rows.
			bShowDT = RequestStr("ShowDT") != "";
			sMode = RequestStr("mode");
			// The source language id is used in the XPath queries, and LocaleSelect leaves it out
			// of the list.
			sSourceLanguageId = "11";
			sLangauge = RequestStr("Lang2");
            // If neither the request nor the session gives a language, sLangauge stays null.
            // Convert.ToInt32 then yields 0, so GetLanguage is skipped, and the page returns after
            // the selector.
            if (sLangauge == "" || sLangauge == "0")
                sLangauge = (string)Session["translate_language"];
            else
                Session["translate_language"] = sLangauge;
         
            string targetLanguageEnglishName=null, targetLanguageLocalName = null, targetLanguageCulture = null,  sourceLanguageChars = null;
            // Only ids above 11 fetch the language names. For lower ids the header shows no
            // language name.
            if (Convert.ToInt32(sLangauge) > 11) 
			    GetLanguage(Convert.ToInt32(sLangauge), ref targetLanguageEnglishName, ref targetLanguageLocalName, ref targetLanguageCulture, ref sourceLanguageChars);

			w("<html><head>");
			w("<link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
			w("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
			w("</head><body><img src='icons/lang.gif' align='left'><span class='pageHeader'> Translate Strings: " + targetLanguageEnglishName + "</span><hr color='red' size='1'>");
			// The locale selector is left out of the form and save modes.
			if (sMode != "form" & sMode != "save")
                LocaleSelect(modulename, Convert.ToInt32(sLangauge));

			// With no target language, or a target equal to the source, there is nothing to
			// translate.
			if (sLangauge == null || sLangauge == "" || sLangauge == "0" || sLangauge == "11")
				return;

			sLocalePath = OBTAVEL.Common.PsvConfig.DataDirectory + "\\DataDict.xml";
			sTranslatedFilePath = OBTAVEL.Common.PsvConfig.DataDirectory + "\\Strings" + sLangauge + ".xml";

			// The cached documents are shared by all requests until the application restarts.
			// Changes made to the files on disk are not picked up, but save mode edits the cached
			// object, so later requests see saved translations.
			if (Application["DataDictDOM"] != null)
				dom = (XmlDocument)Application["DataDictDOM"] ;
			else
			{
				dom = new XmlDocument();
				try
				{
					dom.Load(sLocalePath);
				}
				catch
				{
					w("<li>Error: can not load XML file:" + sLocalePath);
					// The request ends when the source dictionary cannot be loaded.
					Response.End();
					return;
				}
               
				Application["DataDictDOM"] = dom;
			}

			if (Application[sTranslatedFilePath] != null)
				domDict = (XmlDocument)Application[sTranslatedFilePath] ;
			else
			{
                domDict = new XmlDocument();
                try
                {
                    domDict.Load(sTranslatedFilePath);
                }
                catch
                {
                    w("<p>Can not open file2: " + sTranslatedFilePath);
                    // A missing or unreadable translation file is replaced by an empty root
                    // carrying the language. That empty document is cached and reaches disk only
                    // on the first save.
                    domDict.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><PrintSuperVision Language=\"" + sLangauge + "\"/>");
                    w("<p>A new document is created.");
                }
                Application[sTranslatedFilePath] = domDict;
			}

            string xpath;
            object xpathObj;
            XmlElement nodeDictionary;

            // The empty mode is the "New and Changed" list; "all", "editall" and "new" list every
            // source string.
            if (sMode == "" || sMode == "all" || sMode == "editall" || sMode == "new")
            {
                xpath = "//s";
                nodes = domDict.SelectNodes(xpath);
                i = nodes.Count -1;
                for(k=0; k <= i; k++)
                {
                    nodeDictionary = (XmlElement)nodes[k];
                    refName = nodeDictionary.GetAttribute("k");
                    // Translations are indexed by integer key, so a later duplicate k replaces an
                    // earlier one. A non-numeric k throws here.
                    strs[Convert.ToInt32(refName)] = nodeDictionary;
                }

                xpathObj = "//String[@Language='11']";
                nodes = dom.SelectNodes(xpathObj.ToString());

                bool bShow;
                int j = 0;
                j = 0;

                foreach (XmlElement nodeSource in nodes)
                {
                    sTxt = nodeSource.GetAttribute("Key");
                    sEngName = nodeSource.GetAttribute("Name");
                    sEngDesc = nodeSource.GetAttribute("Desc");
                    DatetimeThisTranslation = nodeSource.GetAttribute("t");

                    bShow = true;
                    // The Hashtable gives null for a key it lacks, so untranslated strings fall to
                    // the branch with empty name, description and time.
                    nodeDictionary = (XmlElement)strs[Convert.ToInt32(sTxt)];
                    if (nodeDictionary != null)
                    {
                        DatetimeNeedTranslation = nodeDictionary.GetAttribute("t");
                        // GetAttribute returns "" for a missing attribute. In the default mode a
                        // translation is hidden only when its stored t equals the source's current
                        // t; once the source is edited the times differ and the row shows again.
                        // Strings with no translation always show.
                        if (sMode == "" && DatetimeNeedTranslation != null && DatetimeNeedTranslation != "")
                        {
                            if (DatetimeThisTranslation == DatetimeNeedTranslation)
                                bShow = false;
                        }

                        refName = nodeDictionary.GetAttribute("n");
                        refDesc = nodeDictionary.GetAttribute("d");
                    }
                    else
                    {
                        DatetimeNeedTranslation = "";
                        refName = "";
                        refDesc = "";
                    }
                    if (bShow)
                    {
                        // A new table is started every 10 shown rows, and only the first one gets
                        // the header. For example, j=0 opens the first table with its header, and
                        // j=10 closes it and opens a new one. The flush sends each chunk to the
                        // browser as it is built.
                        if ((j % 10) == 0)
                        {
                            if (j > 0)
                                w("</table>");
                            w("<table width='95%' align='center' border=1 cellpadding=1 cellspacing=0 bordercolor='gray' style='border-collapse:collapse;'>");
                            if (j == 0)
                            {
                                w("<tr bgcolor='#f0f0f0'><th rowspan='" + (bShowDT == true ? "3" : "2") + "'>ID<br>Edit</th><th>US English Name</th><th>Translated Name</th></tr>");
                                w("<tr bgcolor='#f0f0f0'><th>Description</th><th>Translated Description</th></tr>");
                                if (bShowDT)
                                {
                                    w("<tr bgcolor='#f0f0f0'><th>DateTime when US English was last changed</th>");
                                    w("<th>DateTime of US English that the translation is based on.</th></tr>");
                                }
                            }
                            Response.Flush();
                        }
                        j++;
                        // The ID cell links to form mode for that key.
                        w("<tr bgcolor='white'><td width='6%' rowspan='" + (bShowDT == true ? "3" : "2") + "'><a href='" + modulename + "?Key=" + sTxt + "&mode=form'>" + sTxt + "</a></td>");
                        w("<td width='47%'>" + sEngName + "</td><td width='47%'>" + Server.HtmlEncode(refName) + "&nbsp;</td></tr>");
                        w("<tr bgcolor='#e0e0e0' valign='top'>");
                        w("<td>" + sEngDesc + "&nbsp;</td><td>" + Server.HtmlEncode(refDesc) + "&nbsp;</td></tr>");
                        if (bShowDT == true)
                        {
                            w("<td><font size='-1'>" + DatetimeThisTranslation + "</font>&nbsp;</td><td><font size='-1'>" + DatetimeNeedTranslation + "</font>&nbsp;</td></tr>");
                        }
                    }
                }
                w("</table>");
                w("Total: " + j);
            }
            else if (sMode == "save")
            {
                // A missing or non-numeric Key throws FormatException here. A numeric one is
                // normalised, for example "007" to "7", so that it matches the stored key text.
                sTxt = Convert.ToInt32(Request["Key"] ?? "").ToString();
                sEngName = Request["Name"] ?? "";
                sEngDesc = Request["Desc"] ?? "";
                w("#" + sTxt + "<p>");
                w(Server.HtmlEncode(sEngName) + "<p>" + Server.HtmlEncode(sEngDesc) + "<hr>");
                xpathObj = "//String[@Key='" + sTxt + "' and @Language='" + sSourceLanguageId + "']";
                sNode3 = (XmlElement)dom.SelectSingleNode(xpathObj.ToString());
                // The source string's t is recorded as the time the translation is based on; list
                // mode compares it to decide what to hide.
                if (sNode3 != null)
                    DatetimeNeedTranslation = sNode3.GetAttribute("t") ?? "";
                else
                    DatetimeNeedTranslation = "";

                xpath = "//s[@k='" + sTxt + "']";
                nodeDictionary = (XmlElement)domDict.SelectSingleNode(xpath);
                // Doesn't exists. Create it.
                if (nodeDictionary == null)
                {
                    nodeDictionary = domDict.CreateElement("s");
                    nodeDictionary.SetAttribute("k", sTxt);
                    domDict.DocumentElement.AppendChild(nodeDictionary);
                }
                nodeDictionary.SetAttribute("n", sEngName);
                nodeDictionary.SetAttribute("d", sEngDesc);
                nodeDictionary.SetAttribute("t", DatetimeNeedTranslation);
                // tt records the save time in the round-trip "o" format.
                nodeDictionary.SetAttribute("tt", DateTime.Now.ToString("o") ?? "");
                // The file is written from the cached document, so the cache and the disk agree
                // after each save.
                domDict.Save(sTranslatedFilePath);

                // Update the datadict on the server.
                this.DataDict.SetString(Convert.ToInt32(sTxt), Convert.ToInt32(sLangauge), sEngName, sEngDesc);

                // The saveAndNext button redirects to the next key's form. When there is no next
                // key, the page falls through to the "Saved" message.
                if ((Request["saveAndNext"] ?? "") != "")
                {
                    sNextTxt = URL2Next(Convert.ToInt32(sTxt));
                    if (sNextTxt != "")
                        Response.Redirect(sNextTxt);
                }

                w("<h3>Saved.</h3>");
                LinkToPrev(Convert.ToInt32(sTxt));
                LinkToNext(Convert.ToInt32(sTxt));
            }
            else if (sMode == "form")
            {
                // KeyParam gives "" for a non-numeric key, so the XPath finds no node and only the
                // error is written.
                sTxt = KeyParam(Request["Key"] ?? "");
                w("<form action='" + modulename + "' method='post'>");
                xpathObj = "//String[@Key='" + sTxt + "' and @Language='" + sSourceLanguageId + "']";
                sNode3 = (XmlElement)dom.SelectSingleNode(xpathObj.ToString());
                if (sNode3 == null)
                    w("Error: string missing.");
                else
                {
                    sEngName = sNode3.GetAttribute("Name");
                    sEngDesc = sNode3.GetAttribute("Desc");
                    xpath = "//s[@k='" + sTxt + "']";
                    nodeDictionary = (XmlElement)domDict.SelectSingleNode(xpath);
                    if (nodeDictionary != null)
                    {
                        refName = nodeDictionary.GetAttribute("n");
                        refDesc = nodeDictionary.GetAttribute("d");
                    }
                    else
                    {
                        refName = "";
                        refDesc = "";
                    }

                    w("#: " + sTxt + "<br>");
                    w("<table border='0' cellpadding='2' cellspacing='1' bgcolor='gray' width='100%'>");
                    w("<tr bgcolor='white' valign='top'>");

                        // Greek (id 22) gets a narrower source column and narrower text areas.
                        if (sLangauge == "22") // Greek
                            w("<td width='20%'>" + sEngName + "</td>");
                        else
                            w("<td width='50%'>" + sEngName + "</td>");
                        string cols = null;
                        if (sLangauge == "22") // Greek
                            cols = "25";
                        else
                            cols = "40";

                    w("<td><textarea name='Name' rows='1' cols='" + cols + "'>" + Server.HtmlEncode(refName) + "</textarea></td>");
                    w("</tr><tr bgcolor='#eeeeee'><td>" + sEngDesc + "</td>");
                    w("<td><textarea name='Desc' rows='15' cols='"+cols+"'>" + Server.HtmlEncode(refDesc) + "</textarea></td>");
                    w("</tr><table>");
                    // These hidden fields post back the key and the target language with
                    // mode=save, which sends the next request down the save branch.
                    w("<input type='hidden' name='Key' value='" + sTxt + "'>");
                    w("<input type='hidden' name='Lang1' value='" + sSourceLanguageId + "'>");
                    w("<input type='hidden' name='Lang2' value='" + sLangauge + "'>");
                    w("<input type='hidden' name='mode' value='save'>");
                    w("<br><input type='submit' name='save' class='menubutton' value='  Save  '>");
                    w(" <input type='submit' name='saveAndNext' class='menubutton' value='  Save &amp; Next> '>");
                    w("</form><p>");
                    LinkToPrev(Convert.ToInt32(sTxt));
                    LinkToNext(Convert.ToInt32(sTxt));
                    LinkToLists();
                    TranslationOnlineLinks();
                }
            }
        }

		/// <summary>
		/// Returns the key only if it parses as an int: "12" gives "12" and "abc" gives "".
		/// </summary>
		private static string KeyParam(string sKey)
		{
			int iKey;
			return int.TryParse(sKey, out iKey) ? iKey.ToString() : "";
		}

		/// <summary>
		/// Steps down from the key before ikey and stops below 100. The loop continues while
		/// GetString returns an empty source name. For example, ikey=100 breaks at 99, so the link
		/// points to key 99.
		/// </summary>
		public void LinkToPrev(int ikey)
		{
			int i = ikey;
			string name=null, desc=null;
			do 
			{
                i--; // Skip empty strings
				if (i < 100) // Stop at 100
					break;
				GetString(i, 11, ref name, ref desc);
			}
            while (name == "");

            w(" <a href='" + modulename + "?Key=" + i + "&mode=form'>" + "<b>&lt;Prev </b></a>");
        }

        public void LinkToNext(int ikey)
        {
            string sNextTxt = URL2Next(ikey);
            if (sNextTxt != "")
                w(" | <a href='" + sNextTxt + "'>"+ "<b> Next&gt;</b></a>");
        }

        /// <summary>
        /// Steps up from the key after ikey, repeating while the source name is empty. It returns
        /// "" on reaching 5000 or on any exception; for example, ikey=4999 gives "".
        /// </summary>
        public string URL2Next(int ikey)
        {
            int i = ikey;
            string name=null, desc=null;
            int iMax = 5000;
            try
            {
                do
                {
                    i++; //Skip empty strings
                    if (i >= iMax)
                        return ""; 
                    GetString(i, 11, ref name, ref desc);
                }
                while (name == "");
                return modulename + "?Key=" + i + "&mode=form";
            }
            catch { }
            return "";

        }

        /// <summary>
        /// Links to the full list and to the default "New and Changed" list.
        /// </summary>
        public void LinkToLists()
        {
            w(" | <a href='" + modulename + "?mode=all'>Show All</a>");
            w(" | <a href='" + modulename + "'>New and Changed</a>");
        }
        public void TranslationOnlineLinks()
        {
            w("<p> Translation Online: ");
            w(" | <a target='_blank' href='http://babelfish.altavista.com/'>Altavista</a> ");
            w(" | <a target='_blank' href='http://translate.google.com/'>Google</a>");
            w(" | <a target='_blank' href='http://www.systransoft.com/'>Systran</a> | <p>");
        }


		// ****************************************************************************
		public  void LoadStrings(string sLang)
		{
			XmlDocument sNode2;
			XmlNodeList sNodes;
			int i;
			XmlElement sTxt;
			string sLocalePath ;

			sNode2 = new XmlDocument();
			sLocalePath = Request.ServerVariables["APPL_PHYSICAL_PATH"] + "..\\data\\Strings" + sLang + ".xml";
			try
			{
				sNode2.LoadXml(sLocalePath);
			}
			catch
			{
				return ;
			}
			sNodes = sNode2.SelectNodes("//s");
			i = sNodes.Count;

			for (int j = i, k = 0; k < j; k++)
			{
				sTxt = (XmlElement)sNodes[k];
				sTxt.GetAttribute("k");
				sTxt.GetAttribute("n");
				sTxt.GetAttribute("d");
			}
			sNode2 = null;

		}

		// **********************************************************************************
        public  void LocaleSelect(string modulename, int language)
        {
            try
            {
                XmlDocument dom = new XmlDocument();
                string languagesPath = System.IO.Path.GetFullPath(OBTAVEL.Common.PsvConfig.DataDirectory + "\\languages.xml");
                dom.Load(languagesPath);

                w("<form action='" + modulename + "'>");
                w("Locale: <select name='Lang2'>");
                string sTxt;
                XmlNodeList nodes;
                nodes = dom.SelectNodes("//Language");
                foreach (XmlElement node in nodes)
                {
                    sTxt = node.GetAttribute("ID");
                    if (sTxt != "11") // US English
                    {
                        string name = node.GetAttribute("Name") ?? "";
                        w("<option value='" + sTxt + "'");
                        if (sTxt == language.ToString())
                        {
                            w(" selected");
                            Session["language_chars"] = node.GetAttribute("chars") ?? "";
                        }
                        w(">" + name + "</option>");
                    }
                }
                w("</select>");

                w("<br>Show Date: <input type='checkbox' name='ShowDT' id='ShowDT' ");
                if (bShowDT)
                    w(" checked ");
                w(" >");
                w("<br>Show Strings:");
                // The radio values "" and "all" match the list modes handled in Page_Load.
                w(" <input type=radio name=mode value=''" + (sMode == "" ? " checked" : "") + ">New and Changed");
                w(" <input type=radio name=mode value='all'" + (sMode == "all" ? " checked" : "") + ">All");

                w("<br><input type='submit' value='Load' class='menubutton'> ");
                w("</form>");
            }
            catch (Exception ex)
            { w("Error: " + ex.Message + "\r\nTrace: " + ex.StackTrace); }

        }
	} // end class Translate
}
