/*
 * Builds a help page for print drivers: an optional header, introductory paragraphs from
 * data-dictionary key 4385, then an HTML table built from the DriverHelp.csv file next to the
 * page. Page_Load takes the drivers and models values from q and passes them to ShowDriversHelp.
 * ShowDriversHelp turns each value into a set of names, loads the CSV, keeps the rows that match
 * both sets and orders them by a bundle-and-name key before writing them. ShowIntro is called
 * before ShowDriversHelp, so the intro always comes before the table.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.IO;
using System.Text.RegularExpressions;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class PrintHelp : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string sDrivers = q("drivers");
            string sModels = q("models");

            // The page header is written only when neither filter is given, so a filtered view
            // shows just the intro and the table.
            if (string.IsNullOrEmpty(sDrivers) && string.IsNullOrEmpty(sModels))
            {
                ShowPageHeader(4385);
            }

            ShowIntro();
            ShowDriversHelp(sDrivers, sModels);
        }

        void ShowIntro()
        {
            KeyElement k = ObtavelConfig.datadict.GetKey(4385);
            string sTitle, sMsg;
            foreach (KeyElement k2 in k.alSubkeys)
            {
                sTitle = null;
                sMsg = null;
                GetString(k2.iKey, ref sTitle, ref sMsg);
                // Each title is bolded above its message, and every period in the message gets a
                // line break after it, e.g. "Open it. Print." becomes "Open it.<br> Print.<br>".
                w("<p><b>" + sTitle + "</b><br>" + sMsg.Replace(".", ".<br>"));
            }
        }

        void ShowDriversHelp(string sDrivers, string sModels)
        {
            //************************************************************
            // Limit output to specific bundles or models, if requested
            //************************************************************

            Dictionary<string, int> dFindDrivers = null;
            // A null set means no driver filter. Otherwise the entries of a comma list such as "A,
            // B" are trimmed and stored as keys, so duplicates collapse and the stored value 1 is
            // never read.
            if (!string.IsNullOrEmpty(sDrivers))
            {
                dFindDrivers = new Dictionary<string, int>();
                foreach (string sDriver in sDrivers.Split(','))
                {
                    dFindDrivers[sDriver.Trim()] = 1;
                }
            }

            // Model names get the same handling and are matched later against column 1.
            Dictionary<string, int> dFindModels = null;
            if (!string.IsNullOrEmpty(sModels))
            {
                dFindModels = new Dictionary<string, int>();
                foreach (string sModel in sModels.Split(','))
                {
                    dFindModels[sModel.Trim()] = 1;
                }
            }

            string dataFile = Server.MapPath("PrintHelp/DriverHelp.csv");

            //************************************************************
            // Dump CSV into an array of EXE's of strings.
            //************************************************************

            List<List<string>> exe = new List<List<string>>();

            //************************************************************
            // Read and sort the data.
            //************************************************************

            SortedDictionary<string, List<string>> dSorter = new SortedDictionary<string, List<string>>();
            // idx counts only non-empty lines, so the first non-empty line, taken as the column
            // header, never enters the sorter.
            int idx=0;

            using (StreamReader reader = new StreamReader(dataFile))
            {
                string text = reader.ReadToEnd();
                // Lines are split on CRLF and columns on plain commas, so a field cannot itself
                // contain a comma, and each field is trimmed.
                foreach (string line in Regex.Split(text, "\r\n"))
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        List<string> row = new List<string>();
                        exe.Add(row);
                        foreach (string col in Regex.Split(line, ","))
                        {
                            row.Add(col.Trim());
                        }

                        //*******************************************************
                        // Some rows are blank. We need a key to sort.
                        //*******************************************************

                        if (idx > 0 && row[1] != "" && row[5] != "")
                        {
                            //*******************************************************
                            // Sort
                            //*******************************************************

                            string bundleFilter = row[1];
                            string bundleid = row[0].Trim();
                            string name = row[5];
                            // A row with column 1 "Laser" and column 5 "DriverPrintID" gets the
                            // key "Laser : DriverPrintID". The key both orders the table and
                            // removes duplicates: only the first row with a given key is kept and
                            // later ones are dropped.
                            string key = bundleFilter + " : " + name;
                            if (!dSorter.ContainsKey(key))
                            {
                                // The drivers filter is checked against column 0 and the models
                                // filter against column 1, and a row must pass both.
                                if (dFindDrivers == null || dFindDrivers.ContainsKey(bundleid))
                                {
                                    if (dFindModels == null || dFindModels.ContainsKey(bundleFilter))
                                    {
                                        dSorter[key] = row;
                                    }
                                }
                            }
                        }
                        idx++;
                    }
                }
            }
            w("<p><table border=0 bgcolor=silver cellspacing=1 cellpadding=3>");
            w("<tr bgcolor=#e0e0e0><th>" + StringName(DDK.ID) + "<th>" +
                                           StringName(DDK.Name) + "<th>" +
                                           StringName(DDK.Description) + "</tr>");

            //*******************************************************
            // Colummns for name, bundle filter desc
            //*******************************************************

            int[] cols = new int[] { 1, 5, 6 };
            string imgSrc = "PrintHelp/img/";
            
            foreach (List<string> list in dSorter.Values)
            {
                string bgcolor = "white";
                w("<tr valign=top bgcolor=" + bgcolor + ">");
                foreach (int col in cols)
                {
                    // A cell can hold several entries separated by semicolons, and each one is
                    // written on its own line.
                    string[] lines = list[col].Split(new char[] { ';' });
                    w("<td>");
                    foreach (string line in lines)
                    {
                        string value = line;
                        // In column 6, an entry ending in "=" gets the Filename label with every
                        // "=" removed, e.g. "Port=" gives that label and "Port". Other entries get
                        // the Xml label, and "x" is written unchanged.
                        if (col == 6 && line != "x")
                        {
                            value = line.EndsWith("=") ? "<b>" + StringName(DDK.Filename) + "</b>: " + line.Replace("=", "") :
                                                         "<b>" + StringName(DDK.Xml) + "</b>: " + line;
                        }
                        else if (col == 5)
                        {
                            // The two identifiers are replaced by their localized names, and any
                            // other name passes through unchanged.
                            value = line == "DriverPrintID"
                                ? StringName(DDK.DriverPrintID)
                                : line == "DriverAccountID"
                                    ? StringName(DDK.DriverAccountID)
                                    : line;
                        }
                        w(value + "<br>");
                    }

                    //*******************************************************
                    // Screenshot images
                    //*******************************************************

                    if (col == 6 && list[7].Trim() != "")
                    {
                        foreach (string screenshot in list[7].Split(new char[] { ';' }))
                        {
                            w("<a title='Screenshot' target='_blank' href='" + imgSrc + screenshot.Trim() + "'>#</a>" + " ");
                        }
                    }

                    w("");
                }
                w("");
            }

            //*******************************************************
            // Footer
            //*******************************************************

            w("</table>");
        }
    }
}
