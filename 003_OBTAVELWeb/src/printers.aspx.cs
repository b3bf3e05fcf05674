/*
 * Renders the printer list page and, on request, refreshes printer data live while the page
 * streams. Page_Load picks a mode from request and session values, either groups, search, near-me,
 * my printers or add-to-my-printers. It builds an ordered lPrinters list, and ShowPrinters draws
 * one row or icon block per available printer. When a refresh is requested, ShowPrinters maps each
 * address to a PrinterData, and RefreshData sends SNMP requests, one outstanding per printer,
 * polling the shared response queue once a second. Returned values are saved and pushed into the
 * already-drawn cells through SetTd, keyed by the OID-to-key map dOid2Keys. One model additionally
 * gets PJL commands over TCP whose replies are saved on the client's callback.
 */
using OBTAVEL.Web;
using PSVCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using nsoftware.IPWorks;
using OBTAVEL.Common;
using OBTAVEL.DataDict;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Per-request page state lives in instance fields, so the methods below must run in the order
    /// Page_Load calls them: filters read first, then properties loaded, then rows drawn, then the
    /// refresh loop.
    /// </summary>
    public class Printers : PageBase4
    {
        /// <summary>
        /// Ordered printers to draw. SortPrinterList and SortPrinterList2 append to it, and
        /// ShowPrinters only reads it, so a second sort in the same request would append
        /// duplicates.
        /// </summary>
        List<PSVPrinter> lPrinters = new List<PSVPrinter>();

        /// <summary>
        /// After Page_Load this holds only "asc" or "desc"; any other posted value becomes "asc".
        /// It decides both the sort order and the next direction offered by the header links.
        /// </summary>
        private string sSortDir = "asc";
        /// <summary>
        /// In list view a new table with a fresh header row starts every 100 rows, for example at
        /// rows 0, 100 and 200. Excel export keeps a single table.
        /// </summary>
        int iTableSize = 100;
        /// <summary>
        /// Upper bound for the visible rows of the multi-select filter lists; the model list
        /// shrinks below it when there are fewer models.
        /// </summary>
        const int iListBoxSize = 7;

        /// <summary>
        /// Option value used for the "All" entry of the model filter. ReadSelectedModels empties
        /// the selection when this value is posted, and an empty selection means every model.
        /// </summary>
        const string __All = "  All";

        const int iViewList = 0;
        const int iViewIcons = 1;
        /// <summary>
        /// Set by UpdateStatus when a refreshed printer now matches the status filter but was not
        /// drawn in this request; UpdateVisibleAfterRefresh then resubmits the form so it appears.
        /// </summary>
        bool bPrintersAdded = false;

        /// <summary>
        /// Property keys shown as columns. It stays null until LoadProperties runs and is not
        /// reloaded afterwards, so header and rows use the same list.
        /// </summary>
        List<int> lProperties;
        string mode;
        string sSortKey;
        bool bShowExcelExport;
        /// <summary>
        /// Created lazily by the first PJL query and reused for later printers. SaveAndShowPJLValue
        /// reads its PJL2Key map, which works because PJL replies only arrive after
        /// GetPJLValuesForMC560 has built it.
        /// </summary>
        MC560PJLCommands objMC560PJLCommands;
        bool bExcel;
        /// <summary>
        /// Remote-site id from the request. Any nonzero value disables live refresh, inactivation
        /// and the admin group links.
        /// </summary>
        int iRS_ID;
        int iRequestID;
        /// <summary>
        /// Status levels chosen in the filter; empty or null means every level matches.
        /// </summary>
        Dictionary<int, bool> dShowStatusLevel;
        /// <summary>
        /// Models chosen in the filter, keyed by ModelName; empty or null means every model
        /// matches.
        /// </summary>
        Dictionary<string, bool> dSelectedModels;
        /// <summary>
        /// Refresh targets keyed by the address from Engine.GetIpAddress. SNMP responses and PJL
        /// replies are matched to printers by looking up their address here, and those from unknown
        /// addresses are dropped.
        /// </summary>
        Dictionary<string, PrinterData> dAddress2PrinterData;
        /// <summary>
        /// bRefresh asks for a full data refresh. bRefreshStatus asks for a status-only refresh
        /// and, per Page_Load, also sets bRefresh.
        /// </summary>
        bool bRefresh;
        bool bRefreshStatus;
        int iPrinterView;
        int iPropertiesView;
        /// <summary>
        /// P_IDs drawn in this request. UpdateStatus uses it to spot printers that were filtered
        /// out at draw time but now match the status filter.
        /// </summary>
        Dictionary<int, bool> dVisible;

        /// <summary>
        /// Runs the live refresh after the rows are drawn. It loops in one-second passes that drain
        /// SNMP responses, advance each printer's request queue, probe silent printers and finish
        /// completed ones. It ends after PsvConfig.SnmpGetTimeout consecutive idle passes, then
        /// saves the value logs, marks silent printers as not responding and adds the follow-up
        /// scripts.
        /// </summary>
        private void RefreshData()
        {
            ReloadPSVData();

            // Sends the first request to every printer and fills each printer's queue. Later
            // requests go out one at a time, each triggered by the previous response or by a
            // timeout pass.
            PrepareRequests();

            // Idle-pass limit. iTimoutCount goes back to 0 whenever a response is dequeued, and it
            // goes up only on passes where no responded printer still had a request or retry
            // pending. With a limit of 5, the loop ends after about five quiet seconds. Printers
            // that never answer are still probed on every pass, but they do not keep the loop
            // alive.
            int iSnmpGetTimeout = PsvConfig.SnmpGetTimeout;
            int iTimoutCount = 0;

            // Printers whose queue ran empty this pass while status is still 0. UpdateStatus sets
            // status to 1, so no printer is completed twice.
            List<PrinterData> lCompleted = new List<PrinterData>();

            while (iTimoutCount < iSnmpGetTimeout)
            {
                bool b2Complete = true;

                // A new database connection is opened for each pass and disposed before the
                // one-second sleep, so it is not held while waiting.
                using (PsvDatabase pdb2 = EditionOption.NewPsvDatabase())
                {
                    DateTime dt2 = DateTime.Now;

                    while (aSNMP.qSnmpResponses.Count > 0)
                    {
                        // A disconnected browser ends the refresh at once, skipping the final log
                        // save and the timeout marking below.
                        if (!Response.IsClientConnected)
                            return;

                        iTimoutCount = 0;
                        SnmpResponse sr = (SnmpResponse)aSNMP.qSnmpResponses.Dequeue();

                        if (dAddress2PrinterData.ContainsKey(sr.address))
                        {
                            PrinterData pd = dAddress2PrinterData[sr.address];

                            // The first response of any kind marks the printer as responded,
                            // including the answer to the initial reset request. The
                            // model-specific extra fetch runs only at that moment.
                            if (!pd.responded)
                            {
                                pd.responded = true;

                                // The PJL path is skipped on status-only refresh and when
                                // PsvConfig.QueryPJL is off.
                                if (!bRefreshStatus && pd.p.Model == "MC560" && PsvConfig.QueryPJL)
                                {
                                    GetPJLValuesForMC560(pdb2, pd);

                                    // The queue is split so that OIDs with no key carrying a PJL
                                    // string are requested first and PJL-backed ones last, each
                                    // group in its original order. For example [a(PJL), b, c(PJL)]
                                    // becomes [b, a, c].
                                    List<string> lGeneral = new List<string>();
                                    List<string> lChannelRetry = new List<string>();

                                    while (pd.qRequests.Count > 0)
                                    {
                                        string oid = pd.qRequests.Dequeue();
                                        bool bChannel = false;

                                        string sValue;
                                        foreach (int key in dOid2Keys[oid].Keys)
                                        {
                                            sValue = this.DataDict.GetPJLString(key);
                                            if (!String.IsNullOrEmpty(sValue))
                                            {
                                                bChannel = true;
                                                break;
                                            }
                                        }
                                        if (bChannel)
                                            lChannelRetry.Add(oid);
                                        else
                                            lGeneral.Add(oid);
                                    }

                                    foreach (string sOid in lGeneral)
                                    {
                                        pd.qRequests.Enqueue(sOid);
                                    }
                                    foreach (string sOid in lChannelRetry)
                                    {
                                        pd.qRequests.Enqueue(sOid);
                                    }
                                }
                                else if (CheckCond(pd.p, 217))
                                {
                                    GetSagemXml(pdb2, dt2, pd);
                                }
                            }

                            // A false return means a table walk continued with a GetNext request,
                            // so no queued request is sent now. This keeps at most one normal
                            // request outstanding per printer.
                            if (ProcessSnmpResponse(pdb2, dt2, sr, pd))
                            {
                                // Nothing new to send means the printer's queue is finished. It is
                                // completed here unless UpdateStatus already ran for it.
                                if (!SendSnmpRequest(pd, false))
                                {
                                    if (pd.status == 0)
                                        lCompleted.Add(pd);
                                }
                            }
                        }
                    }
                }//pdb2

                //timeout
                foreach (PrinterData pd in dAddress2PrinterData.Values)
                {
                    // Silent printers get a generic get on each pass. A late answer then marks
                    // them responded, and their queued requests start on the next timeout pass.
                    if (!pd.responded)
                    {
                        aSNMP.Snmp1GetRequest(pd.p.Address, pd.p.GetCommunity(), "1.3.6.1.4.1.2001.1.1.1.1.2.20.0");
                        //send VELROTRO generic request to see if the printer responds
                    }
                    else
                    {
                        if (bDebug)
                            w("<li>#####" + pd.p.Address);

                        // With retries allowed, a true result means a request went out or retries
                        // are still pending, which keeps the loop from counting this pass as idle.
                        if (SendSnmpRequest(pd, true))
                        {
                            b2Complete = false;
                        }
                        else if (pd.status == 0)
                        {
                            lCompleted.Add(pd);
                        }
                    }
                }


                // UpdateStatus may enqueue fresh capability requests for key 124 and 125. Those
                // are sent by SendSnmpRequest on the next pass, because the printer is still
                // responded and in the map.
                if (lCompleted.Count > 0)
                {
                    foreach (PrinterData pd in lCompleted)
                    {
                        UpdateStatus(pd, null);
                    }
                    lCompleted.Clear();
                }

                wf("\r\n");

                // The idle count only grows on passes where no responded printer had work left.
                // Dequeued responses reset it earlier in the same pass, so a busy pass ends at 0
                // or 1.
                if (b2Complete)
                {
                    iTimoutCount++;
                }
                // Sets the pace of probing, retries and the timeout: each pass takes at least one
                // second.
                System.Threading.Thread.Sleep(1000);
            }//while

            {
                // Final pass: printers that never answered are finished with the timeout status
                // and the database, while responded printers save the value log begun in
                // UpdateStatus.
                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    foreach (PrinterData pd in dAddress2PrinterData.Values)
                    {
                        if (!pd.responded)
                        {
                            UpdateStatus(pd, pdb);
                        }
                        else
                        {
                            pd.p.VarValLogSave(pdb);
                        }
                    }
                }

                wSetTrace("none");

                // Must follow the status updates, because UpdateStatus is what sets
                // bPrintersAdded.
                UpdateVisibleAfterRefresh();

                // The countdown for the next status refresh is added only when the page is local
                // and not read-only.
                if (!IsAutoRefreshDisabled())
                {
                    AddRefreshStatusScript();
                }
            }//pdb
        }

        //=====================================================================

        private void GetPJLValuesForMC560(PsvDatabase pdb, PrinterData pd)
        {
            // The command set comes from the lProperties of this request, so every printer queried
            // in the same request receives the same commands.
            if (objMC560PJLCommands == null)
            {
                objMC560PJLCommands = new MC560PJLCommands(MC560PJLCommands.MC560_Keys, lProperties);
            }
            string sCommands = objMC560PJLCommands.PJLCommands;

            string sAddress = pd.p.Address;
            // The reply handler finds the printer by the client's IP string in
            // dAddress2PrinterData, so the connection is made to an IP form of the address.
            string sIPAddress = Engine.IsIPFormated(sAddress) ? sAddress : Engine.DNS2IPaddress(sAddress);
            if (String.IsNullOrEmpty(sIPAddress))
                return;

            AsyncTcpClient client1 = new AsyncPJLClient(sIPAddress);
            PSVCore.TraceUtil.InstanceLogTrace(iRequestID + " : New instance of AsyncPJLClient created");
            // Client errors are written to the trace log with their stack trace and are not shown
            // on the page.
            client1.wEvent += w;
            client1.wErrorEvent += Client1_wErrorEvent;

            if (bDebug)
            {
                wbr("Sent to: " + pd.p.Address + " : <pre>" + sCommands + " </pre>");
            }
            client1.DataReceived += Client1_DataReceived;
            client1.StartClient(9100, sCommands);
        }

        private void Client1_wErrorEvent(Exception ex)
        {
            PSVCore.TraceUtil.LogMessage(ex.Message);
            PSVCore.TraceUtil.LogMessage(ex.StackTrace);
        }

        /// <summary>
        /// Runs on the TCP client's callback once the reply is in. It reads the whole reply, closes
        /// the connection and finds the printer by IP. It then parses the reply into sections of
        /// key/value pairs and saves and displays each pair through its own database connection.
        /// Replies from an IP not in dAddress2PrinterData are ignored.
        /// </summary>
        void Client1_DataReceived(AsyncTcpClient objTcpClient)
        {
            string responsecontent = objTcpClient.response.ToString();
            objTcpClient.CloseConnection();
            if (bDebug)
            {
                wbr(iRequestID + " : PJL Response: <pre>" + responsecontent + "</pre>");
            }
            string sIPAddress = objTcpClient.IPAddress.ToString();
            if (!dAddress2PrinterData.ContainsKey(sIPAddress))
                return;
            var pdPrinter = dAddress2PrinterData[sIPAddress];

            // The parser returns sections, each a dictionary of PJL key to value. Every pair is
            // saved with its own DateTime.Now timestamp.
            var dictPDLTable = PJLParser.ParseMultiplePJLCommands(responsecontent);

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> section in (Dictionary<string, Dictionary<string, string>>)dictPDLTable)
                {
                    foreach (KeyValuePair<string, string> item in section.Value)
                    {
                        if (bDebug)
                            wbr(" " + item.Key + " : " + item.Value);
                        SaveAndShowPJLValue(pdb, DateTime.Now, pdPrinter, item.Key, item.Value);
                    }
                }
            }//using
            
        }//Client1_DataReceived

        //=============================================================

        private bool ProcessSnmpResponse(PsvDatabase pdb, DateTime dt, SnmpResponse sr, PrinterData pd)
        {
            bool bResponseComplete = true;

            // For this model, each OID in an error response is put on the printer's retry list if
            // its key is still unmatched. The excluded OID is marked IdleTimeout in the comment
            // below.
            if (pd.p.Model == "MC560")
            {
                foreach (SnmpData data in sr.data)
                {
                    //add oids for requiring retries for this printer
                    if (sr.errorStatus != 0 && data.oid != "1.3.6.1.4.1.2001.1.1.1.1.1.230.0")//IdleTimeout
                    {
                        if (pd.dOid2Retry == null)
                        {
                            pd.dOid2Retry = new Dictionary<string, DateTime>();

                            wf("<li>Retrying for " + sr.address);
                        }
                        if (!pd.dOid2Retry.ContainsKey(data.oid))
                        {
                            if (QueryPrinterForOID(pd, data.oid))
                            {
                                // DateTime.MinValue as last-send time makes SendSnmpRequest retry
                                // the OID on its very next retry pass.
                                pd.dOid2Retry[data.oid] = DateTime.MinValue;

                                if (bDebug)
                                    wf("<li>Retrying for Printer: " + pd.p.Address + " OID: " + data.oid);
                            }
                        }
                    }
                }
            }

            // && binds tighter than ||, so this accepts error status 0, or error status 2 with
            // exactly one varbind. In the second case every value is treated as null.
            if (sr.errorStatus == 0 || sr.errorStatus == 2 && sr.data.Count == 1)
            {
                string value;
                bool bHadForRetry;
                bool bRetryOk;

                foreach (SnmpData data in sr.data)
                {
                    if (bDebug)
                        w("<li>Processing: " + sr.address + " : " + data.oid + " = " + data.value);

                    value = sr.errorStatus == 0 ? data.value : null;
                    bHadForRetry = pd.dOid2Retry == null ? false : pd.dOid2Retry.ContainsKey(data.oid);
                    // bRetryOk is true only for a null value on an OID awaiting retry. That value
                    // is still saved, but showing it is suppressed, and the OID stays on the retry
                    // list.
                    bRetryOk = value != null ? false : bHadForRetry;

                    if (value != null)//printer returned valid value
                    {
                        // A real value ends retrying for that OID.
                        if (bHadForRetry)
                            pd.dOid2Retry.Remove(data.oid);
                    }

                    //paperdesc, dateadded print: multiple request
                    if (data.oid.StartsWith("1.3.6.1.2.1.43.16.5.1.2.1.")
                        || data.oid.StartsWith("1.3.6.1.4.1.1129.2.3.50.1.3.15.2.1.8.1."))
                    {
                        if (value != null)
                        {
                            ProcessGetNext(pd, data, value);
                            bResponseComplete = false;
                            continue;
                        }
                    }

                    // Flushes any finished walk before the current varbind is saved. Outside a
                    // walk sValueStarted is null, so nothing happens.
                    SaveGetNext(pdb, dt, pd, !bRetryOk);

                    SaveAndShowOidValue(pdb, dt, pd, data.oid, value, !bRetryOk);
                }
            }

            return bResponseComplete;
        }

        /// <summary>
        /// Lists the display names of every key mapped to an OID, falling back to the key number
        /// when StringName(iKey, 11) returns empty. OIDs not in dOid2Keys produce nothing.
        /// </summary>
        private void ShowKey(string soid)
        {
            if (dOid2Keys.ContainsKey(soid))
            {
                string sName;
                foreach (int iKey in dOid2Keys[soid].Keys)
                {
                    sName = PsvConfig.StringName(iKey, 11);
                    if (String.IsNullOrEmpty(sName))
                        sName = iKey.ToString();
                    wf(", " +sName);
                }
            }
        }

        /// <summary>
        /// Takes OIDs off the printer's queue until it finds one whose key is still unmatched, and
        /// sends exactly one request for it. OIDs skipped on the way are dropped for good. When
        /// bOidsForRetry is set it also resends due retries. Example: queue [a, b] where a's parent
        /// key is already updated; a is discarded, b is sent, and the result is true.
        /// </summary>
        private bool SendSnmpRequest(PrinterData pd, bool bOidsForRetry)
        {
            bool bNewOid = false;

            while (pd.qRequests.Count > 0 && !bNewOid)
            {
                string oid = pd.qRequests.Dequeue();

                //only request if the property key has not been matched or retries are needed
                if (QueryPrinterForOID(pd, oid))
                {
                    if (bDebug)
                        w("<li>Requesting: " + pd.p.Address + " : " + oid);

                    // For this prefix the walk always starts with a GetNext from the bare prefix,
                    // so it begins at the first row whatever suffix was queued.
                    if (oid.StartsWith("1.3.6.1.2.1.43.16.5.1.2.1."))
                    {
                        aSNMP.Snmp1GetNextRequest(pd.p.Address, pd.p.GetCommunity(), "1.3.6.1.2.1.43.16.5.1.2.1.");
                    }
                    else
                    {
                        aSNMP.Snmp1GetRequest(pd.p.Address, pd.p.GetCommunity(), oid);
                    }

                    bNewOid = true;
                }
            }

            //send for retries
            if (bOidsForRetry && pd.dOid2Retry != null && pd.dOid2Retry.Count > 0)
            {
                DateTime dNow = DateTime.Now;

                // The retry window starts at the first retry pass. Once it is older than
                // PsvConfig.RetryMaxIntervalForPrinter seconds, the printer's whole retry list is
                // dropped; with a value of 30, retries stop about 30 seconds after they began.
                if (pd.dtRetryOidStartTime == DateTime.MinValue)
                {
                    pd.dtRetryOidStartTime = dNow;
                }
                else//if printer does not respond to oids for retry, timeout
                {
                    TimeSpan ts = dNow - pd.dtRetryOidStartTime;
                    if (ts.TotalSeconds > PsvConfig.RetryMaxIntervalForPrinter)
                    {
                        pd.dOid2Retry = null;
                        return bNewOid;
                    }
                }

                // Keys are copied first because the loop removes entries and rewrites timestamps,
                // and changing a Dictionary while enumerating its Keys throws
                // InvalidOperationException.
                string[] oids = new string[pd.dOid2Retry.Keys.Count];

                //oids created, so enum is not updated
                pd.dOid2Retry.Keys.CopyTo(oids, 0);

                DateTime dLatestTime;
                foreach (string oidRetry in oids)
                {
                    dLatestTime = pd.dOid2Retry[oidRetry];
                    //remove oids whose property is matched
                    if (!QueryPrinterForOID(pd, oidRetry))
                    {
                        pd.dOid2Retry.Remove(oidRetry);
                    }
                    else if ((dNow - dLatestTime).TotalSeconds > PsvConfig.RetryInterval)
                    {
                        pd.dOid2Retry[oidRetry] = dNow;
                        aSNMP.Snmp1GetRequest(pd.p.Address, pd.p.GetCommunity(), oidRetry);
                    }
                }

                // True even if nothing went out this pass, so pending retries keep the polling
                // loop alive until their window expires.
                return true;
            }

            return bNewOid;
        }

        /// <summary>
        /// Tells whether an OID is still worth requesting, where true means request it. An OID not
        /// in dOid2Keys, or whose keys have no parent key, always returns true. Otherwise the
        /// parent of the first key found with a parent decides: the result is false only when
        /// dKeyUpdated holds true for that parent.
        /// </summary>
        private bool QueryPrinterForOID(PrinterData pd, string oid)
        {
            int iKey0 = 0;

            if (!dOid2Keys.ContainsKey(oid))
                return true;

            foreach (int iKey in dOid2Keys[oid].Keys)
            {
                if (PsvConfig.datadict.Key2ParentKey.ContainsKey(iKey))
                {
                    iKey0 = PsvConfig.datadict.Key2ParentKey[iKey];
                    break;
                }
            }


            if (iKey0 == 0)
            {
                return true;
            }
            else if (!pd.dKeyUpdated.ContainsKey(iKey0)) 
            {
                return true;
            }
            else if (!pd.dKeyUpdated[iKey0])
            {
                return true;
            }

            return false;//the property is already matched
        }
            

        /// <summary>
        /// Appends one walk value to pd.sValueStarted, comma separated, and requests the row after
        /// the returned OID. Any collected text is discarded first when a different walk was in
        /// progress. Example: rows "A4" then "Letter" collect "A4,Letter".
        /// </summary>
        private void ProcessGetNext(PrinterData pd, SnmpData sd, string value)
        {
            if (pd.sOidStarted != "1.3.6.1.2.1.43.16.5.1.2.1.")
                pd.sValueStarted = null;

            if (pd.sValueStarted != null)
                pd.sValueStarted += ',';

            pd.sValueStarted += value;

            // Both walk prefixes are recorded under this first prefix, so SaveGetNext saves either
            // walk under this prefix followed by "1".
            pd.sOidStarted = "1.3.6.1.2.1.43.16.5.1.2.1.";

            aSNMP.Snmp1GetNextRequest(pd.p.Address, pd.p.GetCommunity(), sd.oid);
        }

        /// <summary>
        /// Finishes a table walk. When pd._isUseOid is set, the joined values are saved and shown
        /// under the walk prefix followed by "1", and the flag is cleared. The walk state is reset
        /// in every case, so the next walk starts empty.
        /// </summary>
        private void SaveGetNext(PsvDatabase pdb2, DateTime dt2, PrinterData pd, bool bShowOIDValue)
        {
            if (pd.sValueStarted == null)
                return;

            if (pd._isUseOid)
            {
                SaveAndShowOidValue(pdb2, dt2, pd, pd.sOidStarted + "1", pd.sValueStarted, bShowOIDValue);
                pd._isUseOid = false;
            }

            pd.sOidStarted = null;
            pd.sValueStarted = null;
        }

        /// <summary>
        /// Saves one PJL key/value pair and updates its cell. A value of "\"?\"" counts as missing
        /// and is saved as null. For "INFO ID" the value is trimmed, stripped of surrounding quotes
        /// and of a fixed leading word. Only keys found in PJL2Key are used.
        /// </summary>
        private void SaveAndShowPJLValue(PsvDatabase pdb2, DateTime dt2, PrinterData pd, string strPJLKey, string Value)
        {
            string sValue = Value == "\"?\"" ? null : Value;
            sValue = (sValue != null && strPJLKey == "INFO ID") ? sValue.Trim().RemoveLeadingAndTrailing("\"").RemoveLeading("VELROTRO ") : sValue;
            if (objMC560PJLCommands.PJL2Key.ContainsKey(strPJLKey))
            {
                int iKey0 = objMC560PJLCommands.PJL2Key[strPJLKey];

                bool bIsMaxCapKey = OBTAVEL.Common.PSVPrinter.MaxKey2CapabilityKey.ContainsKey(iKey0);
                // Key 126 and max-capability keys stand for themselves. Any other key is shown
                // under its parent key, and the indexer throws if that key has no parent.
                int iCapKey0 = (iKey0 == 126 || bIsMaxCapKey) ? iKey0 : OBTAVEL.Common.PsvConfig.datadict.Key2ParentKey[iKey0];

                bool bChanged = SaveVarVal(pdb2, pd.p, iKey0, sValue, dt2);
                // A max-capability value only marks its capability as updated. The cell is not
                // touched, so a later reply for the capability itself is still shown.
                if (bIsMaxCapKey)
                {
                    pd.dKeyUpdated[iCapKey0] = true;
                }
                else
                {
                    // Capabilities that have a max counterpart are shown with the value
                    // VarValQC100E derives from the saved data, not the raw PJL text.
                    if (OBTAVEL.Common.PSVPrinter.CapabilityKey2MaxKey.ContainsKey(iCapKey0))
                    {
                        sValue = pd.p.VarValQC100E(iCapKey0, false);
                    }
                    // The highlight colors are set only for this one cell update and cleared right
                    // after, so SNMP updates keep the default colors.
                    sSetTdChangedColor = "#CCFFCC";
                    sSetTdRefreshedColor = "#CCFFCC";
                    DhtmlUpdateValue(pd, sValue, iCapKey0, bChanged);

                    sSetTdChangedColor = null;
                    sSetTdRefreshedColor = null;
                }
            }
        }

        /// <summary>
        /// Saves an SNMP value for every key mapped to the OID and shows it under the key's parent,
        /// or under the key itself when it is a max key or has no parent. Two early returns end the
        /// whole method, not just the current key: with bShowOIDValue false, only the first saved
        /// key is handled, and a max key only marks its capability as updated.
        /// </summary>
        private void SaveAndShowOidValue(PsvDatabase pdb2, DateTime dt2, PrinterData pd, string oid, string value, bool bShowOIDValue)
        {
            if (dOid2Keys.ContainsKey(oid))
            {
                bool bIsMaxCapKey;
                int iCapKey0;
                bool bChanged;

                foreach (int iKey0 in dOid2Keys[oid].Keys)
                {
                    bIsMaxCapKey = PSVPrinter.MaxKey2CapabilityKey.ContainsKey(iKey0);
                    iCapKey0 = (bIsMaxCapKey || !PsvConfig.datadict.Key2ParentKey.ContainsKey(iKey0))
                        ? iKey0 : PsvConfig.datadict.Key2ParentKey[iKey0];

                    //paper tray is not saved nor displayed for this model
                    if (iCapKey0 == 125 && pd.p.Model == "VELROTRO B4545")
                    {
                        continue;
                    }

                    bChanged = SaveVarVal(pdb2, pd.p, iKey0, value, dt2);

                    if (!bShowOIDValue)
                        return;

                    if (bIsMaxCapKey)
                    {
                        pd.dKeyUpdated[iCapKey0] = true;
                        return;
                    }
                    else if (OBTAVEL.Common.PSVPrinter.CapabilityKey2MaxKey.ContainsKey(iCapKey0))
                    {
                        value = pd.p.VarValQC100E(iCapKey0, false);
                    }

                    value = PSVPrinter.ChangeNegativeNumber(iCapKey0, value);
                    DhtmlUpdateValue(pd, value, iCapKey0, bChanged);
                }//for each property key in the oid
            }//if OID belongs to a key
        }

        /// <summary>
        /// Reads key/value pairs through MonoMfp.GetMonoMfpData and saves only keys that have a
        /// parent key. Each value goes straight to its parent's cell through SetTd, without the
        /// dKeyUpdated check that other paths use. Any failure is logged, and the SNMP refresh goes
        /// on.
        /// </summary>
        private void GetSagemXml(PsvDatabase pdb2, DateTime dt2, PrinterData pd)
        {
            try
            {
                Dictionary<int, string> dSagemXml = MonoMfp.GetMonoMfpData(pd.p.Address, this.DataDict);
                bool bChanged;
                int iCapKey0;
                foreach (KeyValuePair<int, string> kvp in dSagemXml)
                {
                    if (PsvConfig.datadict.Key2ParentKey.ContainsKey(kvp.Key))
                    {
                        bChanged = SaveVarVal(pdb2, pd.p, kvp.Key, kvp.Value, dt2);

                        iCapKey0 = PsvConfig.datadict.Key2ParentKey[kvp.Key];
                        SetTd(pd.p.P_ID, iCapKey0, kvp.Value, bChanged);
                    }
                }
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
        }

        /// <summary>
        /// Shows a value at most once per key per refresh. A null value does nothing. A key absent
        /// from dKeyUpdated is shown and then marked true. A key present as false, as UpdateStatus
        /// sets for keys 124 and 125, is shown but stays false, so later values for it are shown
        /// too.
        /// </summary>
        private void DhtmlUpdateValue(PrinterData pd, string value, int iKey0, bool bChanged)
        {
            if (value != null)
            {
                bool bUpdatedNotContained = !pd.dKeyUpdated.ContainsKey(iKey0);

                if (bUpdatedNotContained || !pd.dKeyUpdated[iKey0])
                {
                    value = TrimValue(iKey0, value);

                    SetTd(pd.p.P_ID, iKey0, value, bChanged);

                    if (bUpdatedNotContained)
                        pd.dKeyUpdated[iKey0] = true;
                }
            }
        }

        /// <summary>
        /// Finishes one printer's status. The previous values under keys 1321 and 1322 are read
        /// first, so the cells can be flagged as changed. A responded printer gets its status
        /// computed by VarValSnmp2 and may have its capability keys requeued. A silent printer with
        /// a database gets "-27" saved, which GetStatusIconHtml shows as not responding. The status
        /// icon, last-update time and status flag are then updated, and the result says whether
        /// capability requests were requeued.
        /// </summary>
        private bool UpdateStatus(PrinterData pd, PsvDatabase pdb)
        {
            bool bStatusCapabilityRefresh = false;//at least one request: status.capability
            int age = 0;

            string iStatus1 = pd.p.GetVarValValue(1321);
            string iStatus2 = pd.p.GetVarValValue(1322);

            string sStatus = null;
            string sStatus2 = null;

            if (pd.responded)
            {
                // Starts the value log that RefreshData saves at the end through VarValLogSave.
                pd.p.VarValLogStart();

                bool bNextGetCapability;
                sStatus = VarValSnmp2(pd.p, 1321, "", out age, true, out bNextGetCapability);

                // Requeues keys 124 and 125 and marks them not updated, so QueryPrinterForOID lets
                // the requests through and DhtmlUpdateValue shows the new answers.
                if (bNextGetCapability)
                {
                    if (bDebug)
                        wf("<li>requesting new status from : " + pd.p.P_ID);

                    pd.qRequests.Enqueue(SnmpUtil.Key2Oid(124));
                    pd.qRequests.Enqueue(SnmpUtil.Key2Oid(125));

                    pd.dKeyUpdated[124] = false;
                    pd.dKeyUpdated[125] = false;

                    bStatusCapabilityRefresh = true;
                }

                sStatus2 = VarValSnmp2(pd.p, 1322, null, out age, true);
            }
            else if (pdb != null)//timeout
            {
                sStatus = "-27"; //return inactivated
                sStatus2 = string.Empty;

                pd.p.SaveVarVal(pdb, 1321, sStatus, DateTime.Now);
            }

            // The change flag compares the value read before this call with the newly computed
            // status string.
            DhtmlUpdateValue(pd, pd.p.GetVarValValue(1321), 1321, iStatus1 != sStatus);
            DhtmlUpdateValue(pd, pd.p.GetVarValValue(1322), 1322, iStatus2 != sStatus2);


            // The update time is kept on the printer, stored through UpdatePrinterLastUpdate and
            // shown in the last-updated cell, all with the same value.
            pd.p.dtStatusUpdated = DateTime.Now;
            UpdatePrinterLastUpdate(pd.p.P_ID, pd.p.dtStatusUpdated);
            DhtmlUpdateValue(pd, pd.p.dtStatusUpdated.ToString(), (int)DDK.Printers_lasttimeupdated, true);

            int iStatusLevel;
            string statusIcon = GetStatusIconHtml(pd.p, false, out iStatusLevel);

            string sIconLink = "<a href='printer1.aspx"
                + "?P_ID=" + pd.p.P_ID + (bDebug ? "&debug=true" : "")
                + "'>" + statusIcon + "</a>";

            SetTd(pd.p.P_ID, 0, sIconLink, false);
            // RefreshData only completes printers whose status is 0, so this keeps a printer from
            // being finished twice in one refresh.
            pd.status = 1;//completed data retrieval. to avoid duplicate procesing

            // A printer filtered out when drawn, which dVisible lacks, but whose new status
            // matches the filter sets bPrintersAdded, and the page is resubmitted after the
            // refresh.
            if (StatusLevelMatch(iStatusLevel))
            {
                if (dVisible == null || !dVisible.ContainsKey(pd.p.P_ID))
                    bPrintersAdded = true;
            }

            return bStatusCapabilityRefresh;
        }//UpdateStatus

        /// <summary>
        /// Adds a key under its OID in dOid2Keys, creating the inner map on first use. The same key
        /// added twice just replaces its entry.
        /// </summary>
        private void Oid2Keys(KeyElement ke)
        {
            Dictionary<int, KeyElement> keys;
            if (dOid2Keys.ContainsKey(ke.sOID))
            {
                keys = dOid2Keys[ke.sOID];
            }
            else
            {
                keys = new Dictionary<int, KeyElement>();
                dOid2Keys[ke.sOID] = keys;
            }
            keys[ke.iKey] = ke;
        }

        /// <summary>
        /// OID to the data-dictionary keys it feeds. ShowPrinters creates it only when refreshing,
        /// so it is null on plain page loads.
        /// </summary>
        Dictionary<string, Dictionary<int, KeyElement>> dOid2Keys;

        /// <summary>
        /// Fills every printer's request queue for one refresh and sends the first request. Each
        /// printer first gets a reset get, whose answer marks it responded, then a queued
        /// status-capability request for key 124. After that come the OIDs of every column key, its
        /// max key and its subkeys, each when the printer passes the key's condition and TryKey
        /// asks for it. A status-only refresh keeps only key 125 among the columns.
        /// </summary>
        private void PrepareRequests()
        {
            if (IsAutoRefreshDisabled())
                return;

            foreach (PrinterData pd in dAddress2PrinterData.Values)
            {
                aSNMP.Snmp1GetRequest(pd.p.Address, pd.p.GetCommunity(), oidPrtGeneralReset);
            }

            int iStatusCapability = 124;
            // Key 124 is registered as its own parent so that QueryPrinterForOID and the save
            // paths resolve it to itself. This writes into the shared PsvConfig.datadict.
            PsvConfig.datadict.Key2ParentKey[iStatusCapability] = iStatusCapability;
            string oid = OBTAVEL.Common.Oid.Key2Oid(iStatusCapability);
            dOid2Keys[oid] = new Dictionary<int, KeyElement>() { { iStatusCapability, this.DataDict.GetKey(iStatusCapability) } };

            foreach (PrinterData pd in dAddress2PrinterData.Values)
            {
                pd.qRequests.Enqueue(oid);
            }

            foreach (int iKeyST in lProperties)
            {
                // Key 1878 is the P_ID column, and keys 1321 and 1322 are the status values
                // handled by UpdateStatus, so none of them is requested here. Negative keys are
                // skipped as well.
                if (iKeyST == 1878 || iKeyST == 1321 || iKeyST == 1322) continue;
                if (iKeyST < 0) continue;
                var key = this.DataDict.GetKey(iKeyST);

                if (bRefreshStatus && key.iKey != 125/*Paper Tray*/)
                    continue;

                //max oid
                int maxKey = PSVPrinter.GetCapabilityMaxKey(key.iKey);
                // The max key's OID is mapped before the key's own, so responses for both reach
                // SaveAndShowOidValue.
                if (maxKey > 0)
                {
                    var key2 = this.DataDict.GetKey(maxKey);
                    if (!string.IsNullOrEmpty(key2.sOID))
                    {
                        Oid2Keys(key2);
                    }
                }

                //item oid
                if (key.sOID != null && key.sOID != "")
                {
                    Oid2Keys(key);
                }
                else
                {
                    this.DataDict.GetXmlString(iKeyST);
                }

                if (key.alSubVars != null)
                {
                    //subkeys
                    foreach (KeyElement key2 in key.alSubVars)
                    {
                        if (key2.sOID != null && key2.sOID != "")
                        {
                            Oid2Keys(key2);
                        }
                        else
                        {
                            this.DataDict.GetXmlString(key2.iKey);
                        }
                    }
                }

                foreach (PrinterData pd in dAddress2PrinterData.Values)
                {
                    var p0 = pd.p;

                    if (!CheckCond(p0, key.iCondition))
                        continue;

                    bool bKeyRequested = false;//key or subkey has requests

                    // A TryKey result above 0 queues the key's max OID and then its own OID. A
                    // result of 2 skips the subkeys for this printer.
                    int iKeyCaseRequest = TryKey(p0, key);
                    if (iKeyCaseRequest > 0)
                    {
                        bKeyRequested = true;
                        RequestMax(key, pd);
                        pd.qRequests.Enqueue(key.sOID);

                        if (iKeyCaseRequest == 2)//requested
                            continue;
                    }

                    //Subkeys
                    if (key.alSubVars != null)
                    {
                        foreach (KeyElement key2 in key.alSubVars)
                        {
                            iKeyCaseRequest = TryKey(p0, key2);

                            // The max OID is queued at most once per key per printer, even when
                            // several subkeys are requested.
                            if (iKeyCaseRequest > 0)
                            {
                                if (!bKeyRequested)
                                {
                                    RequestMax(key, pd);
                                    bKeyRequested = true;
                                }

                                pd.qRequests.Enqueue(key2.sOID);

                                // A subkey result of 2 stops the remaining subkeys, except for
                                // subkey 5282, after which the loop goes on.
                                if (iKeyCaseRequest == 2 && key2.iKey != 5282)
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues the OID of the key's max counterpart, if one exists and has an OID, ahead of the
        /// key's own OID queued by the caller.
        /// </summary>
        private void RequestMax(KeyElement ke, PrinterData pd)
        {
            int imax = PSVPrinter.GetCapabilityMaxKey(ke.iKey);
            if (imax > 0)
            {
                KeyElement key = this.DataDict.GetKey(imax);
                if (bDebug)
                    w("<li>## " + pd.p.Address + " : " + ke.iKey);

                if (key != null && !String.IsNullOrEmpty(key.sOID))
                    pd.qRequests.Enqueue(key.sOID);
            }
        }

        /// <summary>
        /// Live refresh is off for remote-site views and in read-only mode. This single test gates
        /// request preparation, the countdown script and ShowPrinters' refresh flags.
        /// </summary>
        private bool IsAutoRefreshDisabled()
        {
            return iRS_ID != 0 || PsvConfig.ReadOnlyMode;
        }

        /// <summary>
        /// No buttons for remote-site views or read-only users. The stop button appears only while
        /// a refresh is running and the caller asks for it.
        /// </summary>
        private void ShowRefreshButton(bool bShowStopButton)
        {
            if (iRS_ID != 0 || IsReadOnly()) return;

            wButtonLink(StringName(3032), "javascript:RefreshData();");

            if (bShowStopButton && bRefresh)
                wButtonLink(StringName(DDK.Stop), "javascript:OnStop();");
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }

        /// <summary>
        /// Reads the request into fields, draws the page header and opens the form, then branches
        /// on mode. The groups mode draws the filter controls, loads the columns, stores the sort
        /// key in Session for Excel export, and draws the group's printers, which may run the live
        /// refresh inside the same response. Any exception is logged and shown as an error message,
        /// with the stack trace only in debug.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            
            DateTime dtT1 = DateTime.Now;
            try
            {
                bDebug = q("debug") == "true";
                
                //reload psv data after sync
                if (q("Reload") == "true")
                {
                    ReloadPSVData();
                    return;
                }


                mode = RequestStr("mode");//will override mode if enabled
                iRS_ID = WebSelectRemoteSite.GetRS_ID(Request, "rs_id");

                // Inactivation from the form is handled only for the local site.
                if (iRS_ID == 0)
                {
                    ProcessInactivatePrinter();
                }

                sSortKey = q("SortKey");
                // Missing or "0" sort keys fall back to 715, which ShowGroupPrinters treats as the
                // address column.
                if (String.IsNullOrEmpty(sSortKey) || sSortKey == "0")
                    sSortKey = "715";

                sSortDir = q("SortDir");
                if (sSortDir != "desc")
                    sSortDir = "asc";

                bExcel = ("" != RequestStr("btnExcel"));

                // When every printer in group 0 uses PJL, which is also true when there are none,
                // local printers are discovered and mode becomes "autoback". That mode then turns
                // on bRefresh further down.
                if (!bLite && Edition != "ent" && mode != "autoback")
                {
                    var bPJL = true;
                    foreach (PSVPrinter p0 in d.GetPrinter(0).Printers.Values)
                    {
                        if (p0.Protocol != "PJL")
                        {
                            bPJL = false;
                            break;
                        }
                    }
                    if (bPJL)
                    {
                        GetLocalPrinters();
                    }
                }

                if ("nearme" == mode)
                {
                    ShowPageHeader(1637);
                }
                else if ("myprinters" == mode)
                {
                    ShowPageHeader(475);
                }
                else
                {
                    // This mode draws its own small form and returns before the main form is
                    // opened.
                    if ("add2myprinters" == mode)
                    {
                        ShowPageHeader(475);
                        ShowAdd2MyPrinters();
                        return;
                    }

                    if (sFeatures == "easy")
                        ShowPageHeader(2956, StringName(2956), StringName(2543) + " " + StringName(DDK.StartPageButton) + " " + StringName(2884), StringName1(2956, 8));//title, subtitle, help
                    else
                        ShowPageHeader(2956);
                }


                {
                    string s = q("Refresh");
                    bRefreshStatus = ("status" == s);
                    // "status" sets both refresh flags. "data", the refresh button or the autoback
                    // mode set only bRefresh.
                    bRefresh = ("data" == s || "" != RequestStr("cmdRefresh") || mode == "autoback" || bRefreshStatus);

                    if (string.IsNullOrEmpty(mode))
                        mode = (bq("search") ? "search" : "groups");
                    wPgForm();

                    if ("nearme" == mode)
                    {
                        ShowNearMe();
                        return;
                    }
                    else if ("myprinters" == mode)
                    {
                        ShowMyPrinters();
                        return;
                    }
                    else if ("properties" == mode)
                    {
                        return;
                    }
                    else if ("search" == mode)
                    {
                        ShowSearch();
                        return;
                    }
                    else
                    {
                        w("<table cellpadding=1 id='pgdiv'><tr valign=top align=left class='opscolor'><td>");
                        w(SN(3039) + "<br>");
                        // The group select returns the chosen group. Models, status levels and
                        // printers below all depend on it, and a null group draws no printers.
                        PSVPrinter pGroup = wPrinterGroupSelect("GroupP_ID", "document.pgform.submit();");

                        w("");
                        w(SN(1736) + "<br>");
                        this.ShowModelsSelect(pGroup);
                        w("");

                        // Must run before the status select and before any row is drawn, because
                        // wPrinter filters rows through StatusLevelMatch.
                        ReadSelectedStatusLevels();
                        w(SN(716) + "<br>");
                        ShowStatusLevelsSelect();
                        w("");

                        w(SN(3038) + "<br>");
                        // The view selects set iPropertiesView and iPrinterView before
                        // LoadProperties and the rows use them.
                        ShowPropertiesViewSelect();
                        w("");
                        w(SN(4629) + "<br>");
                        ShowPrinterViewSelect();

                        AddPrinterInactivateScript();
                        AddStopButtonScript();

                        w("<br>");

                        LoadProperties();


                        //Excel Export uses Session["PrinterSort"]
                        Session["PrinterSort"] = sSortKey;

                        w("</table>");


                        w("<div id='plist'>");

                        if (pGroup != null)
                        {
                            ShowGroupPrinters(pGroup);
                        }
                        w("</div>");


                        ShowButtons();

                        if (bDebug)
                        {
                            wbr("degug = true");
                            w("<input type='hidden' name='debug' value='true'>");
                        }

                        w("</form>");
                    }
                }
            }//try
            catch (Exception ex)
            {
                Engine.LogError(ex);
                wError("Error: " + ex.Message);
                if (bDebug) wError("\r\n<p>" + ex.StackTrace);
            }

            if (bDebug) w("<p>Total Time: " + DateTime.Now.Subtract(dtT1));
        }

        //inactivate a printer
        private void ProcessInactivatePrinter()
        {
            string iP_ID = q("inactivate");
            if (!String.IsNullOrEmpty(iP_ID) && UserIsAdmin())
            {
                ChangePrinterStatus(iP_ID, PSVPrinter.Statuses.Inactivated);
            }
        }

        /// <summary>
        /// The hidden field and script function behind the trashcan link that wPrinter adds to
        /// non-responding printers.
        /// </summary>
        private void AddPrinterInactivateScript()
        {
            w("<input type=hidden name=inactivate>");
            w("<script>function Inactivate(p_id){");
            w("document.pgform.inactivate.value=p_id;document.pgform.submit();}</script>");
        }

        private void AddStopButtonScript()
        {
            w("<script>function OnStop(){");
            w("if (window.stop)");
            w("{ ");
            w("  window.stop();");
            w("}else{");
            w("  document.execCommand(\"Stop\");");
            w("}");
            w("}</script>");
        }

        /// <summary>
        /// Opens the page form with the sort and refresh helper scripts and the hidden fields they
        /// set before submitting. The form is left open for the caller to fill and close.
        /// </summary>
        private void wPgForm()
        {
            w("<script>");
            w("function SortBy(x,y){document.pgform.SortKey.value=x; document.pgform.SortDir.value=y; document.pgform.submit();};");
            w("function RefreshData(){document.pgform.Refresh.value='data'; document.pgform.submit();};");
            w("</script>");

            string id = "pgform";
            w("<form name='" + id + "' id='" + id + "' action='printers.aspx' method='post'>");
            w("<input type='hidden' name='mode' value='" + Server.HtmlEncode(mode) + "'>");

            // An empty sort key is posted as "0", which Page_Load turns back into the default 715.
            if (String.IsNullOrEmpty(sSortKey))
                sSortKey = "0";

            w("<input type='hidden' name='SortKey' value='" + Server.HtmlEncode(sSortKey) + "'>");
            w("<input type='hidden' name='SortDir' value='" + sSortDir + "'>");
            w("<input type='hidden' name='Refresh' value=''>");

            // The remote-site picker appears only in the groups and search modes, and only when
            // data from remote sites is accepted.
            if (WebSelectRemoteSite.IsDataAcceptedFromRemoteSites() && mode != "nearme" && mode != "myprinters" && mode != "properties")
            {
                w(StringName(1882) + ": ");
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    w(WebSelectRemoteSite.GetRemoteSiteDropdown(iRS_ID, pdb, "rs_id", id, StringName(1881), true, string.Empty));
                }
            }
        }

        /// <summary>
        /// Reads the chosen status levels from the "StatusLevel" value as a comma list, ignoring
        /// parts that are not integers. Example: "1,3" selects levels 1 and 3, while "-1,2"
        /// contains the All entry and so clears the selection to mean every level.
        /// </summary>
        private void ReadSelectedStatusLevels()
        {
            dShowStatusLevel = new Dictionary<int, bool>();

            string s = qses("Printers", "StatusLevel");
            if (!String.IsNullOrEmpty(s))
            {
                foreach (string item in s.Split(','))
                {
                    int i;
                    if (int.TryParse(item, out i))
                    {
                        dShowStatusLevel[i] = true;
                    }
                }
            }

            //else "All"
            if (dShowStatusLevel.ContainsKey(-1))
            {
                dShowStatusLevel.Clear();
            }
        }

        /// <summary>
        /// Option values are indexes into aStatusKey, and the levels read by
        /// ReadSelectedStatusLevels mark them selected. "All" is selected when no level is chosen.
        /// </summary>
        private void ShowStatusLevelsSelect()
        {
            w("<select name='StatusLevel'" + (supportedMultiSelect ? " multiple size='" + iListBoxSize + "'" : null) + " onchange='document.pgform.submit();'>");

            StringName(100);
            w("<option value='-1'" + (dShowStatusLevel.Count == 0 ? " selected" : "") + ">" + StringName(DDK.DC_All) + "</option>");
            for (int i = 0; i < aStatusKey.Length; i++)
            {
                w("<option value='" + i + "'");
                if (dShowStatusLevel.ContainsKey(i))
                {
                    w(" selected");
                }
                w(">" + StringName(aStatusKey[i]) + "</option>");
            }
            w("</select>");
        }

        //read and show models
        private void ReadSelectedModels()
        {
            string s = qses("Printers", "SelectModels");
            dSelectedModels = new Dictionary<string, bool>();
            if (String.IsNullOrEmpty(s))
                return;

            foreach (string item in s.Split(','))
            {
                dSelectedModels[item] = true;
            }

            //"All" = "  All"
            if (dSelectedModels.ContainsKey(__All))
            {
                dSelectedModels.Clear();
            }
        }

        /// <summary>
        /// Model name up to the first ';'. "X;Y" gives "X", and a model with no ';' is returned
        /// whole.
        /// </summary>
        private string ModelName(PSVPrinter p)
        {
            int iSemi = p.Model.IndexOf(';');
            if (iSemi >= 0)
                return p.Model.Substring(0, iSemi);

            return p.Model;
        }

        /// <summary>
        /// Counts available printers per model name in the group and draws a select with the
        /// counts, ordered by the SortedDictionary's default string comparer. The list height is
        /// the model count plus one for All, capped at iListBoxSize: 3 models give 4 rows, 10
        /// models give 7.
        /// </summary>
        private void ShowModelsSelect(PSVPrinter pGroup)
        {
            if (pGroup == null) return;

            SortedDictionary<string, int> dAllModels = new SortedDictionary<string, int>();
            int total_count = 0;
            string mName;
            foreach (PSVPrinter p in pGroup.Printers.Values)
            {
                if (p.Status == (int)PSVPrinter.Statuses.available)
                {
                    mName = ModelName(p);

                    if (!String.IsNullOrEmpty(mName))
                    {
                        dAllModels[mName] = dAllModels.ContainsKey(mName) ? dAllModels[mName] + 1 : 1;
                        total_count++;
                    }
                }
            }

            ReadSelectedModels();

            {
                int size = dAllModels.Count > iListBoxSize ? iListBoxSize : dAllModels.Count + 1;
                w("<select name='SelectModels' " + (supportedMultiSelect ? " multiple size='" + size + "'" : null) + " onchange='document.pgform.submit();'>");

                w("<option value='" + __All + "'" + (dSelectedModels.Count == 0 ? " selected" : "") + ">" + StringName(DDK.DC_All) + "</option>");

                foreach (string k in dAllModels.Keys)
                {
                    w("<option value='" + Server.HtmlEncode(k) + "'");
                    if (dSelectedModels.ContainsKey(k))
                    {
                        w(" selected");
                    }
                    w(">" + Server.HtmlEncode(k) + " (" + dAllModels[k] + ")</option>");
                }
                w("</select>");
            }
        }

        /// <summary>
        /// True when no model filter is set or the printer's ModelName is among the chosen ones.
        /// </summary>
        private bool PrinterModelSelected(PSVPrinter p)
        {
            return dSelectedModels == null || dSelectedModels.Count == 0 || dSelectedModels.ContainsKey(ModelName(p));
        }

        /// <summary>
        /// Reads the view choice; a missing or non-numeric value falls back to the list view.
        /// </summary>
        private void ShowPrinterViewSelect()
        {
            string s = qses("Printers", "PrinterView");
            if (!int.TryParse(s, out iPrinterView))
            {
                iPrinterView = iViewList;
            }

            {
                w("<select name='PrinterView'" + (supportedMultiSelect ? " size='2'" : null) + " onchange='document.pgform.submit();'>");
                w("<option value='" + iViewList + "'" + (iPrinterView == iViewList ? " selected" : "") + ">" + SN(4328) + "</option>");
                w("<option value='" + iViewIcons + "'" + (iPrinterView == iViewIcons ? " selected" : "") + ">" + SN(4329) + "</option>");
                w("</select>");
            }
        }

        /// <summary>
        /// Option 0 means the user's profile columns. The other options are keys whose subkeys
        /// LoadProperties turns into the column list.
        /// </summary>
        private void ShowPropertiesViewSelect()
        {
            int[] dkArray = new[] { 755, 756, 4625, 4626 };
            string s = qses("Printers", "PropertiesView");
            if (!int.TryParse(s, out iPropertiesView))
            {
                iPropertiesView = 0;
            }

            {
                int i = 1 + dkArray.Length;
                w("<select name='PropertiesView'" + (supportedMultiSelect ? " size='" + i : null) + "' onchange='document.pgform.submit();'>");
                w("<option value='0'" + (iPropertiesView == 0 ? " selected" : "") + ">" + SN(4627) + "</option>");

                foreach (int dk in dkArray)
                {
                    w("<option value='" + dk + "'" + (iPropertiesView == dk ? " selected" : "") + ">" + SN(dk) + "</option>");
                }

                w("</select>");
            }
        }

        private void ShowButtons()
        {
            w("<p>");

            if (iRS_ID == 0 && !IsReadOnly())
            {
                wSubmit("cmdRefresh", StringName(3032));
            }

            if (bShowExcelExport)
            {
                wSubmit("btnExcel", "Excel Export");
            }
        }

        /// <summary>
        /// Draws the admin links, then sorts the group's printers by the chosen column and draws
        /// them. Numeric sort keys use parsed integers, with 0 when parsing fails. Other keys use
        /// trimmed strings: zero-padded addresses, the last-update time string, or the model when
        /// key 126 has no value.
        /// </summary>
        public void ShowGroupPrinters(PSVPrinter pGroup)
        {
            if (Edition != "ez")
            {
                if (bExcel)
                    w(StringName(DDK.Printers) + ": " + DateTime.Now + "<p>");

                if (UserIsAdmin())
                {
                    if (iRS_ID == 0)
                    {
                        wButtonLink(DDK.Printergroups1, "PrinterGroupEdit.aspx?P_ID=" + pGroup.P_ID + (pGroup.P_ID == 0 ? "&mode=allprinters" : ""));
                        if (pGroup.P_ID != 0)
                        {
                            wButtonLink(DDK.AddPrinterTogroup, "AddPrinterToGroup.aspx?GroupP_ID=" + pGroup.P_ID + "&mode=group");
                        }
                        wButtonLink(DDK.CreateNewPrinterGroup, "PrinterGroupEdit.aspx?mode=addgroup&ParentP_ID=" + pGroup.P_ID);
                    }

                    wButtonLink(DDK.PrinterMonitorSettings, "ConfigTimeout.aspx");
                    wButtonLink(DDK.DC_Views, "PViews.aspx");
                    ShowRefreshButton(true);
                }
                w("<br>");
            }


            if ("" == sSortKey)
                sSortKey = (string)Session["PrinterSort"];

            int iSortKey;
            int.TryParse(sSortKey, out iSortKey);

            {
                int[] iArrInt = null;
                string[] sArrStr = null;
                int i = 0;
                object[] oPrinters;
                oPrinters = new Object[pGroup.Printers.Values.Count];

                if (SortKeyIsInt(iSortKey))
                {
                    iArrInt = new int[pGroup.Printers.Values.Count];
                    foreach (PSVPrinter p in pGroup.Printers.Values)
                    {
                        // Key 1878 sorts by P_ID; other numeric keys use the value from
                        // VarValQC100E.
                        string sKeyValue = (iSortKey == 1878
                            ? p.P_ID.ToString() : p.VarValQC100E(iSortKey, false));
                        int iKeyValue;
                        int.TryParse(sKeyValue, out iKeyValue);
                        iArrInt[i] = iKeyValue;
                        oPrinters[i++] = p;
                    }
                }
                else
                {
                    sArrStr = new string[pGroup.Printers.Values.Count];
                    foreach (PSVPrinter p in pGroup.Printers.Values)
                    {
                        string sKeyValue = (iSortKey == 715/*(int)DDK.Address*/ ? p.Address : p.VarValQC100E(iSortKey, false));
                        if (iSortKey == (int)DDK.Printers_lasttimeupdated)
                        {
                            sKeyValue = p.dtStatusUpdated.ToString();
                        }

                        if (!string.IsNullOrEmpty(sKeyValue) && iSortKey == (int)DDK.Address)
                        {
                            // Zero-padding every octet makes string order match numeric order for
                            // IP addresses.
                            sKeyValue = FormatIPAddress(sKeyValue);
                        }

                        if (sKeyValue == null && iSortKey == 126)
                        {
                            sKeyValue = p.Model;
                        }

                        // Null keys stay null; Array.Sort puts them first in ascending order.
                        sArrStr[i] = (sKeyValue == null) ? sKeyValue : sKeyValue.Trim();
                        oPrinters[i++] = p;
                    }
                }

                SortPrinterList2(iArrInt, sArrStr, oPrinters, iSortKey);
            }

            ShowPrinters(false);
        }

        private void ShowGroupProperties(PSVPrinter pGroup)
        {
            if (pGroup.P_ID > 0)
            {
                w(StringName(DDK.Printergroup) + ": ");
            }
            w("<b>" + (pGroup.P_ID == 0 ? StringName(DDK._Allprinters) : pGroup.Name) + "</b>");

            if (pGroup.Location != null && "" != pGroup.Location.Trim())
            {
                w("; " + StringName(DDK.Location) + ": <b>" + pGroup.Location + "</b>");
            }
            if (pGroup.Contact != null && "" != pGroup.Contact.Trim())
            {
                w("; " + StringName(DDK.Contact) + ": <b>" + pGroup.Contact + "</b>");
            }
            w("<br>");
        }

        private void wLink(DDK dk, string sUrl)
        {
            string _sName = null;
            string _sHelpText = null;
            GetString((int)dk, ref _sName, ref _sHelpText);
            w("<a href='" + sUrl + "' + title='" + _sHelpText + "'>" + _sName + "</a>");
        }

        bool bShowDelete;
        int iCountTr;

        /// <summary>
        /// Keys in this fixed set are sorted as integers. Every other key sorts as text.
        /// </summary>
        bool SortKeyIsInt(int iSortKey)
        {
            return (iSortKey == 342
                || iSortKey == 1693
                || iSortKey == 1694
                || iSortKey == 463
                || iSortKey == 470
                || iSortKey == 471
                || iSortKey == 472
                || iSortKey == 466
                || iSortKey == 1878
                || iSortKey == 467
                || iSortKey == 468
                || iSortKey == 469
                || iSortKey == 464
                || iSortKey == 465
                || iSortKey == 5264
                || iSortKey == 5271
                || iSortKey == 5273
                || iSortKey == 5265
                || iSortKey == 5272
                || iSortKey == 5274
                || iSortKey == 5266
                || iSortKey == 5268
                || iSortKey == 5275
                || iSortKey == 5267
                || iSortKey == 5269
                || iSortKey == 5276);

        }

        /// <summary>
        /// Sorts the printers in step with their keys through Array.Sort(keys, items), using
        /// ReverseCompare for "desc". It then appends them to lPrinters. Exceptions from sorting
        /// are swallowed, and whatever order the array is left in is used.
        /// </summary>
        private void SortPrinterList2(int[] iArrInt, string[] sArrStr, object[] oPSV, int iSortKey)
        {
            try
            {
                if (sSortDir == "desc")
                {
                    ReverseCompare rtc = new ReverseCompare();
                    if (SortKeyIsInt(iSortKey) && iArrInt != null)
                    {
                        Array.Sort(iArrInt, oPSV, rtc);
                    }
                    else if (sArrStr != null)
                    {
                        Array.Sort(sArrStr, oPSV, rtc);
                    }
                }
                else
                {
                    if (SortKeyIsInt(iSortKey) && iArrInt != null)
                    {
                        Array.Sort(iArrInt, oPSV);
                    }
                    else if (sArrStr != null)
                    {
                        Array.Sort(sArrStr, oPSV);
                    }
                }
            }
            catch
            {
            }

            for (int i = 0; i < oPSV.Length; i++)
            {
                lPrinters.Add((PSVPrinter)oPSV[i]);
            }
        }

        /// <summary>
        /// Appends printers from a SortedList, which holds keys in ascending order. When sSortDir
        /// is "desc" they are appended in that stored order; otherwise they go from the last key to
        /// the first.
        /// </summary>
        private void SortPrinterList(SortedList<string, PSVPrinter> dSortList)
        {
            if (sSortDir == "desc")
            {
                for (int i = 0; i < dSortList.Count; i++)
                {
                    PSVPrinter p = dSortList.Values[i];
                    lPrinters.Add(p);
                }
            }
            else
            {
                for (int i = dSortList.Count - 1; i >= 0; i--)
                {
                    PSVPrinter p = dSortList.Values[i];
                    lPrinters.Add(p);
                }
            }
        }


        /// <summary>
        /// Draws every available printer in lPrinters and, when refreshing, runs RefreshData on the
        /// drawn rows. Refresh targets are non-PJL printers with a resolved address and a selected
        /// model, and a later printer with the same address replaces an earlier one. The SNMP
        /// objects are disposed in the finally block, even on the early return for an empty list.
        /// </summary>
        public void ShowPrinters(bool bMustRefresh)
        {
            try
            {
                LoadProperties();

                // Remote-site and read-only pages show stored values only and never query
                // printers.
                if (IsAutoRefreshDisabled())
                {
                    //only update printer status at time of page load
                    bRefresh = bRefreshStatus = false;
                }

                if (bRefresh && lPrinters != null && lPrinters.Count > 0)
                {
                    InitSnmp1();
                    InitSnmp2();

                    // Both maps are created only here, so the refresh path relies on this branch
                    // having run.
                    dOid2Keys = new Dictionary<string, Dictionary<int, KeyElement>>();
                    dAddress2PrinterData = new Dictionary<string, PrinterData>();

                    //add function define for updating td
                    wSetTdScript();
                }
                else
                {
                    // Without a refresh the output is flushed before the rows are drawn.
                    Response.Flush();
                }

                if (lPrinters == null || lPrinters.Count <= 0)
                    return;

                string sAddress;
                foreach (PSVPrinter p in lPrinters)
                {
                    if (p.Status == (int)PSVPrinter.Statuses.available)
                    {
                        wPrinter(p);

                        if (bRefresh && p.Protocol != "PJL")
                        {
                            sAddress = Engine.GetIpAddress(p);
                            if (sAddress != null)
                            {
                                if (PrinterModelSelected(p))
                                {
                                    dAddress2PrinterData[sAddress] = new PrinterData(p);
                                }
                            }
                            else if (bDebug)
                            {
                                w("<li>null address with p_id=" + p.P_ID);
                            }
                        }
                    }
                }

                wf("</table>");

                if (bRefresh)
                {
                    RefreshData();
                }
                else
                    AddRefreshStatusScript();
            }//try
            finally
            {
                if (aSNMP != null && aSNMP.snmp1 != null)
                {
                    ((IDisposable)aSNMP.snmp1).Dispose();
                }
                if (snmp2 != null)
                {
                    ((IDisposable)snmp2).Dispose();
                }
            }
        }//ShowPrinters

        /// <summary>
        /// Builds the status icon and its tooltip, and returns the status level through
        /// iStatusLevel. It shows "Unknown" at level 5 when the status is missing, when a refresh
        /// is in progress for a non-PJL printer, or when the last update is older than
        /// PsvConfig.StatusIconTimeout minutes. "-27" gives level 4, "Not Responding".
        /// </summary>
        private string GetStatusIconHtml(PSVPrinter p, bool bUnknown, out int iStatusLevel)
        {
            string status = null;
            string status2 = null;

            string statusIconDescribtion = null;
            string iconfile = null;

            if (bUnknown && p.Protocol != "PJL")
            {
                status = null;
            }
            else
            {
                status = p.VarVal(1321);
                if (!String.IsNullOrEmpty(status))
                    status = status.Trim();
                status2 = p.VarVal(1322);
                if (!String.IsNullOrEmpty(status2))
                    status2 = status2.Trim();
            }

            if (status == null || (DateTime.Now.Subtract(p.dtStatusUpdated)).TotalMinutes > PsvConfig.StatusIconTimeout)
            {
                iconfile ="netprinter-gray.gif";
                status = "";
                status = "Unknown";
                iStatusLevel = 5;
            }
            else if (status == "-27")
            {
                iconfile = "netprinter-noaccess.gif";
                status = "Not Responding";
                iStatusLevel = 4;
            }
            else
            {

                int iStatusLevelMax = 0;
                int iStatusLevelX = 0;
                string xxx = null;
                string value = null;

                // Each comma-separated status code is mapped to a key, and the level read by
                // GetString1 for that key is parsed. The highest level wins and is capped to the
                // last icon. Example: codes with levels 1 and 3 give level 3 and aLargeIcons[3].
                foreach (string key in status.Split(','))
                {
                    int iKey = this.DataDict.StatusCode2Key(key);

                    if (iKey <= 0)
                        iStatusLevelX = 2;
                    else
                    {
                        GetString1(iKey, 1, ref xxx, ref value);

                        if (int.TryParse(xxx, out iStatusLevelX) && iStatusLevelX > iStatusLevelMax)
                        {
                            iStatusLevelMax = iStatusLevelX;
                        }
                    }
                }

                if (iStatusLevelMax >= aLargeIcons.Length)
                    iStatusLevelMax = aLargeIcons.Length - 1;

                iconfile = aLargeIcons[iStatusLevelMax];
                iStatusLevel = iStatusLevelMax;
            }


            if (status2 == "" || status2 == null)
            {
                statusIconDescribtion = status;
            }
            else
            {
                // Example: status2 "a,b" with status "x" gives the tooltip text "a, b (x)".
                statusIconDescribtion = status2.Replace(",", ", ") + " (" + status + ")";
            }

            return "<img border='0' src='icons/" + iconfile + "' title='" + string.Format("{2} * {0}: {1}", SN(2473), p.dtStatusUpdated, statusIconDescribtion) + "'>";
        }

        /// <summary>
        /// Excel export gets the plain column name. Otherwise the header is a sort link: clicking
        /// the column that is currently sorted ascending sorts it descending, and any other click
        /// sorts ascending. The sorted column also shows a direction icon.
        /// </summary>
        private void ShowTableHeaderColumn(int iKey)
        {
            string sColumnName = StringName(iKey);
            if (bExcel)
            {
                wth(sColumnName);
            }
            else
            {
                string sOrderIcon = "";
                string sOrderDir = (sSortKey == iKey.ToString() && sSortDir != "desc") ? "desc" : "asc";
                if (sSortKey == iKey.ToString())
                {
                    sOrderIcon = sSortDir == "asc" ? "descending" : "ascending";
                }
                wth("<a href=\"javascript:SortBy('" + iKey + "','" + sOrderDir + "')\" title='" + StringName(DDK.cgv_SortedbyHelp) + " " + sColumnName + "'> "
                   + sColumnName + (sOrderIcon.Length > 0 ? "<img src='icons/" + sOrderIcon + ".gif' border=0>" : "")
                   + "</a>");
            }
        }

        /// <summary>
        /// The header columns must match the cells that wPrinter writes: action (not in Excel),
        /// address, each property, last updated, and the delete column in my-printers mode.
        /// </summary>
        private void ShowTableHeader()
        {
            w("<tr bgcolor='#e0e0e0'>");

            if (!bExcel)
            {
                wthc(StringName(DDK.Action));
            }

            string reqGroupP_Id = RequestStr("GroupP_ID");
            bool isAjaxRequest = mode == "ajax";

            ShowTableHeaderColumn((int)DDK.Address);
            foreach (int dkProperty in lProperties)
            {
                ShowTableHeaderColumn(dkProperty);
            }
            ShowTableHeaderColumn((int)DDK.Printers_lasttimeupdated);

            if (bShowDelete)
            {
                wth("");
            }


            w("");
        }
        bool? _webpwd = null;
        /// <summary>
        /// Computed once per request: true only for admins when the HTTPUtil browser check returns
        /// true.
        /// </summary>
        bool IncludeWebPassword()
        {
            if (!_webpwd.HasValue)
            {
                _webpwd = UserIsAdmin() ? PSVCore.Web.HTTPUtil.IsFirefox() : false;
            }
            return _webpwd.Value;
        }

        /// <summary>
        /// Draws one printer as a table row in list view, or as its own small table in icon view.
        /// Printers that are unavailable, of an unselected model or outside the status filter are
        /// skipped, and only drawn printers are recorded in dVisible. When refreshing, the cells
        /// get ids of the form p{P_ID}k{key}, which the refresh's SetTd calls use to place new
        /// values.
        /// </summary>
        private void wPrinter(PSVPrinter p)
        {
            if (p.Status != (int)PSVPrinter.Statuses.available) return;

            if (!PrinterModelSelected(p)) return;

            int iStatusLevel = GetStatusLevel(p);
            bool bMatch = StatusLevelMatch(iStatusLevel);
            if (!bMatch) return;

            bShowDelete = ("myprinters" == mode);

            //table size
            if (iPrinterView == iViewList)
            {
                // iCountTr counts drawn rows across all calls. Rows 0, 100, 200 and so on open a
                // new table and header, except in Excel export where only row 0 does.
                if (iCountTr == 0 || (!bExcel && iCountTr % iTableSize == 0))
                {
                    if (iCountTr > 0)
                        wf("</table>");
                    wTable();
                    ShowTableHeader();
                }
            }
            iCountTr++;

            string trbgcolor = "white";
            bool bVisible = true;

            if (dVisible == null)
                dVisible = new Dictionary<int, bool>();
            dVisible[p.P_ID] = bVisible;

            if (iPrinterView == iViewIcons)
            {
                w("\r\n<table style='display:" + (bVisible ? "inline" : "none") + ";'"
                    + " border=0 cellspacing=1 cellpadding=1"
                    + " bgcolor=white "
                    + "id='p" + p.P_ID + "tr'>");
                w("<tr align=center bgcolor=#f0f0f0>");
            }
            else
            {
                w("\r\n<tr align=center bgcolor='" + trbgcolor
                    + "' id='p" + p.P_ID + "tr'");
                if (!bVisible)
                    w(" style='display:none'");
                w(">");
            }

            if (!bExcel)
            {
                string statusIcon = GetStatusIconHtml(p, bRefresh, out iStatusLevel);
                w("<td align='center' id='p" + p.P_ID + "'>"
                    + "<a href='printer1.aspx?P_ID=" + p.P_ID + (bDebug ? "&debug=true" : "") + "'>"
                    + statusIcon + "</a>");
                // The status level is posted back in a hidden field named after the P_ID.
                w("<input type=hidden name='p" + p.P_ID + "sl' value='" + iStatusLevel + "'>");
                // Inactivation is offered only for not-responding printers, level 4, and only to
                // admins.
                if (iStatusLevel == 4 && UserIsAdmin())
                {
                    w("<a title='Make Inactive'"
                        + " href='javascript:Inactivate(" + p.P_ID + ");'><img src='icons/trashcan.gif' border=0></a>");
                }
                w("");
            }

            if (iPrinterView == iViewIcons)
                w("<tr bgcolor=#f0f0f0>");

            if (p.Protocol == "PJL" || bExcel || PsvConfig.ReadOnlyMode)
            {
                wtd(p.Address);
            }
            else
            {
                wtd(PrinterWebLink(p, IncludeWebPassword()));
            }

            string sAddress = p.Address;
            string community = p.GetCommunity();
            bool bDiffMonoPage = false;

            // Values are grayed when a refresh interval is set in key 4623 and their age is below
            // the minutes elapsed since PSVPrinter.dt0 minus that interval. Example: interval 60
            // and dt0 200 minutes ago give 140, so an age of 100 turns gray.
            int iRefreshInterval = PsvConfig.ReadInt(4623, 0);
            TimeSpan ts = DateTime.Now - PSVPrinter.dt0;
            int iMinutes = (int)ts.TotalMinutes - iRefreshInterval;

            int iAge;

            string value;
            bool bGray;
            foreach (int iKey in lProperties)
            {
                iAge = 0;
                value = GetPropertyValue(p, bDiffMonoPage, iKey, out iAge);
                value = PSVPrinter.ChangeNegativeNumber(iKey, value);

                if (iPrinterView == iViewIcons)
                    w("<tr bgcolor=#f0f0f0>");

                bGray = iRefreshInterval > 0 && iMinutes > iAge;
                if (bRefresh)
                    w("<td id='p" + p.P_ID + "k" + iKey + "'>" + (bGray ? "<font color='gray'>" : "") + value + (bGray ? "</font>" : "") + "</td>");
                else
                    w("<td>" + (bGray ? "<font color='gray'>" : "") + value + (bGray ? "</font>" : "") + "</td>");

                if (iPrinterView == iViewIcons)
                    w("");
            }//for each property
            
            //last updated
            if (iPrinterView == iViewIcons)
                w("<tr bgcolor=#f0f0f0>");
            w("<td id='p" + p.P_ID + "k" + (int)DDK.Printers_lasttimeupdated + "'>" + p.dtStatusUpdated + "</td>");
            if (iPrinterView == iViewIcons)
                w("");

            if (bShowDelete)
            {
                w("<td><a href='Printers.aspx?mode=myprinters&action=deletemyprinter&P_ID=" + p.P_ID + "' title='" + StringName((DDK.myprinters)) + "'>"
                   + " <img src='icons/trashcan.gif' border=0>&nbsp; " + StringName(DDK.del) + "</a></td>");
            }


            if (iPrinterView == iViewList)
            {
                w("");
            }
            else if (iPrinterView == iViewIcons)
            {
                w("\r\n</table>   ");
            }
        }


        /// <summary>
        /// Returns the escaped cell text for one property and its age through iAge. It gives an
        /// empty string when the printer fails the key's condition and "&amp;nbsp;" for a missing
        /// value. For local, non-PJL pages that are not read-only, key 450 falls back to the
        /// address, resolved through DNS for DNS printers. Key 1878 shows the P_ID.
        /// </summary>
        private string GetPropertyValue(PSVPrinter p, bool bDiffMonoPage, int iKey, out int iAge)
        {
            iAge = 0;

            if (iKey >= 0)
            {
                if (!p.CheckCondCached(this.DataDict.GetKey(iKey).iCondition))
                    return string.Empty;
            }

            int age = 0;
            string s = string.Empty;
            if (1878 == iKey)
            {
                s = p.P_ID.ToString();
            }
            else
            {
                if (iKey == (int)DDK.DF_Mono_Pages && bDiffMonoPage != false)
                {
                    s = VarValQ(p, (int)DDK.DC_JobLog_TotalBWImpression, out age, out iAge);
                }
                else
                {
                    s = p.VarValQC100E(iKey, false, out age, out iAge);
                }

                if (s == null || "" == s)
                {
                    if (iKey == 450 && p.Protocol != "PJL" && p.RS_ID == 0 && !PsvConfig.ReadOnlyMode)
                        s = p.Protocol == "DNS" ? Engine.DNS2IPaddress(p.Address) : p.Address;
                    else
                        s = "&nbsp;";
                }
                else
                {

                    // NUL characters are turned into spaces before HTML encoding, so they do not
                    // end up in the page.
                    if (s.IndexOf('\x00') >= 0)
                    {
                        s = s.Replace('\x00', ' ');
                    }

                    s = Server.HtmlEncode(s);
                }

                // For models containing "B2540", key 126 always shows the model string.
                if (p.Model.Contains("B2540") && iKey == 126)
                    s = p.Model;
            }
            s = TrimValue(iKey, s);

            return s;
        }

        /// <summary>
        /// True when no status filter is set or the level is among the chosen ones.
        /// </summary>
        private bool StatusLevelMatch(int iStatusLevel)
        {
            return dShowStatusLevel == null || dShowStatusLevel.Count == 0 || dShowStatusLevel.ContainsKey(iStatusLevel);
        }

        /// <summary>
        /// Builds the web link for a printer. The embedded-password form is dropped for the listed
        /// models when the caller asked for it, and it is always dropped when the printer passes
        /// condition 304; &amp;&amp; binds tighter than || here.
        /// </summary>
        public static string PrinterWebLink(PSVPrinter p, bool bIncludeWebPassword)
        {
            if (bIncludeWebPassword
                && (p.Model == "MC560" || p.Model == "B6500" || p.Model == "B6300" || p.Model == "B930")
                || p.CheckCondCached(304)
                )
                bIncludeWebPassword = false;

            return "<a href='http://" + (bIncludeWebPassword ? "root:" + p.GetPassword() + "@" + p.Address + "/index_ad.htm" : p.Address) + "' target='_blank'>" + p.Address + "</a>";
        }

        /// <summary>
        /// An empty or null value becomes "&amp;nbsp;". In icon view the value is prefixed with the
        /// property name and cut to fit 18 characters, with '~' marking the cut and the full text
        /// in a title. Example: an 11-character name with "85%" fits, since 11+3 is 14. A
        /// 17-character name with "OK" exceeds 18, so the name is cut to 15 characters plus '~'.
        /// </summary>
        private string TrimValue(int iKey, string sValue)
        {
            sValue = (sValue == null) ? string.Empty : sValue.Trim();

            if (sValue.Length == 0)
                sValue = "&nbsp;";
            else if (iPrinterView == iViewIcons)
            {
                string propertyName = StringName(iKey);
                if (propertyName.Length + sValue.Length > 18)
                {
                    string longValue = propertyName + ": " + sValue;

                    if (sValue.Length < 8)
                    {
                        int maxLength = 17 - sValue.Length;
                        if (propertyName.Length > maxLength)
                            propertyName = propertyName.Substring(0, maxLength) + "~";
                    }
                    else if (propertyName.Length < 9)
                    {
                        sValue = sValue.Left(17 - propertyName.Length) + "~";
                    }
                    else
                    {
                        // When both parts are long, the name is cut to 8 characters plus '~', 9 in
                        // all, and the value to Left(7) plus '~'.
                        propertyName = propertyName.Left(8) + "~";
                        sValue = sValue.Left(16 - propertyName.Length) + "~";
                    }
                    return "<span title=\"" + longValue + "\">" + propertyName + ": " + sValue + "</span>";
                }
                return propertyName + ": " + sValue;
            }
            return sValue;
        }

        /// <summary>
        /// Loads the column keys once per request. A nonzero "PropertiesView" value naming a key
        /// with subkeys uses those subkeys; otherwise the user profile's list is used, with profile
        /// 0 when iU_ID is not numeric.
        /// </summary>
        private void LoadProperties()
        {
            if (lProperties != null)
                return;

            string s = qses("Printers", "PropertiesView");
            int i;
            if (!String.IsNullOrEmpty(s) && int.TryParse(s, out i) && i != 0)
            {
                KeyElement ke = this.DataDict.GetKey(i);
                if (ke != null && ke.alSubkeys != null)
                {
                    lProperties = new List<int>();

                    foreach (KeyElement key in ke.alSubkeys)
                    {
                        lProperties.Add(key.iKey);
                    }
                    return;
                }
            }

            int upId;
            if (!int.TryParse(iU_ID, out upId))
            {
                upId = 0;
            }
            lProperties = PsvConfig.GetUserProfileProperties(upId);
        }


        /// <summary>
        /// Shows a search box and the active printers whose address, name, model, location or
        /// contact contains the text, ignoring case; DNS printers are also matched on key 450. A
        /// single match redirects to its detail page, several are sorted and drawn, and no text
        /// shows a prompt.
        /// </summary>
        private void ShowSearch()
        {
            string s = RequestStr("search").Trim();

            w("<table cellpadding=10 class='opscolor'width='800'><tr><td align='center' >");
            w("<input name='search' value='" + Server.HtmlEncode(s) + "'>");
            w(" <input type='submit' name='cmdSearch' value='" + StringName(DDK.Search) + "' class='menubutton'>");
            w("</td></tr></table>");
            // The search form is closed here, so the result table is drawn outside it.
            w("</form>");

            if ("" == s)
            {
                w(StringName(DDK.Entersomething));
                return;
            }

            int iCount = 0;
            if ("" == sSortKey)
                sSortKey = (string)Session["PrinterSort"];
            int iSortKey;
            if (sSortKey == null || "" == sSortKey || !int.TryParse(sSortKey, out iSortKey))
            {
                iSortKey = 0;
            }

            SortedList<string, PSVPrinter> dSortList = new SortedList<string, PSVPrinter>();
            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                if ((p.Address != null && p.Address.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    || (p.Name != null && p.Name.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    || (p.Model != null && p.Model.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    || (p.Location != null && p.Location.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    || (p.Contact != null && p.Contact.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    || (p.Protocol == "DNS" && VarValQE(p.P_ID, 450).IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                  )
                {
                    // Sort keys end with the P_ID so that equal values do not overwrite each other
                    // in the SortedList. Key 0 and the address key use the zero-padded address.
                    switch (iSortKey)
                    {
                        case 0:
                        case (int)DDK.Address:
                            {
                                string key2 = FormatIPAddress(p.Address) + p.P_ID; //ID for unique keys
                                dSortList[key2] = p;
                            }
                            break;
                        default:
                            dSortList[VarValQ(p, iSortKey) + p.P_ID.ToString()] = p;
                            break;
                    }
                    iCount++;
                }
            }

            if (iCount == 0)
                w("<p><b>" + StringName(DDK.Nonematchingyoursearch) + ".</b>");
            else if (iCount == 1)
            {
                Response.Redirect("Printer1.aspx?P_ID=" + dSortList.Values[0].P_ID);
            }
            else
            {
                SortPrinterList(dSortList);
                ShowPrinters(false);
            }

            // The refresh link repeats the search, sort and mode in its query string with
            // cmdRefresh=true, which turns on bRefresh in Page_Load.
            if (iCount > 1)
            {
                w("<p>");
                w("<form>");
                wButtonLink(StringName(3032), "Printers.aspx?mode=" + Uri.EscapeDataString(mode ?? "")
                        + "&SortDir=" + sSortDir + "&SortKey=" + Uri.EscapeDataString(sSortKey ?? "") + "&search=" + Uri.EscapeDataString(s)
                        + "&cmdRefresh=true");
                w("</form>");
            }
        }//ShowSearch
 
        private void ShowNearMe()
        {
            string network;
            if (Request.UserHostAddress == "127.0.0.1")
            {
                //send own ip address, if launched as localhost
                System.Net.IPHostEntry myHost2 = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                network = myHost2.AddressList[0].ToString();
            }
            else
                network = Request.UserHostAddress;

            network = network.Substring(0, network.LastIndexOf('.') + 1);

            string s = GetAgentAddress();
            string ns = null;
            int i = s.IndexOf('.');
            if (!Engine.IsIPFormated(s) && i > 0)
                ns = s.Substring(0, i);

            int iCount = 0;


            if ("" == sSortKey)
                sSortKey = (string)Session["PrinterSort"];
            int iSortKey;
            if (sSortKey == null || "" == sSortKey || !int.TryParse(sSortKey, out iSortKey))
                iSortKey = 0;

            SortedList<string, PSVPrinter> dSortList = new SortedList<string, PSVPrinter>();

            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                // IndexOf matches the prefix anywhere in the address, not just at its start.
                if (p.Address.IndexOf(network) >= 0 || p.Address == s || p.Address == ns)
                {
                    iCount++;
                    switch (iSortKey)
                    {
                        case 0:
                        case (int)DDK.Address:
                            {
                                string key2 = FormatIPAddress(p.Address) + p.P_ID; //ID for unique keys
                                dSortList[key2] = p;
                            }
                            break;
                        default:
                            dSortList[VarValQ(p, iSortKey) + p.P_ID.ToString()] = p;
                            break;
                    }
                }
            }

            if (iCount == 0)
                w("<p><b>" + StringName(DDK.Nonematchingyoursearch) + ".</b>");
            else
            {
                SortPrinterList(dSortList);
                ShowPrinters(false);
            }

            w("<p>");
            ShowRefreshButton(false);
            w("</form>");
        }//ShowNearMe

        /// <summary>
        /// Shows the logged-in user's personal printers, kept as PrinterGroup rows whose ParentP_ID
        /// is the negated user id. A posted cmdAdd adds a printer to that list, and the delete
        /// action sets the row's Status to 1. Rows with Status 0 or null are then read, sorted and
        /// drawn.
        /// </summary>
        private void ShowMyPrinters()
        {
            int iCount = 0;
            int pId;

            int userId = 0;
            if (!int.TryParse(iU_ID, out userId) || userId <= 0)
            { 
                w(StringName(DDK.loginpagemyprinters));
                return;
            }
            
            SortedList<string, PSVPrinter> dSortList = new SortedList<string, PSVPrinter>();

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                if ("" != RequestStr("cmdAdd"))
                {
                    string si = RequestStr("P_ID");
                    if (!int.TryParse(si, out pId) || d.GetPrinter(pId) == null)
                    {
                        w("<b>" + StringName(DDK.nomyprinter) + ": " + StringName(DDK.DC_ClickToAddPrinter1) + "?</b>");
                    }
                    else
                    {
                        try
                        {
                            PrinterGroup.AddPrinterToPrinterGroup(pId, - userId, pdb);
                        }
                        catch (Exception fe7)
                        {
                            Engine.LogError(fe7);
                        }
                    }
                }
                else if (qs("action") != "")
                {
                    int iDeleteP_ID;
                    if (int.TryParse(qs("P_ID"), out iDeleteP_ID))
                        pdb.ExecSql("Update [PrinterGroup] Set Status = 1, [LastUpdate]='" + DateTime.Now.ToString() + "' Where [P_ID] = " + iDeleteP_ID + " And [ParentP_ID] = -" + userId);
                }


                //show
                pdb.GetReader("select P_ID from [PrinterGroup] where ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND [ParentP_ID]=-" + userId);

                if ("" == sSortKey)
                    sSortKey = (string)Session["PrinterSort"];
                int iSortKey;
                if (sSortKey == null || "" == sSortKey || !int.TryParse(sSortKey, out iSortKey))
                {
                    iSortKey = 0;
                }

                while (pdb.Read())
                {
                    // The count includes rows whose printer no longer exists, which are then not
                    // drawn.
                    iCount++;
                    pId = pdb.ReadInt0("P_ID");
                    PSVPrinter p = d.GetPrinter(pId);
                    if (p != null)
                    {
                        switch (iSortKey)
                        {
                            case 0:
                            case (int)DDK.Address:
                                {
                                    string key2 = FormatIPAddress(p.Address) + p.P_ID; //ID for unique keys
                                    dSortList[key2] = p;
                                }
                                break;
                            default:
                                dSortList[VarValQ(p, iSortKey) + p.P_ID.ToString()] = p;
                                break;
                        }
                    }
                }
            }//pdb

            if (iCount > 0)
            {
                SortPrinterList(dSortList);
                ShowPrinters(false);
            }

            w("<form>");
            w("<p>");
            ShowRefreshButton(false);
            wDistance();

            wButtonLink(StringName(DDK.Add2myprinters), "Printers.aspx?mode=add2myprinters");

            w("</form>");
        }//ShowMyPrinters
        
        /// <summary>
        /// Lists every active printer, ordered by address and P_ID, in a form that posts back to
        /// the my-printers mode with cmdAdd.
        /// </summary>
        private void ShowAdd2MyPrinters(){
            w("<form action='printers.aspx'>");
            w("<input type='hidden' name='mode' value='myprinters'>");
            w(StringName(DDK.Add2myprinters) + ":");
            w(" <select name='P_ID'>");
            
            var dAllPrinters = new SortedDictionary<string, PSVPrinter>();
            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                dAllPrinters[p.Address + p.P_ID] = p;//make the text unique: printer names may be the same
            }


            foreach (PSVPrinter p in dAllPrinters.Values)
            {
                w("<option value='" + p.P_ID + "'>" + Server.HtmlEncode(p.Address) + "; " + Server.HtmlEncode(p.Model) + ";" + Server.HtmlEncode(p.Name) + ";" + Server.HtmlEncode(p.Location) + "</option>");
            }
            w("</select>");

            w("<p><input name='cmdAdd' type='submit' value='Save'>");
            w("</form>");
        }

        /// <summary>
        /// Resubmits the form after a refresh when printers were filtered out at draw time but now
        /// match the status filter, so the next page load draws them.
        /// </summary>
        private void UpdateVisibleAfterRefresh()
        {
            if (bPrintersAdded)
            {
                w("\r\n<script>");
                w("document.pgform.submit();");
                w("\r\n</script>");
            }
        }

        /// <summary>
        /// Adds the countdown to the next status refresh, in seconds: 60 times
        /// PsvConfig.AutoRefreshTimeout, and nothing when that is 0. On loads without a refresh, a
        /// posted RefreshIn above 0 stores a target time in Session, and any stored target gives
        /// the remaining seconds, floored at 0. Example: RefreshIn 120 posted, next plain load 30
        /// seconds later, countdown 90.
        /// </summary>
        private void AddRefreshStatusScript()
        {
            if (IsAutoRefreshDisabled())
                return;

            int StatusMinutes = 60 * PsvConfig.AutoRefreshTimeout;
            if (StatusMinutes == 0) return;

            if (!bRefresh && !bRefreshStatus)
            {
                string sRefreshIn = q("RefreshIn");
                int iRefreshTimeoutSeconds;
                DateTime dtRefreshTime;
                if (!(String.IsNullOrEmpty(sRefreshIn)) && int.TryParse(sRefreshIn, out iRefreshTimeoutSeconds) && iRefreshTimeoutSeconds > 0)
                {
                    StatusMinutes = iRefreshTimeoutSeconds;
                    dtRefreshTime = DateTime.Now.AddSeconds(iRefreshTimeoutSeconds);
                    Session["Printers:RefreshTime"] = dtRefreshTime;
                }

                try
                {
                    object oo = Session["Printers:RefreshTime"];
                    if (oo != null)
                    {
                        dtRefreshTime = (DateTime)oo;
                        TimeSpan ts = dtRefreshTime.Subtract(DateTime.Now);
                        StatusMinutes = (int)ts.TotalSeconds;
                        if (StatusMinutes < 0) StatusMinutes = 0;
                    }
                }
                catch { }
            }

            RefreshStatusScript(StatusMinutes);
        }

        /// <summary>
        /// The field starts at seconds plus one, and the script counts it down once a second. At 0
        /// it submits with Refresh=status, so 300 seconds submit after about 301.
        /// </summary>
        private void RefreshStatusScript(int iRefreshTimeoutSeconds)
        {
            w("<table><tr><td><a href='javascript:RefreshStatusNow()'>" + SN(4314)
                + "</a>:</td>");

            w("<td><input name='RefreshIn' value='" + (iRefreshTimeoutSeconds + 1) + "' size='1'><td>" + SN(1560) + ".</tr></table>");
                
            w("<script>");
            w("function RefreshStatusNow(){document.pgform.Refresh.value='status';document.pgform.submit();};");
            w("var t;");
            w("function RefreshStatusTimer(){ try{");
            w("  var refreshCount = document.pgform.RefreshIn.value;");
            w("  if (refreshCount <= 0) { RefreshStatusNow(); }");
            w("  else { document.pgform.RefreshIn.value = refreshCount-1; ");
            w("         t=setTimeout(\"RefreshStatusTimer()\",1000); }");
            w("}catch(e){};}; RefreshStatusTimer(); ");
            w("</script>");
        }



        /// <summary>
        /// Discovers local printers over SNMP, using the broadcast address plus every IP listed by
        /// PQDPSetup.PrintersList, and switches mode to "autoback" so the page refreshes. A failure
        /// is logged and leaves mode unchanged.
        /// </summary>
        void GetLocalPrinters()
        {
            try
            {
                string sNetworkAddress = "255.255.255.255";
                Dictionary<string, string> dNetworkAddress = new Dictionary<string, string>();
                dNetworkAddress[sNetworkAddress] = "";
                Hashtable printers = PQDPSetup.PrintersList();
                if (printers == null) return;

                foreach (string printerGuid in printers.Keys)
                {
                    Hashtable printerDetail = (Hashtable)printers[printerGuid];
                    if (!printerDetail.ContainsKey("IPAddress") || printerDetail["IPAddress"] == null)
                        continue;

                    string ipaddress = printerDetail["IPAddress"].ToString();
                    if (ipaddress == "") continue;
                    dNetworkAddress[ipaddress] = "";
                }
                SNMPDiscovery snmpDisc = new SNMPDiscovery(d);
                snmpDisc.StartDiscovery(false, dNetworkAddress, 0);
                mode = "autoback";
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
        }


        private string FormatIPAddress(string sIPAddress)
        {
            if (!Engine.IsIPFormated(sIPAddress))
                return sIPAddress;

            string sCountableIpAddress = "";
            int iValue;
            foreach (string sNumber in sIPAddress.Split('.'))
            {
                int.TryParse(sNumber, out iValue);
                sCountableIpAddress = sCountableIpAddress + string.Format("{0:000}", iValue);
            }
            return sCountableIpAddress;
        }

    }//CLASS PRINTER
}//PSV
