/*
 * Builds a printing-usage report for one device or a printer group over a date window, and outputs
 * it as an HTML page, an Excel download, a CSV/TSV download, or an emailed HTML attachment.
 * Page_Load reads the request into fields, then shows the form, renders the report, or mails it.
 * MakeReport settles the date window, ProcessData runs GetUsage for each selected device and
 * counter key to sum daily usage into string-keyed sorted dictionaries, and FormatReport turns
 * those dictionaries into tables through either the HTML writers or the delimited writers. All
 * report text goes into the shared StringBuilder sb, which MakeReport creates before any wb*
 * writer runs.
 */
using System;
using Wutil = OBTAVEL.Web.Wutil;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Net.Mime;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Data;
using PSVCore.Web;
using OBTAVEL.DataDict;
using System.Linq;

namespace OBTAVEL.Web
{
	/*
	 * Public methods used by SubscriptionEmailService
	 *	static public Dictionary<string, string> GetViews()
	 *   public static string GetQueryString()
	 */

	public class PrintingReport : PageBase4
	{
		public static string sBgColor = "#f0f0f0";
		private string sASPX = "PrintingReport.aspx";
		/// <summary>
		/// When a mono printer has no value under keyOkiMonoPages, GetValue shows its keyTotalPages
		/// value in that column instead.
		/// </summary>
		private const int keyOkiMonoPages = 1694;
		private const int keyTotalPages = 342;

		//interface
		private int iRS_ID;
		/// <summary>
		/// Set whenever a Schedule parameter is present; scheduled runs skip the form dates and
		/// report the last noofunits months.
		/// </summary>
		private bool bScheduled;
		private string pr_interval;
		private string sFormat;
		private DateTime? dtnFromDate, dtnToDate;
		private bool bShowDevicesUsage, bShowTotal, bShowAverageDayUsed, bShowAverageCalendarDay, bShowHistogram, bExcel, bReloadCache, bShowGroupsTotal, bArchivedDeleted;

		//internal
		private int[] _aCounterKeys;
		/// <summary>
		/// Scale factor for the averages: GetUsage stores averages multiplied by it, and
		/// FormatReport divides by it again when displaying.
		/// </summary>
		private int precision = 10;
		private StringBuilder sb;
		/// <summary>
		/// Per-request caches for month names and for printer property values, filled lazily by
		/// MonthName and VarVal.
		/// </summary>
		private SortedDictionary<string, string> dMonth2Name;
		private SortedDictionary<string, string> dVarVal;
		/// <summary>
		/// All keyed by Item.GetIntervalKey strings, where P_ID 0 means the all-device total and
		/// dInterval2GroupTotal uses the parent group's P_ID; ProcessData allocates each one only
		/// when its show flag needs it, so the others stay null.
		/// </summary>
		private SortedDictionary<string, int> dInterval2Total, dInterval2GroupTotal, dInterval2CountDaysUsed, dInterval2AverageDayUsed, dInterval2CountCalendarDays, dInterval2AverageCalendarDay;
		/// <summary>
		/// Only an unscheduled request in web format counts as interactive; that case alone gets a
		/// progress tracker and the device count written straight to the page.
		/// </summary>
		private bool IsInteractive => !bScheduled && sFormat == "web";
		
		protected void Page_Load(object sender, EventArgs e)
		{
			// Any exception from the steps below, including the client-disconnected one thrown in
			// ProcessData, ends up in this TryCatch wrapper.
			TryCatch(() => 
			{	
				ReadRequest();						
				//choice	Description																	What to do
				// 1. Show report link			User clicks link email											Show report
				// 2. Schedule CGI 'show'		Windows service sends email with report, http for csv/excel		Show report
				// 3. CGI with show param		If email/create report schedule, just invoke the cgi report 	Show report 
				// 4. CGI with show 			IE shows it, when download selected,  							Show report
				//		Not scheduled, f=csv/tsv/excel                                                  Show report	
				// 5. Just open the form 		IE shows empty form, want to download report 					Show form only
				// 6. Send Eamil, schedule		CGI, Submit by form's eamil button, or print schedule email		Sends email
				//
				bool bShow = bq("cmdShow");
				
				// && binds tighter than ||, so a scheduled request always renders the report,
				// whatever its format, and a Show click renders at once only for excel, csv or
				// tsv.
				if (bShow && (sFormat == "excel" || sFormat == "csv" || sFormat == "tsv") || bScheduled)
				{//2.(scheduled)	3. (bt) 4. (anchor.excel)
					ShowReport();
				}
				else if (bq("cmdSendEmail"))
				{//6. send email
					SendEmail();
				}
				else
				{	//5. from nav menu (not scheduled), or IE (not scheduled).
					// For web format the form is drawn first and, when Show was pressed, the
					// report follows below it on the same page.
					ShowPageHeader(4390);
					ShowForm();
					//1. Show report link
					if (bShow)
					{
						ShowReport();
					}
				}
			});
		}


		/// <summary>
		/// Copies request values into the fields that the rest of the page reads; Page_Load calls
		/// it before any other step.
		/// </summary>
		private void ReadRequest()
		{
			int iRS_ID_New = 0;
			int.TryParse(q("RemoteSite"), out iRS_ID_New);
			int.TryParse(q("rs_id"), out iRS_ID);
			// RemoteSite is the hidden field holding the site the form was drawn for, and rs_id is
			// the site now chosen; when they differ, the earlier group choice belongs to another
			// site and is cleared.
			if (iRS_ID_New != iRS_ID)
			{//group list depends on which site is selected
				iSelectedGroupP_ID = 0;
			}
			else
			{ //chooses only those when comes from content mode=report link click on a specific device/groug, when rs_id matches
				int.TryParse(q("PrnGrp"), out iSelectedGroupP_ID);
			}
			
			bScheduled = !String.IsNullOrEmpty(RequestStr("Schedule"));
			pr_interval = q("pr_interval");
			bDebug = qs("debug").EqInv("true");
			sFormat = q("format", "web");
			bExcel = sFormat == "excel";
			
			// With no FromDate parameter, the value passed here is January 1 of the current year.
			dtnFromDate = qdt("FromDate", new DateTime(DateTime.Now.Year, 1, 1)); // else use dtnFromDate(NULL)
			dtnToDate = qdt("ToDate");
			bShowDevicesUsage = bq("showDevicesUsage");
			bShowTotal = bq("showTotal");
			bShowAverageDayUsed = bq("showAverageDayUsed");
			bShowAverageCalendarDay = bq("showAverageCalendarDay");
			// The histogram bars are images, so they are turned off for Excel output.
			bShowHistogram = bq("showHistogram") && !bExcel;
			bReloadCache = bq("reloadCache");
			bArchivedDeleted = q(Names.filterState)==Names.allPlusDeleted;
			bShowGroupsTotal = bq(Names.showGroupsTotal);
		}

