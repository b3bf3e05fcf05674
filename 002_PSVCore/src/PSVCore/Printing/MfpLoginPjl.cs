/*
 * Sends PJL commands to printers through TCP9100.PJLWriteRead to read and set the secure-print and
 * login-panel settings, and keeps a shared registry of per-address login monitors guarded by a
 * lock on the type object. Each query sends a short PJL script, parses the reply into a dictionary
 * and reads single values from it. StartLoginWatcher brings the registry in line with a supplied
 * address list by adding monitors for new addresses and stopping and removing those no longer
 * listed. A new monitor receives ProcessEvent's current subscribers and the current interval when
 * it is created. StartMonitoring starts the thread of each registered monitor, and it also runs
 * when the interval changes from zero to a positive value.
 */
using System;
using System.Timers;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using PSVCore.Network;
using PSVCore.Models;

namespace PSVCore.Printing
{
    public class MfpLoginPjl
    {
        /// <summary>
        /// Each DeviceLoginMonitoring gets this delegate's value when it is built, so a handler
        /// added after AddDevice does not reach monitors that already exist.
        /// </summary>
        public static event SpListeners.ProcessDelegate ProcessEvent;
        public static int intervalSeconds
        {
            get { return _intervalSeconds; }
            set 
            {
                // Only a change from 0 to a positive value counts as starting: 0 -> 5 calls
                // StartMonitoring, while 5 -> 10 only stores the value.
                bool starting = _intervalSeconds == 0 && value > 0;
                _intervalSeconds = value;
                if(starting)
                    StartMonitoring(); // if it wasnt running, start now
            }
        }
        /// <summary>
        /// Returns true only when the printer answers and the secure-print value parses as exactly
        /// "ON"; an empty or failed exchange reads as disabled.
        /// </summary>
        public static bool IsSecurePrintEnabled(string address)
        {
            string pjl =
              "@PJL INFO ID\r\n" +
              "@PJL DINQUIRE OKISECUREPRINT\r\n" +
              "@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";
            string response = TCP9100.PJLWriteRead(address, pjl, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
            if(string.IsNullOrEmpty(response))
                return false;
            PJLParser.PjlDictionary dResponse = PJLParser.ParseMultiplePJLCommands(response);
            return dResponse.PjlValue("DINQUIRE OKISECUREPRINT") == "ON";
        }
        /// <summary>
        /// Sets the secure-print default to ON and returns the raw reply without parsing it;
        /// CheckAndConfigureSecurePrint discards it.
        /// </summary>
        public static string EnableSecurePrinting(string address)
        {
            string pjl =
               "@PJL INFO ID\r\n" +
               "@PJL DEFAULT OKISECUREPRINT=ON\r\n" +
               "@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";
            return TCP9100.PJLWriteRead(address, pjl, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
        }
        /// <summary>
        /// Enables secure printing only when the inquiry reports it off, which includes the case
        /// where the printer gave no reply. Either way it then calls
        /// EnsurePrinterConfigurationForSP for this address.
        /// </summary>
        public static void CheckAndConfigureSecurePrint(string address)
        {
            if (!IsSecurePrintEnabled(address))
            {
                EnableSecurePrinting(address);
            }
            PrinterInfo.EnsurePrinterConfigurationForSP(true, address);
        }
        /// <summary>
        /// Returns the PIN of the account currently entered on the panel, or an empty string when
        /// there is no reply. Through LockCpIfNeeded this query can also switch the printer's login
        /// system on.
        /// </summary>
        public static string GetLoggedInUser(string address)
        {
            string pjl =
                "@PJL INFO ID\r\n" +
                "@PJL DINQUIRE OKIJOBACCTPIN\r\n" +
                "@PJL DINQUIRE OKIJOBACCOUNTSYSTEM\r\n" +
                "@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";
            string response = TCP9100.PJLWriteRead(address, pjl, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
            if (string.IsNullOrEmpty(response))
                return string.Empty;
            PJLParser.PjlDictionary dResponse = PJLParser.ParseMultiplePJLCommands(response);

            // if login panel disabled, turn it on and lock it
            LockCpIfNeeded(address, dResponse);

            return dResponse.PjlValue("DINQUIRE OKIJOBACCTPIN");
        }
        /// <summary>
        /// Turns the login system on only when it is not reported as ON and the lock manager says
        /// this address needs a lock, then records the address as locked. Any exception is logged
        /// and swallowed, so GetLoggedInUser still returns the PIN.
        /// </summary>
        private static void LockCpIfNeeded(string address, PJLParser.PjlDictionary dResponse)
        {
            try
            {
                string loginPanelEnabled = dResponse.PjlValue("DINQUIRE OKIJOBACCOUNTSYSTEM");
                if (loginPanelEnabled != "ON" && MFPControlPanelLockPJL.IsCpLockRequired(address))
                {
                    // turn it on
                    string pjl =
                       "@PJL INFO ID\r\n" +
                       "@PJL DEFAULT OKIJOBACCOUNTSYSTEM=ON\r\n" +
                       "@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n"; // response terminator
                    string response = TCP9100.PJLWriteRead(address, pjl, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
                    MFPControlPanelLockPJL.CpLocked(address);
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex, "locking control panel");
            }
        }
        public static void AddDevice(string address)
        {
            // Creates the dictionary on first use and leaves an address that is already present
            // untouched, so calling this again for the same address changes nothing.
            lock (typeof(MfpLoginPjl))
            {
                if (_dAddress2DeviceLogin == null)
                    _dAddress2DeviceLogin = new Dictionary<string, DeviceLoginMonitoring>();
                if (!_dAddress2DeviceLogin.ContainsKey(address))
                {
                    var device = new DeviceLoginMonitoring(address, ProcessEvent, _intervalSeconds);
                    _dAddress2DeviceLogin[address] = device;
                }
            }
        }
        /// <summary>
        /// Example: with registry {A,B} and list {B,C}, C is added and A is stopped and removed,
        /// leaving {B,C}. Duplicates in the list do no harm because AddDevice skips known
        /// addresses.
        /// </summary>
        public static void StartLoginWatcher(List<string> lstMB480Devices)
        {
            // add any new
            Dictionary<string, bool> dMbDevices = new Dictionary<string, bool>();
            foreach (string address in lstMB480Devices)
            {
                AddDevice(address);
                dMbDevices[address] = true;
            }
            // remove any deleted
            if (_dAddress2DeviceLogin != null && _dAddress2DeviceLogin.Keys.Count > 0)
            {
                // The keys are copied into an array first because RemoveDevice changes the
                // dictionary, and changing it while enumerating Keys would throw.
                string[] keys = new string[_dAddress2DeviceLogin.Keys.Count];
                _dAddress2DeviceLogin.Keys.CopyTo(keys, 0);
                foreach (string key in keys)
                {
                    if (!dMbDevices.ContainsKey(key))
                        RemoveDevice(key);
                }
            }
        }
        // returns null of address doesnt exist
        public static DeviceLoginMonitoring GetDevice(string address)
        {
            DeviceLoginMonitoring device;
            lock(typeof(MfpLoginPjl))
            {
                device = ( _dAddress2DeviceLogin != null && _dAddress2DeviceLogin.ContainsKey(address) ) ?
                        _dAddress2DeviceLogin[address]
                        : null;
            }
            return device;
        }
        /// <summary>
        /// Stops the monitor's thread before removing it from the registry; an unknown address is
        /// ignored.
        /// </summary>
        public static void RemoveDevice(string address)
        {
            DeviceLoginMonitoring thisDevice;
            lock (typeof(MfpLoginPjl))
            {
                if (_dAddress2DeviceLogin != null && _dAddress2DeviceLogin.ContainsKey(address))
                {
                    thisDevice = _dAddress2DeviceLogin[address];
                    thisDevice.StopThread();
                    _dAddress2DeviceLogin.Remove(address);
                }
            }
        }
        /// <summary>
        /// Returns without doing anything before the first AddDevice. Otherwise it calls
        /// StartThread on every registered monitor while holding the type lock.
        /// </summary>
        public static void StartMonitoring()
        {
             lock(typeof(MfpLoginPjl))
             {
                if (_dAddress2DeviceLogin == null)
                    return; // no devices yet.
                foreach (DeviceLoginMonitoring device in _dAddress2DeviceLogin.Values)
                    device.StartThread();
             }
        }
        /// <summary>
        /// Each new monitor receives this value, 5 seconds by default. The setter treats a change
        /// away from 0 as the signal to start.
        /// </summary>
        static int _intervalSeconds = 5;
        private static Dictionary<string, DeviceLoginMonitoring> _dAddress2DeviceLogin = null;
    }
}
