/*
 * Serves a driver download page that lists entries from drivers.xml and can refresh or fetch them.
 * Page_Load picks one path. cmdDownload sends the checked file paths to doDownload, which fetches
 * each through FTPdownloadFile into the drivers folder. cmdUpdate runs doUpdate, which pulls a
 * delimited list through HTTPdownloadPage and rewrites drivers.xml. Otherwise the XML is read
 * twice: once to collect filter values and once to print matching rows, so the listing shows what
 * the last update saved.
 */
using System;
using System.Collections;
using System.Data;
using System.Net;
using System.Text;
using System.Web;
using System.IO;
using System.Xml;

using OBTAVEL.Common;
using PSVCore;
using Microsoft.VisualBasic;

public class Drivers : OBTAVEL.Web.PageBase4
{
	private string sUpdateURL = "http://downloads.printvendor.example/dsdownweb.nsf/b0191bd015d4767f85256e83003e1d3c";

	/// <summary>
	/// Starts false; when true the listing adds a checked box per row and a Download button that
	/// posts cmdDownload.
	/// </summary>
	private bool bDownload;
	protected void Page_Load(object sender, System.EventArgs e)
	{
		try
		{
			ShowPageHeader(DDK.Bundle_DecisionTool_Driver_Download);
			RequestStr("mode");

			if (!(RequestStr("cmdDownload") == ""))
			{
				doDownload();
			}
			else if (!(RequestStr("cmdUpdate") == ""))
			{
				doUpdate();
			}
			else
			{
				XmlDocument xDoc = new XmlDocument();
				xDoc.Load(Request.PhysicalApplicationPath + @"..\data\drivers.xml");
				Hashtable phProducts = new Hashtable();
				Hashtable phOSs = new Hashtable();
				Hashtable phLanguages = new Hashtable();
				string sProducts = null;
				string sOSs = null;
				string sLanguages = null;
				string sOS = null;
				char[] chrTrim = {',',';'};
				// First pass: each distinct value gets a count, e.g. Products 'A,B' then 'B'
				// leaves A=1 and B=2; only the keys feed the dropdowns below.
				foreach (XmlElement xNode in xDoc.DocumentElement.SelectNodes("item"))
				{
					sProducts = xNode.GetAttribute("Products").Trim();
					sOSs = xNode.GetAttribute("OS").Trim();
					sLanguages = xNode.GetAttribute("Languages1").Trim();
					if (!(sProducts == ""))
					{
						foreach (string sTmp in sProducts.Split(',')) 
						{
							if (!(phProducts.Contains(sTmp)))
							{
								phProducts.Add(sTmp, 1);
							}
							else
							{
								phProducts[sTmp] = Convert.ToInt32(phProducts[sTmp]) + 1;
							}
						}
					}
					if (!(sOSs == ""))
					{
						// OS lists may be separated by commas or semicolons, while products and
						// languages split on commas only.
						foreach (string sTmp in sOSs.Split(chrTrim)) 
						{
							// Each piece is trimmed and runs of double spaces are collapsed, so
							// 'Windows  XP' and ' Windows XP' share a key; empty pieces from ',,'
							// or a trailing ';' are skipped.
							sOS = sTmp.Trim().Replace("  ", " ");
							if (!(sOS == ""))
							{
								if (!(phOSs.Contains(sOS)))
								{
									phOSs.Add(sOS, 1);
								}
								else
								{
									phOSs[sOS] = Convert.ToInt32(phOSs[sOS]) + 1;
								}
							}
						}
					}
					if (!(sLanguages == ""))
					{
						foreach (string sTmp in sLanguages.Split(','))
						{
							if (!(phLanguages.Contains(sTmp)))
							{
								phLanguages.Add(sTmp, 1);
							}
							else
							{
								phLanguages[sTmp] = Convert.ToInt32(phLanguages[sTmp]) +1;
							}
						}
					}
				}
				string sModel = RequestStr("model");
				string stmpOS = RequestStr("os");
				string stmpLanguage = RequestStr("language");
				string sClientos = null;
				string sLanguage0 = null;
				// Without a posted os, the browser's user agent picks the default: 'Windows NT
				// 5.1' selects Windows XP, and an agent matching none of the five patterns selects
				// All. IndexOf+1 > 0 simply means the substring is present.
				if (stmpOS == "")
				{
					sClientos = Request.ServerVariables["HTTP_USER_AGENT"];
					if (sClientos.IndexOf("Windows NT 5.0", 0)+1 > 0)
					{
						stmpOS = "Windows 2000";
					}
					else if (sClientos.IndexOf("Windows NT 5.1", 0)+1 > 0)
					{
						stmpOS = "Windows XP";
					}
					else if (sClientos.IndexOf("Windows NT 4.0", 0)+1 > 0)
					{
						stmpOS = "Windows NT 4.0";
					}
					else if (sClientos.IndexOf("Windows 98", 0)+1 > 0)
					{
						stmpOS = "Windows 98";
					}
					else if (sClientos.IndexOf("Windows 95", 0)+1 > 0)
					{
						stmpOS = "Windows 95";
					}
					else
					{
						stmpOS = "All";
					}
				}
				if (stmpLanguage == "")
				{
					sLanguage0 = Request.ServerVariables["HTTP_ACCEPT_LANGUAGE"];
					// Only a header that is exactly 'en-us', in any case, maps to English; a list
					// such as 'en-us,en;q=0.5' falls back to All.
					if (sLanguage0.ToLower() == "en-us")
					{
						stmpLanguage = "English";
					}
					else
					{
						stmpLanguage = "All";
					}
				}
				

				w("<br><br><br><form name='formDrivers' action='Drivers.aspx' method='post'>");
				if (!(sModel == ""))
				{
					w("<b>" + StringName(DDK.LogonHard_aspx_Model) + ": " + HttpUtility.HtmlEncode(sModel) + "</b>");
				}
				w("<table width='95%' align='center' border='0' cellspacing='1' bgcolor='silver'><tr bgcolor='#e0e0e0'>");
				if (bDownload)
				{
					w("<td><b>" + StringName(DDK.LicenseUsage_aspx_Download) + "</b></td>");
				}
				w("<td><b>" + StringName(DDK.LicenseSite_aspx_Description) + "</b></td>");
				// The model list's All option has an empty value, matching the empty-sModel test
				// in the row filter, while the OS and language lists use the literal All.
				w("<td><b>" + StringName(DDK.LogonHard_aspx_Model) + ":</b><select onchange='document.formDrivers.submit();' name='model'>" + "<option value=''>" + StringName(DDK.Common_All));
				System.Collections.ArrayList sortList = default(System.Collections.ArrayList);
				sortList = new ArrayList(phProducts.Keys);
				sortList.Sort();
				foreach (string s in sortList)
				{
					w("<option" + (sModel == s ? " selected" : "") + ">" + HttpUtility.HtmlEncode(s));
				}
				w("</select></td>");
				w("<td><b>" + StringName(DDK.Cons_NetworkConfTool_OS) + ":</b><select onchange='document.formDrivers.submit();' name='os'><option value='All'>" + StringName(DDK.Common_All));
				sortList = new ArrayList(phOSs.Keys);
				sortList.Sort();
				foreach (string s in sortList)
				{
					// Items whose OS is exactly 'Network / Utilities' are left out of this
					// dropdown and of the rows below.
					if (s != "Network / Utilities")
					{
						w("<option" + (stmpOS == s ? " selected" : "") + ">" + HttpUtility.HtmlEncode(s));
					}
				}
				w("</select></td>");
				w("<td><b>" + StringName(DDK.ClientDeploy_utils_Language) + ":</b><select onchange='document.formDrivers.submit();' name='language'><option value='All'>" + StringName(DDK.Common_All));
				sortList = new ArrayList(phLanguages.Keys);
				sortList.Sort();
				foreach (string s in sortList)
				{
					w("<option" + (stmpLanguage == s ? " selected" : "") + ">" + HttpUtility.HtmlEncode(s));
				}
				w("</select></td><td><b>" + StringName(PSVCore.DDK.DDKClient_frmDeviceRegistration_Length_Go) + "</b><input type='submit' value='" + s("Go_") + "' name='cmdGo'></tr>");
				string sTmp0 = null;
				string sDesc = null;
				string sPath = null;

				foreach (XmlElement xNode in xDoc.DocumentElement.SelectNodes("item"))
				{
					sProducts = xNode.GetAttribute("Products").Trim();
					sPath = xNode.GetAttribute("FilePath1").Trim();
					if ((sProducts != "") && (sPath != ""))
					{
						sOSs = xNode.GetAttribute("OS").Trim();
						sLanguages = xNode.GetAttribute("Languages1").Trim();
						sTmp0 = xNode.GetAttribute("ReleaseDate1").Trim();
						sDesc = xNode.GetAttribute("Description1").Trim();
						// All three filters are substring tests, so model 'X10' also matches an
						// item listing 'X100', and OS 'Windows XP' matches 'Windows XP SP2'.
						if (((sModel == "") || (sProducts.IndexOf(sModel, 0) + 1 > 0)) && ((stmpOS == "All") || (sOSs.IndexOf(stmpOS, 0) + 1 > 0)) && ((stmpLanguage == "All") || (sLanguages.IndexOf(stmpLanguage, 0) + 1 > 0)) && (sOSs != "Network / Utilities"))
						{
							w("<tr bgcolor='white' valign='top'>");
							if ((bDownload))
							{
								// The box carries the file path, so checked rows reach doDownload
								// as a comma-joined download value.
								w("<td><input type='checkbox' checked name='download' value='" + HttpUtility.HtmlEncode(sPath) + "'></td>");
							}
							w("<td><a title='Download' target='_blank' href='" + HttpUtility.HtmlEncode(sPath) + "'><img src='icons/globe.gif' width='16' height='16' border='0' align='left'>" + HttpUtility.HtmlEncode(sDesc) + "</a></td>");
							w("<td>" + HttpUtility.HtmlEncode(sProducts.Replace(",", ", ")) + "</td>");
							w("<td>" + HttpUtility.HtmlEncode(sOSs.Replace(",", ", ")) + "</td>");
							w("<td>" + HttpUtility.HtmlEncode(sLanguages.Replace(",", ", ")) + "</td>");
							w("<td>" + HttpUtility.HtmlEncode(sTmp0) + "</td>");
							w("");
						}
					}
				}
				w("</table><p align='center'>");
				Response.Flush();
				if ((bDownload))
				{
					w("<input type='submit' value=' " + StringName(DDK.LicenseSiteEditTabPanel0_cmdDownload) + " ' name='cmdDownload' class='menubutton'>");
				}
				w("</form>");
				w("<p><center><font size='+1'><a href='http://www.printvendor.example/mkt/html/nf/Drivers.html' target='_blank'> " + StringName(DDK.psvClient_Driver_Download) + "</a></font>");
			}
		}
		catch(System.Exception ex)
		{
			w("Error: " + ex.StackTrace);
		}
	}

