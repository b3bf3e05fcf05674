/*
 * Answers the web pages' IPC actions and runs nine periodic jobs. Run starts the listener, then
 * every five seconds ticks each Cycle. A Cycle starts its work on a background thread once
 * NextStart has passed and its last run is over. Handle maps each action name to a response, and
 * the three long actions run through EngineTask, whose Status hands back the lines written since
 * the last call. Polling and alerts share a static lock in Collect, while accounting sync and data
 * forwarding check each minute, through SlotPassed, whether a scheduled time of day has passed
 * since the slot kept in their field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;

using PSVCore;
using PSVCore.ActiveDirectory;
using PSVCore.Remoting;
using PSVCore.Reporting;
using PSVCore.Web;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using OBTAVEL.Common.ActiveDirectory;
using OBTAVEL.Common.Data;
using OBTAVEL.Common.Network;
using OBTAVEL.Common.Web;
using OBTAVEL.Web;

namespace PrintSuperVisor
{
    /// <summary>
    /// The engine that the web pages talk to over IPC (PageBase4.Ipc2Engine, IpcSender): it answers
    /// their actions and runs the periodic work, each job on its own cycle.
    /// </summary>
    public class EngineService
    {
        /// <summary>
        /// One shared response for the actions that have nothing to return.
        /// </summary>
        static readonly IpcMessageResponse OK = IpcMessageResponse.Default;

        readonly PingingNet pinger = new PingingNet();
        /// <summary>
        /// Made on the first job-log run and kept, so CheckJALogCollectStatus can report its
        /// counters; while it is null that action answers "Not run yet."
        /// </summary>
        DevJobLogCollector jobLogCollector;
        readonly Cycle polling, alerts, pinging, jobLogs, schedules, reportTasks, exports, accountingSyncs, dataForwarding;
        /// <summary>
        /// One EngineTask per long action, so each of them can run only once at a time.
        /// </summary>
        readonly EngineTask runProgram = new EngineTask(), accountingSync = new EngineTask(), testSendData = new EngineTask(), siteData = new EngineTask();
        /// <summary>
        /// Both start at construction time, so a slot that passed before the engine started never
        /// fires; only the first slot after start can.
        /// </summary>
        DateTime lastAccountingSync = DateTime.Now, lastDataForwarding = DateTime.Now;

        public EngineService()
        {
            // SNMP data collection (status and values, then the meter-reading reports and the alerts,
            // whose usage alerts read the values just collected) at the polling interval, status and
            // alerts at the alerts interval: minutes, 60 when not set
            polling = new Cycle("Data collection", () => Minutes((int)DDK.PollingInterval), () => Collect(true, true));
            alerts = new Cycle("Alerts", () => Minutes(PsvConfig.iKeyAlertsInterval), () => Collect(false, true));
            // The pinged models are read again from the configuration on every run, so a change
            // applies at the next two-minute run.
            pinging = new Cycle("Pinging", () => TimeSpan.FromMinutes(2), () =>
            {
                pinger.models = PsvConfig.Read(DDK.PingingModels);
                pinger.PingAll();
            });
            jobLogs = new Cycle("Device job logs", () => TimeSpan.FromSeconds(60), () => CollectJobLogs(false));
            schedules = new Cycle("Schedules", () => TimeSpan.FromMinutes(1), SchedEngine.ProcessSchedules);
            reportTasks = new Cycle("Reporting tasks", () => TimeSpan.FromMinutes(1), () => new Scheduling().ProcessTasks());
            exports = new Cycle("MPS data export", () => TimeSpan.FromMinutes(1), MpsDataExport.SendDataAsNeeded);
            accountingSyncs = new Cycle("Accounting sync", () => TimeSpan.FromMinutes(1), () =>
            {
                bool ad = PsvConfig.ReadBool(DDK.Sync_AD_Automatically), devices = PsvConfig.ReadBool(DDK.Sync_Devices_Automatically);
                double perDay;
                // A value that does not parse, or is zero or negative, falls back to one sync a
                // day; 4 gives a period of 24 / 4 = 6 hours.
                if (!double.TryParse(PsvConfig.Read(DDK.Accounting_Syncs_PerDay), out perDay) || perDay <= 0)
                    perDay = 1;
                // Nothing runs unless at least one of the two switches is set, and then only once
                // per slot.
                if ((ad || devices) && SlotPassed(PsvConfig.Read(DDK.Accounting_Sync_Time), TimeSpan.FromHours(24 / perDay), ref lastAccountingSync))
                    AccountingSync(ad, devices, TraceUtil.LogMessage);
            });
            dataForwarding = new Cycle("Data forwarding", () => TimeSpan.FromMinutes(1), () =>
            {
                // The period is DataSyncInterval hours, never under one hour; an interval of 0
                // behaves as 1.
                if (DataServiceUtil.SendToDataService.CanDataBeForwarded()
                    && SlotPassed(PsvConfig.DataSyncTime, TimeSpan.FromHours(Math.Max(1, PsvConfig.DataSyncInterval)), ref lastDataForwarding))
                {
                    DateTime started = DateTime.Now;
                    string error;
                    new DataServiceUtil.SendToDataService(null).SendData(out error);
                    // An empty error counts as success and logs 1 with "Data sent."; any other
                    // text logs -1 with that text.
                    PSVDB.LogAction(started, (int)DDK.Accounting_Sync, string.IsNullOrEmpty(error) ? 1 : -1, string.IsNullOrEmpty(error) ? "Data sent." : error);
                }
            });
        }

        /// <summary> Listens on the IPC port and runs the cycles until the process ends. </summary>
        public void Run(string portName)
        {
            Listen(portName);
            TraceUtil.LogMessage("Engine listening on IPC port " + portName);
            // Tick only starts a thread, so slow work never holds up this loop, and start times
            // are accurate to about five seconds.
            Cycle[] cycles = { polling, alerts, pinging, jobLogs, schedules, reportTasks, exports, accountingSyncs, dataForwarding };
            while (true)
            {
                foreach (Cycle c in cycles)
                    c.Tick();
                Thread.Sleep(5000);
            }
        }

        public void Listen(string portName)
        {
            // Any exception in Handle, such as a parse failure or a missing argument in m, becomes
            // an "Error" response carrying its message; a null message reaches Handle as an empty
            // array.
            IpcListener.MessageReceived += (sender, e) =>
            {
                try
                {
                    e.Response = Handle(e.Action, e.Message ?? new string[0]);
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    e.Response = Error(ex.Message);
                }
            };
            IpcListener.Start(portName);
        }

        static IpcMessageResponse Error(string message)
        {
            return new IpcMessageResponse("Error", new string[] { message });
        }

        /// <summary> The answer to one action, in the shape its caller reads. </summary>
        public IpcMessageResponse Handle(string action, string[] m)
        {
            switch (action)
            {
                case "ReloadConfigKeys":
                    // int.Parse throws on a key that is not a number, and the keys before it have
                    // already been reloaded by then.
                    foreach (string key in m)
                        PsvConfig.Read(int.Parse(key), true);
                    return OK;
                case "ClearCache":
                    PsvConfig.ClearCache();
                    WebConfig.ClearCache();
                    PSVDataCache.Clear();
                    return OK;
                case "GetComputerNTDomainName":
                    string domain = ADUtil.GetComputerNTDomainName();
                    return string.IsNullOrEmpty(domain) ? Error("The computer's domain has no NT name.") : new IpcMessageResponse("Success", new string[] { domain });
                case "ResetDataCollectionTimer":
                    // The intervals are reread before the resets, so the new NextStart values use
                    // the new settings; neither cycle runs at once.
                    PsvConfig.Read((int)DDK.PollingInterval, true);
                    PsvConfig.Read(PsvConfig.iKeyAlertsInterval, true);
                    polling.Reset();
                    alerts.Reset();
                    return OK;
                case "StartDataCollect":
                    // The answer is OK even when a collection is already running and nothing new
                    // started.
                    polling.RunNow();
                    return OK;
                case "CheckDataCollectStatus":
                    // Three strings: last start, next start, and whether a collection is running.
                    return new IpcMessageResponse("OK", new string[] { polling.LastStart.ToString(), polling.NextStart.ToString(), polling.Running.ToString() });
                case "PingingStatus":
                    return new IpcMessageResponse("OK", new string[] { pinger.ResponsesHtmlTable() });
                case "StartJALogCollection":
                    // Passing true skips the enabled-families check, and the cycle's own NextStart
                    // is left as it is; if a run is busy, nothing starts.
                    jobLogs.RunNow(() => CollectJobLogs(true));
                    return OK;
                case "CheckJALogCollectStatus":
                    DevJobLogCollector c = jobLogCollector;
                    // The second value is the last start plus 60 seconds, the job-log cycle's
                    // fixed interval, rather than the cycle's NextStart.
                    return new IpcMessageResponse("OK", new string[] { jobLogs.LastStart.ToString(), jobLogs.LastStart.AddSeconds(60).ToString(), jobLogs.Running.ToString(),
                        c == null ? "Not run yet." : "Printers in queue: " + c.PrintersInQueue + ", threads: " + c.ThreadCount + ", SNMP requests/responses: "
                            + c.iSnmpRequestsCount + "/" + c.iSnmpResponseCount + ", devices collected: " + c.iCountTotalCollecting + ", logs: " + c.iCountTotalLogs });
                case "ProcessSiteData":
                    // The result of Start is ignored, so a request made while site data is
                    // processing does nothing and still answers OK.
                    siteData.Start(w => SiteData.ProcessSiteData());
                    return OK;
                case "StartRunProgram":
                    // m holds the program, its arguments and a TimeSpan text; a timeout of zero or
                    // less waits without limit in RunProgram.
                    return runProgram.Start(w => RunProgram(m[0], m[1], TimeSpan.Parse(m[2]), w)) ? new IpcMessageResponse("Started", null) : Error("A program is running already.");
                case "StartAccountingSync":
                    return accountingSync.Start(w => AccountingSync(bool.Parse(m[0]), bool.Parse(m[1]), w)) ? new IpcMessageResponse("Started", null) : Error("A synchronization is running already.");
                case "StartTestSendData":
                    // The proxy comes from m[1] to m[4], with the port parsed as ushort, so a
                    // value above 65535 throws.
                    HttpProxyConfig proxy = new HttpProxyConfig(bool.Parse(m[1]), bool.Parse(m[2]), m[3], ushort.Parse(m[4]));
                    return testSendData.Start(w => TestSendData(m[0], proxy, w)) ? new IpcMessageResponse("Started", null) : Error("A test is running already.");
                case "CheckRunProgramStatus":
                    return runProgram.Status();
                case "CheckAccountingSyncStatus":
                    return accountingSync.Status();
                case "CheckTestSendDataStatus":
                    return testSendData.Status();
                case "IsEWSRunning":
                    // the engine runs no embedded web server here: the web application has its own
                    return new IpcMessageResponse(false.ToString(), null);
                case "StartEWS":
                case "StopEWS":
                    return Error("The engine runs no embedded web server here: the web application has its own web server.");
                default:
                    return Error("Unknown action: " + action);
            }
        }

        static TimeSpan Minutes(int key)
        {
            // The key is read with 60 as its default and clamped to at least one minute, so a
            // setting of 0 gives 1 minute.
            return TimeSpan.FromMinutes(Math.Max(1, PsvConfig.ReadInt(key, 60)));
        }

        static readonly object collecting = new object();

        /// <summary> One collection at a time: the two cycles poll the same printers. </summary>
        static void Collect(bool data, bool alerts)
        {
            // An alerts run that starts during a polling run blocks here, and its Cycle stays
            // marked as running while it waits.
            lock (collecting)
            {
                PSVDataCache.Clear();   // the printers as the web pages left them in the database
                TraceUtil.LogMessage(SNMPDataCollect.CollectDataAndProcessAlerts(true, data, alerts, false, false, true, null, null));
            }
        }

        /// <summary> Device job logs of the families that the job-log pages enable (DevJobLogUtility); always when asked. </summary>
        void CollectJobLogs(bool asked)
        {
            // A periodic run returns early only when all four log switches are off.
            if (!asked && !PsvConfig.ReadBool(DDK.C_4641_B6300_LOGS_ENABLED) && !PsvConfig.ReadBool(DDK.C_4710_TOP_ACCESS_LOGS_ENABLED)
                && !PsvConfig.ReadBool(DDK.B6500_LOGS_ENABLED) && !PsvConfig.ReadBool(DDK.OuputManagementSupport))
                return;
            if (jobLogCollector == null)
                jobLogCollector = new DevJobLogCollector();
            OBTAVELData data = PSVDataCache.Get();
            // Requests are sent, then the responses are processed, both against the same cached
            // data.
            jobLogCollector.SendSnmpRequests(data);
            jobLogCollector.ProcessSnmpResponses(data);
        }

        /// <summary>
        /// True once for each time of day "HH:mm" plus a whole number of periods that has passed since
        /// the last: the time of the sync that is due.
        /// </summary>
        static bool SlotPassed(string timeOfDay, TimeSpan period, ref DateTime last)
        {
            DateTime now = DateTime.Now;
            TimeSpan at;
            // The candidate slot is today's date at the given time, or midnight when the time does
            // not parse.
            DateTime slot = now.Date + (TimeSpan.TryParse(timeOfDay, out at) ? at : TimeSpan.Zero);
            // These loops move the slot to the latest one not after now. With "22:00", a 6-hour
            // period and now at 09:30, it steps down to 16:00, 10:00 and 04:00, and 04:00 + 6h =
            // 10:00 is later than now, so the slot is 04:00.
            while (slot > now)
                slot -= period;
            while (slot + period <= now)
                slot += period;
            // A slot already used, or one from before the field's start, gives false, so each slot
            // fires at most once.
            if (slot <= last)
                return false;
            last = slot;
            return true;
        }

        /// <summary> AlertForm's test of an alert's program: its output lines, error lines marked [STDERR]. </summary>
        static void RunProgram(string program, string arguments, TimeSpan timeout, Action<string> w)
        {
            try
            {
                using (Process p = new Process())
                {
                    // Redirecting output needs UseShellExecute false.
                    p.StartInfo = new ProcessStartInfo(program, arguments)
                    {
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    // A null Data marks the end of that stream, so it is not written.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) w(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) w("[STDERR]" + e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Past the timeout the process is killed and the kill is reported as an error
                    // line.
                    if (timeout > TimeSpan.Zero && !p.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        p.Kill();
                        w("[STDERR]Stopped after " + timeout);
                    }
                    // The call without arguments also waits until the redirected streams are read
                    // to their end, so every output line comes before the exit code.
                    p.WaitForExit();
                    w("Exit code: " + p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // A failure to start, such as a missing program, is reported as one error line.
                w("[STDERR]" + ex.Message);
            }
        }

        /// <summary> The directory users from Active Directory and the managed devices' users (DataSync.aspx). </summary>
        static void AccountingSync(bool syncAD, bool syncDevices, Action<string> w)
        {
            // The start time is logged together with the result, on both the success and the
            // failure path.
            DateTime started = DateTime.Now;
            try
            {
                if (syncAD)
                {
                    w("Synchronizing the Active Directory users...");
                    int users = ADSync.SyncUsers(ADUtil.GetUsers(null), PsvConfig.Read(DDK.Includes_In_User_CustomProperty_Field),
                        PsvConfig.ReadBool(DDK.Is_Empty_Include_All), null, PsvConfig.ReadBool(DDK.Override_Manually_Edited_Custom_Properties));
                    w(users + " users synchronized.");
                }
                if (syncDevices)
                {
                    w("Synchronizing the managed devices...");
                    // Progress lines are written while the call runs; the errors it returns follow
                    // afterwards.
                    foreach (string error in PrinterDirUserSync.SynchronizeManagedDevices(s => w(s), 0, false))
                        w("Error: " + error);
                }
                w("Done.");
                PSVDB.LogAction(started, (int)DDK.Accounting_Sync, 1, "Done.");
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                w("Error: " + ex.Message);
                // An exception ends the sync at once, so devices are not synced if the directory
                // sync throws.
                PSVDB.LogAction(started, (int)DDK.Accounting_Sync, -1, ex.Message);
            }
        }

        /// <summary> DataSync.aspx's test of the site that the data goes to (its DataService.aspx, or a mailto: address). </summary>
        static void TestSendData(string url, HttpProxyConfig proxy, Action<string> w)
        {
            w("Connecting to " + url + "...");
            string result;
            // An address that IsEmailUrl accepts is tested by sending an email rather than by
            // HTTP.
            if (DataServiceUtil.SendToDataService.IsEmailUrl(url))
                result = DataServiceUtil.SendToDataService.SendTestEmail(url);
            else
            {
                // The site's GUID and name are sent as headers with the test request.
                NameValueCollection headers = new NameValueCollection { { "SiteGuid", PsvConfig.SiteGuidForAgent }, { "SiteName", PsvConfig.LocalSiteName } };
                try
                {
                    result = HTTPUtil.PostData(url + "/Dataservice.aspx?mode=test", null, "", 60, headers, proxy);
                }
                catch (Exception ex)
                {
                    w("Connection failed.");
                    w("Error: " + ex.Message);
                    return;
                }
            }
            // Only the exact answer "OK" counts as success; any other text is shown as the error.
            w(result == "OK" ? "Response: OK" : "Error: " + result);
        }
    }

    /// <summary> One periodic job on its own thread; a tick that finds its last run busy is skipped. </summary>
    class Cycle
    {
        readonly string name;
        readonly Func<TimeSpan> interval;
        readonly Action work;
        volatile bool running;
        /// <summary>
        /// LastStart stays MinValue until the first run, and NextStart is set to construction time,
        /// so the first Tick runs at once.
        /// </summary>
        public DateTime LastStart = DateTime.MinValue, NextStart;

        public Cycle(string name, Func<TimeSpan> interval, Action work)
        {
            this.name = name;
            this.interval = interval;
            this.work = work;
            NextStart = DateTime.Now;
        }

        public bool Running { get { return running; } }

        public void Tick()
        {
            if (DateTime.Now < NextStart)
                return;
            // The next start is counted from this tick rather than from the end of the work, and
            // it moves even when a busy run makes RunNow skip this one.
            Reset();
            RunNow(work);
        }

        public void Reset()
        {
            // If interval() throws, the assignment does not happen and NextStart keeps its old
            // value.
            TraceUtil.TryLog(() => NextStart = DateTime.Now + interval());
        }

        public bool RunNow()
        {
            return RunNow(work);
        }

        public bool RunNow(Action run)
        {
            // The check and set happen under one lock, because the tick loop and IPC threads both
            // call this.
            lock (this)
            {
                if (running)
                    return false;
                running = true;
            }
            // Every started run sets LastStart, including those started over IPC.
            LastStart = DateTime.Now;
            new Thread(() =>
            {
                try { run(); }
                catch (Exception ex) { TraceUtil.LogError(ex); }
                finally { running = false; }
            }) { IsBackground = true, Name = name }.Start();
            return true;
        }
    }

    /// <summary> A long action on a worker thread whose lines its Check...Status action drains. </summary>
    class EngineTask
    {
        readonly Queue<string> lines = new Queue<string>();
        Thread thread;

        public bool Start(Action<Action<string>> work)
        {
            // The same lock guards the thread field, so two Start calls cannot both start.
            lock (lines)
            {
                if (thread != null && thread.IsAlive)
                    return false;
                // Lines from the previous run that were never drained are dropped.
                lines.Clear();
                // The work writes through Add, so its lines are queued for Status.
                thread = new Thread(() => TraceUtil.TryLog(() => work(Add))) { IsBackground = true };
                thread.Start();
                return true;
            }
        }

        void Add(string line)
        {
            lock (lines)
                lines.Enqueue(line);
        }

        /// <summary> "Running" while the action runs, then "Done"; the lines written since the last call. </summary>
        public IpcMessageResponse Status()
        {
            // Running is read before the lines are taken, so a "Done" answer means the thread had
            // finished and every line it wrote is included.
            bool running = thread != null && thread.IsAlive;
            lock (lines)
            {
                string[] message = lines.ToArray();
                lines.Clear();
                return new IpcMessageResponse(running ? "Running" : "Done", message);
            }
        }
    }
}