		private void ShowForm()
		{
			String sFormName = "form1";

			// The form posts back to this same page, so the next request passes through
			// ReadRequest and Page_Load again.
			w("<form method=post name=" + sFormName + " action=" + sASPX + ">");
			if (bDebug)
			{
				w("Debug: <input type=checkbox name=debug value=true checked>");
			}
			wPrintingReportFormFields(sFormName, iRS_ID, false);
			w("<tr bgcolor=" + sBgColor + "><td>");
			w(StringName(1223) + ":");
			w("<td>" + StringName(1382) + " (including):");
			PrintCalendarField("FromDate", DateTimeUtil.DateString(dtnFromDate), sFormName);
			w(" " + StringName(1383) + " (" + StringName(4587) + "):");
			PrintCalendarField("ToDate", DateTimeUtil.DateString(dtnToDate), sFormName);
			w(Wutil.HtmlCheckbox("reloadCache", bReloadCache, false) + "Reload Cache");
			w("");
			w("<input type=submit name=cmdShow value=' " + StringName(720) + " ' class='menubutton'>"); //Show Report
			w("</td></tr></table>");
			wKeyLink(3384);	//Report Properties
			w(": ");
			foreach (int key in PsvConfig.ReportProperties)
				w(StringName(key) + "; ");
			w("<p>");

			//emailto and Send Email button
			ShowSendEmailSelect(sASPX);

			//Schedule button
			if (Edition.EqInv("ez")==false)
			{
				w(" <INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;&nbsp;" + SN(1478)
					/*Schedule*/ + "\" onClick='window.location.href=\"Schedule.aspx?type=" + 4390 + "\"'>");
				w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + StringName(1791)
					/*Logs*/ + "\" onClick='window.location.href=\"ScheduleLogs.aspx?mode=logs&filter=none\"'>");
			}
			// Records the site the form was built for, which ReadRequest compares with rs_id on
			// the next post.
			w("\r\n<input type='hidden' name='RemoteSite' value='" + iRS_ID + "'>");
			w("</form>");
		}


