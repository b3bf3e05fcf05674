/*
 * Renders a supply usage report as HTML. For each printer row it writes one table with a printer
 * heading, chosen printer property rows, a column header row, then that printer's supply rows
 * grouped under supply type headings. OnDataRequesting builds the Printers and SupplyUsage
 * template that data handlers fill. RenderData orders supply rows by SupplyTypeOrder and matches
 * them to printers by PrinterID and RemoteSiteID. _ColumnCount is set at the start of RenderData
 * and sets the colspan of every spanning row, so the row writers rely on RenderData running first.
 */
using System;
using System.Data;
using System.Web;
using System.Collections.Generic;

namespace PSVCore.Reporting
{

    // This report renders data in the structure of Printer -> SupplyType -> SupplyName, thus
    // managing the grouping of supplies.  It also allows a collection of printer properties to be
    // rendered.
    public class SuppliesUsageReportOld : Report
    {
        /// <summary>
        /// Five columns plus the order column when ShowOrderSupplies is set, so 6 or 5.
        /// </summary>
        private int _ColumnCount;
        /// <summary>
        /// Column names of the Printers table shown as extra label/value rows under each printer
        /// heading; each must exist in that table.
        /// </summary>
        private UniqueValueList<string> _PrinterPropertiesToDisplay = new UniqueValueList<string>();
        /// <summary>
        /// SupplyTypeDesc values in display order; rows whose value is not listed sort after the
        /// listed ones.
        /// </summary>
        private UniqueValueList<string> _SupplyTypeOrder = new UniqueValueList<string>();

        /// <summary>
        /// Handler data is checked against the template schema. The warning thresholds start at 0,
        /// so until they are set only a value of 0 or below is shown in red.
        /// </summary>
        public SuppliesUsageReportOld()
        {
            this.ShowFooter = true;
            this.ValidateDataRequests = true;
            this.ShowOrderSupplies = true;
            this.OrderSuppliesText = "Order Supplies";
        }

        /// <summary>
        /// Format string whose {0} receives PrinterID to build the link in the printer heading.
        /// </summary>
        public string PrinterUrl { get; set; }
        public bool ShowOrderSupplies { get; set; }
        public string OrderSuppliesText { get; set; }
        public int SupplyLevelWarningThreshold { get; set; }
        public int DaysRemainingWarningThreshold { get; set; }
        public UniqueValueList<string> PrinterPropertiesToDisplay
        {
            get { return _PrinterPropertiesToDisplay; }
        }
        public UniqueValueList<string> SupplyTypeOrder
        {
            get { return _SupplyTypeOrder; }
        }

        #region Abstract Members Implemented

        protected override UniqueValueList<ReportFormat> GetSupportedFormats()
        {
            return new UniqueValueList<ReportFormat>() {
                ReportFormat.HtmlTable,
                ReportFormat.HtmlChart,
                ReportFormat.Excel,
                ReportFormat.Xml
            };
        }

        #endregion

        #region Preparing Data Requests

        /// <summary>
        /// The template is built only when none exists yet, so it is created on the first request
        /// and reused by later ones. Because ValidateDataRequests is on, handlers must return data
        /// in exactly this shape.
        /// </summary>
        protected override void OnDataRequesting(DataSet data)
        {
            if (data == null)
            {
                data = new DataSet();

                DataTable dtPrinters = data.Tables.Add("Printers");
                dtPrinters.Columns.Add("PrinterID", typeof(int));
                dtPrinters.Columns.Add("RemoteSiteID", typeof(int));
                dtPrinters.Columns.Add("Address", typeof(string));
                dtPrinters.Columns.Add("Model", typeof(string));
                dtPrinters.Columns.Add("Name", typeof(string));
                dtPrinters.Columns.Add("Location", typeof(string));
                dtPrinters.Columns.Add("Control Panel", typeof(string));
                dtPrinters.Columns.Add("Contact", typeof(string));

                DataTable dtSupplyUsage = data.Tables.Add("SupplyUsage");
                dtSupplyUsage.Columns.Add("PrinterID", typeof(int));
                dtSupplyUsage.Columns.Add("RemoteSiteID", typeof(int));
                dtSupplyUsage.Columns.Add("SupplyType", typeof(string));
                dtSupplyUsage.Columns.Add("SupplyTypeDesc", typeof(string));
                dtSupplyUsage.Columns.Add("SupplyName", typeof(string));
                dtSupplyUsage.Columns.Add("SupplyLevel", typeof(int));
                dtSupplyUsage.Columns.Add("ChangeByDate", typeof(DateTime));
                dtSupplyUsage.Columns.Add("DaysRemaining", typeof(int));
            }
            base.OnDataRequesting(data);
        }

