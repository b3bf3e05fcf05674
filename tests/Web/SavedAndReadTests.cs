using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using PSVCore;
using Xunit;

namespace Tests.Web
{
    // Pages of the web application as build/web-start.sh serves it (WEB_URL, as WebStartTests),
    // logged in as admin: what one page saves is what the other page reads, and the pages whose
    // own fields named another thing. Values carry the time, so a second run saves new ones. What a
    // test saved is put back as it was (Restore), so the application shows what it showed before.
    public class SavedAndReadTests
    {
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8080/");
        static readonly string Stamp = (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000).ToString();

        static HttpClient LoggedIn()
        {
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
                { BaseAddress = Site, Timeout = TimeSpan.FromMinutes(2) };
            Post(client, "LoginForm.aspx", "username", "admin", "password", "password", "submit", "Login", "redir", "", "mode", "");
            return client;
        }

        static string Get(HttpClient client, string path) => client.GetAsync(path).Result.Content.ReadAsStringAsync().Result;

        static string Post(HttpClient client, string path, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return client.PostAsync(path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        // A WebForms page: its own hidden state (__VIEWSTATE, __EVENTVALIDATION) with the fields
        static string PostBack(HttpClient client, string path, params string[] fields)
        {
            var hidden = Regex.Matches(Get(client, path), "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
                .Cast<Match>().SelectMany(m => new[] { m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value) });
            return Post(client, path, hidden.Concat(fields).ToArray());
        }

        // The rows and values put back in the database, then the application's settings and printers read again
        static void Restore(HttpClient client, Action<ObtavelDatabase> undo)
        {
            using (var db = WebSession.Db())
                undo(db);
            Get(client, "ClearCache.aspx");
            Get(client, "ClearCache.aspx?ClearPSVDataForRefresh=1");
        }

        // DataCollect saves the alerts interval where the alerts read it (Config 673) and shows
        // it from there; a value that is not a number is refused.
        [Fact]
        public void AlertsIntervalSavedOnDataCollectShowsAgain()
        {
            Dictionary<int, string> config;
            using (var db = WebSession.Db())
                config = WebSession.Values(db, "Config");
            using (var client = LoggedIn())
            try
            {
                string minutes = (1 + long.Parse(Stamp) % 9999).ToString();
                PostBack(client, "DataCollect.aspx", "txtInterval", Stamp, "txtAlertInterval", minutes, "btnSave", "Save");
                Assert.Contains("value=\"" + minutes + "\" name=\"txtAlertInterval\"", Get(client, "DataCollect.aspx"));

                string bad = PostBack(client, "DataCollect.aspx", "txtInterval", Stamp + "1", "txtAlertInterval", "ten", "btnSave", "Save");
                Assert.Contains("Invalid Interval", bad);
                Assert.Contains("value=\"" + minutes + "\" name=\"txtAlertInterval\"", Get(client, "DataCollect.aspx"));
            }
            finally
            {
                Restore(client, db => WebSession.PutBack(db, "Config", config));
            }
        }

        // The default web password saved on security.aspx is the one that GroupConfig applies
        // ("apply default password"); a short one is refused and the saved one stays.
        [Fact]
        public void DefaultPasswordSavedOnSecurityIsTheOneGroupConfigApplies()
        {
            Dictionary<int, string> root;   // the printers' root (P_ID 0) keeps the default password (9009), its log VarLog
            using (var db = WebSession.Db())
                root = WebSession.Values(db, "VarVal", 0);
            DateTime start = DateTime.Now.AddSeconds(-1);
            using (var client = LoggedIn())
            try
            {
                string password = "pw" + Stamp;
                string saved = Get(client, "security.aspx?view=defaultPassword&cmdSavePassword=1&newPassword=" + password + "&confirmPassword=" + password);
                Assert.Contains("New default password is saved.", saved);
                Assert.Contains("Password lenght must be at least 6",
                    Get(client, "security.aspx?view=defaultPassword&cmdSavePassword=1&newPassword=abc&confirmPassword=abc"));

                string apply = Get(client, "GroupConfig.aspx?template=Web_Password_Change&pwd=default&GroupP_ID=0&btnSelectGroup=Show+Printers");
                Assert.Contains("Default Password: " + password, apply);
            }
            finally
            {
                Restore(client, db =>
                {
                    WebSession.PutBack(db, "VarVal", root, 0);
                    db.DotSql.Delete.Tbl("VarLog").Where.Fld("Printer").EQ.Int(0).And.Fld("Key").EQ.Int(9009).And.Fld("DateTime").GE.Val(start).Exec();
                });
            }
        }

        // A maintenance comment saved on MaintForm, and its supply's name, show as typed in the edit
        // form, on the calendar, in the list and in the list's comment filter; the name of the user
        // who saves one, on the form and in the list, and the printer's name in the list, as saved.
        [Fact]
        public void MaintenanceCommentAndSupplyShowAsTyped()
        {
            int p_id, s_id, u_id;
            using (var db = WebSession.Db())
            {
                p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Name", "Lab <b>" + Stamp).Where.Fld("P_ID").EQ.Int(p_id).Exec();
                s_id = db.GetNextID("Supplies", "s_id");
                db.Insert("Supplies", "s_id", s_id, "name", "Drum <b>" + Stamp, "instock", 1, "price", 1).Exec();
                u_id = db.GetNextID("User", "U_ID");
                db.Insert("User", "U_ID", u_id, "Type", 0, "Name", "Ann <b>" + Stamp, "Username", "ann" + u_id,
                    "Password", OBTAVEL.Common.Engine.GetEncodedString("secret1")).Exec();
            }
            string comment = "it's a \"new\" drum " + Stamp, shown = WebUtility.HtmlEncode(comment);
            using (var client = LoggedIn())
            try
            {
                Post(client, "MaintForm.aspx", "btnSave", "Save", "Printer", p_id.ToString(), "DateTime", DateTime.Today.ToString("yyyy-MM-dd"),
                    "Comment", comment, "Cost", "5", "frmSupplies", s_id.ToString());
                Assert.Contains("name='Comment' value='" + shown + "'", Get(client, "MaintForm.aspx?mode=edit&P_ID=" + p_id));
                Assert.Contains("<SPAN Title=\"" + shown + "\">Drum &lt;b&gt;" + Stamp, Get(client, "Calendar.aspx?maint=1"));
                string list = Get(client, "MaintList.aspx?P_ID=" + p_id);
                Assert.Contains("> Drum &lt;b&gt;" + Stamp + "&nbsp;", list);
                Assert.Contains("> " + shown + "&nbsp;", list);
                Assert.Contains("value='" + shown + "'", Get(client, "MaintList.aspx?Comment=" + Uri.EscapeDataString(comment)));

                using (var user = new WebSession())
                {
                    user.Login("ann" + u_id, "secret1");
                    Assert.Contains(":</td><td>Ann &lt;b&gt;" + Stamp + "</td></tr>", user.Get("MaintForm.aspx"));
                    user.Post("MaintForm.aspx", new Dictionary<string, string> { { "btnSave", "Save" }, { "Printer", p_id.ToString() },
                        { "DateTime", DateTime.Today.ToString("yyyy-MM-dd") }, { "Comment", "" }, { "Cost", "1" }, { "frmSupplies", "" } });
                }
                Get(client, "ClearCache.aspx?ClearPSVDataForRefresh=1");
                list = Get(client, "MaintList.aspx");
                Assert.Contains("> Ann &lt;b&gt;" + Stamp + "&nbsp;</td>", list);
                Assert.Contains(">Ann &lt;b&gt;" + Stamp + "</option>", list);
                Assert.Contains("P_ID=" + p_id + "'>report-test-" + p_id + " - Lab &lt;b&gt;", list);
                Assert.Contains(", Test Model, Lab &lt;b&gt;" + Stamp + ", ", list);
            }
            finally
            {
                Restore(client, db =>
                {
                    db.ExecSql("DELETE FROM [Maint] WHERE [Printer] = " + p_id);
                    db.ExecSql("DELETE FROM [Supplies] WHERE [s_id] = " + s_id);
                    db.ExecSql("DELETE FROM [User] WHERE [U_ID] = " + u_id);
                    ReportPagesTests.RemovePrinter(db, p_id);
                });
            }
        }

        // A new group is made under another one directly; a group is not put under its own sub-group.
        [Fact]
        public void SubGroupIsMadeDirectly()
        {
            string parent = null, room = null;
            using (var client = LoggedIn())
            try
            {
                string[] group = { "P_ID", "0", "Mode", "addgroup", "linkfrom", "", "Location", "", "Contact", "", "MapFile", "",
                                   "Community", "", "ModelsInGroup", "", "btnSave", "  Save  " };
                Post(client, "PrinterGroupEdit.aspx", group.Concat(new[] { "Name", "Floor " + Stamp, "ParentP_ID", "0" }).ToArray());
                parent = GroupId(client, "Floor " + Stamp);

                string sub = Post(client, "PrinterGroupEdit.aspx", group.Concat(new[] { "Name", "Room " + Stamp, "ParentP_ID", parent }).ToArray());
                Assert.DoesNotContain("Invalid Parent Group Selection", sub);
                room = GroupId(client, "Room " + Stamp);

                string[] edit = group.Select(f => f == "addgroup" ? "" : f).ToArray();
                edit[1] = parent;
                Assert.Contains("Invalid Parent Group Selection",
                    Post(client, "PrinterGroupEdit.aspx", edit.Concat(new[] { "Name", "Floor " + Stamp, "ParentP_ID", room }).ToArray()));
            }
            finally
            {
                Restore(client, db =>
                {
                    foreach (string id in new[] { room, parent })
                        if (id != null)
                        {
                            db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID = " + id);
                            ReportPagesTests.RemovePrinter(db, int.Parse(id));
                        }
                });
            }
        }

        // A group's community and models in group with an apostrophe show back on its edit form as saved.
        [Fact]
        public void GroupCommunityShowsBackAsSaved()
        {
            string p_id = null;
            using (var client = LoggedIn())
            try
            {
                Post(client, "PrinterGroupEdit.aspx", "P_ID", "0", "Mode", "addgroup", "linkfrom", "", "Name", "Quote " + Stamp, "ParentP_ID", "0", "Location", "",
                    "Contact", "", "MapFile", "", "Community", "pub'lic", "ModelsInGroup", "O'M", "btnSave", "  Save  ");
                p_id = GroupId(client, "Quote " + Stamp);
                string form = Get(client, "PrinterGroupEdit.aspx?P_ID=" + p_id);
                string Shown(string name) => WebUtility.HtmlDecode(Regex.Match(form, "name='" + name + "' [^>]*value='([^']*)'>").Groups[1].Value);
                Assert.Equal("pub'lic", Shown("Community"));
                Assert.Equal("O'M", Shown("ModelsInGroup"));
                // SmartConfig's search offers the group with its community on its radio button
                using (var db = WebSession.Db())
                    db.Insert("Subnet", "ID", db.GetNextID("Subnet", "ID"), "Protocol", "0", "Address", "10.9.9.1", "Address2", "10.9.9.9", "P_ID", int.Parse(p_id)).Exec();
                string found = Get(client, "SmartConfig.aspx?mode=1&cmd=search&txtGroup=" + Uri.EscapeDataString("Quote " + Stamp));
                Assert.Contains(",pub\\u0027lic,", WebUtility.HtmlDecode(Regex.Match(found, "name='rdGroup' [^>]*onclick='([^']*)'").Groups[1].Value));
            }
            finally
            {
                Restore(client, db =>
                {
                    if (p_id != null)
                    {
                        db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID = " + p_id);
                        db.ExecSql("DELETE FROM [Subnet] WHERE P_ID = " + p_id);
                        ReportPagesTests.RemovePrinter(db, int.Parse(p_id));
                    }
                });
            }
        }

        static string GroupId(HttpClient client, string name)
        {
            var m = Regex.Match(Get(client, "PrinterGroupEdit.aspx?mode=addgroup&ParentP_ID=0"), "<option value='(\\d+)'  >(&nbsp;)*" + name + ";");
            Assert.True(m.Success, name);
            return m.Groups[1].Value;
        }

        // An event group made on EventForm (a row without a key) is offered for an alert.
        [Fact]
        public void EventGroupIsOfferedOnAlertForm()
        {
            using (var client = LoggedIn())
            try
            {
                Get(client, "EventForm.aspx?Type=1&Name=Group" + Stamp + "&severity=0&btnSave=Save");
                Assert.Matches("<option value='\\d+'>\\d+\\. Group: Group" + Stamp + "</option>", Get(client, "AlertForm.aspx"));
            }
            finally
            {
                Restore(client, db => db.DotSql.Delete.Tbl("Event").Where.Fld("Name").EQ.Val("Group" + Stamp).Exec());
            }
        }

        // An alert's program (a path with an ampersand) shows as typed in its test run, in the error
        // that names it there and in the engine's test run, and back on the alert's form, and the
        // form saved again as shown keeps it.
        [Fact]
        public void AlertProgramShowsAsTypedAndSavesAgain()
        {
            string program = "/tmp/none&lt;" + Stamp, e_id = "9" + Stamp;
            using (var client = LoggedIn())
            try
            {
                string run = Post(client, "AlertForm.aspx", "P_ID", "0", "E_ID", e_id, "interval", "0", "Action", "1", "BasedOn", "0",
                    "location", program, "btnTestRunProgram", "Test Run");
                string Shown(string pattern) => WebUtility.HtmlDecode(Regex.Match(run, pattern).Groups[1].Value);
                Assert.Equal(program, Shown("Test Run Program: ([^<]*) 1:date"));
                Assert.Contains(program, Shown("<font color=red>([^<]*)</font>"));   // the error of a program that isn't there names it
                string engine = Post(client, "AlertForm.aspx", "P_ID", "0", "E_ID", e_id, "interval", "0", "Action", "1", "BasedOn", "0",
                    "location", program, "btnTestEngineRunProgram", "Test Engine Run");
                Assert.Contains(program, WebUtility.HtmlDecode(Regex.Match(engine, "<font color=red>([^<]*)</font>").Groups[1].Value));
                Post(client, "AlertForm.aspx", "A_ID", Shown("name='A_ID' value='(\\d+)'"), "P_ID", "0", "E_ID", e_id, "interval", "0", "Action", "1",
                    "BasedOn", "0", "location", Shown("name='location' value='([^']*)'"), "btnSave", "Save");
                using (var db = WebSession.Db())
                    Assert.Equal(program, db.ExecSqlScalar("SELECT [Location] FROM [Alert] WHERE [E_ID] = " + e_id));
            }
            finally
            {
                Restore(client, db => db.ExecSql("DELETE FROM [Alert] WHERE [E_ID] = " + e_id));
            }
        }

        // Without a menu feature the frames page still shows the menu of its edition.
        [Fact]
        public void FramesPageShowsTheMenu()
        {
            using (var client = LoggedIn())
                Assert.Contains("src='menu.aspx?menu=printers'", Get(client, "Frames.aspx"));
        }

        // Translate lists a locale's strings, the keys past 6000 too, and saves one of them.
        [Fact]
        public void TranslateListsAndSavesALocalesStrings()
        {
            using (var client = LoggedIn())
            {
                string form = Get(client, "translate.aspx?Key=9009&Lang1=11&Lang2=12&mode=form");
                string strings = OBTAVEL.Common.PsvConfig.DataDirectory + @"\Strings12.xml";   // the locale's file, which a save makes
                bool had = System.IO.File.Exists(strings);
                string[] before = new[] { "Name", "Desc" }.Select(f =>
                    WebUtility.HtmlDecode(Regex.Match(form, "<textarea name='" + f + "'[^>]*>([^<]*)").Groups[1].Value.Trim())).ToArray();
                try
                {
                    Assert.Contains("?Key=10070&mode=form'", Get(client, "translate.aspx?Lang2=12&mode=all"));
                    string saved = Post(client, "translate.aspx", "Key", "9009", "Lang1", "11", "Lang2", "12", "mode", "save",
                        "Name", "Kennwort " + Stamp, "Desc", "", "save", "Save");
                    Assert.Contains("Saved.", saved);
                    Assert.Contains("Kennwort " + Stamp, Get(client, "translate.aspx?Lang2=12&mode=all"));
                }
                finally   // the string as it was
                {
                    Post(client, "translate.aspx", "Key", "9009", "Lang1", "11", "Lang2", "12", "mode", "save",
                        "Name", before[0], "Desc", before[1], "save", "Save");
                    if (!had) System.IO.File.Delete(strings);
                }
            }
        }

        // ConfigTimeout's admin web-access password is saved, shown only as an empty password
        // field, and stays when the form is saved again without it.
        [Fact]
        public void WebAccessPasswordIsNotShownAndStaysWhenNotRetyped()
        {
            Dictionary<int, string> config;
            using (var db = WebSession.Db())
                config = WebSession.Values(db, "Config");
            using (var client = LoggedIn())
            try
            {
                // the page's own fields as shown (text and checked boxes), with the given ones
                string[] Form(params string[] given) => Regex.Matches(Get(client, "ConfigTimeout.aspx"), "name='(k\\d+)'(?: value='([^']*)'| checked)").Cast<Match>()
                    .Where(m => Array.IndexOf(given, m.Groups[1].Value) < 0)
                    .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Success ? WebUtility.HtmlDecode(m.Groups[2].Value) : "on" })
                    .Concat(given).Concat(new[] { "btnSave", "Save" }).ToArray();
                Post(client, "ConfigTimeout.aspx", Form("k9424", "user" + Stamp, "k9423", "pw" + Stamp));
                Assert.DoesNotContain("pw" + Stamp, Get(client, "ConfigTimeout.aspx"));
                Post(client, "ConfigTimeout.aspx", Form());
                using (var db = WebSession.Db())
                    Assert.Equal("pw" + Stamp, db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 9423"));
            }
            finally
            {
                Restore(client, db => WebSession.PutBack(db, "Config", config));
            }
        }

        // The meter reading's CSV format is one that its report makes.
        [Fact]
        public void MeterReadingCsvFormatGivesTheCsv()
        {
            using (var client = LoggedIn())
            {
                string format = Regex.Match(Get(client, "MeterReading.aspx?mode=Interactive"), "<option value='([^']*)'>Dallavex German CSV").Groups[1].Value;
                string report = Post(client, "MeterReading.aspx", "mode", "Interactive", "printerGroup", "0", "format", format,
                    "emailTo", "", "beforeDate", "2099-01-01", "actionShowReport", "Show Report");
                Assert.Contains("TYPE,MACHINE_NO,METER_TYPE,VALUE,READING_DATE,READING_TYPE", report);
            }
        }

        // The meter reading's Email To shows back as typed, an apostrophe too; a group's name shows as saved.
        [Fact]
        public void MeterReadingEmailToShowsBack()
        {
            int g_id;
            using (var db = WebSession.Db())
            {
                g_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Type", 1, "Name", "Floor <b>" + Stamp).Where.Fld("P_ID").EQ.Int(g_id).Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", g_id).Exec();
            }
            using (var client = LoggedIn())
            try
            {
                Get(client, "ClearCache.aspx?ClearPSVDataForRefresh=1");
                string report = Post(client, "MeterReading.aspx", "mode", "Interactive", "printerGroup", "0", "format", "CSV",
                    "emailTo", "o'neil@example.com", "beforeDate", "2099-01-01", "actionShowReport", "Show Report");
                Assert.Equal("o'neil@example.com", WebUtility.HtmlDecode(Regex.Match(report, "name=emailTo size=60 value='([^']*)'>").Groups[1].Value));
                Assert.Contains("'>Floor &lt;b&gt;" + Stamp + " (0)</option>", report);
            }
            finally
            {
                Restore(client, db => ReportPagesTests.RemovePrinter(db, g_id));
            }
        }