	/// <summary>
	/// Fetches each non-empty path from the download value into the drivers folder beside the
	/// application. It writes OK or Error per file and flushes before each transfer so progress
	/// shows as it goes. The local bDownload holds each result and is separate from the field.
	/// </summary>
	public void doDownload()
	{
		string[] files = null;
		string sDir = null;
		string sFileName = null;
		bool bDownload = false;
		files = Request["download"].Split(',');
		sDir = Request.PhysicalApplicationPath + @"..\drivers\";
		System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(sDir);
		w("<b>" + StringName(PSVCore.DDK.DDKClient_frmDeviceRegistration_Downloading_to_the_folder) + " " + dirInfo.FullName + "<ul>");
		foreach (string file in files)
		{
			if (!(file == ""))
			{
				w("<li>" + StringName(PSVCore.DDK.DDKClient_frmDeviceRegistration_Downloading) + ":  " + HttpUtility.HtmlEncode(file) + " ... ");
				Response.Flush();
				bDownload = FTPdownloadFile(file,sDir,ref sFileName);
				if (bDownload)
				{
					w(" " + StringName(PSVCore.DDK.Common_Ok));
				}
				else
				{
					w(" " + StringName(PSVCore.DDK.DDK_Error) + ".");
				}
			}
		}
		w("</ul>" + StringName(DDK.Common_Done_lc) + ".</b>");
	}
	public bool FTPdownloadFile(string sURL, string localpath, ref string filename)
	{
		try
		{
			nsoftware.IPWorks.Ftp c = new nsoftware.IPWorks.Ftp();

			c.User = "anonymous";
			c.Password = "psv@printvendor.example";
			c.RemoteHost = "ftp.printvendor.example";
			c.Logon();

			int start = 0;
			int slash = 0;
			string folder = null;
			start = sURL.IndexOf("/pub/",0)+1;
			slash = Strings.InStrRev(sURL, "/", -1, Microsoft.VisualBasic.CompareMethod.Binary);
			folder = sURL.Substring(start,slash - start);
			filename = Path.GetFileName(sURL.Substring(slash));
			c.RemotePath = folder;
			c.LocalFile = localpath + filename;
			c.RemoteFile = filename;
			c.TransferMode = nsoftware.IPWorks.FtpTransferModes.tmBinary;
			c.Download();
			return System.IO.File.Exists(localpath + filename);
		}
		catch
		{
			return false;
		}
	}
	/// <summary>
	/// Splits the fetched page into records on '|' and fields on ';', echoing every field into a
	/// table. The first record adds no attributes. In later records, fields 0 to 9 get the names in
	/// ph and further fields become f10, f11 and so on. Only records with at least nine fields are
	/// added.
	/// </summary>
	public void doUpdate()
	{
		try
		{
			string sPage = HTTPdownloadPage(sUpdateURL);
			
			w("<h1>" + StringName(DDK.DataCenterSite201_aspx_Update) + "</h1>");
			XmlDocument xDoc = new XmlDocument();
			xDoc.LoadXml("<data/>");

			w("<table border='1' cellspacing='0'>");
			int i = 0;
			int n = 0;

			Hashtable ph = new Hashtable();
			ph[0] = "Products";
			ph[1] = "OS";
			ph[2] = "Family1";
			ph[3] = "Details1";
			ph[4] = "Description1";
			ph[5] = "ReleaseDate1";
			ph[6] = "Revision1";
			ph[7] = "FilePath1";
			ph[8] = "Languages1";
			ph[9] = "FileSize1";

			foreach (string s in sPage.Split('|'))
			{
				w("<tr>");
				XmlElement xItem = xDoc.CreateElement("item");
				n = 0;
				foreach (string ss in s.Split(';'))
				{
					w("<td>" + HttpUtility.HtmlEncode(ss) + "</td>");
					if (i > 0)
					{
						if (ph.Contains(n))
						{
							xItem.SetAttribute(ph[n].ToString(), ss);
						}
						else
						{
							xItem.SetAttribute("f" + n, ss);
						}
					}
					n++;
				}
				if (n > 8)
				{
					xDoc.DocumentElement.AppendChild(xItem);
				}
				i++;
				w("");
			}
			string sSrcFN = Request.PhysicalApplicationPath + @"..\data\drivers.xml";
			string sDestFN = Request.PhysicalApplicationPath + @"..\data\drivers_backup.xml";
			// The old backup is deleted first because File.Move fails when the destination exists.
			// If drivers.xml is missing, Move throws, the catch reports it and nothing is saved.
			System.IO.File.Delete(sDestFN);
			System.IO.File.Move(sSrcFN, sDestFN);
			xDoc.Save(sSrcFN);
			w("</table>");
		}
		catch(System.Exception ex)
		{
			w("</table><p><b>" + StringName(DDK.Common_Error) + ": " + ex.Message);
		}
	}
	/// <summary>
	/// Decodes the response as ASCII, so any non-ASCII byte becomes '?'; any failure returns an
	/// empty string.
	/// </summary>
	public string HTTPdownloadPage(string sURL)
	{
		try
		{
			WebClient c = new WebClient();
			Encoding enc = Encoding.ASCII;
			return enc.GetString(c.DownloadData(sURL));
		}
		catch
		{
			return "";
		}
	}
	/// <summary>
	/// Reuses the DriversOnline application value when it is set and probes the URL only while it
	/// is empty. The result is true only for a value of TRUE or a probe that completes.
	/// </summary>
	public bool HTTPdownloadTest(string sURL)
	{
		string s = Convert.ToString(Application["DriversOnline"]);
		try
		{
			if (s == "")
			{
				WebClient c = new WebClient();
				c.DownloadData(sURL);
				s = "TRUE";
			}
		}
		catch
		{
			s = "FALSE";
		}
		return (s == "TRUE");
	}

	/// <summary>
	/// True only when the download completes and the local file then exists.
	/// </summary>
	public bool HTTPdownloadFile(string sURL, string localfile)
	{
		try
		{
			WebClient c = new WebClient();
			c.DownloadFile(sURL, localfile);
			return System.IO.File.Exists(localfile);
		}
		catch
		{
			return false;
		}
	}

}
