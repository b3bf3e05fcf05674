/*
 * Polls one MFP's panel login on a background thread, passes each newly seen account PIN to a
 * print callback, and logs the callback's result. The constructor starts polling at once.
 * StopThread ends the loop by clearing running and waking the wait, and StartThread can start a
 * new thread once the old one has ended.
 */
using System;
using System.Threading;
using PSVCore.Printing;

namespace PSVCore.Models
{
    /// <summary>
    /// Watches one MFP for logins at its panel: every intervalSeconds it reads the account PIN
    /// entered (MfpLoginPjl.GetLoggedInUser); a new PIN is passed to processEvent once, to print
    /// that account's held jobs.
    /// </summary>
    public class DeviceLoginMonitoring
    {
        private string address;
        private SpListeners.ProcessDelegate processEvent;
        private int intervalSeconds;
        private Thread thread;
        private volatile bool running;
        private ManualResetEvent stopEvent = new ManualResetEvent(false);

        public DeviceLoginMonitoring(string address, SpListeners.ProcessDelegate processEvent, int intervalSeconds)
        {
            this.address = address;
            this.processEvent = processEvent;
            this.intervalSeconds = intervalSeconds;
            StartThread();
        }

        public void StartThread()
        {
            // A zero or negative interval turns polling off, and a thread that is still alive is
            // not started a second time.
            if (intervalSeconds <= 0 || (thread != null && thread.IsAlive))
                return;
            running = true;
            // Reset clears a Set left by an earlier StopThread; otherwise every wait in the new
            // loop would return at once.
            stopEvent.Reset();
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void StopThread()
        {
            running = false;
            // Set wakes the thread from its wait, so it leaves the loop without waiting out the
            // interval.
            stopEvent.Set();
        }

        private void Run()
        {
            string lastAccountId = null;
            while (running)
            {
                try
                {
                    string accountId = MfpLoginPjl.GetLoggedInUser(address);
                    if (!string.IsNullOrEmpty(accountId) && accountId != lastAccountId && processEvent != null)
                    {
                        string result = processEvent(null, accountId, address, "Print");
                        TraceUtil.LogMessage("MFP login " + address + ": " + result);
                    }
                    // The last PIN is stored even when it is empty. The same PIN therefore fires
                    // again only after the panel has shown a different or empty value in between;
                    // after an exception the stored PIN stays as it was.
                    lastAccountId = accountId;
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex, "MFP login " + address);
                }
                stopEvent.WaitOne(intervalSeconds * 1000);
            }
        }
    }
}
