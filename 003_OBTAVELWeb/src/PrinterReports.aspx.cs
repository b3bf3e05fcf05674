/*
 * Lists report links for one printer and provides a descending comparer. PrinterReports redirects
 * to the printer list when P_ID is empty, not an integer or unknown. Otherwise it writes the
 * printer's summary line and links to the toner list, counter history and maintenance record, plus
 * network print statistics in the "ent" edition.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	/// <summary>
	/// An Int32 y is compared numerically with x. Everything else goes to a case-insensitive
	/// compare with the arguments swapped, giving descending order. Any exception, such as a
	/// non-integer x paired with an integer y, returns -1.
	/// </summary>
	public class ReverseCompare : System.Collections.IComparer
	{
        // Calls CaseInsensitiveComparer.Compare with the parameters reversed.
        int System.Collections.IComparer.Compare(Object x, Object y)
        {
			try {
				if (y != null && y.GetType().Name == "Int32") {
					return ((int)y).CompareTo(x);
				}
				return (new System.Collections.CaseInsensitiveComparer()).Compare(y, x);
			} catch(Exception ex) {
				string t = ex.Message;
                return -1;
			}
        }
	}

	public class PrinterReports : PageBase4
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			bool valid = false;
			string sTitle=null;
			string sDesc = null;
			string sP_ID = RequestStr("P_ID");
			int iP_ID = 0;
			// Response.Redirect with one argument ends the response, so the code below does not
			// run for a bad P_ID.
			if (sP_ID == "" || !int.TryParse(sP_ID, out iP_ID)) {
				Response.Redirect("printers.aspx");
			}
			PSVPrinter printer = d.GetPrinter(iP_ID);
			if (printer == null)
			{
				Response.Redirect("printers.aspx");   // the printer does not exist
			}

			valid=true;
			ShowPageHeader(457);
			w("<p>" + StringName(DDK.Printer) + ": "
				+ "<a href='printer1.aspx?P_ID=" + printer.P_ID + "'>"
				+ Server.HtmlEncode(printer.Address + "; " + printer.Model + "; " + printer.Name + "; " + printer.Location)
				+ "</a>");
			w("<p>" + StringName(DDK.Reports) + ":");

			w("<ul>");
			if (valid)
			{
				sTitle = StringName(DDK.Toner) + " " + StringName(DDK.List);
				w("<p><li> <a href='TonerForm.aspx?P_ID=" + iP_ID + "'>" + sTitle + "</a>");
				sTitle = StringName(DDK.Print_Counter_History);
				w("<p><li> <a href='CounterListForm.aspx?Printer=" + iP_ID + "'>" + sTitle + "</a>");
				GetString(DDK.Maintenance_Record, ref sTitle, ref sDesc);
				w("<p><li> <a href='MaintList.aspx?P_ID=" + iP_ID + "'>" + sTitle + "</a>");
				if (Edition == "ent")
				{
					GetString(DDK.Network_Print_Statistics, ref sTitle, ref sDesc);
					w("<p><li> <a href='PrintStatistics.aspx?P_ID=" + iP_ID + "'>" + sTitle + "</a>");
				}
			}
			else
			{
				w("<B>" + StringName(DDK.This_printer_has_not_been_audited_yet) + "</B>");
			}
			w("</ul></body></html>");
		}
	}
}
