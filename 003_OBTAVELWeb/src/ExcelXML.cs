/*
 * Collects named tables in memory and turns them into one SpreadsheetML workbook string.
 * AddWorksheet only stores the name with the caller's row lists, so changes made to those lists
 * before GetXmlString still show up. GetXmlString walks the sheets in the order they were added
 * and writes Worksheet, Table, Row, Cell and Data elements, all in the spreadsheet namespace.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PSVCore.FormatExcel
{
    /// <summary>
    /// Writes tables as one Excel XML Spreadsheet 2003 document (SpreadsheetML), one worksheet a table.
    /// </summary>
    public class ExcelXML
    {
        /// <summary>Whether the pages offer the Excel XML format.</summary>
        public static bool bShowExcelXML = true;

        /// <summary>
        /// Name and rows per sheet, in insertion order; a list rather than a dictionary, so
        /// duplicate sheet names are all kept.
        /// </summary>
        private readonly List<KeyValuePair<string, List<List<string>>>> worksheets = new List<KeyValuePair<string, List<List<string>>>>();

        public void AddWorksheet(string name, List<List<string>> llData)
        {
            worksheets.Add(new KeyValuePair<string, List<List<string>>>(name, llData));
        }

        public string GetXmlString()
        {
            const string ss = "urn:schemas-microsoft-com:office:spreadsheet";
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter xw = XmlWriter.Create(sb, settings))
            {
                // This processing instruction marks the file as an Excel sheet for the programs
                // that open it.
                xw.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                xw.WriteStartElement("Workbook", ss);
                // Declares the ss prefix on the root so the ss:Name and ss:Type attributes written
                // below use it.
                xw.WriteAttributeString("xmlns", "ss", null, ss);
                foreach (KeyValuePair<string, List<List<string>>> sheet in worksheets)
                {
                    xw.WriteStartElement("Worksheet", ss);
                    xw.WriteAttributeString("Name", ss, sheet.Key);
                    xw.WriteStartElement("Table", ss);
                    foreach (List<string> row in sheet.Value)
                    {
                        xw.WriteStartElement("Row", ss);
                        foreach (string cell in row)
                        {
                            double d;
                            // "12.5" and "-3e2" parse under the invariant culture and are typed
                            // Number; "12,5", plain text and null fail to parse and become String.
                            bool number = double.TryParse(cell, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
                            xw.WriteStartElement("Cell", ss);
                            xw.WriteStartElement("Data", ss);
                            xw.WriteAttributeString("Type", ss, number ? "Number" : "String");
                            // A null cell is written as empty text.
                            xw.WriteString(cell ?? "");
                            xw.WriteEndElement();
                            xw.WriteEndElement();
                        }
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
            }
            // Read after the using block, so the writer has flushed everything into the builder.
            return sb.ToString();
        }
    }
}
