/*
 * Renders a printer status page and several network check reports. Active print devices are
 * grouped by their vendor status message, or by their system name when they have no such message,
 * and the groups are held in one static dictionary that is built once and rebuilt only on Reload.
 * Page_Load picks a single action per request. The default page shows a message list whose form
 * targets an iframe, and each selection re-requests this page to fill that frame with a printer
 * table. The other actions stream output while they work and stop once the browser disconnects: a
 * per-printer log, ping tests, or SNMP and ping sweeps over database devices or CSV addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

using System.Collections;


using OBTAVEL.Common.Database;

using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public class Status : PageBase4
    {
        /// <summary>
        /// Maps each status message to the printers that report it, with the inner map keyed by
        /// address; being static, it is shared by all requests and outlives any single page.
        /// </summary>
        static SortedDictionary<string, SortedDictionary<string, PSVPrinter>> dStatus2Printers;

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                // The dictionary is built before any action runs because the list and form
                // branches read it without a null check.
                if (dStatus2Printers == null || bq("actionReload"))
                {
                    InitDict();
                }
                // Only the first matching branch runs. Actions given as a value are checked before
                // the button flags, so a log or ping link never triggers a sweep.
                if (q("action") == "log")
                {
                    wStatusLog();
                }
                else if (q("action") == "ping")
                {
                    PingPrinter();
                }
                else if (bq("actionPingFromDB"))
                {
                    PingFromDB();
                }
                else if (bq("actionSnmpFromDB"))
                {
                    SnmpFromDB();
                }
                else if (bq("actionPingFromCSV"))
                {
                    PingFromCSV();
                }
                else if (bq("actionSnmpFromCSV"))
                {
                    SnmpFromCSV();
                }
                else
                {
                    // A stsMsg value comes from the select form, which submits into the iframe, so
                    // this branch writes only the table for that frame. Without it the outer page
                    // with the empty frame is drawn.
                    string stsMsg = q(Params.stsMsg);
                    if (stsMsg != null)
                    {
                        wPrinterList(stsMsg);
                    }
                    else
                    {
                        ShowPageHeader(4817);
                        wPage();
                        w("</body></html>");
                    }
                }
            });
        }

        /// <summary>
        /// Writes a form holding only a Show button.
        /// </summary>
        void wForm()
        {
            w("<p><form action=status.aspx>");
            wSubmit("actionShow", "Show");
            wf("</form><p>");
        }

        /// <summary>
        /// Lays out two columns: the message selector on the left and, on the right, the iframe
        /// named statusView that the selector form targets.
        /// </summary>
        private void wPage()
        {
            w("<p>");
            w("<table width=100% height=75%><tr valign=top align=center><td width=20%>");
            string stsMsg = q(Params.stsMsg);
            wSelectForm(stsMsg);
            w("</td><td width=80%>");
            w("<iframe width=100% height=100% name=statusView><iframe>");
            w("</td></tr></table>");
        }

        /// <summary>
        /// Lists the printers grouped under one status message as paged tables with links to the
        /// printer, its log and a ping.
        /// </summary>
        private void wPrinterList(string stsMsg)
        {
            wStyle();
            // The heading is written even for an empty or unknown message, so the frame is never
            // blank.
            wf("Status Message: <b>" + System.Web.HttpUtility.HtmlEncode(stsMsg) + "</b>");

            if (string.IsNullOrEmpty(stsMsg))
            {
                return;
            }

            // A message can be missing after a Reload rebuilt the dictionary while an older
            // selection was still shown.
            if (!dStatus2Printers.ContainsKey(stsMsg))
            {
                return;
            }

            string todayStr = DateTime.Now.Date.ToShortDateString();

            int i = 0;
            int rowsPerPage = 20;
            bool isReadOnly = PsvConfig.ReadOnlyMode;

            foreach (PSVPrinter printer in dStatus2Printers[stsMsg].Values)
            {
                // A new table and header start every 20 rows, so 45 printers give tables of 20, 20
                // and 5 rows.
                if (i % rowsPerPage == 0)
                {
                    if (i > 0)
                    {
                        wf("</table>");
                    }
                    wTableHeader();
                }
                wtr();
                wtd("<a href='printer1.aspx?p_id=" + printer.P_ID + "' target=_blank>" + System.Web.HttpUtility.HtmlEncode(printer.Address) + "</a>");
                wtd("<a href=status.aspx?action=log&p_id=" + printer.P_ID + ">Log</a>");
                // The ping column is left out in read-only mode; wTableHeader checks the same
                // setting so headers and cells stay aligned.
                if (!isReadOnly)
                {
                    wtd("<a href=status.aspx?action=ping&p_id=" + printer.P_ID + ">Ping</a>");
                }
                wtd(System.Web.HttpUtility.HtmlEncode(printer.Model));
                wtd(System.Web.HttpUtility.HtmlEncode(printer.Name));
                wtd(System.Web.HttpUtility.HtmlEncode(printer.Location));
                // Commas get a following space so that long comma-joined messages can wrap in the
                // cell.
                wtd(System.Web.HttpUtility.HtmlEncode((printer.GetVarValValue(SNMP.dpVendorStatusMsg) ?? "").Replace(",", ", ")));
                wtd(System.Web.HttpUtility.HtmlEncode(printer.GetVarValValue(SNMP.dpSystemName)));
                // Removes today's date from the timestamp text so updates from today show only the
                // time, while older ones keep their date.
                wtd(printer.dtStatusUpdated.ToString().Replace(todayStr, "")); // remove todays date
                wtr_();
                i++;
            }

            // The last table is closed only if at least one was opened.
            if (i > 0)
            {
                wtable_();
            }
            w("<br>Total: " + i);
            w("</body>");
        }

        private void wStyle()
        {
            w(@"<html>
<header><style>
body {font-family:arial,sans-serif; font-size:14px;}
td {font-family:arial,sans-serif; font-size:13px;}
</style><header><body>");
        }

        /// <summary>
        /// Writes the column headings in the same order as the cells written per printer in
        /// wPrinterList.
        /// </summary>
        private void wTableHeader()
        {
            wTable();
            wtr("#e0e0e0");
            wtd(SN(DDK.Address));
            wtd("Log");
            if (!PsvConfig.ReadOnlyMode)
            {
                wtd("Ping");
            }
            wtd(SN(DDK.ModelType));
            wtd(SN(DDK.Name));
            wtd(SN(DDK.Location));
            wtd(SN(SNMP.dpVendorStatusMsg));
            wtd(SN(SNMP.dpSystemName));
            wtd(SN(DDK.dtLastUpdate));
            wtr_();
        }

        /// <summary>
        /// Writes the status message list with printer counts and the action forms
        /// </summary>
        /// <param name="stsMsg">currently selected message</param>
        private string wSelectForm(string stsMsg)
        {
            // 1st Form and select menu message;
            w("<form action=status.aspx name='stsForm' id='stsForm' target='statusView'>");

            // The list box shows at most 25 rows, so 40 messages give a box of 25 rows with a
            // scroll bar.
            int i = Math.Min(dStatus2Printers.Count, 25);
            // Choosing an entry submits the form into the statusView frame, which brings the
            // request back to the stsMsg branch of Page_Load.
            w("<select name=stsMsg size=" + i + " onChange='document.stsForm.submit()'>");
            int msgSize = 25;

            foreach (KeyValuePair<string, SortedDictionary<string, PSVPrinter>> kvp in dStatus2Printers)
            {
                string msg = kvp.Key;
                // The option value keeps the full message for lookup, while the visible text
                // longer than 25 characters is cut with Left to 24 characters plus '~'. The
                // group's printer count follows in brackets.
                w("<option value='" + System.Web.HttpUtility.HtmlEncode(kvp.Key) + "'" + ((msg == stsMsg) ? " selected" : null) + ">" + System.Web.HttpUtility.HtmlEncode(msg.Length > msgSize ? msg.Left(msgSize - 1) + "~" : msg) + " (" + kvp.Value.Count + ")</option>");
            }
            w("</select>");
            w("<br>");
            wSubmit("actionShow", "Show");
            w(" ");
            wSubmit("actionReload", "Reload");


            // 2nd Form options;
            w("<p>");
            // These defaults of 3 seconds and 1 attempt are read back by PingAddresses when a ping
            // sweep is submitted.
            wInput("Timeout", "pingTimeoutSec", "3", 1);
            wInput("Retry", "pingMaxRetry", "1", 1);
            w("<br>");
            wSubmit("actionPingFromDB", "Ping DB");
            wSubmit("actionSnmpFromDB", "SNMP DB");

            // The CSV buttons appear only when the configured file path is set and the file
            // exists.
            if (IsCsvConfigured())
            {
                w("<br>");
                wCheckbox("pingOptimize", "Optimize", true);
                w("<br>");
                wSubmit("actionPingFromCSV", "Ping CSV");
                wSubmit("actionSnmpFromCSV", "SNMP CSV");
            }
            w("</form>");

            return stsMsg;
        }

        /// <summary>
        /// Streams the stored system name and vendor status history of one printer, newest first.
        /// </summary>
        private void wStatusLog()
        {
            PSVPrinter p = GetPrinter();
            // Only devices of type Printer are handled; anything else gives an empty response.
            if (p == null || p.Type != PSVPrinter.PrintDeviceType.Printer)
            {
                return;
            }

            wStyle();

            w("<h3>Status Log: <a target=_blank href=PrintersLog.aspx?mode=single&p_id=" + p.P_ID + ">" + System.Web.HttpUtility.HtmlEncode(p.Title) + "</a></h3>");

            // Selects this printer's VarLog rows whose key is SystemName or VendorStatusMsg,
            // ordered by DateTime descending.
            pdbx.DotSql
                .Select.All
                .From.Tbl("VarLog")
                .Where.Fld("Printer").EQ.Int(p.P_ID)
                    .And.Fld("Key").In.LP.Int((int)DDK.SystemName).CM.Int((int)DDK.VendorStatusMsg).RP
                .OrderBy.Fld("DateTime").Desc
                .GetReader();

            while (pdbx.Read())
            {
                // Reading stops as soon as the browser disconnects, so a long log is not read to
                // its end for nobody.
                if (!Response.IsClientConnected)
                {
                    return;
                }
                w("<li>" + pdbx.ReadDt("DateTime") + " : " + System.Web.HttpUtility.HtmlEncode(pdbx.ReadStrN("Value")));
            }
        }

        /// <summary>
        /// The device id comes from the p_id request value, the same one that the table links
        /// carry.
        /// </summary>
        private PSVPrinter GetPrinter()
        {
            int p_id = qi0("p_id");
            return d.GetPrinter(p_id);
        }

        #region Pinging
        private void PingPrinter()
        {
            PSVPrinter p = GetPrinter();
            if (p == null || p.Type != PSVPrinter.PrintDeviceType.Printer)
            {
                return;
            }
            PingPrinter(p);
        }

        /// <summary>
        /// Sends six pings and doubles the payload after each success, so if all succeed the sizes
        /// are 32, 64, 128, 256, 512 and 1024 bytes. A failure repeats the same size.
        /// </summary>
        private void PingPrinter(PSVPrinter p)
        {
            wStyle();
            wTag("h3", "Pinging " + p.Title + " ... ");
            wPressXtoStop();
            int pingDataSize = 32;
            for (int i = 0; i < 6; i++)
            {
                if (!Response.IsClientConnected)
                {
                    return;
                }
                // Each ping waits 5 seconds and is tried at most twice.
                PingReply reply = PingAddress(p.IPaddress, pingDataSize, 5, 2);
                wf("<li>" + reply.Status + " " + pingDataSize + " B " + ((reply.Status == IPStatus.Success) ? reply.RoundtripTime + " ms" : ""));
                if (reply.Status == IPStatus.Success)
                {
                    pingDataSize *= 2;
                }
            }
        }

        private void wPressXtoStop()
        {
            wf("<p>Press 'x' in web browser to stop." +
                "<p>");
        }
        #endregion

        /// <summary>
        /// Create a dictionary with status messages as key and printers as values
        /// </summary>
        private void InitDict()
        {
            // Keys are compared ignoring case, so "Ready" and "READY" fall into one group.
            dStatus2Printers = new SortedDictionary<string, SortedDictionary<string, PSVPrinter>>(StringComparer.InvariantCultureIgnoreCase);

            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                PSVPrinter.VarV v = p.GetVarV(SNMP.dpVendorStatusMsg);
                if (v != null && !string.IsNullOrEmpty(v.Value))
                {
                    // A comma-separated vendor message puts the printer into one group per part,
                    // for example "Toner Low, Paper Jam" gives two groups.
                    foreach (string s in v.Value.Split(','))
                    {
                        AddMsgPrinter(p, s.Trim());
                    }
                }
                // Only devices without a vendor message are grouped by system name, split on '/'.
                if (v == null || string.IsNullOrEmpty(v.Value))
                {
                    PSVPrinter.VarV v2 = p.GetVarV(SNMP.dpSystemName);
                    if (v2 != null && !string.IsNullOrEmpty(v2.Value))
                    {
                        foreach (string s in v2.Value.Split('/'))
                        {
                            AddMsgPrinter(p, s.Trim());
                        }
                    }
                }
                
                // Every active device also joins the " All " group. Parsed messages are trimmed,
                // so none can equal this padded key.
                AddMsgPrinter(p, " All ");
            }

            if (bq(Params.Empty))
            {
                w("Data Reloaded<br>");
            }
        }

        static void AddMsgPrinter(PSVPrinter p, string msg)
        {
            // Skips the empty parts produced by input such as "Ready,,Toner Low".
            if (msg == "")
            {
                return;
            }
            if (!dStatus2Printers.ContainsKey(msg))
            {
                dStatus2Printers[msg] = new SortedDictionary<string, PSVPrinter>();
            }
            dStatus2Printers[msg][p.Address] = p;
        }
        private string FontColor(string s, string color)
        {
            return "<font color=" + color + ">" + s + "</font>";
        }

        /// <summary>
        /// Queries the online state and system name of each distinct address over SNMP, lists the
        /// results as they arrive with a progress bar, and ends with totals and a pie chart.
        /// </summary>
        private void ShowSnmpStatus(string title, IEnumerable<PSVPrinter> enumPrinters)
        {
            wStyle();
            wTag("h3", "SNMP " + title);
            wPressXtoStop();

            // Keying by address removes duplicate addresses and enumerates the input, which may be
            // a CSV iterator, only once.
            SortedDictionary<string, PSVPrinter> dPrinters = new SortedDictionary<string, PSVPrinter>();
            foreach (PSVPrinter p in enumPrinters)
            {
                dPrinters[p.Address] = p;
            }

            int total = dPrinters.Count;
            wf(DhtmlProgressBar.InitProgressBar("Online Status", total));
            using (AsyncSNMP snmp = new AsyncSNMP())
            {
                if (!Response.IsClientConnected)
                {
                    return;
                }
                // SNMP is initialised before the query loop, and the using block disposes it when
                // the report ends or the client goes away.
                snmp.InitSnmp1();
                int[] iText = new int[] { SNMP.dpOnline, SNMP.dpSystemName };
                int onlineCount = 0, offlineCount = 0;
                DateTime dtStart = DateTime.Now;
                string prevMsg = null;
                foreach (PSVPrinter p in snmp.SnmpQueryNew(dPrinters.Values, iText))
                {
                    string date = p.VarValNew(SNMP.dpOnline);
                    string msg = p.VarValNew(SNMP.dpSystemName);

                    // Only the exact value "FALSE" counts as offline. Any other value, including
                    // an empty one, counts as online.
                    if (date == "FALSE")
                    {
                        offlineCount++;
                    }
                    else
                    {
                        onlineCount++;
                    }
                    string s = "<a target=_blank href='http://" + System.Web.HttpUtility.HtmlEncode(p.Address) + "'>" + System.Web.HttpUtility.HtmlEncode(p.Address) + "</a> : " + System.Web.HttpUtility.HtmlEncode(p.Model)
                        + " : " + (("TRUE".EqInv(date)) ? FontColor("ONLINE", "green") : ("FALSE".EqInv(date)) ? FontColor("OFFLINE", "orange") : System.Web.HttpUtility.HtmlEncode(date))
                        + " : " + System.Web.HttpUtility.HtmlEncode(msg);

                    //Update progress bar with message
                    string curMsg = DateTimeUtil.ElapesedTime(dtStart);
                    // The progress bar is written only when the elapsed time text changes, which
                    // keeps the streamed output small.
                    if (curMsg != prevMsg)
                    {
                        w(DhtmlProgressBar.UpdateProgressBar(onlineCount, "Devices: " + total + " Online: " + onlineCount + " Offline: " + offlineCount + " Time: " + curMsg));
                        prevMsg = curMsg;
                    }

                    wf("<li>" + s);
                }
                // Devices that got no new values after the query are listed as not responding. PJL
                // devices are passed over in this list.
                foreach (PSVPrinter p in dPrinters.Values)
                {
                    if (p.Protocol == "PJL")
                    {
                        continue;
                    }
                    if (p.dVarValNew == null || p.dVarValNew.Count == 0)
                    {
                        w("<li><a target=_blank href='http://" + System.Web.HttpUtility.HtmlEncode(p.Address) + "'>" + System.Web.HttpUtility.HtmlEncode(p.Address) + "</a> : " + System.Web.HttpUtility.HtmlEncode(p.Model) + " : " + FontColor("NOT RESPONDING", "red"));
                    }
                }
                string msgTime = DateTimeUtil.ElapesedTime(dtStart);
                // Any device with no reply counts here: 100 devices with 70 online and 20 offline
                // leave 10 not responding.
                int notRespondingCount = total - onlineCount - offlineCount;
                string ss = "Total Devices:<b>" + total + "</b>&nbsp; "
                    + FontColor("Online:", "green") + "<b>" + onlineCount + "</b>&nbsp; "
                    + FontColor("Offline:", "orange") + "<b>" + offlineCount + "</b>&nbsp; "
                    + FontColor("Not responding:", "red") + "<b>" + notRespondingCount + "</b>&nbsp; Time: " + msgTime;

                // Final status message
                wf(DhtmlProgressBar.UpdateProgressBar(onlineCount, "Done. " + ss));
                w("<p>" + ss + "<p>");
                w("<p><img src='Img.aspx?draw=pieChart&height=200&width=400&data=" + onlineCount
                    + "," + offlineCount + "," + notRespondingCount + "&colors=green,orange,red&names=Online,Offline,Not Responding'>");
            }
        }

        ///<summary>Ping all active print devices in database</summary>
        private void PingFromDB()
        {
            PingAddresses("addresses from Database", d.ActivePrintDevices);
        }

        ///<summary>Snmp all active print devices in database</summary>
        private void SnmpFromDB()
        {
            ShowSnmpStatus("addresses from Database", d.ActivePrintDevices);
        }

        ///<summary>Ping all Black and White laser printers in CSV file</summary>
        private void PingFromCSV()
        {
            string fileCSV = PsvConfig.Read(DDK.CSVBWNetworkPrintDevicesFilePath);
            PingAddresses("addresses from CSV file " + fileCSV, EnumFromCSV(fileCSV));
        }

        ///<summary>Snmp all Black and White laser printers in CSV file</summary>
        private void SnmpFromCSV()
        {
            string fileCSV = PsvConfig.Read(DDK.CSVBWNetworkPrintDevicesFilePath);
            ShowSnmpStatus("addresses from CSV file " + fileCSV, EnumFromCSV(fileCSV));
        }

        /// <summary>
        /// Pings each device in sequence with the timeout and attempt count from the form, then
        /// shows totals, a pie chart and the failed devices.
        /// </summary>
        private void PingAddresses(string name, IEnumerable<PSVPrinter> enumPrintDevices)
        {
            wStyle();
            wTag("h3", "Pinging " + name);
            int timeoutSeconds = qi0("pingTimeoutSec");
            int maxRetries = qi0("pingMaxRetry");
            w("Timeout seconds: " + timeoutSeconds + " Max.Retry: " + maxRetries);
            wPressXtoStop();
            w("<ul>");
            int success = 0;
            int fail = 0;
            DateTime dtStart = DateTime.Now;
            List<PSVPrinter> failList = new List<PSVPrinter>();
            foreach (PSVPrinter p in enumPrintDevices)
            {
                // A disconnected browser ends the sweep at once, without totals.
                if (!Response.IsClientConnected) return;
                wf("<li><a href='" + System.Web.HttpUtility.HtmlEncode(p.Address) + "' target=_blank>" + System.Web.HttpUtility.HtmlEncode(p.Title) + "</a>");
                PingReply reply = PingAddress(p.IPaddress, 32, timeoutSeconds, maxRetries);
                if (reply.Status == IPStatus.Success)
                {
                    success++;
                }
                else
                {
                    fail++;
                    failList.Add(p);
                }
                wc("<br>" + reply.Status, (reply.Status == IPStatus.Success) ? "green" : "red");
            }
            int total = success + fail;
            w("</ul><hr>Done. Total: " + total + " Success: " + success + " Fail: " + fail + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
            // An empty source, for example a CSV file without valid rows, ends the report before
            // the chart.
            if (total == 0) return; // Empty CSV file
            w("<p><img src='Img.aspx?draw=pieChart&height=200&width=400&data=" + success + "," + fail + "&colors=green,red&names=Responding,Not Responding'>");
            if (fail == 0) return;

            w("<p>Failed:");
            foreach (PSVPrinter p in failList)
            {
                w("<br>" + System.Web.HttpUtility.HtmlEncode(p.Title));
            }
        }

        /// <summary>
        /// Builds printers from CSV rows: the first column is the address, and the other non-blank
        /// columns are joined with ", " into Model. Because this is an iterator, the file is read
        /// and the exception raised only when the caller enumerates, after its heading is already
        /// written.
        /// </summary>
        private IEnumerable<PSVPrinter> EnumFromCSV(string csvFileName)
        {
            List<List<string>> lll = ParseCSV.ParseFile(csvFileName);
            if (lll == null)
            {
                throw new ApplicationException("Reading file " + csvFileName);
            }

            bool isOptimized = bq("pingOptimize");
            Dictionary<string,PSVPrinter> dbAddresss = null;

            // With Optimize checked, addresses already present among the active database devices
            // are skipped, so only unknown addresses are tested.
            if (isOptimized)
            {
                dbAddresss = new Dictionary<string, PSVPrinter>();
                w("<p>Optimized by skipping addresses that are already in database");
                foreach (PSVPrinter p in d.ActivePrintDevices)
                {
                    dbAddresss[p.Address] = p;
                }
            }

            StringBuilder sb = new StringBuilder();

            foreach (List<string> ls in lll)
            {
                string address = ls[0];
                if (isOptimized && dbAddresss.ContainsKey(address))
                {
                    continue;
                }
                // The one builder is reused for every row, so it is emptied first to keep the
                // previous row's text out.
                sb.Length = 0;
                for (int i = 1; i < ls.Count; i++)
                {
                    if (ls[i].Trim() != "")
                    {
                        sb.Append((sb.Length > 0 ? ", " : null) + ls[i]);
                    }
                }
                // Rows whose first column is not an IP address are skipped, such as a header row.
                if (!PSVCore.Common.NetUtil.IsIPFormated(address)) continue;
                yield return new PSVPrinter { Address = address, Type = PSVPrinter.PrintDeviceType.Printer, Model = sb.ToString() };
            }
        }

        private bool IsCsvConfigured()
        {
            string fileCSV = PsvConfig.Read(DDK.CSVBWNetworkPrintDevicesFilePath);
            return !string.IsNullOrEmpty(fileCSV) && File.Exists(fileCSV);
        }
        #region Methods

        /// <summary>
        /// Sends pings until one succeeds or the attempts run out and returns the last reply. The
        /// timeout is given in seconds, so 3 becomes 3000 ms.
        /// </summary>
        private PingReply PingAddress(string Address, int size, int timeoutSeconds, int maxRetries)
        {
            using (Ping pingSender = new Ping())
            {
                byte[] buffer = new byte[size];
                for (int i = 0; i < size; i++)
                {
                    buffer[i] = 97;
                }
                // Time to live 64, with the Don't Fragment flag set on each packet.
                PingOptions options = new PingOptions(64, true);
                int timeout = timeoutSeconds * 1000;
                PingReply reply = null;
                // At least one attempt is made even when maxRetries is 0 or less, so the returned
                // reply is never null. A value of 1 means a single attempt.
                for (int i = 0; i < Math.Max(maxRetries, 1); i++)
                {
                    reply = pingSender.Send(Address, timeout, buffer, options);
                    if (reply.Status == IPStatus.Success)
                    {
                        break;
                    }
                }
                return reply;
            }
        }

        #endregion
    }
}
