using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using OBTAVEL.Common;
using PSVCore;
using Xunit;

namespace Tests.Web
{
    // The report pages that TonerForm and CounterListForm post to (Reports.aspx, CounterList.aspx),
    // the report forms (TonerForm, the printing report's schedule), and Supplies Levels and Supplies
    // Logs (SuppliesLevels.aspx, SuppliesLogs.aspx), on the running web application, for a printer
    // whose collected values the test writes as the collector does (VarVal: the value now, VarLog:
    // its history); the printer list is reloaded through the report's Clear Cache.
    public class ReportPagesTests
    {
        internal static int AddPrinter(ObtavelDatabase db, params object[] keyTimeValues)
        {
            int p_id = db.GetNextID("Printer", "P_ID");
            db.Insert("Printer", "P_ID", p_id, "Type", 0, "Status", 0, "RS_ID", 0, "Address", "report-test-" + p_id, "Model", "Test Model", "Name", "test").Exec();
            for (int i = 0; i < keyTimeValues.Length; i += 3)
            {
                db.Insert("VarLog", "Printer", p_id, "Key", keyTimeValues[i], "DateTime", keyTimeValues[i + 1], "Value", keyTimeValues[i + 2]).Exec();
                db.ExecSql("DELETE FROM [VarVal] WHERE P_ID = " + p_id + " AND [Key] = " + keyTimeValues[i]);
                db.Insert("VarVal", "P_ID", p_id, "Key", keyTimeValues[i], "DT", keyTimeValues[i + 1], "Value", keyTimeValues[i + 2]).Exec();
            }
            return p_id;
        }

        internal static void RemovePrinter(ObtavelDatabase db, int p_id)
        {
            db.ExecSql("DELETE FROM [VarLog] WHERE Printer = " + p_id);
            db.ExecSql("DELETE FROM [VarVal] WHERE P_ID = " + p_id);
            db.ExecSql("DELETE FROM [PrinterGroup] WHERE P_ID = " + p_id);   // a printer added by PrinterForm is in the root group
            db.ExecSql("DELETE FROM [Printer] WHERE P_ID = " + p_id);
        }

