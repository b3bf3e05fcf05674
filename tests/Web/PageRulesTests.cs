using System;
using System.Collections.Generic;
using System.Net.Http;
using Tests.Common;
using Xunit;

namespace Tests.Web
{
    // Rules of the pages on the running web application: a refused request does nothing more, the
    // first rows that the pages expect (the demo user, subnet 1), the printer list reloaded after a
    // save, and a printer's own community for SNMP sets. Each test removes the rows it adds.
    public class PageRulesTests
    {
        internal const string Password = "secret1";

        // An operator (no admin) "op<id>" with the password above; its U_ID.
        internal static int AddOperator(PSVCore.ObtavelDatabase db)
        {
            int id = db.GetNextID("User", "U_ID");
            db.Insert("User", "U_ID", id, "Type", 0, "Name", "Operator " + id, "Username", "op" + id, "Password", OBTAVEL.Common.Engine.GetEncodedString(Password)).Exec();
            return id;
        }

        // Without logging in, features.aspx sends to the login page and saves nothing.
        [Fact]
        public void RefusedPageSavesNothing()
        {
            using (var db = WebSession.Db())
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = WebSession.Site })
            {
                object before = db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 4058");
                var answer = client.PostAsync("features.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
                    { { "cmdAdd", "Add" }, { "key", "4058" }, { "u_id", "999999" } })).Result;
                Assert.Contains("LoginForm.aspx", answer.Headers.Location.ToString());
                Assert.Equal(before, db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 4058"));
            }
        }

        // A login in a browser where an admin is still logged in starts with the new user's own
        // rights: features.aspx sends a user who is no admin to the login page.
        [Fact]
        public void SecondLoginDropsTheFirstUsersAdminRights()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int id = AddOperator(db);
                try
                {
                    Assert.Contains("cmdAdd", web.Get("features.aspx"));
                    Assert.Contains("Operator " + id, web.Login("op" + id, Password));
                    web.Get("features.aspx");
                    Assert.Contains("LoginForm.aspx", web.Last.ToString());
                }
                finally
                {
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                }
            }
        }

        // features.aspx saves a user's number for one of its own features alone: a setting that is no
        // feature (4312, the auto refresh), or a user that is no number, leaves the settings as they were.
        [Fact]
        public void FeaturesSaveOnlyTheirOwnKeysAndUserNumbers()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                var config = WebSession.Values(db, "Config");
                string read = "SELECT [Value] FROM [Config] WHERE [Key] = ";
                object refresh = db.ExecSqlScalar(read + 4312), jobLogs = db.ExecSqlScalar(read + 3902);
                try
                {
                    web.Post("features.aspx", new Dictionary<string, string> { { "cmdAdd", "Add" }, { "key", "4312" }, { "u_id", "2" } });
                    web.Post("features.aspx", new Dictionary<string, string> { { "cmdAdd", "Add" }, { "key", "3902" }, { "u_id", "Operator" } });
                    Assert.Equal(refresh, db.ExecSqlScalar(read + 4312));
                    Assert.Equal(jobLogs, db.ExecSqlScalar(read + 3902));
                }
                finally
                {
                    WebSession.PutBack(db, "Config", config);
                    web.Get("ClearCache.aspx");
                }
            }
        }

        // A user removed from a feature on features.aspx leaves the feature to the others, also to one
        // whose number starts with the removed user's (users N and N0).
        [Fact]
        public void FeatureRemovedFromOneUserStaysWithTheOthers()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                var config = WebSession.Values(db, "Config");
                int id = AddOperator(db), id0 = id * 10;
                db.Insert("User", "U_ID", id0, "Type", 0, "Name", "Operator " + id0, "Username", "op" + id0).Exec();
                try
                {
                    foreach (int u_id in new[] { id, id0 })
                        web.Post("features.aspx", new Dictionary<string, string> { { "cmdAdd", "Add" }, { "key", "3902" }, { "u_id", "" + u_id } });
                    web.Get("features.aspx?cmd=remove&key=3902&u_id=" + id);
                    string users = "," + db.ExecSqlScalar("SELECT [Value] FROM [Config] WHERE [Key] = 3902") + ",";
                    Assert.Contains("," + id0 + ",", users);
                    Assert.DoesNotContain("," + id + ",", users);
                }
                finally
                {
                    WebSession.PutBack(db, "Config", config);
                    web.Get("ClearCache.aspx");
                    db.ExecSql("DELETE FROM [User] WHERE U_ID IN (" + id + ", " + id0 + ")");
                }
            }
        }

        // features.aspx offers a user by its username and name as text.
        [Fact]
        public void FeaturesShowTheUsersNameAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int id = AddOperator(db);
                db.Update("User", "Name", "a\"<b>x").Where.Fld("U_ID").EQ.Int(id).Exec();
                try
                {
                    Assert.Contains("<option value=" + id + ">op" + id + " : " + System.Net.WebUtility.HtmlEncode("a\"<b>x") + "</option>", web.Get("features.aspx"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                }
            }
        }

        // Without logging in, PrinterEdit.aspx (key 3015: an administrator's, or a user's granted on
        // features.aspx) sends to the login page and leaves the printer's community as it was.
        [Fact]
        public void PrinterEditRefusedWithoutLogin()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = WebSession.Site })
            {
                int p_id = ReportPagesTests.AddPrinter(db);
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    var answer = client.PostAsync("PrinterEdit.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
                        { { "P_ID", p_id.ToString() }, { "status", "0" }, { "Community", "anonymous" }, { "btnSave", "Save" } })).Result;
                    Assert.NotEqual("anonymous", db.ExecSqlScalar("SELECT [Community] FROM [Printer] WHERE P_ID = " + p_id));
                    Assert.Contains("LoginForm.aspx", "" + answer.Headers.Location);
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // PrinterEdit's delete from the database is an administrator's, as its link is: a user
        // granted the page (key 3015) who asks for it with the confirmation leaves the printer.
        [Fact]
        public void PrinterDeleteFromDatabaseRefusedToNonAdmin()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            using (var user = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db), id = AddOperator(db);
                var grant = new Dictionary<string, string> { { "cmdAdd", "Add" }, { "key", "3015" }, { "u_id", id.ToString() } };
                try
                {
                    web.Post("features.aspx", grant);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    user.Login("op" + id, Password);
                    user.Get("PrinterEdit.aspx?mode=DeleteFromDatabase&ConfirmDelete=True&P_ID=" + p_id);
                    Assert.Contains("PrinterEdit.aspx", user.Last.ToString());
                    Assert.NotNull(db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE P_ID = " + p_id));
                }
                finally
                {
                    web.Post("features.aspx", new Dictionary<string, string> { { "cmd", "remove" }, { "key", "3015" }, { "u_id", id.ToString() } });
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // DataService.aspx (remote sites' data accepted, key 4394) clears a remote site's data at the
        // request of that site, its GUID in the SiteGuid header as with its data; without it, not.
        [Fact]
        public void RemoteSiteDataClearedOnlyAtTheSitesRequest()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            using (var client = new HttpClient { BaseAddress = WebSession.Site })
            {
                var config = WebSession.Values(db, "Config");
                int rs = db.GetNextID("RemoteSite", "RS_ID"), p_id = ReportPagesTests.AddPrinter(db);
                string guid = Guid.NewGuid().ToString(), cleanup = "DataService.aspx?mode=cleanup&rsid=" + rs;
                db.Insert("RemoteSite", "RS_ID", rs, "Name", "branch " + rs, "SiteGuid", guid).Exec();
                db.ExecSql("UPDATE [Printer] SET RS_ID = " + rs + " WHERE P_ID = " + p_id);
                db.ExecSql("DELETE FROM [Config] WHERE [Key] = 4394");
                db.Insert("Config", "Key", 4394, "Value", "true").Exec();
                try
                {
                    web.Get("ClearCache.aspx");
                    client.GetAsync(cleanup).Result.EnsureSuccessStatusCode();
                    Assert.NotNull(db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE P_ID = " + p_id));
                    var request = new HttpRequestMessage(HttpMethod.Get, cleanup);
                    request.Headers.Add("SiteGuid", guid);
                    request.Headers.Add("SiteName", "branch " + rs);
                    client.SendAsync(request).Result.EnsureSuccessStatusCode();
                    Assert.Null(db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE P_ID = " + p_id));
                }
                finally
                {
                    WebSession.PutBack(db, "Config", config);
                    db.ExecSql("DELETE FROM [RemoteSite] WHERE RS_ID = " + rs);
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx");
                }
            }
        }

        // DataService.aspx's export (remote sites' data accepted, key 4394) gives the data that the
        // site forwards, its printers among them, to a logged-in admin; without a login, nothing.
        [Fact]
        public void DataServiceExportGoesToALoggedInAdminAlone()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            using (var client = new HttpClient { BaseAddress = WebSession.Site })
            {
                var config = WebSession.Values(db, "Config");
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "LastUpdate", DateTime.Now).Where.Fld("P_ID").EQ.Int(p_id).Exec();
                db.ExecSql("DELETE FROM [Config] WHERE [Key] = 4394");
                db.Insert("Config", "Key", 4394, "Value", "true").Exec();
                try
                {
                    web.Get("ClearCache.aspx");
                    string printer = "<Printer P_ID=\"" + p_id + "\"";
                    Assert.DoesNotContain(printer, client.GetStringAsync("DataService.aspx?mode=export").Result);
                    Assert.Contains(printer, web.Get("DataService.aspx?mode=export"));
                }
                finally
                {
                    WebSession.PutBack(db, "Config", config);
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx");
                }
            }
        }

        // A user who is no admin is refused what the pages leave to admins: AlertForm's test run of a
        // program and an alert that runs one, Attr's static-IP attributes (an admin's add those missing
        // and keep a value set), CalendarForm's delete of a calendar image, OrderSupplies' message.
        [Fact]
        public void AdminActionsAreRefusedToOtherUsers()
        {
            using (var db = WebSession.Db())
            using (var admin = new WebSession())
            using (var user = new WebSession())
            {
                int id = AddOperator(db), p_id = ReportPagesTests.AddPrinter(db), e_id = 900000 + id;
                string staticIp = "('PrinterIP', 'SubnetMask', 'DefaultGateway')";
                object lowestKey = db.ExecSqlScalar("SELECT MIN([Key]) FROM [VarKey]");
                string image = "cal" + id + ".png";
                try
                {
                    user.Login("op" + id, Password);
                    foreach (string action in new[] { "1", "2" })   // run a program, send a trap
                    {
                        string run = user.Post("AlertForm.aspx", new Dictionary<string, string> { { "P_ID", "0" }, { "E_ID", "" + e_id },
                            { "interval", "0" }, { "Action", action }, { "BasedOn", "0" }, { "location", "/tmp/none" + id }, { "btnTestRunProgram", "Test Run" } });
                        Assert.Contains("for Administrators only", run);
                        Assert.DoesNotContain("Test Run Program", run);
                    }
                    Assert.Null(db.ExecSqlScalar("SELECT [A_ID] FROM [Alert] WHERE [E_ID] = " + e_id + " AND [AlertType] = 1"));

                    admin.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    admin.Post("attr.aspx", new Dictionary<string, string> { { "P_ID", "" + p_id }, { "mode", "save" }, { "AddUserAttrName", "PrinterIP" }, { "AddUserAttrVal", "10.0.0.5" } });
                    string attr = "Attr.aspx?mode=edit&P_ID=" + p_id + "&AddConfigIPAttr=true", staticIpValues = "SELECT COUNT(*) FROM [VarVal] v JOIN [VarKey] k ON k.[Key] = v.[Key] WHERE v.P_ID = " + p_id + " AND k.[Name] IN " + staticIp;
                    user.Get(attr);
                    Assert.Equal(1, Convert.ToInt32(db.ExecSqlScalar(staticIpValues)));
                    admin.Get(attr);
                    Assert.Equal(3, Convert.ToInt32(db.ExecSqlScalar(staticIpValues)));
                    Assert.Contains("value=\"10.0.0.5\"", admin.Get("Attr.aspx?mode=edit&P_ID=" + p_id));

                    admin.PostBack("CalendarUpload.aspx", admin.Get("CalendarUpload.aspx"), new Dictionary<string, string> { { "__EVENTTARGET", "Button1" } }, Tuple.Create("File1", image, new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
                    user.Get("CalendarForm.aspx?mode=deletefile&filename=" + image);
                    Assert.Contains("filename=" + image, admin.Get("CalendarForm.aspx"));

                    string subject = "Order " + Guid.NewGuid().ToString("N").Substring(0, 8);
                    user.Post("OrderSupplies.aspx", new Dictionary<string, string> { { "mode", "customizeSave" }, { "printSubject", subject } });
                    Assert.DoesNotContain(subject, admin.Get("OrderSupplies.aspx?mode=customizeForm"));
                }
                finally
                {
                    admin.Get("CalendarForm.aspx?mode=deletefile&filename=" + image);
                    db.ExecSql("DELETE FROM [Alert] WHERE [E_ID] = " + e_id);
                    db.ExecSql("DELETE FROM [VarKey] WHERE [Name] IN " + staticIp + " AND [Key] < " + Math.Min(0, Convert.ToInt32(lowestKey)));
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                    ReportPagesTests.RemovePrinter(db, p_id);
                    admin.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // A printer added to a group on AddPrinterToGroup counts in its group on PrinterGroups at once.
        [Fact]
        public void PrinterAddedToGroupShowsInItAtOnce()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db), group = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", group, "Type", 1, "Status", 0, "RS_ID", 0, "Name", "Lab " + group).Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", group).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string row = "GroupP_ID=" + group + "'><img[^>]*>Lab " + group + "</a></td><td>[^<]*</td><td>[^<]*</td><td>";
                    Assert.Matches(row + "0<", web.Get("PrinterGroups.aspx"));
                    web.Get("AddPrinterToGroup.aspx?GroupP_ID=" + group + "&PrinterP_ID=" + p_id + "&btnSave=Save");
                    Assert.Matches(row + "1<", web.Get("PrinterGroups.aspx"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID IN (" + p_id + ", " + group + ")");
                    ReportPagesTests.RemovePrinter(db, p_id);
                    ReportPagesTests.RemovePrinter(db, group);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // Demo mode logs in as its own user (48): the page shows the header with that user and the menu,
        // and the demo bar offers the menu's tabs.
        [Fact]
        public void DemoModeShowsHeaderAndMenu()
        {
            using (var web = new WebSession())
            {
                Assert.Contains("Intro.aspx?fromdemo=true", web.Get("default.aspx?mode=demo"));
                string intro = web.Get("Intro.aspx?fromdemo=true");
                Assert.Contains("User: Guest", intro);
                Assert.Contains("igUrl=\"Printers.aspx\"", intro);
                Assert.Contains("<option value='intro.aspx?menu=printers'>", web.Get("demo.aspx"));   // the demo bar's pages
            }
        }

        // The first address range saved on Discovery can be deleted; subnet 1, the local broadcast, stays.
        [Fact]
        public void FirstSavedRangeIsDeletedAndSubnetOneStays()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                web.Get("Discovery.aspx?mode=save&protocol=2217&address=192.0.2.1&address2=192.0.2.9&group=0");
                object id = db.ExecSqlScalar("SELECT MAX([ID]) FROM [Subnet]");
                try
                {
                    Assert.Contains("id=" + id + "'>192.0.2.1 - 192.0.2.9", web.Get("Discovery.aspx"));
                    web.Get("Discovery.aspx?mode=delete&id=" + id);
                    Assert.Null(db.ExecSqlScalar("SELECT [ID] FROM [Subnet] WHERE [ID] = " + id));
                    Assert.Contains("Cannot delete default exclude address", web.Get("Discovery.aspx?mode=delete&id=1"));
                    Assert.Equal("255.255.255.255", db.ExecSqlScalar("SELECT [Address] FROM [Subnet] WHERE [ID] = 1"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [Subnet] WHERE [ID] = " + id + " AND [ID] <> 1");
                }
            }
        }

        // PrinterConfig sets a printer's name over SNMP with the printer's write community (none
        // saved: its community), not with a setting that nothing saves.
        [Fact]
        public void PrinterConfigSetsTheNameWithThePrintersCommunity()
        {
            using (var agent = new SnmpAgent(161) { Community = "fleet" })
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Str("1.3.6.1.2.1.1.5.0", "old name");
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", new object[] { "Address", "127.0.0.1", "Protocol", "IP", "community", "fleet" }).Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    web.Post("PrinterConfig.aspx?P_ID=" + p_id, new Dictionary<string, string>
                        { { "ConfigMode", "1073" }, { "key4426", "Front desk" }, { "cmdApply", "Apply" } });
                    Assert.Equal("Front desk", agent.Text("1.3.6.1.2.1.1.5.0"));
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // Discovery shows a saved range, its group's name and location as text, and its form keeps an
        // address holding '&' or an apostrophe whole and offers the group by its name.
        [Fact]
        public void DiscoveryShowsSavedAddressesAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", p_id, "Type", 1, "Status", 0, "RS_ID", 0, "Name", "a\"<b>x", "Location", "Floor <u>1").Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", p_id).Exec();
                web.Get("Discovery.aspx?mode=save&protocol=2217&address=Ann%20%26%20Bob&address2=O'Neil&group=" + p_id);
                object id = db.ExecSqlScalar("SELECT MAX([ID]) FROM [Subnet]");
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string list = web.Get("Discovery.aspx?GroupP_ID=" + p_id);
                    Assert.Contains(": a&quot;&lt;b&gt;x, Floor &lt;u&gt;1</h3>", list);
                    Assert.Contains("id=" + id + "'>Ann &amp; Bob - O&#39;Neil</a>", list);
                    Assert.Contains("'>a&quot;&lt;b&gt;x</a></td><td>Floor &lt;u&gt;1</td>", list);
                    string form = web.Get("Discovery.aspx?mode=form&id=" + id);
                    Assert.Contains("value='Ann &amp; Bob'", form);
                    Assert.Contains("value='O&#39;Neil'", form);
                    Assert.Contains(">a&quot;&lt;b&gt;x; Floor &lt;u&gt;1</option>", form);
                }
                finally
                {
                    db.ExecSql("DELETE FROM [Subnet] WHERE [ID] = " + id + " AND [ID] <> 1");
                    db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID = " + p_id);
                    db.ExecSql("DELETE FROM [Printer] WHERE P_ID = " + p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }

        // PrinterGroupEdit shows a group's subgroups (name, location), its subnets, and the group that
        // printers are added to as text.
        [Fact]
        public void PrinterGroupEditShowsSubgroupsAndSubnetsAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int parent = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", parent, "Type", 1, "Status", 0, "RS_ID", 0, "Name", "parent test").Exec();
                db.Insert("Printer", "P_ID", parent + 1, "Type", 1, "Status", 0, "RS_ID", 0, "Name", "a\"<b>x", "Location", "Floor <u>1").Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", parent).Exec();
                db.Insert("PrinterGroup", "ParentP_ID", parent, "P_ID", parent + 1).Exec();
                int id = db.GetNextID("Subnet", "ID");
                db.Insert("Subnet", "ID", id, "Name", "n", "Protocol", "829", "Address", "Ann & Bob", "Mask", "O'Neil", "Address2", "Floor <u>1", "P_ID", parent).Exec();
                int p_id = ReportPagesTests.AddPrinter(db);
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string page = web.Get("PrinterGroupEdit.aspx?P_ID=" + parent);
                    Assert.Contains("'>a&quot;&lt;b&gt;x</a></td><td>Floor &lt;u&gt;1</td>", page);
                    Assert.Contains("id=" + id + "'>Ann &amp; Bob Ann &amp; Bob - Floor &lt;u&gt;1 / O&#39;Neil</a>", page);
                    Assert.Contains(": a&quot;&lt;b&gt;x<", web.Get("PrinterGroupEdit.aspx?P_ID=" + parent + "&cmdAddToGroup=1&GroupP_ID=" + (parent + 1) + "&CheckedP_ID=" + p_id));
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    db.ExecSql("DELETE FROM [Subnet] WHERE [ID] = " + id);
                    db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID IN (" + parent + ", " + (parent + 1) + ")");
                    db.ExecSql("DELETE FROM [Printer] WHERE P_ID IN (" + parent + ", " + (parent + 1) + ")");
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }
    }
}
