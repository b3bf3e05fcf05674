/*
 * Links one printer to one printer group, with either end fixed by the query string and the other
 * chosen from a drop-down. Page_Load reads both IDs into fields that ShowForm and SaveForm share,
 * stops early when neither is given, and on a submitted form tries the save first. A successful
 * save redirects to the printer page or the group edit page, depending on which end the form was
 * opened from. A failed save falls through and redraws the form under its error message.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public class AddPrinterToGroup : PageBase4
    {
        /// <summary>
        /// Both IDs stay 0 when the query value is absent or not an integer, and 0 means "choose
        /// from a list".
        /// </summary>
        private int iPrinterP_ID, iGroupP_ID;
        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(DDK.GM);
            var p = q("PrinterP_ID");
            var g = q("GroupP_ID");
            if (p != null) { int.TryParse(p, out iPrinterP_ID); }
            if (g != null) { int.TryParse(g, out iGroupP_ID); }
            // With no fixed printer and no fixed group there is nothing to anchor the form, so
            // only a notice is shown.
            if (iPrinterP_ID == 0 && iGroupP_ID == 0)
            {
                w(StringName(DDK.NoPrinterSelected));
                return;
            }
            // The `&&` keeps SaveForm from running unless the submit button's value is present;
            // Response.Redirect ends the response, so ShowForm is not reached after a successful
            // save.
            if (qs("btnSave") != "" && SaveForm())  // Save NOW!
            {
                // The mode field holds "printer" only when the form was opened with a fixed
                // printer, so the user returns to where they started.
                if (qs("mode") == "printer")
                {
                    Response.Redirect("Printer1.aspx?P_ID=" + iPrinterP_ID );
                }
                else
                {
                    Response.Redirect("PrinterGroupEdit.aspx?P_ID=" + iGroupP_ID);
                }
            }
            ShowForm();
        }

        private void ShowForm()
        {
            w("<form action='AddPrinterToGroup.aspx'>");
            w("<table border=0>");
            w("<tr><td>" + StringName(DDK.Printer) + ":</td><td>");

            // A fixed printer is carried through the submit as a hidden field and shown as a link
            // to its address plus its model.
            if (iPrinterP_ID != 0)
            {
                w("<input type=hidden name=mode value=printer>");
                w("<input type=hidden name=PrinterP_ID value=" + iPrinterP_ID +">");
                // Print Printer Name
                var p = d.GetPrinter(iPrinterP_ID);

                w("<a target='_blank' href='http://" + p.Address +"'>" +
                    p.Address + "</a>" +
                    " ( " + p.Model + ")");
            }
            else
            {
                // Printer Selection
                SortedDictionary<string, string> PrintersOrdered = new SortedDictionary<string, string>();
                foreach (var p in d.GetPrinter(0).Printers.Values)
                {
                    // Entries of type 1 are left out, as are entries with a non-zero status.
                    if (p.Type == 1) { continue; }
                    if (p.Status != 0) { continue; } // Skip Invisible Printers

                    string v = p.Address + " ( " +
                               p.Model + "; " +
                               p.Name + ";" +
                               p.Location + " ) ";
                    // Keying by the display text sorts the options alphabetically by address; two
                    // printers with identical address, model, name and location collapse to one
                    // option holding the later P_ID.
                    PrintersOrdered[v] = p.P_ID.ToString();
                }
                w("<select name=PrinterP_ID>");
                w("<option>");
                w(SN(DDK.SelectPrinter));
                w("</option>");
                foreach (var p in PrintersOrdered) 
                {
                    w("<option value='" + p.Value + "'>");
                    w(p.Key);
                    w("</option>");
                }
                w("</select>");
            }
            w ("");

            w("<tr><td>" + SN(DDK.PrinterGroup) + ":</td><td>");
            // A fixed group is likewise passed along as a hidden field; otherwise the group list
            // is built with the current ID, which here is always 0.
            if (iGroupP_ID != 0)
            {
                // Print Printer Group Info
                var p = d.GetPrinter(iGroupP_ID);
                w("<input type=hidden name=GroupP_ID value=" + iGroupP_ID + ">");
                w(p.Name + "; " + p.Location);
            }
            else
            {
                w("<select name=GroupP_ID>");
                w("<option>");
                w(SN(DDK.SelectGroup));
                w("</option>");
                wPrinterGroupOption(d.GetPrinter(0), iGroupP_ID);
                w ("</select>");
            }
            w ("");
            w ("");
            wButtonBack();
            w ("");
            w("<input type=submit name=btnSave value='" + StringName(DDK.Save) + "'>");
            w("</td></tr></table>");
            w(("</form>"));
        }

        /// <summary>
        /// Returns true when the link row was inserted or the insert threw; returns false with a
        /// red message when either ID is missing or another step throws.
        /// </summary>
        private Boolean SaveForm()
        {
            try
            {
                using (PSVDB db = NewPSVDB())
                {
                    // Both IDs are needed here because the posted form may leave one drop-down on
                    // its blank first option, which parses to 0.
                    if (iPrinterP_ID == 0 || iGroupP_ID == 0)
                    {
                        w("<br><Font color=red>" + StringName (DDK.Missed_Required_Parameters) + "</font>");
                        return false;
                    }

                    // The row stores the group as ParentP_ID and the printer as P_ID, stamped with
                    // the local time.
                    PsvDatabase.SqlParams sql = new PsvDatabase.SqlParams("PrinterGroup");
                    sql.SetEq("ParentP_ID", iGroupP_ID, DType.INT);
                    sql.SetEq("P_ID", iPrinterP_ID, DType.INT);
                    sql.SetEq("LastUpdate", DateTime.Now, DType.TIME);
                    // Any insert exception is treated as an existing link and counted as success,
                    // and the reload of in-memory data is skipped in that case.
                    try
                    {
                        db.db.ExecSqlInsertParams(sql);
                        ReloadPSVData();    // refresh the memory copy
                    }
                    catch
                    {
                        // Alreay exists
                        return true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                w(StringName(DDK.Error) + ": " + ex.Message);
                return false;
            }
        }
    }
}
