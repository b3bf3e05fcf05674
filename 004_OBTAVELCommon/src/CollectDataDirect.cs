/*
 * Runs one printer polling pass. It loads alert definitions and the printer list from the
 * database, then polls each eligible network printer over SNMP for a fixed set of data-dictionary
 * keys. The replies are stored as current variable values and history, and alert and toner-change
 * notices are mailed. CollectData drives the steps in a set order: InitStatusAlerts loads the data
 * dictionary that the key-list builders need, and SaveResponses fills the alert and toner message
 * buffers that SendEmails reads afterwards. Progress and errors go to host-supplied ResponseWrite
 * and ResponseFlush handlers, or to a trace file when the pass runs as a thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common.Web;
using nsoftware.IPWorks;

namespace OBTAVEL.Common {
    /// <summary>
    /// Holds the database handle, data dictionary, alert definitions and per-printer poll data as
    /// instance state, which CollectData rebuilds at the start of each pass and releases through
    /// Dispose at its end.
    /// </summary>
    public class CollectDataDirect : CommonBase {
        /// <summary>
        /// Raised from the final cleanup of CollectData, after the static busy flag is cleared,
        /// whether or not the pass failed.
        /// </summary>
        public delegate void ThreadCompletedDelegate();
        public event ThreadCompletedDelegate ThreadCompletedEvent;
        public delegate void ResponseWriteDelegate(string sMsg);
        public event ResponseWriteDelegate ResponseWrite;
        public delegate void ResponseFlushDelegate();
        public event ResponseFlushDelegate ResponseFlush;
        /// <summary>
        /// When a handler is attached and returns false, TestClientConnected aborts the work by
        /// throwing.
        /// </summary>
        public delegate bool IsClientConnectedDelegate();
        public event IsClientConnectedDelegate IsClientConnectedEvent;
        private const string IPPROTOCOL = "IP";

        /// <summary>
        /// Data-dictionary key for the status descriptions; PopulateAddress2PrinterData adds it to
        /// every printer's request, and ProcessStatusAlert compares its new value with the stored
        /// one.
        /// </summary>
        private const int keyStatusDescs = 1322;
        private const string oidMacAddress = "1.3.6.1.2.1.2.2.1.6.1"; //389
        private const string oidOkiModelName = "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0";
        private const string oidPageCount = "1.3.6.1.2.1.43.10.2.1.4.1.1"; //2347
        private const string oidBlackTonerFx = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1"; //2354
        private const string oidAlerts = "1.3.6.1.2.1.43.18.1.1.6.1"; //1321
        private const string oidAlertsDescription = "1.3.6.1.2.1.43.18.1.1.8.1"; //1322

        /// <summary>
        /// Data-dictionary keys; the SNMP OIDs sent for them come from dd.GetKey(...).sSNMP, not
        /// from the oid constants above.
        /// </summary>
        private const int keyMacAddress = 389;
        private const int keyOkiModelName = 194;
        private const int keyPageCount = 2347;
        private const int keyBlackTonerFx = 2354;
        private const int keyAlerts = 1321;
        private const int keyAlertDescs = 1322;
        private const int keyControlPanel = 125;
        private const string oidKeySerialNumber = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0";
        private const int keyOkiSerialNumber = 2640;
        /// <summary>
        /// Printer data reloaded by PopulateAddress2PrinterData and used for group membership when
        /// matching alerts.
        /// </summary>
        OBTAVELData d;
        /// <summary>
        /// Database handle for the current pass, assigned by the using block in CollectData.
        /// </summary>
        PSVDB pdb;
        /// <summary>
        /// Data dictionary, first loaded in InitStatusAlerts and needed by every key lookup after
        /// it.
        /// </summary>
        PSVDD dd;
        /// <summary>
        /// Incremented for each history insert attempt, successful or not.
        /// </summary>
        public int iCountVariables = 0;
        /// <summary>
        /// Static, so it is shared by all instances; it is true only while a CollectData pass is
        /// running.
        /// </summary>
        public static bool isProcessing = false;
        /// <summary>
        /// Selects trace-file logging instead of Engine.LogError, and is reset to false when a pass
        /// ends.
        /// </summary>
        public bool bExecutingAsThread = false;
        private AsyncSNMP aSnmp;


        /// <summary>
        /// Releases the SNMP client and the lookup tables; CollectData calls it from its outermost
        /// finally, so everything used during a pass must be rebuilt before the next one.
        /// </summary>
        public void Dispose() {
            if (aSnmp != null) aSnmp.Dispose();
            aSnmp = null;
            dAddress2Printer = null;
            dAddress2PrinterData = null;
            dOID2Key = null;
        }

        /// <summary>
        /// Forwards text to the ResponseWrite subscribers; with no subscriber the output is
        /// dropped.
        /// </summary>
        public void w(string s) {
            if (ResponseWrite != null) ResponseWrite(s);
        }
        protected void flush() {
            if (ResponseFlush != null) ResponseFlush();
        }

        Dictionary<string, int> dOID2Key;
        Dictionary<string, OBTAVELPrinter> dAddress2Printer;
        /// <summary>
        /// Stays empty unless the pass runs as a thread.
        /// </summary>
        string strTraceLogFile = "";

        /// <summary>
        /// Runs one full pass without letting exceptions escape: failures are written out, logged
        /// and recorded on the action log row, and cleanup always runs.
        /// </summary>
        public void CollectData() {
            DateTime dtEnd = System.DateTime.MinValue;
            DateTime dtStart = System.DateTime.Now;
            
            string strMsg = string.Empty;
            int idal = 0;
            try {
                // The handle is disposed when this block ends, before the cleanup in the outer
                // finally.
                using (pdb = NewPSVDB()) {
                    try {
                        isProcessing = true;
                        if (bExecutingAsThread) strTraceLogFile = ObtavelConfig.TargetDirectory + "\\data\\DataCollect.txt";
                        if (bExecutingAsThread) WriteTraceLog("Thread CollectData started.\r\n #of Open Connectoins: " + PSVCore.ObtavelDatabase.iOpenConnections, strTraceLogFile);
                        // The action log id is kept so that success and failure both update the
                        // same row; the id check in the catch skips that update when the insert
                        // never happened.
                        idal = ActionLog.Insert(pdb.db, 0, 0, 3035, 1, "Started...");
                        // Must run before PopulateAddress2PrinterData and PrepareLKE, because it
                        // loads the data dictionary that both use to look up SNMP OIDs.
                        InitStatusAlerts();
                        PopulateAddress2PrinterData();
                        aSnmp = new AsyncSNMP();
                        aSnmp.ResponseWrite += new ASNMP.ResponseWriteDelegate(w);
                        // Flushing is hooked only for interactive runs; a background thread writes
                        // through w but never flushes.
                        if (!bExecutingAsThread) aSnmp.ResponseFlush += new ASNMP.ResponseFlushDelegate(flush);
                        aSnmp.InitSnmp1();
                        // Polls the printers collected above with the common key list;
                        // SaveResponses then reads each printer's replies from its dVarValNew.
                        aSnmp.CollectData(true, dAddress2PrinterData, PrepareLKE(), false, pdb, 2);
                        // Must exist before SaveResponses, because storing a changed toner value
                        // appends to it through Add2EmailTonerChange.
                        sbTonerChangesEmail = new StringBuilder();
                        SaveResponses();
                        ActionLog.Update(pdb.db, idal, 1, "Done.");
                        SendEmails();
                        dtEnd = System.DateTime.Now;
                        TimeSpan ts = dtEnd.Subtract(dtStart);
                        strMsg = string.Empty;
                        // With 2 toner changes, no status alerts and 3 emails, the summary reads
                        // "Toners changed: 2; Emails sent: 3;  Duration: 0:4:7"; the duration
                        // parts are not zero-padded.
                        if (iCountTonerChanges > 0) strMsg = "Toners changed: " + iCountTonerChanges;
                        if (iCountStatusAlerts > 0) {
                            if (strMsg.Length > 0) strMsg += "; ";
                            strMsg += "Status alerts: " + iCountStatusAlerts;
                        }
                        if (iCountEmails > 0) {
                            if (strMsg.Length > 0) strMsg += "; ";
                            strMsg += "Emails sent: " + iCountEmails;
                        }
                        if (strMsg.Length > 0) strMsg += "; ";
                        strMsg += " Duration: "+ts.Hours+":"+ts.Minutes+":"+ts.Seconds;
                        ActionLog.Update(pdb.db, idal, 1, "Done.");
                        w("<hr>"+strMsg + "<hr>Done.");
                    } catch (Exception ex) {
                        w("Error: " + ex.Message + "<li>" + ex.StackTrace);
                        LogError(ex);
                        dtEnd = System.DateTime.Now;
                        string strEnded = String.Format("Error; Started: {0}; Ended: {1}; {2}", dtStart.ToLongTimeString(), dtEnd.ToLongTimeString(), ex.Message);
                        if (idal > 0) ActionLog.Update(pdb.db, idal, -1, ex.Message);
                    } finally {
                        if (bExecutingAsThread) WriteTraceLog("Thread CollectData Ended.\r\n #of Open Connectoins: " + PSVCore.ObtavelDatabase.iOpenConnections, strTraceLogFile);
                    }
                }
            } catch (Exception ex) {
                // Catches failures outside the inner block, such as creating the database handle.
                w("Error in CollectData: " + ex.Message + "\r\n" + ex.StackTrace);
                LogError(ex);
            } finally {
                // Cleanup order: release members, shrink the log, clear both flags, and only then
                // notify the host.
                Dispose();
                ShrinkDBLogFile(pdb);
                bExecutingAsThread = false;
                // Cleared before ThreadCompletedEvent fires, so a handler already sees the pass as
                // finished.
                isProcessing = false;
                if (ThreadCompletedEvent != null) ThreadCompletedEvent();
            }
        }

        /// <summary>
        /// Truncates the SQL Server log file of the connected database; failures are only logged.
        /// </summary>
        public void ShrinkDBLogFile(PSVDB pdb) {
            try {
                string sConnection = pdb.db.sConnection;
                string sInitCat = "Initial Catalog=";
                // The catalog is everything after the last "Initial Catalog=" with semicolons
                // removed; "Data Source=s;Initial Catalog=Obt;" gives "DBCC SHRINKFILE (N'Obt_log'
                // , 0, TRUNCATEONLY)". This assumes the catalog is the last entry in the
                // connection string.
                int irIndex = sConnection.LastIndexOf(sInitCat);
                string sCatalog = sConnection.Substring(irIndex + sInitCat.Length).Replace(";", "");
                string sSql = "DBCC SHRINKFILE (N'" + sCatalog + "_log' , 0, TRUNCATEONLY)";
                pdb.db.ExecSql(sSql);
            } catch (Exception ex) {
                LogError(ex);
            }
        }

        /// <summary>
        /// Builds the key list passed to the SNMP collector, looking up each key's OID in the
        /// loaded data dictionary.
        /// </summary>
        private List<KeyElement> PrepareLKE() {
            int[] aKeys = new int[] { keyMacAddress, keyControlPanel, keyOkiModelName, keyPageCount, keyBlackTonerFx, 338, 332, 124, keyOkiSerialNumber };
            List<KeyElement> lKE = new List<KeyElement>();
            for (int idx = 0; idx < aKeys.Length; idx++) {
                KeyElement ke = new KeyElement();
                ke.iKey = aKeys[idx];
                ke.sOID = dd.GetKey(ke.iKey).sSNMP;
                lKE.Add(ke);
            }
            return lKE;
        }



        /// <summary>
        /// Copies every printer in d.dPrinters, in dictionary order, so the caller can filter them.
        /// </summary>
        private List<OBTAVELPrinter> PreparePrinterList() {
            List<OBTAVELPrinter> lp = new List<OBTAVELPrinter>();
            foreach (OBTAVELPrinter p in d.dPrinters.Values) {
                lp.Add(p);
            }
            return lp;
        }

        protected Dictionary<string, PrinterData> dAddress2PrinterData;

        /// <summary>
        /// Builds the address-to-poll-data map for the printers that are polled directly, each
        /// starting with the MAC and status-description keys.
        /// </summary>
        private void PopulateAddress2PrinterData() {
            // Reloads the printer list from the database on every pass.
            d = OBTAVELData.NewOBTAVELData(0, null);
            dAddress2PrinterData = new Dictionary<string, PrinterData>();
            List<OBTAVELPrinter> lPrinters = PreparePrinterList();
            KeyElement ke1;
            // Both key elements are created once, and the same instances go into every printer's
            // key list.
            KeyElement keMac = new KeyElement();
            keMac.iKey = keyMacAddress;
            keMac.sOID = dd.GetKey(keMac.iKey).sSNMP;
            ke1 = new KeyElement();
            ke1.iKey = keyStatusDescs;
            ke1.sOID = dd.GetKey(ke1.iKey).sSNMP;
            foreach (OBTAVELPrinter p in lPrinters) {
                // Only printers of type 0 are polled.
                if (p.Type!=0) continue;
                if (p.Protocol == "PJL") continue; //meaning locally attached printer
                if (p.RS_ID != 0) continue;//printer state deleted or moved somewhere else
                // Lets SaveResponses and EmailBody read dVarValNew without null checks.
                if (null==p.dVarValNew) p.dVarValNew= new Dictionary<int,string>();
                PrinterData pd = new PrinterData(p);
                // Keyed by address, so a later printer with the same address replaces an earlier
                // one.
                dAddress2PrinterData[p.Address] = pd;
                pd.lKeys = new List<KeyElement>();
                pd.iSize = 10;
                pd.lKeys.Add(keMac);
                pd.lKeys.Add(ke1);
            }
        }
        /// <summary>
        /// Throws when the host reports that its client has disconnected, which unwinds the work to
        /// the nearest catch.
        /// </summary>
        private void TestClientConnected() {
            if (IsClientConnectedEvent != null && !IsClientConnectedEvent()) {
                throw new Exception("Stopped by user");
            }
        }

        /// <summary>
        /// Stores each polled printer's replies: it checks the printer's identity, evaluates status
        /// alerts, writes changed values and history, and stamps the printer row.
        /// </summary>
        private void SaveResponses() {
            int iUpdateOpenConnectionEvery = 30;
            int idx = 0;
            foreach (PrinterData pd in dAddress2PrinterData.Values) {
                OBTAVELPrinter p=pd.p;
                idx++;
                // idx is incremented before the check, so the connection is closed and reopened
                // before the 30th, 60th and later printers.
                if (0 == idx % iUpdateOpenConnectionEvery) {
                    pdb.db.CloseConnectionOnly();
                    pdb.db.open();
                }

                string sMac = p.VarValNewS(keyMacAddress);
                string sModel = p.VarValNewS(keyOkiModelName);
                // A printer that returned no MAC address is skipped entirely, so nothing is saved
                // and LastUpdate is left as it was.
                if ("" == sMac) {
                    continue;
                }
                bool bPrinterChanged = false;
                // A different MAC, or a different non-empty model, means another device answers at
                // this address. A marker value is logged under the alerts key, and the exception
                // ends the whole loop, so printers after this one are not saved in this pass and
                // CollectData records the error.
                if (sMac != p.MACaddress) {
                    SaveVarLog(p, keyAlerts, "-30", p.dtStatusUpdated);
                    bPrinterChanged = true;
                } else if ("" != sModel && sModel != p.Model) {
                    SaveVarLog(p, keyAlerts, "-32", p.dtStatusUpdated);
                    bPrinterChanged = true;
                }
                if (bPrinterChanged) {
                    throw new Exception("Printer Changed");
                }
                // Runs before the new values are stored, so the stored alert and status values
                // still hold the previous poll for comparison.
                ProcessStatusAlert(p);

                foreach (KeyValuePair<int, string> kvp in p.dVarValNew) {
                    int iKey = kvp.Key;
                    string sValue = kvp.Value;
                    string sCurrentValue = p.VarVal(iKey);
                    // The alerts key is written even when unchanged, so each poll leaves a history
                    // row for it; a null reply skips the history row but is still stored as the
                    // current value.
                    if (iKey == keyAlerts || sValue != sCurrentValue) {
                        if (sValue != null) SaveVarLog(p, iKey, sValue, p.dtStatusUpdated);
                        SaveVarVal(p, iKey, sValue, p.dtStatusUpdated);
                    }
                }
                // Stamps the printer row with the poll time, adding the MAC and model fields only
                // when they differ from the cached values.
                DotSqlBuilder dsql = pdb.db.DotSql.Update.Tbl("Printer").Set.Fld("LastUpdate").EQ.Val(p.dtStatusUpdated);
                if (sMac != p.MACaddress) {
                    dsql = dsql.CM.Fld("MacAddress").EQ.Val(sMac);
                }
                if (sModel.Length > 0 && sModel != p.Model) {
                    dsql = dsql.CM.Fld("Model").EQ.Val(sModel);
                }
                dsql = dsql.Where.Fld("P_ID").EQ.Val(p.P_ID);
                ExecSql(dsql, "updating printer", 2);

            }
        }
        /// <summary>
        /// In thread mode, writes the error with the open-connection count to the trace file;
        /// otherwise passes it to Engine.LogError.
        /// </summary>
        private void LogError(Exception e) {
            if (bExecutingAsThread) WriteLog(e.Message + "\r\n" + e.StackTrace + "\r\n # of Open Connectoins: " + PSVCore.ObtavelDatabase.iOpenConnections, strTraceLogFile);
            else Engine.LogError(e);
        }
        /// <summary>
        /// Tries the statement up to iAttempts times, 10 ms apart. iAttempts is decremented before
        /// each try, so a value of 2 allows one retry, and true means at least one row was
        /// affected.
        /// </summary>
        private bool ExecSql (string sql, string name,int iAttempts) {
            try {
                iAttempts--;
                int i = pdb.db.ExecSql(sql);
                if (i>0) return true;
            } catch (Exception ex) {
                if (iAttempts > 0) {
                    Thread.Sleep(10);
                    ExecSql(sql, name, iAttempts);
                }
                LogError(ex);
            }
            return false;
        }
        /// <summary>
        /// Same retry rule as the string overload; SaveResponses passes 2 for the printer row
        /// update.
        /// </summary>
        private bool ExecSql(DotSqlBuilder dotSql, string name, int iAttempts) {
            try {
                iAttempts--;
                int i = dotSql.Exec();
                if (i > 0) return true;
            } catch (Exception ex) {
                if (iAttempts > 0) {
                    Thread.Sleep(10);
                    ExecSql(dotSql, name, iAttempts);
                }
                LogError(ex);
            }
            return false;
        }
        /// <summary>
        /// Single attempt; any exception is logged and yields false.
        /// </summary>
        private bool ExecSql(string sql, string name) {
            try {
                int i = pdb.db.ExecSql(sql);
                if (i>0) return true;
            } catch (Exception ex) {
                LogError(ex);
            }
            return false;
        }
        /// <summary>
        /// A failed insert is logged and echoed with the encoded value instead of thrown, so saving
        /// the remaining keys continues.
        /// </summary>
        private void SaveVarLog(OBTAVELPrinter p, int key, string value, DateTime dt) {
            try {
                iCountVariables++;
                pdb.InsertVarLog(p.P_ID, key, value, dt);
            } catch (Exception ex) {
                LogError(ex);
                w("Error saving in VarLog: " + ex.Message);
                w(": " + p.P_ID + ", " + key + ", " + Html(value) + ", " + dt);
            }
        }
        /// <summary>
        /// For a key already cached on the printer it tries update and then insert; otherwise it
        /// tries insert and then update, so the value is written whether or not the cache matches
        /// the table.
        /// </summary>
        private void SaveVarVal(OBTAVELPrinter p, int key, string value, DateTime dt) {
            try {
                if (p.VarValContainsKey(key)) {
                    // Checked before the update and before SetVarV, because Add2EmailTonerChange
                    // compares against the previous level that is still cached.
                    if (keyBlackTonerFx == key) {
                        Add2EmailTonerChange(p, key, value);
                    }
                    if (!pdb.UpdateVarVal(p.P_ID, key, value, dt)) {
                        pdb.InsertVarVal(p.P_ID, key, value, dt);
                    }
                } else {
                    if (!pdb.InsertVarVal(p.P_ID, key, value, dt)) {
                        pdb.UpdateVarVal(p.P_ID, key, value, dt);
                    }
                }
                // Refreshes the printer's cache so that later comparisons and email bodies in this
                // pass see the new value.
                p.SetVarV(key, value, dt);
            } catch (Exception ex) {
                LogError(ex);
                w("Error saving in VarVal: " + ex.Message);
                w(": " + p.P_ID + ", " + key + ", " + Html(value) + ", " + dt);
            }
        }

        /// <summary>
        /// Writes one history row directly; an affected count other than 1 is reported only when
        /// bDebug is set, while an exception is always reported.
        /// </summary>
        private void InsertVarLog(int p_id, int key, string value, DateTime dt) {
            try {
                int iRes = pdb.db.Insert("VarLog", "Printer", p_id, "Key", key, "DateTime", dt, "Value", value).Exec();
                if (iRes != 1&& bDebug) w("Error VarLog Insert?: " + p_id + ", " + key + ", " + Html(value) + ", " + dt);
            } catch (Exception ex) {
                LogError(ex);
                w("<li>Error VarLog Insert??: " + p_id + ", " + key + ", " + Html(value) + ", " + dt);
            }
        }

        /// <summary>
        /// Clears the WebConfig cache before InternalSiteUrl is read for email links.
        /// </summary>
        public CollectDataDirect() {
            WebConfig.ClearCache();
        }
        public bool bDebug = false;
        public StringBuilder sbTonerChangesEmail;
        #region Toner changes
        /// <summary>
        /// Adds a toner-change entry when the black toner level rises, treating the rise as a
        /// possible replacement; any error is swallowed.
        /// </summary>
        private void Add2EmailTonerChange(OBTAVELPrinter p, int key, string value) {
             try {
                int iToner = 0;
                int iTonerNew = 0;
                string sToner = p.VarVal(key);
                if (null == sToner || null==value) return;
                if (!int.TryParse(value, out iTonerNew)) return;
                if (!int.TryParse(sToner, out iToner)) return;
                if (iToner < 0 || iToner > 100) return;
                if (iTonerNew < 0 || iTonerNew > 100) return;
                // Only a rise counts: old 20 and new 95 adds an entry, while old 95 and new 20, or
                // equal levels, do not. Values that are not integers or fall outside 0 to 100 were
                // rejected above.
                if (iTonerNew <= iToner) return;

                sbTonerChangesEmail.Append("<p>Possible toner change:");
                EmailBody(p, sbTonerChangesEmail, true);
                iCountTonerChanges++;
            } catch {
            }
        }
        private int iCountTonerChanges = 0;
        #endregion

        #region SendEmails
        private int iCountEmails=0;
        /// <summary>
        /// Mails each loaded alert's collected message and the toner-change summary, then stamps
        /// each alert row; errors are swallowed.
        /// </summary>
        private void SendEmails() {
            try {
                string sAdminEmail = ObtavelConfig.Read(671);
                string sMailSvr = ObtavelConfig.Read(670);
                // Sending is skipped only when both settings are empty; if either one is set, the
                // loop runs.
                if ("" == sAdminEmail && "" == sMailSvr) {
                    return;
                }
                string baseUrl = WebConfig.Current.InternalSiteUrl;
                // Visits every loaded alert, not only those with a message, so each one gets its
                // processing stamp.
                foreach (OBTAVELAlert a in dOBTAVELAlerts.Values) {
                    int iNumPoBoxesSent = 0;
                    if (a.sbMsg.Length != 0) {
                        DDKey k = dd.GetKey(a.iKey);
                        string sSubject =  k.sEng + " alert";
                        // Alerts of key 287 use their event name as the subject; others use the
                        // key's English name plus " alert".
                        if (a.iKey == 287) sSubject = a.sName;
                        // BASE HREF makes the relative stylesheet link resolve against the
                        // internal site URL.
                        string sMsg = "<HTML><BASE HREF=\"" + baseUrl + "/\"><LINK rel='stylesheet' type='text/css' href='css/textstyle.css'><BODY>";
                        sMsg += "<span class='pageHeader'> " + sSubject + "</span><hr color='red' size='1'>";
                        sMsg += a.sbMsg.ToString();
                        iNumPoBoxesSent = SendAlertEmails(a.iE_ID, sSubject, sMsg, sAdminEmail, sMailSvr);
                    }
                    // Alerts with no message record 0 recipients; this LastProcessing value is
                    // what InitStatusAlerts compares on the next pass.
                    try {
                        pdb.db.DotSql.Update.Tbl("Alert").Set.Fld("LastProcessing").EQ.Val(System.DateTime.Now).CM.Fld("ProcessingStatus").EQ.Val(iNumPoBoxesSent).Where.Fld("A_ID").EQ.Val(a.iA_ID).Exec();
                    } catch(Exception ex) {
                        Engine.LogError(ex);
                    }
                }
                if (sbTonerChangesEmail.Length > 0) {
                    // Toner changes go to the recipients of event 16 and do not update any Alert
                    // row.
                    SendAlertEmails(16, "Toner changes alert", sbTonerChangesEmail.ToString(),sAdminEmail,sMailSvr);
                }
            } catch {
            }
        }
        /// <summary>
        /// Returns the number of mails attempted for the event: one per subscribed user of type 0,
        /// and for any other type, one per member found through UserGroup with that user as parent.
        /// </summary>
        private int SendAlertEmails(int iE_ID, string sSubject, string sMsg, string sAdminEmail, string sMailSvr) {
            int iEmailedPOBoxes = 0;

            try {
                List<int> lU_IDs = new List<int>();
                using (PSVDB db = NewPSVDB()) {
                    // All user ids are read into a list first, because the same reader is reused
                    // for each user lookup below.
                    pdb.db.GetReader("select [u_id] from [alert] where [e_id]=" + iE_ID);
                    while (pdb.db.Read()) {
                        lU_IDs.Add(pdb.db.ReadInt0("u_id"));
                    }
                    foreach (int iU_ID in lU_IDs) {
                        pdb.db.GetReader("select * from [user] where [u_id]=" + iU_ID);
                        if (!pdb.db.Read()) continue;
                        int iType = pdb.db.ReadInt0("Type");
                        if (iType == 0) {
                            string sName = pdb.db.ReadStrE("Name");
                            string sEmail = pdb.db.ReadStrE("Email");
                            SendEmailToUser(sMailSvr, sAdminEmail, sSubject, sEmail, sMsg, sName);
                            // The count includes users with an empty address, whom SendEmailToUser
                            // skips without sending.
                            iEmailedPOBoxes++;
                        }
                        else {
                            db.db.GetReader("Select * From [User] U inner join [UserGroup] UG on U.U_ID = UG.U_ID  Where UG.[ParentU_ID] = " + iU_ID);
                            while (db.db.Read()) {
                                string sFName = db.db.ReadStrE("Name");
                                string sFEmail = db.db.ReadStrE("Email");
                                SendEmailToUser(sMailSvr, sAdminEmail, sSubject, sFEmail, sMsg, sFName);
                                iEmailedPOBoxes++;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                w("Error sending alert emails: " + ex.Message);
            } finally {
                pdb.db.CloseReader();
                // The running total is updated in finally, so recipients counted before an error
                // are still reported.
                iCountEmails += iEmailedPOBoxes;
            }
            return iEmailedPOBoxes;
        }
        #endregion

        #region OBTAVELAlert
        /// <summary>
        /// One loaded alert definition joined with its event row. sbMsg collects message text
        /// across all printers in the pass, and iCount counts matches for the printer currently
        /// being processed.
        /// </summary>
        private class OBTAVELAlert {
            public int iA_ID = 0;
            public int iE_ID = 0;
            public int iP_ID = 0;
            public int iU_ID = 0;

            public int iKey = 0;
            public string sValue;
            public string sName;
            public int iInterval = 0;
            public Dictionary<string, int> dStatusCodes = null;
            public Dictionary<string, int> dStatusDescription = null;
            public string sStatusDescription;
            public StringBuilder sbMsg = null;
            /// <summary>
            /// Reset to 0 for each printer, so the printer's header block is added only once per
            /// alert and printer.
            /// </summary>
            public int iCount = 0;
        }
        /// <summary>
        /// Keyed by event id, so when several Alert rows share an event, only the last one read is
        /// kept.
        /// </summary>
        Dictionary<int, OBTAVELAlert> dOBTAVELAlerts;

        /// <summary>
        /// Loads the dictionary and the alerts that are due in this pass, attaches their event
        /// conditions, and reads the email layout settings.
        /// </summary>
        private void InitStatusAlerts() {
            dd = PSVDD.GetDD();
            int iRecheckDelayMinutes = 60;
            DateTime dtEnd = System.DateTime.Now.AddMinutes(iRecheckDelayMinutes);
            dOBTAVELAlerts = new Dictionary<int, OBTAVELAlert>();
            pdb.db.GetReader("select * from [Alert]");//all alerts 
            int iInterval;
            while (pdb.db.Read()) {
                OBTAVELAlert a = new OBTAVELAlert();
                int iIntervalType = pdb.db.ReadInt0("Interval");
                // Interval codes map to minutes (1 to 60, 2 to 1440, 6 to 15, and so on); an
                // unknown code gives 0.
                switch (iIntervalType) {
                    case 1: iInterval = 60; break;
                    case 2: iInterval = 1440; break;
                    case 3: iInterval = 10080; break;
                    case 4: iInterval = 302400; break;
                    case 5: iInterval = 3628800; break;
                    case 6: iInterval = 15; break;
                    default: iInterval = 0; break;
                }
                // Interval types of 0 or below are loaded on every pass.
                if (iIntervalType > 0) { //Not a one-time alert
                    // An alert is due up to 60 minutes early. With type 2, a last run 23 hours ago
                    // gives now plus 60 minutes, which equals dtEnd, so the alert is skipped; a
                    // last run 23 hours and 1 minute ago gives now plus 59 minutes, so it is
                    // loaded.
                    if (pdb.db.ReadDt("LastProcessing").AddMinutes(iInterval) >= dtEnd) {
                        continue;
                    }
                }
                a.iA_ID = pdb.db.ReadInt0("A_ID");
                a.iE_ID = pdb.db.ReadInt0("E_ID");
                a.iP_ID = pdb.db.ReadInt0("P_ID");
                a.iU_ID = pdb.db.ReadInt0("U_ID");
                a.iInterval = iIntervalType;
                a.sbMsg = new StringBuilder("");
                dOBTAVELAlerts[a.iE_ID] = a;
            }
            foreach (OBTAVELAlert a in dOBTAVELAlerts.Values) {
                // For key 287, Value holds comma-separated status codes and Status holds
                // comma-separated descriptions. The descriptions are upper-cased and trimmed to
                // match how ProcessAllCurrentStatusCodes normalises input, while codes are kept as
                // written, so "A, B" yields "A" and " B".
                pdb.db.GetReader(@"select [Name],[Key],[Value], [Status] from [Event] where E_ID=" + a.iE_ID);
                if (pdb.db.Read()) {
                    a.iKey = pdb.db.ReadInt0("Key");
                    a.sValue = pdb.db.ReadStrE("Value");
                    if (a.iKey == 287) {
                        a.sName = pdb.db.ReadStrE("Name");
                        a.sStatusDescription = pdb.db.ReadStrE("Status");
                        a.dStatusCodes = new Dictionary<string, int>();
                        a.dStatusDescription = new Dictionary<string, int>();
                        foreach (string s in a.sValue.Split(',')) {
                            a.dStatusCodes[s] = 1;
                        }
                        foreach (string s in a.sStatusDescription.Split(',')) {
                            a.dStatusDescription[s.ToUpper().Trim()] = 1;
                        }
                    }
                }
            }
            pdb.db.CloseReader();
            // Runs after dd is set, since it looks up each configured key.
            InitializeEmailSettings();
        }
        private List<DDKey> lEmailSettings;
        /// <summary>
        /// Setting 756 is a comma-separated key list; "389,x,2347" yields the dictionary entries
        /// for 389 and 2347 in that order. Non-numbers and unknown keys are dropped, and an empty
        /// result makes EmailBody use its fixed layout.
        /// </summary>
        private void InitializeEmailSettings() {
            lEmailSettings = new List<DDKey>();
            string s = ObtavelConfig.Read(756);
            foreach (string k in s.Split(',')) {
                int i=0;
                if (int.TryParse(k,out i)) {
                    DDKey ddk=dd.GetKey(i);
                    if (ddk!=null) lEmailSettings.Add(ddk);
                }
            }
        }
        /// <summary>
        /// Counts alert and printer pairs that matched at least once, not individual codes.
        /// </summary>
        int iCountStatusAlerts;

        /// <summary>
        /// Compares a printer's new alerts, status descriptions and control panel text against the
        /// alert definitions, appending matches to each alert's message; errors go to the trace
        /// file.
        /// </summary>
        private void ProcessStatusAlert(OBTAVELPrinter p) {
            try {
                string sAlert = p.VarValNew(keyAlerts);
                string sStatusDescs = p.VarValNew(keyStatusDescs);
                string sCP = p.VarValNew(keyControlPanel);
                // Returns early only when alerts, status descriptions and control panel text are
                // all null or empty.
                if (null==sAlert ||"" == sAlert) {
                    if (null==sStatusDescs||"" == sStatusDescs){
                        if (null==sCP||""==sCP) return;
                    }
                }
                // Codes from both stored sources are merged into one set, so a code stored earlier
                // under either key counts as old for one-time alerts.
                Dictionary<string, bool> dOldAlerts = new Dictionary<string, bool>();
                if (p.VarValContainsKey(keyAlerts)) {
                    foreach (string s in p.GetVarValValue(keyAlerts).Split(',')) {
                        dOldAlerts[s] = true;
                    }
                }
                if (p.VarValContainsKey(keyStatusDescs)) {
                    foreach (string s in p.GetVarValValue(keyStatusDescs).Split(',')) {
                        dOldAlerts[s] = true;
                    }
                }
                // Per-printer counters are reset so that the header block logic in
                // ProcessAllCurrentStatusCodes starts fresh for this printer.
                foreach (OBTAVELAlert a in dOBTAVELAlerts.Values) {
                    a.iCount = 0;
                }
                ProcessAllCurrentStatusCodes(p, dOldAlerts, sAlert, keyAlerts);
                ProcessAllCurrentStatusCodes(p, dOldAlerts, sStatusDescs, keyStatusDescs);
                if (null != sCP && "" != sCP) ProcessAllCurrentStatusCodes(p, dOldAlerts, sCP, keyControlPanel);
            } catch (Exception ex) {
                string s = "Error: " + ex.Message + "\r\nStack: " + ex.StackTrace;
                WriteLog(s, strTraceLogFile);
            }
        }
        /// <summary>
        /// Splits one source's comma-separated values and tests each value against every applicable
        /// alert.
        /// </summary>
        private void ProcessAllCurrentStatusCodes(OBTAVELPrinter p, Dictionary<string, bool> dOldAlerts, 
            string sNewAlerts,int key) {
            try {
                if (null==sNewAlerts || ""==sNewAlerts) return;
                foreach (string sNewAlert in sNewAlerts.Split(',')) {
                    DDKey ddk = null;
                    string sCP = null;
                    // Only alert codes get a dictionary entry in ddk. For control panel input, sCP
                    // is the stored previous text, while sNewAlerts carries the new one.
                    if (key == keyAlerts) {
                        ddk = dd.StatusCode2Key(sNewAlert);
                    } else if (key == keyControlPanel) {
                        sCP = p.VarVal(keyControlPanel);
                    }
                    foreach (OBTAVELAlert a in dOBTAVELAlerts.Values) {
                        // An alert applies when its printer id is 0 (all printers), this printer's
                        // id, or a group that contains this printer.
                        if (!(0 == a.iP_ID || a.iP_ID==p.P_ID|| d.GroupContainsPrinter(a.iP_ID, p.P_ID))) continue;
                        // One-time alerts skip values seen in the previous poll: with new "A,B"
                        // and old "A", only "B" is tested. Recurring alerts test every value each
                        // pass.
                        if (a.iInterval <= 0 && dOldAlerts.ContainsKey(sNewAlert)) continue;
                        DDKey ddKEY = dd.GetKey(a.iKey);
                        if (null==ddKEY) continue;
                        bool bCond = false;
                        // Key 287 alerts match by source: control panel text, status code set, or
                        // upper-cased and trimmed description set.
                        if (ddKEY.iKey == 287) {
                            if (key == keyControlPanel) {
                                bCond = dd.MatchControlPanel(a.dStatusDescription, sNewAlerts,sCP);
                            } else if (key == keyAlerts) { 
                                bCond = dd.MatchStatusCode(a.dStatusCodes, sNewAlert);
                            } else if (key == keyStatusDescs) {
                                bCond = dd.MatchStatusDescription(a.dStatusDescription, sNewAlert.ToUpper().Trim());
                            }
                        } else if (a.iE_ID == 1) {
                            // Events 1 and 2 fire on alert codes whose dictionary entry has meta
                            // value "3" or "2"; they never fire for the other sources, because ddk
                            // stays null there.
                            bCond = ddk != null ? ddk.sMeta == "3" : false;
                        } else if (a.iE_ID == 2) {
                            bCond = ddk != null ? ddk.sMeta == "2" : false;
                        } else if (dd.CheckCondValue(ddKEY.iCond, sNewAlert)) bCond = true;
                        if (bCond) {
                            // The first match for this alert and printer adds the printer block
                            // and counts one status alert; later matches only add status lines.
                            if(0==a.iCount) {
                                EmailBody(p,a.sbMsg,false);
                                iCountStatusAlerts++;
                            }
                            a.iCount++;
                            a.sbMsg.Append("Status: " + Html(sNewAlert));
                            if (null != ddk) a.sbMsg.Append(" : " + ddk.sEng);
                        }
                    }
                }
            } catch (Exception ex) {
                string s = "Error: " + ex.Message + "\r\nStack: " + ex.StackTrace;
                w(s);
                WriteLog(s, strTraceLogFile);
            }
        }
        /// <summary>
        /// Appends a printer's details to a message, using either the fixed layout or the keys
        /// configured in lEmailSettings, and ends with a link to the printer page.
        /// </summary>
        private void EmailBody(OBTAVELPrinter p, StringBuilder sbMsg, bool bShowTonerChanges) {
            try {
                // Produces nothing until InitializeEmailSettings has run.
                if (null == lEmailSettings) return;
                if (null == sbMsg) sbMsg = new StringBuilder();
                sbMsg.Append(@"<br><br>");
                // With no configured keys, a fixed block is written: address link, model, control
                // panel text from this poll if present, location and contact.
                if (0 == lEmailSettings.Count) {
                    sbMsg.Append("Address: " 
                        + "<a href='http://" + Html(p.Address) + "' target='_blank'>" + Html(p.Address) + "</a>" 
                        + "<br>Model name: " + Html(p.Model));
                    if (p.dVarValNew.ContainsKey(keyControlPanel)) sbMsg.Append("<br>Control Panel: "+Html(p.dVarValNew[keyControlPanel]));
                    sbMsg.Append("<br>Location: " + Html(p.Location)
                        + "<br>Contact: " + Html(p.Contact) + "<br>");
                } else {
                    // Configured keys are written in configured order, skipping any key without a
                    // value.
                    foreach (DDKey ddk in lEmailSettings) {
                        string s = null;
                        s = GetVarValNewQ(p, ddk.iKey);
                        // Values from this poll win over stored ones, and the IP address key falls
                        // back to the printer's address.
                        if (null==s) s = GetVarValQ(p, ddk);
                        if (ddk.iKey == Engine.KEY_IPADDR) if (null==s) s = p.Address;
                        if (null!=s) sbMsg.Append(ddk.sEng+": "+Html(s)+"<br>");
                        // Either serial-number key also adds the full serial when one is stored.
                        if (ddk.iKey == 1351 || ddk.iKey == keyOkiSerialNumber) {
                            s = GetVarValQ(p, 3254); // Full Serial
                            if (null != s) sbMsg.Append("Full Serial Number: " + Html(s) + "<br>");
                        }
                    }
                }
                // Called from Add2EmailTonerChange before the new toner value is written, so these
                // database reads give the levels from before the change.
                if (bShowTonerChanges) {
                    sbMsg.Append("Toner level before: "+ Html(GetVarValQ(p, keyBlackTonerFx)) + "<br>");
                    sbMsg.Append("Page count before: " + Html(GetVarValQ(p, keyPageCount)) + "<br>");
                }
                sbMsg.Append(@"Printer: <a href='"+WebConfig.Current.InternalSiteUrl+"/Printer.aspx?P_ID="+p.P_ID+"' title='Click to view printer' target='_blank'>&nbsp;Show Printer</a><br>");
            } catch (Exception ex) {
                w("Error in wrting email properties");
                LogError(ex);
            }
        }
        /// <summary>
        /// HTML-encodes printer and status text before it is placed in message bodies.
        /// </summary>
        private static string Html(string s) {
            return System.Net.WebUtility.HtmlEncode(s);
        }
        /// <summary>
        /// Reads the stored value for a key from the database, falling back to its sub-variables in
        /// list order and returning the first non-null one; returns null when none has a value.
        /// </summary>
        private string GetVarValQ(OBTAVELPrinter p, DDKey ddk1) {
            string s = pdb.GetVarVal(p.P_ID, ddk1.iKey);
            if (s!=null) return s;
            if (null != ddk1.lSubVars) {
                foreach (DDKey ddk2 in ddk1.lSubVars) {
                    s = pdb.GetVarVal(p.P_ID, ddk2.iKey);
                    if (null != s) return s;
                }
            }
            return null;
        }
        /// <summary>
        /// Loads the data dictionary on demand, so this also works before dd has been set.
        /// </summary>
        private string GetVarValQ(OBTAVELPrinter p, int iKey) {
            if (null == dd) dd = PSVDD.GetDD();
            DDKey ddk = dd.GetKey(iKey);
            return GetVarValQ(p, ddk);
        }
        /// <summary>
        /// Same lookup as GetVarValQ but against this poll's in-memory replies; any exception
        /// yields null.
        /// </summary>
        private string GetVarValNewQ(OBTAVELPrinter p, int iKey) {
            try {
                if (null == p || null == p.dVarValNew) return null;
                if (p.dVarValNew.ContainsKey(iKey)) return p.dVarValNew[iKey];
                // Reassigns dd on each call that misses the direct key.
                dd = PSVDD.GetDD();
                DDKey ddk = dd.GetKey(iKey);
                if (null==ddk) return null;
                if (null != ddk.lSubVars) {
                    foreach (DDKey ddk2 in ddk.lSubVars) {
                        if (p.dVarValNew.ContainsKey(ddk2.iKey)) {
                            return p.dVarValNew[ddk2.iKey];
                        }
                    }
                }
            } catch {
                return null;
            }
            return null;
        }
        private void PrinterChangedAlert(OBTAVELPrinter p) {
        }
        #endregion

        /// <summary>
        /// Sends one message to a single address and skips empty addresses; failures are only
        /// logged, so the remaining recipients are still mailed.
        /// </summary>
        private void SendEmailToUser(string strEmailServer, string strAdminEmail, string strSubject, string strToEmail, string strMessage, string strToName) {
            try {
                if (string.IsNullOrEmpty(strToEmail)) {
                    return;
                }
                Email em = new Email(strToName, strSubject, strMessage, Email.MailType.Text);
                em.SendEmail();
            } catch (Exception ex) {
                Engine.LogError(ex);
            }
        }
    }
}
