/*
 * Sends SNMP requests to the eligible printers in the configured list, then drains the responses
 * and compares each printer's reported page counter with the value stored at its last collection.
 * Printers whose counter changed are queued, and a small pool of background worker threads takes
 * items from that queue and collects device job logs through DevJobLogUtility.CollectLogs. The
 * address-to-P_ID map is filled by SendSnmpRequestsToPrinter and read by ProcessOneResponse, so
 * requests must be sent before responses are processed. The queue, the worker list and the
 * per-printer last-collection dates are each guarded by their own lock object, because the workers
 * and the response loop touch them concurrently.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class DevJobLogCollector
    {
        #region constructor and fields
        /// <summary>
        /// Cap on worker threads used when the configuration holds no value for the maximum.
        /// </summary>
        private const int DEFAULT_MAX_PROCESSOR_THREADS = 2;

        private object objLockQueue = new object();

        //Last time device job log collection was performed in a printer.
        private Dictionary<int, DateTime> dPID2LastJobLogCollection = new Dictionary<int, DateTime>();

        private OBTAVEL.Common.AsyncSNMP m_objAsyncSNMP;
        /// <summary>
        /// Filled only when a request is sent, and only the first P_ID seen for an address is kept.
        /// ProcessOneResponse drops responses from addresses that are not in this map.
        /// </summary>
        private SortedDictionary<string, int> dAddress2PID = new SortedDictionary<string, int>();

        private object objLockLastCollection = new object();
        /// <summary>
        /// High-water marks for statistics: the largest worker list size seen, and the longest
        /// lifetime of any worker.
        /// </summary>
        public int iMaxThreadCount = 0;
        public TimeSpan tMaxThreadTime = new TimeSpan(0);

        /// <summary>
        /// Printers whose counter changed and that are waiting for log collection. Every read and
        /// write happens under objLockQueue.
        /// </summary>
        private Queue<PrinterDetails> queuePrinterDetails = new Queue<PrinterDetails>();
        private object objLockThreadList = new object();
        /// <summary>
        /// Running workers and the time each last began an item. ForkThread adds and prunes
        /// entries, and each worker removes its own entry when the queue is empty; all access goes
        /// through objLockThreadList.
        /// </summary>
        private List<ThreadDetails> lstThreads = new List<ThreadDetails>();

        public int ThreadCount
        {
            get
            {
                return lstThreads.Count;
            }
        }

        /// <summary>
        /// Both counters are reset to zero by SendSnmpRequests at the start of each round.
        /// </summary>
        public int iSnmpRequestsCount = 0;
        public int iSnmpResponseCount = 0;

        private Thread tProcessResponse = null;

        /// <summary>
        /// InitSnmp1 must run before any Snmp1GetRequest call, so it runs here once per collector.
        /// </summary>
        public DevJobLogCollector()
        {
            m_objAsyncSNMP = new AsyncSNMP();
            m_objAsyncSNMP.InitSnmp1();
        }

        #endregion constructor and fields

        #region SendSnmpRequest

        /// <summary>
        /// Models with no OID set get a null from GetOIDs; for them no request is sent, the counter
        /// is not bumped and the address is not recorded.
        /// </summary>
        public void SendSnmpRequestsToPrinter(string address, string Model, string community, int iP_ID)
        {
            IEnumerable<string> lstOIDs = DevJobLogUtility.GetOIDs(Model);

            if (lstOIDs == null) return;

            // The OIDs are copied into a list because the request call takes a List rather than an
            // enumerable.
            List<string> lstOIDs1 = new List<string>(lstOIDs);

            if (lstOIDs1 == null) return;

            TraceUtil.InstanceLogTrace("Sending SNMP requests for pagecount to Address " + address);

            m_objAsyncSNMP.Snmp1GetRequest(address, community, lstOIDs1);

            iSnmpRequestsCount++;

            // Recording the address lets a later response be matched back to its printer; a second
            // printer on the same address keeps the first P_ID.
            if (!dAddress2PID.ContainsKey(address))
            {
                dAddress2PID[address] = iP_ID;
            }
        }

        #endregion SendSnmpRequest

        #region Handle SNMP Responses

        /// <summary>
        /// Runs on the caller's thread and returns once the response queue has been empty on two
        /// checks one second apart, so a response that arrives later than that is left for the next
        /// call. Collection itself happens on the worker threads started from ProcessOneResponse.
        /// </summary>
        public void ProcessSnmpResponses(OBTAVEL.Common.OBTAVELData pData)
        {
            while (true)
            {
                if (m_objAsyncSNMP.qSnmpResponses.Count == 0)
                {
                    Thread.Sleep(1000); //wait a second for responses;

                    if (m_objAsyncSNMP.qSnmpResponses.Count == 0)
                    {
                        break;
                    }
                }

                object obj = m_objAsyncSNMP.qSnmpResponses.Dequeue();

                // Null entries are dequeued and dropped without being counted.
                if (obj != null)
                {
                    SnmpResponse response = (SnmpResponse)obj;

                    iSnmpResponseCount++;

                    ProcessOneResponse(pData, response, DateTime.Now);
                }
            }
        }

        #endregion Handle SNMP Responses

        #region Check SNMP using Pagecount and Process xip/lsdriver backlog message

        public int PrintersInQueue
        {
            get
            {
                if (queuePrinterDetails != null)
                {
                    return queuePrinterDetails.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Totals across all workers. Each worker adds its own counts only when it finds the queue
        /// empty and exits.
        /// </summary>
        public int iCountTotalCollecting = 0;
        public int iCountTotalLogs = 0;

        public int iMaxCountCollectingPerThread = 0;
        public int iMaxCountLogsPerThread = 0;

        /// <summary>
        /// Worker loop: it dequeues one printer at a time until the queue is empty, then removes
        /// its own list entry and folds its counts into the statistics. The inner catch logs a
        /// failure and moves on to the next item, so one printer's error does not end the thread.
        /// </summary>
        private void CollectDevJobLogs()
        {
            try
            {
                DateTime dtThreadStart = DateTime.Now;

                int countCollectingThisThread = 0;
                int countLogsThisThread = 0;

                while (true)
                {
                    PrinterDetails pd = null;

                    try
                    {
                        lock (objLockQueue)
                        {
                            TraceUtil.InstanceLogTrace("DeviceJobLog Queue printer details count: " + queuePrinterDetails.Count);
                            if (queuePrinterDetails.Count > 0)
                            {
                                pd = queuePrinterDetails.Dequeue();
                            }
                        }

                        // An empty queue is the only normal exit, and the thread deregisters
                        // before it ends. A later ForkThread call starts a new worker if one is
                        // needed.
                        if (pd == null)
                        {
                            TraceUtil.InstanceLogTrace("DeviceJobLog: Queue is empty - Removing thread: " + Thread.CurrentThread.Name);

                            RemoveThread(Thread.CurrentThread);

                            TimeSpan tDuration = DateTime.Now.Subtract(dtThreadStart);

                            if (tDuration > tMaxThreadTime) tMaxThreadTime = tDuration;

                            if (countLogsThisThread > iMaxCountLogsPerThread) iMaxCountLogsPerThread = countLogsThisThread;
                            if (countCollectingThisThread > iMaxCountCollectingPerThread) iMaxCountCollectingPerThread = countCollectingThisThread;

                            iCountTotalLogs += countLogsThisThread;
                            iCountTotalCollecting += countCollectingThisThread;

                            break;
                        }

                        // The activity time is refreshed only when an item starts. ForkThread
                        // aborts a live worker that has gone 15 minutes without starting an item,
                        // so a single collection that runs that long ends the thread.
                        UpdateThread(Thread.CurrentThread, DateTime.Now);

                        TraceUtil.InstanceLogTrace("DeviceJobLog Name of thread: " + Thread.CurrentThread.Name + " State: " + Thread.CurrentThread.ThreadState);

                        TraceUtil.InstanceLogTrace("DeviceJobLog Data Collection STARTED for: " + pd.strIPAddress + " Pagecount: " + pd.CurrentPageCount);

                        //****Last job log collection date is found using PID
                        int pID = pd.p.P_ID;
                        // DateTime.MinValue means no collection has been recorded for this printer
                        // in this collector.
                        DateTime dtCurrLastJobLogCollection = GetLastJobLogCollectionDate(pID);

                        //****If date of last job log collection > date of existing queue item, don't even try to collect logs. move to next queue item.
                        if ((dtCurrLastJobLogCollection != DateTime.MinValue) && dtCurrLastJobLogCollection > pd.dtCollection)
                        {
                            // Skips stale items. For example, an item queued at 10:00 for a
                            // printer whose last collection was recorded at 10:05 is skipped,
                            // because that later collection already covered it.
                            TraceUtil.InstanceLogTrace("Not calling CollectLogs for " + pd.strIPAddress + " Date of last collection " + DateTimeUtil.DateTimeStr(dtCurrLastJobLogCollection) + " queue item time " + DateTimeUtil.DateTimeStr(pd.dtCollection));
                            continue;
                        }

                        //call CollectLogs.
                        DateTime dtRetrieved;
                        // If the collector hands back DateTime.MinValue, the stored date is left
                        // unchanged. Otherwise it becomes the new last-collection date for the
                        // printer.
                        int iLogsCounted = OBTAVEL.Common.Accounting.DevJobLogUtility.CollectLogs(pd, out dtRetrieved);
                        //if value of dtRetrieved is returned as a real date, that will be used as job log collection date.

                        if (dtRetrieved != DateTime.MinValue)
                        {
                            //update last job log collection date with either last log_entry date or date and time of SNMP check.
                            UpdateLastJobLogCollectionDate(pID, dtRetrieved);
                        }

                        countLogsThisThread += iLogsCounted;
                        countCollectingThisThread++;

                        TraceUtil.InstanceLogTrace("DeviceJobLog Data Collection COMPLETED for: " + pd.strIPAddress + " Pagecount: " + pd.CurrentPageCount);
                    }
                    catch (Exception eee)
                    {
                        string sMessage = "DeviceJobLog Collecting Logs Error " + Thread.CurrentThread.Name + ": " + eee.Message;

                        if (pd != null)
                        {
                            sMessage += " from Address: " + pd.p.Address;
                        }

                        PSVCore.TraceUtil.InstanceLogTrace(sMessage);
                        PSVCore.TraceUtil.LogMessage(sMessage);
                    }
                }
            }
            catch (Exception e)
            {
                PSVCore.TraceUtil.InstanceLogTrace("DeviceJobLog Error Collecting Logs " + Thread.CurrentThread.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Ignores responses from unknown addresses and responses with a non-zero SNMP error
        /// status. It translates each non-empty value's OID into a data dictionary key using the
        /// model's map, and drops the response if the value under the model's first collection key
        /// is missing or differs, ignoring case, from the stored MAC address. It then builds a page
        /// counter from the response and queues the printer when that counter differs from the
        /// stored one.
        /// </summary>
        private void ProcessOneResponse(OBTAVEL.Common.OBTAVELData pData, SnmpResponse response, DateTime dt)
        {
            if (!dAddress2PID.ContainsKey(response.address))
            {
                return;
            }

            if (response.errorStatus != 0)
            {
                return;
            }

            bool bQueryJAData = false; //by Default do not query LSDriver for Job Account Logs...

            #region finding and validating printer

            int iP_ID = -1;
            iP_ID = dAddress2PID[response.address];

            OBTAVEL.Common.PSVPrinter p = pData.GetPrinter(iP_ID);

            if (p == null)
            {
                PSVCore.TraceUtil.LogMessage("DeviceJobLog Error: Printer with P_ID=" + iP_ID + " not found in OBTAVELData!!");
                return;
            }

            PSVCore.TraceUtil.InstanceLogTrace("SNMP response received from Device: " + p.IPaddress);

            // This stored value is written by DevJobLogUtility.CollectLogs after each collection,
            // which makes it the baseline for the next check.
            string strPaperDeliveredCounter = p.GetVarValValue((int)DataDictionary.JADeviceJobCount);

            string MacAddress = p.MACaddress;

            Dictionary<int, string> dResponseKeyVals = new Dictionary<int, string>();

            Dictionary<string, int> dKeys = DevJobLogUtility.GetOID2Key(p.Model);

            foreach (OBTAVEL.Common.SnmpData d in response.data)
            {
                if (!string.IsNullOrEmpty(d.value) && dKeys.ContainsKey(d.oid))
                {
                    int iKeyForOID = dKeys[d.oid];

                    dResponseKeyVals[iKeyForOID] = d.value;
                }
            }

            List<int> keysForSNMP = DevJobLogUtility.GetKeysForDataCollection(p.Model);

            // The key at position 0 of the model's collection list is the one whose value is
            // checked against the stored MAC address.
            string responseMacAddress = (dResponseKeyVals.ContainsKey(keysForSNMP[0])) ? dResponseKeyVals[keysForSNMP[0]] : null;

            if (string.IsNullOrEmpty(responseMacAddress) || (string.Compare(responseMacAddress, MacAddress, StringComparison.InvariantCultureIgnoreCase) != 0))
            {
                PSVCore.TraceUtil.LogMessage("DeviceJobLog Error: Mac Address changed!! old: " + MacAddress + " New: " + responseMacAddress + " Address: " + response.address);
                return;
            }

            string responsePaperDeliveredCounter;

            // For output management models the counter is the sum of the values under the keys at
            // positions 1 and 7. For example, 1200 and 300 give "1500". If either value is
            // missing, the counter is null and the printer is not queued.
            if (Models.IsOutputManagementModel(p.Model))
            {
                int iTotalPageCount = dResponseKeyVals.ContainsKey(keysForSNMP[1]) ? int.Parse(dResponseKeyVals[keysForSNMP[1]]) : -1;
                int iSimplexPageCount = dResponseKeyVals.ContainsKey(keysForSNMP[7]) ? int.Parse(dResponseKeyVals[keysForSNMP[7]]) : -1;

                responsePaperDeliveredCounter = ((iTotalPageCount == -1) || (iSimplexPageCount == -1)) ? null : (iTotalPageCount + iSimplexPageCount).ToString();
            }
            else
            {
                responsePaperDeliveredCounter = (dResponseKeyVals.ContainsKey(keysForSNMP[1])) ? dResponseKeyVals[keysForSNMP[1]] : null;
            }

            if (!string.IsNullOrEmpty(responsePaperDeliveredCounter))
            {
                // Values are compared as trimmed strings. For example, "1500 " against a stored
                // "1500" does not queue, "1500" against "1498" does, and an empty stored value
                // always queues.
                if (string.IsNullOrEmpty(strPaperDeliveredCounter) || responsePaperDeliveredCounter.Trim() != strPaperDeliveredCounter.Trim())
                {
                    bQueryJAData = true;
                }
            }

            PSVCore.TraceUtil.InstanceLogTrace("DeviceJobLog SNMP check value of bQueryJAData: " + bQueryJAData + " Address: " + response.address + " PageCount: " + responsePaperDeliveredCounter);

            #endregion finding and validating printer

            if (bQueryJAData)
            {
                //Get the count from latest Job Acct Response
                PrinterDetails pdQueueItem = new PrinterDetails(response.address, p, responsePaperDeliveredCounter, dt, dResponseKeyVals);

                int qSize = 0;

                // The size is read under the same lock as the enqueue, so ForkThread sees a count
                // that includes this item.
                lock (objLockQueue)
                {
                    queuePrinterDetails.Enqueue(pdQueueItem);
                    qSize = queuePrinterDetails.Count;
                }

                ForkThread(qSize);
            }
        }

        /// <summary>
        /// First prunes workers that have exited or have been idle for more than 15 minutes,
        /// aborting those. It then starts one new worker only if the queue holds more than ten
        /// items per current worker and the configured maximum has not been reached. For example,
        /// with no workers a single item starts one; with one worker, 10 items start none and 11
        /// items start a second.
        /// </summary>
        private void ForkThread(int iPrinterDetailsToProcess)
        {
            lock (objLockThreadList)
            {
                if (lstThreads.Count > 0)
                {
                    //Check for threads that may have exited.
                    TimeSpan tsInactiveMax = new TimeSpan(0, 15, 00);
                    // The loop walks backwards so that RemoveAt does not shift entries that have
                    // not been visited yet.
                    for (int i = lstThreads.Count - 1; i >= 0; i--)
                    {
                        bool bRemoveThisThread = false;
                        string strRemovalReason = "";

                        ThreadDetails thrd = lstThreads[i];

                        if (!thrd.IsThreadAlive)
                        {
                            bRemoveThisThread = true;
                            strRemovalReason = "thread exited";
                        }
                        else if (thrd.IsThreadInactive(tsInactiveMax))
                        {
                            bRemoveThisThread = true;
                            strRemovalReason = "thread inactive too long";
                        }

                        if (bRemoveThisThread)
                        {
                            string strThreadName = thrd.ThreadName;
                            TraceUtil.InstanceLogTrace("DeviceJobLog Removing thread: " + strThreadName + " " + strRemovalReason);
                            thrd.AbortThread();
                            lstThreads.RemoveAt(i);
                            thrd = null;
                        }
                    }

                }

                int maxThreads = ObtavelConfig.ReadInt((int)DDK.C_4659_JOBLOG_MAX_PROCESSOR_THREADS, DEFAULT_MAX_PROCESSOR_THREADS);

                if (iPrinterDetailsToProcess > 10 * lstThreads.Count && lstThreads.Count < maxThreads)
                {
                    Thread thr = null;
                    thr = new Thread(new ThreadStart(CollectDevJobLogs));

                    // Names come from the current list size, so after removals two workers can
                    // carry the same name.
                    thr.Name = "Processor " + lstThreads.Count;
                    // Background threads do not keep the process alive at shutdown.
                    thr.IsBackground = true;

                    // The entry is added before Start so that the worker's UpdateThread and
                    // RemoveThread calls find it.
                    lstThreads.Add(new ThreadDetails(thr));


                    if (lstThreads.Count > iMaxThreadCount) iMaxThreadCount = lstThreads.Count;

                    thr.Start();

                    TraceUtil.InstanceLogTrace("Processor thread forked, to collect Device job logs. " + thr.Name);
                }
            }
        }

        #endregion Check SNMP using Pagecount and Process xip/lsdriver backlog message

        /// <summary>
        /// Starts a request round. It resets the counters, then sends requests to every printer in
        /// the collection obtained with the configured list index that has status 0 and a model.
        /// Output management models are also skipped when their password status is Invalid, as are
        /// models not supported for SNMP and printers without an IP address.
        /// </summary>
        public void SendSnmpRequests(OBTAVEL.Common.OBTAVELData pData)
        {
            iSnmpRequestsCount = 0;
            iSnmpResponseCount = 0;

            PSVCore.TraceUtil.InstanceLogTrace("DevJobLogs Sending SNMP requests to selected devices");

            int currListidx = ObtavelConfig.ReadInt((int)DDK.UIListIndex, 0);

            foreach (OBTAVEL.Common.PSVPrinter p in pData.GetPrinter(currListidx).Printers.Values)
            {
                TraceUtil.InstanceLogTrace("DevJobLogs Test: " + p.P_ID + " : " + p.Address + " : " + p.Model);

                if (p != null && p.Status == 0 && !string.IsNullOrEmpty(p.Model))
                {
                    if (!Models.IsOutputManagementModel(p.Model) || p.PasswordStatus != OBTAVELPrinter.PasswordStatuses.Invalid)
                    {
                        TraceUtil.TryLog(delegate
                        {
                            if (DevJobLogUtility.IsModelSupportedSNMP(p.Model))
                            {
                                String address = p.IPaddress;

                                if (!string.IsNullOrEmpty(address))
                                {
                                    TraceUtil.InstanceLogTrace("DeviceJobLog Processing: " + address);

                                    SendSnmpRequestsToPrinter(address, p.Model, p.GetCommunity(), p.P_ID);
                                }
                            }
                        });
                    }
                }
            } // foreach printer

        }

        #region removing , counting, etc threads

        /// <summary>
        /// Removes at most one entry, the match nearest the end of the list. It returns false when
        /// ForkThread has already pruned that entry.
        /// </summary>
        private bool RemoveThread(Thread thr)
        {
            bool removedSuccessfully = false;

            lock (objLockThreadList)
            {
                for (int i = lstThreads.Count - 1; !removedSuccessfully && i >= 0; i--)
                {
                    if (lstThreads[i].IsSameThread(thr))
                    {
                        lstThreads.RemoveAt(i);

                        removedSuccessfully = true;
                    }
                }
            }

            return removedSuccessfully;
        }

        /// <summary>
        /// Returns false when the thread's entry is no longer in the list, in which case nothing is
        /// recorded.
        /// </summary>
        private bool UpdateThread(Thread thr, DateTime timeAction)
        {
            bool updatedSuccessfully = false;

            lock (objLockThreadList)
            {
                for (int i = lstThreads.Count - 1; !updatedSuccessfully && i >= 0; i--)
                {
                    if (lstThreads[i].IsSameThread(thr))
                    {
                        lstThreads[i].TimeLastAction = timeAction;

                        updatedSuccessfully = true;
                    }
                }
            }

            return updatedSuccessfully;
        }

        #endregion

        #region get and set last job log collection date in dictionary

        /// <summary>
        /// Returns DateTime.MinValue for a printer that has no recorded date.
        /// </summary>
        private DateTime GetLastJobLogCollectionDate(int p_id)
        {
            DateTime dtCurr;

            lock (objLockLastCollection)
            {
                dtCurr = dPID2LastJobLogCollection.ContainsKey(p_id) ? dPID2LastJobLogCollection[p_id] : DateTime.MinValue;
            }

            return dtCurr;
        }


        private void UpdateLastJobLogCollectionDate(int p_id, DateTime dtCollection)
        {
            lock (objLockLastCollection)
            {
                dPID2LastJobLogCollection[p_id] = dtCollection;
            }
        }

        #endregion
    }

    /// <summary>
    /// Pairs a worker thread with the time it last started an item, so that ForkThread can detect
    /// threads that have exited or stalled.
    /// </summary>
    class ThreadDetails
    {
        private readonly Thread _threadInstance;
        private DateTime _timeLastAction;

        public ThreadDetails(Thread inst)
        {
            _threadInstance = inst;
            // Starting the clock at creation gives a new worker a full 15 minutes before it can
            // count as inactive.
            _timeLastAction = DateTime.Now;
        }

        public bool IsThreadAlive => _threadInstance.IsAlive;

        public bool IsThreadInactive(TimeSpan inactiveSpan)
        {
            return DateTime.Now.Subtract(_timeLastAction) > inactiveSpan;
        }

        public void AbortThread()
        {
            _threadInstance.Abort();
        }

        /// <summary>
        /// Write-only, because the value is read only through IsThreadInactive.
        /// </summary>
        public DateTime TimeLastAction
        {
            set {
                _timeLastAction = value;
            }
        }

        public string ThreadName => _threadInstance.Name;

        /// <summary>
        /// Matching uses reference identity with the Thread object, not its name, since names can
        /// repeat.
        /// </summary>
        public bool IsSameThread(Thread t)
        {
            return object.ReferenceEquals(t, _threadInstance);
        }


    }
}