        // PrinterReports shows the printer's name and location (from the device) as text.
        [Fact]
        public void PrinterReportsShowsNameAndLocationAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db);
                db.Update("Printer", "Name", "a\"<b>x", "Location", "O'Neil").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    Assert.Contains("; " + WebUtility.HtmlEncode("a\"<b>x; O'Neil") + "</a>", web.Get("PrinterReports.aspx?P_ID=" + p_id));
                }
                finally
                {
                    RemovePrinter(db, p_id);
                }
            }
        }

        // Cyan toner (key 466, percent left): a new cartridge at 100% 20 days ago, 70% 10 days ago,
        // 40% now: 3% a day, so it runs out in about 13 days; a bad number field is refused.
        [Fact]
        public void SuppliesUsageShowsLevelStartAndRunOutDay()
        {
            DateTime now = DateTime.Now.AddMinutes(-5);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db, 466, now.AddDays(-21), "15", 466, now.AddDays(-20), "100", 466, now.AddDays(-10), "70", 466, now, "40");
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    var xd = new XmlDocument();
                    xd.LoadXml(web.Get("Reports.aspx?mode=usage&P_ID=" + p_id + "&supplytype=toner&format=xml&dataolderdays=30"));
                    var supply = (XmlElement)xd.SelectSingleNode("//printer[@p_id='" + p_id + "']/supply");
                    Assert.NotNull(supply);   // the data dictionary names key 466 with its OID (the collector's)
                    Assert.Equal("40%", supply.GetAttribute("percentLeft"));
                    Assert.Equal("100%", supply.GetAttribute("startValue"));
                    Assert.InRange(int.Parse(supply.GetAttribute("daysLeft")), 12, 14);
                    Assert.Contains("40%", web.Get("Reports.aspx?mode=usage&P_ID=" + p_id + "&supplytype=toner&format=htmlchart"));
                    Assert.Contains("class=textError", web.Get("Reports.aspx?mode=usage&P_ID=" + p_id + "&showredpercent=ten"));
                }
                finally
                {
                    RemovePrinter(db, p_id);
                }
            }
        }

        // The total page counter (key 342) read 1000, 1250, 1600 on three days: 600 pages in the
        // period, 300 a day; a From date that is no date is refused.
        [Fact]
        public void CounterReportShowsPagesOfThePeriod()
        {
            DateTime day = DateTime.Today.AddDays(-3).AddHours(10);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db, 342, day, "1000", 342, day.AddDays(1), "1250", 342, day.AddDays(2), "1600");
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    string query = "CounterList.aspx?Printer=" + p_id + "&DateFrom=" + day.ToString("yyyy-MM-dd") + "&DateTo=" + DateTime.Today.ToString("yyyy-MM-dd") + "&pagesper=0&chkData=on&radFormat=";
                    string[] row = web.Get(query + "fCSV").Split('\n').Select(l => l.Split(',')).First(c => c[0] == "report-test-" + p_id);
                    Assert.Equal(new[] { "1000", "1600", "600", "300" }, new[] { row[4], row[6], row[7], row[8] });
                    Assert.Contains("600", web.Get(query + "fHTML&chkDataByDate=on&chkChart=on"));
                    Assert.Contains("class=textError", web.Get(query.Replace("DateFrom=" + day.ToString("yyyy-MM-dd"), "DateFrom=2026-13-45") + "fHTML"));
                }
                finally
                {
                    RemovePrinter(db, p_id);
                }
            }
        }

        // TonerForm shows its number fields back as typed, a quote too.
        [Fact]
        public void TonerFormShowsItsNumbersAsTyped()
        {
            using (var web = new WebSession())
            {
                string page = web.Get("TonerForm.aspx?dataolderdays=9%22&showredpercent=9%22&showreddays=9%22&minDaysForForecast=7%27");
                foreach (string field in new[] { "dataolderdays", "showredpercent", "showreddays" })
                    Assert.Equal("9\"", WebUtility.HtmlDecode(Regex.Match(page, "NAME=\"" + field + "\" VALUE=\"([^\"]*)\"").Groups[1].Value));
                Assert.Equal("7'", WebUtility.HtmlDecode(Regex.Match(page, "name=minDaysForForecast size=1 value='([^']*)'").Groups[1].Value));
            }
        }

        // The printing report's schedule offers a group by its name and location as text.
        [Fact]
        public void PrintingReportScheduleShowsGroupNameAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db);
                db.Update("Printer", "Type", 1, "Name", "a\"<b>x", "Location", "O'Neil").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                db.Insert("PrinterGroup", "ParentP_ID", 0, "P_ID", p_id).Exec();
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    Assert.Contains(">Group: " + WebUtility.HtmlEncode("a\"<b>x, O'Neil") + "</option>", web.Get("Schedule.aspx?type=4390&mode=add"));
                }
                finally
                {
                    RemovePrinter(db, p_id);
                }
            }
        }

        // Supplies Levels' test data (action=testdata) shows a .data file of the data directory,
        // also when named by its full path; the file's path elsewhere reads the data directory's.
        [Fact]
        public void TestDataReadsTheDataDirectoryOnly()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string inData = Path.Combine(PsvConfig.DataDirectory, "PSV_" + tag + ".data"), outside = Path.Combine(Path.GetTempPath(), "PSV_out" + tag + ".data");
            File.WriteAllBytes(inData, ZipUtil.GzCompress("in data " + tag));
            File.WriteAllBytes(outside, ZipUtil.GzCompress("outside " + tag));
            using (var web = new WebSession())
            try
            {
                Assert.Contains("<pre>in data " + tag + "</pre>", web.Get("SuppliesLevels.aspx?action=testdata&filepath=" + WebUtility.UrlEncode(inData)));
                Assert.DoesNotContain("outside " + tag, web.Get("SuppliesLevels.aspx?action=testdata&filepath=" + WebUtility.UrlEncode(outside)));
                Assert.False(File.Exists(outside.Replace(".data", ".txt")));
            }
            finally
            {
                foreach (string file in new[] { inData, outside })
                {
                    File.Delete(file);
                    File.Delete(file.Replace(".data", ".txt"));
                }
            }
        }

        // Supplies Levels' device search "file:" names a CSV of addresses in the data directory: a
        // CSV elsewhere is not read, so its contact person does not become the printer's name. The
        // search shows back in its field as typed.
        [Fact]
        public void DeviceSearchFileIsTakenFromTheDataDirectory()
        {
            string csv = Path.Combine(Path.GetTempPath(), "devices" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv");
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = AddPrinter(db);
                File.WriteAllText(csv, "Address,Location,Contact Person\r\nreport-test-" + p_id + ",Elsewhere,Other Name\r\n");
                try
                {
                    web.Get("Reports.aspx?action=ClearCache");
                    web.Get("SuppliesLevels.aspx?btnShow=Show+Low+Values&format=web&groupP_ID=0&lowToner=30&deviceSearch=" + WebUtility.UrlEncode("file:" + csv));
                    Assert.DoesNotContain("Other Name", web.Get("PrinterReports.aspx?P_ID=" + p_id));
                    Assert.Contains("name=deviceSearch value='O&#39;Brien'", web.Get("SuppliesLevels.aspx?deviceSearch=O%27Brien"));
                }
                finally
                {
                    RemovePrinter(db, p_id);
                    File.Delete(csv);
                }
            }
        }

        // Supplies Logs sends and shows a report file of its folder; a name that leads out of the
        // folder is no file of it.
        [Fact]
        public void SuppliesLogsSendsFilesOfItsFolderOnly()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8), name = "LowSupplies_" + tag + ".csv";
            string inFolder = Path.Combine(OBTAVEL.Web.SuppliesLogs.FolderPath, name), outside = Path.Combine(PsvConfig.TargetDirectory, "reports", name);
            Directory.CreateDirectory(OBTAVEL.Web.SuppliesLogs.FolderPath);
            File.WriteAllText(inFolder, "Address,Level\r\n127.0.1.11,in " + tag + "\r\n");
            File.WriteAllText(outside, "Address,Level\r\n127.0.1.11,out " + tag + "\r\n");
            using (var web = new WebSession())
            try
            {
                Assert.Contains("in " + tag, web.Get("SuppliesLogs.aspx?action=getCsv&fileName=" + name));
                Assert.Contains("<td>in " + tag + "</td>", web.Get("SuppliesLogs.aspx?cmdShowCsv=Show&fileName=" + name));
                Assert.DoesNotContain("out " + tag, web.Get("SuppliesLogs.aspx?action=getCsv&fileName=../" + name));
                Assert.DoesNotContain("out " + tag, web.Get("SuppliesLogs.aspx?cmdShowCsv=Show&fileName=../" + name));
            }
            finally
            {
                File.Delete(inFolder);
                File.Delete(outside);
            }
        }

        // Supplies Levels' template run (template=SC_ID) keeps its CSV in the Supplies Logs folder
        // also when the schedule's description has a slash, and sends the CSV alone.
        [Fact]
        public void TemplateRunKeepsItsLogWhenTheDescriptionHasASlash()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int sc_id = db.GetNextID("Schedule", "SC_ID");
                db.Insert("Schedule", "SC_ID", sc_id, "Type", 4731, "DateTime", DateTime.Now.AddYears(1), "QueryString", "format=csv&groupP_ID=0", "Description", "Toner/Drum " + tag).Exec();
                try
                {
                    Assert.DoesNotContain("<font color=red>", web.Get("SuppliesLevels.aspx?template=" + sc_id + "&dtFrom=" + DateTime.Today.ToString("yyyy-MM-dd")));
                    Assert.Single(Directory.GetFiles(OBTAVEL.Web.SuppliesLogs.FolderPath, "*Toner_Drum_" + tag + "*"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [Schedule] WHERE SC_ID = " + sc_id);
                    foreach (string file in Directory.GetFiles(OBTAVEL.Web.SuppliesLogs.FolderPath, "*" + tag + "*"))
                        File.Delete(file);
                }
            }
        }
    }
}