        // A schedule's description with quotes shows back on its edit form and in the list as saved;
        // the name of the user it is sent to, and of a remote site collected, as saved too.
        [Fact]
        public void ScheduleDescriptionShowsBack()
        {
            string desc = "Bob's \"weekly\" " + Stamp;
            int u_id, rs_id;
            using (var db = WebSession.Db())
            {
                u_id = db.GetNextID("User", "U_ID");
                db.Insert("User", "U_ID", u_id, "Type", 0, "Name", "Ann <b>" + Stamp, "Username", "ann" + u_id, "Email", "ann@example.com").Exec();
                rs_id = db.GetNextID("RemoteSite", "RS_ID");
                db.Insert("RemoteSite", "RS_ID", rs_id, "Name", "Site <b>" + Stamp, "Status", 0, "Firewall", 0).Exec();
            }
            using (var client = LoggedIn())
            try
            {
                Post(client, "Schedule.aspx", "type", "3374", "SC_ID", "", "mode", "save", "date", "2030-01-01", "hour", "10", "minute", "00",
                    "ampm", "AM", "interval", "1", "emailto", u_id.ToString(), "Desc", desc, "PG_ID", "0", "save", "Save");
                string list = Get(client, "Schedule.aspx?type=3374");
                int at = list.IndexOf("&nbsp;" + WebUtility.HtmlEncode(desc) + "</td>");
                Assert.True(at > 0);
                Assert.Contains("<img src='icons/user16.gif' border='0'>Ann &lt;b&gt;" + Stamp, list);
                var ids = Regex.Matches(list.Substring(0, at), "mode=edit&SC_ID=(\\d+)");   // the row's edit link
                string form = Get(client, "Schedule.aspx?type=3374&mode=edit&SC_ID=" + ids[ids.Count - 1].Groups[1].Value);
                Assert.Equal(desc, WebUtility.HtmlDecode(Regex.Match(form, "Name='Desc' value='([^']*)'>").Groups[1].Value));
                Assert.Contains(" SELECTED>Ann &lt;b&gt;" + Stamp + "</option>", form);

                Assert.Contains(">Site &lt;b&gt;" + Stamp + "</option>", Get(client, "Schedule.aspx?type=2&mode=add"));
                Post(client, "Schedule.aspx", "type", "2", "SC_ID", "", "mode", "save", "date", "2030-01-01", "hour", "10", "minute", "00",
                    "ampm", "AM", "interval", "1", "actionid", rs_id.ToString(), "emailto", "0", "Desc", desc, "save", "Save");
                Assert.Contains("=" + rs_id + "\">Site &lt;b&gt;" + Stamp + "</A>", Get(client, "Schedule.aspx?type=2"));
            }
            finally
            {
                Restore(client, db =>
                {
                    db.DotSql.Delete.Tbl("Schedule").Where.Fld("Description").EQ.Val(desc).Exec();
                    db.ExecSql("DELETE FROM [User] WHERE [U_ID] = " + u_id);
                    db.ExecSql("DELETE FROM [RemoteSite] WHERE [RS_ID] = " + rs_id);
                });
            }
        }

