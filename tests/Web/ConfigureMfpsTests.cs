/*
 * Drives two configuration pages of the running web site over HTTP. The first test saves an MB470
 * through DbPrinter.SavePrinter and empties its device folder. It then logs in as admin and clears
 * the site cache so the page sees the new printer. Finally it reads, adds, edits and deletes scan
 * profiles, checking both the rendered table and the folder's ScanProfiles.csv. The second test
 * starts the PJL device script as its own process, inserts a printer row for it, and sets and
 * reads back a fax book through ConfigMFP.aspx with WebSession. Each test removes its printer row
 * and folder and clears the cache again in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using OBTAVEL.Common;
using PSVCore;
using Xunit;
using DbPrinter = OBTAVEL.Common.Database.Tables.Printer;

namespace Tests.Web
{
    // ConfigureMFPs.aspx as build/web-start.sh serves it (address in WEB_URL, else
    // http://127.0.0.1:8080/), with an MB470 added through the program's own save and its device
    // stand-in's folder (stubs/MfpDevice): a device's scan profiles read, two added, one edited,
    // one deleted, read back, as the page's form posts them.
    public class ConfigureMfpsTests
    {
        /// <summary>
        /// WEB_URL overrides the default; the trailing slash matters, because relative page names
        /// are resolved against this base.
        /// </summary>
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8080/");
        /// <summary>
        /// The printer saved by the first test; its device folder is named after this address.
        /// </summary>
        const string Address = "127.0.0.199";

        [Fact]
        public void ScanProfilesAreReadAddedEditedAndDeletedOnTheDevice()
        {
            // Set before GetPsvDatabase, which goes through EditionOption.Current.
            EditionOption.Current = new PSVEditionOption();   // as the application's start sets it
            PSVPrinter p;
            int conflict;
            // SavePrinter hands back the new printer in p, whose P_ID the page form and the
            // cleanup use.
            using (ObtavelDatabase db = EditionOption.Current.GetPsvDatabase())
                DbPrinter.SavePrinter(db, PSVDataCache.Get(0, db), Address, "", "MB470", null, "IP",
                    "02-00-00-00-01-99", "Test MFP", "Lab", "", 0, 0, null, false, out p, out conflict);
            string device = PsvConfig.DataDirectory + @"\Devices\" + Address;
            // A folder left by an earlier run is removed so the first Get finds no profiles, which
            // the DoesNotContain on ?action=edit checks.
            if (Directory.Exists(device))
                Directory.Delete(device, true);
            Directory.CreateDirectory(device);

            // The cookie container keeps the login session across every later request of this
            // client.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler) { BaseAddress = Site, Timeout = TimeSpan.FromMinutes(2) })
            try
            {
                Post(client, "LoginForm.aspx", "username", "admin", "password", "password", "submit", "Login", "redir", "", "mode", "");
                client.GetAsync("ClearCache.aspx?ClearPSVDataForRefresh=1").Wait();   // the new printer
                string pid = p.P_ID.ToString();
                // Sent with every post: the printer id, reading from the device, and the Advanced
                // view.
                string[] form = { "p_id", pid, "source", "device", "view", "Advanced" };

                string page = Post(client, "ConfigureMFPs.aspx", form, "actionGet", "Get");
                Assert.Contains("Scan Profiles from Device " + Address, page);
                Assert.DoesNotContain("?action=edit", page);

                foreach (string name in new[] { "Scans", "Invoices" })
                {
                    string add = Post(client, "ConfigureMFPs.aspx", form, "actionAdd", "Add");
                    // Add renders a blank form whose hidden _RecordID carries the next profile
                    // number; Apply posts that id back with the profile fields.
                    string id = Regex.Match(add, "name='_RecordID' value='(\\d+)'").Groups[1].Value;
                    page = Post(client, "ConfigureMFPs.aspx", form, "_RecordID", id, "Name", name, "Address", "files.local",
                        "Folder", name.ToLower(), "UserName", "scan", "Password", "pw", "actionSaveToDevice", "Apply");
                    Assert.Contains("Adding profile", page);
                }
                // Record ids are shown with two digits, so the second profile added, Invoices, is
                // listed as 02.
                Assert.Contains("02</a></td><td>Invoices</td>", page);

                // Posting the existing _RecordID 01 with new values updates that profile instead
                // of adding one, as Updating profile confirms.
                page = Post(client, "ConfigureMFPs.aspx", form, "_RecordID", "01", "Name", "Scans2", "Address", "10.0.0.5",
                    "Folder", "s2", "UserName", "scan", "Password", "pw2", "actionSaveToDevice", "Apply");
                Assert.Contains("Updating profile", page);
                page = Post(client, "ConfigureMFPs.aspx", form, "_RecordID", "02", "actionDelete", "Delete");
                page = Post(client, "ConfigureMFPs.aspx", form, "actionGet", "Get");

                Assert.Contains("01</a></td><td>Scans2</td><td>10.0.0.5</td>", page);
                Assert.DoesNotContain("Invoices", page);
                // The page lists the remaining profile as 01, while the CSV stores it with record
                // id 0 under a header line.
                Assert.Equal("RecordID,Name,Address,Folder,UserName,Password\r\n0,Scans2,10.0.0.5,s2,scan,pw2\r\n",
                    File.ReadAllText(device + @"\ScanProfiles.csv"));
            }
            finally
            {
                Directory.Delete(device, true);
                using (ObtavelDatabase db = EditionOption.Current.GetPsvDatabase())
                    db.DotSql.Delete.Tbl("Printer").Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
                // Clears the cache again so the site drops the deleted printer.
                client.GetAsync("ClearCache.aspx?ClearPSVDataForRefresh=1").Wait();
            }
        }

        // ConfigMFP.aspx, for a browser of the device's subnet: an MB470's fax book, kept by its PJL on
        // port 9100 (stubs/MfpDevice/pjl_device.py), is set through the page's form and read back.
        [Fact]
        public void FaxBookIsSetOnTheDeviceAndReadBack()
        {
            const string Mfp = "127.0.0.198";
            string data = Path.Combine(Path.GetTempPath(), "mfp" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "MfpDevice", "pjl_device.py");
            using (var device = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + Mfp + " MB470 \"" + data + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                // Blocks until the script prints its first line, so the requests start only after
                // it is listening.
                device.StandardOutput.ReadLine();   // listening
                int p_id = db.GetNextID("Printer", "P_ID");
                db.Insert("Printer", "P_ID", p_id, "Type", 0, "Status", 0, "RS_ID", 0, "Address", Mfp, "IPaddres", Mfp, "Protocol", "IP", "MACaddress", "02-00-00-00-01-98", "Model", "MB470", "Name", "fax test").Exec();
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    var form = new Dictionary<string, string> { { "P_ID", p_id.ToString() }, { "configForm", "fax" }, { "cmdGet", "Get" } };
                    // Before any Set, the fax number must not appear, which shows the read came
                    // from the fresh data folder.
                    Assert.DoesNotContain("0123456789", web.Post("ConfigMFP.aspx", form));
                    // The fax book is posted as CSV text: a header line and one entry.
                    form["Fax_Phone_Numbers"] = "EntryNumber,Name,FaxNumber\r\n001,Office,0123456789";
                    form["cmdSet"] = "Set Device";
                    web.Post("ConfigMFP.aspx", form);
                    // Removing the Set fields turns the next post into a plain Get, so the number
                    // shown is read back from the device.
                    form.Remove("Fax_Phone_Numbers");
                    form.Remove("cmdSet");
                    Assert.Contains("001,Office,0123456789</textarea>", web.Post("ConfigMFP.aspx", form));
                }
                finally
                {
                    // The script is killed before its data folder is deleted.
                    device.Kill();
                    db.ExecSql("DELETE FROM [Printer] WHERE P_ID = " + p_id);
                    web.Get("Reports.aspx?action=ClearCache");
                    Directory.Delete(data, true);
                }
            }
        }

        static string Post(HttpClient client, string url, params string[] nameValues)
        {
            return Post(client, url, new string[0], nameValues);
        }

        /// <summary>
        /// Joins the form and nameValues pairs, form first, and drops an odd trailing element of
        /// either. For example, form {"p_id","7"} with ("actionGet","Get") posts
        /// p_id=7&amp;actionGet=Get. It asserts a 200 answer and blocks on the body.
        /// </summary>
        static string Post(HttpClient client, string url, string[] form, params string[] nameValues)
        {
            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < form.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            var response = client.PostAsync(url, new FormUrlEncodedContent(fields)).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
