/*
 * Loads alert definitions from the database and data dictionary into one cache, then checks
 * printers' current status codes, status descriptions, control-panel text and supply levels
 * against them. ProcessStatusAlerts handles immediate alerts for one printer or group.
 * ProcessPeriodicalAlerts walks every cached alert and skips those not yet due. Both send each
 * printer through ProcessEachPSVPrinter. With the event log enabled, matches are recorded in
 * AlertEventLog, which marks duplicates and clears alerts that no longer apply; otherwise matches
 * are compared with a per-printer snapshot of earlier codes. Matches send e-mails or run a
 * program, and the success count is written back to the Alert row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common.Alerts;
 
namespace OBTAVEL.Common
{
    /// <summary>
    /// Class for processing status alerts
    /// </summary>
    public class StatusAlerts : CommonBase
    {
        /// <summary>
        /// Data keys read from a printer's values. keyAlertCodes holds a comma-separated list of
        /// status codes and keyAlertDescs a comma-separated list of descriptions, paired with the
        /// codes by position when messages are built. keyControlPanel holds free control-panel
        /// text. Active log entries for status alerts are looked up as "key,code" strings built
        /// from these numbers.
        /// </summary>
        public const int keyAlertCodes = 1321;
        public const int keyAlertDescs = 1322;
        public const int keyControlPanel = 125;

        /// <summary>
        /// When true, processing writes extra diagnostic HTML: codes, users and program output.
        /// LoadAlerts first runs inside the constructor, before a caller can set this field.
        /// </summary>
        public bool bShowDetails;
        /// <summary>
        /// One connection whose current reader is reused by every query in the class, so starting a
        /// nested query replaces the rows of the outer one; several methods depend on reading
        /// fields before the next query.
        /// </summary>
        private PsvDatabase pdb;
        private DataDictReader ddr;
        private PSVData d;
        /// <summary>
        /// Cache built by LoadAlerts; every processing method reads it, so LoadAlerts must have run
        /// before any processing call.
        /// </summary>
        private AlertsCache ac;

        public delegate void wDelegate(string sMsg);

        #region MSV.Alerts.AlertsCache
        /// <summary>
        /// Cache keeping current data from alert processing interval
        /// </summary>
        public class AlertsCache
        {
            /// <summary>
            /// lImmediateAlerts holds alerts with interval 0 or 5 and lPeriodicalAlerts the rest.
            /// dAlerts indexes every loaded alert by A_ID and is the collection
            /// ProcessPeriodicalAlerts walks, so immediate alerts are visited there too.
            /// </summary>
            public List<PSVAlert> lImmediateAlerts;
            public List<PSVAlert> lPeriodicalAlerts;
            public Dictionary<int, PSVAlert> dAlerts;
            /// <summary>
            /// Status codes from the data dictionary keyed by code text; GetSeverity looks codes up
            /// here, including the dotted parent forms.
            /// </summary>
            public Dictionary<string, StatusCode> dStatusCodes;

            public string sMailSvr;
            public string sAdminEmail;
            public string sEmailFrom;
            public string sEmailSubject;
            public string sUsername;
            public string sPassword;
            /// <summary>
            /// SMTP port; LoadAlerts falls back to 25 when the configured text is not an integer.
            /// </summary>
            public int iPort;
            /// <summary>
            /// Set to load time plus iProcessingInterval; a periodical alert is skipped while its
            /// last processing plus its own interval lies beyond this moment.
            /// </summary>
            public DateTime dtNextProcessing;
            /// <summary>
            /// Minutes between processing runs, 60 when the configured value is not an integer.
            /// </summary>
            public int iProcessingInterval;
            /// <summary>
            /// Data keys whose printer values are appended to every alert message, read from
            /// configuration at load and again in the constructor.
            /// </summary>
            public List<int> lstEmailProperties;
        }

        #endregion

        #region Status_Code
        /// <summary>
        /// Description of a printer status code
        /// </summary>
        public class StatusCode
        {
            public string sCode;
            public string sDesc;
            public int iKey;
            public int iSeverity;
        }
        #endregion

        #region OBTAVEL.Common.MSVAlert
        /// <summary>
        /// The real alert
        /// </summary>
        public class PSVAlert
        {
            public int iA_ID;           // Alert Key (auto increment)
            public int iE_ID;           // event ID
            public int iP_ID;           // printer/group ID
            public int iU_ID;           // user/group ID
            public int iFormat;         // Format
            public int iKey;            // Key of the event
            public string sValue;       // Event's value
            public string sName;
            /// <summary>
            /// LoadAlerts turns iInterval into iIntervalMinutes: 1 gives 60, 2 gives 1440, 3 gives
            /// 10080, 4 gives 43200 (a 30-day month), and any other value gives 0.
            /// </summary>
            public int iInterval;       //  alert execution interval type
            public int iIntervalMinutes;// alert execution interval expressed in minutes

            /// <summary>
            /// Codes to match; matching reads only the keys. For toner alerts this is the same
            /// dictionary object shared by every alert of that severity, so changing it through one
            /// alert changes them all.
            /// </summary>
            public Dictionary<string, int> dStatusCodes;
            public Dictionary<string, int> dStatusDescription;
            /// <summary>
            /// Raw comma-separated status text from the Event row, later split into
            /// dStatusDescription; for event groups it also carries the members' texts.
            /// </summary>
            public string sStatusDescription;
            /// <summary>
            /// lUsers and lU_IDs are filled together and only for users with a non-empty e-mail, so
            /// index j in one list belongs to index j in the other. Entries look like "Name
            /// &lt;email&gt;".
            /// </summary>
            public List<string> lUsers;
            public List<int> lU_IDs;

            public DateTime dtLastProcessing;
            public int iAlertType;
            public string sLocation;

            /// <summary>
            /// iBasedOn chooses between status-code matching and usage (supply-level) processing;
            /// for usage alerts sKeys lists the data keys to check and sValue holds the threshold.
            /// </summary>
            public int iBasedOn;
            public int iWaitDays;
            public int iWaitPages;
            public string sKeys;
            /// <summary>
            /// Compared with AView.States.Inactive in ProcessPeriodicalAlerts to skip an alert.
            /// </summary>
            public int State;

            /// <summary>
            /// This alert is not allowing duplicates
            /// </summary>
            public bool NoDuplicates
            {
                // True only for interval 0. Interval 5 also runs on every processing but keeps
                // repeated matches.
                get
                {
                    return (Intervals.Every_processing_without_duplicates == (Intervals)iInterval);
                }
            }

            /// <summary>
            /// Values are the stored Interval numbers; 0 and 5 place an alert in the immediate
            /// list, the others in the periodical list.
            /// </summary>
            public enum Intervals
            {
                Every_processing_without_duplicates = 0,
                Every_processing_with_duplicates = 5,
                Hourly = 1,
                Daily = 2,
                Weekly = 3,
                Montly = 4,
            }
        }
        #endregion

        /// <summary>
        /// Maps each matched supply key to its AlertEventLog record for one printer and one alert.
        /// ProcessUsageAlertForOnePrinter fills it, and it is read when building per-key e-mails
        /// and when running programs.
        /// </summary>
        private class DictKey2AlertEventLog : Dictionary<int, AlertEventLog_Data>
        {
            /// <summary>
            /// Return dictionary value ID if found
            /// </summary>
            /// <param name="key"></param>
            /// <returns>AlertEventLog ID or 0 if dictionary is empty</returns>
            public int Val0(int key)
            {
                // A key stored with a null record, as when saving the log produced nothing, also
                // gives 0; callers then leave the LogID out of the subject.
                if (!ContainsKey(key) || this[key] == null)
                    return 0;
                else
                    return this[key].ID;
            }

            public bool IsDuplicate(int key)
            {
                // Keys not in the map are never duplicates, so such matches are always reported.
                return (ContainsKey(key) && this[key].bDuplicate);
            }
        }

        /// <summary>
        /// Values collected by Save2AlertEventLog_AddValues during one printer's processing. It is
        /// cleared at the start of ProcessAlertForOnePrinter and read after all matches are saved,
        /// so that order must be kept.
        /// </summary>
        private List<string> lststrValues = new List<string>();
        /// <summary>
        /// Per-printer sets of earlier status codes, captured the first time this instance
        /// processes a printer and not refreshed afterwards. Without the event log, interval-0
        /// alerts ignore codes already in these sets.
        /// </summary>
        private Dictionary<int, Dictionary<string, bool>> dPID2OldAlerts = new Dictionary<int, Dictionary<string, bool>>();
        private Dictionary<int, Dictionary<string, bool>> dPID2OldAlertsDesc = new Dictionary<int, Dictionary<string, bool>>();

        /// <summary>
        /// Stores the data source, connection and data dictionary, then builds the alert cache. In
        /// a new instance ac is still null here, so LoadAlerts always runs and the early return
        /// skips the trailing assignment, which LoadAlerts performs itself.
        /// </summary>
        public StatusAlerts(PSVData d, PsvDatabase pdb)
        {
            this.d = d;
            ddr = PsvConfig.datadict;
            this.pdb = pdb;
            if (ac == null)
            {
                LoadAlerts();
                return;
            }
            ac.lstEmailProperties = PsvConfig.EmailProperties;
        }

        #region wEvent wDelegate
        /// <summary>
        /// Event raised while processing printers alerts
        /// </summary>
        public event StatusAlerts.wDelegate wEvent;

        /// <summary>
        /// Generates an wEvent event
        /// </summary>
        /// <param name="s"></param>	
        private void w(string s)
        {
            // Forwards progress text to subscribers; with none attached the text is dropped.
            if (wEvent != null)
                wEvent(s);
        }
        #endregion



        /// <summary>
        /// Rebuilds the whole cache, replacing alerts and codes from any earlier load, so calling
        /// it again reloads configuration. It reads mail settings, loads eligible alerts, builds
        /// the status-code sets by severity, resolves each alert's match values and recipients, and
        /// finally lists the alerts through w.
        /// </summary>
        public void LoadAlerts()
        {
            ac = new AlertsCache();
            ac.sMailSvr = PsvConfig.Read(0x29e);
            ac.sAdminEmail = PsvConfig.Read((int)MsvConfigurationKeys.msv_admin_email);   // email of the administrator
            ac.sEmailFrom = PsvConfig.Read((int)MsvConfigurationKeys.msv_email_from);
            ac.sEmailSubject = PsvConfig.Read((int)MsvConfigurationKeys.msv_email_subject);
            ac.sUsername = PsvConfig.Read((int)MsvConfigurationKeys.msv_smtp_server_username);
            ac.sPassword = PsvConfig.Read((int)MsvConfigurationKeys.msv_smtp_server_password);
            string sPort = PsvConfig.Read((int)MsvConfigurationKeys.msv_smtp_server_port);
            int port;
            if (!int.TryParse(sPort, out port)) port = 25;
            ac.iPort = port;
            string sProcessingInterval = PsvConfig.Read(PsvConfig.iKeyAlertsInterval);    // in minutes
            if (!Int32.TryParse(sProcessingInterval, out ac.iProcessingInterval))
                ac.iProcessingInterval = 60;
            // For example, an interval of 60 loaded at 09:00 gives a next processing time of
            // 10:00.
            ac.dtNextProcessing = DateTime.Now.AddMinutes(ac.iProcessingInterval);

            ac.lImmediateAlerts = new List<PSVAlert>();
            ac.lPeriodicalAlerts = new List<PSVAlert>();

            ac.dAlerts = new Dictionary<int, PSVAlert>();
            ac.dStatusCodes = new Dictionary<string, StatusCode>();
            ac.lstEmailProperties = PsvConfig.EmailProperties;
            
            // search all alerts
            pdb.DotSql
                .Select.AddSql("[Alert].*")
                .From.Tbl("Alert").LeftJoin.Tbl("Printer").On.Fld("Alert", "P_ID").EQ.Fld("Printer", "P_ID")
                .Where.LP
                    .Fld("Alert", "State").EQ.Val(0).Or.Fld("Alert", "State").Is.Null
                .RP.And.LP
                    .Fld("Printer", "Status").EQ.Val(0).Or.Fld("Printer", "Status").Is.Null
                .RP.And.LP
                    .Fld("Printer", "RS_ID").EQ.Val(0).Or.Fld("Printer", "RS_ID").Is.Null
                .RP
                .GetReader();
            // The query keeps alerts whose State is 0 or null and whose printer has Status 0 and
            // RS_ID 0; the left join yields nulls for alerts without a matching Printer row, and
            // the IS NULL tests keep those alerts too.
            while (pdb.Read())
            {	// populate alerts to dictionary PSVAlerts
                // A row that fails to read is logged and skipped, so one bad alert does not stop
                // loading the others.
                try
                {
                    int interval = pdb.ReadInt0("Interval");
                    int intervalMinutes;
                    // Interval codes to minutes; this value only matters for periodical alerts,
                    // since immediate ones run on every pass.
                    switch (interval)
                    {
                        case 1: // hour
                            intervalMinutes = 60;
                            break;
                        case 2: // day
                            intervalMinutes = 60 * 24;
                            break;
                        case 3: // week
                            intervalMinutes = 60 * 24 * 7;
                            break;
                        case 4: // month
                            intervalMinutes = 60 * 24 * 30;
                            break;

                        default: // every interval. Just repeat the logic when we explore the event log 
                            intervalMinutes = 0;
                            break;
                    }
                    PSVAlert a = new PSVAlert();
                    a.iA_ID = pdb.ReadInt0("A_ID");
                    a.iE_ID = pdb.ReadInt0("E_ID");
                    a.iP_ID = pdb.ReadInt0("P_ID");
                    a.iU_ID = pdb.ReadInt0("U_ID");
                    a.iFormat = pdb.ReadInt0("Format");
                    a.iInterval = interval;
                    a.iIntervalMinutes = intervalMinutes;
                    a.dtLastProcessing = pdb.ReadDt("LastProcessing");
                    a.iAlertType = pdb.ReadInt0("AlertType");
                    a.sLocation = pdb.ReadStrN("Location");
                    a.iBasedOn = pdb.ReadInt0("BasedOn");
                    a.iWaitDays = pdb.ReadInt0("WaitDays");
                    a.iWaitPages = pdb.ReadInt0("WaitPages");
                    a.sKeys = pdb.ReadStrN("Keys");
                    a.sValue = pdb.ReadStrN("Value");

                    // A repeated A_ID overwrites the dictionary entry, while each row is still
                    // added to one of the two lists.
                    ac.dAlerts[a.iA_ID] = a;
                    // Intervals 0 and 5 run on every processing, so those alerts go to the
                    // immediate list.
                    if (interval == 0 || interval == 5)
                        ac.lImmediateAlerts.Add(a);
                    else
                        ac.lPeriodicalAlerts.Add(a);
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                }
            }


            // populate options for users
            Dictionary<string, int> dictAlertCodesRed = new Dictionary<string, int>();
            // Code sets per severity, filled below and shared by reference with the toner alerts
            // of matching severity.
            Dictionary<string, int> dictAlertCodesOrange = new Dictionary<string, int>();
            Dictionary<string, int> dictAlertCodesGreen = new Dictionary<string, int>();
            
            // Each subkey of alert_codes is one status code: string 1 holds its severity, string 3
            // the code text and string 11 the description. A subkey whose severity is not an
            // integer is skipped completely and is unknown to GetSeverity.
            KeyElement ke = ddr.GetKey((int)PsvKeys.alert_codes);
            int iStringIDDescr = 11;
            foreach (KeyElement ke1 in ke.alSubkeys)
            {
                string strSeverity = ddr.GetStringName(ke1.iKey, 1);// it stores the severity
                int iSeverity;
                if (Int32.TryParse(strSeverity, out iSeverity))
                {
                    StatusCode psvc = new StatusCode();
                    psvc.iKey = ke1.iKey;
                    psvc.sCode = ddr.GetStringName(ke1.iKey, 3);
                    psvc.sDesc = ddr.GetStringName(ke1.iKey, iStringIDDescr);
                    psvc.iSeverity = iSeverity;
                    ac.dStatusCodes[psvc.sCode] = psvc;

                    // Severities 1, 2 and 3 feed the red, orange and green sets; other severities
                    // are kept only in ac.dStatusCodes.
                    switch (iSeverity)
                    {
                        case 1:
                            dictAlertCodesRed[psvc.sCode] = ke1.iKey;
                            break;
                        case 2:
                            dictAlertCodesOrange[psvc.sCode] = ke1.iKey;
                            break;
                        case 3:
                            dictAlertCodesGreen[psvc.sCode] = ke1.iKey;
                            break;
                    }
                }
            }
            // Second pass over the alerts; it runs after the alert reader is finished because each
            // step below issues its own query on pdb.
            foreach (PSVAlert alert in ac.dAlerts.Values)
            {
                // Only alerts with BasedOn 0 read their Event row; the others keep sKeys and
                // sValue as read from the Alert row.
                if (alert.iBasedOn == 0)
                {
                    pdb.GetReader("select [Name],[Key],[Value],[Status],[Type] from [Event] where [E_ID]=" + alert.iE_ID);
                    if (pdb.Read())
                    {
                        alert.iKey = pdb.ReadInt0("Key");
                        alert.sValue = pdb.ReadStrE("Value");
                        alert.sName = pdb.ReadStrE("Name");
                        alert.sStatusDescription = pdb.ReadStrE("Status");
                        // Type 1 marks an event group: ReadEventGroup appends the member values
                        // and forces iKey to the status-code key, so the branch below parses the
                        // merged lists.
                        if (pdb.ReadInt0("Type") == 1)
                            ReadEventGroup(alert);
                        // Codes and descriptions are trimmed and empty entries dropped; for
                        // example the value "40000, 41.3,,42" gives the codes "40000", "41.3" and
                        // "42".
                        if (alert.iKey == (int)PsvKeys.alert_status_codes)
                        {
                            alert.dStatusDescription = new Dictionary<string, int>();
                            alert.dStatusCodes = new Dictionary<string, int>();
                            foreach (string strCode in alert.sValue.Split(','))//event status value
                            {
                                string s1 = strCode.Trim();
                                if (string.Empty != s1)
                                {
                                    alert.dStatusCodes[s1] = 1;
                                }
                            }

                            foreach (string strCode in alert.sStatusDescription.Split(','))
                            {
                                string s1 = strCode.Trim();
                                if (string.Empty != s1)
                                {
                                    alert.dStatusDescription[s1] = 1;
                                }
                            }
                        }
                        else
                        {
                            // For other keys the alert name is replaced by the data dictionary's
                            // string 11. A key missing from the dictionary, or a condition without
                            // a value, skips the rest of this loop body, including loading the
                            // e-mail recipients.
                            KeyElement ke1 = ddr.GetKey(alert.iKey);
                            if (ke1 == null) continue;
                            alert.sName = ddr.GetStringName(ke1.iKey, 11);
                            // The three toner keys reuse the red, orange and green sets, so such
                            // an alert matches every code of that severity.
                            if (alert.iKey == (int)PsvKeys.AlertToners)
                                alert.dStatusCodes = dictAlertCodesRed;
                            else if (alert.iKey == (int)PsvKeys.AlertTonersOrange)
                                alert.dStatusCodes = dictAlertCodesOrange;
                            else if (alert.iKey == (int)PsvKeys.AlertTonersGreen)
                                alert.dStatusCodes = dictAlertCodesGreen;
                            else
                            {
                                // Other keys take their codes from the key's condition value,
                                // split on commas without trimming, so "A, B" gives "A" and " B".
                                Condition cd = ddr.GetCondition(ke1.iCondition);
                                if (cd == null || cd.Value == null) continue;

                                alert.dStatusCodes = new Dictionary<string, int>();
                                foreach (string strCode in cd.Value.Split(','))
                                {
                                    alert.dStatusCodes[strCode] = 1;
                                }
                            }
                        }
                    }
                }

                // Recipients are resolved only for e-mail alerts. A user row of Type 0 gives one
                // entry when its e-mail is non-empty; any other type is a group, whose member
                // users with an e-mail are all added.
                if (alert.iAlertType == (int)MsvAlerts.Types.Email)
                {
                    alert.lUsers = new List<string>();
                    alert.lU_IDs = new List<int>();
                    // read email from the user
                    pdb.GetReader("select * from [user] where [u_id]=" + alert.iU_ID);
                    if (pdb.Read())
                    {
                        int userGroup = pdb.ReadInt0("Type");
                        if (userGroup == 0)  // this is a simple user
                        {
                            string sUser = pdb.ReadStrE("Name");
                            string sEmail = pdb.ReadStrE("Email").Trim();
                            if (sEmail != "")
                            {
                                alert.lUsers.Add(sUser + " <" + sEmail + ">");
                                alert.lU_IDs.Add(pdb.ReadInt0("U_ID"));
                            }
                        }
                        else // this is a group of users
                        {
                            // This query replaces the reader positioned on the group row, which is
                            // why the group's Type was read first.
                            pdb.GetReader("Select [User].* From [User] inner join [UserGroup] on " +
                                "[User].U_ID = [UserGroup].U_ID  " +
                                "Where [UserGroup].[ParentU_ID] = " + alert.iU_ID);
                            while (pdb.Read())
                            {
                                string sUser = pdb.ReadStrE("Name");
                                string sEmail = pdb.ReadStrE("Email").Trim();
                                if (sEmail != "")
                                {
                                    alert.lUsers.Add(sUser + " <" + sEmail + ">");
                                    alert.lU_IDs.Add(pdb.ReadInt0("U_ID"));
                                }
                            }
                        }
                    }
                }
            }
            pdb.CloseReader();
            //debug 
            foreach (PSVAlert pa in ac.dAlerts.Values)
            {
                // When LoadAlerts runs inside the constructor no handler can be attached yet, so
                // this listing reaches listeners only on later reloads.
                w("<p><li>Alert: " + pa.iA_ID + " : " + pa.sName);
                if (bShowDetails)
                {
                    w("<br>Status Codes: ");
                    foreach (string strCode in pa.dStatusCodes.Keys)
                    {
                        w(strCode + ", ");
                    }

                    w("<br>Users: ");
                    foreach (string s in pa.lUsers)
                        w(s.Replace("<", "&lt;").Replace(">", "&gt;") + ", ");
                }
            }
            w("# Alerts configuration locaded from database #");
        }

        /// <summary>
        /// An event group (EventForm, EventGroupForm) is matched as one event from status
        /// messages that holds the status codes and messages of its member events.
        /// </summary>
        private void ReadEventGroup(PSVAlert alert)
        {
            // Setting iKey here makes LoadAlerts treat the group as a status-code event. Each
            // member's Value and Status is appended with a leading comma: group value "10" with
            // members "20" and "30" becomes "10,20,30", and an empty group value gives ",20,30",
            // whose empty entry the caller's trim filter drops. The member query replaces pdb's
            // reader, so the caller must finish reading the Event row before calling.
            alert.iKey = (int)PsvKeys.alert_status_codes;
            PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams(pdb);
            pdb.GetReaderParams("select [Event].[Value],[Event].[Status] from [Event] inner join [EventGroup] on [EventGroup].[E_ID] = [Event].[E_ID] where [EventGroup].[ParentE_ID]=" + sp.NewParam(alert.iE_ID, DType.Int), sp);
            while (pdb.Read())
            {
                alert.sValue += "," + pdb.ReadStrE("Value");
                alert.sStatusDescription += "," + pdb.ReadStrE("Status");
            }
        }

        /// <summary>
        /// Record in the database the result of processing the alert
        /// </summary>
        /// <param name="pa"></param>
        /// <param name="iCountEmails"></param>
        private void UpdateAlertLastProcessing(PSVAlert pa, int iCountEmails)
        {
            // The in-memory dtLastProcessing is set before the database update, so the next due
            // check uses this time even if the write fails. ProcessingStatus stores the e-mail
            // count passed in; failures are reported through w and not rethrown.
            try
            { 
                PsvDatabase.SqlParams sqlPars = new PsvDatabase.SqlParams("Alert");
                pa.dtLastProcessing = DateTime.Now;
                sqlPars.WhereEq("A_ID", pa.iA_ID, DType.Key);
                sqlPars.SetEq("LastProcessing", pa.dtLastProcessing, DType.DateTime);
                sqlPars.SetEq("ProcessingStatus", iCountEmails, DType.Int);
                pdb.ExecSqlUpdateParams(sqlPars);
            }
            catch (Exception e)
            {
                w("DB Update Error: " + e.Message);
            }
        }



        /// <summary>
        /// Send emails that include values matched and prevents duplicates
        /// </summary>
        /// <param name="pa"></param>
        /// <param name="sMatchCode"></param>
        /// <param name="sFormat"></param>
        /// <param name="p"></param>
        /// <returns>Count of succesfully sent emails</returns>
        private int SendEmails_PrinterAlertEvents(StatusAlerts.PSVAlert pa, PSVPrinter p, List<int> lstKeysMatched, List<int> lstValuesMatched, string[] aNewCodes, DictKey2AlertEventLog dEventKey2AlertEventLog)
        {
            // Sends one message per matched key to every recipient and returns the number of
            // successful sends. lstKeysMatched and lstValuesMatched are parallel by index. For
            // no-duplicate alerts, a key whose log record is a duplicate is skipped, and so is a
            // recipient whose e-mail for that log ID is already marked Sent.
            const string sEOL = "\r\n"; 

            string sSN = VarValNewQ(p, (int)PsvKeys.serial_number);

            AlertMessage msg = new AlertMessage();
                        string msgDescriptions = p.VarValNew(keyAlertDescs);
            if (msgDescriptions == null) msgDescriptions = "";
            // Descriptions pair with codes by position: codes "10,20" with descriptions "Low,Jam"
            // give the items (10, Low) and (20, Jam). A code without a description gets an empty
            // one, and a code that is not an integer becomes 0.
            string[] arrDescriptions = msgDescriptions.Split(',');
            if (aNewCodes != null)
            {
                for( int idx=0; idx < aNewCodes.Length; idx++)
                {
                    string code = aNewCodes[idx];
                    string description = idx < arrDescriptions.Length ? arrDescriptions[idx] : string.Empty;
                    int iCode;
                    int.TryParse(code, out iCode);
                    msg.AddItem(keyAlertDescs, "Status", iCode, description);
                }
            }

            // Each configured property uses the new value, then the current value; properties with
            // no value are left out of the message.
            TraceUtil.TryLog(delegate() // Call emailFieldsGroup is very unlikely to fail, but if it does, we wont block email alert
            {
                string val;
                foreach (int iKey in ac.lstEmailProperties)
                {
                    val = VarValNewQ(p, iKey);
                    if (val == null) val = VarValQ(p, iKey);
                    if (val != null)
                        msg.AddItem(iKey, StringName(iKey), 0, val);
                }
            });

            // Proceed with emails. We need only probes
            w("<pre>");
            w("Send Emails" + sEOL);
            w(" Email Server: " + ac.sMailSvr);

            // The sender text is only written to the progress output here; SendEmailError passes
            // just recipient, subject and body to Email.
            string sFrom = ac.sEmailFrom + " <" + ac.sAdminEmail + ">";
            w(sEOL + "[From] " + sFrom);

            int iCountEmails = 0;
            string sSubject = string.Empty;
            // loop for each matched pair <keys, values>
            for (int i = 0; i < lstKeysMatched.Count; i++)
            {
                int iKey = lstKeysMatched[i];
                int iValue = lstValuesMatched[i];
                
                // Prevent duplicates
                if (pa.NoDuplicates && dEventKey2AlertEventLog != null && dEventKey2AlertEventLog.IsDuplicate(iKey))
                    continue;
                
                // Build the subject
                string sEventName = StringName(iKey);
                // LogID 0 means no log record, and then the LogID part is left out of the subject.
                int iLogID = dEventKey2AlertEventLog != null ? dEventKey2AlertEventLog.Val0(iKey) : 0; 
                // Example subject: "addr, model, Cyan 12% <= 15%, LogID:42, AlertID:7, SN:X1"; the
                // current value and the threshold are both shown with a percent sign.
                sSubject = p.Address + ", " + p.Model + ", " + sEventName + " " + iValue +
                     "% <= " + pa.sValue + "%" + (iLogID == 0 ? null : ", LogID:" + iLogID) + ", AlertID:" + pa.iA_ID;
                if (!string.IsNullOrEmpty(sSN))
                    sSubject += ", SN:" + sSN;
                w(sEOL + sEOL + "[Subject] " + sSubject);

                // Body
                string sMessage = "Event: " + sEventName + " <= " + pa.sValue +
                    "%" + "\r\nCurrent Value: " + iValue + "%" + sEOL +
                    msg.GetText() + sEOL + System.DateTime.Now;

                w(sEOL + "[Body]" + sEOL + sMessage);
                w("[To]");
                for (int j = 0; j < pa.lUsers.Count; j++) // loop users
                {
                    string s = pa.lUsers[j];
                    w(sEOL + s.Replace("<", "&lt;").Replace(">", "&gt;"));
                    int iUserID = pa.lU_IDs[j];
                    // With NoDuplicates, the e-mail log for this log ID and user is checked first,
                    // and an earlier Sent row stops the send to this user only; other users are
                    // still tried.
                    AlertEmailLog.Data prevEmailSent = null;
                    string sMsgForLog = "Alert Email to: " + s + " U_ID: " + iUserID + " Subject: " + sSubject;
                    if (pa.NoDuplicates)
                    {
                        prevEmailSent = AlertEmailLog.Select(pdb, iLogID, iUserID);
                        if ((prevEmailSent != null) && (prevEmailSent.State == AlertEmailLog.States.Sent))
                        {
                            w(sEOL + " ### Prevented Duplicate Email!");
                            PSVCore.TraceUtil.LogMessage("Prevented Duplicate: " + sMsgForLog);
                            continue;
                        }
                    }
                    // An Attempt row is inserted before sending and updated with the send result
                    // afterwards, so the log shows an attempt even if the send never returns.
                    AlertEmailLog.Data dbLog = new AlertEmailLog.Data(iLogID, iUserID, DateTime.Now, AlertEmailLog.States.Attempt, null);
                    TraceUtil.TryLog(delegate()
                    {
                        AlertEmailLog.Insert(pdb, dbLog);
                    });

                    string sErMsg = SendEmailError(sSubject, s, sMessage);
                    // Only a null error message counts as a successful send.
                    iCountEmails += ((sErMsg == null) ? 1 : 0);
                    PSVCore.TraceUtil.LogMessage(sMsgForLog + (sErMsg == null?null: " Error: " + sErMsg));
                    dbLog.UpdateErrorStatus(sErMsg);
                    TraceUtil.TryLog(delegate()
                    {
                        AlertEmailLog.Update(pdb, dbLog);
                    });
                        
                } // end loop users

            } // end loop for each matched pair <keys, values>

            w("</pre>");
            return iCountEmails;

        }

        /// <summary>
        /// Sends one stand-alone message per user. It returns -1, not a count, when the VELSAREX
        /// custom hook reports that it handled the alert.
        /// </summary>
        private int SendEmails_PrinterAlert(StatusAlerts.PSVAlert pa, PSVPrinter p, string sMatchCode, string[] aNewCodes)
        {
            // Example subject: "Printer Alert: addr, model Status: 40000 AlertID: 7 SN:X1"; the
            // serial part is added only when a serial number is found.
            string sSN = VarValNewQ(p, (int)PsvKeys.serial_number); 
            
            string sSubject = "Printer Alert: " + p.Address + ", " + p.Model + " Status: " + sMatchCode + " AlertID: " + pa.iA_ID;
            if (!string.IsNullOrEmpty(sSN))
                sSubject += " SN:" + sSN;
            AlertMessage msg = new AlertMessage();
            msg.AddItem(0, "Event", 0, pa.sName);
            string msgDescriptions = p.VarValNew(keyAlertDescs);
            if (msgDescriptions == null) msgDescriptions = "";
            string[] arrDescriptions = msgDescriptions.Split(',');
            if (aNewCodes != null)
            {
                for (int idx = 0; idx < aNewCodes.Length; idx++)
                {
                    string code = aNewCodes[idx];
                    string description = idx < arrDescriptions.Length ? arrDescriptions[idx] : string.Empty;
                    int iCode;
                    int.TryParse(code, out iCode);
                    msg.AddItem(keyAlertDescs, "Status", iCode, description);
                }
            }
            TraceUtil.TryLog(delegate() // Call is very unlikely to fail, but if it does, we wont block email alert
            {
            	string val;
                foreach (int iKey in ac.lstEmailProperties)
                {
                    val = VarValNewQ(p, iKey);
                    if( val == null ) val = VarValQ(p, iKey);
                    if (val != null)
                        msg.AddItem(iKey, StringName(iKey), 0, val);
                }
            });

            string extraUserData = string.Empty;
            string _email;
            // When the registry customer value equals one specific name, ignoring case, the
            // message gets the printer ID and recipients and goes to a custom hook; if the hook
            // reports it handled the alert, no e-mail is sent and -1 is returned.
            if (string.Compare(PsvConfig.GetRegistryValue("sCustomer"), "VELSAREX", true) == 0)
            {
                msg.iP_ID = p.P_ID;
                msg.lUsers = pa.lUsers;
                if (PSVCustomCall.ProcessAlert(msg))
                    return -1;
                
                // When the e-mail property is configured, the printer's e-mail value is appended
                // to the body; a value with a backslash after its first character is swapped for
                // custom user data.
                if (ac.lstEmailProperties.Contains((int)PsvKeys.email))    //those are user 
                {
                    _email = extraUserData = VarValNewQ(p, (int)PsvKeys.email);              
                    if (!string.IsNullOrEmpty(_email) && _email.IndexOf("\\") > 0)
                        extraUserData = PSVCustomCall.UserData4EmailAlerts(_email);       
                }
            }

            //  Proceed with the adminstration email. Need only for logging purpose 
            w("<pre>");
            w("Send Emails" + "\r\n");
            w(" Email Server: " + ac.sMailSvr);

            string sFrom = ac.sEmailFrom + " <" + ac.sAdminEmail + ">";
            w("\r\n" + "[From] " + sFrom);

            w("\r\n" + "[Subject] " + sSubject);

            w("\r\n" + "[Body]\r\n" + msg.GetText());

            w("\r\n[To]");

            // The sent body is the message text, a line break, then the extra user data; the
            // progress output shows the message text without that extra data.
            string sTotalBodyMessage = msg.GetText() +"\r\n" + extraUserData;
            int iCountEmails = 0;
            // Each recipient gets a separate message, and the return value counts successful
            // sends.
            foreach (string s in pa.lUsers)  // loop users 
            {
                w("\r\n" + s.Replace("<", "&lt;").Replace(">", "&gt;"));
               
                iCountEmails += SendEmail(sSubject, s, sTotalBodyMessage);
            }   // end loop users
            w("</pre>");
            return iCountEmails;
        }

        /// <summary>
        /// Sends the combined body built by Append2Email to every recipient and returns the number
        /// of successes. The subject is the configured subject plus " : " and the alert name, or
        /// plus " AlertID: n" when the name is null and usage alerts are enabled. A null body sends
        /// nothing and returns 0.
        /// </summary>
        private int SendBuilkEmail(string sbEmail, StatusAlerts.PSVAlert pa)
        {
            int iCountEmails = 0;
            if (sbEmail != null)
            {
                    string sMessage = sbEmail.ToString();
                    string sSubject = ac.sEmailSubject;
                    if (pa.sName != null) sSubject += " : " + pa.sName;
                    else if( PsvConfig.UsageAlertsEnabled ) sSubject += " AlertID: " + pa.iA_ID;

                    w("<p>Email:<pre>" + sMessage + "</pre><br>");
                    foreach (string s in pa.lUsers)
                    {
                        w("<li>Sending to: " + s.Replace("<", "&lt;").Replace(">", "&gt;"));
                        
                        iCountEmails += SendEmail(sSubject, s, sMessage);
        

                    }
              }
            return iCountEmails;
        }
        /// <summary>
        /// Turns SendEmailError's result into a count: 1 for success, 0 for failure.
        /// </summary>
        protected int SendEmail(string sSubject, string sTo, string sMessage)
        {
            if (SendEmailError(sSubject, sTo, sMessage) == null)
                return 1;
            else return 0;
        }

        /// <summary>
        /// Returns null on success or the exception message on failure. Errors are logged and
        /// reported through w but never thrown, so callers keep going through the remaining
        /// recipients.
        /// </summary>
        protected string SendEmailError(string sSubject, string sTo, string sMessage)
        {
            try
            {
                Email email = new Email(sTo, sSubject, sMessage, Email.MailType.Text);
                email.SendEmail();
                return null;
            }
            catch (Exception e)
            {
                PSVCore.TraceUtil.LogError(e);
                w("<p>Error sending email: " + e.Message);
                return e.Message;
            }
        }


        /// <summary>
        /// Appends one printer's block to a combined e-mail: matched values, printer ID, address,
        /// event name, status pairs, configured properties and extra user data. The model line is
        /// added only when the builder does not already contain the model-name label, so once any
        /// block carries that label later blocks get no model line.
        /// </summary>
        private void Append2Email(System.Text.StringBuilder sb, StatusAlerts.PSVAlert pa, 
            PSVPrinter p, string sMatchCode, string[] aNewCodes)
        {
            AlertMessage msg = new AlertMessage();
            msg.AddItem(0, "Status Match Values", 0, sMatchCode);
            msg.AddItem(0, "Printer ID", 0, p.P_ID.ToString());
            msg.AddItem(0, "Address", 0, p.Address);
            msg.AddItem(0, "Event", 0, pa.sName);

            string msgDescriptions = p.VarValNew(keyAlertDescs);
            if (msgDescriptions == null) msgDescriptions = "";
            string[] arrDescriptions = msgDescriptions.Split(',');
            if (aNewCodes != null)
            {
                for( int idx=0; idx < aNewCodes.Length; idx++)
                {
                    string code = aNewCodes[idx];
                    string description = idx < arrDescriptions.Length ? arrDescriptions[idx] : string.Empty;
                    int iCode;
                    int.TryParse(code, out iCode);
                    msg.AddItem(keyAlertDescs, "Status", iCode, description);
                }
            }
            // Property failures here are caught directly and logged through Engine, and the block
            // is still appended.
            try
            {
                string val;
                foreach (int iKey in ac.lstEmailProperties)
                {
                    val = VarValNewQ(p, iKey);
                    if (val == null) val = VarValQ(p, iKey);
                    if (val != null)
                        msg.AddItem(iKey, StringName(iKey), 0, val);
                }
            }
            catch (System.Exception ex)
            {
                Engine.LogError(ex);
            }

            string extraUserData = string.Empty;
            string _email;

            if (string.Compare(PsvConfig.GetRegistryValue("sCustomer"), "VELSAREX", true) == 0)
            {
                msg.iP_ID = p.P_ID;
                msg.lUsers = pa.lUsers;
                // When the custom hook reports it handled the alert, the method returns without
                // appending anything for this printer.
                if (PSVCustomCall.ProcessAlert(msg))
                {
                    sb = null;
                    return;
                }
                
                if (ac.lstEmailProperties.Contains((int)PsvKeys.email))  //those are users
                {
                    _email = extraUserData = VarValNewQ(p, (int)PsvKeys.email);

                    if (!string.IsNullOrEmpty(_email) && _email.IndexOf("\\") > 0)
                        extraUserData = PSVCustomCall.UserData4EmailAlerts(_email);       
                }
            }

            sb.Append(msg.GetText()).Append( "\r\n" + extraUserData);
            if (!sb.ToString().Contains(StringName((int)PsvKeys.modelname)) )
                    sb.Append(StringName((int)PsvKeys.modelname) + ": " + p.Model);
        }


        /// <summary>
        /// returns either 1(if an email is send out successfully), 0(if an email is not send out successfully), or -1(if this is a build alert). 
        /// </summary>
        /// <param name="pa"></param>
        /// <param name="p"></param>
        /// <param name="sCode"></param>
        /// <param name="aDescription"></param>
        /// <param name="sbEmail"></param>
        /// <returns></returns>
        private int EmailCount(StatusAlerts.PSVAlert pa, PSVPrinter p, string sCode, string[] aDescription, System.Text.StringBuilder sbEmail)
        {
            // Alone format returns SendEmails_PrinterAlert's result, which is a count or -1. Other
            // formats append this printer's block to the given builder and return 0.
            if (pa.iFormat == (int)MsvAlerts.Formats.Alone)
                return SendEmails_PrinterAlert(pa, p, sCode, aDescription);
            else
            {
                if (sbEmail == null)
                    sbEmail = new StringBuilder();
                Append2Email(sbEmail, pa, p, sCode, aDescription);
            }
            return 0;
        }

        /// <summary>
        /// Add logging to AlertEventLog and lstValues the number of keys/descriptions matched 
        /// </summary>
        /// <param name="objPrinter"></param>
        /// <param name="objAlert"></param>
        /// <param name="iAlertEventKey">Key (the event, or keyAlertEvents) for the value found</param>
        /// <param name="iLogKey"></param>
        /// <param name="strValue">Value found</param>
        /// <param name="VarVal100"></param>
        /// <returns></returns>
        private AlertEventLog_Data Save2AlertEventLog_AddValues(PSVPrinter objPrinter, StatusAlerts.PSVAlert objAlert, int iAlertEventKey, int iLogKey, string strValue, int? VarVal100)
        {
            // Records the match, then adds strValue to lststrValues unless the alert forbids
            // duplicates and the record is a duplicate. Only values in that list lead to actions,
            // so a repeated match on an interval-0 alert is logged but not sent again.
            AlertEventLog_Data ael = null;
            TraceUtil.TryLog(delegate() // This shouldnt fail, so it has db access, but if it does we wont block our alerts
            {
                ael = Save2AlertEventLog(objPrinter, objAlert, iAlertEventKey, iLogKey, strValue, VarVal100);
                // Equivalent to: interval is not 0, or the record is not a duplicate. With
                // interval 5 a repeated match is kept; with interval 0 it is dropped.
                bool bKeepEmailAlert = 
                    objAlert.iInterval != (int)PSVAlert.Intervals.Every_processing_without_duplicates ||
                    (objAlert.iInterval == (int)PSVAlert.Intervals.Every_processing_without_duplicates && !ael.bDuplicate);
                if (bKeepEmailAlert) lststrValues.Add(strValue);
            });
            return ael;
        }

        /// <summary>
        /// Save date to AlertEventLog table 
        /// </summary>
        /// <param name="objPrinter"></param>
        /// <param name="objAlert"></param>
        /// <param name="iAlertEventKey">Key (the event, or keyAlertEvents) for the value found</param>
        /// <param name="iLogKey"></param>
        /// <param name="strValue">Value found</param>
        /// <param name="VarVal100"></param>
        /// <returns></returns>
        private AlertEventLog_Data Save2AlertEventLog(PSVPrinter objPrinter, StatusAlerts.PSVAlert objAlert, int iAlertEventKey, int iLogKey, string strValue, int? VarVal100)
        {
            // Finds the existing record for this printer, alert, key and value, then decides
            // between inserting and updating. Without a record it inserts. Status alerts with a
            // record update it and become duplicates. Usage alerts insert a new record when the
            // old one is not Verified, and otherwise start a new record only when the supply was
            // replaced since detection. The page count comes from the printer's new event-log page
            // count, 0 when not an integer.
            int ID;
            int iPageCount;
            string strPageCount;
            #region get PageCount
            iPageCount = 0;
            strPageCount = VarValNewQ(objPrinter, (int)PsvKeys.event_log_page_count);
            Int32.TryParse(strPageCount, out iPageCount);
            #endregion

            #region Searching for existing record
            int iRepeat = 0;
            DbAction iDbAction = DbAction.None;

            // The flag passed to Select is true for every alert except usage alerts.
            bool ignoreAIDForKeys = objAlert.iBasedOn != (int)MsvAlerts.BasedOnOptions.UsageAlert;
            AlertEventLog_Data ael = AlertEventLog.Select(pdb, objPrinter.P_ID, objAlert, iAlertEventKey, strValue, ignoreAIDForKeys);
            if (ael != null)
            {
                ael.bDuplicate = false;
                // Repeat is read from pdb's current row, not from ael, so it relies on Select
                // leaving the reader on the found row; it must be read before HasSupplyReplaced
                // starts another query.
                iRepeat = pdb.ReadInt0("Repeat");
                if (objAlert.iBasedOn == (int)MsvAlerts.BasedOnOptions.UsageAlert)
                {
                    if (ael.Status != (int)AlertEventLog.States.Verified)
                    {
                        iDbAction = DbAction.Insert;
                        ael.bDuplicate = false;
                    }
                    else
                    {
                        TraceUtil.TryLog(delegate() { HasSupplyReplaced(ael); });

                        if (ael.bDuplicate)
                        {
                            iDbAction = DbAction.Update;
                        }
                        else
                        {
                            // A replaced supply clears the old record with the change date and key
                            // and inserts a fresh one, so a new alert cycle starts and the value
                            // is reported again.
                            TraceUtil.TryLog(delegate() { AlertEventLog.ClearAlertById(pdb, ael.ID,ael.SupplyChanged, ael.SupplyChangeKey); });
                            iDbAction = DbAction.Insert;
                        };
                    }                  
                }
                else
                {
                    // A status alert that is still active only bumps its Repeat count and is
                    // marked a duplicate.
                    iDbAction = DbAction.Update;
                    ael.bDuplicate = true;
                }
            }
            else
            {
                iDbAction = DbAction.Insert;
            }
            #endregion

            #region Insert/Update projects
            if (iDbAction == DbAction.Insert)
            {
                // New records start with detected and updated times set to now, Repeat 0, and the
                // logging value and VarVal100 passed in.
                ID = pdb.GetNextID("AlertEventLog", "ID");

                ael = new AlertEventLog_Data(ID, objAlert.iA_ID, objPrinter.P_ID, objAlert.iE_ID, iAlertEventKey,
                                    strValue, iPageCount, System.DateTime.Now, System.DateTime.Now, 
                                    0, 0, iLogKey, VarVal100);

                AlertEventLog.Insert(pdb, ael);
            }
            else if (iDbAction == DbAction.Update)
            {
                ID = ael.ID;
                // For example Repeat 3 becomes 4, and the stored value and page count are
                // refreshed.
                iRepeat += 1;
                ael.Updated = System.DateTime.Now;
                ael.Repeat = iRepeat;
                ael.Value = strValue;
                ael.PageCount = iPageCount;

                AlertEventLog.Update(pdb, ael);                
            };
            #endregion

            return ael;
        }

        private enum DbAction
        {
            None, Insert, Update
        };

        /// <summary>
        /// Discover if a supply was replaced and change ael.SupplyChanged and ael.SupplyChangeKey
        /// </summary>
        /// <param name="ael"></param>
        private void HasSupplyReplaced(AlertEventLog_Data ael)
        {
            // Decides whether the supply behind a usage alert changed since it was detected, by
            // scanning the logged values of the key or its active sub-variables. Toner keys expect
            // falling values and other keys rising ones. The first break sets SupplyChanged,
            // SupplyChangeKey and a false duplicate flag; with no break the record is marked a
            // duplicate.
            bool asc = !IsTonerKeys(ael.AlertEventKey);
            int? prevReadValue = null;

            // The key's subvariables, or the key itself when it has none (it holds its values).
            string vKeys = MarchedVarSubkeys(ael.P_ID, ael.AlertEventKey); // e,g. 121,122,123
            pdb.DotSql
                .Select.All
                .From.Tbl("VarLog")
                .Where.Fld("Printer").EQ.Val(ael.P_ID)
                .And.Fld("Key").In.
                    LP.AddSql(vKeys).RP
                .And.Fld("DateTime").GE.Val(ael.Detected).And.Fld("DateTime").LE.Val(DateTime.Now)
                .OrderBy.Fld("DateTime").Asc
                .GetReader();
            // Rows are read in time order, and the first row only sets the previous value. Example
            // for a toner key with TonerReplacedValue 80: the values 20, 15, 90 break at 90, which
            // rises and is not below 80. For a non-toner key, 70, 85, 60 breaks at 60.
            while (pdb.Read())
            {
                int value = pdb.ReadInt0("Value");
                if (prevReadValue.HasValue && !IsValueInSequence(prevReadValue.Value, value, asc))
                {
                    ael.SupplyChanged = pdb.ReadDt("DateTime");
                    ael.SupplyChangeKey = pdb.ReadIntN("Key");
                    ael.bDuplicate = false;
                    return;
                }
                prevReadValue = value;
            }
            ael.bDuplicate = true;
        }

        /// <summary>
        /// Returns the key's sub-variable keys as a comma list for an IN clause, keeping only those
        /// without a condition or whose condition holds for the printer. A key with no dictionary
        /// entry or no sub-variables returns itself, since it holds its own values. With
        /// sub-variables 501 (no condition) and 502 (condition false) the result is "501".
        /// </summary>
        private string MarchedVarSubkeys(int p_id, int key)
        {
            KeyElement mainKeyElement = PsvConfig.datadict.GetKey(key);
            if (mainKeyElement == null || mainKeyElement.alSubVars == null || mainKeyElement.alSubVars.Count == 0)
                return key.ToString();
            string res = string.Empty;
            PSVPrinter objPrinter = d.GetPrinter(p_id);
            foreach (KeyElement ke in mainKeyElement.alSubVars)
            {
                if (ke.iCondition > 0 && !objPrinter.CheckCondCached(ke.iCondition))
                    continue;
                if (!string.IsNullOrEmpty(res)) res += ",";
                res += ke.iKey; 
            }

            return res;
        }

        /// <summary>
        /// When supply is replaced, the supply percentage is going down
        /// </summary>
        /// <param name="iPreviousValue"></param>
        /// <param name="iCurrentValue"></param> 
        /// <param name="bIncreasingSequence"> asc = decreasing percentage</param>
        /// <returns></returns>
        private bool IsValueInSequence(int iPreviousValue, int iCurrentValue, bool bIncreasingSequence)
        {
            // Toner values are in sequence when they do not rise, or when they rise but stay below
            // TonerReplacedValue; a rise to that level or above counts as a replacement. Other
            // values are in sequence when they do not fall, so any drop counts as a change.
            if (!bIncreasingSequence)  // [100,99,97,...,0,replace,100,99..]
                return iCurrentValue <= iPreviousValue || iCurrentValue < PsvConfig.TonerReplacedValue;
            else //  [lowtoner,lowtoner+1..99,100,clear,99,98.. ]
                return iCurrentValue >= iPreviousValue;
        }

        private bool IsTonerKeys(int iAlertEventKey)
        {
            // Linear search of PSVPrinter.arrKeyToner; any key not in it is handled as an
            // increasing value.
            foreach (int key in PSVPrinter.arrKeyToner)
            {
                if (iAlertEventKey == key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Process alert for one printer record
        /// </summary>
        /// <param name="p"></param>
        /// <param name="objAlert"></param>
        /// <param name="sbEmail">string builder will be set to null if custom code returns a result that informs it to supress email notification</param>
        /// <param name="bAllData"></param>
        /// <returns>count of emails send</returns>
        private int ProcessAlertForOnePrinter(PSVPrinter p, StatusAlerts.PSVAlert objAlert,
            ref System.Text.StringBuilder sbEmail, bool bAllData, out bool bAlertFound)
        {
            // Event-log processing for one printer and one alert. It loads the active log entries,
            // hands usage alerts to ProcessUsageAlertForOnePrinter, and otherwise records or
            // clears each configured code and description. The collected values then drive one
            // action. Returns the e-mails counted and sets bAlertFound when anything matched.
            int iCountEmails = 0;
            bAlertFound = false;
            lststrValues.Clear();
            try
            {
                // Active log entries for this printer, keyed by "key,value" strings for status
                // alerts and by key strings for usage alerts; the usage path passes the mapped
                // number to ClearAlertById.
                Dictionary<string, int> dActiveAlertsEvents = AlertEventLog.GetActive(pdb, p.P_ID, 
                    objAlert.iBasedOn != (int)MsvAlerts.BasedOnOptions.UsageAlert, objAlert);

                if (objAlert.iBasedOn == (int)MsvAlerts.BasedOnOptions.UsageAlert)
                {
                    return ProcessUsageAlertForOnePrinter(p, objAlert, ref sbEmail, bAllData, ref bAlertFound, dActiveAlertsEvents);
                }

                string strNewStatusCodes = p.VarValNew(keyAlertCodes);  // generic status codes 
                string strNewAlertCodesDescr = p.VarValNew(keyAlertDescs);
                string strControlPanelStatus = p.VarValNew(keyControlPanel);
                string[] arrStatusCodes = new string[] { };
                if (!string.IsNullOrEmpty(strNewStatusCodes))
                    arrStatusCodes = strNewStatusCodes.Split(',');
                
                // 1. for codes
                // If needed alerts for codes are not active -- clear them
                // If alerted codes are active, save them into AlertEventLog and extends arrays for customAlertProcessing
                if (arrStatusCodes.Length > 0 && objAlert.dStatusCodes != null)
                {
                    // A code matches only when it equals a whole element of the current list,
                    // without trimming: the current value "10, 20" holds " 20", which does not
                    // equal the alert code "20".
                    foreach (string strCode in objAlert.dStatusCodes.Keys)
                    {
                        if (!string.IsNullOrEmpty(strNewStatusCodes) && arrStatusCodes.Contains(strCode))
                        {
                            Save2AlertEventLog_AddValues(p, objAlert, keyAlertCodes,
                                0, strCode, null);
                            w("<li>" + p.Address + " MATCH STATUS CODE: " + strCode);
                            bAlertFound = true;

                        }
                        else// Currently code not found for this alert, need to clear it from log
                        {
                            // The key matches how active entries are looked up, for example
                            // "1321,40000" for status code 40000.
                            string strLogKey = keyAlertCodes.ToString() + "," + strCode;
                            if (dActiveAlertsEvents.ContainsKey(strLogKey))
                            {
                                AlertEventLog.ClearAlert(pdb, p.P_ID, keyAlertCodes, strCode, bAllData, false, objAlert);
                            }
                        }
                    }
                }

                // 2. for status descriptions
                // If needed alerts for descriptions are not active -- clear them
                // If alerted descriptions are active, save them into AlertEventLog 
                //        and extends arrays for customAlertProcessing
                if (objAlert.dStatusDescription != null && objAlert.dStatusDescription.Keys.Count > 0)
                {
                    foreach (string strCode in objAlert.dStatusDescription.Keys)
                    {
                        // A description matches as a case-insensitive substring of the current
                        // description text, and failing that of the control-panel text. A
                        // description matching neither clears any active entry under both keys.
                        if (!string.IsNullOrEmpty(strNewAlertCodesDescr)
                            && strNewAlertCodesDescr.IndexOf(strCode, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            Save2AlertEventLog_AddValues(p, objAlert, keyAlertDescs,
                                0, strCode, null);
                            w("<li>" + p.Address + " MATCH STATUS DESCRIPTION: " + strCode);
                            bAlertFound = true;
                        }
                        else if (!string.IsNullOrEmpty(strControlPanelStatus)
                                     && strControlPanelStatus.IndexOf(strCode, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            Save2AlertEventLog_AddValues(p, objAlert, keyControlPanel,
                                0, strCode, null);
                            w("<li>" + p.Address + " MATCH CONTROL PANEL: " + strCode);
                            bAlertFound = true;
                        }
                        else 
                        {
                            string strLogKey = keyAlertDescs.ToString() + "," + strCode;
                            if (dActiveAlertsEvents.ContainsKey(strLogKey))
                                AlertEventLog.ClearAlert(pdb, p.P_ID, keyAlertDescs, strCode, bAllData, false, objAlert);

                            strLogKey = keyControlPanel.ToString() + "," + strCode;
                            if (dActiveAlertsEvents.ContainsKey(strLogKey))
                                AlertEventLog.ClearAlert(pdb, p.P_ID, keyControlPanel, strCode, bAllData, false, objAlert);
                        }
                    }
                }



                // Values are joined with commas and the trailing comma removed, so "40000" and
                // "41.3" become "40000,41.3".
                if (lststrValues.Count > 0)
                {
                    StringBuilder sbl = new StringBuilder();
                    foreach (string str in lststrValues)
                        sbl.Append(str + ",");
                    sbl.Remove(sbl.Length - 1, 1);
                    // Alert type 2 is only logged (ProcessPeriodicalAlerts shows it as "Log
                    // alert"), so it triggers no e-mail or program.
                    if (objAlert.iAlertType != 2)
                       iCountEmails += ExecuteAction(objAlert, p, sbl.ToString(), ref sbEmail, null, null, null);
                }

                return iCountEmails;
            }
            catch (Exception e)
            {
                Engine.LogError(e);
                iCountEmails = 0;
            }
            return iCountEmails;
        }

        /// <summary>
        /// Parses the threshold from sValue (0 when not an integer) and asks GetKeysInAlert for the
        /// matched keys, with parallel VarVal100 and logging values, plus supply keys. Each match
        /// is logged, and actions run when at least one value passed the duplicate filter. Supply
        /// keys with an active entry are then cleared, except toner keys still below
        /// TonerReplacedValue.
        /// </summary>
        private int ProcessUsageAlertForOnePrinter(PSVPrinter p, StatusAlerts.PSVAlert objAlert,
            ref System.Text.StringBuilder sbEmail, bool bAllData, ref bool bAlertFound,
            Dictionary<string, int> dActiveAlertsEvents)
        {
            int iCountEmails = 0;
            AlertsFromValues afv = new AlertsFromValues();
            int alertValue = 0;
            int.TryParse(objAlert.sValue, out alertValue);

            string[] Keys = objAlert.sKeys.Split(',');
            List<int> lstKeysMatched = null, lstSupplyKeys = null, lstVarVals100Matched = null, lstSupplyLoggingMatched =null;
            afv.GetKeysInAlert(p, Keys, alertValue, out lstKeysMatched, out lstVarVals100Matched, out lstSupplyKeys, out lstSupplyLoggingMatched);
            
            if (lstKeysMatched.Count > 0)
            {
                bAlertFound = true;
                w("<li>" + p.Address + " MATCH USAGE ALERTS: ");
                StringBuilder sbLogged = new StringBuilder();
                DictKey2AlertEventLog dEventKey2AlertEventLog = new DictKey2AlertEventLog();
                for (int i = 0; i < lstKeysMatched.Count; i++)
                {
                    int iKey = lstKeysMatched[i];
                    int iLogValue = lstSupplyLoggingMatched[i];
                    int iVarVal100 = lstVarVals100Matched[i];
                    // For example a Cyan key with threshold "15" is logged as "Cyan <= 15"; this
                    // text is both the stored value and part of the e-mail values.
                    string eventName = StringName(iKey) + " <= " + objAlert.sValue;
                    sbLogged.Append(eventName + ", ");
                    AlertEventLog_Data ael = 
                        Save2AlertEventLog_AddValues(p, objAlert, iKey, iLogValue, eventName, iVarVal100);
                    dEventKey2AlertEventLog[iKey] = ael;
                }
                w(sbLogged.ToString());
                // All matched keys are passed even when only some are new; ExecuteAction and the
                // e-mail sender skip the duplicate ones again per key.
                if (lststrValues.Count > 0 && objAlert.iAlertType != 2)
                iCountEmails += ExecuteAction(objAlert, p, sbLogged.ToString(),
                              ref sbEmail, lstKeysMatched, lstVarVals100Matched, dEventKey2AlertEventLog);
            }
            foreach (int iKey in lstSupplyKeys)
            {
                string supplyKey = iKey.ToString();
                // A toner whose current value is still below the replaced level keeps its alert
                // active; a missing or non-numeric value does not protect it.
                if (IsTonerKeys(iKey))
                {
                    string sCurrentValue = p.VarValQCE(iKey, true);
                    int iCurrentValue;
                    if (!string.IsNullOrEmpty(sCurrentValue) && int.TryParse(sCurrentValue, out iCurrentValue)
                        && iCurrentValue < PsvConfig.TonerReplacedValue)  // supply still below the replaced level
                        continue;
                }
                if (dActiveAlertsEvents.ContainsKey(supplyKey))
                    AlertEventLog.ClearAlertById(pdb, dActiveAlertsEvents[supplyKey]);
            }
            return iCountEmails;
        }

        /// <summary>
        /// Email the users or run a program for the values found
        /// </summary>
        /// <param name="pa"></param>
        /// <param name="p"></param>
        /// <param name="strValue"> strValue for running a program</param>
        /// <param name="sbEmail"></param>
        /// <param name="lstKeysMatched"></param>
        /// <param name="lstVarVals100Matched"></param>
        /// <param name="dEventKey2AlertEventLog"></param>
        /// <returns>count of emails send</returns>
        private int ExecuteAction(StatusAlerts.PSVAlert pa, PSVPrinter p, string strValue,
           ref System.Text.StringBuilder sbEmail, List<int> lstKeysMatched, List<int> lstVarVals100Matched,
            DictKey2AlertEventLog dEventKey2AlertEventLog)
        {
            // Carries out an alert's action for the values found. E-mail alerts use the Details,
            // Alone or combined format; program alerts run once with the event name, or once per
            // matched key. Returns the number of e-mails sent, and exceptions are logged and end
            // the action.
            int iCountEmail = 0;
            try
            {
                // strNewStatusCodes always has event alert 
                string strNewStatusCodes = p.VarValNew(keyAlertCodes);  // generic status codes 
                // Current status codes, split for the status lines of the messages.
                string[] aNewCodes = PSVCore.StringUtil.Split(strNewStatusCodes, ',');

                if (pa.iAlertType == (int)MsvAlerts.Types.Email)
                {
                    // a status alert has no matched keys: its details go into the combined e-mail,
                    // as in the processing without the event log
                    if (pa.iFormat == (int)MsvAlerts.Formats.Details && lstKeysMatched != null)
                    {
                        iCountEmail += SendEmails_PrinterAlertEvents(pa, p, lstKeysMatched, lstVarVals100Matched, aNewCodes, dEventKey2AlertEventLog);
                    }
                    else if (pa.iFormat == (int)MsvAlerts.Formats.Alone)
                    {
                        iCountEmail += SendEmails_PrinterAlert(pa, p, strValue, aNewCodes);
                    }
                    else
                    {
                        if (sbEmail == null)
                            sbEmail = new System.Text.StringBuilder();
                        Append2Email(sbEmail, pa, p, strValue, aNewCodes);
                    }
                }
                else if (pa.iAlertType == (int)MsvAlerts.Types.ProgramOrLog)
                {
                    // Status alerts pass no key lists and run the program once; usage alerts run
                    // it once per matched key.
                    if (lstKeysMatched == null || lstVarVals100Matched == null)
                    {
                        RunProgram(pa, p, null);
                    }
                    else
                    {
                        for (int idx = 0; idx < lstKeysMatched.Count; idx++)
                        {
                            // Stops when the value list is shorter than the key list, so the two
                            // are read only while indexes line up.
                            if (idx >= lstVarVals100Matched.Count) break; // this should never happen
                            int key = lstKeysMatched[idx];
                            // The VarVal100 we try to impersonate was send when we got this logging so over-writing with latest.
                            int varval100 = lstVarVals100Matched[idx];
                            
                            // For interval-0 alerts, keys whose log record is a duplicate are
                            // skipped, so each supply event runs the program once.
                            if (pa.iInterval == (int)PSVAlert.Intervals.Every_processing_without_duplicates &&
                                IsDuplicateAlertEventLog(dEventKey2AlertEventLog, key))
                                continue;
                            string supplyName = PsvConfig.datadict.StringName(key, (int)TranslationFields.Name);
                            if (!string.IsNullOrEmpty(supplyName))
                            {
                                // Event data example: a supply named "Black Toner" at 15 gives
                                // "Black_Toner 15", followed by the supply code when a supply
                                // matches the model and name. Keys without a name run nothing.
                                Supplies.Item supply = Supplies.MatchMaxSizeCached(p.Model + " " + supplyName);
                                string sEventData = supplyName.Replace(" ", "_") + " " + varval100;
                                if (supply != null)
                                    sEventData += " " + supply.Code;
                                RunProgram(pa, p, sEventData);
                            }
                        }
    
                    }
                }
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }
            return iCountEmail;
        }

        private bool IsDuplicateAlertEventLog(DictKey2AlertEventLog dEventKey2AlertEventLog, int iKey)
        {
            return dEventKey2AlertEventLog.ContainsKey(iKey) && dEventKey2AlertEventLog[iKey].bDuplicate;
        }

        /// <summary>
        /// Runs the alert's program with arguments date, time as HH:mm:ss, address, model with
        /// underscores and event data. Without event data the alert name with underscores is used,
        /// or "Event_" plus E_ID when the name is empty; model "Laser 500" and name "Paper Jam" end
        /// the arguments with "Laser_500 Paper_Jam". Errors are reported through w and never
        /// thrown.
        /// </summary>
        private void RunProgram(StatusAlerts.PSVAlert pa, PSVPrinter p, string sEventData)
        {
            try
            {
                // One configured customer and model combination skips events starting with
                // "Black_Drum".
                if (PsvConfig.Customer == "BRAVERIA" && p.Model == "B6500" && sEventData.StartsWith("Black_Drum"))
                    return; // epsecial thing for BRAVERIA
                string sFullName = pa.sLocation;

                if (sEventData == null)
                    sEventData = string.IsNullOrEmpty(pa.sName) ? "Event_" + pa.iE_ID : pa.sName.Replace(" ", "_");

                DateTime dt = DateTime.Now;

                string sArgs = dt.ToShortDateString() + " " + dt.ToString("HH:mm:ss") + " " +
                    p.Address + " " + p.Model.Replace(" ", "_") + " " + sEventData;
                w("<br>Run: " + sFullName + " " + sArgs);
                string sError = null;
                string sOut = null;
                try
                {
                    // Errors from the process, or an exception starting it, are both collected
                    // into sError and reported below instead of stopping processing.
                    sOut = WinProcess.Run(sFullName, sArgs, out sError);

                }
                catch (Exception ex)
                {
                    sError = ex.Message;
                }                   
                 
                if (bShowDetails)
                    w("<br><font color='blue'>Result:</font><pre>" + sOut + "</pre>");

                if (!string.IsNullOrEmpty(sError))
                    w("<p><font color=red>Run Error: " + sError + "</font></p>");

                flush(); // flush out the outputs to indicate working progress

                // The log line gets the printer ID and alert ID after a "|" separator.
                LogRunProgram(sFullName, sArgs + " | " + p.P_ID + " " + pa.iA_ID, sOut, sError);
            }
            catch (Exception e)
            {
                w("<br>Error: " + e.Message);
            }
        }

        /// <summary>
        /// Appends to RunProgramLog.txt in the data directory, opened in append mode, writing the
        /// command and arguments on one line and an error line only when an error text exists.
        /// </summary>
        private void LogRunProgram(string sCommand, string sArgs, string sOutput, string sError)
        {
            string sFileName = PsvConfig.DataDirectory + "\\RunProgramLog.txt";
            using (StreamWriter sw = new StreamWriter(sFileName, true))
            {
                sw.WriteLine(sCommand + " " + sArgs);
                if (!string.IsNullOrEmpty(sError))
                {
                    sw.WriteLine("Error: " + sError);
                }
            }
        }

        /// <summary>
        /// Process alerts for printer
        /// </summary>
        /// <param name="p"></param>
        /// <param name="s"></param>
        /// <param name="pa"></param>
        /// <returns>count of email succesfully send</returns>
        private int ProcessEachPSVPrinter(PSVPrinter p, StatusAlerts.PSVAlert pa, 
            ref System.Text.StringBuilder sbEmail, bool bAllData, out bool bAlertFound)
        {   
            // PJL printers first get their new values reloaded from the VarVal table, since the
            // matching below reads those values.
            if (p.Protocol == "PJL")
                LoadDataFromUsbAgentPrinter(p);     // load extra data for usbagent printers
            
            int iCountEmails = 0;
            bAlertFound = false;
            try
            {
                bool bNewAlertsProcessing = false; // var to stop on first match
                // The snapshots of earlier codes are taken only the first time a printer is seen
                // by this instance, from its current values before any new ones are applied.
                if (!dPID2OldAlerts.ContainsKey(p.P_ID))
                {
                    Dictionary<string, bool> dStatuses = new Dictionary<string, bool>();
                    dPID2OldAlerts[p.P_ID] = dStatuses;
                    // get previous generic codes
                    string strOldAlertCodes = p.VarVal(keyAlertCodes);
                    if (null != strOldAlertCodes && "" != strOldAlertCodes)
                    {
                        foreach (string s in strOldAlertCodes.Split(','))
                        {
                            string code = s.Trim();
                            dStatuses[code] = true; // record or update
                        }
                    }
                }
                if (!dPID2OldAlertsDesc.ContainsKey(p.P_ID))
                {
                    Dictionary<string, bool> dStatuses = new Dictionary<string, bool>();
                    dPID2OldAlertsDesc[p.P_ID] = dStatuses;
                    // get previous generic codes
                    string strOldAlertCodes = p.VarVal(keyAlertCodes);
                    if (null != strOldAlertCodes && "" != strOldAlertCodes)
                    {
                        foreach (string s in strOldAlertCodes.Split(','))
                        {
                            string code = s.Trim();
                            dStatuses[code] = true; // record or update
                        }
                    }
                }

                string strNewStatusCodes = p.VarValNew(keyAlertCodes);  // generic status codes 
                string strNewAlertCodesDescr = p.VarValNew(keyAlertDescs);
                string strControlPanelStatus = p.VarValNew(keyControlPanel);   // alerts for admin panel
                // Status-code alerts with no codes, descriptions or control-panel text to check
                // end here with no match.
                if (pa.iBasedOn == (int)MsvAlerts.BasedOnOptions.StatusCodeMatching &&
                    string.IsNullOrEmpty(strNewStatusCodes) &&
                    string.IsNullOrEmpty(strNewAlertCodesDescr) && 
                    string.IsNullOrEmpty(strControlPanelStatus))
                    return iCountEmails;        // do not check Alerts to raise and Control Panel alerts for Usage alerts i.e. BasedOn = 1

                if (bShowDetails)
                    w("<br>Printer: " + p.Address + " Status Codes: " + strNewStatusCodes +
                        " Descriptions: " + strNewAlertCodesDescr + " Cont.Panel: " + strControlPanelStatus);

                // With the event log enabled, everything goes through ProcessAlertForOnePrinter,
                // except a printer whose sole code is "-27", which is skipped.
                if (PsvConfig.IsEventLogEnabled)
                {
                    if (!string.IsNullOrEmpty(strNewStatusCodes) && strNewStatusCodes.Trim() == "-27")
                        return iCountEmails;    // ignore disabled printer
                    
                    iCountEmails += ProcessAlertForOnePrinter(p, pa, ref sbEmail, bAllData, out bAlertFound);
                    return iCountEmails;
                }

            #region PROCESSING ALERT WITHOUT EVENT LOG
                // Without the event log, codes, descriptions and control panel are tried in that
                // order, and each group runs only if no earlier group matched. Within a group, the
                // first match acts and ends the search.
                string[] arrStatusCodes = null;
                if (strNewStatusCodes != null)
                {
                    arrStatusCodes = strNewStatusCodes.Split(',');

                    // Interval-0 alerts ignore codes already in the printer's snapshot, so only
                    // codes that appeared since then act; other intervals test every current code.
                    foreach (string strCode in arrStatusCodes)
                        if (pa.iInterval != 0 || !dPID2OldAlerts[p.P_ID].ContainsKey(strCode))
                        {
                            // Codes are compared by MatchStatusCode, so an entry with dots in
                            // place of trailing characters matches a more detailed code.
                            if (MatchStatusCode(pa.dStatusCodes, strCode))
                            {
                                bAlertFound = true;
                                w("<li>" + p.Address + " MATCH STATUS CODE: " + strCode);
                                if (pa.iAlertType == (int)MsvAlerts.Types.Email)
                                {
                                    if (pa.iFormat == (int)MsvAlerts.Formats.Alone)
                                    {
                                        iCountEmails += SendEmails_PrinterAlert(pa, p, strCode, arrStatusCodes);
                                    }
                                    else
                                    {
                                        if (sbEmail == null)
                                            sbEmail = new System.Text.StringBuilder();
                                        Append2Email(sbEmail, pa, p, strCode, arrStatusCodes);
                                    }
                                }
                                else if (pa.iAlertType == (int)MsvAlerts.Types.ProgramOrLog)
                                    RunProgram(pa, p, null);
                                bNewAlertsProcessing = true;
                                break;
                            }
                        }
                } // end options for status code

                if (strNewAlertCodesDescr != null && "" != strNewAlertCodesDescr &&
                    !bNewAlertsProcessing)
                {
                    string[] arrNewAlertCodes = strNewAlertCodesDescr.Split(',');
                    foreach (string strCode in arrNewAlertCodes)
                        if (pa.iInterval != 0 || !dPID2OldAlertsDesc[p.P_ID].ContainsKey(strCode))
                        {
                            if (MatchStatusDescription(pa.dStatusDescription, strCode))
                            {
                                bAlertFound = true;
                                w("<li>" + p.Address + " MATCH STATUS DESCRIPTION: " + strCode);
                                if (pa.iAlertType == (int)MsvAlerts.Types.Email)
                                {
                                    if (pa.iFormat == (int)MsvAlerts.Formats.Alone)
                                    {
                                        iCountEmails += SendEmails_PrinterAlert(pa, p, strCode, arrStatusCodes);
                                    }
                                    else
                                    {
                                        if (sbEmail == null)
                                            sbEmail = new System.Text.StringBuilder();
                                        Append2Email(sbEmail, pa, p, strCode, arrStatusCodes);
                                    }
                                }
                                else if (pa.iAlertType == (int)MsvAlerts.Types.ProgramOrLog)
                                    RunProgram(pa, p, null);
                                bNewAlertsProcessing = true;
                                break;
                            }
                        }
                } // end options for status codes/description

                if (strControlPanelStatus != null && "" != strControlPanelStatus && !bNewAlertsProcessing)
                {  // looking for codes from control panel
                    string newControlPanelStatuses = strControlPanelStatus;
                    // The previous control-panel text lets MatchControlPanel keep interval-0
                    // alerts from firing again on text that was already present.
                    string oldControlPanelStatuses = p.VarVal(keyControlPanel).Trim();
                    if (MatchControlPanel(pa, newControlPanelStatuses, oldControlPanelStatuses))
                    {
                        bAlertFound = true;
                        w("<li>" + p.Address + " MATCH CONTROL PANEL: " + newControlPanelStatuses);
                        if (pa.iAlertType == (int)MsvAlerts.Types.Email)
                        {
                            if (pa.iFormat == (int)MsvAlerts.Formats.Alone)
                            {
                                iCountEmails += SendEmails_PrinterAlert(pa, p, newControlPanelStatuses, arrStatusCodes);
                            }
                            else
                            {
                                if (sbEmail == null)
                                    sbEmail = new System.Text.StringBuilder();
                                Append2Email(sbEmail, pa, p, newControlPanelStatuses, arrStatusCodes);
                            }
                        }
                        else if (pa.iAlertType == (int)MsvAlerts.Types.ProgramOrLog)
                            RunProgram(pa, p, null);
                        bNewAlertsProcessing = true;
                    }
                } //manage status from control panel
                #endregion
            }
            catch (Exception e)
            {
                Engine.LogError(e);
                return iCountEmails;
            }
            // The flush runs only when processing completed without an exception.
            flush();
            return iCountEmails;
        }

        /// <summary>
        /// Load usbagent printers data
        /// </summary>
        /// <param name="p"></param>
        private void LoadDataFromUsbAgentPrinter(PSVPrinter p)
        {
            // Replaces the printer's new values with every VarVal row stored for it; if a key
            // repeats, the last row read wins.
            p.dVarValNew = new Dictionary<int, string>();
            
            //Query to fetch all the varvals of this printer and add to the dVarValNew dictionary of this printer object
            pdb.DotSql
                .Select.Fld("Key").CM.Fld("Value").From.Tbl("VarVal")
                .Where.Fld("P_ID").EQ.Int(p.P_ID)
                .GetReader();
            while (pdb.Read())
            {
                p.dVarValNew[(pdb.ReadInt("Key"))] = pdb.ReadStrN("Value");
            }
        }

        /// <summary>
        /// Matching codes from database table. 
        /// If secondary part of status is not found we search for primary
        /// Description of the status code may say that is unavailable
        /// or may say a code is corresponding to toner (100)
        /// example: if printer returns 12677.30 we will search in order 12677.30 then 12677
        /// </summary>
        /// <param name="dValues">Dictionary with status codes</param>
        /// <param name="sCode">Code to be matched</param>
        /// <returns>True or False</returns>
        public bool MatchStatusCode(Dictionary<string, int> dValues, string sCode)
        {
            // Starting from the full code, trailing characters are replaced by dots one at a time,
            // keeping the length, and each form is looked up. For "12677.30" the forms are
            // "12677.30", "12677.3.", "12677...", "1267....", and so on down to one real
            // character. So a stored "12677..." matches, while a stored "12677" never matches
            // "12677.30". An empty code matches nothing.
            if (dValues == null) return false;
            if (bDebug && bShowDetails)
            {
                w("<br> Try to match: " + sCode + " with: ");
                foreach (string s in dValues.Keys)
                {
                    w(s + ", ");
                }
            }
            string dots = "";
            for (int pos = sCode.Length; pos > 0; pos--)
            {
                string searchCode = sCode.Substring(0, pos) + dots;
                if (dValues.ContainsKey(searchCode)) return true;
                dots = dots + ".";
            }            
            return false; 
        }

        /// <summary>
        /// Looking for matching status description
        /// </summary>
        /// <param name="dStatusDescription"></param>
        /// <param name="sCode"></param>
        /// <returns></returns>
        private bool MatchStatusDescription(Dictionary<string, int> dStatusDescription, string sCode)
        {
            // True when any configured description occurs in sCode, ignoring case; "toner" matches
            // "Toner Low". Null dictionaries and null or empty codes return false.
            if (dStatusDescription == null || sCode == null || "" == sCode) return false;
            foreach (string s in dStatusDescription.Keys)
                if (sCode.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    return true;
            
            return false;
        }

        /// <summary>
        /// Mathc values from control panel
        /// If the math is on alert.type = once then we must be sure the match description was not already found just before
        /// </summary>
        /// <param name="pa">Alert configuration</param>
        /// <param name="sNewControlPanel">Current descriptions</param>
        /// <param name="sOldControlPanel">Previous descriptions</param>
        /// <returns>True or False</returns>
        private bool MatchControlPanel(StatusAlerts.PSVAlert pa, string sNewControlPanel, string sOldControlPanel)
        {
            // Both texts have runs of spaces collapsed before matching. Only the first configured
            // description found in the new text decides the result: for interval-0 alerts it
            // returns false when that description was also in the old text, otherwise true. An
            // empty or null old text always returns false.
            Dictionary<string, int> dStatusDescription = pa.dStatusDescription;
            if (dStatusDescription == null || sNewControlPanel == null
                || "" == sNewControlPanel || sOldControlPanel == "" || sOldControlPanel == null)
                return false;
            
            string sNewControlPanelRes = RemoveExtraSpaces(sNewControlPanel);
            string sOldControlPanelRes = RemoveExtraSpaces(sOldControlPanel);
            
            foreach (string s in dStatusDescription.Keys)
            {
                if (sNewControlPanelRes.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // must be sure the match description was not just found
                    if (pa.iInterval == (int)PSVAlert.Intervals.Every_processing_without_duplicates &&
                        sOldControlPanelRes.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0) 
                            return false;
                    else return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Remove extra spaces from a string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string RemoveExtraSpaces(string s)
        {
            // Trims and collapses runs of the space character to one, so "Paper   jam  " becomes
            // "Paper jam"; tabs are kept as they are, and null or blank input is returned
            // unchanged.
            if (s == null || s.Trim() == "")
                return s;    // Faster and wise than called the more general funcitons Regex(s, @"\s+"," ") 
            char[] cBigBuffer = s.Trim().ToCharArray();
            string s1 = "";
            if (cBigBuffer != null)
            {
                bool space = false;
                for (int j = 0; j < cBigBuffer.Length; j++)
                {
                    if (cBigBuffer[j] != ' ')
                    {
                        s1 += cBigBuffer[j];
                        space = false;
                    }
                    else
                        if (!space && cBigBuffer[j] == ' ')
                        {
                            s1 += cBigBuffer[j];
                            space = true; 
                        }
                }
            }
            return s1;
        }
        #region GetSeverity

        /// <summary>
        /// Get the severity for the status code
        /// If the code is not found we look for the parent code
        /// </summary>
        /// <param name="sCode"></param>
        /// <returns>severity code</returns>
        public int GetSeverity(string sCode)
        {
            // Tries the exact code, then forms of the same length with trailing characters
            // replaced by dots: "12677.30" tries "12677.3.", then "12677...", and so on. A code
            // with no match, or whose severity was not an integer at load, gets Orange.
            if (ac.dStatusCodes.ContainsKey(sCode))
                return ac.dStatusCodes[sCode].iSeverity;
            // we trying to match the parent code
            string dots = ".";
            for (int i = sCode.Length - 1; i > 0; i--)
            {
                string searchKey = sCode.Substring(0, i) + dots;
                if (ac.dStatusCodes.ContainsKey(searchKey))
                    return ac.dStatusCodes[searchKey].iSeverity;
                dots = dots + ".";
            }
            return (int)PsvSeverityType.Orange;
        }

        #endregion

        /// <summary>
        /// We have the status or descriptions and need to run alerts
        /// </summary>
        /// <param name="p">Printer (or group) with the new status values</param> 
        /// <param name="bAllData"></param>
        public void ProcessStatusAlerts(PSVPrinter p, bool bAllData)
        {
            // Without an admin e-mail or mail server nothing is processed, program alerts
            // included.
            if (ac.sAdminEmail == "" || ac.sMailSvr == "")
            {
                w(("Error: Email server or admin email not configured."));
                return;
            }
            w("<hr>" + ("Processing status alerts for: ") + p.P_ID + ": " + p.Title);
            int iCountEmails = 0;
            bool bAlertFound = false;

            #region Alerts: immediate alerts
             // 1. immediate alerts (status code match)
            foreach (StatusAlerts.PSVAlert pa in ac.lImmediateAlerts)
            {
                StringBuilder sbEmail = null;

                // An alert's P_ID names either one printer or a group whose Printers collection is
                // set; the alert is skipped unless p is that printer or one of the group's
                // members.
                PSVPrinter pPrinter = d.GetPrinter(pa.iP_ID);
                if (pPrinter != null)
                {
                    if (pPrinter.Printers == null)
                    {    // this is an alert for one printer
                        if (pPrinter.P_ID != p.P_ID)
                            continue; // not this printer
                    }
                    else
                    {   // this is  an alert for a group of printers
                        bool bFound = false;
                        foreach (PSVPrinter p1 in pPrinter.Printers.Values)       // look for printer in the group
                        {
                            if (p1.P_ID == p.P_ID)
                            {
                                bFound = true;
                                break;
                            }

                        }
                        if (!bFound) continue; // not this group

                    }
                    w("<br>" + ("Alert") + ": " + pa.iA_ID + " : " + pa.sName);
                    bool bNewAlertFound;
                    // When p is itself a group, each member is processed and bAlertFound becomes
                    // true once any member matched.
                    if (p != null && p.Printers == null)  // process alert for one printer
                    {
                        iCountEmails += ProcessEachPSVPrinter(p, pa, ref sbEmail, bAllData, out bAlertFound);
                    }
                    else
                    {	// process alert for a group
                        foreach (PSVPrinter p1 in p.Printers.Values)
                        {
                            bNewAlertFound = false;
                            iCountEmails += ProcessEachPSVPrinter(p1, pa, ref sbEmail, bAllData, out bNewAlertFound);
                            bAlertFound = bAlertFound ? true : bNewAlertFound;
                        }

                    }
                    if (!bAlertFound)
                        w("<p>No match is found for this status alert.");
                    //Finally I need to send an email for this alert
                    if (sbEmail != null)
                        iCountEmails += SendBuilkEmail(sbEmail.ToString(), pa);
                    // The combined e-mail for this alert is sent once after all printers, then the
                    // alert's last processing time and the running e-mail count are stored.
                    UpdateAlertLastProcessing(pa, iCountEmails);
                }
            } // end for immediate alerts
            #endregion
        }
        
        /// <summary>
        /// This method retrives data from explorer only if keyName does exist in explorer. Data allows hierarchy or previous keynames
        /// </summary>
        /// <param name="p">Printer object</param>
        /// <param name="iKey">Source varval key field in printers</param>
        /// <returns>Value from printer's property or NULL</returns>
        private string VarValQ(PSVPrinter p, int iKey)
        {
            // Looks up the printer's current value for the key, then for the first of the key's
            // sub-variables that has one. Returns null when nothing is found, when the key is not
            // positive, or when any call throws.
            try
            {
                if (p.VarValContainsKey(iKey))
                    return p.GetVarValValue(iKey);

                if (iKey > 0)
                {
                    KeyElement ke = ddr.GetKey(iKey);
                    if (ke == null || ke.alSubVars == null) return null;
                    foreach (KeyElement kc in ke.alSubVars)
                    {
                        if (p.VarValContainsKey(kc.iKey))
                            return p.GetVarValValue(kc.iKey);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This method retrives data from explorer only if keyName does exist in explorer. Data allows hierarchy or previous keynames
        /// </summary>
        /// <param name="p">Printer object</param>
        /// <param name="iKey">Source varval key field in printers</param>
        /// <returns>Value from printer's property or NULL</returns>
        private string VarValNewQ(PSVPrinter p, int iKey)
        {
            // Same lookup as VarValQ but over the new values. It falls back to VarValQ only when
            // the key has no dictionary entry or no sub-variables; a key whose sub-variables have
            // no new value returns null.
            try
            {
                if (p.dVarValNew.ContainsKey(iKey))
                    return p.dVarValNew[iKey];
                if (iKey > 0)
                {
                    KeyElement ke = ddr.GetKey(iKey);
                    if (ke == null || ke.alSubVars == null)
                        return VarValQ(p, iKey);
                    foreach (KeyElement kc in ke.alSubVars)
                    {
                        if (p.dVarValNew.ContainsKey(kc.iKey))
                            return p.dVarValNew[kc.iKey];
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Walks every cached alert, immediate ones included, skipping inactive alerts and
        /// periodical ones not yet due. Each due alert is run for its printer or each active group
        /// member, its combined e-mail is sent, and its last processing is stored. An ActionLog row
        /// records the start and is updated to done or to -1 with the error message.
        /// </summary>
        public void ProcessPeriodicalAlerts(bool bAllData)
        {
            int iActionLog = 0;
            try
            {
                iActionLog = ActionLog.Insert(pdb, 0,0, 3035, 1, "Started...");
                w("<h3>" + s("Processing_Alerts") + "</h3>" + s("Next_Processing") + ": " + ac.dtNextProcessing);

          

                // processing all alerts
                foreach (StatusAlerts.PSVAlert pa in ac.dAlerts.Values)
                {
                    if (pa.State == (int) AView.States.Inactive)
                        continue; 

                    string alertname = pa.sName;
                    if(string.IsNullOrEmpty(alertname))
                        alertname = pa.iA_ID.ToString();
                    w("<hr>Alert: [" + alertname + "]");
                    w("<br> Last Processing: " + pa.dtLastProcessing + " Interval: " + pa.iIntervalMinutes + " minutes");
                    if (bShowDetails)
                    {
                        w(" Next Processing: " + ac.dtNextProcessing);
                    }
                    if (pa.iInterval == 0)
                        w(" No Duplicates");
                    // An hourly alert last processed at 10:00 is skipped while the next processing
                    // time is before 11:00, for example at 10:45; intervals 0 and 5 are always
                    // due.
                    if (pa.iInterval != 0 && pa.iInterval != 5 && pa.dtLastProcessing.AddMinutes(pa.iIntervalMinutes) > ac.dtNextProcessing)
                    {
                        w(" ... not yet ");
                        // move to the next alert
                        continue;
                    }


                    // here we process the real alert
                    if (bShowDetails)
                    {
                        w("<p> Printer/group: " + pa.iP_ID);
                        if (pa.iBasedOn == (int)MsvAlerts.BasedOnOptions.StatusCodeMatching)
                        {
                            w("<br> Status Codes: ");
                            if (pa.dStatusCodes != null)
                            foreach (string strCode in pa.dStatusCodes.Keys)
                            {
                                w(strCode + ", ");
                            }
                        } else if (pa.iBasedOn == (int)MsvAlerts.BasedOnOptions.UsageAlert)
                        {
                            w("<br> Keys: " + pa.sKeys + " Value: " + pa.sValue);
                        }
                        if (pa.iAlertType == (int)MsvAlerts.Types.Email)
                            w("<br> Email User/group: " + pa.iU_ID);
                        else if (pa.iAlertType == (int)MsvAlerts.Types.ProgramOrLog)
                            w("<br> Run: " + pa.sLocation);
                        else if (pa.iAlertType == 2)
                            w("Log alert");
                    }
                    StringBuilder sbEmail = null;
                    bool bAlertFound;
                    // A single printer with non-zero Status skips the whole alert without updating
                    // its last processing; in a group only those members are skipped.
                    PSVPrinter pPrinter = d.GetPrinter(pa.iP_ID);
                    if (pPrinter != null)
                    {
                        int iEmailSentCount = 0;
                        bAlertFound = false;
                        if (pPrinter.Printers == null)
                        {
                            // this is an alert for one printer

                            if (pPrinter.Status != 0)
                            {
                                w("<br/> Alert set for inactive/disabled Printer, " + pPrinter.Address + "(" + pPrinter.Model + ") will not be processed");
                                continue;
                            }

                            iEmailSentCount += ProcessEachPSVPrinter(pPrinter, pa, ref sbEmail, bAllData, out bAlertFound);
                        }
                        else
                        {
                            // this is  an alert for a group of printers
                            foreach (PSVPrinter p in pPrinter.Printers.Values)
                            {
                                if (p.Status != 0)
                                {
                                    w("<br/> Printer, " + p.Address + "(" + p.Model + ") inactive/disabled. Alert will not be processed for this printer.");
                                    continue;
                                }
                                bool bNewAlertFound;
                                iEmailSentCount += ProcessEachPSVPrinter(p, pa, ref sbEmail, bAllData, out bNewAlertFound);
                                bAlertFound = bAlertFound ? true : bNewAlertFound;
                            }
                        }
                        if (!bAlertFound)
                            w("<p>No match is found for this alert.");
                        //Finally I need to send an email for this alert
                        if (sbEmail != null )
                            iEmailSentCount += SendBuilkEmail(sbEmail.ToString(), pa);
                        // The stored count includes the per-printer e-mails and the combined
                        // message's successful sends.
                        UpdateAlertLastProcessing(pa, iEmailSentCount);
                    }
                } // end for periodical alerts
                ac.dtNextProcessing.AddMinutes(ac.iProcessingInterval);

                ActionLog.Update(pdb, iActionLog, 1, "Done.");
            }
            catch (Exception e)
            {
                Engine.LogError(e);
                if (iActionLog > 0)
                    ActionLog.Update(pdb, iActionLog, -1, e.Message);
            }
        }


    }
}
