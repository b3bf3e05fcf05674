/*
 * Web Forms page for data collection settings and diagnostics. OnInit fills the localized labels
 * and hooks the unload handler. Page_Load fills the interval and pinging fields only on the first
 * request, hiding the pinging controls in the pro edition and the collect button in read-only
 * mode. Save validates and stores the intervals, stores changed pinging models and asks the engine
 * to reset its timer. Other buttons redirect to start collection, query the engine over IPC with
 * timeouts, or list the action log grouped by day, and a database handle opened on save is closed
 * in Page_UnLoad.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using DDK = PSVCore.DDK;

using OBTAVEL.Common;
using OBTAVEL.DataDict;
using static PSVCore.ObtavelDatabase;
using PSVCore.Remoting;

namespace OBTAVEL.Web
{
public class DataCollect : PageBase4
{
    protected HtmlForm Form1;
    protected Label Label9;
    protected Panel pnlTable;
    protected Label Label6;
    protected TextBox txtInterval;
    protected Label Label11;
    protected Label Label7;
    protected TextBox txtAlertInterval;
    protected Label Label12;
    protected Label labelPingName;
    protected TextBox txtPingModels;
    protected Label labelPingDesc;
    protected Button btnSave;
    protected Literal Label8;
    protected HtmlInputCheckBox chkStatusAlerts;
    protected Label Label3;
    protected Button btnCollect;
    protected Button btnEngineTest;
    protected Button btnEngineDataCollect;
    protected Button btnPingingStatus;
    protected Panel pnlStatus;
    protected Label Label1;
    protected TextBox txtFromDate;
    protected Button btnShowLogs;
    protected Label lblLogs;

    string strProcessTime = "";
    string strProcessState = "";

    /// <summary>
    /// Setting it indents the text with two non-breaking spaces and makes Label9 visible, since
    /// InitializeComponent hides it on every request.
    /// </summary>
    string ShowMessage
    {
        set
        {
            Label9.Text = "&nbsp;&nbsp;" + value;
            Label9.Visible = true;
        }
    }

   /// <summary>
   /// Field values are loaded only when not posting back, so text the user typed survives a failed
   /// save; any exception is shown in Label9.
   /// </summary>
   protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            ShowPageHeader((int)DDK.DataCollection);
            Label8.Text = String.Empty;

            strProcessTime = (Application["ProcessTime"] == null) ? "" : Convert.ToString(Application["ProcessTime"]);
            strProcessState = (Application["ProcessState"] == null) ? "" : Convert.ToString(Application["ProcessState"]);
            if (!IsPostBack)
            {
                // The pro edition hides the pinging controls; only the standard edition loads the
                // stored pinging models into the text box.
                if (PsvConfig.Edition == "pro")
                {
                    btnPingingStatus.Visible = false;
                    labelPingName.Visible = false;
                    labelPingDesc.Visible = false;
                    txtPingModels.Visible = false;
                    btnPingingStatus.Visible = false;
                }
                else
                {
                    // Standard
                    txtPingModels.Text = PsvConfig.Read(DDK.PingingModels);
                }

                txtInterval.Text = PsvConfig.Read((int)DDK.PollingInterval);
                txtAlertInterval.Text = PsvConfig.Read((int)DDK.AlertsInterval);


                // In read-only mode the collect button is hidden, and Label8 shows the read-only
                // notice with a link to ConfigTimeout.aspx.
                if (PsvConfig.ReadOnlyMode)
                {
                    // Hide configuration controls
                    btnCollect.Visible = false;
                    Label8.Text = StringName(DDK.YouObtainedReadonlyKey) + ".<br/> <a href='ConfigTimeout.aspx'> "
                        + StringName(DDK.TimeOutConfigPage) + " </a> "
                        + StringName(DDK.ToModifySettingsEtc) + ".";
                }
                else
                {
                    btnCollect.Visible = true;
                    Label8.Text = String.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            Label9.Text = StringName((int)DDK.Failed) + ":" + ex.Message;
            Label9.Visible = true;
        }
    }

   /// <summary>
   /// InitializeComponent runs before base.OnInit so the labels and the unload handler are in place
   /// before later page events.
   /// </summary>
   protected override void OnInit(EventArgs e)
   {
       InitializeComponent();
       base.OnInit(e);
   }

   /// <summary>
   /// Sets all button and label texts from the string table on every request, including postbacks,
   /// and hides Label9 until ShowMessage or an error shows it. The From label shows the current
   /// culture's short date pattern as a hint for the date box.
   /// </summary>
   private void InitializeComponent()
   {
       // Setup dynamically loaded strings

       string sKey = "";
       string sDesc = "";

       Label9.Visible = false;
       btnSave.Text = StringName((int)DDK.Save);

       GetString((int)DDK.PollingInterval, ref sKey, ref sDesc);
       Label6.Text = sKey;
       txtInterval.ToolTip = sDesc;
       Label11.Text = sDesc;

       sKey = "";
       sDesc = "";

       GetString((int)DDK.AlertsInterval, ref sKey, ref sDesc);
       Label7.Text = sKey;
       txtAlertInterval.ToolTip = sDesc;
       Label12.Text = sDesc;

       btnCollect.Text = StringName((int)DDK.CollectDataNow);

       btnShowLogs.Text = StringName((int)DDK.Refresh);
       Label1.Text = StringName((int)DDK.From) + " " + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "): ";

       labelPingName.Text = StringName(DDK.PingingModels);
       labelPingDesc.Text = StringDesc(DDK.PingingModels);
       btnPingingStatus.Text = StringName(DDK.PingingStatusInformation);

       this.Unload += new EventHandler(Page_UnLoad);
   }

   /// <summary>
   /// Opened by btnSave_Click and closed in Page_UnLoad; it stays null on requests that never save.
   /// </summary>
   private PSVDB psvdb;

   protected void Page_UnLoad(object sender, EventArgs e)
   {
       if (psvdb != null)
           psvdb.db.CloseConnection();
   }

   /// <summary>
   /// Checks the polling interval, then the alert interval; the first invalid one stops the method
   /// with a message and puts focus on that box. The numeric check runs on the raw text, while the
   /// trimmed text is stored. Example: polling "15" and alert "abc" saves polling as 15, then
   /// returns before saving the alert interval or the pinging models.
   /// </summary>
   protected void btnSave_Click(object sender, System.EventArgs e)
   {
        try
        {
            psvdb = NewPSVDB();

            if (!string.IsNullOrEmpty(txtInterval.Text) && IsNumeric(txtInterval.Text))
            {
                PsvConfig.Save((int)DDK.PollingInterval, txtInterval.Text.Trim());
            }
            else
            {
                ShowMessage = StringName((int)DDK.InvalidInterval);
                txtInterval.Focus();
                return;
            }

            if (!string.IsNullOrEmpty(txtAlertInterval.Text) && IsNumeric(txtAlertInterval.Text))
            {
                PsvConfig.Save(PsvConfig.iKeyAlertsInterval, txtAlertInterval.Text.Trim());
            }
            else
            {
                ShowMessage = StringName((int)DDK.InvalidInterval);
                txtAlertInterval.Focus();
                return;
            }

            SavePingingSettings(txtPingModels.Text);

             ShowMessage = StringName((int)DDK.SavedSetting);
             // After saving, the engine is asked to reset its collection timer; a non-OK reply
             // lists each returned message but does not undo the saved values.
             IpcMessageResponse response = PsvConfig.ResetEngineDataCollectionTimer();
             if (response.Status != "OK")
             {
                 w("Error: ");
                 foreach(string sm in response.Message)
                     w("<li>" + sm);
             }

            // Forces to reload CachedAlert stuff
            UnloadAlertsCache();
        }
        catch (Exception ex)
        {
            // Exceptions are shown in Label9, written into the page and logged.
            ShowMessage = ex.Message;
            wError(ex);
            Engine.LogError(ex);
        }
    }

   protected void btnCollect_Click(object sender, System.EventArgs e)
   {
       // Submit DataAlerts with data collection command
       Response.Redirect("DataAlerts.aspx?status=true&data=true&cmd=true");
   }

    /// <summary>
    /// With start true, the engine is first told to start a collection; in both cases the status
    /// query runs only if the current response's Status is OK. The status reply carries three
    /// strings: the last start time, the next scheduled time and an in-process flag.
    /// DateTime.MinValue and DateTime.MaxValue print as N/A.
    /// </summary>
    protected void TestEngineDataCollect(bool start)
    {
        bool error = false;
        try
        {
            IpcMessageResponse response = IpcMessageResponse.Default;
            if (start)
            {
                response = IpcSender.SendMessage("PSVEngine", "StartDataCollect", null, null, TimeSpan.FromSeconds(10));
            }

            if (response.Status == "OK")
            {
                // Engine test was good.
                wf("<p>" + s("Querying_Data_Collection_Status") + "...<br>");
                response = IpcSender.SendMessage("PSVEngine", "CheckDataCollectStatus", null, null, TimeSpan.FromSeconds(10));
                if (response.Status == "OK")
                {
                    // Parsing uses the current culture and throws on a malformed reply, which the
                    // catch below reports as a test error.
                    DateTime lastTaskCompletion = DateTime.Parse(response.Message[0]);
                    DateTime nextScheduled = DateTime.Parse(response.Message[1]);
                    bool inProcess = bool.Parse(response.Message[2]);
                    wfbr("<b>" + SN(DDK.Status) + ":</b> " + (inProcess ? SN(DDK.InProcess) + "..." : s("Waiting_for_next_scheduled_interval") + "..."));
                    wfbr("<b>" + s("Last_data_collection_started") + ":</b> " + (lastTaskCompletion != DateTime.MinValue ? lastTaskCompletion.ToString() : "N/A"));
                    wfbr("<b>" + s("Next_scheduled_data_collection") + ":</b> " + (nextScheduled != DateTime.MaxValue ? nextScheduled.ToString() : "N/A"));
                }
                else
                {
                    wfbr(StringName(DDK.ErrorProcessing) + ":");
                    if (response.Message != null)
                    {
                        wError(response.Message[0]);
                    }
                    else
                    {
                        wError("Unexpected error occurred.");
                    }
                    error = true;
                }
            }
            else
            {
                wfbr("Failed to start data collection:");
                wError(response.Message[0]);
            }
        }
        catch (Exception ex)
        {
            wfbr(StringName(DDK.ErrorTesting) + ":");
            wError(ex.Message);
            wfbr("<br>" + StringName(DDK.IsPrintSuperVisionServiceRunning) + ".");
            error = true;
        }
        // The green OK line is written only when neither a status failure nor an exception has set
        // error.
        if (!error)
        {
            wf("<br>" + "<br>" + "<b><span style='color:green;'>OK</b>");
        }
    }

    protected void btnEngineTest_Click(object sender, System.EventArgs e)
    {
        TestEngineDataCollect(false);
    }

    protected void btnEngineDataCollect_Click(object sender, System.EventArgs e)
    {
        TestEngineDataCollect(true);
    }

    /// <summary>
    /// Label9 is cleared only after the status was written; on failure the page suggests checking
    /// that the service is running and shows the exception.
    /// </summary>
    protected void btnPingingStatus_Click(object sender, System.EventArgs e)
    {
        try
        {
            ShowPingingStatus();
            Label9.Text = "";
        }
        catch (Exception ex)
        {
            wfbr(StringName(DDK.IsPrintSuperVisionServiceRunning));
            wError(ex);
        }
    }

    private void ShowPingingStatus()
    {
        w("<h3><a href='PStatus.aspx'>" + StringName(DDK.PingingStatusInformation) + "</a></h3>");
        // Waits up to 30 seconds. On success Message[0] is written into the page as is; otherwise
        // the status and the first message are shown in red.
        IpcMessageResponse response = IpcSender.SendMessage("PSVEngine", "PingingStatus", null, null, TimeSpan.FromSeconds(30)); ;
        if (response.Status == "OK")
        {
            w(response.Message[0]);
        }
        else
        {
            w("<font color=red>" + response.Status + ": " + response.Message[0] + "</font>");
        }
    }

    /// <summary>
    /// Saves the list and tells the engine to reload the key only when the text differs from the
    /// stored value, so an unchanged list causes no engine call; both steps run inside TryCatch.
    /// </summary>
    void SavePingingSettings(string newPinging)
    {
        string oldPinging = PsvConfig.Read(DDK.PingingModels);
        if (newPinging != oldPinging)
        {
            w("<li>" + StringName(DDK.PingingModels) + ": " + newPinging);
            TryCatch(delegate
            {
                PsvConfig.Save(DDK.PingingModels, newPinging);
                ReloadConfigKeyInEngine(DDK.PingingModels);
            });
        }
    }

    /// <summary>
    /// Lists action log rows of types 3033 to 3035, newest first, optionally limited to entries
    /// after the From date. The date is passed as a query parameter rather than joined into the SQL
    /// text.
    /// </summary>
    protected void btnShowLogs_Click(object sender, EventArgs e)
    {
        try
        {
            using (OBTAVEL.Common.PSVDB db = NewPSVDB())
            {
                SqlParams Parms = new SqlParams(db.db.DBType);

                string sqlStr = "Select [Started], [DateTime], [Type], [Status], [Message] From [ActionLog] "
                    + " Where ([Type]=3033 or [Type]=3034 or [Type]=3035 ) ";

                if (txtFromDate.Text.Trim() != "")
                {
                    DateTime dtFromDate = OBTAVEL.Common.Engine.DateTimeParse(txtFromDate.Text);
                    sqlStr += " AND [DateTime] > " + Parms.NewParam(dtFromDate, PSVCore.DType.dt);
                }
                sqlStr += " Order by [DateTime] Desc";
                db.db.GetReaderParams(sqlStr, Parms);

                StringBuilder sb = new StringBuilder("<h3>" + StringName((int)DDK.DataCollectionLogs) + ":</h3>");
                string CurrentDay = null;

                while (db.db.Read())
                {
                    DateTime? Started = db.db.ReadDtn("Started");
                    DateTime DateTime = db.db.ReadDt("DateTime");
                    string Message = db.db.ReadStrE("Message");
                    int Type = db.db.ReadInt0("Type");

                    string wDate = DateTime.ToShortDateString();
                    // Rows are grouped by short date: each new day closes the previous table and
                    // starts a new one with its own header. Example: rows dated D2, D2, D1 give
                    // one table with two rows, then "</table><p>", then a second table with one
                    // row.
                    if (CurrentDay != wDate)
                    {
                        if (CurrentDay != null)
                        {
                            sb.Append("</table><p>");
                        }
                        sb.Append("<table cellspacing=1 cellpadding=2 border=0 bgcolor=silver>");
                        sb.Append("<tr bgcolor=#f0f0f0><th>" + StringName(DDK.EventType) + "</th><th>"
                            + StringName((int)DDK.Event) + "</th><th>"
                            + StringName((int)DDK.Time) + "</th><th>"
                            + StringName(DDK.Status) + "</th><th>"
                            + StringName(DDK.Description) + "</th></tr>");
                        CurrentDay = wDate;
                    }

                    // A Status of "1" shows Success; any other value, including an empty one,
                    // shows Failed.
                    string wStatus = (db.db.ReadStrE("Status") == "1") ? StringName((int)DDK.Success) : StringName((int)DDK.Failed);
                    sb.Append("<tr bgcolor=white>");
                    sb.Append("<td>");
                    // Types 3034 and 3035 get a label in the first column; rows of type 3033 leave
                    // that cell empty.
                    if (Type == 3034)
                    {
                        sb.Append(StringName(3649));
                    }
                    else if (Type == 3035)
                    {
                        sb.Append(StringName((int)DDK.AlertsAndHistoryProcessing));
                    }
                    sb.Append("</td>");
                    sb.Append("<td>" + Started + "</td>");
                    sb.Append("<td>" + DateTime + "</td>");
                    sb.Append("<td>" + wStatus + "</td>");
                    sb.Append("<td>" + Message + "</td>");
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
                lblLogs.Text = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            // On failure the label shows the error message and stack trace instead of the log.
            lblLogs.Text = StringName((int)DDK.Failed) + ": " + ex.Message + " -" + ex.StackTrace; ;
        }
   }

    /// <summary>
    /// Presets the From box only on the first request, so a date the user entered survives
    /// postbacks.
    /// </summary>
    protected void btnShowLogs_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            txtFromDate.Text = Engine.GetDateS(-7);
        }
    }
}
}