        // An event's name and status messages with quotes show back on its edit form, and the form
        // saved again as shown keeps them.
        [Fact]
        public void EventNameShowsBackAndSavesAgain()
        {
            string name = "O'Brien " + Stamp, status = "Door \"front\" open";
            int id;
            using (var db = WebSession.Db())
                id = db.GetNextID("Event", "E_ID");   // the id that the page's add gives
            using (var client = LoggedIn())
            try
            {
                Post(client, "EventAdd.aspx", "name", name, "severity", "0", "status", status, "add", "Add");
                string form = Get(client, "EventAdd.aspx?E_ID=" + id);
                string Shown(string pattern) => WebUtility.HtmlDecode(Regex.Match(form, pattern).Groups[1].Value);
                Post(client, "EventAdd.aspx", "E_ID", id.ToString(), "EName", Shown("value='([^']*)' name='EName'"), "name", Shown("name='name' value=\"([^\"]*)\""),
                    "severity", "3", "status", Shown("name=status value=\"([^\"]*)\""), "save", "Save");
                using (var db = WebSession.Db())
                    Assert.Equal(name + "|" + status + "|3", db.ExecSqlScalar("SELECT CONCAT([Name], '|', [Status], '|', [Severity]) FROM [Event] WHERE [E_ID] = " + id));
            }
            finally
            {
                Restore(client, db => db.DotSql.Delete.Tbl("Event").Where.Fld("Name").EQ.Val(name).Exec());
            }
        }

