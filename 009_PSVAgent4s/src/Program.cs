using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

using PSVCore;
using PSVCore.Printing;
using PSVCore.PSVAgent;
using PSVCore.Remoting;
using PSVCore.Web;
using PSVCore.Windows;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using OBTAVEL.Common.PSVAgent;
using OBTAVEL.Common.PSVAgent.Database;

namespace PSVAgent4s
{
    /// <summary>
    /// The agent's start: writes its settings where its install puts them (PSVAgentConfig), logs
    /// to its data folder, makes its tables, starts secure printing (the print listeners and
    /// device logins of its SpConfig.xml, the MFP logins), answers the web pages on IPC port
    /// PSVAgent4s and, every Interval seconds, refreshes its printers, posts its data to the
    /// server's AgentData.aspx and applies the answer, and deletes the print files left
    /// unprinted, until the process is stopped.
    /// Usage: mono PSVAgent4s.exe install-folder server-url connection-string listener-address
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            cfg.InstallLocation = args[0];
            cfg.ServerUrl = args[1];
            cfg.PrintFilesLocation = args[0] + @"\Print";
            cfg.Interval = 60;   // seconds here: the code names no unit
            cfg.Features = Features.PSV_SERVER_COMM + "," + Features.SECURE_PRINTING;
            string region, edition, version;
            int brand;
            Engine.ReadRegionTxt(args[0] + @"\Data", out region, out brand, out edition, out version);
            cfg.DisplayVersion = version;
            System.IO.Directory.CreateDirectory(cfg.PrintFilesLocation);

            TraceUtil.EnableTrace(cfg.InstallLocation + @"\Data\PSVAgent4sLog.txt", 1000000);
            PSVAgentEditionOption.DbConnectionString = args[2];
            EditionOption.Current = new PSVAgentEditionOption();
            PSVAgentDB.VerifyDBSchemaVersion();
            AgentDB.CreateOrUpdateDb();

            // SpConfig.xml: the first start puts a print listener (port 9100, jobs held) at the
            // address given
            if (!SpConfigXml.EnumPrintListeners().Any())
                SpConfigXml.SavePrintListener(args[3], "9100", "", "");
            TraceUtil.TryLog(delegate { TraceUtil.LogMessage(SpConfigXml.UpdatePrintDevicesFromServer()); });
            // a printer that does not answer (or whose name does not resolve) leaves the list empty
            // until the next refresh, as the periodic refresh below does
            SPPrintDeviceInfo devices = new SPPrintDeviceInfo(new Dictionary<string, SpConfigXml.PrintDevice>());
            TraceUtil.TryLog(delegate { devices = PrintDevices(); });
            SpManager.Start(null, devices, out _);
            // its print service listener takes this machine's address (LocalHostAddress): not at
            // port 9100, which a printer on this machine answers
            new SpListeners { serverPort = SpListeners.serverPortMin + 1 }.EnsureListenerIsRunning();

            IpcListener.MessageReceived += AgentIpc.MessageReceived;
            IpcListener.Start("PSVAgent4s");
            TraceUtil.LogMessage("PSVAgent4s started: server " + cfg.ServerUrl);

            PrintFileManager printFiles = new PrintFileManager();
            while (true)
            {
                DateTime dtNext = DateTime.Now.AddSeconds(cfg.Interval);
                TraceUtil.TryLog(delegate
                {
                    TraceUtil.LogMessage(SpConfigXml.UpdatePrintDevicesFromServer());
                    SpManager.PrintDeviceInfo = PrintDevices();
                });
                TraceUtil.TryLog(PostData);
                printFiles.StartDeleteUnprintedFilesThread((int)cfg.StorageInterval * 60);
                TimeSpan tsWait = dtNext - DateTime.Now;
                if (tsWait > TimeSpan.Zero)
                    Thread.Sleep(tsWait);
            }
        }

        /// <summary>
        /// The printers of SpConfig.xml that answer SNMP, with their model and MAC address.
        /// </summary>
        static SPPrintDeviceInfo PrintDevices()
        {
            return new SPPrintDeviceInfo(SnmpMgrUtil.PollPrintDevices(SpConfigXml.EnumPrintDevices().Select(pd => pd.address).ToList(), 0));
        }

        /// <summary>
        /// Posts what AgentData.aspx reads (WinJobLog.GetAgentSiteID, RespondCommands): this
        /// machine, its print queues and their printers, the printed jobs of its event log and the
        /// device job logs of its database, gzipped, as DataServiceUtil posts; applies the switches
        /// and the secure print data (printers, users) of the answer.
        /// </summary>
        static void PostData()
        {
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            XmlDocument xd = XmlUtil.NewXmlDocument("InventoryAgent");
            VelrotroPjlDevice.AppendSiteAttributes(xd, WMIutil.GetCompId(), Environment.MachineName, cfg.DisplayVersion, PSVCore.Network.Util.LocalHostAddress().ToString());
            xd.DocumentElement.SetAttribute("SecurePrintEnabled", cfg.EnableSecurePrint ? "true" : "false");
            WinPrintQueues.AddPrintQueuesToXml(xd);
            // the printers of its print queues (PjlPrinter: Port, their address, ties a queue to a
            // printer of the server, found by the MAC address and model that SNMP answers)
            foreach (var pd in SnmpMgrUtil.PollPrintDevices(PQDPSetup.EnumNetworkPrinters().Select(pq => pq[PQDPSetup.sQueueIpAddress]).Distinct().ToList(), 0).Values)
            {
                NetworkPJLComm comm = new NetworkPJLComm(pd.address, pd.model, string.Empty);
                comm.dProperties[(int)DDK.__Canon_ModelMacAddressKeyId] = pd.macAddress;
                comm.dProperties[(int)DDK.__Canon_ModelNameKeyId] = pd.model;
                VelrotroPjlDevice.AppendDeviceLogs(xd, PJLPrinterUtilBase.CheckAgnentConfigAndGetPJLPrinterData(comm, cfg.EnableDeviceLogs), comm, false);
            }
            if (cfg.EnableWindowsLogs)
                WinJobLogs.AddJobLogs(xd);
            if (cfg.EnableDeviceLogs)
                AgentDataExport.ExportToXml(xd);

            string sAnswer = HTTPUtil.PostData(cfg.ServerUrl + "/AgentData.aspx", "text/custom", ZipUtil.GzCompressUtf8Base64(xd.OuterXml));
            XmlDocument xdAnswer = new XmlDocument();
            xdAnswer.LoadXml(sAnswer);
            if (xdAnswer.DocumentElement.HasAttribute("Error"))
                throw new ApplicationException(xdAnswer.DocumentElement.GetAttribute("Error"));
            cfg.EnableSecurePrint = xdAnswer.DocumentElement.GetAttribute("EnableSecurePrint") == "true";
            cfg.EnableWindowsLogs = xdAnswer.DocumentElement.GetAttribute("EnableWindowsLogs") == "true";
            cfg.EnableDeviceLogs = xdAnswer.DocumentElement.GetAttribute("EnableDeviceLogs") == "true";
            SecurePrintUsers.SaveSecurePrintData(xdAnswer);
            TraceUtil.LogMessage("Data posted: " + xd.DocumentElement.SelectNodes("*").Count + " items; answer: " + sAnswer.Length + " characters");
        }
    }
}
