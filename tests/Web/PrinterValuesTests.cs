using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Tests.Common;
using Xunit;

namespace Tests.Web
{
    // A printer's values on the running web application: the web service's GetProperties
    // (psv.asmx) names every collected key; with the test's own SNMP agent on 127.0.0.1, a printer
    // added by PrinterForm has its added date (dashboard) from the log of the values it read, and
    // PrinterConfig's Online Status and GroupConfig's paper source read and set its objects;
    // PrinterConfig shows a TopAccess device's contact information from the device's web pages;
    // PrinterForm shows the model name that a mono MFP gives as text.
    public class PrinterValuesTests
    {
        // a usage report counter (844) and a key that the collection numbered itself (negative, VarKey's)
        [Fact]
        public void GetPropertiesListsEveryCollectedKey()
        {
            using (var db = WebSession.Db())
            {
                int p_id = ReportPagesTests.AddPrinter(db, 844, DateTime.Now, "1200", -99999, DateTime.Now, "7");
                try
                {
                    string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                        + "<soap:Body><GetProperties xmlns=\"http://webservice.example/\"><P_ID>" + p_id + "</P_ID></GetProperties></soap:Body></soap:Envelope>";
                    var request = new StringContent(soap, Encoding.UTF8, "text/xml");
                    request.Headers.Add("SOAPAction", "\"http://webservice.example/GetProperties\"");
                    string answer = new HttpClient().PostAsync(new Uri(WebSession.Site, "psv.asmx"), request).Result.Content.ReadAsStringAsync().Result;

                    Assert.DoesNotContain("Error", answer);
                    Assert.Contains("Key=\"844\" Name=\"Total Page Count\" Value=\"1200\"", answer);
                    Assert.Contains("Key=\"-99999\"", answer);
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        static int AddPrinter(PSVCore.ObtavelDatabase db)
        {
            db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
            int p_id = ReportPagesTests.AddPrinter(db);
            db.Update("Printer", new object[] { "Address", "127.0.0.1", "IPaddres", "127.0.0.1", "Protocol", "IP", "MACaddress", "02-50-4E-00-0D-02",
                "Name", "config-test" }).Where.Fld("P_ID").EQ.Int(p_id).Exec();
            return p_id;
        }

        // the on-line state is the maker's object (0 on line), set to 1 for off line
        [Fact]
        public void PrinterConfigShowsAndSetsTheOnlineState()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Int("1.3.6.1.4.1.2001.1.1.1.1.2.30.0", 0);
                int p_id = AddPrinter(db);
                db.Update("Printer", "Name", "config <b>test").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    var form = new Dictionary<string, string> { { "ConfigMode", "4315" } };
                    string page = web.Post("PrinterConfig.aspx?P_ID=" + p_id, form);
                    Assert.Contains("Printer Online Status: Printer ONLINE", page);
                    Assert.Contains("Configure: 127.0.0.1 (Test Model,config &lt;b&gt;test )</H2>", page);
                    form["cmdOffline"] = "Set";
                    Assert.Contains("Printer Online Status: Printer OFFLINE", web.Post("PrinterConfig.aspx?P_ID=" + p_id, form));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // a TopAccess device's contact information (its web pages on port 8080, played here) shows on
        // the properties as the device holds it, an apostrophe too
        [Fact]
        public void PrinterConfigShowsATopAccessContactAsTheDeviceHoldsIt()
        {
            const string address = "127.0.0.196", contact = "Ann's desk";
            var setup = new StringBuilder();
            foreach (string f in ("SELDEPTCODE SELDEPTENFORCE SELEFILING SELCLONINGTOOL STRLOCATION STRCONTINFO STRSERVICEPHONE STRADMINMESS "
                + "STRADMINPASSDUMMY SELENERGYCLEAR SELENERAGYPOWERSAVE SELENAGYPOWEROFF SELDATEYEAR SELDATEMONTH SELDATEDAYS STRTIMEHOUR "
                + "STRTIMEMINUTE SELTIMEZONE SELDATEFORMAT SELDAYLIGHT SELDAYLIGHTOFFSET SELDAYLIGHTSTMONTH SELDAYLIGHTSTWEEK "
                + "SELDAYLIGHTSTDAYOFWEEK STRDAYLIGHTSTHOUR STRDAYLIGHTSTMINITE SELDAYLIGHTENDMONTH SELDAYLIGHTENDWEEK "
                + "SELDAYLIGHTENDDAYOFWEEK STRDAYLIGHTENDHOUR STRDAYLIGHTENDMINITE SELWEBLANGUAGE STRSESSIONTIME").Split(' '))
                setup.Append(f.StartsWith("SEL") && f != "SELDATEDAYS"
                    ? "<SELECT NAME=\"" + f + "\"><option value=" + (f == "SELDATEYEAR" ? "2026" : "0") + " Selected></SELECT>"
                    : "<INPUT TYPE=\"TEXT\" NAME=\"" + f + "\" VALUE=\"" + WebUtility.HtmlEncode(f == "STRCONTINFO" ? contact : "1") + "\">");
            var device = new HttpListener();
            device.Prefixes.Add("http://" + address + ":8080/");
            device.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = device.GetContext();
                        string path = c.Request.Url.AbsolutePath;
                        byte[] body = Encoding.ASCII.GetBytes(path.EndsWith("General/List.htm") ? setup.ToString()
                            : path.EndsWith("SetUserAuthMethod.htm") ? "<SELECT NAME=\"USEAUTHMETH\"><option value=0 Selected></SELECT>"
                                + "<SELECT NAME=\"USEENFORCE\"><option value=0 Selected></SELECT>" : "");
                        c.Response.Headers.Add("Set-Cookie", "SESSID=1; path=/");
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }   // the listener closed
            });
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", new object[] { "Address", address, "Model", "TOSHIBA e-STUDIO" }).Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string page = web.Get("PrinterConfig.aspx?P_ID=" + p_id);
                    Assert.Equal(contact, WebUtility.HtmlDecode(
                        Regex.Match(page, "name='TopAccessContactInformation' value='([^']*)'>").Groups[1].Value));
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    device.Close();
                }
            }
        }

        // the choices of Data/pjl/C9800PJL_variables.txt; tray 1's paper size is its prtInputMediaName;
        // the value applied shows as posted
        [Fact]
        public void PaperSourceOffersChoicesAndAppliesOne()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Str("1.3.6.1.2.1.43.8.2.1.12.1.1", "A4");
                int p_id = AddPrinter(db);
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    Assert.Contains("<select name=key160><option></option><option>A4</option><option>A5</option>",
                        web.Get("GroupConfig.aspx?template=Oki_Paper_Source&GroupP_ID=0&btnSelectGroup=Select"));
                    web.Post("GroupConfig.aspx", new Dictionary<string, string> { { "template", "Oki_Paper_Source" }, { "btnApply", "Apply" },
                        { "P_ID", p_id.ToString() }, { "key160", "LETTER" } });
                    Assert.Equal("LETTER", agent.Text("1.3.6.1.2.1.43.8.2.1.12.1.1"));
                    Assert.Contains(" = A4 &quot;x&quot; &amp; y ... ", web.Post("GroupConfig.aspx", new Dictionary<string, string> { { "template", "Oki_Paper_Source" },
                        { "btnApply", "Apply" }, { "P_ID", p_id.ToString() }, { "key160", "A4 \"x\" & y" } }));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        [Fact]
        public void PrinterAddedByPrinterFormHasItsAddedDate()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Int("1.3.6.1.2.1.43.5.1.1.3.1", 3).Bytes("1.3.6.1.2.1.2.2.1.6.1", 2, 0x50, 0x4E, 0, 0x0D, 1)
                    .Str("1.3.6.1.2.1.25.3.2.1.3.1", "Added Laser A1");
                db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
                web.Get("PrinterForm.aspx?address=127.0.0.1&community=public&cmdAdd=Add");
                int p_id = Convert.ToInt32(db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE [Address] = '127.0.0.1'"));
                try
                {
                    string day = DateTime.Today.ToString("yyyy-MM-dd");
                    Assert.Matches("127\\.0\\.0\\.1, Added Laser A1[^<]*</a>, Added: " + day, web.Get("dashboard.aspx?view=dateAdded&value=" + day));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // a mono MFP added by PrinterForm: the page shows the model name that the device gives as text,
        // and a new printer as saved
        [Fact]
        public void PrinterFormShowsAMonoMfpsModelAsText()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Str("1.3.6.1.4.1.2001.1.1.1.1.1.3530.0", "Laser <b>M2").Bytes("1.3.6.1.2.1.2.2.1.6.1", 2, 0x50, 0x4E, 0, 0x0D, 3);
                db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
                try
                {
                    string page = web.Get("PrinterForm.aspx?address=127.0.0.1&community=public&MonoMFP=on&cmdAdd=Add");
                    Assert.Contains("<li>Model Name: Laser &lt;b&gt;M2<li>", page);
                    Assert.DoesNotContain("Print Already Listed", page);   // a new printer is saved, not "already listed"
                }
                finally
                {
                    object p_id = db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE [Address] = '127.0.0.1'");
                    if (p_id != null) ReportPagesTests.RemovePrinter(db, Convert.ToInt32(p_id));
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // GroupConfig's paper source shows the printer it clones from (its address, model and name) as
        // text, there and in the list of printers
        [Fact]
        public void PaperSourceShowsTheClonedPrinterAsText()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db);
                db.Update("Printer", "Model", "Laser <b>1", "Name", "O'Neil").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string page = web.Get("GroupConfig.aspx?template=Oki_Paper_Source&GroupP_ID=0&btnSelectGroup=Select&sCloneFromPrinterID=" + p_id);
                    Assert.Contains("innerHTML = 'Address: 127.0.0.1; Model: Laser &lt;b&gt;1; Name: O&#39;Neil';", page);
                    Assert.Contains("P_ID=" + p_id + "'>Laser &lt;b&gt;1</a>", page);   // and in the list of printers to choose
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // printers.aspx shows the models and the printers to add to my printers as text; a model chosen
        // shows as chosen
        [Fact]
        public void PrintersShowsModelsAndPrintersAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Model", "Ann's Laser & Co", "Name", "a\"<b>x", "Location", "Floor <u>1").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    Assert.Contains("<option value='" + p_id + "'>report-test-" + p_id + "; Ann&#39;s Laser &amp; Co;a&quot;&lt;b&gt;x;Floor &lt;u&gt;1</option>",
                        web.Get("printers.aspx?mode=add2myprinters"));
                    Assert.Contains("<option value='Ann&#39;s Laser &amp; Co' selected>Ann&#39;s Laser &amp; Co (1)</option>", web.Post("printers.aspx",
                        new Dictionary<string, string> { { "GroupP_ID", "0" }, { "SelectModels", "Ann's Laser & Co" } }));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // the calendar shows the printer of an empty supply and of a maintenance (its address, or its
        // model and name) as text
        [Fact]
        public void CalendarShowsPrintersAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Address", "Floor <u>" + p_id, "Model", "Laser <b>1", "Name", "O'Neil").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                db.Insert("SuppliesStart", "P_ID", p_id, "Key", -844, "DateTime", DateTime.Now, "Value", "1").Exec();
                db.Insert("Maint", "Printer", p_id, "DateTime", DateTime.Now, "Cost", 1).Exec();
                try
                {
                    string page = web.Get("Calendar.aspx?maint=1&suppempty=1"), shown = "(Floor &lt;u&gt;" + p_id + "|Laser &lt;b&gt;1, O&#39;Neil)</A>";
                    Assert.Matches("P_ID=" + p_id + "\">" + shown + " <SPAN Title=\"Supplies Empty\">", page);
                    Assert.Matches("MaintList.aspx\\?P_ID=" + p_id + "\">" + shown, page);
                }
                finally
                {
                    db.ExecSql("DELETE FROM [SuppliesStart] WHERE P_ID = " + p_id);
                    db.ExecSql("DELETE FROM [Maint] WHERE [Printer] = " + p_id);
                    ReportPagesTests.RemovePrinter(db, p_id);
                }
            }
        }
    }
}