        // A supply's name, model and SKU show back on its edit form as saved, and the form saved
        // again as shown keeps them.
        [Fact]
        public void SupplyNameShowsBackAndSavesAgain()
        {
            int s_id;
            using (var db = WebSession.Db())
            {
                s_id = db.GetNextID("Supplies", "s_id");
                db.Insert("Supplies", "s_id", s_id, "name", "Drum O'Neil <b>" + Stamp, "model", "M'1", "sku", "S'9", "instock", 1, "price", 1).Exec();
            }
            using (var client = LoggedIn())
            try
            {
                string form = Get(client, "SuppliesForm.aspx?S_ID=" + s_id);
                string Shown(string field) => Uri.EscapeDataString(WebUtility.HtmlDecode(Regex.Match(form, "name='" + field + "' value='([^']*)'").Groups[1].Value));
                Get(client, "SuppliesForm.aspx?name=" + Shown("name") + "&model=" + Shown("model") + "&sku=" + Shown("sku") + "&type=0&instock=1&price=1&S_ID=" + s_id + "&save=Save");
                using (var db = WebSession.Db())
                    Assert.Equal("Drum O'Neil <b>" + Stamp + "|M'1|S'9", db.ExecSqlScalar("SELECT CONCAT([name], '|', [model], '|', [sku]) FROM [Supplies] WHERE [s_id] = " + s_id));
            }
            finally
            {
                Restore(client, db => db.ExecSql("DELETE FROM [Supplies] WHERE [s_id] = " + s_id));
            }
        }

