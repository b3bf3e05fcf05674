/*
 * Runs a three-step web wizard for sending print files from an upload folder to printers. Step 1
 * lists the printable files and printer choices, step 2 picks the target printers and a protocol,
 * and step 3 sends the files. ProcessRequest reads "mode" and dispatches to a step; "deletefile"
 * and "addressList" are handled first and then fall back to step 1 by clearing mode.
 * ShowThisPageHeader sets bPublic and sMasterFilter from the query string or session, so steps 1
 * and 2 call it before they read bPublic. When DPrintLogEnabled is set, files are identified by
 * database IDs rather than names, and non-FTP sends go through DPrinting_Controller.MainLoop
 * instead of DPrinting.SendFiles.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class DPrint : OBTAVEL.Web.PageBase4
	{
		public const string sThisAspx = "DPrint.aspx";
		public const string sUploadAspx = "DPrintUpload.aspx";
		/// <summary>
		/// Relative folder name: ProcessRequest maps it to the disk path sFolderPath, and ShowFile
		/// also uses it as the URL prefix of the view links.
		/// </summary>
		string UPLOAD_FOLDER = "upload";

		/// <summary>
		/// True when a master filter came from the query string or the session; it hides the upload
		/// link, the delete links and the group list, and forces name filtering in step 1.
		/// </summary>
		bool bPublic;
		string sMasterFilter;

		/// <summary>
		/// These four flags record which step-1 submit button was pressed; any of them keeps the
		/// request on step 1.
		/// </summary>
		bool bFilterFiles;
		bool bShowAllFiles;
		bool bSelectAllFiles;
		bool bPDF2PRN;

		string sFolderPath;
		string mode;
		string P_ID;
		string filenames;
		string filename;
		string sModel;

		OBTAVEL.Common.PRNHeaders oPrnHeaders;

		/// <summary>
		/// Set in step 1 and read by ShowFile; every term in lsFilter must occur in either the file
		/// name or its folder name, ignoring case.
		/// </summary>
		bool bFilter;
		List<string> lsFilter;

		/// <summary>
		/// Form field names, the mode value and the session key that the address-list page shares
		/// with steps 1 and 2.
		/// </summary>
		static class N
		{
			public const string addressList = "addressList";
			public const string btnSaveAddresses = "btnSaveAddresses";
			public const string btnBack = "btnBack";
			public const string txtAddresses = "txtAddresses";
			public const string chkAddressList = "chkAddressList";

			public const string sessionAddressList = "DprintAddressList";
		}

		/// <summary>
		/// Returns true only when Back was pressed, so ProcessRequest goes on to step 1; after
		/// rendering the form it returns false and nothing else is drawn.
		/// </summary>
		public bool AddressList()
		{
			if (bq(N.btnBack))
				return true;
			ShowThisPageHeader();

			w("<br><h2>Address List</h2>");

			// The textarea shows the session list, or the just-posted text when Save was pressed;
			// the session only changes when every entered address is known.
			string sAddresses = (string)Session[N.sessionAddressList];
			string sErrors = null;
			if (bq(N.btnSaveAddresses))
			{
				sAddresses = q(N.txtAddresses);
				if (VerifyEnteredAddresses(sAddresses))
				{
					Session[N.sessionAddressList] = sAddresses;
					w("<h3><font color='green'>Saved.</font></h3>");
				}
				else
				{
					w("<h3><font color='red'>Not Saved.</font></h3>");
				}
			}
			w("<p>Each line should start with printer address; optional other comma separated values are ignored; for example:</p>");
			w("<textarea readonly rows=4 cols=50>10.1.122.25 PSV Printer\n10.1.122.30 PSV Printerol</textarea>");
			if (!string.IsNullOrEmpty(sErrors))
				w("Errors: " + sErrors);
			w("<form action='DPrint.aspx' method='post'>");
			wInputHidden("mode", N.addressList);
			w("<textarea name='txtAddresses' cols='30' rows='15'>" + System.Web.HttpUtility.HtmlEncode(sAddresses) + "</textarea><p>");
			wSubmit(N.btnBack,  "Back");
			wDistance(4);
			wSubmit(N.btnSaveAddresses, "Save");
			w("</form>");
			return false;
		}

		/// <summary>
		/// Empty text is accepted, which lets Save clear the list. Each unknown address writes its
		/// own error item and the loop keeps going, so all unknown lines are reported; matching is
		/// on the exact device address string.
		/// </summary>
		bool VerifyEnteredAddresses(string addresses)
		{
			if (string.IsNullOrEmpty(addresses))
				return true;
			var enteredAddressesList = GetAddresses(addresses);
			var addressesDict = GetPrintersDict();
			var bResult = true;
			foreach (var a in enteredAddressesList)
			{
				var aTrimmed = a.Trim();
				if (!string.IsNullOrEmpty(aTrimmed) && !addressesDict.ContainsKey(aTrimmed))
				{
					w("<li>Error: Unknown Address: " + System.Web.HttpUtility.HtmlEncode(aTrimmed) + "</li>");
					bResult = false;
				}
			}
			return bResult;
		}

		// multiline with addresses on start of line supported
		// line which starts with comma is ignored (as a comment)
		static IEnumerable<string> GetAddresses(string text)
		{
			var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
			foreach (var line in lines)
			{
				var lineTrimmed = line.Trim();
				if (string.IsNullOrEmpty(lineTrimmed))
					continue;
				var lineParts = lineTrimmed.Split(',');
				yield return lineParts[0].Trim();
			}
		}

		/// <summary>
		/// Keys are device addresses of the active devices; if two devices share an address, the
		/// later one overwrites the earlier.
		/// </summary>
		SortedDictionary<string, PSVPrinter> GetPrintersDict()
		{
			var dict = new SortedDictionary<string, PSVPrinter>();
			foreach (var pd in dPSV.ActivePrintDevices)
			{
				dict[pd.Address] = pd;
			}
			return dict;
		}
		/// <summary>
		/// Builds an ad hoc group from the session list for step 2. Unknown addresses are dropped
		/// silently here, unlike in VerifyEnteredAddresses, and keying Printers by P_ID collapses
		/// repeated addresses into one entry. An empty list gives an empty group.
		/// </summary>
		OBTAVEL.Common.PSVPrinter GetEnteredAddressesGroup()
		{
			var pg = new PSVPrinter(1);
			var sAddresses = (string)Session[N.sessionAddressList];
			if (string.IsNullOrEmpty(sAddresses))
				return pg;
			var enteredAddressesList = GetAddresses(sAddresses);
			var addressDict = GetPrintersDict();
			foreach (var sa in enteredAddressesList)
			{
				var sTrimmedAddress = sa.Trim();
				if (!string.IsNullOrEmpty(sTrimmedAddress) && addressDict.ContainsKey(sTrimmedAddress))
				{
					var pd = addressDict[sTrimmedAddress];
					pg.Printers[pd.P_ID] = pd;
				}
			}
			return pg;
		}

		/// <summary>
		/// Validates the step-1 post, then renders a form that carries the choices forward as
		/// hidden fields with mode=send, so the submit lands in step 3.
		/// </summary>
		private void ShowStep2_Printers()
		{
			string sIncludeStatus = q("txtIncludeStatus");
			string sExcludeStatus = q("txtExcludeStatus");

			ShowThisPageHeader();
			RenderScriptForProtocolChange();
			// Treated as a comma-separated list of checked file values; for example "a.prn,b.prn"
			// counts as two files in the no-duplicate check below.
			filenames = RequestStr("Filenames");
			if ("" == filenames)
			{
				ShowError(StringName(1709));
				ShowContinueLink();
				return;
			}
			if (!string.IsNullOrEmpty(RequestStr("chkNoDuplicate")))
			{
				// only 1 file should be selected
				if (filenames.Split(',').Length > 1)
				{
					ShowError(StringName(DDK.MoreThan1FileIsSelected));
					ShowContinueLink();
					return;
				}
			}
			int iPrintGroupID = 0;
			sModel = RequestStr("Model");

			// Public mode has no group selector, so the group ID is only required and parsed for
			// non-public users.
			if (!bPublic)
			{
				P_ID = RequestStr("GroupP_ID");
				if (P_ID == "")
				{
					ShowError(StringName(3669)); // A Printer or a printer group was not selected
					ShowContinueLink();
					return;
				}
				if (!int.TryParse(P_ID, out iPrintGroupID))
				{
					ShowError(StringName(3670)); // A Printer or a printer group was not selected
					ShowContinueLink();
					return;
				}
			}
			// Only ShowDPrintConfiguration can set this; without logging it stays false and only
			// the posted checkbox controls the firmware path.
			bool bFirmwareUpgradeFromQueryString = false;

			if (PsvConfig.DPrintLogEnabled)
			{
				ShowDPrintConfiguration(false, out bFirmwareUpgradeFromQueryString);
			}
			else
			{

				// Lists the selected names as bullet items by turning each comma into an <li>.
				w("<p>" + base.StringName(1710) + "<li>" + System.Web.HttpUtility.HtmlEncode(filenames).Replace(",", "<li>"));
			}
			w("<form action='DPrint.aspx' method='post'>");
			// pass along selected files
			w("<input type='hidden' name='filenames' value=\"" + System.Web.HttpUtility.HtmlEncode(filenames) + "\">");
			w("<input type='hidden' name='mode' value='send'>");
			w("<input type='hidden' name='type' value='7'>");
			w("<input type='hidden' name='txtIncludeStatus' value='" + System.Web.HttpUtility.HtmlEncode(sIncludeStatus) + "'>");
			w("<input type='hidden' name='txtExcludeStatus' value='" + System.Web.HttpUtility.HtmlEncode(sExcludeStatus) + "'>");
			w("<input type='hidden' name='chkNoDuplicate' value='" + System.Web.HttpUtility.HtmlEncode(q("chkNoDuplicate")) + "'>");
			// if firmwareupdateconfiguration
			w("<input type='hidden' name='chkFirmwareUpgrade' value='" + System.Web.HttpUtility.HtmlEncode(bFirmwareUpgradeFromQueryString ? "FirmwareUpgrade" : q("chkFirmwareUpgrade")) + "'>");

			// Order of precedence: the address-list checkbox wins, then the chosen group for
			// logged-in users, else printers on the requester's subnet.
			PSVPrinter pg;
			if (bq(N.chkAddressList))
			{
				pg = GetEnteredAddressesGroup();
			}
			else if (!bPublic)
			{
				pg = dPSV.GetPrinter(iPrintGroupID);
			}
			else
			{
				pg = new PSVPrinter(1);
				string sRequestorIP = Request.UserHostAddress;
				if (sRequestorIP == "127.0.0.1" && Dns.GetHostByName(Dns.GetHostName()).AddressList.Length > 0)
				{
					IPAddress oIPaddr = new IPAddress(Dns.GetHostByName(Dns.GetHostName()).AddressList[0].Address);
					sRequestorIP = oIPaddr.ToString();
				}
				w("<p>" + StringName(3671) + ": " + sRequestorIP);

				int iLastDotPos = sRequestorIP.LastIndexOf('.');
				string sAddressPrefix = sRequestorIP.Substring(0, iLastDotPos + 1);
				foreach (PSVPrinter pd in dPSV.AllPrintDevices)
				{
					if (pd.Address.StartsWith(sAddressPrefix))
						pg.Printers[pd.P_ID] = pd;
				}
			}
			ShowSelectPrinters(pg, sModel, "");


			// If we are doing a firmware upgrade or risk disable from querystring only allow p9100 and no queue
			if (!string.IsNullOrEmpty(q("chkFirmwareUpgrade")) || bFirmwareUpgradeFromQueryString)
			{
				w("<p>" + StringName(1312) + ": "); // Protocol: 
				w(" P9100");
				w("<input type=hidden  id='selProtocol' name='protocol' value='P9100'>");
			}

			else
			{
				w("<p>" + StringName(1312) + ": "); // Protocol: 
				w("<select onchange='javascript:ProtocolChange();' id='selProtocol' name='protocol'>");
				w("<option selected value='P9100'>" + StringName(4652) + " </option>"); //P9100
				w("<option value='LPR'>" + StringName(4651) + " </option>"); // LPR
				// no FTP for DPrintLogEnabled
				if (!PsvConfig.DPrintLogEnabled)
				{
					w("<option value='FTP'>" + StringName(4653) + " </option>");
				}
				w("</select>");
			}


			// Timeout and Queue start hidden because P9100 is preselected; ProtocolChange shows
			// them for FTP and LPR respectively.
			w("<div id='Timeout' style='display:none'><p>" + StringName(1712) + " <input name='timeout' size='3' value='60'> " + StringName(1560) + "</div>"); // seconds
			w("<div  id='Queue' style='display:none'><p>" + StringName(3672) + ": <input name='LPRqueue' size='7' value='print'> (" + StringName(3673) + ", " + StringName(3674) + ")</div>");

			// Buffer size and thread count start visible since P9100 is the default; their
			// defaults come from configuration.
			if(PsvConfig.DPrintLogEnabled)
				w("<div  id='divBufferSize' style='display:block'><p>" + StringName(4664) + ": <input name='BufferSize' size='7' value='" + PsvConfig.Read(4664) + "'></div>");
			if(PsvConfig.DPrintLogEnabled)
				w("<div  id='divMaxThreads' style='display:block'><p>" + StringName(4665) + ": <input name='MaxThreads' size='3' value='" + PsvConfig.Read(4665) + "'></div>");
			
			if (PsvConfig.DPrintLogEnabled && (!string.IsNullOrEmpty(q("chkFirmwareUpgrade")) || bFirmwareUpgradeFromQueryString))
			{
				// For the MC560 model a text file shipped in the Data folder is shown, if it
				// exists; other models get the IP filtering checkbox instead.
				if (this.sModel == "MC560")
				{
					string filepath = PsvConfig.TargetDirectory + @"\Data\MC560_CU_FW_update.txt";
					if (File.Exists(filepath))
					{
						string diclosure = Port9100.ReadTextFile(filepath);
						w("<pre>" + diclosure +"</pre>");
					}
				}
				else
				{
					w("<div  id='divIPFiltering' style='display:block'><p>Enable IP Filtering: <input type='checkbox' name='chkIPFiltering' value='EnableIPFiltering'></div>");
				}
			}
			w("<p>");
			w("<input type='submit' class='menubutton' value='  " + StringName(1711) + "  '>");

			// Do not display the schedule button in Ez editions or in public mode
			if (Edition != "ez" && !bPublic)
			{
				w("<br/><br/><INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"  " + base.StringName(1478) + "\" onClick='document.forms[1].action=\"Schedule.aspx\"; document.forms[1].mode.value=\"add\"; document.forms[1].submit();'>");
				w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + base.StringName(1791) + "\" onClick='window.location.href=\"Distrib.aspx?mode=logs&actiontype=7\"'>");
			}
			w("</form>");
		}


		/// <summary>
		/// Looks up a "PSV" string in the current language; step 1 uses it for the default include
		/// and exclude keyword lists.
		/// </summary>
		protected String localS(String sId)
		{
			return PSVCore.Apps.Strings.String("PSV", sId, PsvConfig.GetLanguageId());
		}
		/// <summary>
		/// A MasterFilter query value, even an empty one, replaces the session value, and an empty
		/// value turns public mode off; without the parameter the session value persists. For
		/// example, ?MasterFilter=abc makes later plain requests stay public with filter "abc".
		/// </summary>
		void ShowThisPageHeader()
		{
			string masterFilter = Request.QueryString["MasterFilter"];
			if (masterFilter != null)
			{
				sMasterFilter = masterFilter.Trim();
				Session["DPrint:MasterFilter"] = sMasterFilter;
			}
			else
				sMasterFilter = (string)Session["DPrint:MasterFilter"];
			bPublic = !string.IsNullOrEmpty(sMasterFilter);
			if (!bPublic)
				ShowPageHeader(1879);
			else
				ShowHeaderNomenu(base.StringName(1879), "icons/uploadpf.gif", "http://images.customer.example/Images/siteheader/logo.gif");
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			TryCatch(delegate {
				ProcessRequest(); 
			});
		}

		void ProcessRequest()
		{
			// Buffered, immediately expiring output; the long script timeout allows for slow sends
			// in step 3.
			Response.Buffer = true;
			Response.Expires = -1;
			// Increase the script timeout for sending files.
			Server.ScriptTimeout = 1000;
			sFolderPath = Server.MapPath(UPLOAD_FOLDER);

			mode = RequestStr("mode");
			if ("deletefile" == mode)
			{
				try
				{
					if (PsvConfig.DPrintLogEnabled)
					{
						int iFileID = 0;
						int.TryParse(RequestStr("fileID"), out iFileID);
						if (0 < iFileID)
						{
							OBTAVEL.Common.Database.Tables.DPrintFile.DeleteFile(iFileID);
						}
					}
					else
					{
						filename = RequestStr("filename");
						if ("" != filename)
						{
							// The base path gets exactly one trailing separator, so a sibling
							// folder such as "upload2" cannot pass the prefix test.
							string sBaseFolder = Path.GetFullPath(sFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
							// GetFullPath resolves ".." segments before the check; e.g.
							// "..\web.config" resolves outside the upload folder, fails StartsWith
							// and throws instead of deleting.
							filename = Path.GetFullPath(sFolderPath + "\\" + filename.Trim());
							if (!filename.StartsWith(sBaseFolder, StringComparison.OrdinalIgnoreCase))
								throw new UnauthorizedAccessException("Access to the path is denied.");
							File.Delete(filename);
						}
					}
				}
				catch (Exception ex)
				{
					TraceUtil.LogError(ex);
					ShowThisPageHeader();
					wError(ex);
					return;
				}
				// Clearing mode makes the page fall through to step 1, which lists the remaining
				// files.
				mode = "";
			}
			else if (mode == N.addressList)
			{
				if (!AddressList()) 
					return;
				mode = "";
			}

			bFilterFiles = !string.IsNullOrEmpty(q("cmdFilterFiles"));
			bShowAllFiles = !string.IsNullOrEmpty(q("cmdShowAllFiles"));
			bSelectAllFiles = !string.IsNullOrEmpty(q("cmdSelectAllFiles"));
			bPDF2PRN = !string.IsNullOrEmpty(q("cmdPDF2PRN"));
			// Any step-1 button overrides the posted mode, because ShowPrinterGroups writes a
			// hidden mode=select into the same form and only the Next button should reach step 2.
			if (bFilterFiles || bShowAllFiles || bSelectAllFiles || bPDF2PRN)
				mode = "";
			if ("" == mode)
			{
				ShowStep1_FilesAndPrinterGroup();
			}
			else if ("select" == mode)
			{
				ShowStep2_Printers();
			}
			else if ("send" == mode || "schedule" == mode)
			{
				ShowStep3_SendFiles();
			}
			// Written on every path, including early returns from the steps.
			w("</body></html>");
		}

		/// <summary>
		/// Step 1: lists the files in the upload folder as checkboxes, plus the filter controls,
		/// printer choices and options that step 2 reads.
		/// </summary>
		private void ShowStep1_FilesAndPrinterGroup()
		{
			ShowThisPageHeader();
		
			w("<form action='DPrint.aspx' method='post'>");

			string s880 = null, s881 = null;
			GetString(1701, ref s880, ref s881);
			
			if (!bPublic) {
				w("<br>&gt;&gt; <a href='DPrintUpload.aspx'><b>" + s880 + "</b></a>");
			}

			w(" | <a href='DPrint.aspx?mode=addressList'><b>Address List</b></a> | <br>");


			// Show all and Select all blank the filter box, so the next listing is unfiltered
			// except for the master filter.
			string sFileFilter = (bShowAllFiles || bSelectAllFiles) ? "" : q("FileFilter");
			// Public mode always filters on the master filter; typed filter terms are split on
			// spaces. For example, master "abc" with "duplex tray2" gives three terms that each
			// must match.
			bFilter = bPublic || bFilterFiles;
			if (bFilter)
			{
				lsFilter = new List<string>();
				if (bPublic)
					lsFilter.Add(sMasterFilter);
				if (bFilterFiles)
				{
					string[] asFilter = sFileFilter.Split(' ');
					foreach (string sf in asFilter)
						if (!string.IsNullOrEmpty(sf))
							lsFilter.Add(sf);
				}
			}

			if (bPublic)
			{
				w("<br>" + StringName(3662) + ": " + sMasterFilter);
			}
			w("<br>" + StringName(3663) + ": <input type=text size=20 name='FileFilter' value='" + sFileFilter + "'>"
				+ " <input type='submit' class='menubutton' name='cmdFilterFiles' value='" + StringName(DDK.FilterFiles) + "'>"
				+ " <input type='submit' class='menubutton' name='cmdShowAllFiles' value='" + StringName(DDK.ShowAllFiles) + "'>"
				+ " <input type='submit' class='menubutton' name='cmdSelectAllFiles' value='" + StringName(DDK.SelectAllFiles) + "'>"
				+ (PRNHeaders.PrinterHeadersExists() ? " <input type='submit' class='menubutton' name='cmdPDF2PRN' value='PDF =&gt; PRN'>" : "")
			);

			w("<br><table bgcolor='gray' cellspacing='1' cellpadding='2'>");
			w("<tr bgcolor='#e0e0e0'><th align='center'>" + StringName(831) + "</th>" // Name
				+ "<th>" + StringName(1702) + "</th><th>" + StringName(1703) + "</th><th>" + StringName(1704) + "</th>" + (!bPublic ? "<th>" + StringName(1705) + "</th>" : "")+"</tr>");

			// The converter object must exist before the file loop, because ShowFile calls PDF2PRN
			// for each listed file.
			if (bPDF2PRN)
			{
				w("<p>" + StringName(3664) + " => " + StringName(3665) + ": " + StringName(3667));
				oPrnHeaders = new PRNHeaders();
			}
			int n = 0;

			// This is a snapshot, so .prn files created during this listing only appear on the
			// next one.
			string[] dirs = Directory.GetFiles(sFolderPath);

			int iUserID = 0;
			int.TryParse(this.iU_ID, out iUserID);

			foreach (string dir in dirs)
			{
				int iFileID = 0;
				// With logging, only files with a database ID for the current user are shown, and
				// subfolders are not scanned.
				if (PsvConfig.DPrintLogEnabled)
				{
					iFileID = OBTAVEL.Common.Database.Tables.DPrintFile.GetFileIDFromDB(iUserID, dir);
					if (0 < iFileID)
						if (ShowFile("", dir, iFileID))
							n++;
				}
				else if (ShowFile("", dir, iFileID))
					n++;
			}
			// Without logging, one level of subfolders is listed, and their files are shown as
			// "folder/name".
			if (!PsvConfig.DPrintLogEnabled)
				foreach (string dir in Directory.GetDirectories(sFolderPath))
				{
					string folderName = new DirectoryInfo(dir).Name;
					foreach (string file in Directory.GetFiles(dir))
						if (ShowFile(folderName, file, 0))
							n++;
				}
			w("</table>");

			if (!bPublic)
				w("<p><b>" + s881 + " Selected print files should be of same type.</b></p>");

			// The group list and the hidden mode=select are only written when a file was listed;
			// otherwise Next posts no mode and step 1 is shown again.
			if (n > 0)
				ShowPrinterGroups();
			if (PsvConfig.DPrintLogEnabled && n > 0)
				ShowCUVersion();


			if (PsvConfig.DPrintLogEnabled)
				w("<p><input type='checkbox' name='chkNoDuplicate' value='NoDuplicate'> " + StringName(DDK.NoDuplicateWithinSameFile));

			if (PsvConfig.Edition == "ent")
			{
				wDistance(4);
				w("<input type='checkbox' name='chkFirmwareUpgrade' value='FirmwareUpgrade'> " + StringName(DDK.FirmwareUpgradeConfiguration));
			}

			// The checkbox is pre-checked whenever the session holds an address list.
			if (!string.IsNullOrEmpty((string)Session[N.sessionAddressList]))
			{
				wDistance(4);
				w("<input type='checkbox' name='"+N.chkAddressList+"' checked>Use Address List");
			}

			w("<p>" + StringName(DDK.Include_printers_which_have_all_CSV_keywords_in_Status) + ": <input type='textbox' name='txtIncludeStatus' size=50 value='" + localS("DPrint_Include_List") + "' >");
			w("<p>" + StringName(DDK.Exclude_printers_which_contain_one_or_more_of_CSV_keywords_in_Status) + ": <input type='textbox' name='txtExcludeStatus' size=50 value='" + localS("DPrint_Exclude_List") + "' >");
			w("<p>");

			// Show Upload history button
			if (PsvConfig.DPrintLogEnabled)
			{
				wButtonLink(3761);
			}
			w("<input type='submit' class='menubutton' name='cmdNext' value='" + StringName(1708) + "'>");
			w("</form>");
		}

		/// <summary>
		/// Fills the "Version" dropdown with the distinct non-empty values that VarValQ returns for
		/// id 429 across the printers, after an empty first option. The printer set is the root
		/// group for logged-in users, or the requester's subnet in public mode, using the same
		/// prefix rule as step 2.
		/// </summary>
		private void ShowCUVersion()
		{
			// Get printer list
			PSVPrinter plist;
			if (!bPublic)
			{
				plist = dPSV.GetPrinter(0);
			}
			else
			{
				plist = new PSVPrinter(1);
				string sRequestorIP = Request.UserHostAddress;
				if (sRequestorIP == "127.0.0.1" && Dns.GetHostByName(Dns.GetHostName()).AddressList.Length > 0)
				{
					IPAddress oIPaddr = new IPAddress(Dns.GetHostByName(Dns.GetHostName()).AddressList[0].Address);
					sRequestorIP = oIPaddr.ToString();
				}
				w("<p>" + StringName(3671) + ": " + sRequestorIP);

				int iLastDotPos = sRequestorIP.LastIndexOf('.');
				string sAddressPrefix = sRequestorIP.Substring(0, iLastDotPos + 1);
				foreach (PSVPrinter pd in dPSV.AllPrintDevices)
				{
					if (pd.Address.StartsWith(sAddressPrefix))
						plist.Printers[pd.P_ID] = pd;
				}
			}
			System.Collections.Generic.List<string> cuList = new System.Collections.Generic.List<string>();
			foreach (PSVPrinter p in plist.Printers.Values)
			{
				string sCU = this.VarValQ(p.P_ID, 429);
				if (!string.IsNullOrEmpty(sCU))
				{
					if (!cuList.Contains(sCU))
						cuList.Add(sCU);
				}
			}

			w(StringName(DDK.CU_Change) + ": <select name='Version'>" + "<option value=''></option>");
			foreach (string f in cuList)
			{
				w("<option value='" + f + "' > " + f + " </option>");
			}
			w("</select>");
		}


		/// <summary>
		/// Writes one table row and returns true when the file qualifies; the caller counts these
		/// rows. Dot files, extensions other than .txt/.prn/.pdf/.pjl, and names failing any filter
		/// term are skipped, and any exception is logged and the file is skipped.
		/// </summary>
		bool ShowFile(string sFolderName, string sFilePath, int iFileID)
		{
			try
			{
				FileInfo fi = new FileInfo(sFilePath);
				string sName = fi.Name;
				if (sName.StartsWith("."))
					return false;
				if (!sName.EndsWith(".txt", StringComparison.InvariantCultureIgnoreCase) && !sName.EndsWith(".prn", StringComparison.InvariantCultureIgnoreCase) && !sName.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase) && !sName.EndsWith(".pjl", StringComparison.InvariantCultureIgnoreCase))
					return false;
				if (bFilter)
				{
					foreach (string sf in lsFilter)
						if (sName.IndexOf(sf, StringComparison.InvariantCultureIgnoreCase) < 0 && sFolderName.IndexOf(sf, StringComparison.InvariantCultureIgnoreCase) < 0)
							return false;
				}
				if (bPDF2PRN)
					PDF2PRN(sFilePath, sName);
				w("<tr bgcolor='white'><td align='center'>");
				string s = (sFolderName != "" ? sFolderName + "/" : "") + sName;
				
				// With a database ID the checkbox value is that ID, otherwise the relative path,
				// so step 3 receives IDs or names depending on DPrintLogEnabled.
				if(0 < iFileID)
					w("<input type='checkbox' name='filenames' value=\"" + iFileID.ToString() + "\"");
				else
					w("<input type='checkbox' name='filenames' value=\""+s+"\"");
				if (bFilterFiles || bSelectAllFiles)
					w(" checked");
				w(">");
				// The test is on ".pdf" or ".txt" anywhere in the name, so only those files get a
				// view link into the upload URL.
				if (sName.IndexOf(".pdf", StringComparison.InvariantCultureIgnoreCase) >= 0 || sName.IndexOf(".txt", StringComparison.InvariantCultureIgnoreCase) >= 0)
					w("<a href='" + this.UPLOAD_FOLDER + "/" + s + "' title='view file in a new window' target='_blank'>" + s + "</a>");
				else
					w(s);
				w("</b></td><td align='right'>" + fi.Length + " B</td><td>" + fi.CreationTime + "</td>");
				// Delete links are only shown to non-public users; they carry the ID or the
				// relative path that the "deletefile" mode expects.
				if (0 < iFileID)
				{
					if (!bPublic)
						w("<td align='center'><a href=\"DPrint.aspx?mode=deletefile&fileID=" + iFileID.ToString() + "\" title='" + StringName(1706) + "'><img src='icons/trashcan.gif' border='0'></a></td>");
				}
				else if (!bPublic)
					w("<td align='center'><a href=\"DPrint.aspx?mode=deletefile&filename=" + s + "\" title='" + StringName(1706) + "'><img src='icons/trashcan.gif' border='0'></a></td>");
				w("</tr>");
				return true;
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
				return false;
			}
		}

		/// <summary>
		/// Only ".pdf" files are converted, and the .prn is always written in the top upload
		/// folder, next to files in the root. For example, "report-duplex-tray2.pdf" gives
		/// "report-duplex-tray2.prn" with bDuplex true and sTray "tray2"; when several tray tags
		/// occur, the highest number wins.
		/// </summary>
		void PDF2PRN(string sFilePath, string sFileName)
		{
			string sFileExtLow = Path.GetExtension(sFileName).ToLower();
			if ( sFileExtLow != ".pdf") // assuming it's a pdf file for now
				return;

			string sPRNFileName = sFileName.Substring(0, sFileName.Length - 4) + ".prn";
			string sPRNFilePath = sFolderPath + "\\" + sPRNFileName;
			// An existing .prn is never replaced, so a second conversion run skips already
			// converted files.
			if (File.Exists(sPRNFilePath)) // don't overwrite an existing, maybe user modified file
				return;
			bool bDuplex = sPRNFilePath.IndexOf("-duplex", StringComparison.InvariantCultureIgnoreCase) > 0;
			string sTray = null;
			for (int i = 1; i < 5; i++)
			{
				string sT = "tray" + i;
				if (sPRNFilePath.IndexOf("-" + sT, StringComparison.InvariantCultureIgnoreCase) > 0)
					sTray = sT;
			}

			w("<li>" + sPRNFileName + " ... ");
			try
			{
				this.oPrnHeaders.AddOptionsHeader(sFileName, sFilePath, sPRNFilePath, bDuplex, sTray);
				w(base.StringName(1704));
			}
			catch (System.Exception e)
			{
				TraceUtil.LogError(e);
				w(base.StringName(1149) + ": " + e.Message);
			}
		}

		/// <summary>
		/// Writes the hidden mode=select that moves the step-1 form to step 2, the group list for
		/// logged-in users, and a model dropdown built from the distinct models in the Printer
		/// table, filtered by type and status plus Engine.RSIDCONDITION.
		/// </summary>
		private void ShowPrinterGroups()
		{
			w("<input type='hidden' name='mode' value='select'>");
			if (!bPublic)
			{
				w("<p><table cellspacing='10'>");
				w("<b>" + StringName(1707) + "</b><br>"); // Printer Group
				w(HtmlSelect_PrinterGroups("GroupP_ID"));
			}
			string cmd = "SELECT Distinct [Model] FROM [Printer] WHERE [Type]=0  AND [Status]=0 " + Engine.RSIDCONDITION + " ORDER  BY [Model]";
			using (OBTAVEL.Common.PSVDB db = NewPSVDB())
			{
				w("<p>Printer Model: <select name='Model'>");
				w("<option value=''></option>");
				db.db.GetReader(cmd);
				while (db.db.Read())
				{
					string s = db.db.ReadStrE("Model");

					// In public mode one fixed model is preselected; otherwise the empty option
					// stays the default.
					w("<option value='" +s +"'" + (bPublic && s== "ES3640e GA" ? " selected" : "") + ">" +s +"</option>");
				}
				w("</select>");
			}
		}
		/// <summary>
		/// The list box shows at most 10 rows; for example 3 options give size 3, and 25 give size
		/// 10.
		/// </summary>
		public string HtmlSelect_PrinterGroups(string name)
		{
			StringBuilder sbOptions = new StringBuilder();
			PSVPrinter pGroup = dPSV.GetPrinter(0);
			int iTotalOptions = HtmlOption_Subgroup(pGroup, 0, sbOptions);

			int iListSize = (iTotalOptions < 10) ? iTotalOptions : 10;
			StringBuilder sb = new StringBuilder( "<select  size='" + iListSize + "' name='" + name + "'>");
			sb.Append(sbOptions);
			sb.Append("</select>");
			return sb.ToString();
		}

		/// <summary>
		/// Recursively writes one option per group that has printers, indenting six spaces per
		/// level, and returns how many options it wrote. A group with no printers writes nothing,
		/// and its subgroups are not visited; the root group (P_ID 0) is preselected.
		/// </summary>
		private int HtmlOption_Subgroup(PSVPrinter pGroup, int iLevel, StringBuilder sb)
		{
			int iTotalOptions = pGroup.Printers.Count;
			int iTotalAdd = 0;
			if (iTotalOptions > 0)
			{
				sb.Append("<option ");
				if (pGroup.P_ID == 0)
					sb.Append(" selected ");

				sb.Append(" value='" + pGroup.P_ID + "'>");
				for (int i = 1; i <= iLevel; i++)
					sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
				sb.Append(pGroup.Name + ", " + pGroup.Location); // PrinterGroup  Name
				sb.Append(" (" + iTotalOptions + " ");
				sb.Append((iTotalOptions > 1) ? "printers" : "printer");
				sb.Append(")");
				sb.Append("</option>");
                iTotalAdd++;
				foreach (PSVPrinter sg in pGroup.alSubGroups)
				{
					iTotalAdd += HtmlOption_Subgroup(sg, iLevel + 1, sb);
				}
			}
			return iTotalAdd;
		}


		/// <summary>
		/// Passed to DPrinting as its condition callback; an unknown printer ID fails the condition
		/// instead of throwing.
		/// </summary>
		private bool CheckCondition3(int P_ID, string Address, int condition)
		{
			PSVPrinter p = dPSV.GetPrinter(P_ID);
			if (p == null)
				return false;
			return CheckCond(p, condition);
		}

		public void ShowError(string msg)
		{

			w("<p><font color='red'><b>" + msg + "</b></font>");

		}
		public void ShowContinueLink()
		{

			w("<p>&gt;&gt; <a href='DPrint.aspx'><b>" + StringName(1723) + "</b></a>");

		}


		/// <summary>
		/// Counts the hyphen-separated name parts after the first one, skipping copies, duplex and
		/// tabloid parts, and renders a checked box per tag with its count. For example,
		/// "a-red-duplex.prn" and "b-red.prn" give red(2).
		/// </summary>
		void ShowTags(string[] asFiles)
		{
			SortedDictionary<string, int> dTags = new SortedDictionary<string, int>();
			foreach (string sFile in asFiles)
			{
				int i1 = sFile.LastIndexOf('\\') + 1;
				int i2 = sFile.LastIndexOf('.');
				string sName = sFile.Substring(i1, i2 - i1);
				string[] asNameParts = sName.Split('-');
				for (int i = 1; i < asNameParts.Length; i++)
				{
					string sTag = asNameParts[i];
					if (sTag.IndexOf("copies") < 0 && sTag.IndexOf("duplex") < 0 && sTag.IndexOf("tabloid") < 0)
					{
						if (dTags.ContainsKey(sTag))
							dTags[sTag] = dTags[sTag] + 1;
						else
							dTags[sTag] = 1;
					}
				}
			}
			foreach (KeyValuePair<string, int> kvp in dTags)
			{
				w("<input type=checkbox name='tag_" + kvp.Key + "'");
				w(" checked");
				w(">" + kvp.Key + "(" + kvp.Value + ")");
			}
		}

		/// <summary>
		/// The script hides every option panel and then shows the ones for the chosen protocol; the
		/// IP filtering panel is only rendered on some paths, hence its null checks.
		/// </summary>
		private void RenderScriptForProtocolChange()
		{
			this.w("<script type='text/javascript'>");
			this.w("function ProtocolChange(){");
			this.w(" var selected = document.getElementById('selProtocol');");
			this.w(" var timeout =  document.getElementById('Timeout');");
			this.w(" var queue = document.getElementById('Queue'); ");
			this.w(" var divBufferSize = document.getElementById('divBufferSize'); ");
			this.w(" var divMaxThreads = document.getElementById('divMaxThreads'); ");
			this.w(" var divIPFiltering = document.getElementById('divIPFiltering'); ");
			this.w(" timeout.style.display = 'none';");
			this.w(" queue.style.display = 'none';");
			this.w(" divBufferSize.style.display = 'none';");
			this.w(" divMaxThreads.style.display = 'none';");
			this.w(" if (divIPFiltering != null) divIPFiltering.style.display = 'none';");
			this.w(" if ( selected.value == 'FTP'){");
			this.w(" timeout.style.display = 'block';");
			this.w(" }");
			this.w(" if ( selected.value == 'LPR'){");
			this.w(" queue.style.display = 'block';");
			this.w(" }");
			this.w(" if ( selected.value == 'P9100'){");
			this.w(" divBufferSize.style.display = 'block';");
			this.w(" divMaxThreads.style.display = 'block';");
			this.w(" if (divIPFiltering != null){divIPFiltering.style.display = 'block';}");
			this.w(" }");
			this.w("}");
			this.w("</script>");
		}
		/// <summary>
		/// Step 3 serves both an interactive post and a scheduled run; a scheduled run takes the
		/// folder from the request and writes no page header.
		/// </summary>
		private void ShowStep3_SendFiles()
		{
			try
			{
				// called by both, end user or a schedule
				bool bScheduled =  mode == "schedule";

				if (mode != "schedule")
				{
					ShowThisPageHeader();
					// Flushing sends the header before the long send, so the user sees the page
					// while files go out.
					Response.Flush();
				}
				else
				{
					sFolderPath = RequestStr("folderpath").Trim();
				}

				filenames = RequestStr("filenames").Trim();
				if ("" == filenames)
				{
					ShowError(StringName(1714));
					ShowContinueLink();
					return;
				}
				string sP_IDs = RequestStr("p_id").Trim();
				string sPIDs = sP_IDs;
				bool bFirmwareChanges = !string.IsNullOrEmpty(RequestStr("chkFirmwareUpgrade"));
				// Status keyword filtering and the no-duplicate rule are applied only to scheduled
				// runs; interactive runs keep the posted printer IDs.
				if (bScheduled)
				{
					string[] asIncludeStatus = qsa("txtIncludeStatus");
					string[] asExcludeStatus = qsa("txtExcludeStatus");
					bool bNoDuplicate = !string.IsNullOrEmpty(RequestStr("chkNoDuplicate"));
					sPIDs = DPrinting_Filter.FilterPrinters(asIncludeStatus, asExcludeStatus, filenames, w, dPSV, bNoDuplicate, sP_IDs);
				}

				if (sPIDs == "")
				{
					if (bScheduled)
						w(StringName(DDK.AProblemOccurredSchedulingTask_UnableToLocateAnyPrinter));
					else
					{
						ShowError(StringName(1715));
						ShowContinueLink();
					}
					return;
				}
				int timeout;
				string sTimeout = Request["timeout"];
				// A missing or non-numeric timeout falls back to 60 seconds.
				if (!int.TryParse(sTimeout, out timeout))
					timeout = 60;

				Engine.ProgBarSet("0", "center", true);
				DPrinting actPrint = new DPrinting(DataDict /*dDD*/, PageBase.SafeCInt(iLanguageId,11) /*iLangID*/, new DPrinting.CheckConditionDelegate(CheckCondition3));
				actPrint.wEvent += wf;
				actPrint.sLPRqueue = q("LPRqueue");
				actPrint.sProtocol = q("protocol");
				actPrint.timeout = timeout;
				bool bIsSchedule = "schedule" == mode;
				// Scheduled runs get no UI output object, so MainLoop receives null and no
				// progress script is written.
				IDPrintOutput oOutput = bIsSchedule ? null : new DPrinting_UI(wf);
                if(oOutput != null)
					oOutput.InsertProgressScript();

				// These defaults also apply to LPR, since the posted values are only parsed for
				// P9100.
				int iBufferSize = 10000;
				int iMaxThreads = 5;

				bool bCheckIPFiltering = !string.IsNullOrEmpty(q("chkIPFiltering"));
				if (actPrint.sProtocol == "P9100")
				{
					string sBufferSize = q("BufferSize");
					if (!int.TryParse(sBufferSize, out iBufferSize)) // just ignore and use default
						iBufferSize = 10000;

					string sMaxThreads = q("MaxThreads");
					if (!int.TryParse(sMaxThreads, out iMaxThreads)) // just ignore and use default
						iMaxThreads = 5;
				}
				string sResult = String.Empty;
				// Only the MainLoop path uses the filtered sPIDs; SendFiles receives the posted
				// p_id value as it came in.
				if (!PsvConfig.DPrintLogEnabled || actPrint.sProtocol == "FTP")
				{
					sResult = actPrint.SendFiles(sP_IDs, filenames, timeout, false /*bContinuePage*/, bIsSchedule, 0, sFolderPath);
				}
				else
				{
					 sResult = DPrinting_Controller.MainLoop(dPSV, actPrint.sProtocol, sPIDs, filenames, actPrint.sLPRqueue, timeout, iBufferSize, iMaxThreads, bFirmwareChanges, bCheckIPFiltering, oOutput);
				}

				// Interactive runs end with the history button (with logging) and the continue
				// link; scheduled runs write the send result text instead.
				if (!bIsSchedule)
				{
					if (PsvConfig.DPrintLogEnabled)
					{
						w("<p>");
						wButtonLink(3761);
					}
                    ShowContinueLink();
				}
				else
					w(sResult);
				Engine.ProgBarHide();
				w("<p><hr size='1'>" + BrandAppName + ", " + System.DateTime.Now);
			}
			catch (System.Exception ex) // some global catch
			{
				// Any failure during sending is shown as its message and logged, so the page still
				// finishes with its closing tags.
				w(ex.Message);
				TraceUtil.LogError(ex);
			}
		}
	}
}