        #endregion

        #region Rendering Report

        /// <summary>
        /// Handles one DataSet batch, so Begin may call it several times, and each call appends
        /// more printer tables to the response.
        /// </summary>
        protected override void RenderData(DataSet data, ReportFormat format)
        {
            _ColumnCount = 6;
            if (!ShowOrderSupplies)
                _ColumnCount--;

            // write out report body
            foreach (DataRow printer in data.Tables["Printers"].Rows)
            {
                Response.Write("<table border='1' bordercolor='silver' cellspacing='0' cellpadding='1' bgcolor='gray' width='95%' style='border-collapse: collapse;'>" + Environment.NewLine);

                CreatePrinterHeaderRow(printer, format);
                foreach (string propertyName in this.PrinterPropertiesToDisplay)
                {
                    CreatePrinterPropertyRow(propertyName, printer, format);
                }
                CreateSupplyUsageHeaderRow(format);

                // SupplyUsage is re-sorted for each printer and then filtered to that printer's
                // rows, so the supply rows come from the type-ordered copy.
                DataRow[] supplyUsages = GetSortedTable(data.Tables["SupplyUsage"], "SupplyTypeDesc", SupplyTypeOrder).Select(
                    "PrinterID = " + printer["PrinterID"] +
                    " AND RemoteSiteID = " + printer["RemoteSiteID"]);
                // A type heading is written whenever SupplyType differs from the previous row's,
                // so one type gets a single heading only when sorting placed its rows together.
                // Because the start value is empty, a first row with an empty or null type gets no
                // heading.
                string lastType = "";
                foreach (DataRow supplyUsage in supplyUsages)
                {
                    if (supplyUsage["SupplyType"].ToString() != lastType)
                    {
                        lastType = supplyUsage["SupplyType"].ToString();
                        CreateSupplyTypeHeaderRow(lastType, format);
                    }
                    CreateSupplyUsageRow(printer, supplyUsage, format);
                }

                Response.Write("</table><br />" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Returns a copy of table ordered first by each row's position value from sortOrder, then
        /// by the sort column. It tags rows through a temporary int column named with a new GUID,
        /// sorts the default view on it, copies the view, and removes the column from the source
        /// table again.
        /// </summary>
        protected DataTable GetSortedTable(DataTable table, string sortByColumnName, UniqueValueList<string> sortOrder)
        {
            // Only string columns are accepted because each key is matched through a quoted string
            // comparison.
            if (table.Columns[sortByColumnName].DataType != typeof(string))
                throw new ArgumentException("The sort-by column must refer to a string column.", "sortByColumnName");

            // Create temporary column to store sorting index.
            string columnName = Guid.NewGuid().ToString("N");
            table.Columns.Add(new DataColumn(columnName, typeof(int)));
            // assign a default high row index
            foreach (DataRow row in table.Rows)
                row[columnName] = sortOrder.Count;

            // The index advances per matched row, not per key. Example: sortOrder [Toner, Drum]
            // and rows Drum, Fuser, Toner, Toner: every row starts at 2, the Toner rows get 0 and
            // 1, Drum gets 2 and Fuser keeps 2, so the result is Toner, Toner, Drum, Fuser, with
            // the tie broken by the column value.
            int index = 0;

            // assign row index based on indexed sorting column key
            foreach (string key in sortOrder)
            {
                // Single quotes in the key are doubled for the filter expression; a null key is
                // matched as an empty string.
                DataRow[] rows = table.Select(sortByColumnName + " = '" + (key ?? "").Replace("'", "''") + "'");
                foreach (DataRow row in rows)
                {
                    row[columnName] = index++;
                }
            }

            // now create a data view sorted using the new column
            table.DefaultView.Sort = "[" + columnName + "],[" + sortByColumnName + "]";
            DataTable sortedTable = table.DefaultView.ToTable();

            // remove the temporary sorting column
            table.Columns.Remove(columnName);

            return sortedTable;
        }

        /// <summary>
        /// The heading spans all columns. Only in HtmlTable format is it light blue and, for rows
        /// with RemoteSiteID 0, a link built from PrinterUrl and PrinterID.
        /// </summary>
        protected void CreatePrinterHeaderRow(DataRow printer, ReportFormat format)
        {
            string htmlColor = ((format == ReportFormat.HtmlTable) ? "lightblue" : "white");

            Response.Write("<tr><td colspan='" + _ColumnCount
                + "' bgcolor='" + htmlColor + "' align='left'><font color='#0000A0'>");
            if ((int)printer["RemoteSiteID"] == 0 && format == ReportFormat.HtmlTable)
            {
                Response.Write("<a href='" + String.Format(PrinterUrl, (int)printer["PrinterID"]) + "'> "
                + HttpUtility.HtmlEncode(GetPrinterDescription(printer)) + "</a>");
            }
            else
            {
                Response.Write(HttpUtility.HtmlEncode(GetPrinterDescription(printer)));
            }
            Response.Write("</font></td></tr>" + Environment.NewLine);
        }

        /// <summary>
        /// The label spans two columns and the value the remaining _ColumnCount - 2, so the row
        /// fills the table width.
        /// </summary>
        protected void CreatePrinterPropertyRow(string propertyName, DataRow printer, ReportFormat format)
        {
            Response.Write("<tr><td colspan='2' bgcolor='AntiqueWhite' align='left'>");
            Response.Write(HttpUtility.HtmlEncode(propertyName));
            Response.Write("</td><td colspan='" + (_ColumnCount - 2) + "' bgcolor='AntiqueWhite' align='left'> ");
            Response.Write(HttpUtility.HtmlEncode(printer[propertyName].ToString()));
            Response.Write("</td></tr>");
        }

        protected string GetPrinterDescription(DataRow printer)
        {
            return printer["Address"].ToString()
                + ", " + printer["Model"].ToString()
                + ", " + printer["Name"].ToString();
        }

        /// <summary>
        /// Two header cells span the name and bar columns, followed by three data headings and,
        /// when ShowOrderSupplies is set, an Order heading, giving 6 or 5 columns to match
        /// _ColumnCount.
        /// </summary>
        protected void CreateSupplyUsageHeaderRow(ReportFormat format)
        {
            Response.Write(@"
                <tr>
                    <td bgcolor='AntiqueWhite' colspan='2'></td>
                    <td bgcolor='AntiqueWhite'><font size='-1'>% Remaining</font></td>
                    <td bgcolor='AntiqueWhite'><font size='-1'>Change by Date</font></td>
                    <td bgcolor='AntiqueWhite'><font size='-1'>Days Remaining</font></td>");
            if (ShowOrderSupplies)
                Response.Write(@"<td bgcolor='AntiqueWhite'><font size='-1'>Order</font></td>");
            Response.Write(@"
                </tr>
                ");
        }

        protected void CreateSupplyTypeHeaderRow(string supplyUsageType, ReportFormat format)
        {
            Response.Write(@"<tr><td colspan='" + _ColumnCount +
                    "' bgcolor='AntiqueWhite'><font color='#0000A0'>" +
                    HttpUtility.HtmlEncode(supplyUsageType) +
                    "</font></td></tr>" +
                    Environment.NewLine);
        }

        /// <summary>
        /// SupplyLevel is cast directly, so it must not be null, while ChangeByDate and
        /// DaysRemaining may be DBNull. A level of 0 shows Overdue; otherwise a past ChangeByDate
        /// shows as today's date and a future one as itself. The checkbox is pre-checked when the
        /// level or DaysRemaining is 0. Example: level 0, level threshold 10, days threshold 5,
        /// DaysRemaining 3 gives a red 0%, a red Overdue, a red 3 and a checked box.
        /// </summary>
        protected void CreateSupplyUsageRow(DataRow printer, DataRow supplyUsage, ReportFormat format)
        {

            string varlevel = "Black";
            string vardue = "Black";
            string varremain = "Black";
            string txtdue = "";
            string txtremain = "";
            Boolean checkorder = false;

            if ((int)supplyUsage["SupplyLevel"] <= this.SupplyLevelWarningThreshold)
                varlevel = "Red";

            if ((int)supplyUsage["SupplyLevel"] == 0)
            {
                txtdue = "Overdue";
                vardue = "Red";
            }
            else if (supplyUsage["ChangeByDate"] != DBNull.Value)
            {
                if ((DateTime)supplyUsage["ChangeByDate"] < DateTime.Now)
                    txtdue = DateTime.Now.ToShortDateString();
                else
                    txtdue = ((DateTime)supplyUsage["ChangeByDate"]).ToShortDateString();
            }

            if (supplyUsage["DaysRemaining"] != DBNull.Value)
            {
                txtremain = supplyUsage["DaysRemaining"].ToString();
                if ((int)supplyUsage["DaysRemaining"] <= this.DaysRemainingWarningThreshold)
                    varremain = "Red";
            }

            if ((int)supplyUsage["SupplyLevel"] == 0 || (supplyUsage["DaysRemaining"] != DBNull.Value && (int)supplyUsage["DaysRemaining"] == 0))
                checkorder = true;

            Response.Write(@"
                <tr>
                    <td bgcolor='AntiqueWhite'>" + HttpUtility.HtmlEncode(supplyUsage["SupplyName"].ToString()) + @"</td>
                    <td bgcolor='White' width='250'>" + Create3DBar(supplyUsage["SupplyName"].ToString(), (int)supplyUsage["SupplyLevel"]) + @"</td>
                    <td bgcolor='AntiqueWhite' align='center'><font color='" + varlevel + "'>" + supplyUsage["SupplyLevel"] + @"%</font></td>
                    <td bgcolor='AntiqueWhite' align='center'><font color='" + vardue + "'>" + txtdue + @"</font></td>
                    <td bgcolor='AntiqueWhite' align='center'><font color='" + varremain + "'>" + txtremain + "</font></td>"
            );

            if (ShowOrderSupplies)
            {
                // The checkbox value joins printer model, supply name and, when present, supply
                // type with spaces, for example "M1 Black Toner".
                string model = printer["Model"].ToString() + " " + supplyUsage["SupplyName"].ToString();
                if (supplyUsage["SupplyType"] != DBNull.Value && !String.IsNullOrEmpty(supplyUsage["SupplyType"].ToString()))
                    model += " " + supplyUsage["SupplyType"].ToString();
                Response.Write("<td bgcolor='AntiqueWhite' align='center'><input type='checkbox' name='model' value='" + HttpUtility.HtmlEncode(model) + "'" + (checkorder ? " checked" : "") + " /></td>");
            }

            Response.Write(@"
                </tr>
                ");
        }

        /// <summary>
        /// The supply name selects the bar image when it is cyan, magenta, yellow or black in any
        /// letter case, otherwise gray; the level becomes the width percentage, so 40 draws a bar
        /// 40% of the cell wide.
        /// </summary>
        private string Create3DBar(string color, int widthPercent)
        {
            List<string> gifColors = new List<string>() { "cyan", "magenta", "yellow", "black" };
            return "<img src='img/3dbar_" + (gifColors.Contains(color.ToLowerInvariant()) ? color.ToLowerInvariant() : "gray") +
                ".gif' width='" + widthPercent + "%' height='15' alt='' />";
        }

        #endregion

        public override void CreateFooter()
        {
            // The submit button is written before the base footer, so it appears above the rule
            // and finish time.
            if (ShowOrderSupplies)
                Response.Write("<input type='submit' class='menubutton' value='" + HttpUtility.HtmlEncode(this.OrderSuppliesText) + "' />");
            base.CreateFooter();
        }
    }

}
