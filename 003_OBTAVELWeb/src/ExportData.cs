/*
 * Exports printer data from the web UI. Page_Load runs inside TryCatch and picks one of three
 * paths. action=exportCSV streams a CSV of active devices with address, name, location, contact
 * and group. Any cmd value builds a table of the configured report properties for every printer
 * and writes it in the requested format. Otherwise it shows the export form.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web {
    public class ExportData : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate()
            {
                // action is tested before cmd, so a request carrying both gets the CSV export.
                if (q("action") == "exportCSV")
                    ExportCSV();
                else if (RequestStr("cmd") != "")
                    ShowData();
                else
                    ShowForm();
            });
        }

        private void ExportCSV()
        {
            Response.ContentType = "text/csv";
            // The attachment disposition makes the browser save the CSV under this fixed file name
            // instead of displaying it.
            Response.AddHeader("Content-Disposition", "attachment; filename=PrinterAddressNameLocationContactGroup.csv;");

            w("Address,System_Name,System_Location,System_Contact,[GROUP]\r\n");

            foreach (PSVPrinter printer in d.ActivePrintDevices)
            {
                // Address is written as is. A printer with no group ends the line with an empty
                // field, because concatenating null adds nothing.
                w(printer.Address + "," + WrapComma(printer.Name) + "," + WrapComma(printer.Location) + "," + WrapComma(printer.Contact) + "," + (printer.pGroup == null ? null : printer.pGroup.Name) + "\r\n");
            }
        }

        /// <summary>
        /// Quotes the field only when it contains a comma, so "Floor 2, East" becomes "\"Floor 2,
        /// East\"" and stays one CSV column. Null and empty strings are returned unchanged.
        /// </summary>
        private string WrapComma(string s)
        {
            if (!string.IsNullOrEmpty(s) && s.IndexOf(',') >= 0)
                return '"' + s + '"';
            return s;
        }

        private void ShowForm()
        {
            ShowPageHeader(3249);
            // The form submits by GET to this same page and opens the result in a new window.
            w("<form name='ExportDatafrm' action=ExportData.aspx method=get target=_blank>");
            w(GetTableForExportDataSchedule(false));

            w("<table>");

            // The schedule and log buttons are left out when Edition is "ez", compared without
            // regard to case.
            if (string.Compare(Edition.ToLower(), "ez", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                w("<a href='PViews.aspx?View=3384'> " + StringName(3384) + "</a>");

                w("<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;&nbsp;" + SN(1478) + "\" onClick='window.location.href=\"Schedule.aspx?type=3249\"'>");
                w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + StringName(1791) + "\" onClick='window.location.href=\"ScheduleLogs.aspx?mode=logs&filter=none\"'>");
            }

            w("</table></form>");
        }

        private void ShowData()
        {
            // Row one is the header: column 715 for the address, then one column per report
            // property. iCountHeader marks that single header row, and AddKey records each
            // column's key.
            FormatDataTable table = new FormatDataTable();

            table.AddRow();
            table.iCountHeader = 1;

            this.DataDict.GetKey(756);

            List<int> ProjectProperties = PsvConfig.ReportProperties;

            table.AddCell(StringName(715));
            table.AddKey(715);

            foreach (int key in ProjectProperties)
            {
                string header = StringName(key);
                table.AddCell(header);
                table.AddKey(key);
            }

            // One data row per printer: the address first, then one value per property, in the
            // same order as the header.
            foreach (PSVPrinter printer in d.GetPrinter(0).Printers.Values)
            {
                table.AddRow();
                table.AddCell(printer.Address);
                foreach (int key in ProjectProperties)
                {
                    // Each value goes through ChangeNegativeNumber. Null becomes an empty cell,
                    // and NUL characters become spaces so they do not end up in the text output.
                    string value = printer.VarValQC100E(key, false);
                    value = PSVPrinter.ChangeNegativeNumber(key, value);
                    value = value == null ? "" : value.Replace('\0', ' ');
                    table.AddCell(value);
                }
            }

            string format = RequestStr("format");
            string filename = "filename=PSVDataExport_";
            // "hh" is the 12-hour clock, so runs at 02:05 and 14:05 both get the suffix "-0205".
            filename += DateTime.Now.ToString("yyyyMMdd-hhmm");

            switch (format)
            {
                // Any missing or unknown format falls back to an HTML page.
                default:
                    Response.ContentType = "text/html";
                    Response.AddHeader("Content-Disposition", filename + ".htm");
                    w("<title>PrintSuperVision Data Export</title>");
                    w(table.SimpleHtmlTable(false));
                    break;

                case "text":
                    Response.ContentType = "text/plain";
                    Response.AddHeader("Content-Disposition", filename + ".txt");

                    // Invert the table on output.
                    table.llData = FormatDataTable.InvertTable(table.llData);
                    
                    w(table.GetText());
                    break;

                case "csv":
                    Response.ContentType = "text/csv";
                    Response.AddHeader("Content-Disposition", filename + ".csv");
                    w(table.GetCSV());
                    break;

                case "xml":
                case "compactxml":
                    Response.ContentType = "text/xml";
                    Response.AddHeader("Content-Disposition", filename + ".xml");
                    // For XML the header row count is set to 0 before the table is inverted. "xml"
                    // uses GetXML and "compactxml" uses GetXML2.
                    table.iCountHeader = 0;
                    table.llData = FormatDataTable.InvertTable(table.llData);
                    w(format == "xml" ? table.GetXML(null) : table.GetXML2(null));
                    break;

                case "excel":
                    // This branch sends the same HTML table as the default, under an Excel content
                    // type and an .xls name.
                    Response.ContentType = "application/vnd.ms-excel";
                    Response.AddHeader("Content-Disposition", filename + ".xls");
                    w(table.SimpleHtmlTable(true));
                    break;

                case "excelxml":
                    Response.ContentType = "application/vnd.ms-excel";
                    Response.AddHeader("Content-Disposition", filename + ".xml");
                    // Builds one worksheet named "test" directly from the table data.
                    PSVCore.FormatExcel.ExcelXML excelxml = new PSVCore.FormatExcel.ExcelXML();
                    excelxml.AddWorksheet("test", table.llData);
                    w(excelxml.GetXmlString());
                    break;
            }
        }
    }
}
