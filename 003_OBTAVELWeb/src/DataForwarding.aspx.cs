/*
 * Settings page for the data forwarding service. On the first request it writes the row counts of
 * four tables and hides the remote-site option outside the "ent" edition. It then fills the form
 * from PsvConfig, saving "00:00" as the schedule when none is set. Save stores the URL, site name,
 * accept flag and schedule (as HH:mm), reports the result or the exception message in lblStatus,
 * and then clears the engine cache. Send Data hands the response to SendToDataService, and Test
 * posts to DataService.aspx?mode=test at the entered URL.
 */
namespace OBTAVEL.Web
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using OBTAVEL.Common;
    using PSVCore;
    using PSVCore.Web;

    public class DataForwarding : PageBase4
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected System.Web.UI.WebControls.Label lblAcceptRemoteSiteData;
        protected CheckBox chkAcceptRemoteSite;
        protected System.Web.UI.WebControls.Label lblSiteName;
        protected System.Web.UI.WebControls.TextBox txtSiteName;
        protected System.Web.UI.WebControls.Label ForwardToUrlLabel;
        protected System.Web.UI.WebControls.TextBox ForwardToUrl;
        protected System.Web.UI.WebControls.Button btnTest;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.TextBox txtScheduleTime;
        protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.Button SaveButton;
        protected System.Web.UI.WebControls.Button btnSendData;

        protected System.Web.UI.WebControls.HyperLink lnkScheduleLogs;
        protected System.Web.UI.WebControls.Label lblStatus;

        protected void Page_Load(object sender, System.EventArgs e)
        {
            ShowPageHeader(DDK.Data_Forwarding_Service);

            // Loading only on the first request keeps the user's edits on postbacks such as Save
            // or Test.
            if (!IsPostBack)
            {
                LoadDataForwardingOptions();
            }
        }

        private void LoadDataForwardingOptions()
        {
            GetDataForwardingCounts();

            if (Edition != "ent")
            {
                lblAcceptRemoteSiteData.Visible = false;
                chkAcceptRemoteSite.Visible = false;
            }

            ForwardToUrl.Text = PsvConfig.SiteDataForwardingURL;
            txtSiteName.Text = PsvConfig.Read(DDK._1672_Common_SiteName);
            // The accept flag is stored as the strings "true" and "false"; any other stored value
            // shows as unchecked.
            if ("true" == PsvConfig.Read(DDK._4394_DataForwarding_AcceptRemoteSiteData))
            {
                chkAcceptRemoteSite.Checked = true;
            }
            else
            {
                chkAcceptRemoteSite.Checked = false;
            }
            // An empty schedule is written back to config as "00:00", not only displayed.
            if (String.IsNullOrEmpty(PsvConfig.Read(DDK._4196_Data_Forwaring_Schedule).Trim()))
            {
                PsvConfig.Save(DDK._4196_Data_Forwaring_Schedule, "00:00");
            }
            txtScheduleTime.Text = PsvConfig.Read(DDK._4196_Data_Forwaring_Schedule).Trim();
            LocalizeLabels();
        }

        private void GetDataForwardingCounts()
        {
            // Each count is written straight to the page, e.g. "Printer = 123".
            string[] Tables = { "Printer", "VarVal", "VarLog", "PrinterGroup" };

            using (PsvDatabase db = PSVCore.EditionOption.Current.GetPsvDatabase())
            {
                foreach (string table in Tables)
                {
                    db.DotSql.Select.Count.LP.All.RP.As.Fld("countRec").From.Tbl(table).GetReader();

                    if (db.Read())
                    {
                        int iCnt = db.ReadInt0("countRec");
                        w(table + " = " + iCnt);
                        w("");
                    }
                }
            }
        }

        private void LocalizeLabels()
        {
            lblAcceptRemoteSiteData.Text = StringName(DDK._4394_DataForwarding_AcceptRemoteSiteData);
        }

        protected void SaveButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                PsvConfig.SiteDataForwardingURL = ForwardToUrl.Text;
                PsvConfig.Save(DDK._1672_Common_SiteName, txtSiteName.Text);
                if (chkAcceptRemoteSite.Checked)
                {
                    PsvConfig.Save(DDK._4394_DataForwarding_AcceptRemoteSiteData, "true");
                }
                else
                {
                    PsvConfig.Save(DDK._4394_DataForwarding_AcceptRemoteSiteData, "false");
                }
                // Expects "H:M"; "7:5" is saved as "07:05". A missing colon or non-numeric part
                // throws and is caught below, and settings saved before that point stay saved.
                // Hours above 23 or minutes above 59 are rejected.
                String[] st = txtScheduleTime.Text.Trim().Split(':');
                int hr = Int32.Parse(st[0]);
                int min = Int32.Parse(st[1]);
                if (hr > 23 || min > 59)
                {
                    throw new ApplicationException("The Scheduled Time is invalid.");
                }
                PsvConfig.Save(DDK._4196_Data_Forwaring_Schedule, hr.ToString("00") + ":" + min.ToString("00"));
                lblStatus.Text = "Saved.";
            }
            catch (Exception exp)
            {
                lblStatus.Text = exp.Message;
            }
            // The engine forwards the data at the saved time, to the saved site: it rereads them.
            PsvConfig.ClearEngineCache();
        }

        protected void btnSendData_Click(object sender, System.EventArgs e)
        {
            string result = String.Empty;
            DataServiceUtil.SendToDataService dt = new DataServiceUtil.SendToDataService(this.Response);
            dt.SendData(out result);
        }

        protected void btnTest_Click(object sender, System.EventArgs e)
        {
            wf("<p>Testing connection to: " + HttpUtility.HtmlEncode(ForwardToUrl.Text) + " ... ");
            try
            {
                // The test endpoint path is appended to the entered URL as is; only an exact "OK"
                // response counts as success.
                string url = ForwardToUrl.Text + "/DataService.aspx?mode=test";
                string result = HTTPUtil.PostData(url, "text/custom", "");

                if (result == "OK")
                {
                    lblStatus.Text = "Connection tested successfully!";
                }
                else
                {
                    lblStatus.Text = "Response from Site: " + HttpUtility.HtmlEncode(result);
                }
            }
            catch (Exception exp)
            {
                // Errors go to the page output, HTML-encoded, instead of to lblStatus.
                w("Error: " + HttpUtility.HtmlEncode(exp.Message));
            }
        }
    }
}
