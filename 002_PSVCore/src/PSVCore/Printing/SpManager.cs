/*
 * Runs secure print release as a single static instance. Start creates it, wires logging, hands
 * the authentication handler back to the caller and starts a background thread. That thread builds
 * print listeners and authentication device listeners from SpConfigXml elements. Received print
 * files go to ProcessReceivedPrintFile, which can stamp PINs into the file and queue it to a fixed
 * printer. Authentication events go to ProcessAuthDevice, which resolves the directory user and
 * queues that user's stored files to each configured, responding device. Jobs go to one PrintQueue
 * per printer address, created on first use. Stop halts listeners and then queues, and clears the
 * instance so Start can run again.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Management;


using System.Xml;
using System.Xml.Xsl;
using System.Diagnostics;
using System.Net.Sockets;

using PSVCore.Network;
using PSVCore.PSVAgent;

namespace PSVCore.Printing
{
    public class SpManager : PsvCoreBase
    {
        /// <summary>
        /// Keypad intervals configured in seconds are multiplied by this before being stored; for
        /// example, heartbeatInterval="5" becomes 5000000.
        /// </summary>
        const int MICROSECONDS_PER_SECOND = 1000000;

        // start mutually exclusive members: print device info
        static SPPrintDeviceInfo spDevInfo = null;
        /// <summary>
        /// Guards spDevInfo so that replacing the device info and reading it do not overlap.
        /// </summary>
        static object spDevInfoLock = new Object();

        public static SPPrintDeviceInfo PrintDeviceInfo
        {
            // The getter is private: other code can replace the device info but reads it only
            // through GetPrintDeviceList.
            private get
            {
                SPPrintDeviceInfo pdi = null;
                lock (spDevInfoLock)
                    pdi = spDevInfo;
                return pdi;
            }

            set
            {
                lock (spDevInfoLock)
                    spDevInfo = value;
            }
        }
        // end mutually exclusive members: print device info

        static SpManager spManager = null;

        /// <summary>
        /// This is the background thread that runs StartListeners.
        /// </summary>
        Thread thread = null;

        private SpManager()
        {
        }

        public static void Start(wDelegate w, SPPrintDeviceInfo devInfo, out AuthDeviceListener.ProcessDelegate pDelegate)
        {
            // Only one instance may exist at a time; a second Start without Stop throws.
            if (spManager != null) throw new ApplicationException("Secure Print is already running");
            spManager = new SpManager();

            // Without a caller-supplied sink, event messages go to TraceUtil.LogMessage.
            if (w != null)
                spManager.wEvent += w;
            else
                spManager.wEvent += TraceUtil.LogMessage;

            PrintDeviceInfo = devInfo;

            // The returned delegate lets the caller feed authentication events that no listener
            // here raises into the same handler.
            pDelegate = spManager.ProcessAuthDevice;

            // Listeners start on the new thread, so Start returns before any of them is running.
            spManager.StartThread();
        }

        public static void Stop()
        {
            // Calling Stop when Start was never called, or twice in a row, throws.
            if (spManager == null) throw new ApplicationException("Secure Print is not running");
            spManager.StopListeners();
            spManager = null;
        }

        public static List<SpConfigXml.PrintDevice> GetPrintDeviceList(bool bMustBeOki, bool bMustBeResponding)
        {
            List<SpConfigXml.PrintDevice> lpd = null;

            // Returns null when no device info has been set.
            if (PrintDeviceInfo != null)
                lpd = PrintDeviceInfo.GetPrintDeviceList(bMustBeOki, bMustBeResponding);

            return lpd;
        }


        /// <summary>
        /// These lists are filled on the background thread and walked by StopListeners and
        /// GetStatusXml.
        /// </summary>
        List<AuthDeviceListener> listAuthDevices = new List<AuthDeviceListener>();
        List<PrintListener> listPrintListeners = new List<PrintListener>();

        /// <summary>
        /// Maps a printer address to its queue; PrintQueueForAddress fills it and StopPrinting
        /// stops every entry.
        /// </summary>
        Dictionary<string, PrintQueue> dAddress2PrintQueue = new Dictionary<string, PrintQueue>();

        void StartThread()
        {
            thread = new Thread(StartListeners);
            // As a background thread it does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        void StartListeners()
        {
            // Print listeners are started before authentication devices.
            TryLog("Starting Secure Print...", delegate
            {
                StartPrintListeners();
                StartAuthDevices();
            }
            );
        }

        void StopListeners()
        {
            TryLog("Stopping Secure Print...", delegate
            {
                StopPrintListeners();
                StopAuthDevices();
                // Queues are stopped after the listeners that feed them.
                StopPrinting();
            }
            );
        }

        public static XmlDocument GetStatusXml()
        {
            // Adds one AuthDevice element per authentication listener and one PrintListener
            // element per print listener; timeLastPrintJob is written only after at least one job
            // has been received.
            XmlDocument xd = XmlUtil.NewXmlDocument("SpStatus");

            foreach (AuthDeviceListener listener in spManager.listAuthDevices)
            {
                XmlElement xe = XmlUtil.AddElement(xd, "AuthDevice");
                xe.SetAttribute("type", listener.Type.ToString());
                xe.SetAttribute("address", listener.address);
                xe.SetAttribute("status", listener.DevStatus.ToString());
                xe.SetAttribute("lastUpdate", listener.StatusLastUpdate.ToShortDateString() + " " + listener.StatusLastUpdate.ToLongTimeString());
            }

            foreach (PrintListener listener in spManager.listPrintListeners)
            {
                XmlElement xe = XmlUtil.AddElement(xd, "PrintListener");
                xe.SetAttribute("address", listener.address);
                xe.SetAttribute("port", listener.port.ToString());
                xe.SetAttribute("active", listener.active.ToString());

                xe.SetAttribute("timeStarted", listener.TimeStarted.ToShortDateString() + " " + listener.TimeStarted.ToLongTimeString());
                xe.SetAttribute("printJobsReceived", listener.PrintJobsReceived.ToString());

                if (listener.PrintJobsReceived > 0)
                    xe.SetAttribute("timeLastPrintJob", listener.TimeLastPrintJob.ToShortDateString() + " " + listener.TimeLastPrintJob.ToLongTimeString());
            }

            return xd;
        }

        public static void InitNetworkKeypadInstance(NetworkKeypadMonitor obj, XmlElement xe)
        {
            string s = xe.GetAttribute("port");
            int i;

            // Port defaults to 41 when missing or non-numeric; the other numeric settings keep the
            // monitor's own values when absent or unparsable.
            obj.port = !string.IsNullOrEmpty(s) && int.TryParse(s, out i) ? i : 41;

            s = xe.GetAttribute("heartbeatInterval");
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out i))
                obj.HeartbeatInterval = i * MICROSECONDS_PER_SECOND;

            // Text settings test HasAttribute, so an attribute present but empty still overwrites
            // the default.
            if (xe.HasAttribute("heartbeatMessage"))
                obj.HeartbeatMsg = xe.GetAttribute("heartbeatMessage");

            s = xe.GetAttribute("messageDuration");
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out i))
                obj.MessageInterval = i * MICROSECONDS_PER_SECOND;

            s = xe.GetAttribute("displayRows");
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out i))
                obj.KeyPadDisplayRows = i;

            s = xe.GetAttribute("charsPerRow");
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out i))
                obj.KeyPadDisplayCharsPerRow = i;

            if (xe.HasAttribute("initializeMessage"))
                obj.InitializationMsg = xe.GetAttribute("initializeMessage");

            if (xe.HasAttribute("promptMessage"))
                obj.PromptMsg = xe.GetAttribute("promptMessage");

            if (xe.HasAttribute("prompt"))
                obj.SimplePromptMsg = xe.GetAttribute("prompt");
        }

        void StartAuthDeviceListener(string address, AuthDevice.DeviceType type, XmlElement xe)
        {
            AuthDeviceListener listener = null;

            // Only the keypad is configured from its element; ControlPanelMonitor is built with 5,
            // and unsupported types are logged with nothing started.
            switch (type)
            {
                case AuthDevice.DeviceType.IdCardReader:
                    listener = new NetCardReaderMonitor();
                    break;
                case AuthDevice.DeviceType.IdCardReaderEthernet241:
                    listener = new NetCardReaderMonitor(AuthDevice.DeviceType.IdCardReaderEthernet241);
                    break;
                case AuthDevice.DeviceType.NumericKeypad:
                    listener = new NetworkKeypadMonitor();
                    InitNetworkKeypadInstance((NetworkKeypadMonitor)listener, xe);
                    break;
                case AuthDevice.DeviceType.ControlPanel:
                    listener = new ControlPanelMonitor(5);
                    break;
                default:
                    wLog("Unsupported Type: " + type + " Address: " + address);
                    break;
            }

            if (listener != null)
            {
                listener.address = address;
                listener.wEvent += w;
                // Every listener's authentication events flow into ProcessAuthDevice, and its
                // messages into w.
                listener.ProcessEvent += ProcessAuthDevice;

                // The listener is listed before Start is called, so StopAuthDevices and
                // GetStatusXml include it.
                listAuthDevices.Add(listener);

                listener.Start();
            }
        }

        void StartAuthDevices()
        {
            w("Starting Authentication Devices...");

            // Each of the four config element kinds maps to one device type, and the element's
            // address attribute identifies the device.
            foreach (XmlElement xe in SpConfigXml.EnumElements("CardReader"))
            {
                string ip_address = xe.GetAttribute("address");
                StartAuthDeviceListener(ip_address, AuthDevice.DeviceType.IdCardReader, xe);
            }

            foreach (XmlElement xe in SpConfigXml.EnumElements("CardReaderEthernet241"))
            {
                string ip_address = xe.GetAttribute("address");
                StartAuthDeviceListener(ip_address, AuthDevice.DeviceType.IdCardReaderEthernet241, xe);
            }

            foreach (XmlElement xe in SpConfigXml.EnumElements("NetKeyPad"))
            {
                string ip_address = xe.GetAttribute("address");
                StartAuthDeviceListener(ip_address, AuthDevice.DeviceType.NumericKeypad, xe);
            }

            foreach (XmlElement xe in SpConfigXml.EnumElements("ControlPanel"))
            {
                string ip_address = xe.GetAttribute("address");
                StartAuthDeviceListener(ip_address, AuthDevice.DeviceType.ControlPanel, xe);
            }
        }

        void StopAuthDevices()
        {
            w("Stopping Authentication Devices...");

            foreach (AuthDeviceListener listener in listAuthDevices)
            {
                listener.Stop();
            }
        }

        void wInstLog(string s)
        {
            w(s);
            TraceUtil.InstanceLogTrace(s);
        }

        AuthDeviceListener.AuthResult ProcessAuthDevice(AuthDevice.DeviceType type, string id, string address)
        {
            // The prefix leads the result message; a non-active user changes it to "Inactive: ".
            string success_msg_prefix = "Welcome: ";

            // When SpAuth2Server is set, the event is posted to the server before any local
            // lookup.
            if (PSVAgentConfig.Local.SpAuth2Server)
                TraceUtil.TryLog(delegate { PostAuth2Server(type, id, address); });
            
            // Only card reader ids are written to SpAuthLog.
            if (type == AuthDevice.DeviceType.IdCardReader)  // only log card reads (very busy)
                SpAuthLog.Log(address, id);  // keep an eye on which kiosk id's are coming from

            wInstLog("Process Authentication Type: " + type + " Address: " + address + " Id: " + id);
            DirUserInfo dui = DirUserInfo.Get(type, id);
            // A missing user or empty user name returns UserNotFound and nothing is queued.
            if (dui == null || string.IsNullOrEmpty(dui.UserName))
            {
                wLog("DirUserInfo: auth id->username missing " + id);

                AuthDeviceListener.AuthResult adlrFailed = new AuthDeviceListener.AuthResult();
                adlrFailed.status = AuthDeviceListener.AuthResult.AuthStatus.UserNotFound;
                adlrFailed.message = "Unknown Account";

                return adlrFailed;
            }
            wInstLog("DirUserInfo: username=" + dui.UserName + " source=" + dui.Source + " status=" + dui.Status);

            string device_element_name = AuthDevice.ConfigElement(type);
            int print_file_count = 0;
            string moniker_csv = null;

            // For WebBrowser events the address itself is the printer list; otherwise it is the
            // printDeviceAddresses attribute of the device element with that address. If empty,
            // the result is Success with 0 files.
            string printDeviceAddresses = type == AuthDevice.DeviceType.WebBrowser ? address.Trim() : SpConfigXml.GetElementAttr(device_element_name, "address", address, "printDeviceAddresses");
            if (string.IsNullOrEmpty(printDeviceAddresses))
            {
                wInstLog("SpConfigXml: " + device_element_name + " address->printDevices missing " + address);
            }
            else
            {
                // A user whose status is not Active gets UserInactive and nothing is queued.
                if (dui.Status != DirUserInfo.Statuses.Active)
                {
                    wInstLog("DirUserInfo Status is not Active");
                    success_msg_prefix = "Inactive: ";

                    AuthDeviceListener.AuthResult adlrFailed = new AuthDeviceListener.AuthResult();
                    adlrFailed.status = AuthDeviceListener.AuthResult.AuthStatus.UserInactive;
                    adlrFailed.message = success_msg_prefix + dui.UserName;
                    adlrFailed.dui = dui;

                    return adlrFailed;
                }

                wInstLog("Print to addresses:|" + printDeviceAddresses + "|");
                // The list is comma separated; for "a, ,b" the blank entry is skipped and a and b
                // are tried.
                foreach (string printDeviceAddress in printDeviceAddresses.Split(','))
                {
                    string print_device_address = printDeviceAddress.Trim();
                    if (print_device_address == "") continue;  // ignore problems in csv string

                    string printer_model = SpConfigXml.GetElementAttr("PrintDevice", "address", print_device_address, "model");
                    if (string.IsNullOrEmpty(printer_model))
                    {
                        w("SpConfigXml: PrintDevice address->model missing |" + print_device_address + "|");
                        continue;
                    }
                    // Devices that are not responding or fail IsVelrotroDevice are skipped, and so
                    // are devices without a configured model.
                    if (!ShouldReleasePrintJob(print_device_address))
                    {
                        w("Printer not responding or is non-Oki device: " + print_device_address);
                        continue;
                    }

                    wInstLog("Print files to " + printer_model + " at " + print_device_address + " User: " + dui.UserName);
                    print_file_count += PrintUserFiles(print_device_address, dui.UserName, printer_model);
                    // moniker_csv starts null, so the first model goes in without a comma; models
                    // A then B give "A,B".
                    moniker_csv += (moniker_csv != null ? "," : null) + printer_model;
                }
            }

            AuthDeviceListener.AuthResult adlrSuccess = new AuthDeviceListener.AuthResult();
            adlrSuccess.status = AuthDeviceListener.AuthResult.AuthStatus.Success;
            // For example: "Welcome: user1 Printed: 3 files on A,B at a,b".
            adlrSuccess.message = success_msg_prefix + dui.UserName + " Printed: " + print_file_count + " files on " + moniker_csv + " at " + printDeviceAddresses;
            adlrSuccess.dui = dui;
            return adlrSuccess;
        }

        static void PostAuth2Server(AuthDevice.DeviceType type, string id, string address)
        {
            TraceUtil.LogMessage("SpAuth2Server Type: " + type + " Address: " + address + " Id: " + id);

            string url = PSVAgentConfig.Local.ServerUrl + "/AgentData.aspx";
            string postData = "mode=auth&type=" + type + "&address=" + address + "&id=" + id;

            string sResp = Web.HTTPUtil.PostData(url, "application/x-www-form-urlencoded", postData, null, null);
            TraceUtil.LogMessage("Response: " + sResp);
        }

        int PrintUserFiles(string printerAddress, string userName, string modelName)
        {
            wInstLog("PrintUserFiles: user=" + userName + " model=" + modelName + " address: " + printerAddress);
            int print_file_count = 0;
            // The returned count is the number of jobs queued, not jobs printed; models containing
            // CX3641 use port 9102, others 9100.
            List<PrintFilesDb.PrintFileJob> l = PrintFilesDb.UserModelPrintFiles(userName, modelName);

            if (l.Count > 0)
            {
                foreach (PrintFilesDb.PrintFileJob pj in l)
                {
                    wInstLog("Print: " + pj.filename);

                    // send this to thread to complete task
                    AddPrintJobToPrintQueue(new PrintQueue.PrintJob() { address = printerAddress, filename = pj.filename, id = pj.id, deviceModel = modelName, port = modelName.Contains("CX3641") ? 9102 : 9100 });
                    print_file_count++;
                }
            }

            return print_file_count;
        }

        void AddPrintListener(string address, int port, string actions, string printTo, string deviceModel)
        {
            PrintListener listener = new PrintListener();
            listener.address = address;
            listener.port = port;
            listener.actions = actions;
            listener.printTo = printTo;
            listener.deviceModel = deviceModel;
            // The back reference gives the listener access to this manager.
            listener.spMan = this;

            listener.wEvent += w;
            // Each received file is reported to ProcessReceivedPrintFile with its values
            // dictionary.
            listener.ProcessReceivedPrintFileEvent += ProcessReceivedPrintFile;

            listener.Start();

            listPrintListeners.Add(listener);
        }

        void StartPrintListeners()
        {
            foreach (XmlElement xe in SpConfigXml.EnumElements("PrintListener"))
            {
                string address = xe.GetAttribute("address");
                string port = xe.GetAttribute("port");
                string actions = xe.GetAttribute("actions");
                string printTo = xe.GetAttribute("printTo");
                string deviceModel = xe.GetAttribute("deviceModel");

                int int_port;
                // Elements with a missing or non-numeric port are skipped without a message.
                if (int.TryParse(port, out int_port))
                    AddPrintListener(address, int_port, actions, printTo, deviceModel);
            }
        }

        void StopPrintListeners()
        {
            w("Stopping Print Listeners...");

            foreach (PrintListener listener in listPrintListeners)
            {
                listener.Stop();
            }
        }

        void ProcessReceivedPrintFile(PrintListener listener, Dictionary<string, object> dName2Value)
        {
            try
            {
                string file_name_eprn = (string)dName2Value["FileName"];

                w("Print file: " + file_name_eprn + " received at: " + listener.address + ":" + listener.port);
                
                // With no actions configured, a received file is only logged.
                if (string.IsNullOrEmpty(listener.actions))
                    return;

                // The dictionary must hold Id as int and UserName and FileName as strings; a wrong
                // type throws here and is handled by the catch below.
                int print_file_db_id = (int)dName2Value["Id"];
                string userName = (string)dName2Value["UserName"];
                
                string deviceModel = PrintFileParser.DeviceModel(dName2Value);

                // The CX3641 models don't sleep with JTM Enabled
                if (!deviceModel.Contains("CX3641"))
                    WakeUpPrinter(deviceModel, userName);

                // parse actions
                bool bActionAddPrintId = listener.actions.IndexOf("addPrintId") >= 0;
                // Actions are matched case-sensitively by substring: "addPrintId,print" sets all
                // three flags it names, while "addPrintId" alone does not set print.
                bool bActionAddAccountId = listener.actions.IndexOf("addAccountId") >= 0;
                bool bActionPrint = listener.actions.IndexOf("print") >= 0;

                #region ADD EXTRA INFO

                if (bActionAddPrintId || bActionAddAccountId)
                {
                    // An unknown user throws, so the file is neither updated nor printed.
                    DirUserInfo dui = DirUserInfo.GetByUsername(userName);

                    if (dui == null) throw new ApplicationException("Unknown user: " + userName);

                    w("User: " + userName + " found in " + dui.Source);

                    string print_id = bActionAddPrintId ? dui.PrintId : null;
                    string account_id = bActionAddAccountId ? dui.AccountId : null;

                    // update the filename to use underscore :)
                    string file_name_eprn_up = file_name_eprn.Replace(".prn", "_PINs.prn");

                    // The PIN-stamped copy gets a new name, for example job.prn becomes
                    // job_PINs.prn. The database row is pointed at it and later steps use it;
                    // outside DEBUG the original file is deleted.
                    PrintQueue.UpdatePrintFile(file_name_eprn, file_name_eprn_up, print_id, account_id, dName2Value);
                    PrintFilesDb.UpdateJobFilename(print_file_db_id, file_name_eprn_up);

                    w("Print file is updated with PINs " + file_name_eprn_up);

                    if (!PSVAgentConfig.Local.DEBUG)
                    {
                        string file_path_name_eprn = PSVAgentConfig.Local.PrintFilesLocation + "\\" + file_name_eprn;
                        FileInfo fi = new FileInfo(file_path_name_eprn);
                        fi.Delete();

                        w("Deleted " + file_path_name_eprn);
                    }

                    file_name_eprn = file_name_eprn_up;
                }
                #endregion

                #region PRINT
                // Printing needs both the print action and a printTo address; the port is chosen
                // by model as in PrintUserFiles.
                if (bActionPrint && !string.IsNullOrEmpty(listener.printTo))
                {
                    w(" Print to: " + listener.printTo);

                    AddPrintJobToPrintQueue(new PrintQueue.PrintJob() { address = listener.printTo, filename = file_name_eprn, id = print_file_db_id, deviceModel = deviceModel, port = deviceModel.Contains("CX3641") ? 9102 : 9100 });
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Errors are logged and do not propagate to the listener.
                w("Error: " + ex.Message);
                TraceUtil.LogError(ex);
            }
        }

        void WakeUpPrinter(string deviceModel, string username)
        {
            TraceUtil.TryLog(delegate
            {
                if (string.IsNullOrEmpty(deviceModel)) return;

                // The device woken is the one this user last printed to for this model, which can
                // differ from printTo.
                string wakeUpAddress = PrintFilesDb.FindLastPrintedToAddress(username, deviceModel);

                w("WakeUp: " + deviceModel + " @ " + wakeUpAddress);

                string wakeUpResults = PowerSave.DisablePowerSave(wakeUpAddress, deviceModel);

                w(wakeUpResults);
            });
        }

        private static bool ShouldReleasePrintJob(string address)
        {
            bool shouldRelease = false;
            // Returns false when no device info has been set.
            if (spDevInfo != null)
            {
                lock (spDevInfoLock)
                    shouldRelease = spDevInfo.DeviceIsResponding(address) && spDevInfo.IsVelrotroDevice(address);
            }
            return shouldRelease;
        }

        private PrintQueue PrintQueueForAddress(PrintQueue.PrintJob pj)
        {
            // The first job for an address creates its queue, and later jobs reuse it.
            if (dAddress2PrintQueue.ContainsKey(pj.address))
                return dAddress2PrintQueue[pj.address];

            PrintQueue printQueue = new PrintQueue();
            printQueue.address = pj.address;
            printQueue.wEvent += w;
            dAddress2PrintQueue[pj.address] = printQueue;

            return printQueue;
        }

        private void AddPrintJobToPrintQueue(PrintQueue.PrintJob pj)
        {
            PrintQueue pq = PrintQueueForAddress(pj);
            pq.AddPrintJob(pj);
            // RunPrinting is called after every add.
            pq.RunPrinting();
        }

        private void StopPrinting()
        {
            w("Stopping Printing...");

            foreach (PrintQueue pq in dAddress2PrintQueue.Values)
            {
                pq.Stop();
            }
        }
    }
}
