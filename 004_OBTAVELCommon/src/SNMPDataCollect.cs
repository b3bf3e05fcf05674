/*
 * Runs one SNMP collection pass over the monitored network printers, then stores the results and
 * raises alerts. CollectDataAndProcessAlerts drives the pass: InitSnmp builds the SNMP engine and
 * output writer, and GetAddress2PrinterData and PrepareLKE choose the devices and keys to read.
 * After CollectData fills each printer's dVarValNew, UpdateStatusBasedOnValues derives statuses,
 * and ProcessStatusAlerts runs the alert rules. SaveOnePrinterNewData checks one printer's new
 * values, logs them and writes them to the database. The static DataLogFileName is shared by the
 * pass: SetDataLogFileName sets it before collection and SaveDataLog reads it.
 */
namespace OBTAVEL.Common
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using OBTAVEL.DataDict;
    using PSVCore;
    using PSVCore.Web;
    using System.IO;
    using OBTAVEL.Common.Database.Tables;
    using static OBTAVEL.Common.Database.Vdb;
    using OBTAVEL.Common.Alerts;
    using OBTAVEL.Common.Database;
    using SameOidKeys = OBTAVEL.Common.Database.SameOidKeys;
    using OBTAVEL.Common.Reports;

    public class SNMPDataCollect
    {
        public const int keyMacAddress = 389;
        public const int keyMacAddress2 = 2768;
        public const int keyStatusDescs = 1322;
        public const int keyControlPanel = 125;
        public const int keyStatusCodes = 1321;
        /// <summary>
        /// Retry count passed to CollectData on every pass; it is static and writable, so a change
        /// affects all later passes.
        /// </summary>
        public static int iMaxRetry = 3;
        /// <summary>
        /// If null no data is saved
        /// </summary>
        private static string DataLogFileName = null;
        /// <summary>
        /// Keys whose values SaveOnePrinterNewData rejects unless they are whole numbers from 0 to
        /// 100.
        /// </summary>
        private static int[] aOkiTonerKeys =
            new int[] { 326, 327, 328, 329, 264, 2289, 2354, 2267 };

        public static string CollectDataAndProcessAlerts(
            bool bStatus,
            bool bData,
            bool bAlerts,
            bool bDebug,
            bool bShowDetails,
            bool bScheduled,
            ASNMP.ResponseWriteDelegate wf,
            ASNMP.ResponseFlushDelegate f)
        {
            // Returns before any SNMP, report or database work when the configuration is
            // read-only.
            if (PsvConfig.ReadOnlyMode)
            {
                return "Data collection is disabled. PSV is running in Read Only mode.";
            }
            SNMPOutput objOutput = null;
            // The bDebug argument is replaced by the request's debug parameter, so only the exact
            // text "true" turns debug output on.
            bDebug = Hx.RequestStr("debug") == "true";
            DateTime dtStart = DateTime.Now;
            PSVData d = PSVDataCache.Get();
            TraceUtil.TryLog(() => TestData.LoadTestData());
            // The using block disposes the SNMP engine once collection ends, before the reports
            // and alerts run.
            if (bStatus || bData)
                using (AsyncSNMP aSNMP = InitSnmp(bDebug, bScheduled, wf, f, out objOutput)) {
                    CollectDataAndStatus(bData, aSNMP, bDebug, d, bShowDetails, objOutput);
                }
            // When neither status nor data is requested, no engine is built and objOutput is still
            // null, so a plain writer is created for the later steps.
            if (objOutput == null)
                objOutput = new SNMPOutput(wf, f);

            TraceUtil.TryLog(() => TestData.SaveNewData());

            if (bData)
            {
                TraceUtil.TryLog(() => MeterReadingReport.ProcessScheduled(d));
            }
            if (bAlerts)
            {
                ProcessStatusAlerts(bData, d, objOutput, bShowDetails, bScheduled);
            }
            TimeSpan tsElapsed = DateTime.Now.Subtract(dtStart);
            // objOutput is set by InitSnmp in the collection branch, or created directly when
            // bStatus and bData are both false.
            objOutput.w("<hr>"
                + objOutput.StringName(787) + ". "
                + objOutput.StringName(3627)  // Elapsed Time
                + ": " + tsElapsed);

            // Scheduled runs never flush to the response; their text is gathered in
            // objScheduleOutput and returned instead.
            if (!bScheduled)
                objOutput.f();

            if (objOutput.objScheduleOutput == null)
                return String.Empty;

            return objOutput.objScheduleOutput.GetOutputString();
        }

        /// <summary>
        /// The caller owns the returned engine and must dispose it. Handlers for writing output,
        /// key lookup and key trial are attached before InitSnmp1 runs.
        /// </summary>
        public static AsyncSNMP InitSnmp(
            bool bDebug,
            bool bScheduled,
            ASNMP.ResponseWriteDelegate wf,
            ASNMP.ResponseFlushDelegate f,
            out SNMPOutput objOutput)
        {
            objOutput = new SNMPOutput(wf, f);
            AsyncSNMP aSNMP = new AsyncSNMP();
            aSNMP.ResponseWrite += objOutput.wf;
            aSNMP.GetKeyEvent += PsvConfig.datadict.GetKey;
            aSNMP.TryKeyEvent += PSVPrinter.TryKey;
            aSNMP.InitSnmp1();
            aSNMP.bDebug = bDebug;
            // Flushing is wired only for interactive runs, because a scheduled run has no live
            // response to push to.
            if (!bScheduled) aSNMP.ResponseFlush += objOutput.f;
            return aSNMP;
        }

        /// <summary>
        /// Order matters: the log name and targets must exist before CollectData, and status can be
        /// derived only after values arrive.
        /// </summary>
        private static Dictionary<String, PrinterData> CollectDataAndStatus(
            bool bAllData,
            AsyncSNMP aSNMP,
            bool bDebug,
            PSVData d,
            bool bShowDetails,
            SNMPOutput objOutput)
        {
            SetDataLogFileName();
            Dictionary<String, PrinterData> dAddress2PrinterData =
                GetAddress2PrinterData(d, bDebug, objOutput);
            aSNMP.bShowDetails = bShowDetails;
            List<KeyElement> lke = PrepareLKE(bAllData, objOutput);
            // The PSVDB connection is open only for the CollectData call and is disposed straight
            // after it.
            using (PSVDB ps = new PSVDB())
                aSNMP.CollectData(
                    bAllData,
                    dAddress2PrinterData,
                    lke,
                    true,
                    ps,
                    SNMPDataCollect.iMaxRetry);

            if (bDebug) TestDump(dAddress2PrinterData, objOutput);

            UpdateStatusBasedOnValues(
                bAllData,
                bDebug,
                objOutput,
                dAddress2PrinterData);
            return dAddress2PrinterData;
        }

        /// <summary>
        /// Builds a name such as logs\datalog_20240105-0930.txt from the current time. If the logs
        /// folder is missing, the field keeps its previous value, and null means SaveDataLog writes
        /// nothing.
        /// </summary>
        private static void SetDataLogFileName()
        {
            string sLogDir = PsvConfig.TargetDirectory + "\\logs";
                
            if (Directory.Exists(sLogDir))
                DataLogFileName = sLogDir + "\\datalog_" 
                    + DateTime.Now.ToString("yyyyMMdd-hhmm") + ".txt";
        }

        /// <summary>
        /// For each printer that answered, merges any extra device data and then applies
        /// value-based status rules. A printer that did not answer gets status code and description
        /// entries taken from entry 2174 instead.
        /// </summary>
        private static void UpdateStatusBasedOnValues(
            bool bAllData,
            bool bDebug,
            SNMPOutput objOutput,
            Dictionary<String, PrinterData> dAddress2PrinterData)
        {
            AlertsFromValues afv = new AlertsFromValues();
            afv.bDebug = bDebug;
            afv.wEvent += objOutput.w;
            afv.bAllData = bAllData;
            foreach (PrinterData pd in dAddress2PrinterData.Values)
            {
                if (pd.responded)
                {
                    // Runs before the status rules so that values merged from this device can take
                    // part in them.
                    GetDataFromSagemDevice(pd);
                    afv.UpsateStatusBasedOnValuesForOnePrinter(pd.p);
                }
                else
                {
                    pd.p.dVarValNew[keyStatusCodes] =
                        PsvConfig.datadict.GetSnmpString(2174);
                    pd.p.dVarValNew[keyStatusDescs] =
                        objOutput.StringName(2174);
                }
            }
        }

        /// <summary>
        /// Runs only when condition 217 holds for the printer. Values returned by MonoMfp overwrite
        /// any collected value with the same key.
        /// </summary>
        private static void GetDataFromSagemDevice(PrinterData pd)
        {
            if (pd.p.CheckCond(217, false))
            {
                Dictionary<int, string> d =
                    MonoMfp.GetMonoMfpData(pd.p.Address, PsvConfig.datadict);

                foreach (KeyValuePair<int, string> pdc1i in d)
                {
                    pd.p.dVarValNew[pdc1i.Key] = pdc1i.Value;
                }
            }
        }

        /// <summary>
        /// Opens its own database for the alert pass and disposes it when the pass ends. Flushing
        /// is wired only when the run is interactive and a response object exists.
        /// </summary>
        public static void ProcessStatusAlerts(
            bool bData,
            PSVData d,
            SNMPOutput objOutput,
            bool bShowDetails,
            bool bScheduled)
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                StatusAlerts sa = new StatusAlerts(d, pdb);
                sa.wEvent += objOutput.w;
                if (!bScheduled && Hx.Response != null)
                {
                    sa.flashEvent += new PsvCoreBase.NoArgDelegate(Hx.Response.Flush);
                }
                sa.bShowDetails = bShowDetails;
                sa.ProcessPeriodicalAlerts(bData);
            }            
        }

        /// <summary>
        /// Copies the active devices into a new list, so callers can change the list without
        /// touching PSVData.
        /// </summary>
        public static List<PSVPrinter> PreparePrinterList(PSVData d)
        {
            List<PSVPrinter> lPL = new List<PSVPrinter>();
            foreach (PSVPrinter p in d.ActivePrintDevices)
            {

                lPL.Add(p);
            }
            return lPL;
        }

        /// <summary>
        /// Builds the address-keyed targets for one pass and gives each one a small starting key
        /// list.
        /// </summary>
        public static Dictionary<String, PrinterData> GetAddress2PrinterData(
            PSVData d,
            bool bDebug,
            SNMPOutput objOutput)
        {
            // The request's Size sets how many requests go per batch. A parsed value is clamped to
            // 1..20, so 0 gives 1 and 35 gives 20. Text that does not parse gives 10.
            int iSize = 1;
            if (int.TryParse(Hx.RequestStr("Size"), out iSize)) {
                if (iSize <= 0) iSize = 1;
                else if (iSize > 20) iSize = 20;
            } else iSize = 10;
            if (bDebug)
                objOutput.w(objOutput.StringName(3632) + iSize);
            Dictionary<String, PrinterData> dAddress2PrinterData =
                new Dictionary<string, PrinterData>();
            List<PSVPrinter> lPL = PreparePrinterList(d);
            PrinterData pd;
            foreach (PSVPrinter p in lPL)
            {
                // Only printers with Type 0, a protocol other than PJL and RS_ID 0 are polled.
                if (p.Type == 0
                    && p.Protocol != "PJL"
                    && p.RS_ID == 0
                    )
                {
                    pd = new PrinterData(p);
                    // Keyed by address, so a later printer with the same address replaces the
                    // earlier one.
                    dAddress2PrinterData[p.Address] = pd;
                    pd.lKeys = new List<KeyElement>();

                    //prepare local key list for reading
                    if (p.Model == "B6500" || p.CheckCond(167, false))
                    {
                        // Model B6500 and printers meeting condition 167 are read one request at a
                        // time, whatever Size says.
                        pd.iSize = 1;
                    }
                    else
                    {
                        pd.iSize = iSize;
                    }

                    // Reads the second MAC key when the printer already has a stored value for it,
                    // and the first MAC key otherwise.
                    if (p.VarVal(keyMacAddress2) != null)
                    {
                        pd.lKeys.Add(PsvConfig.datadict.GetKey (keyMacAddress2));
                    }
                    else
                    {
                        pd.lKeys.Add(PsvConfig.datadict.GetKey(keyMacAddress));
                    }
                    pd.lKeys.Add(PsvConfig.datadict.GetKey(keyStatusDescs));
                    // Clears the new-value map so that this pass starts from nothing for the
                    // printer.
                    p.dVarValNew = new Dictionary<int, string>();
                    //to read front display, m4350, etc
                    pd.lKeys.Add(PsvConfig.datadict.GetKey(keyControlPanel));
                }

            }
            return dAddress2PrinterData;
        }

        /// <summary>
        /// Adds only the children of ke0, never ke0 itself. A null key or a key without children
        /// adds nothing.
        /// </summary>
        private static void lKEAddSubkeys(List<KeyElement> lKE, KeyElement ke0)
        {
            if (ke0 == null) return;
            if (ke0.alSubkeys == null) return;
            foreach (KeyElement ke in ke0.alSubkeys)
            {
                lKE.Add(ke);
            }
        }

        /// <summary>
        /// Builds the shared key list read from every printer. With bAllData it takes the
        /// grandchildren of key 116; otherwise it takes the children of the MAC, status description
        /// and control panel keys.
        /// </summary>
        private static List<KeyElement> PrepareLKE(
            bool bAllData,
            SNMPOutput objOutput)
        {//for data collection
            List<KeyElement> lKE = new List<KeyElement>();
            KeyElement ke0 = PsvConfig.datadict.GetKey(116);
            // If key 116 has no children, a message is written and null is returned rather than an
            // empty list.
            if (ke0.alSubkeys == null)
            {
                objOutput.w("<p>" + objOutput.StringName(3631));
                return null;
            }

            if (bAllData)
            {
                foreach (KeyElement ke in ke0.alSubkeys)
                {
                    lKEAddSubkeys(lKE, ke);
                }
            }
            else
            {
                lKEAddSubkeys(lKE, PsvConfig.datadict.GetKey(keyMacAddress2));
                lKEAddSubkeys(lKE, PsvConfig.datadict.GetKey(keyMacAddress));
                lKEAddSubkeys(lKE, PsvConfig.datadict.GetKey(keyStatusDescs));
                lKEAddSubkeys(lKE, PsvConfig.datadict.GetKey(keyControlPanel));
            }

            AddCounters(lKE);

            return lKE;
        }

        /// <summary>
        /// Tray page counter keys (children of 2671) are added only when CollectTrayPageCounts is
        /// on.
        /// </summary>
        private static void AddCounters(List<KeyElement> lKE)
        {
            if (!PsvConfig.CollectTrayPageCounts) return;

            KeyElement ke0 = PsvConfig.datadict.GetKey(2671);
            lKEAddSubkeys(lKE, ke0);
        }

        /// <summary>
        /// For testing
        /// </summary>
        /// <param name="dAddress2PrinterData"></param>
        /// <param name="objOutput"></param>
        public static void TestDump(
            Dictionary<String, PrinterData> dAddress2PrinterData,
            SNMPOutput objOutput)
        {//TMP DEBUG dump
            // Writes each printer's collected values as HTML, with values encoded. A key with no
            // display name is also shown with its equivalent variable key and that key's name.
            objOutput.w("<h3> TestDump </h3>");
            foreach (PrinterData pd in dAddress2PrinterData.Values)
            {
                objOutput.w(pd.p.Address + " : " + System.Web.HttpUtility.HtmlEncode(pd.p.Model) + "<p>");
                foreach (KeyValuePair<int, string> kvp in pd.p.dVarValNew)
                {
                    string s = objOutput.StringName(kvp.Key);
                    objOutput.w("<li>" + kvp.Key + ":"
                        + (kvp.Value == null ? "[null]" : System.Web.HttpUtility.HtmlEncode(kvp.Value))
                        + ":(" + s + ")"
                        );
                    if (string.IsNullOrEmpty(s))
                    {
                        int var = PsvConfig.datadict.GetKey(kvp.Key).keEqToVar.iKey;
                        objOutput.w(" == " + var + " : " + objOutput.StringName(var));
                    }
                }
                //Toners percent for %left versions
                try
                {
                    // For each child of key 2266, takes the child's own value, or if that is empty
                    // the first non-empty alternate among its children.
                    KeyElement ke = PsvConfig.datadict.GetKey(2266);
                    foreach (KeyElement ke1 in ke.alSubkeys)
                    {
                        string s = null;
                        if (pd.p.dVarValNew.ContainsKey(ke1.iKey))
                        {
                            s = pd.p.dVarValNew[ke1.iKey];
                        }
                        if (string.IsNullOrEmpty(s) && ke1.alSubkeys != null)
                        {
                            //Not found, check alternates
                            foreach (KeyElement ke11 in ke1.alSubkeys)
                            {
                                if (pd.p.dVarValNew.ContainsKey(ke11.iKey))
                                {
                                    s = pd.p.dVarValNew[ke11.iKey];
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        int i = -1;
                        if (!string.IsNullOrEmpty(s) && int.TryParse(s, out i))
                        {
                            objOutput.w("<li>SUPPLIES VALUE: " + ke1.iKey + " = " + i);
                            // Only the four keys mapped by KeyLimit have a maximum, so every other
                            // key shows the raw value alone.
                            int iKeyLimit = KeyLimit(ke1.iKey);
                            if (iKeyLimit > 0)
                            {
                                objOutput.w(" KeyLimit: " + iKeyLimit);
                                if (pd.p.dVarValNew.ContainsKey(iKeyLimit))
                                {
                                    string s1 = pd.p.dVarValNew[iKeyLimit];
                                    int iLimit = 0;
                                    if (!string.IsNullOrEmpty(s1)
                                        && int.TryParse(s1, out iLimit)
                                        && iLimit > 0)
                                    {
                                        // Integer arithmetic: with a value of 300 and a limit of
                                        // 1200, 100*300/1200 is 25, giving 75 % remaining.
                                        int iRem = 100 - (100 * i / iLimit);
                                        objOutput.w(" ValLimit: " + iLimit + " ValRem: " + iRem + " %");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception stops the supplies listing for this printer only; the separator
                    // is still written and the next printer follows.
                    objOutput.w("<br><font color=red>" + e.Message + "</font>");
                }
                objOutput.w("<hr>");
            }
        }

        /// <summary>
        /// Maps a toner supply key to the key holding its maximum; any other key gives 0, which
        /// means no limit.
        /// </summary>
        private static int KeyLimit(int iKey)
        {
            switch (iKey)
            {
                case 463: //Black_Toner_Supply
                    return 1418;//Black_Toner_Supply_Max
                case 470: //Cyan_Toner_Supply
                    return 1419;//Cyan_Toner_Supply_Max
                case 471: //Magenta_Toner_Supply
                    return 1420;//Magenta_Toner_Supply_Max
                case 472: //Yellow_Toner_Supply
                    return 1417;//Yellow_Toner_Supply_Max
            }
            return 0;
        }

        private static void SetPrinterStatusInactive(
            ASNMP.ResponseWriteDelegate w,
            PsvDatabase pdb,
            PSVPrinter p)
        {
            try
            {
                // Writes Status = Inactive to the Printer row whose P_ID matches this printer.
                pdb.DotSql.Update.Tbl("Printer")
                    .Set.Fld("Status").EQ.Int((int)PSVPrinter.Statuses.Inactive)
                    .Where.Fld("P_ID").EQ.Int(p.P_ID)
                    .Exec();
                w("<br>Printer " + p.P_ID
                    + " monitoring state is set to Inactive");
                //Status properties is not reloaded,
                //so subsequent queries will return old status,
                //for cache update purpose set it to Inactive
                p.Status = (int)PSVPrinter.Statuses.Inactive;
            }
            catch (Exception ex)
            {
                // Database errors are written to the output rather than thrown, so the caller goes
                // on.
                if (w != null) w("DB Error: " + ex.Message
                       + "<br>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Appends one block per printer: a header line with time, P_ID, address and model, then
        /// key=value lines, with "x" after a key whose value is null. Non-responding printers get
        /// only the header. The file is opened and closed for each call, and errors are only
        /// logged.
        /// </summary>
        private static void SaveDataLog(PrinterData pd, DateTime dtNow)
        {
            try
            {
                if (DataLogFileName == null) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@ " + dtNow + " : " + pd.p.P_ID + " : " + pd.p.Address
                    + " : " + pd.p.Model
                    + (pd.responded? null : " : Not Responding"));
                if (pd.responded)
                {
                    foreach (KeyValuePair<int, string> kvp in pd.p.dVarValNew)
                    {
                        sb.AppendLine(kvp.Key + (kvp.Value == null? "x" : "=" + kvp.Value));
                    }
                }
                using (StreamWriter sw = new StreamWriter(DataLogFileName, true))
                {
                    sw.Write(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                PSVCore.TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Logs, validates and stores one printer's values from this pass, then records its last
        /// update time.
        /// </summary>
        public static void SaveOnePrinterNewData(
            SNMPOutput objOutput,
            bool bDebug,
            DateTime dtNow,
            PrinterData pd)
        {
            #region Save DataLog

            // Written before any check, so rejected and non-responding data still appears in the
            // log.
            SaveDataLog(pd, dtNow); //always save data in log, even invalid

            #endregion Save DataLog
            
            PSVPrinter p = pd.p;
            if (!pd.responded)
            {
                // A non-responding printer skips all checks, but these two entries are still saved
                // to the database below.
                pd.p.dVarValNew[keyStatusCodes] = "-27";
                pd.p.dVarValNew[keyStatusDescs] = "Not responding";
            }
            else
            {
                TraceUtil.TryLog(() => TestData.InsertTestData2VarValNew_SaveNewData(pd.p));

                #region check if mac address changed

                // Uses the first MAC key's value and falls back to the second when it is empty.
                string s = p.VarValNew(keyMacAddress);
                if (string.IsNullOrEmpty(s)) s = p.VarValNew(keyMacAddress2);
                if (string.IsNullOrEmpty(s))
                {
                    objOutput.w("<li>? " + objOutput.StringName(3628)
                        + ": " + p.Address);
                     // Without any MAC value nothing is saved, not even the values already
                     // collected.
                     return;
                }
                // A MAC differing from the stored one means another device now uses this address:
                // the printer is set Inactive and its values are not saved.
                if (p.MACaddress != s)
                {
                    objOutput.w("<li>!!! " + objOutput.StringName(3515)
                        + " !!! " + p.Address + " " + objOutput.StringName(3629)
                        + ": " + System.Web.HttpUtility.HtmlEncode(p.MACaddress) + " " + objOutput.StringName(3630)
                        + ": " + System.Web.HttpUtility.HtmlEncode(s));
                    using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                        SetPrinterStatusInactive(objOutput.w, pdb, p);
                    return;
                }

                #endregion check if mac address changed
                #region validate OKI Toner Levels

                // Removes rather than keeps bad toner readings, so that no stored value gets
                // overwritten with an invalid one; for example "101" or "abc" is dropped and "45"
                // is kept.
                foreach (int iKey in aOkiTonerKeys)
                {
                    if (p.dVarValNew.ContainsKey(iKey))
                    {
                        string sVal = p.dVarValNew[iKey];
                        if (!string.IsNullOrEmpty(sVal))
                        {
                            if (IsTonerValueInvalid(sVal))
                            {
                                TraceUtil.LogMessage(
                                    "Invalid toner value: P_ID=" + p.P_ID
                                    + " Key=" + iKey
                                    + " Value=" + p.dVarValNew[iKey]
                                );
                                p.dVarValNew.Remove(iKey);
                            }
                        }
                    }
                }

                #endregion validate OKI Toner Levels
                #region Calculate %supplies

                // Runs after the toner check, so percentages are computed only from readings that
                // passed it.
                PrinterMib.CalcSuppliesPercents(p ,p.dVarValNew);
                #endregion Calculate %supplies
            }

            #region write values in db 2

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // Tracks which grouped key has already been written to VData during this call.
                Dictionary<int, bool> hsVDataKeySaved = new Dictionary<int, bool>();
                foreach (KeyValuePair<int, string> kvp in p.dVarValNew)
                {
                    if (bDebug) objOutput.w("<li>" + p.P_ID + " (" + p.Address + ") : "
                        + kvp.Key + " (" + PsvConfig.datadict.GetKey(kvp.Key).sDesc + ") = "
                            + (kvp.Value == null ? "[null]" : System.Web.HttpUtility.HtmlEncode(kvp.Value)));
                    if (bDebug && kvp.Value == null)
                    {
                        objOutput.w("<li> " +kvp.Key
                            +" has value null");
                    }
                    // Every key is saved through SaveVarVal, including keys whose value is null.
                    p.SaveVarVal(pdb, kvp.Key, kvp.Value, dtNow);
                    if (PsvConfig.UsingVLI)
                    {
                        // Keys that map to the same group key are written to VData once, with the
                        // value of the first such key met; later ones are skipped.
                        int iSameOidKey = SameOidKeys.SameOidKey(kvp.Key);
                        if (!hsVDataKeySaved.ContainsKey(iSameOidKey))
                        {
                            OBTAVEL.Common.Database.Vdb.VData_Save.Save(pdb, p.P_ID, iSameOidKey, kvp.Value, dtNow);
                            hsVDataKeySaved[iSameOidKey] = true;
                        }
                    }
                }                
            }
            if (bDebug) objOutput.wf("<br>");
            // Runs after the database block closes and uses the printer's dtStatusUpdated, not
            // dtNow.
            Printer.UpdatePrinterLastUpdate(p.P_ID, p.dtStatusUpdated);

            #endregion
        }

        static bool IsTonerValueInvalid (string sValue)
        {
            //Value is valid only if it is an integer between 0 - 100
            int iValue;
            // int.TryParse allows surrounding whitespace, so " 7" is valid, while "100.5" and "-1"
            // are invalid.
            return (!int.TryParse(sValue, out iValue) || (iValue < 0 || iValue > 100));
        }
    }
}
