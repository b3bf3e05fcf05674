using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OBTAVEL.Common;
using OBTAVEL.Web;
using PSVCore;
using Xunit;

namespace Tests.Service
{
    // The engine's periodic jobs as it runs them, outside the web application, on the database that
    // build/web-start.sh made (its settings in the registry): a due schedule, the alerts.
    public class EngineJobsTests
    {
        internal static int ClosedPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static readonly int[] MailKeys = { 670, 671, 2517 };

        // A listener for the test's SMTP server, where the e-mail settings now point; old: the settings that it replaced.
        static TcpListener MailListener(out string[] old)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            old = Array.ConvertAll(MailKeys, k => PsvConfig.Read(k));
            PsvConfig.Save(670, "127.0.0.1");
            PsvConfig.Save(671, "psv@example.test");
            PsvConfig.Save(2517, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            return listener;
        }

        static void PutBack(string[] old)
        {
            for (int i = 0; i < MailKeys.Length; i++)
                PsvConfig.Save(MailKeys[i], old[i]);
        }

        // The mail, each of its parts followed by its text where it is sent in base64
        static string Readable(string mail)
        {
            return string.Concat(Regex.Split(mail, "\r?\n\r?\n").Select(part =>
            {
                try { return part + Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(part, "\\s", ""))); }
                catch (FormatException) { return part; }   // a header, a part in plain text
            }));
        }

        // A due one-time schedule collecting a remote site's data: the site does not answer, and
        // the run (no web response to write to) logs that error under the schedule and its site, as
        // ScheduleLogs.aspx reads it, and the schedule is marked as run.
        [Fact]
        public void DueRemoteSiteScheduleLogsTheSitesError()
        {
            EditionOption.Current = new PSVEditionOption();
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            {
                int rs = db.GetNextID("RemoteSite", "RS_ID"), sc = db.GetNextID("Schedule", "SC_ID");
                db.Insert("RemoteSite", "RS_ID", rs, "Name", "test-site", "Status", 0, "Role", 1, "URL_Server", "127.0.0.1",
                    "URL_PortNumber", ClosedPort(), "URL_VirDir", "", "Protocol", "http", "PublicKey", "").Exec();
                db.Insert("Schedule", "SC_ID", sc, "Type", 2, "DateTime", DateTime.Now.AddMinutes(-1), "Interval", 0, "ActionID", rs, "EmailTo", 0).Exec();
                try
                {
                    SchedEngine.ProcessSchedules();

                    db.GetReader("SELECT * FROM [ActionLog] WHERE [SC_ID] = " + sc);
                    Assert.True(db.Read());
                    Assert.Equal(rs, db.ReadInt0("RS_ID"));
                    Assert.Equal(-1, db.ReadInt0("Status"));
                    Assert.Contains("Connect", db.ReadStrE("Message"));
                    db.GetReader("SELECT * FROM [Schedule] WHERE [SC_ID] = " + sc);
                    Assert.True(db.Read());
                    Assert.NotEqual(DateTime.MinValue, db.ReadDt("LastProcessingFinished"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [ActionLog] WHERE [SC_ID] = " + sc);
                    db.ExecSql("DELETE FROM [Schedule] WHERE [SC_ID] = " + sc);
                    db.ExecSql("DELETE FROM [RemoteSite] WHERE [RS_ID] = " + rs);
                }
            }
        }

        // The data that a site sends to another (PopulateXMLFromDB): each column of a printer's
        // row goes out as an attribute holding its value.
        [Fact]
        public void RemoteSiteDataCarriesEachColumnsValue()
        {
            EditionOption.Current = new PSVEditionOption();
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            using (PSVDB pdb = CommonBase.NewPSVDB())
            {
                int p = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", p, "Type", 0, "Status", 0, "RS_ID", 0, "Address", "site-test-" + p, "Model", "Test Model", "Name", "test").Exec();
                try
                {
                    var xd = new System.Xml.XmlDocument();
                    xd.LoadXml("<Data/>");
                    new DPSVUtility().PopulateXMLFromDB("SELECT [P_ID], [Type], [Model] FROM [Printer] WHERE [P_ID] = " + p, "Printer", ref xd, pdb);
                    Assert.Equal("Test Model", ((System.Xml.XmlElement)xd.DocumentElement.FirstChild).GetAttribute("Model"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [Printer] WHERE [P_ID] = " + p);
                }
            }
        }

        // A due usage report schedule as Schedule.aspx stores it (type 3374, engine counts asked):
        // the engine, signed in to no page, mails the schedule's user the report with the printer's count.
        [Fact]
        public void DueUsageReportScheduleMailsThePrintersCount()
        {
            EditionOption.Current = new PSVEditionOption();
            string[] old;
            TcpListener listener = MailListener(out old);
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            using (var web = new Web.WebSession())
            {
                int p = Web.ReportPagesTests.AddPrinter(db, 1694, DateTime.Now, "424242"), u = db.GetNextID("User", "U_ID"), sc = db.GetNextID("Schedule", "SC_ID");
                db.Insert("User", "U_ID", u, "Type", 0, "Username", "report-test", "Name", "report-test", "Email", "ops@example.test").Exec();
                db.Insert("Schedule", "SC_ID", sc, "Type", 3374, "DateTime", DateTime.Now.AddMinutes(-1), "Interval", 0, "EmailTo", u,
                    "QueryString", "Schedule=true&rs_id=&PG_ID=0&bShowEngineCounts=on").Exec();
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    Task<string> mail = Common.EmailTests.SmtpServer(listener);

                    SchedEngine.ProcessSchedules();

                    Assert.True(mail.Wait(TimeSpan.FromSeconds(30)));
                    string report = Readable(mail.Result);
                    Assert.Contains("report-test-" + p, report);
                    Assert.Contains("424242", report);
                }
                finally
                {
                    listener.Stop();
                    PutBack(old);
                    db.ExecSql("DELETE FROM [ActionLog] WHERE [SC_ID] = " + sc);
                    db.ExecSql("DELETE FROM [Schedule] WHERE [SC_ID] = " + sc);
                    db.ExecSql("DELETE FROM [User] WHERE [U_ID] = " + u);
                    Web.ReportPagesTests.RemovePrinter(db, p);
                    web.Get("Reports.aspx?action=ClearCache");
                }
            }
        }

        // Data forwarding to a mailto: site whose mail server does not answer: the run reports the
        // error and keeps the saved marks, so the same data goes again on the next run.
        [Fact]
        public void DataForwardedByMailThatFailsIsSentAgain()
        {
            EditionOption.Current = new PSVEditionOption();
            string[] old;
            TcpListener listener = MailListener(out old);
            listener.Stop();   // the mail server does not answer
            string url = PsvConfig.SiteDataForwardingURL, site = PsvConfig.LocalSiteName, marks = PsvConfig.Read(DDK.DataLastTimeMsgIdSent);
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            {
                int p = Web.ReportPagesTests.AddPrinter(db, 1694, DateTime.Now, "424242"), last = db.GetNextID("ActionLog", "ID") - 1;
                Dictionary<int, string> config = Web.WebSession.Values(db, "Config");
                try
                {
                    PsvConfig.SiteDataForwardingURL = "mailto:central@example.test";
                    PsvConfig.LocalSiteName = "forward-test";
                    string error;
                    new DataServiceUtil.SendToDataService(null).SendData(out error);

                    Assert.NotEmpty(error);
                    Assert.Equal(marks, PsvConfig.Read(DDK.DataLastTimeMsgIdSent));
                }
                finally
                {
                    PutBack(old);
                    PsvConfig.SiteDataForwardingURL = url;
                    PsvConfig.LocalSiteName = site;
                    PsvConfig.Save(DDK.DataLastTimeMsgIdSent, marks);
                    Web.WebSession.PutBack(db, "Config", config);
                    db.DotSql.Delete.Tbl("ActionLog").Where.Fld("ID").GT.Int(last).Exec();
                    Web.ReportPagesTests.RemovePrinter(db, p);
                }
            }
        }

        // A status alert of AlertForm's default format (0) on an event's status message: the
        // printer showing it goes out in the one e-mail of all printers, to the alert's user.
        [Fact]
        public void StatusAlertOfTheDefaultFormatMailsThePrinter()
        {
            EditionOption.Current = new PSVEditionOption();
            string[] old;
            TcpListener listener = MailListener(out old);
            using (ObtavelDatabase db = EditionOption.NewPsvDatabase())
            {
                int p = db.GetNextID("Printer", "P_ID"), u = db.GetNextID("User", "U_ID"), e = db.GetNextID("Event", "E_ID"), a = db.GetNextID("Alert", "A_ID");
                db.Insert("Printer", "P_ID", p, "Type", 0, "Status", 0, "RS_ID", 0, "Address", "alert-test-" + p, "Model", "Test Model", "Name", "test").Exec();
                db.Insert("User", "U_ID", u, "Type", 0, "Username", "alert-test", "Name", "alert-test", "Email", "ops@example.test").Exec();
                db.Insert("Event", "E_ID", e, "Type", 0, "Key", 287, "Name", "Door " + e, "Severity", 0, "Status", "door open").Exec();
                db.Insert("Alert", "A_ID", a, "U_ID", u, "E_ID", e, "P_ID", p, "RS_ID", 0, "Interval", 0, "Format", 0, "AlertType", 0, "BasedOn", 0).Exec();
                try
                {
                    PSVDataCache.Clear();
                    var d = PSVDataCache.Get();
                    d.GetPrinter(p).dVarValNew = new Dictionary<int, string> { { 1321, "40021" }, { 1322, "Front door open" } };
                    var mails = new ConcurrentQueue<string>();   // each mail that the alerts send, until the listener stops
                    Task.Run(() => { try { while (true) mails.Enqueue(Common.EmailTests.SmtpServer(listener).Result); } catch (AggregateException) { } });

                    new StatusAlerts(d, db).ProcessPeriodicalAlerts(false);

                    string mail = null;   // the one of this alert, by its name
                    for (int i = 0; i < 50 && mail == null; i++, Thread.Sleep(100))
                        mail = mails.FirstOrDefault(m => Regex.IsMatch(m, "^Subject:.*: Door " + e + "\r?$", RegexOptions.Multiline));
                    Assert.NotNull(mail);
                    mail = Readable(mail);
                    Assert.Contains("Address: alert-test-" + p, mail);
                }
                finally
                {
                    listener.Stop();
                    PutBack(old);
                    db.ExecSql("DELETE FROM [AlertEventLog] WHERE [A_ID] = " + a);
                    db.ExecSql("DELETE FROM [Alert] WHERE [A_ID] = " + a);
                    db.ExecSql("DELETE FROM [Event] WHERE [E_ID] = " + e);
                    db.ExecSql("DELETE FROM [User] WHERE [U_ID] = " + u);
                    db.ExecSql("DELETE FROM [Printer] WHERE [P_ID] = " + p);
                    PSVDataCache.Clear();
                }
            }
        }
    }
}
