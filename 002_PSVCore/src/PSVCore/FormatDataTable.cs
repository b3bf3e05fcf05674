/*
 * Collects a grid of strings row by row and renders it as HTML tables, CSV, name = value text or
 * XML. Callers build the grid with AddRow, which starts a new row and makes it current, then
 * AddCell, which appends a cleaned value to that current row, so AddRow must come first because
 * lData starts null. The first iCountHeader rows are styled as headers by the HTML and XML
 * renderers, and lKeys, when filled, supplies per-row numbers for the XML outputs. The inverted,
 * text and XML renderers walk the grid column by column, taking row 0's length as the column
 * count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PSVCore
{

    public class FormatDataTable
    {
        /// <summary>
        /// Number of leading rows in llData that are header rows; rows with an index below it get
        /// the header color in HTML and become header elements or h-prefixed attributes in XML.
        /// </summary>
        public int iCountHeader;
        /// <summary>
        /// The row most recently started by AddRow; it is the same list object stored last in
        /// llData, so AddCell fills that row in place.
        /// </summary>
        public List<string> lData;
        /// <summary>
        /// All rows in insertion order; the column-walking renderers index every row with row 0's
        /// column positions, so each row needs at least as many cells as row 0 for them.
        /// </summary>
        public List<List<string>> llData = new List<List<string>>();
        /// <summary>
        /// Optional per-row keys matched to rows by position; when non-empty the XML renderers
        /// index it by row number, so it needs an entry for every row.
        /// </summary>
        public List<int> lKeys = new List<int>();

        /// <summary>
        /// Replaces CR LF pairs and NUL characters with spaces, then trims both ends; null passes
        /// through unchanged. For example "a\r\nb\0 " becomes "a b".
        /// </summary>
        string CleanStr(string s)
        {
            if (s == null) return s;
            return s.Replace("\r\n", " ").Replace('\0', ' ').Trim();
        }

        /// <summary>
        /// The returned list is the new current row, so callers may also fill it directly instead
        /// of through AddCell.
        /// </summary>
        public List<string> AddRow()
        {
            lData = new List<string>();
            llData.Add(lData);
            return lData;
        }

        public void AddCell(string s)
        {
            lData.Add(CleanStr(s));
        }

        /// <summary>
        /// Keys are matched to rows only by position, so they should be added in the same order as
        /// the rows.
        /// </summary>
        public void AddKey(int iKey)
        {
            lKeys.Add(iKey);
        }

        /// <summary>
        /// Header color is used for header rows and, in HtmlTable, for the first cell of each row;
        /// the total color marks the last row or column when totals are requested.
        /// </summary>
        string sBgColorHeader = "#f0f0f0";
        string sBgColorTotal = "#e0e0e0";
        /// <summary>
        /// Header rows get the header color and all other rows are centered with no color; cells
        /// are written in order without per-cell styling.
        /// </summary>
        public string SimpleHtmlTable(bool bBorder)
        {
            HtmlW h = new HtmlW();
            h.tableBorder(bBorder);
            for (int i = 0; i < llData.Count; i++)
            {
                List<string> l = llData[i];
                if (i < iCountHeader)
                    h.trColorCenter(sBgColorHeader);
                else
                    h.trCenter();

                for (int j = 0; j < l.Count; j++)
                {
                    string s = l[j];
                    h.td(s);
                }
                h.w("");
            }
            h.w("</table>");
            return h.ToString();
        }

        /// <summary>
        /// The first cell of every row gets the header color, and with bTotal the last row and the
        /// last cell of each row get the total color. Header rows are tested first, so a header row
        /// is never shaded as a total row. For a 3x3 grid with one header row and bTotal, row 2 is
        /// the total row, column 2 the total column, and cell [1][0] still takes the header color
        /// because j == 0 is checked before the total test.
        /// </summary>
        public string HtmlTable(bool bBorder, bool bTotal)
        {
            HtmlW h = new HtmlW();
            h.tableBorder(bBorder);
            for (int i = 0; i < llData.Count; i++)
            {
                List<string> l = llData[i];
                if (i < iCountHeader)
                    h.trColorCenter(sBgColorHeader);
                else if (!bTotal || i < llData.Count - 1)
                    h.trCenter();
                else
                    h.trColorCenter(sBgColorTotal);

                for (int j = 0; j < l.Count; j++)
                {
                    string s = l[j];
                    if (j == 0)
                        h.td(s, sBgColorHeader);
                    else if (!bTotal || j < l.Count - 1)
                        h.td(s);
                    else
                        h.td(s, sBgColorTotal);
                }
                h.w("");
            }
            h.w("</table>");
            return h.ToString();
        }

        /// <summary>
        /// Renders the grid transposed: each column j becomes an output row and stored row i
        /// supplies cell i. The first output row takes the header color and, with bTotal, the last
        /// output row the total color. Cells from header rows get the header color except in the
        /// last column, and with bTotal the cells from the last stored row get the total color.
        /// llData must have at least one row.
        /// </summary>
        public string HtmlTableInv(bool bBorder, bool bTotal)
        {
            HtmlW h = new HtmlW();
            h.tableBorder(bBorder);
            List<string> l0 = llData[0];
            for (int j = 0; j < l0.Count; j++)
            {
                if (j == 0)
                    h.trColorCenter(sBgColorHeader);
                else if (!bTotal || j < l0.Count - 1)
                    h.trCenter();
                else
                    h.trColorCenter(sBgColorTotal);

                for (int i = 0; i < llData.Count; i++)
                {
                    string s = llData[i][j];
                    if (i < iCountHeader && j < l0.Count - 1)
                        h.td(s, sBgColorHeader);
                    else if (!bTotal || i < llData.Count - 1)
                        h.td(s);
                    else
                        h.td(s, sBgColorTotal);
                }
                h.w("");
            }
            h.w("</table>");
            return h.ToString();
        }

        /// <summary>
        /// Writes one line per row, each cell followed by a comma, including the last; for example
        /// the row ["a","b"] becomes "a,b,".
        /// </summary>
        public string GetCSV()
        {
            StringBuilder sb = new StringBuilder(5000);
            for (int i = 0; i < llData.Count; i++)
            {
                List<string> l = llData[i];
                for (int j = 0; j < l.Count; j++)
                {
                    string s = l[j];
                    sb.Append(s + ",");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the grid transposed, one line per column of row 0, cleaning each cell again and
        /// following it with a comma.
        /// </summary>
        public string GetCSVInv()
        {
            StringBuilder sb = new StringBuilder(5000);
            List<string> l0 = llData[0];
            for (int j = 0; j < l0.Count; j++)
            {
                for (int i = 0; i < llData.Count; i++)
                {
                    string s = CleanStr(llData[i][j]);
                    sb.Append(s + ",");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public string GetText()
        {
            StringBuilder sb = new StringBuilder(5000);
            List<string> lName = new List<string>();

            for (int i = 0; i < llData.Count; i++)
                lName.Add(CleanStr(llData[i][0]));

            for (int j = 1; j < llData[0].Count; j++)
            {
                for (int i = 0; i < llData.Count; i++)
                {
                    string s = CleanStr(llData[i][j]);
                    if (!String.IsNullOrEmpty(s))
                        sb.AppendLine(lName[i] + " = " + s);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The root report element gets a created attribute with the current local time in the
        /// current culture's format, then every pair from dAttr; a dAttr key named created replaces
        /// that value because SetAttribute overwrites.
        /// </summary>
        XmlDocument NewXml(Dictionary<string, string> dAttr)
        {
            XmlDocument xw = new XmlDocument();
            xw.LoadXml("<?xml version=\"1.0\"?>\r\n<report/>");

            xw.DocumentElement.SetAttribute("created", DateTime.Now.ToString());

            if (dAttr != null)
                foreach (KeyValuePair<string, string> d in dAttr)
                    xw.DocumentElement.SetAttribute(d.Key, d.Value);
            return xw;
        }

        /// <summary>
        /// Uses the same column-as-record layout as GetText: each column from 1 on becomes an item
        /// element. Each non-empty cell becomes a header or data child, depending on whether its
        /// row is a header row, carrying the row's first cell as name, the cell as value and, when
        /// lKeys has entries, the row's key.
        /// </summary>
        public string GetXML(Dictionary<string, string> dAttr)
        {
            XmlDocument xw = NewXml(dAttr);

            List<string> lName = new List<string>();
            for (int i = 0; i < llData.Count; i++)
                lName.Add(CleanStr(llData[i][0]));

            for (int j = 1; j < llData[0].Count; j++)
            {
                XmlElement xItem = xw.CreateElement("item");
                xw.DocumentElement.AppendChild(xItem);
                for (int i = 0; i < llData.Count; i++)
                {
                    string s = CleanStr(llData[i][j]);
                    if (!String.IsNullOrEmpty(s))
                    {
                        XmlElement xData = xw.CreateElement(i < iCountHeader ? "header" : "data");
                        xItem.AppendChild(xData);
                        if (lKeys.Count > 0)
                            xData.SetAttribute("key", lKeys[i].ToString());
                        xData.SetAttribute("name", lName[i]);
                        xData.SetAttribute("value", s);
                    }
                }
            }
            return xw.OuterXml;
        }

        /// <summary>
        /// Flattens each column into one element, title for column 0 and data after it, with the
        /// cell of row i stored as attribute h or d followed by the row number, taken from lKeys
        /// when it has entries. Example: with iCountHeader 1 and lKeys[0] = 7, "Count" in row 0,
        /// column 0 gives &lt;title h7="Count" .../&gt;.
        /// </summary>
        public string GetXML2(Dictionary<string, string> dAttr)
        {
            XmlDocument xw = NewXml(dAttr);

            for (int j = 0; j < llData[0].Count; j++)
            {
                XmlElement xItem = xw.CreateElement(j == 0 ? "title" : "data");
                xw.DocumentElement.AppendChild(xItem);
                for (int i = 0; i < llData.Count; i++)
                {
                    string s = CleanStr(llData[i][j]);
                    int iRow = lKeys.Count > 0 ? lKeys[i] : i;
                    if (!String.IsNullOrEmpty(s))
                        xItem.SetAttribute((i < iCountHeader ? "h" : "d") + iRow, s);
                }
            }
            return xw.OuterXml;
        }

        /// <summary>
        /// Transposes any grid: output row x holds cell x of every input row in order, so a 2x3
        /// input gives a 3x2 output. The input needs at least one row, and every row needs as many
        /// cells as row 0.
        /// </summary>
        public static List<List<string>> InvertTable(List<List<string>> llData)
        {
            List<List<string>> llData2 = new List<List<string>>();
            List<string> lData0 = llData[0];
            for (int x = 0; x < lData0.Count; x++)
            {
                List<string> lData = new List<string>();
                llData2.Add(lData);
                for (int c = 0; c < llData.Count; c++)
                {
                    string s = llData[c][x];
                    lData.Add(s);
                }
            }
            return llData2;
        }

        /// <summary>
        /// Fills this table with three rows of three cells; iCountHeader is not set here, so all
        /// rows count as data unless the caller sets it.
        /// </summary>
        public void AddTestData()
        {
	        FormatDataTable f = this;
	        f.AddRow();
	        f.AddCell("Address");
	        f.AddCell("Model");
	        f.AddCell("Count");

	        f.AddRow();
	        f.AddCell("1.1.1.1");
	        f.AddCell("C111");
	        f.AddCell("11");

	        f.AddRow();
	        f.AddCell("2.2.2.2");
	        f.AddCell("B222");
	        f.AddCell("22");
	    }

    }

}
