/*
 * Renders usage-report data held in a flat string dictionary as HTML tables. GetHtmlTable reads a
 * table's column list, row list and cell values by composite keys and emits encoded HTML.
 * GetModifiedHtmlTable then replaces placeholder texts in the finished markup with display labels,
 * pairing the two arrays by index. GetUsageReportTable chooses, by device model, between the
 * NUMPAGE-MAIN layout with fixed English labels and the ALLNUMPAGE layout with labels from
 * PsvDataDict.
 */
using System;using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;

namespace PSVCore
{
	public class HtmlTables
	{
        public static string GetUsageReportTable(string sModel, Dictionary<string,string> dInput)
        {
            string strTable;
            // Models matched by DeviceModels.HasNewUsageReportFormat, or whose name contains
            // "CX2731 MFP", get the NUMPAGE-MAIN table; all other models get ALLNUMPAGE.
            if (DeviceModels.HasNewUsageReportFormat(sModel) || sModel.ContainsInv("CX2731 MFP"))
            {
                strTable = HtmlTables.GetNumPageMainTable(dInput);
            }
            else
            {
                strTable = HtmlTables.GetAllNumTable(dInput);
            }
            return strTable;
        }
		public static string GetAllNumTable(Dictionary<string, string> dInput)
		{
			// Replacements run in array order over the whole HTML, so a longer key must come
			// before any key it contains. "A4LETTER Sheets" (index 3) is replaced before "LETTER
			// Sheets" (index 6); in the reverse order it would become "A4" followed by the Letter
			// label. Row names such as "A4" reach this point as "A4 Sheets" because GetHtmlTable
			// adds that suffix for this table.
			string[] arrstrExisting = new string[] { "NUMSHEET", "KEY", "A4 Sheets", "A4LETTER Sheets", "CUSTOM210 Sheets", "TOTAL Sheets", "LETTER Sheets", "A4LETTERPAGES", "1-SIDE COLOR", "2-SIDE COLOR", "1-SIDE MONO", "2-SIDE MONO" };
			string[] arrstrReplacements = new string[arrstrExisting.Length];
			arrstrReplacements[0] = PsvDataDict.SN(DDK.Total);
			arrstrReplacements[1] = PsvDataDict.SN(DDK.Paper_Size);
			arrstrReplacements[2] = PsvDataDict.s("PSV", "A4_Sheets");
			arrstrReplacements[3] = PsvDataDict.s("PSV", "A4Letter_Sheets");
			arrstrReplacements[4] = PsvDataDict.s("PSV", "Custom210_Sheets");
			arrstrReplacements[5] = PsvDataDict.s("PSV", "Total_Sheets");
			arrstrReplacements[6] = PsvDataDict.s("PSV", "Letter_Sheets");
			arrstrReplacements[7] = PsvDataDict.s("PSV", "A4Letter_Pages");
			arrstrReplacements[8] = PsvDataDict.s("PSV", "1_Side_Color");
			arrstrReplacements[9] = PsvDataDict.s("PSV", "2_Side_Color");
			arrstrReplacements[10] = PsvDataDict.s("PSV", "1_Side_Mono");
			arrstrReplacements[11] = PsvDataDict.s("PSV", "2_Side_Mono");
			return GetModifiedHtmlTable("ALLNUMPAGE", dInput, arrstrExisting, arrstrReplacements, true);
		}
		public static string GetNumPageMainTable(Dictionary<string, string> dInput)
		{
			string[] arrstrExisting = new string[] { "NUMSHEET", "KEY", "(null)" };
			// Rows get no sheet suffix here and keep their raw names. "(null)" anywhere in the
			// markup, including in cell values, becomes a blank.
			string[] arrstrReplacements = new string[] { "Total", "Paper Sizes", " " };
			return GetModifiedHtmlTable("NUMPAGE-MAIN", dInput, arrstrExisting, arrstrReplacements, false);
		}
		public static string GetModifiedHtmlTable(string strTableName, Dictionary<string, string> dInput, string[] arrstrExisting, string[] arrstrReplacements, Boolean bAllNumTable)
		{
			return GetModifiedHtmlTable(strTableName, dInput, arrstrExisting, arrstrReplacements, bAllNumTable, false, false);
		}
        public static string GetModifiedHtmlTable(string strTableName, Dictionary<string, string> dInput, string[] arrstrExisting, string[] arrstrReplacements, Boolean bAllNumTable, Boolean bRightAlign, Boolean bNoborders)
		{
			string strTable = GetHtmlTable(strTableName, dInput, bAllNumTable, bRightAlign, bNoborders);
			// Each existing string is replaced by the entry at the same index, so
			// arrstrReplacements must be at least as long as arrstrExisting. Replacement happens
			// after HTML encoding, so labels are inserted exactly as given and also match inside
			// headers and cell values.
			for (int k = 0; k < arrstrExisting.Length; k++)
			{
				string strExisting = arrstrExisting[k];
				string strReplacements = arrstrReplacements[k];

				strTable = strTable.Replace(strExisting, strReplacements);
			}
			return strTable;
		}
		public static string GetHtmlTable(string strTableName, Dictionary<string, string> dInput, Boolean bAllNumTable)
		{
			return GetHtmlTable(strTableName, dInput, bAllNumTable, false, false);
		}
        public static string GetHtmlTable(string strTableName, Dictionary<string, string> dInput, Boolean bAllNumTable, Boolean bRightAlign, Boolean bNoborders)
		{
			StringBuilder sb = new StringBuilder();
			// Expected keys: "<name>|Columns" and "<name>|ROWS" hold pipe-separated lists, and
			// each cell is "<name>|<column>|<row>". Example: Columns "KEY|Count", ROWS "A4" and
			// "T|Count|A4" = "10" give a header row KEY, Count and one row A4, 10.
			string strColumnKey = strTableName + "|Columns";
			string strRowKey = strTableName + "|ROWS";

			if (!dInput.ContainsKey(strColumnKey) || !dInput.ContainsKey(strRowKey))
			{
				return string.Empty;
			}
			string strColumns = dInput[strColumnKey];
			string strRows = dInput[strRowKey];

			// Empty entries are dropped, so "A||B" yields two items. If either list is empty after
			// that, no table is produced.
			string[] arrstrColumns = strColumns.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			string[] arrstrRows = strRows.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

			string strAlign = string.Empty;
			if (bRightAlign)
			{
				strAlign = "right";
			}
			else
			{
				strAlign = "center";
			}

			string strBorder = string.Empty;
			if (bNoborders)
			{
				strBorder = "white";
			}
			else
			{
				strBorder = "silver";
			}

			if (arrstrColumns.Length == 0 || arrstrRows.Length == 0)
			{
				return string.Empty;
			}
			// The table background colour shows through the one-pixel cell spacing as grid lines:
			// silver by default, or white to hide them. The first column's name heads the
			// row-label column.
			string strStartingTable = string.Format("<table border=0 cellspacing=1 cellpadding=1 bgcolor='" + strBorder + "'><tr><th align='" + strAlign + "' bgcolor='#f0f0f0'>{0}</th>", HttpUtility.HtmlEncode(arrstrColumns[0]));
			sb.Append(strStartingTable);

			for (int i = 1; i < arrstrColumns.Length; i++)
			{
				string strColumn = arrstrColumns[i];
				sb.Append("<th align='" + strAlign + "' bgcolor='#f0f0f0'>" + HttpUtility.HtmlEncode(strColumn) + "</th>");
			}
			sb.Append("</tr>");

			foreach (string strRow in arrstrRows)
			{
				string strRowToDisplay = strRow;

				// In the all-numbers table, rows without "PAGE" gain " Sheets" so they match the
				// placeholders in GetAllNumTable; for example "A4" becomes "A4 Sheets".
				if (bAllNumTable && !strRow.Contains("PAGE"))
				{
					strRowToDisplay = strRow + " Sheets";
				}
				sb.Append("<tr bgcolor='white'><td align='" + strAlign + "'>" + HttpUtility.HtmlEncode(strRowToDisplay) + "</td>");
				// Column 0 holds the row label, so the cell lookup starts at 1. A missing cell key
				// renders as an empty cell.
				for (int j = 1; j < arrstrColumns.Length; j++)
				{
					string strColumn = arrstrColumns[j];
					string strControlKey = strTableName + "|" + strColumn + "|" + strRow;
					string strDisplayinTable = (dInput.ContainsKey(strControlKey) ? dInput[strControlKey] : string.Empty);
					sb.Append("<td align='" + strAlign + "'>" + HttpUtility.HtmlEncode(strDisplayinTable) + "</td>");
				}
				sb.Append("</tr>");
			}
			sb.Append("</table>");

			return sb.ToString();
		}
	}
}