		/// <summary>
		/// Writes the remote-site dropdown under the name rs_id, preselecting the current iRS_ID.
		/// </summary>
		private void ShowRemoteSitesDropDown(string strFormName)
		{
			using (var pdb = EditionOption.Current.GetPsvDatabase())
				w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb, "rs_id", strFormName, StringName(1882), StringName(1881), "", "right"));
		}
		#region Report Code

		//Names in QueryString
		public class Names
		{
			/// <summary>
			/// Query-string names shared by ReadRequest, GetSeletedDevices and the form fields, so
			/// reading and writing use the same spelling.
			/// </summary>
			public const string filterState = "filterState";
			public const string allPlusDeleted = "allPlusDeleted";
			public const string showGroupsTotal = "showGroupsTotal";
		}

		/// <summary>
		/// One parsed dictionary key; the constructor expects the five colon-separated parts built
		/// by GetIntervalKey, and int.Parse throws if the P_ID or key part is not numeric.
		/// </summary>
		private class Item
		{
			public string sYear;
			public string sMonth;
			public string sDay;
			public int iP_ID;
			public int iKey;
			public Item(string key)
			{
				string[] a = key.Split(':');
				sYear = a[0];
				sMonth = a[1];
				sDay = a[2];
				string sP_ID = a[3];
				string sKey = a[4];
				iP_ID = int.Parse(sP_ID);
				iKey = int.Parse(sKey);
			}
			/// <summary>
			/// Zero padding makes the SortedDictionary string order follow year, month, day, then
			/// P_ID; for example year 7, month 3, day 0, P_ID 42, key 1694 gives
			/// "0007:03:00:00042:1694". Monthly intervals always pass day 0.
			/// </summary>
			public static string GetIntervalKey(int year, int month, int day, int p_id, int key)
			{
				return $"{year:0000}:{month:00}:{day:00}:{p_id:00000}:{key}";
			}
		}

		/// <summary>
		/// Counter keys are the sub-variables of the data-dictionary key named by the view
		/// parameter; they fix the order of the per-period columns and are built once per request.
		/// </summary>
		private int[] aCounterKeys
		{
			get
			{
				if (_aCounterKeys == null)
				{
					int view = qi0("view");
					KeyElement key = PsvConfig.datadict.GetKey(view);
					List<int> a = new List<int>();
					foreach (KeyElement k in key.alSubVars)
						a.Add(k.iKey);
					_aCounterKeys = a.ToArray();
				}
				return _aCounterKeys;
			}
		}

		/// <summary>
		/// The usage cache must be loaded before MakeReport reads daily usage; the download file
		/// name carries the form's dates when they are present.
		/// </summary>
		private void ShowReport()
		{
			UsageLog.Data.LoadCache(pdbx, IsInteractive, bReloadCache, bArchivedDeleted);
			String sFile = "PrintingReport";
			if (dtnFromDate != null)
				sFile += "_From_" + DateTimeUtil.DateString(dtnFromDate);
			if (dtnToDate != null)
				sFile += "_To_" + DateTimeUtil.DateString(dtnToDate);
			// Content type and Content-Disposition are set before the body is written so the
			// browser saves the output as a file.
			if (sFormat == "excel")
				wExcelHeader(sFile);
			else if (sFormat == "csv" || sFormat == "tsv")
				wCsvTsvHeader(sFile);
			w(MakeReport());
		}

		private void wExcelHeader(String filename)
		{
			Response.ContentType = "application/vnd.ms-excel";
			Response.AddHeader("Content-Disposition", "attachment; filename=" + filename + ".xls");
		}

		private void wCsvTsvHeader(String filename)
		{
			Response.ContentType = "text/" + sFormat;
			Response.AddHeader("Content-Disposition", "attachment; filename=" + filename + "." + sFormat);
		}

		/// <summary>
		/// emailto must hold a numeric user id, which is resolved to that user's email address; the
		/// report goes out as an attachment, and a null report (no group, bad date) stops the
		/// method without a message.
		/// </summary>
		private void SendEmail()
		{
			var list = qs("emailto");
			int _user_id;
			if (String.IsNullOrEmpty(list) || !int.TryParse(list, out _user_id))
			{
				w(StringName(1149) + ": " + StringName(3990) + ".");
				return;
			}
			string sEmail2 = Email.UsersEmails(_user_id);
			if (String.IsNullOrEmpty(sEmail2))
			{
				w(StringName(1149) + ": " + StringName(4594));
				return;
			}
			String sMessageBody = MakeReport();
			if (String.IsNullOrEmpty(sMessageBody))
				return;

			// The address is shown on the page with angle brackets escaped, because an address
			// list can contain forms like "Name <addr>".
			wf("<p>" + StringName(4595) + ": " + sEmail2.Replace("<", "&lt;").Replace(">", "&gt;") + " ... ");
			// The attachment's content type is always text/html; only its file name extension
			// depends on the format.
			var att = new OBTAVEL.Common.Email.EmailAttachments[1] {
				new Email.EmailAttachments { report = sMessageBody,
					contentType = new System.Net.Mime.ContentType("text/html") { Name = GetAttachementFilename() } } };

			Email emailX = new Email(sEmail2, SN(4390), SN(1842), Email.MailType.Attachment);
			try
			{
				emailX.Attachments.AddRange(att);
				emailX.SendEmail();
				wbr(" " + StringName(3953) + "."); //Email Sent
			}
			catch (Exception ex)
			{
				wbr(" " + StringName(3954) + "." + " " + ex.Message);
			}
		}

		/// <summary>
		/// With no format parameter the value is "html", which like any unlisted format maps to
		/// ".htm"; the name is the report title without spaces plus a current date-time stamp.
		/// </summary>
		private string GetAttachementFilename()
		{
			string format = q("format", "html").ToLower();
			string extension = format == "excel" ? ".xls" : (format == "csv" ? ".csv" : (format == "tsv" ? ".tsv" : ".htm"));
			return StringName(4390).Replace(" ", "") + "_" + DateTimeUtil.NowDateTimeName() + extension;
		}

		/// <summary>
		/// Keeps only sub-keys of type 2, mapping each key number as a string to its display name.
		/// </summary>
		public static Dictionary<string, string> GetViews()
		{
			Dictionary<string, string> views = new Dictionary<string, string>();
			KeyElement key = PsvConfig.datadict.GetKey(4390);
			foreach (KeyElement sitem in key.alSubkeys)
			{
				if (sitem.iType == 2)
					views[sitem.iKey.ToString()] = PsvConfig.StringName(sitem.iKey);
			}
			return views;
		}

		/// <summary>
		/// Copies the listed parameters from the current request behind Schedule=true; that flag
		/// makes ReadRequest set bScheduled, so a later request built from this string goes
		/// straight to ShowReport.
		/// </summary>
		public static string GetQueryString()
		{
			string[] copyparams = { "rs_id", "PrnGrp", "noofunits", "format", "view", "pr_interval",
				"showDevicesUsage", "showTotal", "showAverageDayUsed", "showAverageCalendarDay", "showHistogram"};
			StringBuilder sb = new StringBuilder("Schedule=true");
			foreach (string name in copyparams)
				sb.Append("&" + name + "=" + Hx.q(name));
			return sb.ToString();
		}

		/// <summary>
		/// Appends to the report buffer; sb exists only once MakeReport has run, so every wb*
		/// writer depends on that call having happened first.
		/// </summary>
		private void wb(string s)
		{
			sb.Append(s);
		}

		private void wbtd(string s)
		{
			wb("<td>" + s + "</td>");
		}

		private void wbtd(string s, string attrs)
		{
			wb("<td " + attrs + ">" + s + "</td>");
		}

		private void wbth(string s)
		{
			wb("<th>" + s + "</th>");
		}

		private bool IsHtmlFormat()
		{
			return sFormat == "web" || sFormat == "excel";
		}

		//tsv or csv
		private string delimiter
		{
			get
			{
				// Any format other than csv gets a tab, though the delimiter is only used for
				// non-HTML output.
				return sFormat == "csv" ? "," : "\t";
			}
		}

		/// <summary>
		/// Metadata lines: HTML output shows "name: value" with the value encoded, while delimited
		/// output writes a "#"-prefixed row with the value unescaped.
		/// </summary>
		private void wbComment(string name, string value)
		{
			if (IsHtmlFormat())
				wb(name + ": " + HttpUtility.HtmlEncode(value) + "<br>\r\n");
			else
				wb("#" + name + delimiter + value + "\r\n");
		}

		/// <summary>
		/// Writes the optional sections in a fixed order (total, averages, devices, groups) from
		/// the dictionaries ProcessData filled, and returns the full buffer, including any lines
		/// GetSeletedDevices appended before it.
		/// </summary>
		private string FormatReport(PsvDatabase pdb, SortedDictionary<string, int> dUsage, DateTime? dtnFrom, DateTime? dtnTo, PSVPrinter pGroup)
		{
			string title = "PrintSuperVision: " + StringName(4390);
			//****************** HTML *****************
			if (IsHtmlFormat())
				wb("<html><head><title>" + title + "</title></head><body>");
			// Scheduled and download output carry their own title, creation time, group and
			// window, because they are read away from the form.
			if (!IsInteractive)
			{
				wbComment("Title", title);
				wbComment("Created", DateTimeUtil.NowDateTime());
				wbComment("Group", pGroup.Name);
				if (dtnFrom != null)
					wbComment(StringName(4590) + " (" + StringName(4592) + ")", DateTimeUtil.DateStr((DateTime)dtnFrom));
				if (dtnTo != null)
					wbComment(StringName(4591) + " (" + StringName(4587) + ")", DateTimeUtil.DateStr((DateTime)dtnTo));
				wbComment("Interval", pr_interval);
			}
			// Factor 1 leaves the totals as they are; the average tables pass precision to undo
			// the scaling applied in GetUsage.
			if (bShowTotal)
			{
				wbTableUsage("Total", pdb, dInterval2Total, null, true, 1, false);
			}
			if (bShowAverageDayUsed)
			{
				wbTableUsage("Average/Day Used", pdb, dInterval2AverageDayUsed, null, true, precision, false);
			}

			if (bShowAverageCalendarDay)
			{
				wbTableUsage("Average/Calendar Day", pdb, dInterval2AverageCalendarDay, null, true, precision, false);
			}

			if (bShowDevicesUsage)
			{
				wbTableUsage("Devices Usage", pdb, dUsage, GetPropertiesKeys(), false, 1, false);
			}

			// Group totals are keyed by each parent group's P_ID, so they go through the
			// per-device row path with isGroups set.
			if (bShowGroupsTotal)
			{
				wbTableUsage("Printer Groups Totals", pdb, dInterval2GroupTotal, null, false, 1, true);
			}

			if (IsHtmlFormat())
			{
				wb("</body></html>");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Puts key 450 first and adds the configured report properties after it, skipping 450 if
		/// it appears there too, so the column is never duplicated.
		/// </summary>
		private static List<int> GetPropertiesKeys()
		{
			List<int> aPrKeys = new List<int>();
			int iPanTag_key = 450;
			aPrKeys.Add(iPanTag_key);
			foreach (int key in PsvConfig.ReportProperties)
			{
				if (key != iPanTag_key)
				{
					aPrKeys.Add(key);
				}
			}
			return aPrKeys;
		}
		/// <summary>
		/// Merges consecutive dictionary entries that share year, month, P_ID (and day for daily
		/// intervals) into one row of counter values, and writes each row when the next entry
		/// starts a new one.
		/// </summary>
		private void wbTableUsage(string title, PsvDatabase pdb, SortedDictionary<string, int> dInterval2Value, List<int> aPrKeys, bool bTotal, float factor, bool isGroups)
		{
			// Delimited formats go through the parallel CSV writer, which groups rows the same way
			// but repeats no headers.
			if (!IsHtmlFormat()) {
				wbTableUsageCSV(title, pdb, dInterval2Value, aPrKeys, bTotal, factor, isGroups);
				return;
			}
			wb("<h3>" + title + "</h3>");
			// Excel gets a single header at the top; web output writes headers inside the loop so
			// they can repeat.
			if (bExcel)
			{
				wbTableHeader(bTotal ? null : aPrKeys, 0, isGroups);
			}
			PSVPrinter printer2D = null;
			Dictionary<int, float> dKey2Val = new Dictionary<int, float>();
			Item last = null;
			string lastMonth = null;
			int cRow = 0;		//Reorder in HTML with 2D printer in left column
			int cRow2 = 0;
			// valueMax is 0 unless the histogram is on, which leaves every bar width at 0.
			float valueMax = (float)GetMaxValue(dInterval2Value, bTotal) / factor;
			foreach (var kv in dInterval2Value)
			{
				var item = new Item(kv.Key);
				// Total tables use only the P_ID 0 entries, and every other table uses only the
				// non-zero ones, because the same key layout holds both kinds.
				if (!bTotal && item.iP_ID == 0)
					continue; // skip
				if (bTotal && item.iP_ID != 0)
					continue;

				if (last != null) //start of next Printer_id
				{
					// The row in progress ends when the time period or device changes; the day is
					// compared only for daily intervals, since monthly keys all carry day 00.
					if (item.sYear != last.sYear || item.sMonth != last.sMonth || item.iP_ID != last.iP_ID || (pr_interval == "day" && item.sDay != last.sDay))
					{
						if (!bExcel)
						{
							// cRow2 is zero only before the first row is written, so a header goes
							// before the first row and again before each January row that follows
							// a non-January row, starting a new table for each year.
							if (cRow2 == 0 ||
								(last.sMonth == "01" && lastMonth != "01") ||
								cRow2 >= 20)
								wbTableHeader(aPrKeys, cRow, isGroups);
						}
						cRow2 = 0;
						cRow++;
						cRow2++;
						// The finished row is written from the previous entry's period and
						// printer, and dKey2Val is cleared for the next row.
						wbItem(pdb, last.sYear, last.sMonth, last.sDay, printer2D, dKey2Val, aPrKeys, valueMax, isGroups);
						dKey2Val.Clear();
						lastMonth = last.sMonth;
					}
				}
				last = item;
				// Looks a printer up only when the P_ID changes; with archived/deleted devices
				// included, a printer missing from the live list is taken from the archive.
				if (printer2D == null || printer2D.P_ID != item.iP_ID)
				{
					printer2D = d.GetPrinter(item.iP_ID);
					if (printer2D == null && bArchivedDeleted)
						printer2D = ArchiveAndDeletePrinters.GetPrinter(item.iP_ID);
				}
				dKey2Val[item.iKey] = kv.Value / factor;
			}
			// The last row is still pending after the loop and is written here, with a header
			// first if no row was written before.
			if (last != null)
			{
				if (!bExcel && cRow2 == 0)
					wbTableHeader(aPrKeys, cRow, isGroups);
				wbItem(pdb, last.sYear, last.sMonth, last.sDay, printer2D, dKey2Val, aPrKeys, valueMax, isGroups);
			}
			wb("</table>");
		}

		/// <summary>
		/// Closes the previous table when count is positive, then opens a new one with a grouped
		/// title row and a column-name row that match the cells wbItem writes.
		/// </summary>
		private void wbTableHeader(List<int> aPrKeys, int count, bool isGroups)
		{
			if (count > 0)
				wb("</table>");
			wb("<p><table border=0 cellspacing=1 cellpadding=2 bgcolor=silver>");
			wb("<tr bgcolor=#e0e0e0>");
			int[] aCountKeys = aCounterKeys;
			// Daily intervals add a Day column, so the Time Period title spans three columns
			// instead of two.
			int var = (pr_interval == "day") ? 3 : 2;

			wb("<th colspan=" + var + ">" + StringName(1223) + "</th>"); //Time Period
			if (isGroups)
				wb("<th>Group</th>");
			if (aPrKeys != null)
			{
				wb("<th colspan=" + aPrKeys.Count + ">" + StringName(4517) + "</th>"); //Printer Description
			}
			wb("<th colspan=" + aCountKeys.Length + ">" + StringName(4593) + "</th>");	//Per Period
			wb("");

			wb("<tr bgcolor=#f0f0f0>");
			wbth(StringName(511));		//Year
			wbth(StringName(513));		//Month
			if (pr_interval == "day")
				wbth(StringName(2190));	//Day_
			if (isGroups)
				wb("<th>Name</th>");
			if (aPrKeys != null)
			{
				foreach (int key in aPrKeys)
				{
					wbth(StringName(key));
				}
			}
			foreach (int key in aCountKeys)
			{
				// Counter names lose the " Printed Pages" and " Page Count" suffixes so that the
				// columns stay narrow.
				wbth(StringName(key).Replace(" Printed Pages", "").Replace(" Page Count", ""));
			}
			wb("");
		}

		/// <summary>
		/// Writes one row: period cells, then either the group name or the property cells, then one
		/// cell per counter key, left blank when the row has no value for that key.
		/// </summary>
		private void wbItem(PsvDatabase pdb, string sYear, string sMonth, string sDay, PSVPrinter p, Dictionary<int, float> dKey2Val, List<int> aPrKeys, float valueMax, bool isGroups)
		{
			wb("<tr bgcolor=white align=center>");
			wbtd(sYear);
			wbtd(MonthName(sMonth));
			if (pr_interval == "day")
				wbtd(sDay);
			if (isGroups)
				wbtd(p.Name);
			else if (aPrKeys != null)
				foreach (int key in aPrKeys)
				{
					wbtd(VarVal(pdb, p, key), "bgcolor='#f7f7f7'");
				}
			foreach (int key in aCounterKeys)
			{
				int? n = GetValue(p, dKey2Val, key);
				if (n != null)
				{
					// The bar width in pixels is the value's percentage of the table maximum; for
					// example n = 50 and valueMax = 200 give 100 * 50 / 200 = 25.
					int per_cent = (bShowHistogram && n > 0 && valueMax > 0 ? (int)((100 * n) / valueMax) : 0);
					int bar_width = per_cent;
					wbtd(n + (bar_width > 0 ? "<br><img src=img/dot_red.gif width=" + bar_width + " height=2>" : ""), "align=right");
				}
				else
				{
					wbtd("");
				}
			}
			wb("");
		}

		/// <summary>
		/// Same row grouping as wbTableUsage, written as a "#Report" line, one header row, and
		/// delimited data rows.
		/// </summary>
		private void wbTableUsageCSV(string title, PsvDatabase pdb, SortedDictionary<string, int> dInterval2Value, List<int> aPrKeys, bool bTotal, float factor, bool isGroups)
		{
			wbComment("Report", title);
			wbHeaderCSV(aPrKeys, isGroups);
			PSVPrinter printer2D = null;
			Dictionary<int, float> dKey2Val = new Dictionary<int, float>();
			Item last = null;
			int cRow2 = 0;
			float valueMax = (float)GetMaxValue(dInterval2Value, bTotal) / factor;
			foreach (KeyValuePair<string, int> kv in dInterval2Value)
			{
				Item item = new Item(kv.Key);
				if (!bTotal && item.iP_ID == 0)
					continue; // skip
				if (bTotal && item.iP_ID != 0)
					continue;

				if (last != null)
				{
					if (item.sYear != last.sYear || item.sMonth != last.sMonth || item.iP_ID != last.iP_ID || (pr_interval == "day" && item.sDay != last.sDay))
					{
						cRow2++;
						wbItemCSV(pdb, last.sYear, last.sMonth, last.sDay, printer2D, dKey2Val, aPrKeys, valueMax, isGroups);
						dKey2Val.Clear();
					}
				}
				last = item;
				if (printer2D == null || printer2D.P_ID != item.iP_ID)
				{
					printer2D = d.GetPrinter(item.iP_ID);
					if (printer2D == null && bArchivedDeleted)
						printer2D = ArchiveAndDeletePrinters.GetPrinter(item.iP_ID);
				}
				dKey2Val[item.iKey] = kv.Value / factor;
			}
			if (last != null)
				wbItemCSV(pdb, last.sYear, last.sMonth, last.sDay, printer2D, dKey2Val, aPrKeys, valueMax, isGroups);
			// A blank line separates this section from the next in the delimited file.
			wb("\r\n");
		}

		private void wbHeaderCSV(List<int> aPrKeys, bool isGroups)
		{
			int[] aCountKeys = aCounterKeys;
			wb(StringName(511) + delimiter + StringName(513));  //YEAR,MONTH
			if (pr_interval == "day")
				wb(delimiter + StringName(2190));   //Day_
			if (isGroups)
			{
				wbDelimiterAndValue("Group Name");
			}
			if (aPrKeys != null)
			{
				foreach (int key in aPrKeys)
				{
					wbDelimiterAndValue(StringName(key));
				}
			}
			foreach (int key in aCountKeys)
			{
				wbDelimiterAndValue(StringName(key).Replace(" Printed Pages", "").Replace(" Page Count", ""));
			}
			wb("\r\n");
		}

		/// <summary>
		/// Every cell after the first comes with its delimiter in front; the returned value is the
		/// escaped text.
		/// </summary>
		private string wbDelimiterAndValue(string value)
		{
			if (sFormat == "csv")
				value = EscapeComma(value);
			wb(delimiter + value);
			return value;
		}

		private string EscapeComma(string value)
		{
			// Add quotes if there is a conflict with comma delimiter.
			// Note: With tab delimited files, Excel doesn't need quotes.
			return (!string.IsNullOrEmpty(value) && value.IndexOf(',') >= 0) ? "\"" + value + "\"" : value;
		}

		/// <summary>
		/// The year is the first column, so it is written without a leading delimiter.
		/// </summary>
		private void wbItemCSV(PsvDatabase pdb, string sYear, string sMonth, string sDay, PSVPrinter p, Dictionary<int, float> dKey2Val, List<int> aPrKeys, float valueMax, bool isGroups)
		{
			wb(sYear + delimiter + MonthName(sMonth));
			if (pr_interval == "day")
				wb(delimiter + sDay);
			if (isGroups)
				wbDelimiterAndValue(p.Name);
			if (aPrKeys != null)
				foreach (int key in aPrKeys)
				{
					wbDelimiterAndValue(VarVal(pdb, p, key));
				}
			foreach (int key in aCounterKeys)
			{
				int? n = GetValue(p, dKey2Val, key);
				// A missing value passes null, which appends only the delimiter and leaves an
				// empty cell.
				wbDelimiterAndValue(n == null ? null : n.ToString());
			}
			wb("\r\n");
		}

		/// <summary>
		/// The float value is cast to int, which truncates; for example an average stored as 62 and
		/// divided by precision 10 gives 6.2, shown as 6.
		/// </summary>
		private static int? GetValue(PSVPrinter p, Dictionary<int, float> dKey2Val, int iKey)
		{
			int? n = dKey2Val.ContainsKey(iKey) ? (int?)dKey2Val[iKey] : null;
			if (n == null && iKey == keyOkiMonoPages && IsMonoPrinter(p) && dKey2Val.ContainsKey(keyTotalPages))
				n = (int?)dKey2Val[keyTotalPages];
			return n;
		}

		private static bool IsMonoPrinter(PSVPrinter p) =>
			p.Model == "B420" || p.Model == "B430" || p.Model == "B4350" ||
			p.Model == "B6300" || p.Model == "OKI MB780" || p.Model == "Lexmark T630" ||
			p.Model == "Lexmark T632" || p.Model == "Lexmark Optra T610" || p.Model == "Lexmark T520";

		/// <summary>
		/// Returns 0 without scanning when the histogram is off; otherwise it finds the largest
		/// value among the entries that the table will show, using the same P_ID filter.
		/// </summary>
		private int GetMaxValue(SortedDictionary<string, int> dInterval2Value, bool bTotal)
		{
			int valueMax = 0;
			if (bShowHistogram)
			{
				foreach (KeyValuePair<string, int> kv in dInterval2Value) {
					Item item = new Item(kv.Key);
					if (!bTotal && item.iP_ID == 0) continue;
					if (bTotal && item.iP_ID != 0) continue;
					if (kv.Value > valueMax) valueMax = kv.Value;
				}
			}
			return valueMax;
		}

		/// <summary>
		/// A new DateTimeFormatInfo is culture-invariant, so month names do not follow the page's
		/// culture; keys come from real dates, so months are always 01 to 12.
		/// </summary>
		private String MonthName(string sMonth)
		{
			if (dMonth2Name == null)
				dMonth2Name = new SortedDictionary<string, string>();
			if (!dMonth2Name.ContainsKey(sMonth))
				dMonth2Name[sMonth] = new DateTimeFormatInfo().GetMonthName(int.Parse(sMonth));
			return dMonth2Name[sMonth];
		}

		/// <summary>
		/// A few keys come straight from printer properties; all others come from the logged value,
		/// or else from the first sub-key that has one. Results are cached per "P_ID:key".
		/// </summary>
		private string VarVal(PsvDatabase pdb, PSVPrinter p, int iKey)
		{
			if (dVarVal == null)
				dVarVal = new SortedDictionary<string, string>();
			string k = p.P_ID + ":" + iKey;
			// Null results are cached as well, so a missing value is looked up only once.
			if (dVarVal.ContainsKey(k))
				return dVarVal[k];

			string n = null;
			if (iKey == 1878)
				n = p.P_ID.ToString();
			else if (iKey == 474) // 474=Directories
				n = p.csvParentGroups;
			else if (iKey == 126) // 126=Model
				n = p.Model;
			else if (iKey == 450) // 450=Address
				n = p.Address;
			else if (iKey == 389)
				n = p.MACaddress;
			else
			{
				n = VarValLog.GetVarValue(pdb, p.P_ID, iKey);
				if (n == null)
				{
					KeyElement element = PsvConfig.datadict.GetKey(iKey);
					if (element != null && element.alSubkeys != null)
					{
						foreach (KeyElement ke2 in element.alSubkeys) {
							n = VarValLog.GetVarValue(pdb, p.P_ID, ke2.iKey);
							if (n != null)
								break;
						}
					}
				}
			}
			dVarVal[k] = n;
			return n;
		}

		/// <summary>
		/// Creates the report buffer, resolves the selected group and date window, then fills and
		/// formats the data on a fresh database connection that is disposed afterwards. Returns
		/// null when there is no group or a date cannot be parsed.
		/// </summary>
		private string MakeReport()
		{
			sb = new StringBuilder(100000);
			PSVPrinter pGroup = SelectedPrinterGroup("PrnGrp");
			if (pGroup == null)
				return null;
			//--query parameters---
			DateTime? dtnFrom = null;
			DateTime? dtnTo = null;
			// For example noofunits = 3 sets the window from three months before now to now; an
			// empty or non-numeric value counts as 1.
			if (bScheduled)
			{	//scheduled, means go back in time noofunits which is p1
				string sNoOfUnits = q("noofunits");
				int noofunits = 1;
				if (string.IsNullOrEmpty(sNoOfUnits)) sNoOfUnits = "1";
				if (!int.TryParse(sNoOfUnits, out noofunits))
					noofunits = 1;
				dtnTo = DateTime.Now;
				dtnFrom = dtnTo.Value.AddMonths(-1 * noofunits);
			}
			else
			{
				string sFrom = q("fromdate");
				string sTo = q("todate");
				if (!String.IsNullOrEmpty(sFrom))
				{
					DateTime dt;
					if (DateTime.TryParse(sFrom, out dt))
						dtnFrom = new DateTime(dt.Year, dt.Month, dt.Day);
					else
					{
						// No error text is written for csv, which keeps the download free of HTML.
						if (sFormat != "csv")
							w("<br>" + StringName(4588) + ": " + HttpUtility.HtmlEncode(sFrom));  //Invalid From_Date
						return null;
					}
				}
				if (!String.IsNullOrEmpty(sTo))
				{
					DateTime dt;
					if (DateTime.TryParse(sTo, out dt))
						dtnTo = new DateTime(dt.Year, dt.Month, dt.Day);
					else
					{
						if (sFormat != "csv")
							w("<br>" + StringName(4589) + ": " + HttpUtility.HtmlEncode(sTo)); //Invalid To_Date
						return null;
					}
				}
			}
			//----- get current database connection  ------
			using (var pdbx = EditionOption.NewPsvDatabase())
			{
				SortedDictionary<string, int> dUsage = ProcessData(pdbx, dtnFrom, dtnTo, pGroup);
				//----- format report ------
				return FormatReport(pdbx, dUsage, dtnFrom, dtnTo, pGroup);
			}
		}

		/// <summary>
		/// Allocates only the dictionaries the chosen sections need, then runs GetUsage for every
		/// selected device and counter key; the device dictionary is returned and the others stay
		/// in fields for FormatReport.
		/// </summary>
		private SortedDictionary<string, int> ProcessData(PsvDatabase pdb, DateTime? dtnFrom, DateTime? dtnTo, PSVPrinter pGroup)
		{
			SortedDictionary<string, int> dInterval2Usage = new SortedDictionary<string, int>();
			if (bShowTotal || bShowAverageDayUsed || bShowAverageCalendarDay)
				dInterval2Total = new SortedDictionary<string, int>();
			if (bShowGroupsTotal)
				dInterval2GroupTotal = new SortedDictionary<string, int>();
			if (bShowAverageDayUsed)
			{
				dInterval2CountDaysUsed = new SortedDictionary<string, int>();
				dInterval2AverageDayUsed = new SortedDictionary<string, int>();
			}
			if (bShowAverageCalendarDay)
			{
				dInterval2CountCalendarDays = new SortedDictionary<string, int>();
				dInterval2AverageCalendarDay = new SortedDictionary<string, int>();
			}

			//------------ for-each printer -----------
			List<PSVPrinter> alD = GetSeletedDevices(pGroup);
			bool iIteract = IsInteractive;

			TrackProgress tp = iIteract ? new TrackProgress("Processing Logs", alD.Count, 500) : null;
			foreach (PSVPrinter p in alD)
			{
				// Stops processing once the browser disconnects, since the rest of the work would
				// be wasted.
				if (!Hx.IsClientConnected)
					throw new ApplicationException("Client Disconnected"); 
				if (iIteract)
				{
					tp.Increment();
					tp.Update(p.Title, true);
				}
				foreach (int key in aCounterKeys)
				{
					GetUsage(pdb, dtnFrom, dtnTo, dInterval2Usage, p, key, bDebug, pr_interval);
				}
			} //------------ end for-each printer -----------

			if (iIteract)
				tp.Update("", false);
			return dInterval2Usage;
		}

		/// <summary>
		/// A single device is reported alone; a group is expanded by the filterState choice,
		/// de-duplicated, then narrowed by case-insensitive substring filters on address and model.
		/// </summary>
		private List<PSVPrinter> GetSeletedDevices(PSVPrinter pGroup)
		{
			if (pGroup.IsDevice)
			{
				return new List<PSVPrinter>() { pGroup };
			}

			string sF_address = q("filterAddress");
			string sF_model = q("filterModel");
			string state = q(Names.filterState);
			bool hasFilterAddress = !String.IsNullOrEmpty(sF_address);
			bool hasFilterModel = !String.IsNullOrEmpty(sF_model);
			// "active" uses the group's own device list, allPlusDeleted adds archived devices, and
			// otherwise group 0 means every device and any other group means all printers inside
			// it.
			var selectDevices =
				state == "active" ? pGroup.EnumDevices :
				state == Names.allPlusDeleted ? EnumAllPlusDeleted() :
				pGroup.P_ID == 0 ? d.AllPrintDevices : d.GetAllPrintersInGroupDict(pGroup.P_ID, pdbx).Values;
			
			List<PSVPrinter> alD = new List<PSVPrinter>();
			int tot = 0;
			var pr = new PrintersSnInfo(d);
			foreach (PSVPrinter p in selectDevices)
			{
				if (pr.IsDuplicate(p.P_ID))
					continue;

				// tot counts each device that is not a duplicate before the address and model
				// filters, so it can exceed the selected count.
				tot++;
				if (hasFilterAddress == false || p.Address.IndexOf(sF_address, StringComparison.InvariantCultureIgnoreCase) >= 0)
					if (hasFilterModel == false || p.Model.IndexOf(sF_model, StringComparison.InvariantCultureIgnoreCase) >= 0)
						alD.Add(p);
			}
			// Interactive runs show the count on the page at once; other runs record the filters
			// as metadata lines in the report buffer.
			if (IsInteractive)
			{
				wf("<p>Total Devices: " + tot);
				if (hasFilterModel || hasFilterAddress)
					wbComment("Selected Devices", "" + alD.Count);
			}
			else
			{
				if (hasFilterAddress)
					wbComment("Selected Address", sF_address);
				if (hasFilterModel)
					wbComment("Selected Model", sF_model);
			}

			return alD;
		}

		//enumerates grand total
		private IEnumerable<PSVPrinter> EnumAllPlusDeleted()
		{
			// An iterator: these writes happen only while GetSeletedDevices enumerates the result,
			// live devices first and then archived ones.
			w("<p>All + Deleted</p>");
			foreach (var p in d.AllPrintDevices)
				yield return p;

			var dArchived = ArchiveAndDeletePrinters.GetArchivedDeletedPrinters();
			foreach (var p in dArchived.Values)
			{
				w("<li>Archived Deleted: " + p.Title);
				yield return p;
			}
		}

		/// <summary>
		/// Walks each day of the window for one device and counter key and adds each day's usage
		/// into the device, group, total and day-count dictionaries. It then recomputes the
		/// averages from the running totals, so they are complete after the last call.
		/// </summary>
		private void GetUsage(PsvDatabase pdb, DateTime? dtnFrom, DateTime? dtnTo, SortedDictionary<string, int> dInterval2Usage, PSVPrinter p, int key, bool bDebug, string pr_interval)
		{
		int iKeyGroup, keyDateType;
		// A device with no value for this counter key is left out of every dictionary.
		string sT = p.VarValQCE(key, false, out iKeyGroup, out keyDateType);
		if (String.IsNullOrEmpty(sT))
			return;

		int P_ID = p.P_ID;
		// With no start date, the window starts from this device's first logged date.
		bool bFirstToDate = dtnFrom == null;
		if (bFirstToDate)
			dtnFrom = VarLog.ReadStartDt(pdb, P_ID, iKeyGroup);

		if (dtnFrom == null)
			return;

		DateTime d0 = (DateTime)dtnFrom;
		// With no end date, the loop runs up to the start of tomorrow, so today is included.
		DateTime d1 = (dtnTo == null) ? DateTimeUtil.StartTomorrow() : (DateTime)dtnTo;
		bool bByDay = pr_interval == "day";
		bool bhtml = sFormat == "web";
		for (DateTime d = d0; d < d1; d = d.AddDays(1))
		{
			int dayUsage = UsageLog.Data.GetDayUsage(pdb, P_ID, iKeyGroup, d, bhtml, bArchivedDeleted);
		
			// Monthly intervals use day 0, so all days of a month add into one key.
			int iDay = bByDay ? d.Day : 0;
			if (dayUsage > 0)
			{
				if (bShowDevicesUsage)
					AddToDict(dInterval2Usage, Item.GetIntervalKey(d.Year, d.Month, iDay, P_ID, key), dayUsage);
				if (bShowGroupsTotal && p.listParentGroups != null)
				{ //parent group and exists in the dict
					foreach (PSVPrinter pg in p.listParentGroups)
						AddToDict(dInterval2GroupTotal, Item.GetIntervalKey(d.Year, d.Month, iDay, pg.P_ID, key), dayUsage);
				}
				// Totals go under P_ID 0 whenever any total or average section is shown, because
				// both averages divide this total.
				if (bShowTotal || bShowAverageDayUsed || bShowAverageCalendarDay)
					AddToDict(dInterval2Total, Item.GetIntervalKey(d.Year, d.Month, iDay, 0, key), dayUsage);
				if (bShowAverageDayUsed)
					AddToDict(dInterval2CountDaysUsed, Item.GetIntervalKey(d.Year, d.Month, iDay, 0, key), 1);

			}
			// Calendar days count even when usage is zero, one per device per day, so two devices
			// over a 30-day month give a count of 60.
			if (bShowAverageCalendarDay)
				AddToDict(dInterval2CountCalendarDays, Item.GetIntervalKey(d.Year, d.Month, iDay, 0, key), 1);
		}


		if (bShowAverageDayUsed) //Calculate average value.
		{
			foreach (string k in dInterval2CountDaysUsed.Keys)
			{
				// For example a total of 300 over 4 used days stores 10 * 300 / 4 = 750, which is
				// shown as 75.
				dInterval2AverageDayUsed[k] = 1 * precision * dInterval2Total[k] / dInterval2CountDaysUsed[k];
			}
		}

		if (bShowAverageCalendarDay)
		{
			foreach (string k in dInterval2CountCalendarDays.Keys)
			{
				// Periods with no usage have no total entry, so GetDictVal0 supplies 0 instead of
				// throwing.
				dInterval2AverageCalendarDay[k] = 1 * precision * GetDictVal0(dInterval2Total, k) / dInterval2CountCalendarDays[k];
			}
		}
		}

		static private int GetDictVal0(SortedDictionary<string, int> dict, string name)
		{
			if (!dict.ContainsKey(name))
				return 0;
			return dict[name];
		}

		/// <summary>
		/// Adds value to the existing entry, or creates the entry with that value.
		/// </summary>
		private static void AddToDict(SortedDictionary<string, int> dict, string name, int value)
		{
			dict[name] = dict.ContainsKey(name) ? dict[name] + value : value;
		}
		#endregion
	}
}
