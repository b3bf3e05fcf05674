/*
 * Builds a usage report and either shows it as HTML, returns it as a CSV, Excel or XML download,
 * emails it, or posts it as CSV to a URL. ProcessPage reads the query flags, picks the output
 * format and response headers, writes the form only for the plain web format, and calls
 * CreateReport when a report, email or post command is present. CreateReport configures a
 * UsageReportData, loads stored values unless fresh collection was requested or nothing was
 * loaded, builds the report text in sFormat, then posts, emails or writes it. The fields
 * ProcessPage sets (sFormat, bCollectData, bShowEngineCounts, iPG_ID, iRS_ID) must be set before
 * CreateReport reads them.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using System.IO;
using PSVCore;
using System.Net;
using System.Text;

namespace OBTAVEL.Web
{
	public class UsageReport : PageBase4
	{
		string sTitle = "Usage Report";
		string sFormat;
		bool bCollectData;
		bool bShowEngineCounts;
		bool bShowPsvService;
		int iPG_ID; // Print Group ID
		int iRS_ID; // Remote Site ID
		string sAspxName = "UsageReport.aspx";

		void AddHeaderFilename(string sType)
		{
			// The file name is the title with spaces turned into hyphens, an underscore, the local
			// time as yyyyMMdd-hhmmss, then sType such as ".csv".
			Response.AddHeader("Content-Disposition", "filename=" + sTitle.Replace(" ", "-") + "_" + DateTime.Now.ToString("yyyyMMdd-hhmmss") + sType);
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			TryCatch(delegate
			{
				ProcessPage();
			});
		}

		private void ProcessPage()
		{
			var format = q("format");
			bCollectData = qs("collectdata") != "";
			var cmdReport = !string.IsNullOrEmpty(q("cmdReport"));
			var cmdSendEmail = !string.IsNullOrEmpty(q("cmdSendEmail"));
			var cmdPsvServicePost = !string.IsNullOrEmpty(q("cmdPsvServicePost"));
			// A post to the service both shows the service URL field and runs the report, as the
			// next line also makes cmdReport true.
			bShowPsvService = bShowPsvService || (q("ShowPsvService") == "true") || cmdPsvServicePost;
			cmdReport = cmdReport || cmdPsvServicePost;

			// Email forces the web format, so the form is shown and progress and status messages
			// are written as HTML.
			if (cmdSendEmail)
				format = "web";

			// The engine counts checkbox is read only when a command runs; otherwise the field
			// keeps its default of false.
			if (cmdReport || cmdSendEmail)
				bShowEngineCounts = !string.IsNullOrEmpty(q("bShowEngineCounts"));

			// A missing or non-numeric value leaves 0, the value the remote site dropdown gives
			// its local option.
			int.TryParse(qs("PG_ID"), out iPG_ID);
			int.TryParse(q("rs_id"), out iRS_ID);
			// "webNew" writes a header without a menu and no form. Any other unknown format leaves
			// sFormat null, and CreateReport then builds the HTML report with no page header.
			if (string.IsNullOrEmpty(format) || format == "web" || format == "webNew")
			{
				sFormat = "web";
				if (format != "webNew")
				{
					ShowPageHeader(3374);
					ShowForm();
				}
				else
					ShowHeaderNomenu(3374);
			}
			else if (format == "csvText")
			{
				Response.ContentType = "text/csv";
				AddHeaderFilename(".csv.txt");
				sFormat = "csv";
			}
			else if (format == "csvExcel")
			{
				Response.ContentType = "application/vnd.ms-excel";
				AddHeaderFilename(".csv");
				sFormat = "csv";
			}
			else if (format == "xml")
			{
				Response.ContentType = "text/xml";
				AddHeaderFilename(".xml");
				sFormat = "xml";
			}
			// Elapsed time is printed only in the web format, where it cannot corrupt a download.
			if (cmdReport || cmdSendEmail)
			{
				DateTime dtStart = DateTime.Now;
				CreateReport(cmdSendEmail);
				TimeSpan ts = DateTime.Now.Subtract(dtStart);
				if (sFormat == "web")
					w("<p>" + "Total time: " + ts.Hours + ":" + ts.Minutes + ":" + ts.Seconds);
			}
		}

		protected void wSetTargetJS()
		{
			w("<script>");
			w("function setTarget(t){");
			w(" document.form1.target=t;");
			w("};");
			w("</script>");
		}

		protected void wOnShowButtonClickJS()
		{
			w("<script>");
			w("function FormSubmit(){");
			// The first format radio is taken as the web choice and submits into the same window;
			// any other choice opens a new window, so the radio order in the form must keep web
			// first.
			w("if (document.form1.format[0].checked) setTarget('_self');");
			w("else setTarget('_blank');");
			w("};");
			w("</script>");
		}

		private void ShowForm()
		{
			wSetTargetJS();
			wOnShowButtonClickJS();
			var formName = "form1";
			// Emits RemoteSiteFunc, which the site selection in the form can call to resubmit into
			// the same window.
			w(WebSelectRemoteSite.GetRemoteSiteJSFunction(formName));
			w("<form name='" + formName + "' action='" + sAspxName + "' method='get'>");
			ShowUsageReportSchduleTable(iRS_ID, formName, false);

			// Keeps the debug checkbox on across submits once it was on.
			if (q("debug") == "true")
				w("<input type=checkbox name=debug value=true checked> Debug");
			w("</form>");

			// A second form posts the email selection separately from the report form above it.
			w("<form name='form2' action='" + sAspxName + "' method='post'><p>");
			ShowSendEmailSelect(sAspxName);
			w("<p>");
			//Schedule button
			w("<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;&nbsp;" + SN(1478) + "\" onClick='window.location.href=\"Schedule.aspx?type=3374\"'>");
			wDistance();
			//Logs Button
			w(@"<INPUT TYPE=""button"" CLASS='menubutton' NAME=""logs"" VALUE=""  " + SN(1791) + @""" onClick='window.location.href=""Distrib.aspx?mode=logs&actiontype=3374""'>");
			if (this.bShowPsvService)
			{
				w("<p>");
				w("PSV Service URL:");
				// The prefix is empty, so the URL field starts as just "UsageData.aspx".
				String PsvServiceDataUrl = "";
				w(" <input type=text name=PsvServiceDataUrl size=50 value='" + PsvServiceDataUrl + "UsageData.aspx'>");
				wSubmit("cmdPsvServicePost", "Send Data");
			}
			// The feature link appears only on the local site, for administrators, and when the
			// page is not read-only.
			if (iRS_ID == 0 && UserIsAdmin() && !IsReadOnly())
			{
				string link = null, tooltip = null;
				GetString(3422, ref link, ref tooltip);
				w("<p>[ <a href='UsageReportFeature.aspx' title=\"" + Server.HtmlEncode(tooltip) + "\">" + link + "</a> ]");
			}
			w("</form>");
		}

		private void CreateReport(bool sendEmailAlso)
		{
			string usersEmails = null;
			if (sendEmailAlso)
			{
				string emailtoIdStr = qs("emailto");
				int emailtoId;
				// A missing or non-integer recipient id writes an error and stops before any
				// report is built.
				if (string.IsNullOrEmpty(emailtoIdStr) || !int.TryParse(emailtoIdStr, out emailtoId))
				{
					w(StringName(DDK.Error) + ": " + StringName(DDK.NoEmailRecipientSelected));
					return;
				}
				usersEmails = Email.UsersEmails(emailtoId);
				if (string.IsNullOrEmpty(usersEmails))
				{
					w(StringName(DDK.Error) + ": " + StringName(DDK.NoEmailAddressFound));
					return;
				}
			}

			// The using block disposes the data object whichever branch below runs.
			using (UsageReportData data = new UsageReportData(null))
			{
				UsageReportData.UD udFromDb = null;
				// Progress events from the data object are streamed into the response only for the
				// web format.
				if (sFormat == "web")
					data.wEvent += wf;

				data.bDebug = q("debug") == "true";
				data.bShowEngineCounts = bShowEngineCounts;
				data.PrepareKeys();
				data.iRS_ID = iRS_ID;
				data.data.iPG_ID = iPG_ID; // print group filter
				// Stored values are loaded unless collection was requested; udFromDb stays null if
				// nothing was loaded, and that triggers collection below.
				if (!bCollectData)
				{
					data.LoadValuesFromDB();
					udFromDb = data.data;
				}
				if (bCollectData || udFromDb == null)
				{
					// This tests the raw query, not sFormat, so an email request without a format
					// parameter skips the message.
					if (q("format") == "web")
						w("<p>" + StringName(DDK.CollectingData) + "...");
					data.GetDataAsync(false);
				}
				string report;
				if (sFormat == "xml")
					report = data.CreateXmlReport();
				else if (sFormat == "csv")
					report = data.CreateCsvReport();
				else
				{
					report = data.CreateHtmlReport();
					w("<p>");
				}

				// Posting, emailing and plain output are exclusive: posting builds its own CSV
				// whatever sFormat is, and only when neither post nor email runs is the report
				// written to the page.
				if (!string.IsNullOrEmpty(q("cmdPsvServicePost")))
				{
					String url = q("PsvServiceDataUrl");

					wf(StringName(DDK.PostingTo) + " " + HttpUtility.HtmlEncode(url));
					var attachment = data.CreateCsvReport();
					string response = PostData(url, "text/csv", attachment);
					w("<p>" + StringName(DDK.Done) + ". " + StringName(DDK.ServerResponse) + ": " + HttpUtility.HtmlEncode(response));
				}
				else 

				if (sendEmailAlso)
				{
					// Angle brackets are escaped so addresses written as "Name <a@b>" display as
					// text.
					wf("<p>" + StringName(DDK.SendingEmailTo) + ": " + usersEmails.Replace("<", "&lt;").Replace(">", "&gt;") + " ... ");
					Email.EmailAttachments[] attachments = data.EmailMessage();

					Email email = new Email(usersEmails, SN(3374), SN(1842), Email.MailType.csv);
					try
					{
						email.Attachments.AddRange(attachments);
						email.SendEmail();
						wbr(" " + StringName(DDK.EmailSent) + ".");
					}
					catch (Exception e)
					{
						// A send failure is reported inline with the exception message instead of
						// being rethrown.
						wbr(" " + StringName(DDK.EmailFailed) + ". " + e.Message);
					}
				}
				else
				{
					w(report);
					if (sFormat == "web")
						w("<hr size=1 width=300 align=left>PrintSuperVision, " + DateTime.Now);
				}
			}
		}

        /// <summary>
        /// Sends sData as the body of an HTTP POST and returns the response body as text.
        /// </summary>
        public static string PostData(
            string sUrl, string sContentType,
            string sData, int? iTimeoutSeconds = null
            )
        {
            // A null content type defaults to form encoding.
            if (sContentType == null)
                sContentType = "application/x-www-form-urlencoded";
            HttpWebResponse httpResponse = null;
            try
            {
                var request = WebRequest.Create(sUrl) as HttpWebRequest;
                request.Method = "POST";
                // The length is counted in UTF-8 bytes, which matches what the StreamWriter below
                // writes, since its default encoding is UTF-8 without a byte order mark.
                request.ContentLength = Encoding.UTF8.GetByteCount(sData);
                request.ContentType = sContentType;
                // The default is 120 seconds; a value of 30 gives a read/write timeout of 30000
                // ms.
                var timeoutSeconds = iTimeoutSeconds.HasValue ? iTimeoutSeconds.Value : 120;
                request.ReadWriteTimeout = 1000 * timeoutSeconds;
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(sData);
                }
                // The response timeout is a fixed two minutes, independent of iTimeoutSeconds.
                request.Timeout = 2 * 60 * 1000;

                // GetResponse throws WebException for an error status, and the finally block still
                // closes any response it got.
                httpResponse = request.GetResponse() as HttpWebResponse;
                using (StreamReader s = new StreamReader(httpResponse.GetResponseStream()))
                {
                    return s.ReadToEnd();
                }
            }
            finally
            {
                if (httpResponse != null)
                    httpResponse.Close();
            }
        }
	}
}
