/*
 * Manages meter-reading reports in two modes: Scheduled, which edits the stored report options and
 * can run scheduled processing at once, and Interactive, which builds a report for a chosen
 * printer group and cutoff date and shows or emails it. Page_Load first runs any option-changing
 * action, then draws the form, then runs the requested output step beneath it. ShowReport and
 * EmailReport share PrepareReport, which returns null after writing its own message when the group
 * or date is bad. Stored options are read and written through MeterReadingReport properties.
 */
using System;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Reports;
using System.IO;

namespace OBTAVEL.Web
{
    public class MeterReading : PageBase4
    {
        // The Continue link's key: the Reports menu, which lists this page.
        const int ContinueKey = (int)DDK.Reports;

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                ShowPageHeader(DDK.Reports_MeterReading);

                // Option-changing actions run before wForm so the form below already shows their
                // effect; after a Reset, for instance, Reported Before is blank and no Reset
                // button is drawn.
                if (bq("actionProcessNow"))
                {
                    wf("<p>Processing scheduled... ");
                    string results = MeterReadingReport.ProcessScheduled(d);
                    wf(results);
                }
                else if (bq("actionResetLastEmailSent"))
                {
                    MeterReadingReport.ReportedBefore = null;
                }
                else if (bq("actionSaveOptions"))
                {
                    SaveConfig();
                }

                bool showReport = bq("actionShowReport");
                bool emailReport = bq("actionEmailReport");
                // Show and Email keep the posted values in the form; any other request fills it
                // from stored options in Scheduled mode.
                wForm(showReport || emailReport);
                // Sends the form to the browser before a possibly slow report or email step writes
                // below it.
                Response.Flush();

