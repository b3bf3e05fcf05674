using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests.Web
{
    // Pages that stand on the data dictionary's keys, on the running web application (WEB_URL, as
    // WebStartTests): the help's topics (help ids, language 8), GroupConfig's paper source (the
    // trays' keys), the usage report (its white and clear supplies' variables), pjldata's printer
    // save (model and serial by their PJL names, language 2) and the alert codes that EventAdd offers.
    public class DictionaryPagesTests
    {
        static readonly string Stamp = (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000).ToString();

        [Fact]
        public void HelpShowsATopicForEachMenuPage()
        {
            using (var web = new WebSession())
            {
                string tree = web.Get("Help2.aspx");
                Assert.Contains("hid=Discovery\">Discovery</a>", tree);
                Assert.Contains("hid=StatusCodes\">Status Codes</a>", tree);
                Assert.Contains("hid=PrintHelp\">Print Help</a>", tree);     // a topic whose page walks its sub-keys
                Assert.DoesNotContain("Help topic not found", web.Get("Help2.aspx?hid=Discovery"));
            }
        }

        [Fact]
        public void PaperSourceShowsEachTray()
        {
            using (var web = new WebSession())
            {
                string page = web.Post("GroupConfig.aspx", new Dictionary<string, string>
                    { { "template", "Oki_Paper_Source" }, { "GroupP_ID", "0" }, { "btnSelectGroup", "Select Printers" } });
                Assert.Contains("<td>Tray 1</td><td><select name=key160>", page);
                Assert.Contains("<td>Tray 6</td><td><select name=key1089>", page);
            }
        }

        [Fact]
        public void UsageReportRunsWithItsWhiteAndClearSupplies()
        {
            using (var web = new WebSession())
            {
                string csv = web.Get("UsageReport.aspx?PG_ID=0&format=csvText&cmdReport=Show");
                Assert.StartsWith("Address,Date/Time,Model Name,Serial Number,", csv.TrimStart());
                Assert.Contains(",White Toner,Clear Toner,", csv);
            }
        }

        // an assistant's post: the printer is saved with the model and serial it names; without
        // a model it is refused
        [Fact]
        public void PjlDataSavesThePrinterByItsModelAndSerial()
        {
            string address = "pjl-test-" + Stamp;
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                try
                {
                    Assert.Contains("Error: Model missing", web.Post("pjldata.aspx", new Dictionary<string, string>
                        { { "mode", "parsexml" }, { "address", address }, { "xmldata", "<pjl><var name=\"PRINTERSERIALNUMBER\" value=\"SN" + Stamp + "\"/></pjl>" } }));
                    web.Post("pjldata.aspx", new Dictionary<string, string> { { "mode", "parsexml" }, { "address", address },
                        { "xmldata", "<pjl><var name=\"ID\" value=\"Test PJL\"/><var name=\"PRINTERSERIALNUMBER\" value=\"SN" + Stamp + "\"/></pjl>" } });
                    string where = " FROM [Printer] WHERE [Address] = '" + address + "'";
                    Assert.Equal("Test PJL", Convert.ToString(db.ExecSqlScalar("SELECT [Model]" + where)));
                    Assert.Equal("SN" + Stamp, Convert.ToString(db.ExecSqlScalar("SELECT [SerialNumber]" + where)));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [VarVal] WHERE [P_ID] IN (SELECT [P_ID] FROM [Printer] WHERE [Address] = '" + address + "')");
                    db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '" + address + "'");
                }
            }
        }

        // the pages that the code links to by their key (language 1): AlertList's buttons, and the
        // password form, where the login sends on for its key and the config menu links
        [Fact]
        public void KeysLinkToTheirPages()
        {
            using (var web = new WebSession())
            {
                string page = web.Get("AlertList.aspx");
                Assert.Contains("<a href='PViews.aspx?View=756'>Select Properties For Email</a>", page);
                Assert.Contains("<a href='Status.aspx'>Status Monitor</a>", page);
                Assert.Contains("<a href='DataAlerts.aspx?status=true&alerts=true'>Process Alerts Now</a>", page);
                Assert.Contains("top.document.location='PasswordForm.aspx'", web.Post("LoginForm.aspx", new Dictionary<string, string>
                    { { "username", "admin" }, { "password", "password" }, { "submit", "Login" }, { "redir", "1079" }, { "mode", "" } }));
                Assert.Contains("<a href='PasswordForm.aspx'>Change Password</a>", web.Get("intro.aspx?menu=config"));
            }
        }

        // the alert codes (key 9260) are the status codes: a printer's (door open) and a supply's
        // that the collected values set (magenta toner low), which an event may then watch
        [Fact]
        public void EventAddOffersTheStatusAndSupplyCodes()
        {
            using (var web = new WebSession())
            {
                string page = web.Get("EventAdd.aspx");
                Assert.Contains("name='codes' value='40021'", page);
                Assert.Contains("name='codes' value='1643'", page);
                Assert.Contains("<option value='3'>Error</option>", page);     // the severities (key 9625)
            }
        }

        // the usage report posted to a service shows the service's address and its answer as text
        [Fact]
        public void UsageReportPostShowsTheAddressAndAnswerAsText()
        {
            int port = Service.EngineJobsTests.ClosedPort();
            using (var service = new HttpListener())
            using (var web = new WebSession())
            {
                service.Prefixes.Add("http://127.0.0.1:" + port + "/");
                service.Start();
                Task.Run(() =>
                {
                    HttpListenerContext c = service.GetContext();
                    new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("Saved 2 rows <ok> & done");
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                });
                string page = web.Get("UsageReport.aspx?PG_ID=0&cmdPsvServicePost=Send+Data&PsvServiceDataUrl="
                    + Uri.EscapeDataString("http://127.0.0.1:" + port + "/usage?a=1&b=2"));
                Assert.Contains(" http://127.0.0.1:" + port + "/usage?a=1&amp;b=2", page);
                Assert.Contains(": Saved 2 rows &lt;ok&gt; &amp; done", page);
            }
        }
    }
}
