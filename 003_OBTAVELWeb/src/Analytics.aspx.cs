/*
 * Serves an analytics page whose "action" query value picks a printer listing or a supplies usage
 * report. The two printer listings read PrintersSnInfo and draw one table row per printer, each
 * with a timeline bar. The supplies report reads its options from the query string into
 * DrumUsage.ReportOptions and passes page callbacks to DrumUsage so it can write, flush and stop
 * when the client disconnects. The CSV format skips all HTML and returns a file. ListData and the
 * clear-cache action share the static DrumUsage.vlData cache, and both take DrumUsage.vlLock
 * before touching it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using nsoftware.IPWorks;

using OBTAVEL.Common;

using PSVCore;

namespace OBTAVEL.Web
{
    public partial class Analytics : PageBase4
    {
        private const string aspx = "Analytics.aspx";
        /// <summary>
        /// This array and actionNames are parallel arrays: wMenu pairs entry i of one with entry i
        /// of the other, so both must keep the same length and order.
        /// </summary>
        private static string[] actions = { "listAll", "listDupl", "suppliesUsage"};
        private static string[] actionNames = { "All Printers by Address", "Duplicates by Serial#", "Supplies Usage" };

        /// <summary>
        /// Holds the query-string keys and the option labels. The same label strings are compared
        /// in ReadReportOptions and in the generated JavaScript, so changing a label changes what
        /// those comparisons match.
        /// </summary>
        private class Name
        {
            public const string action = "action";
            public const string listAll = "listAll";
            public const string listDupl = "listDupl";
            public const string suppliesUsage = "suppliesUsage";

            public const string btnShow = "btnShow";
            public const string format = "format";
            public const string web = "Web";
            public const string csv = "CSV";

            public const string printersState = "printersState";
            public const string printersAll = "All";
            public const string printersActive = "In Service";
            public const string printersInactive = "Not In Service";

            public const string suppliesState = "suppliesState";
            public const string suppliesAll = "All";
            public const string suppliesReplaced = "Replaced";
            public const string suppliesInstalled = "Installed";

            public const string showUsage = "showUsage";
            public const string showPages = "showPages";
            public const string showPredict = "showPredict";
            public const string showData = "showData";
            public const string percentRemaining = "percentRemaining";
            public const string daysResponded = "daysResponded";

            public const string suppliesView = "suppliesView";
            public const string suppliesDrum = "Drum";
            public const string suppliesFuser = "Fuser";
            public const string suppliesBelt = "Belt";
        }

        protected void Page_Load(object sender, EventArgs e)
        { 
            TryCatch(delegate()
            {
                string action = q(Name.action);
                // CSV output is produced only when Show was pressed with the CSV format, and the
                // method returns before the page header so the response holds nothing but the
                // file. A CSV request with any other action writes nothing.
                if (bq(Name.btnShow))
                {
                    if (q(Name.format) == Name.csv)
                    {
                        if (action == Name.suppliesUsage)
                            ShowDrumUsageCsv();
                        return;
                    }
                }

                ShowPageHeader(9052);
                wMenu(action);

                // These checks are independent, but action can equal at most one of the constants,
                // so at most one listing runs.
                if (action == Name.listAll)
                    ShowAllPrinters();

                if (action == Name.listDupl)
                    ShowDuplPrinters();

                if (action == Name.suppliesUsage)
                    ShowDrumUsage();

                // The comparison ignores case, so the form's "ClearCache" link matches. vlData is
                // cleared under vlLock so that it never changes while ListData holds the lock.
                if (string.Compare(action, "clearCache", true) == 0)
                {
                    lock (DrumUsage.vlLock) DrumUsage.vlData = null;
                    w("<p>Cache Cleared");
                }
                // Unlike clearCache, this comparison is case-sensitive, so the action must be
                // exactly "listdata".
                if (action == "listdata")
                    ListData();
            });
        }

        private void wMenu(string action)
        {
            w("");
            for (int i = 0; i < actions.Length; i++)
            {
                // The current action is shown as red text instead of a link, and every other
                // action becomes a link back to this page.
                w(action == actions[i] ? " <font color='red'>" + actionNames[i] + "</font> |" : " <a href='Analytics.aspx?action=" + actions[i] + "'>" + actionNames[i] + "</a> |");
            }
        }

        private void ShowDuplPrinters()
        {
            PrintersSnInfo psi = new PrintersSnInfo(d);
            wTableHeader();
            foreach (var item in psi.sn2printers)
            {
                List<PrintersSnInfo.PrinterInfo> sl = item.Value;
                // Only serial numbers reported by two or more printers are listed, and an empty
                // write follows each group.
                if (sl.Count >= 2)
                {
                    foreach (PrintersSnInfo.PrinterInfo pi in sl)
                    {
                        wPrinterInfo(psi, pi);
                    }
                    w("");
                }
            }
            wTotal(psi);
        }

        private void ShowAllPrinters()
        {
            PrintersSnInfo psi = new PrintersSnInfo(d);
            wTableHeader();
            foreach (PrintersSnInfo.PrinterInfo pi in psi.EnumByLocation())
            {
                wPrinterInfo(psi, pi);
            }
            wTotal(psi);
        }

        private void wTableHeader()
        {
            w(GetTableStyle());
            w("<p><li>'OVERLAP': more than one Agent reported data about same print device at the same time (real duplicate)" +
                 "<li>'MOVED': same Serial# is observed on a different location");
            w("<p><table class=table1>");
            w("<tr><th>ID</th><th>Address</th><th>Model</th><th>Serial#</th><th>First Data</th><th>Latest Data</th><th>Status</th><th>Timeline</th></tr>");
        }

        public static string GetTableStyle()
        {
            return "<style>.table1 { border-collapse: collapse; } .table1 tr th, .table1 tr td { border: 1px solid silver; padding: 3px; } </style>";
        }

        private void wTotal(PrintersSnInfo psi)
        {
            w("</table>");
            w("<hr>Total: " + psi.count + " Duplicates: " + psi.countDuplicates);
            w(" Moved: " + psi.countMoved + " Overlaps: " + psi.countOverlaps);
        }

        private void wPrinterInfo(PrintersSnInfo psi, PrintersSnInfo.PrinterInfo pi)
        {
            double both, dur;
            string color;
            // both is the number of days from psi.dt0 to the printer's first data; dur is the
            // inclusive span from first to latest data. For example, first data 10 days after dt0
            // and latest data 4.5 days after that give a 10px white spacer followed by a 5.5px
            // coloured bar.
            TimeSpan ts = pi.dtFirst.Subtract(psi.dt0); both = ts.TotalDays; ts = pi.dtLatest.Subtract(pi.dtFirst); dur = ts.TotalDays + 1;
            // OVERLAP takes priority over MOVED, in both the bar colour and the status text.
            color = pi.overlap ? "DarkOrange" : (pi.moved ? "DarkGreen" : "SteelBlue");
            w("<tr><td><a target='_blank' href='printer1.aspx?p_id=" + pi.p.P_ID + "'><img src='img/print16.gif' border='0'></a></td>" +
                      "<td>" + HttpUtility.HtmlEncode(pi.p.Address) + "</td><td>" + HttpUtility.HtmlEncode(pi.p.Model) + "</td><td>" + HttpUtility.HtmlEncode(pi.sn) + "</td>" +
                      "<td>" + DateTimeUtil.DateTimeStr(pi.dtFirst) + "</td>" +
                      "<td>" + DateTimeUtil.DateTimeStr(pi.dtLatest) + "</td>" +
                      "<td>" + (pi.overlap ? " OVERLAP" : (pi.moved ? " MOVED " : "")) + "</td>");
            w("<td><div style='background-color:white;width:" + both + "px;float:left;'>&nbsp;</div>");
            w("<div style='background-color:" + color + ";width:" + dur + "px;float:left;'>&nbsp;</div>");
            w("");
        }
        private void ShowDrumUsage()
        {
            // A first visit with no Show button shows the form with default options and produces
            // no report.
            var postback = bq(Name.btnShow);

            DrumUsage.ReportOptions ro = postback ? ReadReportOptions() : new DrumUsage.ReportOptions();
            wDrumUsageForm(postback, ro);

            if (postback)
            {
                wf("Processing...<br>");
                w(GetTableStyle());
                var du = new DrumUsage();
                // DrumUsage writes through this page's w, polls Response.IsClientConnected to
                // detect disconnection, and flushes the response whenever it raises flashEvent.
                du.wEvent += new PsvCoreBase.wDelegate(w);
                du._IsConnected = delegate() { return Response.IsClientConnected; };
                du.flashEvent += delegate() { Response.Flush(); };
                du.ShowReport(d, ro);
            }
        }

        private void wDrumUsageForm(bool postback, DrumUsage.ReportOptions ro)
        {
            w("<p><form>");
            w("<input type='hidden' name='action' value='" + Name.suppliesUsage + "'>");

            w("<p>Supplies: ");
            wSelect(Name.suppliesView, q(Name.suppliesView), new[] { Name.suppliesDrum, Name.suppliesFuser, Name.suppliesBelt });

            // disable/enable options depending on Printers 
            w("<div>Printers: ");
            wSelect(Name.printersState, q(Name.printersState), new[] { Name.printersAll, Name.printersActive, Name.printersInactive }, "onchange='printersChanged()'");
            // The server sets the initial visibility from the parsed options, and printersChanged
            // keeps it in step when the selection changes.
            w(" <div style='display: " + (ro.printersState == DrumUsage.ReportOptions.PrintersStates.InService ? "inline-block" : "none") + ";' id='redpondedDays'>" +
                "Responded &lt;="); wInput(Name.daysResponded, ro.daysResponded.ToString(), 2); w("days</div></div>");

            // disable/enable options depending on Supplies 
            w("<br><div>Supplies: ");
            wSelect(Name.suppliesState, q(Name.suppliesState), new[] { Name.suppliesAll, Name.suppliesInstalled, Name.suppliesReplaced }, "onchange='suppliesChanged()'");
            w(" <div style='display: " + (ro.suppliesState == DrumUsage.ReportOptions.SuppliesStates.Installed ? "inline-block" : "none") + ";' id='remainingPercent'>" +
                "Remaining &lt;="); wInput(Name.percentRemaining, ro.percentRemaining.ToString(), 2); w("%</div></div>");

            w("<p>");
            qwCheckbox(Name.showData, "  Data:", postback, ro.showData);
            qwCheckbox(Name.showPages, "  Pages:", postback, ro.showPages);
            qwCheckbox(Name.showUsage, "  Usage:", postback, ro.showUsage);
            qwCheckbox(Name.showPredict, "  Predict:", postback, ro.showPredict);
            w(" Format: "); wSelect(Name.format, q(Name.format, Name.web), new[] { Name.web, Name.csv });
            w(" <input type='submit' name='" + Name.btnShow + "' value='Show'>");
            wl("<br><a href='Analytics.aspx?action=ClearCache'>clear cache</a>");
            wl("</form>");
            wl(DrumUsage.GetJqueryScript());
            wl("<script type='text/javascript'>");
            // The script compares the select's value with the label text, so these functions
            // depend on the options carrying their labels as their values.
            wl("function printersChanged(){$('#redpondedDays').css('display',($('#" + Name.printersState + "').val()=='" + Name.printersActive + "'?'inline-block':'none'));};");
            wl("function suppliesChanged(){$('#remainingPercent').css('display',($('#" + Name.suppliesState + "').val()=='" + Name.suppliesInstalled + "'?'inline-block':'none'));};");
            wl("</script>");
        }

        private DrumUsage.ReportOptions ReadReportOptions()
        {
            string supplyState = q(Name.suppliesState, Name.suppliesAll);
            string printerState = q(Name.printersState, Name.printersAll);
            string suppliesView = q(Name.suppliesView);

            var ro = new DrumUsage.ReportOptions()
            {
                view = (DrumUsage.Views)(suppliesView == Name.suppliesFuser ? 1 : (suppliesView == Name.suppliesBelt ? 2 : 0)),

                printersState = (DrumUsage.ReportOptions.PrintersStates)(printerState == Name.printersActive ? 1 : (printerState == Name.printersInactive ? 2 : 0)),
                suppliesState = (DrumUsage.ReportOptions.SuppliesStates)(supplyState == Name.suppliesInstalled ? 1 : (supplyState == Name.suppliesReplaced ? 2 : 0)),

                showPages = bq(Name.showPages),
                showUsage = bq(Name.showUsage),
                showPredict = bq(Name.showPredict),
                showData = bq(Name.showData),
            };
            // Both numbers are limited to a range (0–100 percent, 0–365 days), and the
            // ReportOptions default is passed as the fallback.
            ro.percentRemaining = qiN(Name.percentRemaining, 0, 100, ro.percentRemaining).Value;
            ro.daysResponded = qiN(Name.daysResponded, 0, 365, ro.daysResponded).Value;

            return ro;
        }

        private void ShowDrumUsageCsv()
        {
            bq(Name.showUsage);
            bq(Name.showUsage);

            var du = new DrumUsage();
            du._IsConnected = delegate() { return Response.IsClientConnected; };
            // The Excel content type and the timestamped .csv filename make the browser treat the
            // response as a spreadsheet download.
            Response.ContentType = "application/vnd.ms-excel";
            Response.AddHeader("Content-Disposition", "filename=DrumUsage_" + DateTimeUtil.NowDateTimeName() + ".csv");            
            Response.Write(du.GetCsv(d, ReadReportOptions()));
        }

        private void wSelect(string name, IEnumerable<string> options, string selected)
        {
            w("<select name='" + name + "'>");
            foreach (string option in options)
            {
                w("<option" + (option == selected ? " selected" : "") + ">" + option + "</option>");
            }
        }

        private void ListData()
        {
            // A missing p_id, an unknown printer, or a view other than Drum, Fuser or Belt ends
            // the method with no output.
            int p_id = qi0("p_id");
            if (p_id == 0)
                return;
            var p = d.GetPrinter(p_id);
            if (p == null)
                return;
            string s = q(Name.suppliesView);
            var view = s == Name.suppliesDrum ? DrumUsage.Views.Drums : 
                (s == Name.suppliesFuser ? DrumUsage.Views.Fusers :
                (s == Name.suppliesBelt ? DrumUsage.Views.Belts : DrumUsage.Views.All));
            
            if (view == DrumUsage.Views.All)
                return;
            w("<p>" + HttpUtility.HtmlEncode(p.Title) + " : " + s + "</p>");
            // The supply keys for the view lead to supply items and then to uk, the used keys. uk
            // supplies both the keys loaded into the cache and the column headings.
            var sks = DrumUsage.GetSuppliesKeys(view);
            var drums = new DrumUsage();
            var si = drums.GetSupplyItems(d, sks);
            var uk = drums.GetAllUsedKeys(si);
            // The lock covers both loading the cache and rendering the table, so clearing the
            // cache cannot null vlData partway through.
            lock (DrumUsage.vlLock)
            {
                drums.ReadVarLogCache(uk.Keys);
                var vld = DrumUsage.vlData;
                var p2k = vld.sdP[p_id];
                var ks = p2k.Keys;

                w((GetTableStyle()));
                w("<table class='table1'><tr>");
                w("<th>Date Time</th>");
                foreach (var k in ks)
                    wth(SN(uk[k]));
                w("");

                // Each row is one timestamp for this printer. A key with no value at that time
                // gives wtd(null), which leaves the cell empty.
                foreach (var t in vld.EnumByT(p_id, ks))
                {
                    w("<tr align=center>");
                    wtd(DateTimeUtil.DateTimeStr(DateTimeUtil.Secs2DT(t.t)));
                    foreach (int k in ks)
                    {
                        var v = t.k2tv.ContainsKey(k) ? t.k2tv[k] : null;
                        wtd(v == null ? null : v.v.ToString());
                    }
                    w("");
                }
                w("</table>");
            }
        }
    }
}