                if (showReport)
                    ShowReport();
                else if (emailReport)
                    EmailReport();
                else if (bq("actionShowLogs"))
                    ShowLogs();
                else
                    wIntro();
            });
        }

        void wIntro()
        {
            w(ModelxFiles.GetAppFile("MeterReading", "intro", "htm"));
        }

        void wForm(bool readInput)
        {
            string mode = q("mode");
            // Any mode other than Interactive, including none posted at all, is handled as
            // Scheduled.
            bool iMode = mode == "Interactive";

            // Values come from the request when readInput is true, otherwise from stored options
            // in Scheduled mode, otherwise null, so a fresh Interactive form starts blank.
            string sFormat = readInput ? q("format") : !iMode ? MeterReadingReport.Format : null;
            string sEmailTo = readInput ? q("emailTo") : !iMode ? MeterReadingReport.EmailTo : null;
            string sPrinterGroup = readInput ? q("printerGroup") : !iMode ? MeterReadingReport.PrinterGroup : null;

            w("<form name=form2 action=MeterReading.aspx method=post>");
            wTable();

            wtr(); wtd("Mode:");
            w("<td>"); wSelectMode(mode); w("</tr>");

            wtr(); wtd("Group:");
            w("<td>"); wSelectPrinterGroup("printerGroup", sPrinterGroup); w("</tr>");

            wtr(); wtd("Format:");
            w("<td>"); wSelectFormat(sFormat); w("</tr>");

            wtr(); wtd("Email To:");
            w("<td><input name=emailTo size=60 value='" + Server.HtmlEncode(sEmailTo) + "'>");

            if (iMode)
            {
                // Defaults to today's date name when no beforeDate was posted.
                string beforeDate = q("beforeDate", DateTimeUtil.NowDateName());
                wtr(); wtd("Before Date:");
                w("<td>"); wInput("beforeDate", beforeDate, 10); w("YYYY-MM-DD</td></tr>");
            }
            else
            {
                wtr(); wtd("Interval:");
                w("<td>"); wSelectInterval(MeterReadingReport.ScheduledInterval); w("</tr>");

                wtr(); wtd("Reported Before:");
                w("<td>" + DateTimeUtil.DateString(MeterReadingReport.ReportedBefore) + " ");
                if (MeterReadingReport.ReportedBefore.HasValue)
                {
                    wSubmit("actionResetLastEmailSent", "Reset");
                }
                w("</tr>");
            }
            
            w("</table><p>");

            if (iMode)
            {
                wSubmit("actionShowReport", "Show Report"); wDistance();
                wSubmit("actionEmailReport", "Send Email Report"); wDistance();
            }
            else
            {
                wSubmit("actionSaveOptions", "Save Options"); wDistance();
                wSubmit("actionProcessNow", "Process Now"); wDistance();
            }

            wSubmit("actionShowLogs", "Show Email Logs"); wDistance();

            wKeyLink(ContinueKey);
            w("</form>");
        }

        void wSelectMode(string mode)
        {
            // Changing the mode submits with no action button, so the page redraws the form for
            // the new mode and shows the intro.
            w("<select name=mode onchange='document.form2.submit();'>");
            wOption("Scheduled", "Scheduled", mode);
            wOption("Interactive", "Interactive", mode);
            w("</select>");
        }

        void wSelectPrinterGroup(string name, string value)
        {
            // Group 0 is the root; only its direct sub-groups follow, each labelled with its
            // printer count in parentheses.
            OBTAVELPrinter root = d.GetPrinter(0);
            w("<select name=" + name + ">");
            wOption("0", root.Name + " (" + root.Printers.Count + ")", value);
            foreach (OBTAVELPrinter pg in d.GetPrinter(0).alSubGroups)
            {
                wOption(pg.P_ID.ToString(), Server.HtmlEncode(pg.Name) + " (" + pg.Printers.Count + ")", value);
            }
            w("</select>");
        }

        void wSelectInterval(string interval)
        {
            w("<select name=interval>");
            // The blank option lets the interval be saved empty, since SaveConfig stores it
            // without a check.
            wOption("", "", interval);
            wOption("day", "Day", interval);
            wOption("month", "Month", interval);
            wOption("quarter", "Quarter", interval);
            w("</select>");
        }

        void wSelectFormat(string format)
        {
            w("<select name=format>");
            wOption("HTML", "HTML", format);
            wOption("XML", "XML", format);
            wOption("CSV", "CSV", format);
            wOption("Evatic.CSV", "Dallavex German CSV", format);
            w("</select>");
        }

        void SaveConfig()
        {
            string printerGroup = qs("printerGroup");
            string emailTo = qs("emailTo");
            string format = qs("format");
            string interval = q("interval");

            // An empty group is accepted; otherwise the value must parse and name a printer of
            // type 1, which the error text calls a group.
            if (printerGroup != "")
            {
                int iprinterGroup;
                if (!Int32.TryParse(printerGroup, out iprinterGroup)
                    || d.GetPrinter(iprinterGroup) == null
                    || d.GetPrinter(iprinterGroup).Type != 1)
                {
                    wError("Please select a Printer Group");
                    return;
                }
            }

            if (emailTo.IndexOf("@") < 1) { wError("Email address must include character '@'"); return; }

            MeterReadingReport.Format = format;
            MeterReadingReport.PrinterGroup = printerGroup;
            MeterReadingReport.EmailTo = emailTo;
            MeterReadingReport.ScheduledInterval = interval;

            wTag("h3", "Saved.");

            // Pushes the saved keys to the engine; the options are already stored and "Saved."
            // already shown before this runs.
            TryCatch(delegate { ReloadConfigKeysInEngine(MeterReadingReport.ConfigKeys); }); 
        }

        bool NotConfigured(string value, string title)
        {
            bool not = string.IsNullOrEmpty(value);
            if (not)
            {
                w("<p>'" + title + "' option is not saved.");
            }
            return not;
        }

        void ShowReport()
        {
            string format = q("format");
            DateTime dtBeforeDate;
            OBTAVELPrinter pg;
            string response = PrepareReport(format, out dtBeforeDate, out pg);
            if (response == null)
                return;
            // HTML output is written as markup; every other format goes inside a pre block.
            if (format == "HTML")
            {
                w(response);
                return;
            }
            wTag("pre", response);
        }

        string PrepareReport(string format, out DateTime dtBeforeDate, out OBTAVELPrinter pg)
        {
            // The out values get defaults first because each return path, including the null ones,
            // must assign them.
            dtBeforeDate = DateTime.MinValue;
            pg = null;
            DateTime? beforeDate = qdt("beforeDate");
            int iPrinterGroup = qi0("printerGroup");

            // The group is checked before the date, so an unknown group hides any date message.
            pg = d.GetPrinter(iPrinterGroup);
            if (pg == null)
            {
                wError("Unknown Printer Group");
                return null;
            }

            if (!beforeDate.HasValue)
            {
                w("<p>Please enter date in valid fromat");
                return null;
            }

            dtBeforeDate = beforeDate.Value;
            wTag("h3", "Meter Reading Before: " + dtBeforeDate.ToString("yyyy-MM-dd") + " Group: " + pg.Name);

            return MeterReadingReport.CreateReport(pg, format, dtBeforeDate);
        }
        

        void EmailReport()
        {
            string emailTo = q("emailTo");
            // Only presence is checked here, not the '@' rule that SaveConfig applies.
            if (string.IsNullOrEmpty(emailTo)) { wc("<p>Email To?", "red"); return; }

            string format = q("format");
            wf("Preparing report...");
            DateTime dtBeforeDate;
            OBTAVELPrinter pg;
            string response = PrepareReport(format, out dtBeforeDate, out pg);
            if (response == null)
                return;

            // The attachment name is derived from the cutoff date and the format.
            string filename = MeterReadingReport.GetFilename(dtBeforeDate, format);

            wf("<br>Sending email report to: " + Server.HtmlEncode(emailTo) + "...");
            string statusMessage = MeterReadingReport.SendEmail(emailTo, filename, response, "Interactive", dtBeforeDate);
            wf("<br>Done. Status: " + statusMessage);

            // The send is logged with the returned status, the group and mode Interactive.
            MeterReadingReport.LogReport(filename, emailTo, statusMessage, "Interactive", dtBeforeDate, pg);
        }

        void ShowLogs()
        {
            // Reads the whole log file into one pre block on each request.
            wTag("pre", File.ReadAllText(MeterReadingReport.LogsFile));
        }
    }
}
