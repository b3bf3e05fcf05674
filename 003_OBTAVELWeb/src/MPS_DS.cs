/*
 * Page for exporting report data. It edits the export settings, tests the web endpoint and sends
 * data on demand. Page_Load first saves any posted settings, then draws the form from the stored
 * values, and then runs a connection test or a send, whose output appears below the form. Settings
 * live in PsvConfig under integer keys, and each form field is named from its key, so one number
 * links the stored setting, its input box and its posted value.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Specialized;
using OBTAVEL.Common;
using OBTAVEL.Common.Data;
using OBTAVEL.DataDict;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Web
{
    public class MPS_DS : PageBase4
    {
        class Names
        {
            public const string cmdSaveOptions = "cmdSaveOptions";
            public const string cmdSendData = "cmdSendData";
            public const string sinceDT = "sinceDT";
            public const string cmdTestConnection = "cmdTestConnection";
            public const string btnAccessKey = "btnAccessKey";
            public const string txtAccessKey = "txtAccessKey";
        }

        /// <summary>
        /// Turns a config key into its form field name, e.g. 9014 becomes "key9014". q(int) then
        /// reads the posted value of that field through the string overload.
        /// </summary>
        string Name(int key) { return "key" + key; }
        string q(int key) { return q(Name(key)); }

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                ShowPageHeader(9007);

                // Saving runs before wForm so that the form reads back the values just stored.
                if (bq(Names.cmdSaveOptions)) { SaveOptions(); }
                
                wForm();
                
                // Only one action runs per post. If both are posted, the connection test wins and
                // no data is sent.
                if (bq(Names.cmdTestConnection)) { TestConnection(); }
                
                else if (bq(Names.cmdSendData)) { SendDataNow(); }
            });
        }

        void wForm()
        {
            w("<form method='post'>");
            w("<p><table cellspacing=10>");

            wTrInput(9014, 50); //Email Address
            wTrInput(9056, 50); //Web URL
            wTrInput(9015, 5); //maxrows
            wTrInput(9012, 2); //days

            w("<tr><td></td><td>");
            wSubmit(Names.cmdSaveOptions, "Save Options");
            w("</td></tr>");

            // The last-sent value is read from the database through pdbx, not through
            // PsvConfig.Read, and is shown only when it is non-empty.
            string lastSent = OBTAVEL.Common.PsvConfig.DbRead(pdbx, 9013);//sentheader
            if (!string.IsNullOrEmpty(lastSent))
            {
                w("<p>" + SN(9013) + ": " + lastSent);
            }

            w("<tr><td align=right>Since:</td><td>");
            string since = q(Names.sinceDT);
            // With no posted value the box defaults to midnight at the start of yesterday, e.g.
            // any time on a given day yields 00:00 of the day before.
            if (string.IsNullOrEmpty(since))
            {
                DateTime now = DateTime.Now;
                since = DateTimeUtil.DateTimeStr(now.AddDays(-1).Date);
            }
            wInput(Names.sinceDT, since, 15);
            w(" Date Time</td></tr>");

            w("<tr><td></td><td>");
            wSubmit(Names.cmdSendData, "Send Data Now");
            w("</td></tr>");

            w("</table></form>");


        }

        void wTrInputAccessKey()
        {
            string ak = PsvConfig.Read(9053);
            if (bq(Names.btnAccessKey)) { ak = System.Guid.NewGuid().ToString(); }
            w("<tr><td></td><td>");
            wSubmit(Names.btnAccessKey, SN(9053));
            w("</td></tr><tr><td></td><td>");
            wInput(Names.txtAccessKey, ak, 33);
            w("</td></tr>");
        }

        void wTrInput(int key, int len)
        {
            string val = PsvConfig.Read(key);
            // For the customer BRAVERIA an empty email setting is shown with a default address.
            // That default is only displayed, and is stored only if the user saves the form.
            if (string.IsNullOrEmpty(val) && key == 9014 && PsvConfig.Customer == "BRAVERIA") { val = "CONSUMABLES@SUPPLIES.EXAMPLE"; }
            // During a connection test the URL box keeps the posted address, which may be unsaved,
            // instead of the stored one, so the tested value stays visible.
            if (key == 9056 && bq(Names.cmdTestConnection)) { val = q(9056); }
            w("<tr><td align=right>" + SN(key) + ":</td><td>");
            wInput(Name(key), val, len);
            w(" " + StringDesc(key));
            if (key == 9056) { wSubmit(Names.cmdTestConnection, "Test Connection"); }
            w("</td></tr>");
        }

        /// <summary>
        /// Stores every posted value, empty ones included, then reloads those same five keys in the
        /// engine. Any exception is reported on the page and does not propagate.
        /// </summary>
        void SaveOptions()
        {
            try
            {
                string emailAddress = q(9014);
                string webAddress = q(9056);
                string maxrows = q(9015);
                string days = q(9012);
                string accessKey = q("txtAccessKey");

                PsvConfig.Save(9014, emailAddress);
                PsvConfig.Save(9056, webAddress);
                PsvConfig.Save(9015, maxrows);
                PsvConfig.Save(9012, days);
                PsvConfig.Save(9053, accessKey);

                ReloadConfigKeysInEngine(9014.ToString(), 9056.ToString(), 9015.ToString(), 9012.ToString(), 9053.ToString());
                w("<p><font color='blue'>Saved Optinos.</font></p>");
            }
            catch (Exception exc) { wError(exc); }
        }

        void TestConnection()
        {
            try
            {
                // The test uses the posted URL, so an address can be tried before it is saved.
                string url1 = q(9056);
                if (string.IsNullOrEmpty(url1))
                {
                    w("Please enter 'Send To Web'");
                    return;
                }
                wf("<p>Testing connection to: " + HttpUtility.HtmlEncode(url1) + " ... ");
                TestHttp(url1);
            }
            catch (Exception exc)
            {
                wError(exc);
            }
        }

        void TestHttp(string url1)
        {
            // Expands the entered address to a full URL, posts the body action=test with the
            // export's headers, and writes the reply.
            string url = MpsDataExport.GetFullUrl(url1);
            NameValueCollection headers = MpsDataExport.CreateHttpHeaders(null);
            string results = HTTPUtil.PostData(url, null, "action=test", null, headers);
            w("<p>Response: " + results);
        }

        void SendDataNow()
        {
            try
            {
                // Works from the posted values, not the stored ones. At least one destination and
                // a Since value that qdt reads as a date are required before any export starts.
                string webUrl = q(9056), emailAddress = q(9014);
                if (string.IsNullOrEmpty(emailAddress) && string.IsNullOrEmpty(webUrl))
                {
                    w("Please enter 'Email Address' and/or 'Web Address'");
                    return;
                }
                DateTime? sinceDT = qdt(Names.sinceDT);
                if (!sinceDT.HasValue)
                {
                    w("Please enter 'Since' Date/Time");
                    return;
                }
                SendData(sinceDT.Value, webUrl, emailAddress);
            }
            catch (Exception exc) { wError(exc); }
        }

        void SendData(DateTime dtSince, string webUrl, string emailAddress)
        {
            wf("<p>Preparing data since: " + dtSince + " please wait ... ");
            // The export is built once and reused for both destinations. The web post runs before
            // the email, so an exception in the web step skips the email because it reaches
            // SendDataNow's catch.
            MpsDataExport export = new MpsDataExport();
            export.dtFrom = dtSince;
            export.pdbx = pdbx;

            MpsDataExport.ReportData rd = export.ExportReportData(true);

            if (!string.IsNullOrEmpty(webUrl))
            {
                wf("<p>Sending to: " + HttpUtility.HtmlEncode(webUrl) + " file: " + rd.filename + " size: " + rd.content.Length + " ... ");
                string response = MpsDataExport.SendToWeb(webUrl, rd);
                w("<p>Response: " + response);
            }
            if (!string.IsNullOrEmpty(emailAddress))
            {
                w("<p>Sending email to: " + HttpUtility.HtmlEncode(emailAddress));
                export.emailTo = emailAddress;
                export.SendDataEmail(rd);
                w(" Done.");
            }
        }
    }

}
