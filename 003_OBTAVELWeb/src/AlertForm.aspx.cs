/*
 * Renders and handles the page that creates, edits and deletes a single alert. Page_Load reads the
 * alert id. A delete, a save or any of the three program buttons first passes through
 * SaveAlertToDatabase, which validates and writes the alert. Only when that returns null does the
 * page go back to the list or run the requested program test. ShowForm then rebuilds the form from
 * the stored alert, or from the request when it carries a P_ID value. The instance fields carry
 * the alert's settings between these steps within one request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;
using OBTAVEL.Common;
using OBTAVEL.Common.Database.Tables;
using Strings = PSVCore.DDK;

namespace OBTAVEL.Web
{
    /// <summary>
	/// Alert Form.
    /// </summary>
    public class AlertForm : PageBase4
    {
        /// <summary>
        /// Alert being edited, where 0 means a new alert. It is set from the A_ID request value, or
        /// by SaveAlertToDatabase when it inserts a row, so a form drawn after a test run refers to
        /// the saved alert.
        /// </summary>
        private int iA_ID;
        /// <summary>
        /// Event the alert watches; it is required only for event-based alerts.
        /// </summary>
        private int iE_ID;
        private int iP_ID;
        /// <summary>
        /// Recipient user id for email alerts.
        /// </summary>
        private int iAlertU_ID;
        /// <summary>
        /// Report format as offered on the form: 0 Excel, 1 CSV, 2 summary view, the last only for
        /// usage-counter alerts.
        /// </summary>
        private int iFormat;
        /// <summary>
        /// Interval code parsed during save; ShowForm uses its own local value, read from the alert
        /// or the request.
        /// </summary>
        private int iInterval;
        /// <summary>
        /// Program path for run-program alerts; single quotes are stripped from it on save.
        /// </summary>
        private string sLocation;
        private string sValue; // External Alert parameter
        private string sKeys;  // External Alert parameter
        /// <summary>
        /// Query to the <code>int</code> value.
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="iVal"></param>
        /// <param name="iDefault"></param>
        private void qInt(string sName, out Int32 iVal, Int32 iDefault)
        {
            // The default is used both for a missing value and for text that does not parse, so
            // "abc" with a default of 0 gives 0.
            string sVal = q(sName);
            if (string.IsNullOrEmpty(sVal) || !Int32.TryParse(sVal, out iVal))
                iVal = iDefault;
        }

        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            
            // An A_ID that is present but not a number stops the page with a short message. A
            // missing one leaves iA_ID at 0, meaning a new alert.
            string q_iA_ID = q("A_ID");
            if (!String.IsNullOrEmpty(q_iA_ID))
            {
                if (!int.TryParse(q_iA_ID, out this.iA_ID))
                {
                    this.w("Wrong Call.");
                    return;
                }
            }

            this.ShowPageHeader((iA_ID == 0) ? (int)Strings.AddNewAlert : (int)Strings.Alerts);
            string mode = this.RequestStr("mode");
            // These are submit buttons, so a button's name is in the request only when that button
            // was pressed.
            bool bTestRun = (this.bq("btnTestRunProgram"));
            bool bTestEngineRun = (this.bq("btnTestEngineRunProgram"));
            bool bViewProgram = (this.bq("btnViewProgramFile"));

            // Each of these actions saves first, so a test run or a file view only happens once
            // the submitted values have passed validation and been written.
            if (mode == "delete" || this.bq("btnSave") || bTestRun || bTestEngineRun || bViewProgram)
            {
                string saveResult = this.SaveAlertToDatabase();
                if (saveResult != null)
                {
                    // Validation messages are joined with the two characters backslash and n,
                    // which become line breaks here. For example, backslash-n A backslash-n B is
                    // shown as two lines A and B.
                    this.wError(SN(1149) + ": " + saveResult.Replace("\\n", "<br>"));
                }
                else
                {
                    if (bTestRun)
                    {
                        TestRunProgram();
                    }
                    else if (bTestEngineRun)
                    {
                        TestEngineRunProgram();
                    }
                    else if (bViewProgram)
                    {
                        ViewProgramFile();
                    }
                    else
                    {
                        // A plain save or delete leaves the form and returns to the alert list.
                        this.w("<p>" + StringName(Strings.Alert_Edited_Succesfuly));
                        this.Response.Redirect("AlertList.aspx");
                        return;
                    }

                }
            }
            // Reached on first load, on a dropdown auto-submit, after a failed save and after any
            // program test, so the form is drawn again in each of those cases.
            this.w("");
            this.ShowForm();
            this.w("</body></html>");
        }

        /// <summary>
        /// Runs the program named in the location field directly inside the web request and waits
        /// for it. It prints the output, then OK when the captured error text is empty, or that
        /// error text.
        /// </summary>
        private void TestRunProgram()
        {
            if (NoAccess())
                return;
            string sProgram = q("location");
            // A fixed list of numbered argument tokens, the same string the engine test sends.
            string sArgs = "1:date 2:time 3:address 4:model 5:supplies_type 6:supplies_level 7:supplies_sku";
            this.wf("<p>Test Run Program: " + System.Web.HttpUtility.HtmlEncode(sProgram) + " " + sArgs);
            try
            {
                string output,error;
                output = PSVCore.WinProcess.Run(sProgram, sArgs, out error);
                this.wColorBold("Output:", "blue",true);
                this.w("<pre>" + output + "</pre>");
                if (string.IsNullOrEmpty(error))
                    this.wColorBold("OK", "green",true);
                else
                    this.wColorBold("Error: " + error, "red",true);
            }
            catch (Exception ex)
            {
                this.wError(ex);
            }
        }

        /// <summary>
        /// Runs the same program through the engine process over IPC instead of inside the web
        /// request, writing its messages into the page as they are polled.
        /// </summary>
        protected void TestEngineRunProgram()
        {
            if (NoAccess())
                return;
            // Set by any stderr line, a failed start or an exception; the green OK is written only
            // when none of these happened.
            bool bError = false;
            try
            {
                string sProgram = q("location");
                string sArgs = "1:date 2:time 3:address 4:model 5:supplies_type 6:supplies_level 7:supplies_sku";
                this.wf("<p>Running \"" + System.Web.HttpUtility.HtmlEncode(sProgram) + " " + sArgs + "\" using the PrintSuperVision Engine...");

                // Asks the engine to start the program with a 10-second reply timeout; the third
                // argument is TimeSpan.Zero written as text.
                PSVCore.Remoting.IpcMessageResponse response = PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "StartRunProgram",
                    new string[] { sProgram, sArgs, TimeSpan.Zero.ToString() },
                    (string)null, TimeSpan.FromSeconds(10));

                // Any status other than "Started" counts as a failed start, and the first message
                // is shown if there is one.
                if (response.Status == "Started")
                {
                    // The loop sleeps 3 seconds before each status check and keeps polling while
                    // the status is "Running". Even a program that ends at once holds the request
                    // for at least 3 seconds, and a long program holds it for its whole run.
                    do
                    {
                        Thread.Sleep(3 * 1000);
                        response = PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "CheckRunProgramStatus",
                             (string[])null, (string)null, TimeSpan.FromSeconds(10));
                        // Check received messages
                        if (response.Message != null && response.Message.Length > 0)
                        {
                            foreach (string m in response.Message)
                            {
                                // Lines tagged "[STDERR]" are HTML-encoded and shown as errors
                                // with the tag removed; other lines are written as received, with
                                // CR LF turned into breaks.
                                if (m.StartsWith("[STDERR]"))
                                {
                                    this.wError(System.Web.HttpUtility.HtmlEncode(m.Remove(0, "[STDERR]".Length)).Replace("\r\n", "<br>"));
                                    bError = true;
                                }
                                else
                                    this.wfbr(m.Replace("\r\n", "<br>"));
                            }
                        }
                        else
                        {
                            // A reply with no messages prints one dot per poll as a progress
                            // marker.
                            this.wf(".");
                        }
                    }
                    while (response.Status == "Running");
                }
                else
                {
                    this.wfbr(StringName(Strings.Error) + ":");
                    if (response.Message != null)
                        this.wError(response.Message[0]);
                    else
                        this.wError("Unexpected error occurred.");

                    bError = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from starting or polling lands here and is reported as a failure
                // to connect.
                this.wfbr(StringName(Strings.Error_connecting_to_) + ":");
                this.wError(ex.Message);
                this.wfbr("<br>" + StringName(Strings.Please_try_after_restarting) + ".");
                bError = true;
            }
            if (!bError)
            {
                this.wfbr("<br><b><span style='color:green;'>OK</b>");
            }
        }



        /// <summary>
        /// Opens the path from the location field and writes the file one HTML-encoded line at a
        /// time, followed by a Done marker.
        /// </summary>
        protected void ViewProgramFile()
        {
            if (NoAccess())
                return;
            using (StreamReader s = new StreamReader(q("location")))
            {
                while (!s.EndOfStream)
                {
                    this.wfbr(System.Web.HttpUtility.HtmlEncode(s.ReadLine()));
                }
            }
            this.wfbr("<br><br><b><span style='color:green;'>Done.</span></b>");
        }

        /// <summary>
        /// Wraps the text in a paragraph and a colored font tag, adding bold tags when bold is
        /// true.
        /// </summary>
        private void wColorBold(string s, string color, bool bold)
        {
            this.w("<p>");
            if (bold) this.w("<b>");
            this.w("<font color='" + color + "'>" + s + "</font>");
            if (bold) this.w("</b>");
            this.w("</p>");
        }

        /// <summary>
        /// Shows the form.
        /// </summary>
        private void ShowForm()
        {
            // s and s2 receive the two texts GetString returns and are reused from section to
            // section. s also holds SQL text for the event and user queries.
            string s = null;
            string s2 = null;
            string sE_ID = null;
            string s3 = null;
            string s5 = null;
            string sEmail = null;

            int iEvent_ID = 0;
            int iUser_ID = 0;
            short iReadType = 0;
            short iCurrUserType = 0;

            // Decides whether the user list is unrestricted and whether Run Program is offered as
            // an action.
            bool bAdmin = UserIsAdmin();

            // sIntervals and iIntervalValues are parallel arrays: the label at position i is
            // stored as the value at position i, so "Every week" is stored as 5 and "Every day" as
            // 1.
            string[] sIntervals = new string[] {StringName(Strings.New_event_occurs), StringName(Strings.Every_week), StringName(Strings.Every_day), StringName(Strings.Every_hour), StringName(Strings.Every_15_minutes), StringName(Strings.Every_minute)};
            int[] iIntervalValues = new int[] {  0,                    5,                   1,                2,                3,                  4 };

            // Stays 0, the first label, for a new alert unless the request supplies an Interval.
            int iSelectedInterval = 0;
            string sSelected = null;
            string sIntervalOut = null;
            int iPrintersCount = 0;
            int i = 0;
            int waitDays = 0;
            int waitPages = 0;
            int basedOn = 0;
            int AlertType = 0;

            // A P_ID value in the request makes the request the source of the settings. That
            // branch runs after the database read, so it overrides an edited alert's stored
            // values.
            bool bPrecishIsNotByMenu = !string.IsNullOrEmpty(this.q("P_ID"));
            AlertState oldState = AlertState.Enabled;

            // One connection serves the alert read and both dropdown queries; the finally block
            // disposes it even after the early return below.
            PSVDB pdb = this.NewPSVDB();
            try
            {
                // If editing ...
                if (this.iA_ID != 0)
                {
                    string sSQL;

                    // Loads the saved alert. An unknown A_ID writes the error text for string 856
                    // and returns.
                    sSQL = "SELECT * FROM [Alert] WHERE [A_ID]=" + this.iA_ID;
                    pdb.db.GetReader(sSQL);
                    if (!pdb.db.Read())
                    {
                        this.GetString(856, ref s, ref s2);
                        this.wError(s);
                        return;
                    }
                    this.iP_ID = pdb.db.ReadInt0("P_ID");
                    this.iE_ID = pdb.db.ReadInt0("E_ID");
                    this.iAlertU_ID = pdb.db.ReadInt0("U_ID");
                    int rs_id = pdb.db.ReadInt0("RS_ID");
                    iSelectedInterval = pdb.db.ReadInt0("Interval");
                    this.iFormat = pdb.db.ReadInt0("Format");
                    AlertType = pdb.db.ReadInt0("AlertType");
                    basedOn = pdb.db.ReadInt0("BasedOn");
                    this.sLocation = pdb.db.ReadStrN("Location");
                    this.sValue = pdb.db.ReadStrN("Value");
                    this.sKeys = pdb.db.ReadStrN("Keys");
                    waitDays = pdb.db.ReadInt0("WaitDays");
                    waitPages = pdb.db.ReadInt0("WaitPages");
                    // The stored state is used only to show the locked notice and to hide Save and
                    // Delete.
                    oldState = (AlertState)pdb.db.ReadInt0("State");

                    // The reader is closed before the event and user queries open their own.
                    pdb.db.CloseReader();
                }
                if (bPrecishIsNotByMenu) // Alert created from Print Menu via Precish
                {                    
                    qInt("P_ID", out this.iP_ID, 0);
                    qInt("E_ID", out this.iE_ID, 0);                    
                    qInt("Interval", out iSelectedInterval, 0);
                    qInt("U_ID", out iAlertU_ID, 0);
                    qInt("Format", out this.iFormat, 0);
                    qInt("Action", out AlertType, 0);
                    qInt("BasedOn", out basedOn, 0);
                    this.sValue = qs("Value");
                    this.sKeys = qs("Keys");
                    int iValueNumber;
                    // A Value that is not an integer falls back to "10".
                    if (!int.TryParse(this.sValue, out iValueNumber))
                        this.sValue = "10";
                    qInt("WaitDays", out waitDays, 0);
                    qInt("WaitPages", out waitPages, 0);
                }

                // The form has no method attribute, so browsers submit it with GET and every field
                // goes into the URL. A submit() from a dropdown or the checkbox carries no button
                // name, so Page_Load only redraws the form.
                this.w("<form name='formAlert' action='AlertForm.aspx'");
                // Add Event section
                this.w("<p></font><table cellspacing=2 cellpadding=10>");
                this.GetString(455, ref s, ref s2);
                if (iA_ID != 0)
                {
                    this.w("<tr valign='top'  class='opscolor'><td>" + s);  // Alert ID
                    this.w("");
                    this.w("<td>" + this.iA_ID);
                    // Carries the alert id through every resubmit so the page stays in edit mode.
                    this.w("<input type='hidden' name='A_ID' value='" + this.iA_ID + "'>");
                    this.w("");
                }
                this.GetString(717, ref s, ref s2);
                this.w("<tr valign='top'  class='opscolor'><td>" + s);  // Printer

                
                // s3 is kept for later as the prefix of type-1 events and type-1 users in their
                // dropdowns.
                this.GetString(833, ref s3, ref s2);
                this.w(":</td><td class='textPlain'>");
                string sShowPrinters = qs("ShowPrinters");
                bool bShowPrinters = !string.IsNullOrEmpty(sShowPrinters);
                // Without the Show Printers box, only groups and the already selected printer are
                // listed.
                this.wPrinterSelect("P_ID", this.iP_ID, bShowPrinters);
                w("<input type='checkbox' name='ShowPrinters' " + (bShowPrinters ? "checked" : "") + " onclick='document.formAlert.submit();'>" + StringName(Strings.Show_Printers));
                this.w("");

                // Interval
                this.w("<tr class='opscolor' valign='top'><td>" + StringName(Strings.Interval) + ":</td><td class='textPlain'>");
                this.w("<SELECT NAME=\"interval\">");
                // Finds the stored interval's position, and the loop below marks the option whose
                // label matches it. For example, a stored 2 sits at position 3, so "Every hour" is
                // selected.
                int iIdx = Array.IndexOf<int>(iIntervalValues, iSelectedInterval);
                sIntervalOut = sIntervals[iIdx];
                // Here iPrintersCount is the last index of sIntervals, 5, so the loop writes all
                // six options.
                iPrintersCount = sIntervals.GetUpperBound(0);
                for (i = 0; i <= iPrintersCount; i++)
                {
                    if (sIntervalOut == sIntervals[i])
                        sSelected = " SELECTED";
                    else
                        sSelected = "";
                    this.w("<OPTION VALUE=\"" + iIntervalValues[i] + "\"" + sSelected + ">" + sIntervals[i] + "</OPTION>");

                }
                this.w("</SELECT></td></tr>");

                // Based On
                if (PsvConfig.UsageAlertsEnabled)
                {
                    this.w("<tr valign='top' class='opscolor'><td>"+StringName(Strings.Based_On)+":</td><td>");
                    this.w("<select name='BasedOn' onchange='document.formAlert.submit();'>");
                    this.w("<option value='0' " + ((basedOn == 0) ? "selected" : "") + ">" + StringName(Strings.Events) + "</option>");
                    this.w("<option value='1' " + ((basedOn == 1) ? "selected" : "") + ">" + StringName(Strings.Usage_Counters) + "</option>");
                    this.w("</select>");
                    this.w("");
                }
                // Usage Counters per Printer
                if (PsvConfig.UsageAlertsEnabled && basedOn == 1)
                {
                    this.w("<tr valign='top' class='opscolor'><td>" + StringName(Strings.Usage_Counters) + ":</td><td>");
                    // Each usage key is both the checkbox value and the string id for its label. A
                    // box is ticked when the key's digits occur anywhere in sKeys, so "258,465"
                    // ticks 258 and 465.
                    foreach (int key in aUsageKeys)
                    {
                        bool bChecked = !string.IsNullOrEmpty(sKeys) && sKeys.IndexOf(key.ToString()) >= 0;
                        this.w("<input type='checkbox' name='Keys' value='" + key + "'" + (bChecked ? " checked" : "") + ">"+ StringName(key)+" ");
                    }
                    this.w("");

                
                }
                else // Event
                {
                    this.GetString(850, ref s, ref s2);
                    this.w("<tr class='opscolor' valign='top'><td>" + s + ": *</td><td class='textPlain'>");
                    this.w("<select name='E_ID' onchange='document.formAlert.submit();'>");
                    // The blank option appears only when no event is chosen yet, and a blank E_ID
                    // fails validation on save.
                    if (this.iE_ID == 0) this.w("<option></option>");
                    // Lists events with a positive Key or of Type 1, in E_ID order.
                    s = "SELECT * FROM [Event]  WHERE [Key] > 0 OR [Type] = 1 ORDER BY [E_ID]";
                    pdb.db.GetReader(s);
                    string sEventKeyShownForForm = null;
                    while (pdb.db.Read())
                    {
                        iEvent_ID = pdb.db.ReadInt0("E_ID");
                        sE_ID = pdb.db.ReadStrE("Key");

                        iReadType = Convert.ToInt16(pdb.db.ReadInt0("Type"));
                        // Type-0 events other than key "287" take their label from the string
                        // table, using the Key as the string id; all others use their Name column.
                        if (iReadType == 0 & sE_ID != "287")
                            s5 = this.StringName(Convert.ToInt32(sE_ID));
                        else
                            s5 = pdb.db.ReadStrE("Name");
                        if (iReadType == 1)
                        {
                            s5 = s3 + ": " + s5;
                        }
                        w("<option value='" + iEvent_ID + "'");
                        if (this.iE_ID == iEvent_ID)
                        {
                            this.w(" selected");
                            // Remembers the selected event's key so the Edit link below can choose
                            // its page.
                            sEventKeyShownForForm = sE_ID;
                        }
                        if (PsvConfig.UsageAlertsEnabled)
                        {
                            // With usage alerts on, the event id is put in front of the label,
                            // e.g. "12. " followed by the name.
                            s5 = iEvent_ID + ". " + s5;
                        }
                        // A non-empty Status column is appended in square brackets after the
                        // label.
                        string status = pdb.db.ReadStrN("Status");
                        if (!string.IsNullOrEmpty(status))
                        {
                            s5 += " [" + status + "]";
                        }

                        w(">" + s5);
                        w("</option>");
                    }
                    pdb.db.CloseReader();
                    w("</select>");
                    if (iE_ID != 0)
                    {
                        // The Edit link opens EventAdd.aspx for the event whose key is "287" and
                        // EventShow.aspx for any other.
                        w(" <a target='_blank' href='Event" + (sEventKeyShownForForm == "287" ? "Add" : "Show") + ".aspx?E_ID=" + this.iE_ID + "'>" + StringName(Strings.Edit) + "</a> |");
                    }
                    w(" <a target='_blank' href='EventAdd.aspx'>" + StringName(Strings.Add_new) + "</a>");
                    w("");
                }
                if (PsvConfig.UsageAlertsEnabled && basedOn == 1)
                {
                    w("<tr class='opscolor' valign='top'>");
                    w("<td>" + StringName(Strings.Value) + " <= </td>");
                    // Threshold in percent; SaveAlertToDatabase accepts whole numbers from 0 to
                    // 100.
                    w("<td><input type='textbox' size='2' name='value' value='" + this.sValue + "'> %");
                    w("");
                }

                if (PsvConfig.UsageAlertsEnabled)
                {
                    // Action values are 0 email, 1 run program and 2 SNMP trap. Run Program is
                    // offered only to administrators on the "ent" edition, and saving with 1 is
                    // checked for administrator rights again.
                    w("<tr valign='top' class='opscolor'><td>" + SN(Strings.Alert_Action_WCol) + ":</td><td>");
                    w("<select name='Action' onchange='document.formAlert.submit();'>");
                    w("<option value='0' " + ((AlertType == 0) ? "selected" : "") + ">" + StringName(Strings.Email) + "</option>");
                    if (PsvConfig.Edition == "ent" && bAdmin)
                    {
                        w("<option value='1' " + ((AlertType == 1) ? "selected" : "") + ">" + StringName(Strings.Run_Program) + "</option>");
                    }
                    w("<option value='2' " + ((AlertType == 2) ? "selected" : "") + ">" + StringName(Strings.SNMP_Trap) + "</option>");
                    w("</select>");
                    w("");
                }
                // Only email (0) and program (1) alerts get extra fields here; an SNMP trap alert
                // shows none.
                if (AlertType == 0) //EMail
                {
                    this.GetString(695, ref s, ref s2);
                    this.w("<tr class='opscolor' valign='top'><td>" + s + ":</td><td class='textPlain'>");
                    this.w("<select name='U_ID'>");
                    // Administrators get a blank first option and every user. Other users see only
                    // the account whose U_ID equals iU_ID.
                    if (bAdmin) this.w("<option></option>");
                    s = "SELECT * FROM [User] ";
                    if (!bAdmin) s += " WHERE U_ID = " + iU_ID;
                    // Users are ordered by Type descending, then by name.
                    s += " ORDER BY Type Desc, Name";
                    pdb.db.GetReader(s);
                    while (pdb.db.Read())
                    {
                        iUser_ID = pdb.db.ReadInt0("U_ID");
                        s5 = pdb.db.ReadStrE("Name");
                        iCurrUserType = Convert.ToInt16(pdb.db.ReadInt0("Type"));
                        sEmail = pdb.db.ReadStrE("Email");
                        if (iCurrUserType == 1)
                        {
                            s5 = s3 + ": " + s5;
                        }
                        w("<option value='" + iUser_ID + "'");
                        if (iAlertU_ID == iUser_ID)
                        {
                            this.w(" selected");
                        }
                        if (sEmail.Trim() != "") s5 = s5 + "(" + sEmail + ")";
                        w(">" + s5 + "</option>");
                    }
                    pdb.db.CloseReader();

                    w("</select></td></tr>");


                    // Format
                    this.w("<tr class='opscolor' valign='top'>");
                    this.w("<td>" + StringName(Strings.Format) + ":</td>");
                    this.w("<td><select name='Format'>");
                    // Excel never gets a selected attribute; as the first option, the browser
                    // shows it whenever no later option is marked.
                    this.w("<option value='0'>" + StringName((int)Strings.Excel_2007) + "</option>");
                    this.w("<option value='1'"); if (iFormat == 1) this.w(" selected"); this.w(">" + StringName(Strings.CSV_format) + " </option>");
                    // The summary view format is offered only for usage-counter alerts.
                    if (basedOn == 1)
                    {
                        this.w("<option value='2'"); if (iFormat == 2) this.w(" selected"); this.w(">" + StringName(Strings.Summary_View) + "</option>");
                    }
                    this.w("</select></td></tr>");
                }
                else if (AlertType == 1) // Program
                {
                    this.w("<tr class='opscolor' valign='top'>");
                    this.w("<td>" + StringName(Strings.Program) + ":</td>");
                    // The three buttons below submit the form. Page_Load saves the alert first and
                    // then runs the matching action on the submitted path.
                    this.w("<td><input type='textbox' size='80' name='location' value='" + System.Web.HttpUtility.HtmlEncode(this.sLocation) + "'>");
                    w(" <input class='menubutton' name='btnTestRunProgram' type='submit' value='" + StringName(Strings.Test_Run) + "'>");
                    w(" <input class='menubutton' name='btnTestEngineRunProgram' type='submit' value='" + StringName(Strings.Test_Engine_Run) + "'>");
                    w(" <input class='menubutton' name='btnViewProgramFile' type='submit' value='" + StringName(Strings.View_Program_File) + "'>");
                    w("");
                }
                // Locked alerts show this notice, and further down they lose their Save and Delete
                // controls.
                if (oldState == AlertState.Locked)
                {
                    this.w("<tr class='opscolor' valign='top'>");
                    this.w("<td>" + StringName(Strings.Is_Locked) + ":</td>");
                    this.w("<td>" + StringName(Strings.Yes) + " (Changes are not Allowed!!)</td>");
                    w("");
                }

                
                w("<tr class='opscolor' valign='top'>");
                w("<td>");

                this.wButtonLink(StringName(Strings.Back_To_List_WCol), "AlertList.aspx");
                w("");
                if (oldState != AlertState.Locked)
                    this.w("<input type='submit' name='btnSave' class='menubutton' value='" + StringName(Strings.Save) + "'>");

                // Log and Delete links appear only once the alert exists.
                if (iA_ID != 0)
                {
                    // Show Log button only for version 3.7 or later
                    if (string.Compare(PsvConfig.Version, "3.7", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        w("");
                        this.wButtonLink(StringName(Strings.Alert_Log), "AlertLog.aspx?AlertID=" + this.iA_ID);
                    }
                    w("");
                    if (oldState != AlertState.Locked)
                        this.wButtonLink(StringName(Strings.Delete), "AlertForm.aspx?mode=delete&A_ID=" + this.iA_ID);
                }

                w("</td></tr></table></form>");

                // The note about supported models is shown only for event-based alerts.
                if (basedOn == 0)
                    ShowSupported();

            }
            finally
            {
                // This should return the db connection to the pool
                if (pdb != null)
                    pdb.Dispose();
            }
        }

        /// <summary>
        /// Writes the printer select box.
        /// </summary>
        /// <param name="sName">Name of the select field.</param>
        private void wPrinterSelect(string sName, int iSelectedP_ID, bool bShowPrinters)
        {
            // Eligible entries are first collected in a SortedDictionary, so the options come out
            // in key order.
            w("<select name='" + sName + "'>");
            
            // Sort printers
            SortedDictionary<string, PSVPrinter> sortedPrinters = new SortedDictionary<string, PSVPrinter>();
            foreach (PSVPrinter obj in this.d.AllPritnerItems)
            {
                // Only printers with normal status
                if (obj.Status == 0)   
                {
                    if (obj.Type == 0)
                    {
                        // A selected printer with normal status is listed even when printers are
                        // hidden.
                        if (bShowPrinters || obj.P_ID == iSelectedP_ID)
                            sortedPrinters[obj.Address + obj.P_ID] = obj;
                    }
                    else
                    {
                        // Other types are listed as groups; the two leading spaces sort their keys
                        // before keys that start with a letter or digit.
                        sortedPrinters["  " + obj.Name + obj.P_ID] = obj;
                    }
                }
            }

            foreach (PSVPrinter obj in sortedPrinters.Values)
            {
                w("<option value=" + obj.P_ID);
                if (obj.P_ID == iSelectedP_ID) w(" selected");
                if (obj.Type == 0)
                    this.w(">" + StringName((int)Strings.Printer) + ": " + obj.Address + " : " + obj.Model);
                else
                    this.w(">" + StringName(Strings.Group) + ": " + obj.Name);

                if (obj.Location != null && obj.Location.Trim() != "")
                    w(" : " + obj.Location);
                w("</option>");
            }
            w("</select>");

        }

        /// <summary>
        /// Usage counter keys offered as checkboxes; each number is used both as the stored key and
        /// as the string id of its label.
        /// </summary>
        public static int[] aUsageKeys = new int[]{ 
            258,
            267,
            465,
            464
                                                  };

        private static string SqlText(string sText)
        {
            // Doubles single quotes for use inside an SQL literal, so "a'b" becomes "a''b". Null
            // stays null, and C# string concatenation then writes it as an empty string.
            return sText == null ? null : sText.Replace("'", "''");
        }

        /// <summary>
        /// Saves the alert to database.
        /// </summary>
        private string SaveAlertToDatabase()
        {
            // Errors are appended here with backslash-n separators, and an empty string at the
            // final check means the input is valid. The method returns null on success and a
            // message otherwise, including the message of any exception.
            string sErrorMessages = "";
            string s = null;
            // RS_ID is written as 0 on both insert and update.
            string sRS_ID = "0";
            string s2 = null;
            string sFormat = null;
            try
            {
                string mode = this.RequestStr("mode");
                using (PSVDB pdb = this.NewPSVDB())
                {
                    if (mode == "delete")
                    {
                        if (this.iA_ID == 0)
                            return "Wrong Call";
                        // After the row is deleted, the alert's pending log entries are marked
                        // Removed, and the cache is unloaded further down.
                        Alert.DeleteAlert(pdb.db, this.iA_ID);
                        // Sync alert in the cache memory
                        this.UpdateAlertStateInCache(this.iA_ID);
                        // Complete any hanging log inserts for this alert
                        OBTAVEL.Common.AlertEventLog.UpdateStatus(pdb, this.iA_ID, AlertEventLog_Status.Removed);
                    }
                    else
                    {
                        string sP_ID = this.RequestStr("P_ID");
                        string sE_ID1 = this.RequestStr("E_ID");
                        string sU_ID = this.RequestStr("U_ID");
                        string sintervalId = this.RequestStr("interval");
                        int iaction = 0;
                        // Without usage alerts there is no Action field, so iaction stays 0 and
                        // the alert is saved as an email alert.
                        if (PsvConfig.UsageAlertsEnabled)
                        {
                            string sAction = this.q("Action");
                            if (String.IsNullOrEmpty(sAction) || !Int32.TryParse(sAction, out iaction))
                            {
                                sErrorMessages = sErrorMessages + "\\n" + this.StringName((int)Strings.Action_is_incorrect);// "Action is incorrect<br> ";
                            }
                        }
                        int iBasedOn = 0;
                        string s1basedOn = q("BasedOn");
                        // A missing or unparsable BasedOn gives 0, event based, because TryParse
                        // writes 0 when it fails.
                        Int32.TryParse(s1basedOn, out iBasedOn);
                        int waitDays, waitPages;
                        waitDays = this.qi0("WaitDays");
                        waitPages = this.qi0("WaitPages");

                        // Email alerts are refused until email sending is configured.
                        if (iaction == 0 && !Email.IsEmailConfigured(pdb))
                            sErrorMessages += StringName(Strings.LBL_YourEmailSMTPConfigEmpty);

                        // P_ID must be present and numeric; TryParse also stores the value in
                        // iP_ID.
                        if (sP_ID == "" || !int.TryParse(sP_ID, out this.iP_ID))
                        {
                            this.GetString(1163, ref s, ref s2);
                            sErrorMessages = sErrorMessages + "\\n " + s2;
                        }

                        // E_ID is required only for event-based alerts; usage-counter alerts save
                        // whatever iE_ID already holds.
                        if (iBasedOn == 0)
                            if (sE_ID1 == "" || !int.TryParse(sE_ID1, out this.iE_ID))
                            {
                                this.GetString(1164, ref s, ref s2);
                                sErrorMessages = sErrorMessages + "\\n " + s2;
                            }


                        if (string.IsNullOrEmpty(sintervalId) || !int.TryParse(sintervalId, out this.iInterval))
                        {
                            sErrorMessages = sErrorMessages + "\\n " + this.StringName((int)Strings.Proper_Interval_must_be_set);// "Proper Interval must be set.";
                        }

                        if (iaction == 0)
                        {
                            if (sU_ID == "" || !int.TryParse(sU_ID, out this.iAlertU_ID))
                            {
                                this.GetString(1165, ref s, ref s2);
                                sErrorMessages = sErrorMessages + "\\n " + s2;
                            }
                            else
                            {
                                // Looks up the chosen recipient. An unknown id is an error, and a
                                // user of Type "0" must have a non-empty email; other types skip
                                // the email check.
                                s = "SELECT [Email], [Type] FROM [User] WHERE U_ID = " + sU_ID;
                                pdb.db.GetReader(s);
                                if (!pdb.db.Read())
                                {
                                    sErrorMessages = sErrorMessages + "\\n " + this.StringName(1230);
                                }
                                else if (pdb.db.ReadStrE("Type") == "0")
                                {
                                    if (Convert.IsDBNull(pdb.db.ReadStrN("Email")))
                                    {
                                        sErrorMessages = sErrorMessages + "\\n " + this.StringName(1725);// "The user does not have an email, please select another user.";
                                    }
                                    else if (pdb.db.ReadStrE("Email") == "")
                                    {
                                        sErrorMessages = sErrorMessages + "\\n " + this.StringName(1725);// "The user does not have an email, please select another user.";
                                    }
                                }
                                pdb.db.CloseReader();
                            }

                            sFormat = this.RequestStr("Format");
                            // Format is parsed only for email alerts. Other actions save iFormat
                            // as it stands, 0 on a fresh request.
                            if (!int.TryParse(sFormat, out this.iFormat))
                            {
                                sErrorMessages = sErrorMessages + "\\n" + this.StringName((int)Strings.Format_is_incorrect);// "Format is incorrect<br> ";
                            }
                        }
                        else if (iaction == 1)
                        {
                            if (!UserIsAdmin())
                                sErrorMessages = sErrorMessages + "\\nThis feature is for Administrators only.";
                            // Quotes are removed from the path, not escaped, so "a'b.bat" is saved
                            // as "ab.bat". For actions other than 1, sLocation is still null here
                            // and is written as an empty string.
                            this.sLocation = q("Location");
                            this.sLocation = this.sLocation.Replace("'", "");
                            if (string.IsNullOrEmpty(this.sLocation))
                                sErrorMessages = sErrorMessages + "\\n" + this.StringName((int)Strings.must_be_specified);// "must be specified";
                        }
                        if (iBasedOn == 1)
                        {
                            this.sKeys = qs("Keys");
                            this.sValue = qs("Value");
                            int iValue;
                            // Value must parse as a whole number from 0 to 100, so "100" passes
                            // while "101" and "5.5" do not.
                            if (!int.TryParse(this.sValue, out iValue) || iValue < 0 || iValue > 100)
                                sErrorMessages += "\\n Value must be a number 0..100 ";
                        }
                        
                        // Nothing is written unless every check has passed.
                        if (sErrorMessages != "") return sErrorMessages;

                        if (this.iA_ID == 0)
                        {
                            // The new id comes from GetNextID before the insert, and iA_ID keeps
                            // it for the form drawn afterwards.
                            this.iA_ID = Common.Engine.GetNextID(pdb, "Alert", "A_ID");

                            s = "INSERT INTO Alert " +
                                "([A_ID], [P_ID], [E_ID], [U_ID], [RS_ID], [Interval], [Format], [AlertType], [Location], [BasedOn], [WaitDays], [WaitPages], [Value], [Keys]) " +
                                " VALUES (" + this.iA_ID + ", " + this.iP_ID + ", " + this.iE_ID + ", " + this.iAlertU_ID + ", " + sRS_ID + ", " + this.iInterval + "," + this.iFormat + "," + iaction + ",'" + this.sLocation + "'" +
                                "," + iBasedOn+ "," + waitDays +"," + waitPages +
                                ",'" + sValue + "','" + SqlText(sKeys) + "')";
                            // ExecSql must report exactly one affected row; any other count
                            // returns an error text.
                            int iexsql = pdb.db.ExecSql(s);
                            if (iexsql != 1)
                            {
                                return this.StringName((int)Strings.Cannot_create_new_Alert);// "Cannot create new Alert!";
                            }
                        }
                        else
                        {
                            s = "UPDATE [Alert] SET [P_ID] = " + this.iP_ID + ", " +
                                "[E_ID] = " + this.iE_ID + ", " +
                                "[U_ID] = " + this.iAlertU_ID + ", " +
                                "[Interval] = " + this.iInterval + ", " +
                                "[Format] = " + this.iFormat + ", " +
                                "[AlertType] = " + iaction + ", " +
                                "[Location] = '" + this.sLocation + "', " +
                                "[BasedOn] = " + iBasedOn + ", " +
                                "[WaitDays] = " + waitDays + ", " +
                                "[WaitPages] = " + waitPages + ", " +
                                "[RS_ID] = " + sRS_ID + ", " +
                                "[Value] = '" + sValue + "', " +
                                "[Keys] = '" + SqlText(sKeys) + "' " +
                                "WHERE [A_ID] = " + this.iA_ID;
                            // As with the insert, anything other than one updated row is reported
                            // as an error.
                            int iexsql = pdb.db.ExecSql(s);
                            if (iexsql != 1)
                            {
                                return this.StringName((int)Strings.Unable_to_update_Alert);// "Unable to update Alert!";
                            }
                        }


                    }
                }
                // Reached after a delete or a successful insert or update; any early return with
                // an error skips the cache unload.
                UnloadAlertsCache();
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private void ShowSupported()
        {
            SortedDictionary<string, string> serialSNMP = new SortedDictionary<string, string>();
            string[] supportedModelsToHide = new string[] { };
            // Gathers the models for two condition ids into one sorted dictionary, so duplicates
            // collapse, with none hidden. The keys are then printed separated by commas.
            this.DataDict.AddCondModels(serialSNMP, 356, supportedModelsToHide);
            this.DataDict.AddCondModels(serialSNMP, 304, supportedModelsToHide);

            this.w("<p>* Some print device models require adding custom Events");
            this.w("<p>Following models require adding Events based on Control Panel Status Messages:<br>");
            this.w(serialSNMP.Keys.Join(", "));
            this.w("<p>Models CX3535, CX4545 and some others will be supported in future releases");
        }

        private void UpdateAlertStateInCache(int iAlertID)
        {
        }

    }
}
