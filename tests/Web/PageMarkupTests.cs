using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PSVCore;
using Xunit;

namespace Tests.Web
{
    // Pages whose markup, address or client script must let a browser reach their code, on the
    // running web application: what a click or post there starts.
    public class PageMarkupTests
    {
        static string Value(string page, string name) => Regex.Match(page, "name=\"" + name + "\" [^>]*value=[\"']([^\"']*)[\"']").Groups[1].Value;

        // Style: "Classic" is one of the two header styles and is saved. PViews: the field order
        // posted in SelKeys (as its script sends it) is saved and the printer list shows it.
        [Fact]
        public void StyleSavesClassicAndFieldViewsSaveTheirOrder()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                string style = web.Get("Style.aspx");
                Assert.Contains("name=\"header\" value=\"RadioButton2\"", style);
                web.PostBack("Style.aspx", style, new Dictionary<string, string> { { "header", "RadioButton2" }, { "Button1", "Save" } });
                Assert.Contains("value=\"RadioButton2\" checked=\"checked\"", web.Get("Style.aspx"));

                int p_id = ReportPagesTests.AddPrinter(db);
                object fields = db.ExecSqlScalar("SELECT [Customize] FROM [User] WHERE U_ID = 2");   // admin's printer list fields
                try
                {
                    string views = web.Get("PViews.aspx");
                    Assert.Contains("id=\"SelKeys\"", views);
                    Assert.Contains("Saved!", web.PostBack("PViews.aspx", views, new Dictionary<string, string> { { "SelKeys", "126,450" } }));
                    web.Get("Reports.aspx?action=ClearCache");
                    string list = web.Get("printers.aspx");
                    Assert.InRange(list.IndexOf("SortBy('126'"), 0, list.IndexOf("SortBy('450'"));
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    db.Update("User", "Customize", fields is DBNull ? null : fields).Where.Fld("U_ID").EQ.Int(2).Exec();
                }
            }
        }

        // SmartConfig's tabs link to SmartConfig.aspx, where it is served.
        [Fact]
        public void SmartConfigTabsOpen()
        {
            using (var web = new WebSession())
            {
                Assert.Contains("SmartConfig.aspx?mode=3", web.Get("SmartConfig.aspx?mode=1"));
                Assert.Contains("name=\"FromDate\"", web.Get("SmartConfig.aspx?mode=3"));
                Assert.EndsWith("/SmartConfig.aspx", web.Last.AbsolutePath);
            }
        }

        // SmartConfig's logs show a logged address (one the user typed) as it was logged, in its link too.
        [Fact]
        public void SmartConfigLogsShowTheAddressAsLogged()
        {
            string address = "10.0.0.9'" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                db.Insert("SmartConfigLog", "DateTime", DateTime.Now, "User", "admin", "Operation", "Configured to new user entered IP address", "Status", "Fail", "P_ID", 0, "IPAddress", address).Exec();
                try
                {
                    string logs = web.Post("SmartConfig.aspx", new Dictionary<string, string>
                    {
                        { "mode", "3" }, { "show", "logs" }, { "FromDate", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") }, { "ToDate", DateTime.Today.ToString("yyyy-MM-dd") },
                    });
                    var m = Regex.Match(logs, "href='http://([^']*) '[^>]*>([^<]*)</a>");
                    Assert.Equal(address, WebUtility.HtmlDecode(m.Groups[1].Value));
                    Assert.Equal(address, WebUtility.HtmlDecode(m.Groups[2].Value));
                }
                finally
                {
                    db.DotSql.Delete.Tbl("SmartConfigLog").Where.Fld("IPAddress").EQ.Val(address).Exec();
                }
            }
        }

        // A report's "Schedule Logs" button (Distrib.aspx?mode=logs&actiontype=5) shows the logs
        // of that action type only.
        [Fact]
        public void ScheduleLogsButtonShowsItsActionType()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int id = db.GetNextID("ActionLog", "ID");
                db.Insert("ActionLog", "ID", id, "Started", DateTime.Now, "DateTime", DateTime.Now, "RS_ID", 0, "SC_ID", 0, "Type", 5, "Status", 1, "Message", "usage " + tag).Exec();
                db.Insert("ActionLog", "ID", id + 1, "Started", DateTime.Now, "DateTime", DateTime.Now, "RS_ID", 0, "SC_ID", 0, "Type", 4, "Status", 1, "Message", "counters " + tag).Exec();
                try
                {
                    string form = web.Get("Distrib.aspx?mode=logs&actiontype=5");
                    Assert.Contains("<OPTION VALUE=\"5\" selected >", form);
                    string logs = web.Post("ScheduleLogs.aspx", new Dictionary<string, string>
                    {
                        { "mode", "logs" }, { "filter", "" }, { "FromDate", Value(form, "FromDate") }, { "ToDate", "" }, { "actiontype", "5" }, { "showlogs", "Show" },
                    });
                    Assert.Contains("usage " + tag, logs);
                    Assert.DoesNotContain("counters " + tag, logs);
                }
                finally
                {
                    db.ExecSql("DELETE FROM [ActionLog] WHERE ID IN (" + id + ", " + (id + 1) + ")");
                }
            }
        }

        // PrinterImport's interactive import: the file is previewed, then its Import button posts
        // the preview back; gives the page after the import, and the preview.
        static string Import(WebSession web, string file, byte[] csv, out string preview)
        {
            string page = web.Get("PrinterImport.aspx");
            var fields = new Dictionary<string, string>
            {
                { "ImportMode", "RadInteractive" }, { "group", "0" }, { "format", "utf-8" },
                { "cboDelimiter", Regex.Match(page, "name=\"cboDelimiter\"[^>]*>\\s*<option value=\"([^\"]*)\"").Groups[1].Value },
                { "btnPreview", Value(page, "btnPreview") },
            };
            preview = web.PostBack("PrinterImport.aspx", page, fields, Tuple.Create("MyFile", file, csv));
            fields.Remove("btnPreview");
            fields["btnUpload"] = Value(preview, "btnUpload");
            return web.PostBack("PrinterImport.aspx", preview, fields, Tuple.Create("MyFile", "", new byte[0]));
        }

        // PrinterImport: a two-printer CSV is previewed, then its Import button starts the import
        // of the previewed file. The import's settings and its run's log go again at the end.
        [Fact]
        public void PreviewedCsvIsImported()
        {
            string file = "import" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv";
            Dictionary<int, string> config;
            int last;
            using (var db = WebSession.Db())
            {
                config = WebSession.Values(db, "Config");
                last = db.GetNextID("ActionLog", "ID") - 1;
            }
            using (var web = new WebSession())
            try
            {
                string import = Import(web, file, Encoding.UTF8.GetBytes("Address,Cost Center\r\n127.0.0.1,CC-1\r\n127.0.0.2,CC-2\r\n"), out string preview);
                Assert.Contains("<td>127.0.0.2</td><td>CC-2</td>", preview);
                Assert.Contains(" &nbsp; " + file, import);   // ProcessInput: import started, file ...
            }
            finally
            {
                using (var db = WebSession.Db())
                {
                    WebSession.PutBack(db, "Config", config);
                    db.ExecSql("DELETE FROM [ActionLog] WHERE [Type] = 1 AND [ID] > " + last);
                }
            }
        }

        // PrinterImport: a subnet row (IP range) whose trailing empty cells are left out is imported
        // and shown with its other cells empty.
        [Fact]
        public void ShortSubnetRowIsImported()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                Dictionary<int, string> config = WebSession.Values(db, "Config");
                try
                {
                    string import = Import(web, "subnets.csv", Encoding.UTF8.GetBytes("IP range,Cost Center\r\n127.0.9.1-9\r\n"), out _);
                    Assert.Contains("<td>127.0.9.1</td><td>127.0.9.9</td><td>127.0.9.1-9</td><td></td></tr>", import);
                }
                finally
                {
                    db.DotSql.Delete.Tbl("Subnet").Where.Fld("Address").EQ.Val("127.0.9.1").Exec();
                    db.DotSql.Delete.Tbl("Printer").Where.Fld("Type").EQ.Int(1).And.Fld("Name").EQ.Val("127.0.9.1-9").Exec();
                    WebSession.PutBack(db, "Config", config);
                }
            }
        }

        // PrinterImport: Scheduled is chosen in the same choice as Interactive (its click posts the
        // page back), which then takes the file's path on the server and saves it for the scheduled
        // discovery; a path to no file is refused, and so is the path posted from another host.
        [Fact]
        public void ScheduledImportSavesItsFilePath()
        {
            string csv = Path.Combine(Path.GetTempPath(), "import" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv");
            File.WriteAllText(csv, "Address\r\n127.0.0.1\r\n");
            Dictionary<int, string> config;
            using (var db = WebSession.Db())
                config = WebSession.Values(db, "Config");
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            try
            {
                string page = web.Get("PrinterImport.aspx");
                Assert.Contains("name=\"ImportMode\" value=\"RadScheduled\"", page);
                var fields = new Dictionary<string, string> { { "__EVENTTARGET", "RadScheduled" }, { "ImportMode", "RadScheduled" }, { "group", "0" }, { "format", "utf-8" } };
                page = web.PostBack("PrinterImport.aspx", page, fields, Tuple.Create("MyFile", "", new byte[0]));
                fields["__EVENTTARGET"] = "";
                fields["btnUpload"] = Value(page, "btnUpload");
                fields["txtFilePath"] = csv + ".none";
                Assert.Contains("File does not exist", web.PostBack("PrinterImport.aspx", page, fields));
                fields["txtFilePath"] = csv;
                web.PostBack("PrinterImport.aspx", page, fields, from: "127.0.0.2");   // not the server's own address
                Assert.NotEqual(csv, db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 4433"));
                web.PostBack("PrinterImport.aspx", page, fields);
                Assert.Equal(csv, db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 4433"));
            }
            finally
            {
                WebSession.PutBack(db, "Config", config);   // the file's path (4433) and the import's settings
                File.Delete(csv);
            }
        }

        // PrinterGroupEdit's "Upload New Map" opens UploadForm for the group, which saves the
        // picture among the maps the group can take.
        [Fact]
        public void UploadNewMapUploadsAMap()
        {
            string map = "map" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", p_id, "Type", 1, "Status", 0, "RS_ID", 0, "Name", "map test").Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", p_id).Exec();
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    string upload = Regex.Match(web.Get("PrinterGroupEdit.aspx?P_ID=" + p_id), "function Upload\\(\\)\\{ document.location.href='([^']*)'").Groups[1].Value;
                    Assert.Equal("UploadForm.aspx?P_ID=" + p_id, upload);
                    web.PostBack(upload, web.Get(upload), new Dictionary<string, string> { { "Upload", "Upload" } }, Tuple.Create("MyFile", map, new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
                    Assert.Equal("?count=1&P_ID=" + p_id, web.Last.Query);
                    Assert.Contains("<option>" + map + "</option>", web.Get("PrinterGroupEdit.aspx?P_ID=" + p_id));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID = " + p_id);
                    db.ExecSql("DELETE FROM [Printer] WHERE P_ID = " + p_id);
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "003_OBTAVELWeb", "www", "maps", map));
                }
            }
        }

        // FilePrint: an uploaded file is saved in the data directory's printing folder, and its
        // name is shown as it is.
        [Fact]
        public void FilePrintShowsTheUploadedFileName()
        {
            string name = "a<b>x" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".prn";
            string saved = Path.Combine(OBTAVEL.Common.PsvConfig.DataDirectory, "printing", name);
            using (var web = new WebSession())
            try
            {
                string page = web.PostBack("FilePrint.aspx", web.Get("FilePrint.aspx"), new Dictionary<string, string> { { "Upload", "Upload" } }, Tuple.Create("File1", name, new byte[] { 0x41 }));
                Assert.Contains("<li><b>" + name.Replace("<", "&lt;").Replace(">", "&gt;") + "</b>", page);
                Assert.True(File.Exists(saved));
            }
            finally
            {
                File.Delete(saved);
            }
        }

        // Drivers lists each driver of its list (drivers.xml, as its update saves it) as text,
        // linked to its file.
        [Fact]
        public void DriversListShowsTheDriversAsText()
        {
            string list = Path.Combine(OBTAVEL.Common.PsvConfig.DataDirectory, "drivers.xml"), before = File.ReadAllText(list);
            File.WriteAllText(list, "<data><item Products='M1' OS='Windows XP' Languages1='English' FilePath1='ftp://ftp.example.test/pub/O&apos;Neil.exe' Description1='a&quot;&lt;b&gt;x'/></data>");
            using (var web = new WebSession())
            try
            {
                string page = web.Get("Drivers.aspx?os=All&language=All");
                Assert.Contains("href='" + WebUtility.HtmlEncode("ftp://ftp.example.test/pub/O'Neil.exe") + "'>", page);
                Assert.Contains(">" + WebUtility.HtmlEncode("a\"<b>x") + "</a>", page);
            }
            finally
            {
                File.WriteAllText(list, before);
            }
        }

        // PrinterEdit shows the printer's name, location and contact (from the device or a save) as
        // text, the location on its delete page too.
        [Fact]
        public void PrinterEditShowsTheNameLocationAndContactAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Name", "a\"<b>x", "Location", "Floor <u>1", "Contact", "Ann & <i>Bob").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string page = web.Get("PrinterEdit.aspx?P_ID=" + p_id);
                    Assert.Contains("<td>" + WebUtility.HtmlEncode("a\"<b>x") + "</td>", page);
                    Assert.Contains("<td>Floor &lt;u&gt;1</td>", page);
                    Assert.Contains("<td>Ann &amp; &lt;i&gt;Bob</td>", page);
                    Assert.Contains("<td>Floor &lt;u&gt;1</td>", web.Get("PrinterEdit.aspx?mode=DeleteFromDatabase&P_ID=" + p_id));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // Attr shows the printer's alias, location and contact (from the device or a save) as text,
        // on the printer's page and in the list of all, and an attribute's value in its changes log.
        [Fact]
        public void AttrShowsThePrintersValuesAsText()
        {
            string name = "a\"<b>x", location = "O'Neil <i>2", contact = "c&<u>3", asset = "A<s>4";
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db, 1352, DateTime.Now, asset);
                db.Update("Printer", "Name", name, "Location", location, "Contact", contact).Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string page = web.Get("Attr.aspx?P_ID=" + p_id);
                    foreach (string value in new[] { name, location, contact })
                        Assert.Contains("<td>" + WebUtility.HtmlEncode(value) + "</td>", page);
                    Assert.Contains("<td bgcolor='#f6f6f6'>" + WebUtility.HtmlEncode(name) + "</td>", web.Get("Attr.aspx?mode=listall&format=web"));
                    Assert.Contains(" : " + WebUtility.HtmlEncode(asset), web.Get("Attr.aspx?mode=log&P_ID=" + p_id));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        // CalendarForm offers an uploaded picture whose name has an apostrophe by its name (choice,
        // picture, title), and its delete link deletes it.
        [Fact]
        public void CalendarOffersAPictureByItsName()
        {
            string image = "O'Neil " + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "003_OBTAVELWeb", "www", "calimg", image);
            using (var web = new WebSession())
            try
            {
                web.PostBack("CalendarUpload.aspx", web.Get("CalendarUpload.aspx"), new Dictionary<string, string> { { "__EVENTTARGET", "Button1" } }, Tuple.Create("File1", image, new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
                string form = web.Get("CalendarForm.aspx");
                var m = Regex.Match(form, "name='calimage' value=\"(O[^\"]*)\"></td><td align='center'><b><img src='calimg/([^']*)' title='([^']*)'.*?<a href=\"([^\"]*)\"");
                Assert.Equal(new[] { image, image, image }, new[] { 1, 2, 3 }.Select(i => WebUtility.HtmlDecode(m.Groups[i].Value)));
                web.Get(WebUtility.HtmlDecode(m.Groups[4].Value));
                Assert.False(File.Exists(saved));
            }
            finally
            {
                File.Delete(saved);
            }
        }

        // PrinterGroupEdit's form posts back the page it was opened from (linkfrom, where its
        // delete returns) as given.
        [Fact]
        public void GroupFormKeepsItsLinkFrom()
        {
            using (var web = new WebSession())
            {
                string form = web.Get("PrinterGroupEdit.aspx?mode=addgroup&ParentP_ID=0&linkfrom=" + Uri.EscapeDataString("disc'overy"));
                Assert.Equal("disc'overy", WebUtility.HtmlDecode(Regex.Match(form, "name='linkfrom' value='([^']*)'>").Groups[1].Value));
            }
        }

        // DataCollect's "Collect Data Now" goes to DataAlerts with the command that runs a data
        // collection, which logs its run.
        [Fact]
        public void CollectDataNowStartsARun()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                const string runs = "SELECT COUNT(*) FROM [ActionLog] WHERE [Type] = 3034";
                int before = Convert.ToInt32(db.ExecSqlScalar(runs)), last = db.GetNextID("ActionLog", "ID") - 1;
                try
                {
                    string page = web.Get("DataCollect.aspx");
                    web.PostBack("DataCollect.aspx", page, new Dictionary<string, string> { { "btnCollect", Value(page, "btnCollect") } });
                    Assert.Contains("cmd=", web.Last.Query);
                    Assert.Equal(before + 1, Convert.ToInt32(db.ExecSqlScalar(runs)));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [ActionLog] WHERE [Type] = 3034 AND [ID] > " + last);
                }
            }
        }

        // Status's pie chart (Img.aspx?draw=pieChart): a width of 0, or a height past 2000, is
        // drawn at the default size (600 x 400).
        [Fact]
        public void PieChartOfNoOrHugeSizeTakesTheDefault()
        {
            using (var client = new System.Net.Http.HttpClient { BaseAddress = WebSession.Site })
            {
                foreach (var size in new[] { Tuple.Create("width=0&height=200", 600, 200), Tuple.Create("width=400&height=100000", 400, 400) })
                {
                    byte[] png = client.GetByteArrayAsync("Img.aspx?draw=pieChart&data=3,1&colors=green,red&" + size.Item1).Result;
                    Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
                    Assert.Equal(new[] { size.Item2, size.Item3 }, new[] { 16, 20 }.Select(i => png[i] << 24 | png[i + 1] << 16 | png[i + 2] << 8 | png[i + 3]));   // the header's width and height
                }
            }
        }

        // DPrint shows an address list line that is no printer's as text, in its error and its
        // list, and posts the chosen files and status filters on as given.
        [Fact]
        public void DPrintShowsAddressesAndFiltersAsText()
        {
            using (var web = new WebSession())
            {
                string list = web.Post("DPrint.aspx", new Dictionary<string, string> { { "mode", "addressList" }, { "btnSaveAddresses", "Save" }, { "txtAddresses", "Ann & Bob's" } });
                Assert.Contains("<li>Error: Unknown Address: Ann &amp; Bob&#39;s</li>", list);
                Assert.Contains("<textarea name='txtAddresses' cols='30' rows='15'>Ann &amp; Bob&#39;s</textarea>", list);
                var fields = new Dictionary<string, string> { { "filenames", "O'Neil \"a\".prn" }, { "txtIncludeStatus", "O'Neil" }, { "txtExcludeStatus", "Ann & Bob's" }, { "chkNoDuplicate", "it's" } };
                string page = web.Post("DPrint.aspx", new Dictionary<string, string>(fields) { { "mode", "select" }, { "GroupP_ID", "0" } });
                foreach (var kv in fields)
                    Assert.Equal(kv.Value, WebUtility.HtmlDecode(Regex.Match(page, "name='" + kv.Key + "' value=(['\"])([^'\"]*)\\1>").Groups[2].Value));
            }
        }

        // The error page shows the error's message as text (here request validation's, quoting the
        // query value).
        [Fact]
        public void ErrorPageShowsTheMessageAsText()
        {
            using (var web = new WebSession())
            {
                string page = web.Get("DPrint.aspx?mode=" + Uri.EscapeDataString("Ann <ann@example.test>"));
                Assert.Contains("Error Details: ", page);
                Assert.Contains("Ann &lt;ann@", page);
                Assert.DoesNotContain("<ann@", page);
            }
        }
    }
}
