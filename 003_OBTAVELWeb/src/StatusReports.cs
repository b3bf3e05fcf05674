/*
 * Writes a status report page. On every request it writes a header and a form with a source
 * choice, a date range, hour and weekday ranges, and a submit button named cmd. Only when cmd is
 * present does it open a database and list VarLog rows for two status keys, ordered by time,
 * printer and key. For rows of the first key, each comma-separated numeric code is passed to
 * ProcessCode, which files it under its printer in the dP_ID2Code2DT field. That field is created
 * afresh at the start of each report.
 */
using System;
using OBTAVEL.DataDict;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Web
{
    public class StatusReports : PageBase4
	{
        /// <summary>
        /// dict printer [int] ->
        /// dict error code [int] -> begin time of the incident
        /// </summary>
        Dictionary<int, Dictionary<int, DateTime?>> dP_ID2Code2DT;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			string Command;
            ShowPageHeader((int)DDK.s3750);
            this.bDebug = true;
            TryCatch(delegate
                {
                    ShowForm();
                    // The submit button is the only control named cmd, so a first visit shows just
                    // the form.
                    Command = q("cmd");
                    if (string.IsNullOrEmpty(Command) == true)
                        return;
                    // The using block disposes the database after the report, also when the report
                    // throws.
                    using (PsvDatabase pdb = this.NewPSVDB().db)
                        StatusReport(pdb);
                });
        }

		// ********************************************************************
		private void ShowForm()
		{
			w("<p><form action=StatusReports.aspx method=post>");
			w("<p>" + StringName(DDK.s1550) + ": <input type=radio name=source value=StatusLog> " + StringName(DDK.s4159));
			w(" <input type=radio name=source value=AlertsLog> " + StringName(DDK.s4160));
			w("<p>" + StringName(DDK.s1223) + " " + StringName(DDK.s1382) + ": <input name=DateFrom>");
			w(" " + StringName(DDK.s1383) + ": <input name=DateTo>");

            w("<p>" + StringName(DDK.s4161) + ": "); 
			w(StringName(DDK.s1221) + " <select name=HoursFrom>");
			// Hours are offered from 0 to 23 and days from 0 to 6.
			for (int i = 0; i < 24; i++)
				w("<option value=" + i + ">" + i + "</option>");
			w("</select>");
			w(" - <select name=HoursTo>"); 
			for (int i = 0; i < 24; i++)
				w("<option value=" + i + ">" + i + "</option>");
			w("</select>");

			w(StringName(DDK.s1220) + " <select name=DaysFrom>"); 
			for (int i = 0; i < 7; i++)
				w("<option value=" + i + ">" + i + "</option>");
			w("</select>");
			w(" - <select name=DaysTo>"); 
			for (int i = 0; i < 7; i++)
				w("<option value=" + i + ">" + i + "</option>");
			w("</select>");

			w("<p><input type=submit name=cmd value=' " + StringName(DDK.s720) + " '>");
			w("</form>");
		}

        /// <summary>
        /// The report with alert and status together
        /// </summary>
        private void StatusReport(PsvDatabase pdb)
        {
            // Resetting the field makes ProcessCode start each report with no printers.
            dP_ID2Code2DT = new Dictionary<int, Dictionary<int, DateTime?>>();
            // Ordering by DateTime first means that ProcessCode sees each printer's codes in time
            // order.
            pdb.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Key").In.LP.Int((int)DDK.s1321).CM.Int((int)DDK.s1322).RP // StatusCode
                .OrderBy.Fld("DateTime").CM.Fld("Printer").CM.Fld("Key").GetReader();
            while (pdb.Read())
            {
                int printer = pdb.ReadInt0("Printer");
                int key = pdb.ReadInt0("Key");
                string value = pdb.ReadStrN("Value");
                DateTime datetime = pdb.ReadDt("DateTime");
                w("<li>" + printer + " : " + datetime + " : " + value);
                // Rows of the other key are only printed. Rows of the status code key are parsed
                // only when they have a value.
                if (key == (int)DDK.s1321 && !string.IsNullOrEmpty(value))
                { // StatusCode
                    foreach (string codeS in value.Split(','))
                    {
                        int code;
                        // Pieces that are not numbers are skipped. For example, "12,abc,7" yields
                        // the codes 12 and 7.
                        if (int.TryParse(codeS, out code) == true)
                            ProcessCode(printer, code, datetime);
                    }
                }
            }
        }

        private void ProcessCode(int iP_ID, int iCode, DateTime dtNew)
        {
            Dictionary<int, DateTime?> errors;
            // A printer's inner dictionary is created the first time one of its codes is seen.
            if (dP_ID2Code2DT.ContainsKey(iP_ID) == true)
                errors = dP_ID2Code2DT[iP_ID];
            else
            {
                errors = new Dictionary<int, DateTime?>();
                dP_ID2Code2DT[iP_ID] = errors;
            }
            if (errors.ContainsKey(iCode) == true)
            {
                DateTime? odt = errors[iCode];
            }
        }

        private void AlertsReport()
        {
        }

    } // page
	
} // namespace
