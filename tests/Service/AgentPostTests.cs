using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using PSVAgent4s;
using PSVCore;
using PSVCore.PSVAgent;
using Tests.Common;
using Xunit;

namespace Tests.Service
{
    // The agent's post to AgentData.aspx (009's Program.PostData), kept by a stand-in server: a
    // Windows print queue of the registry whose printer answers SNMP (the test's agent on
    // 127.0.0.1:161) gives a PjlPrinter element, whose Port (the printer's address) ties the
    // queue to the server's printer, found by the MAC address and model that AgentData reads.
    public class AgentPostTests
    {
        [Fact]
        public void PostTiesItsPrintQueueToItsPrinter()
        {
            const string queue = @"SYSTEM\CurrentControlSet\Control\Print\Printers\AgentPostTest";
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            string serverUrl = cfg.ServerUrl;
            bool windowsLogs = cfg.EnableWindowsLogs, deviceLogs = cfg.EnableDeviceLogs, securePrint = cfg.EnableSecurePrint;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var server = new HttpListener();
            using (new SnmpAgent(161).Str(OID.okiModelName, "Test Laser T1").Str(OID.lexmarkModelName, "").Str(OID.printerManufacturer, "Test")
                .Str(OID.printerDeviceDesc, "Test Laser T1").Bytes(OID.sysMacAddress, 2, 0x50, 0x4E, 0, 0x0A, 7).Bytes(OID.sysMacAddress2, 2, 0x50, 0x4E, 0, 0x0A, 8))
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(queue))
                    k.SetValue("Port", @"\\127.0.0.1\AgentPostTest");
                cfg.ServerUrl = url.TrimEnd('/');
                cfg.EnableWindowsLogs = cfg.EnableDeviceLogs = false;
                server.Prefixes.Add(url);
                server.Start();
                Task<string> posted = Task.Run(() =>
                {
                    HttpListenerContext c = server.GetContext();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("<commands/>");
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                    return body;
                });
                typeof(AgentIpc).Assembly.GetType("PSVAgent4s.Program").GetMethod("PostData", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

                var xd = new XmlDocument();
                xd.LoadXml(ZipUtil.GzDecompressBase64Utf8(posted.Result));
                Assert.NotNull(xd.SelectSingleNode("//PrintQueue[@IP_Address='127.0.0.1']"));
                var printer = (XmlElement)xd.SelectSingleNode("//PjlPrinter[@Port='127.0.0.1']");
                Assert.Equal("IP", printer.GetAttribute("Protocol"));
                Assert.Equal("02-50-4E-00-0A-07", printer.GetAttribute("K" + (int)DDK.__Canon_ModelMacAddressKeyId));
                Assert.Equal("Test Laser T1", printer.GetAttribute("K" + (int)DDK.__Canon_ModelNameKeyId));
            }
            finally
            {
                server.Close();
                Registry.LocalMachine.DeleteSubKey(queue, false);
                cfg.ServerUrl = serverUrl;
                cfg.EnableWindowsLogs = windowsLogs;
                cfg.EnableDeviceLogs = deviceLogs;
                cfg.EnableSecurePrint = securePrint;
            }
        }