        // OrderSupplies' message, saved on its customize form, shows on the review page as typed,
        // a line break as a line break.
        [Fact]
        public void OrderMessageShowsOnTheReviewAsTyped()
        {
            using (var client = LoggedIn())
            {
                string form = Get(client, "OrderSupplies.aspx?mode=customizeForm");
                string[] before = new[] { "printTo", "printFrom", "printText" }.Select(f =>
                    WebUtility.HtmlDecode(Regex.Match(form, "<textarea name='" + f + "'[^>]*>([^<]*)").Groups[1].Value)).ToArray();
                string subject = WebUtility.HtmlDecode(Regex.Match(form, "name='printSubject' size='80' value='([^']*)'").Groups[1].Value);
                string enable = form.Contains("name='printEnable' checked") ? "on" : "";
                try
                {
                    Post(client, "OrderSupplies.aspx", "mode", "customizeSave", "printEnable", "on", "printTo", "Stores & Co\nR&D's desk",
                        "printFrom", "admin", "printSubject", "Toner for R&D " + Stamp, "printText", "");
                    string review = Get(client, "OrderSupplies.aspx?mode=review");
                    Assert.Contains("<td>Stores &amp; Co<br>R&amp;D&#39;s desk</td>", review);
                    Assert.Contains("<td>Toner for R&amp;D " + Stamp + "</td>", review);
                }
                finally
                {
                    Post(client, "OrderSupplies.aspx", "mode", "customizeSave", "printEnable", enable, "printTo", before[0],
                        "printFrom", before[1], "printSubject", subject, "printText", before[2]);
                }
            }
        }

