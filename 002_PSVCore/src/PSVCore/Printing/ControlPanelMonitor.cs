/*
 * Polls an MFP's control panel login on the listener thread, sends each newly seen PIN to
 * ProcessEvent and records whether the device answered. Stop wakes the wait through StopClient, so
 * the loop checks active without waiting out the interval.
 */
using System;
using System.Net;
using System.Threading;

namespace PSVCore.Printing
{
    /// <summary>
    /// Watches the login at an MFP's control panel: every intervalSeconds it asks the device (PJL
    /// over port 9100) for the account PIN entered; a new PIN goes to ProcessEvent once.
    /// </summary>
    public class ControlPanelMonitor : AuthDeviceListener
    {
        private int _intervalSeconds;
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);

        public ControlPanelMonitor(int intervalSeconds)
        {
            _intervalSeconds = intervalSeconds;
        }

        public override AuthDevice.DeviceType Type
        {
            get { return AuthDevice.DeviceType.ControlPanel; }
        }

        protected override void RunMonitor(IPAddress ipAddr, string name)
        {
            string lastId = null;
            // Reset clears the Set from an earlier Stop, so a restarted monitor waits the full
            // interval again.
            _stopEvent.Reset();
            while (active)
            {
                try
                {
                    string id = MfpLoginPjl.GetLoggedInUser(address);
                    // Every query that succeeds marks the device Responding, even when no PIN is
                    // entered; an exception marks it NotResponding and leaves lastId unchanged.
                    DevStatus = AuthDeviceStatus.Responding;
                    if (!string.IsNullOrEmpty(id) && id != lastId && ProcessEvent != null)
                        ProcessEvent(Type, id, address);
                    lastId = id;
                }
                catch (Exception ex)
                {
                    wError(ex);
                    DevStatus = AuthDeviceStatus.NotResponding;
                }
                _stopEvent.WaitOne(_intervalSeconds * 1000);
            }
            TraceUtil.LogMessage("Control panel thread stopped " + name);
        }

        protected override void StopClient()
        {
            _stopEvent.Set();
        }
    }
}