        // AgentData.aspx answers the agent of a directory user for whom no quota is set (none by
        // default either) with no quota-exceeded message.
        [Fact]
        public void PostForAUserWithoutQuotaGetsNoQuotaMessage()
        {
            using (ObtavelDatabase db = Tests.Web.WebSession.Db())
            using (var client = new System.Net.Http.HttpClient())
            {
                int id = db.GetNextID("DirUser", "ID");
                db.Insert("DirUser", "ID", id, "UserName", "quota-test", "NTDomainName", "QUOTATEST").Exec();
                try
                {
                    string post = ZipUtil.GzCompressUtf8Base64("<InventoryAgent MachineName='QUOTATEST' MACAddress='02-00-00-00-33-51' Version='4.0' UserName='quota-test' DomainName='QUOTATEST'/>");
                    var xd = new XmlDocument();
                    xd.LoadXml(client.PostAsync(new System.Uri(Tests.Web.WebSession.Site, "AgentData.aspx"), new System.Net.Http.StringContent(post)).Result.Content.ReadAsStringAsync().Result);
                    Assert.Equal("0", xd.DocumentElement.GetAttribute("UsageMono"));
                    Assert.DoesNotContain("Mono ", xd.DocumentElement.GetAttribute("Message"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [DirUser] WHERE ID = " + id);
                    db.ExecSql("DELETE FROM [AgentSite] WHERE MacAddress = '02-00-00-00-33-51'");
                }
            }
        }

        // The agent's poll (PollPrintDevices) sends its Get to each printer while the answers to
        // the earlier ones come in: asked ten thousand times in one cycle, every send goes out and
        // the printer is taken with its model and MAC address.
        [Fact]
        public void PollTakesThePrinterWhileItsAnswersComeInDuringTheNextSends()
        {
            using (new SnmpAgent(161).Str(OID.okiModelName, "Test Laser T1").Str(OID.lexmarkModelName, "").Str(OID.printerManufacturer, "Test")
                .Str(OID.printerDeviceDesc, "Test Laser T1").Bytes(OID.sysMacAddress, 2, 0x50, 0x4E, 0, 0x0A, 7).Bytes(OID.sysMacAddress2, 2, 0x50, 0x4E, 0, 0x0A, 8))
            {
                var printer = SnmpMgrUtil.PollPrintDevices(Enumerable.Repeat("127.0.0.1", 10000).ToList(), 0)["127.0.0.1"];
                Assert.Equal("Test Laser T1", printer.model);
                Assert.Equal("02-50-4E-00-0A-07", printer.macAddress);
            }
        }

        // The post's Windows job logs as AgentData.aspx saves them (WinJobLog.SaveWinJobLog), for a
        // print queue whose printer keeps its own job log: each job is stored.
        [Fact]
        public void WinJobsOfAQueueWhosePrinterKeepsItsOwnLogAreStored()
        {
            EditionOption.Current = new PSVEditionOption();
            int site, p;
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            {
                site = db.GetNextID("AgentSite", "ID");
                p = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", p, "Type", 0, "Status", 0, "RS_ID", 0, "Address", "hw-log-" + p, "Model", "Test Model", "Name", "test").Exec();
                db.Insert("PrintQueue", "ID", db.GetNextID("PrintQueue", "ID"), "AgentSite", site, "Name", "hw-log", "QueueStatus", 0, "P_ID", p).Exec();
                db.Insert("VarVal", "P_ID", p, "Key", (int)ObtavelVar.UseHardwareJobLog, "Value", "true").Exec();
                var xd = new XmlDocument();
                xd.LoadXml("<InventoryAgent><WinJobLog Num='1' DateTime='2026-03-01T10:00:00.0000000' PrinterQueue='hw-log' Pages='2'/>"
                    + "<WinJobLog Num='2' DateTime='2026-03-01T10:05:00.0000000' PrinterQueue='hw-log' Pages='3'/></InventoryAgent>");
                WinJobLog.SaveWinJobLog(db, site, xd, new Dictionary<string, DateTime>());
            }
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            try
            {
                Assert.Equal(2, Convert.ToInt32(db.ExecSqlScalar("SELECT COUNT(*) FROM [WinJobLog] WHERE [AgentSite] = " + site)));
            }
            finally
            {
                db.ExecSql("DELETE FROM [WinJobLog] WHERE [AgentSite] = " + site);
                db.ExecSql("DELETE FROM [PrintQueue] WHERE [AgentSite] = " + site);
                db.ExecSql("DELETE FROM [VarVal] WHERE [P_ID] = " + p);
                db.ExecSql("DELETE FROM [Printer] WHERE [P_ID] = " + p);
            }
        }
    }
}