        // Translate's list shows a locale's saved name and description as typed.
        [Fact]
        public void TranslateListShowsTheTranslationAsTyped()
        {
            using (var client = LoggedIn())
            {
                string strings = OBTAVEL.Common.PsvConfig.DataDirectory + @"\Strings12.xml";
                bool had = System.IO.File.Exists(strings);
                string form = Get(client, "translate.aspx?Key=9010&Lang1=11&Lang2=12&mode=form");
                string[] before = new[] { "Name", "Desc" }.Select(f =>
                    WebUtility.HtmlDecode(Regex.Match(form, "<textarea name='" + f + "'[^>]*>([^<]*)").Groups[1].Value.Trim())).ToArray();
                try
                {
                    Post(client, "translate.aspx", "Key", "9010", "Lang1", "11", "Lang2", "12", "mode", "save",
                        "Name", "Kennwort & " + Stamp, "Desc", "R&D's", "save", "Save");
                    string list = Get(client, "translate.aspx?Lang2=12&mode=all");
                    Assert.Contains("<td width='47%'>Kennwort &amp; " + Stamp + "&nbsp;</td>", list);
                    Assert.Contains("<td>R&amp;D&#39;s&nbsp;</td>", list);
                }
                finally
                {
                    Post(client, "translate.aspx", "Key", "9010", "Lang1", "11", "Lang2", "12", "mode", "save",
                        "Name", before[0], "Desc", before[1], "save", "Save");
                    if (!had) System.IO.File.Delete(strings);
                }
            }
        }

