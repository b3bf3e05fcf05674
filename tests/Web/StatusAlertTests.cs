using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Tests.Common;
using Xunit;

namespace Tests.Web
{
    // An alert on an event group (EventForm, EventGroupForm) of events made from status messages
    // (EventAdd), on the running web application: DataAlerts collects the status of the test's
    // printer, the test's own SNMP agent on 127.0.0.1, which reports "Front door open", and the
    // alert (log only, no mail) matches that message, with details shown. The agent answers after
    // 0.2 s, as a slow printer does: its status code is collected once.
    public class StatusAlertTests
    {
        [Fact]
        public void AlertOnEventGroupOfStatusMessagesFires()
        {
            string stamp = (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000).ToString();
            using (var agent = new SnmpAgent(161) { Delay = 200 })
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Bytes("1.3.6.1.2.1.2.2.1.6.1", 2, 0x50, 0x4E, 0, 0x0C, 1)
                    .Int("1.3.6.1.2.1.43.18.1.1.6.1.1", 40021).Str("1.3.6.1.2.1.43.18.1.1.8.1.1", "Front door open");
                db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
                int p_id = db.GetNextID("Printer", "P_ID"), lastLog = db.GetNextID("ActionLog", "ID") - 1;
                db.Insert("Printer", "P_ID", p_id, "Type", 0, "Status", 0, "RS_ID", 0, "Address", "127.0.0.1", "IPaddres", "127.0.0.1",
                    "Protocol", "IP", "MACaddress", "02-50-4E-00-0C-01", "Model", "Test Model", "Name", "alert-test").Exec();
                try
                {
                    web.Post("EventAdd.aspx", new Dictionary<string, string> { { "name", "Door " + stamp }, { "severity", "0" }, { "status", "Front door open" }, { "add", "Add" } });
                    web.Post("EventAdd.aspx", new Dictionary<string, string> { { "name", "Jam " + stamp }, { "severity", "0" }, { "status", "paper jam" }, { "add", "Add" } });
                    web.Get("EventForm.aspx?Type=1&Name=Faults" + stamp + "&severity=0&btnSave=Save");
                    string group = db.ExecSqlScalar("SELECT [E_ID] FROM [Event] WHERE [Name] = 'Faults" + stamp + "'").ToString();
                    foreach (string member in new[] { "Door ", "Jam " })
                        web.Get("EventGroupForm.aspx?ParentE_ID=" + group + "&btnSave=Save&E_ID="
                            + db.ExecSqlScalar("SELECT [E_ID] FROM [Event] WHERE [Name] = '" + member + stamp + "'"));
                    web.Post("AlertForm.aspx", new Dictionary<string, string> { { "P_ID", p_id.ToString() }, { "E_ID", group },
                        { "interval", "0" }, { "BasedOn", "0" }, { "Action", "2" }, { "btnSave", "Save" } });
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");

                    string run = web.Get("DataAlerts.aspx?status=on&alerts=on&ShowDetails=on&cmd=Go");

                    Assert.Matches("Alert: \\[Faults" + stamp + "\\][^\\[]*127\\.0\\.0\\.1 MATCH STATUS DESCRIPTION: Front door open", run);
                    Assert.Equal("40021", db.ExecSqlScalar("SELECT [Value] FROM [VarVal] WHERE [P_ID] = " + p_id + " AND [Key] = 1321"));
                    Assert.Equal(1, Convert.ToInt32(db.ExecSqlScalar("SELECT COUNT(*) FROM [AlertEventLog] WHERE [P_ID] = " + p_id
                        + " AND [E_ID] = " + group + " AND [Value] = 'Front door open'")));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [Alert] WHERE [P_ID] = " + p_id);
                    db.ExecSql("DELETE FROM [AlertEventLog] WHERE [P_ID] = " + p_id);
                    db.ExecSql("DELETE FROM [ActionLog] WHERE [ID] > " + lastLog + " AND [Type] IN (3033, 3035)");   // DataAlerts' status and alerts runs
                    string events = "'Door " + stamp + "', 'Jam " + stamp + "', 'Faults" + stamp + "'";
                    db.ExecSql("DELETE FROM [EventGroup] WHERE [ParentE_ID] IN (SELECT [E_ID] FROM [Event] WHERE [Name] IN (" + events + "))");
                    db.ExecSql("DELETE FROM [Event] WHERE [Name] IN (" + events + ")");
                    ReportPagesTests.RemovePrinter(db, p_id);
                }
            }
        }

        // Status offers a collected status message with an apostrophe as it is, and choosing it
        // lists its printer, whose name (the device's system name) shows as text.
        [Fact]
        public void StatusMessageWithApostropheListsItsPrinter()
        {
            string message = "Load 'A4' " + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int p_id = ReportPagesTests.AddPrinter(db, 1322, DateTime.Now, message);
                db.Update("Printer", "Name", "front <i>desk").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    string offered = WebUtility.HtmlDecode(Regex.Match(web.Get("Status.aspx?actionReload=Reload"), "<option value='([^']*)'>Load").Groups[1].Value);
                    Assert.Equal(message, offered);
                    string list = web.Get("Status.aspx?stsMsg=" + Uri.EscapeDataString(offered));
                    Assert.Contains("p_id=" + p_id + "'", list);
                    Assert.Contains("<td>front &lt;i&gt;desk</td>", list);
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    web.Get("Status.aspx?actionReload=Reload");
                }
            }
        }

        // Status's SNMP scan of the printers in the database lists the answering printer with its
        // model as text, then the system name that it gives.
        [Fact]
        public void SnmpScanShowsTheModelAsText()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Int("1.3.6.1.2.1.43.5.1.1.3.1", 3).Str("1.3.6.1.2.1.1.5.0", "front desk");
                db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
                int p_id = ReportPagesTests.AddPrinter(db);
                db.Update("Printer", "Address", "127.0.0.1", "IPaddres", "127.0.0.1", "Protocol", "IP", "MACaddress", "02-50-4E-00-0C-02", "Model", "Laser <b>A1").Where.Fld("P_ID").EQ.Int(p_id).Exec();
                try
                {
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                    Assert.Contains(">127.0.0.1</a> : Laser &lt;b&gt;A1 :  : front desk", web.Get("Status.aspx?actionSnmpFromDB=SNMP+DB"));
                }
                finally
                {
                    ReportPagesTests.RemovePrinter(db, p_id);
                    web.Get("ClearCache.aspx?ClearPSVDataForRefresh=1");
                }
            }
        }
    }
}
