/*
 * Replaces the data dictionary from a URL. Without the update field, the page shows a form with a
 * URL box. With it, the page downloads the XML and renames the current DataDict.xml in the Data
 * folder to a timestamped backup. It then saves the new document in its place and reloads the
 * dictionary with region data. Progress messages are flushed to the browser between steps, and any
 * failure reports the innermost exception message and advises restarting the web server.
 */
using System;
using System.Xml;
using System.IO;
using PSVCore ;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using System.Collections;

namespace OBTAVEL.Web
{
	public class UpdateXML : PageBase
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			

			this.ShowPageHeader(1162);

			if (this.RequestStr("update") != "") {

				if (this.UpdateXMLFile())
					this.w("<p>Data dictionary is updated successfully.");

			} else {

				string s1 = null;
				string s2 = null;

				this.GetString(1278, ref s1, ref s2);
				this.GetString(1279, ref s1, ref s2);

				this.w("<FORM ACTION=\"updateXML.aspx\" METHOD=\"POST\">");
				this.w("<INPUT TYPE=\"text\" NAME=\"url\" value=\"http://dictserver.example/psvdd/DataDictXML.asp\" SIZE=\"60\">");
				this.w("<BR><BR><INPUT TYPE=\"SUBMIT\" NAME=\"update\" value=\"" + this.StringName(1280) + "\" SIZE=\"40\">");
				this.w("</FORM>");
			}

			this.w("</BODY>");
			this.w("</HTML>");

		}


		private bool UpdateXMLFile()
		{
			XmlDocument myDocument = null;
			string origFile = null;
			string saveFile = null;

			try {
					
				// Each Flush sends the progress line to the browser before the slower step that
				// follows.
				this.w("<P>Connecting server...");
				this.Response.Flush();
				myDocument = new XmlDocument();
				myDocument.XmlResolver = null;
				string myURL = this.RequestStr("url");
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Parse;
				settings.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(myURL, settings))
					myDocument.Load(reader);


				string path = PsvConfig.TargetDirectory;
				path += "\\Data\\";

				this.w("<P>Saving files...");
				this.Response.Flush();
				origFile = path + "DataDict.xml";
				saveFile = path + "DataDict_" + DateTimeUtil.NowDateTimeName() + ".xml";

				// Move comes before Save so the old file is kept as a backup. If the original is
				// missing, Move throws and the catch runs before anything is saved.
				File.Move(origFile, saveFile);
				myDocument.Save(origFile);
				myDocument = null;

				DataDictReader dd = DataDictReader.GetDataDict();
				this.w("<P>Reloading strings...");
				this.Response.Flush();

				string[] regions = null;
				int regnum = 0;
				Hashtable htSubs = null;

				// If region data cannot be read, the method returns before the new dictionary is
				// installed, although the file on disk has already been replaced.
				if (!Engine.GetRegionData(PsvConfig.LanguageID, this.Context.Request.PhysicalApplicationPath + "..\\data\\Regions.txt", ref regions, ref regnum, ref htSubs))
				{
					this.w("<p>Error reading regions.txt");
					this.w("<p>Please restart Web Server");
					return false;
				}

				// The dictionary object is published to PsvConfig and then initialized from the
				// saved file with the region number and substitutions.
				PsvConfig.datadict = dd;
				dd.InitXml(origFile, regnum, htSubs);

				this.w("<P>Done.");

			} catch (Exception e) {

				// Unwraps to the innermost exception so the message shows the root cause, not a
				// wrapper.
				while (e.InnerException != null)
					e = e.InnerException;

				this.w("<p>Error: " + e.Message);
				this.w("<p>Please restart Web Server");

				return false;
			}

			return true;
		}
	}
}