        // An event group's name with an apostrophe shows back on EventForm as saved, and the form
        // saved again as shown keeps it.
        [Fact]
        public void EventGroupNameShowsBackAndSavesAgain()
        {
            string name = "O'Neil faults " + Stamp, e_id = null;
            using (var client = LoggedIn())
            try
            {
                Get(client, "EventForm.aspx?Type=1&Name=" + Uri.EscapeDataString(name) + "&severity=0&btnSave=Save");
                using (var db = WebSession.Db())
                    e_id = db.ExecSqlScalar("SELECT [E_ID] FROM [Event] WHERE [Name] = 'O''Neil faults " + Stamp + "'").ToString();
                string shown = WebUtility.HtmlDecode(Regex.Match(Get(client, "EventForm.aspx?E_ID=" + e_id), "name='Name' value='([^']*)'").Groups[1].Value);
                Get(client, "EventForm.aspx?E_ID=" + e_id + "&Type=1&Name=" + Uri.EscapeDataString(shown) + "&severity=0&btnSave=Save");
                using (var db = WebSession.Db())
                    Assert.Equal(name, db.ExecSqlScalar("SELECT [Name] FROM [Event] WHERE [E_ID] = " + e_id));
            }
            finally
            {
                Restore(client, db => { if (e_id != null) db.ExecSql("DELETE FROM [Event] WHERE [E_ID] = " + e_id); });
            }
        }
    }
}
