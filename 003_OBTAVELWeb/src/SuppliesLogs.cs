/*
 * Serves a web page for browsing the CSV report files kept in the supplies reports folder under
 * the configured target directory. Page_Load routes on query values: a getCsv action sends one
 * file as a download with no page chrome; otherwise it writes the header and a selection form,
 * then either renders the chosen file or files as HTML tables filtered by an address substring, or
 * writes a link list of files. ReadRequest must run before wForm and wCsvFiles, because both read
 * the _fileName and _address fields it fills. wCsvTable adds each file's matching row count to
 * totalCount, so wCsvFiles can print one total after all tables.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PSVCore;
using OBTAVEL.Common;
using System.IO;
using System.Data.SqlClient;
using System.Xml.XPath;
using PSVCore.Web;
using System.Xml.Serialization;
using Infragistics.WebUI.UltraWebChart;

    namespace OBTAVEL.Web
    {
        public class SuppliesLogs : PageBase4
        {
            /// <summary>
            /// Selected report file name from the query; an empty value means every file in the
            /// folder when showing.
            /// </summary>
            string _fileName;
            /// <summary>
            /// Address filter from the query, matched as a substring of each row's first column.
            /// </summary>
            string _address;
            /// <summary>
            /// Query keys and the page name, shared by the links this page builds and by Page_Load,
            /// which reads them back, so a rename here changes both sides at once.
            /// </summary>
            class Name
            {
                public const string cmdShowCsv = "cmdShowCsv";
                public const string fileName = "fileName";
                public const string address = "address";
                public const string aspx = "SuppliesLogs.aspx";
                public const string listFiles = "listFiles";
                public const string getCsv = "getCsv";
            }
            protected void Page_Load(object sender, EventArgs e)
            {
                TryCatch(delegate
                {
                    // The download check runs before ShowPageHeader so the response carries only
                    // the file text and no page HTML.
                    if (q("action") == Name.getCsv)
                    {
                        GetCsv(q(Name.fileName));
                        return;
                    }
                    ShowPageHeader(9018);
                    ReadRequest();
                    wForm();
                    // The cmdShowCsv flag is set by the Show button and by the links ListFiles
                    // writes, and it takes priority over the listFiles action.
                    if (bq(Name.cmdShowCsv))
                    {
                        wCsvFiles();
                        return;
                    }
                    if (q("action") == Name.listFiles)
                        ListFiles();
                });
            }
            void ReadRequest()
            {
                _fileName = q(Name.fileName);
                _address = q(Name.address);
            }
            void wForm()
            {
                w("<form>");
                w("<a href='" + Name.aspx + "?action=" + Name.listFiles + "' title='List Report Files'>Report File</a>: ");
                // Passing true adds an empty first option; choosing it leaves _fileName empty,
                // which makes wCsvFiles render every file.
                wSelect(Name.fileName, _fileName, EnumCsvFiles(true));
                wInput(" Address", Name.address, null);
                wSubmit(Name.cmdShowCsv, "Show");
                w("</form>");
            }
            void ListFiles()
            {
                // Each entry links once to the rendered table in a new window and once to the raw
                // CSV download; the label drops ".csv", so "toner.csv" shows as "toner".
                foreach (var filename in EnumCsvFiles(false))
                    w("<li><a target='_blank' href='" + Name.aspx + "?" + Name.fileName + "=" + filename + "&" + Name.cmdShowCsv + "=Show'>" + filename.Replace(".csv", "") + "</a> (<a href='" + Name.aspx + "?" + Name.fileName + "=" + filename + "&action=" + Name.getCsv + "'>CSV</a>)</li>");
            }
            public static string FolderPath
            {
                get
                {
                    return PsvConfig.TargetDirectory + @"\reports\supplies";
                }
            }
            /// <summary>
            /// The iterator reads the folder only when enumerated, and rereads it on each
            /// enumeration; DirectoryInfo.GetFiles throws DirectoryNotFoundException if the folder
            /// does not exist.
            /// </summary>
            IEnumerable<string> EnumCsvFiles(bool addEmpty)
            {
                if (addEmpty)
                    yield return "";

                var directory = new DirectoryInfo(FolderPath);
                foreach (var file in directory.GetFiles("*.csv"))
                {
                    yield return file.Name;
                }
            }
            void GetCsv(string filename)
            {
                // Path.GetFileName keeps only the last path segment of the query value, so
                // "..\x.csv" becomes "x.csv" and only files directly inside FolderPath are read.
                var filePath = FolderPath + @"\" + Path.GetFileName(filename);
                if (!File.Exists(filePath))
                {
                    w("File not found");
                    return;
                }
                Response.ContentType = "text/csv";
                this.Response.AddHeader("Content-Disposition", "attachment; filename=" + filename);
                // The whole file is read into memory and written as one string.
                Response.Write(File.ReadAllText(filePath));
            }
            void wCsvFiles()
            {
                // A chosen file is shown alone; with no choice every CSV in the folder is shown,
                // in the order GetFiles returns them.
                if (!string.IsNullOrEmpty(_fileName))
                {
                    wCsvFile(_fileName);
                }
                else
                {
                    foreach (var filename in EnumCsvFiles(false))
                    {
                        wCsvFile(filename);
                    }
                }
                // Counts only the data rows that passed the address filter, summed over all tables
                // written in this request; header rows are not counted.
                w("<p>Total: " + totalCount);
            }
            /// <summary>
            /// Starts at zero on each page instance, and ASP.NET creates a page instance per
            /// request, so totals do not carry over between requests.
            /// </summary>
            int totalCount;
            void wCsvFile(string filename)
            {
                var filePath = FolderPath + @"\" + Path.GetFileName(filename);
                if (!File.Exists(filePath))
                {
                    wError("File not found: " + _fileName);
                    return;
                }
                // Rows come back as lists of cell strings, and wCsvTable treats the first row as
                // the column titles.
                var csv = PSVCore.ParseCSV.ParseFile(filePath);
                wStyleTable(tableClass);
                wCsvTable(csv, filename);
            }
            string tableClass = "t1x";
            void wCsvTable(List<List<string>> csv, string filename)
            {
                // If the parsed list has no rows, this indexing throws.
                var titleLine = csv[0];
                var countLines = 0;
                for (int i = 1; i < csv.Count; i++)
                {
                    var line = csv[i];
                    if (!string.IsNullOrEmpty(_address))
                        if (line[0].IndexOf(_address, StringComparison.InvariantCultureIgnoreCase) < 0)
                            continue;
                    // The heading and table header are written at the first matching row, so a
                    // file with no matches writes nothing; the closing tag below is guarded by the
                    // same count.
                    if (countLines == 0)
                    {
                        wTag("h3", filename);
                        wTableHeader(titleLine, tableClass);
                    }
                    wTableRow(line);
                    countLines++;
                }
                if (countLines > 0)
                    wf("</table>");
                totalCount += countLines;
            }
            /// <summary>
            /// Opens the table with the given CSS class and writes the title row on a grey
            /// background, one cell per column.
            /// </summary>
            void wTableHeader(List<string> line, string tableClass)
            {
                w("<table class='" + tableClass + "'>");
                w("<tr bgcolor='#f0f0f0'>");
                foreach (var item in line)
                    wtd(item);
                w("");
            }
            void wTableRow(List<string> line)
            {
                w("<tr>");
                foreach (var item in line)
                    wtd(item);
                w("");
            }
            /// <summary>
            /// Defines the t1x class that tableClass names by default; the two must stay the same
            /// for the borders to apply.
            /// </summary>
            void wStyleTable()
            {
                w(@"<style>
table.t1x { border-collapse:collapse; }
table.t1x, table.t1x td, table.t1x th { border:1px solid #e0e0e0; text-align:center; padding:3px;  }
</style>");
            }
        }
    }
