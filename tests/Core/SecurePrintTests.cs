using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PSVCore;
using PSVCore.Printing;
using PSVCore.PSVAgent;
using OBTAVEL.Common.PSVAgent;
using Xunit;

namespace Tests.Core
{
    // Secure printing as the agent (009_PSVAgent4s) runs it, on the agent's database that
    // build/web-start.sh makes (DB_NAME + "_agent"): a job sent to a print listener of SpConfig.xml
    // is held (a PrintFile row, the file in the print folder) until its user authenticates (the
    // release call that SpManager.Start hands back); then it goes to the printer, the test's own
    // on 127.0.0.1:9100. An unknown user releases nothing.
    [Collection("Port9100")]
    public class SecurePrintTests
    {
        static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

        [Fact]
        public void HeldJobGoesToThePrinterWhenItsUserAuthenticates()
        {
            string conn = "Driver={MariaDB Unicode};Socket=/run/mysqld/mysqld.sock;database=" + Env("DB_NAME", "psv") + "_agent;User="
                + Env("DB_USER", "psv") + ";Password=" + Env("DB_PASS", "psv") + ";Option=2;";
            string user = "sp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Path.GetTempPath(), user);
            Directory.CreateDirectory(Path.Combine(dir, "Print"));
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            string installLocation = cfg.InstallLocation, printFiles = cfg.PrintFilesLocation;
            var printer = new TcpListener(IPAddress.Loopback, 9100);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            byte[] job = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB\r\n@PJL OKIJOBACCOUNTJOB USERID=\"" + user
                + "\" JOBACCOUNTID=0 JOBNAME=\"Report\"\r\n@PJL COMMENT Device Name: OKI MB480(PCL)\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Epage\f\x1B%-12345X");
            try
            {
                cfg.InstallLocation = dir;
                cfg.PrintFilesLocation = dir + @"\Print";
                PSVAgentEditionOption.DbConnectionString = conn;
                EditionOption.Current = new PSVAgentEditionOption();
                AgentDB.CreateOrUpdateDb();
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
                    DirUserInfo.Db.Insert(pdb, new DirUserInfo { UserName = user, Status = DirUserInfo.Statuses.Active, Created = DateTime.Now });
                File.WriteAllText(Path.Combine(dir, "SpConfig.xml"), "<PsvSpConfig><PrintListener address='127.0.0.1' port='" + port
                    + "' actions='' /><PrintDevice address='127.0.0.1' model='MB480' macAddress='00-11-22-33-44-55' /></PsvSpConfig>");
                SpConfigXml.Load();   // read again when another test read another one first
                var device = new SpConfigXml.PrintDevice { address = "127.0.0.1", model = "MB480" };
                printer.Start();
                Task<byte[]> printed = Task.Run(() =>
                {
                    using (TcpClient c = printer.AcceptTcpClient())
                    using (var got = new MemoryStream())
                    {
                        c.GetStream().CopyTo(got);
                        return got.ToArray();
                    }
                });

                AuthDeviceListener.ProcessDelegate release;
                SpManager.Start(null, new SPPrintDeviceInfo(new Dictionary<string, SpConfigXml.PrintDevice> { { "127.0.0.1", device } }), out release);
                for (int i = 0; ; i++)
                {
                    try
                    {
                        using (var c = new TcpClient("127.0.0.1", int.Parse(port)))
                            c.GetStream().Write(job, 0, job.Length);
                        break;
                    }
                    catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                }
                List<PrintFilesDb.PrintFileJob> held = null;
                for (int i = 0; i < 50 && (held == null || held.Count == 0); i++, Thread.Sleep(100))
                    held = PrintFilesDb.UserModelPrintFiles(user, "MB480");
                Assert.Single(held);
                Assert.True(File.Exists(dir + "/Print/" + held[0].filename.Replace('\\', '/')));
                Assert.False(printed.Wait(500));

                Assert.Equal(AuthDeviceListener.AuthResult.AuthStatus.UserNotFound, release(AuthDevice.DeviceType.WebBrowser, "nobody-" + user, "127.0.0.1").status);
                var result = release(AuthDevice.DeviceType.WebBrowser, user, "127.0.0.1");

                Assert.Equal(AuthDeviceListener.AuthResult.AuthStatus.Success, result.status);
                Assert.Contains("Printed: 1 files", result.message);
                Assert.True(printed.Wait(10000));
                Assert.Equal(job, printed.Result);
                for (int i = 0; i < 50 && PrintFilesDb.UserModelPrintFiles(user, "MB480").Count > 0; i++)
                    Thread.Sleep(100);
                Assert.Equal(user + " printed 127.0.0.1", Row(user));
            }
            finally
            {
                try { SpManager.Stop(); } catch (ApplicationException) { }
                printer.Stop();
                cfg.InstallLocation = installLocation;
                cfg.PrintFilesLocation = printFiles;
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    pdb.DotSql.Delete.Tbl("PrintFile").Where.Fld("UserName").EQ.Val(user).Exec();
                    pdb.DotSql.Delete.Tbl("DirUserInfo").Where.Fld("UserName").EQ.Val(user).Exec();
                }
                EditionOption.Current = new OBTAVEL.Common.PSVEditionOption();   // the program's own edition again, for the tests after this one
                Directory.Delete(dir, true);
            }
        }

        // The listener's addPrintId action rewrites the header into a new file: the other header
        // bytes stay as sent, such as a job name in Latin-1.
        [Fact]
        public void AddedPrintIdKeepsTheHeaderBytes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sp" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            string printFiles = cfg.PrintFilesLocation;
            Encoding latin1 = Encoding.GetEncoding(28591);
            string head = "\x1B%-12345X@PJL JOB NAME=\"Bericht M\xFCller\"\r\n", body = "@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Epage\f";
            try
            {
                cfg.PrintFilesLocation = dir;
                File.WriteAllBytes(Path.Combine(dir, "a.prn"), latin1.GetBytes(head + body));
                PrintQueue.UpdatePrintFile("a.prn", "b.prn", "1234", null, new Dictionary<string, object>());
                Assert.Equal(head.Replace("X@PJL", "X@PJL OKISECURE PASSWORD=1234 PERMANENT=ONCE\r\n@PJL") + body,
                    latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "b.prn"))));
            }
            finally
            {
                cfg.PrintFilesLocation = printFiles;
                Directory.Delete(dir, true);
            }
        }

        static string Row(string user)
        {
            using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.DotSql.Select.Fld("Status").CM.Fld("PrintedToAddress").From.Tbl("PrintFile").Where.Fld("UserName").EQ.Val(user).GetReader();
                return pdb.Read() ? user + " " + pdb.ReadStrE("Status") + " " + pdb.ReadStrE("PrintedToAddress") : null;
            }
        }
    }
}
