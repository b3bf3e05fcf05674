/*
 * Lets the user pick a display language from a form. The same page serves three requests. When cmd
 * is ClearCache it only clears the strings cache and confirms. When btnSave is posted,
 * LanguageSave stores the chosen language and sends the top frame back to Default.aspx. Otherwise
 * it lists the languages in Languages.xml as radio buttons, with the current language pre-checked.
 */
using System;
using System.Web;
using System.IO;
using System.Xml;
using nsoftware.IPWorks;
using Infragistics.WebUI.UltraWebChart;
using OutputManagement2;
using OBTAVEL.Common;
using PSVCore;
using PSVCore.Apps;
using OBTAVEL.Web;

namespace OBTAVEL.Web
{
	public class LanguageForm : PageBase4
	{
		protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(1078); // Page Title
            // The ClearCache command returns before any save or form output, so that response
            // holds only the page header and the confirmation text.
            if (q("cmd") == "ClearCache") 
            {
                Strings.ClearCache();
                w("<p>" + s("Cache_Cleared"));
                return;
            }

            string ButtonText = null;
            string ButtonAlt = null;
            string lname = null;

            // The save check runs before any form markup is written, so a save response holds the
            // redirect script and confirmation but no form.
            if (RequestStr("btnSave") != "") 
            {
                LanguageSave();
                return;
            }
            w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");
            w("<blockquote><form action='LanguageForm.aspx' id=form1 name=form1>");
            w("<p><table cellspacing=2 cellpadding=5>");
            w("");
            GetString(3586, ref ButtonText, ref ButtonAlt); // Language
            w(ButtonText + ":");
            w("");


            string id=null;
            // The data folder is one level above the application's physical root. Languages.xml
            // and all Strings files are read from there.
            var filepath = Request.PhysicalApplicationPath + "..\\data\\";
            try 
            {
                var xdoc = new XmlDocument();
                xdoc.Load(filepath + "Languages.xml");
                XmlNodeList nodes = xdoc.SelectNodes("//Language");
                foreach (XmlNode node in nodes) 
                {
                    // A Language node missing its ID or Name attribute throws here and is skipped,
                    // while the rest of the list still renders.
                    try 
                    {
                        id = node.Attributes["ID"].Value;
                        // A language is offered if its ID is 11 or either file name exists. For
                        // example, ID 3 is listed if Strings3.xml or Strings_3.xml is present.
                        if (id=="11" || File.Exists(filepath + "Strings" + id + ".xml") || File.Exists(filepath + "Strings_" + id + ".xml"))
                        {
                            lname = node.Attributes["Name"].Value;
                            w("<tr bgcolor=#f5f5f5><td><input type='radio' name='L_ID' value='" + id + "'");
                            // This compares strings: iLanguageId 3 matches the attribute "3" but
                            // would not match "03".
                            if (id==iLanguageId.ToString()) 
                            {
                                w(" checked ");
                            }
                            w(">&nbsp;&nbsp;<b>" + lname + "</b></td></tr>");
                        }
                    }
                    catch(Exception) 
                    {
                    }
                }
            }
            catch(Exception) 
            {
            }


            GetString(809, ref ButtonText, ref ButtonAlt); // Save
            w("<tr bgcolor=#f5f5f5><td align=center><input type='submit' class='menubutton' name='btnSave' value='" + ButtonText + "'>");
            w("</td></tr></table>");
            w("<p><table cellspacing=0 cellpadding=0><tr><td style='font-size:0.9em;' width='650px'>");
            GetString(3587, ref ButtonText, ref ButtonAlt); // ${Help_SelectLanguage}
            w(ButtonText);
            w("</td></tr></table>");
            w("</form></body></html>");
        }

		private void LanguageSave()
        {
            string subheading = null;
            string heading = null;
            string ID = null;

            ID = RequestStr("L_ID");
            Session["Language"] = (ID ?? "");
            Session["Header"] = "";
            int u_id = 0;
            // u_id stays 0 if iU_ID is not numeric.
            int.TryParse(iU_ID, out u_id);
            PsvConfig.SaveUserLanguageId(u_id, int.Parse(ID)); // Save visitor_language setting
            iLanguageId = int.Parse(ID);
            // These application entries are keyed by language ID and shared across all sessions,
            // so blanking them affects every user of that language.
            Application["helpList" + ID] = "";
            Application["helpIndexPage" + ID] = "";
            // An empty Name for entry 100 is taken to mean this language's strings are not yet in
            // DataDict. Only then is Strings{ID}.xml loaded; the underscore form is not tried
            // here.
            if (DataDict.GetString1(100, Convert.ToInt32(ID)).Name == "") 
            {
                DataDict.LoadStrings(this.Context.Request.PhysicalApplicationPath + "..\\data\\Strings" + ID + ".xml", Convert.ToInt32(ID));
            }
            string url = null;
            url = "Default.aspx";

            // back to start page
            w("<script>top.document.location='" + url + "';</script>" + Environment.NewLine);
     
            // string may not be loaded on time ? so save new token
            GetString(859, ref subheading, ref heading);
            w("<p><b>" + heading + Environment.NewLine);
            w("</b><p><a target='_top' href='" + url + "'>" + StringName(DDK.tOK) + "</a></body></html>");
        }
	}
}
