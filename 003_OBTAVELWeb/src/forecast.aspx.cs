/*
 * ASP.NET pages that write HTML diagnostics. Forecast's load handler runs TestSuppliesReport,
 * which passes every active device and each supply key through a single
 * Reports.CalcStartEndValues, then prints that object's counters and the elapsed time. Other
 * Forecast members count VarLog history rows per printer and key, and emit canvas drawing scripts.
 * Locations only shows a page header. LocationsData reads a CSV file whose path comes from
 * configuration, caches its rows statically with the first row as the header, and looks up rows by
 * column value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public class Forecast : OBTAVEL.Web.PageBase4
    {
        const string aspx = "forecast.aspx";

        const int iTotalPagesKey = 342;

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                TestSuppliesReport();
            });
        }

        private void TestSuppliesReport()
        {
            int iAll = 0;
            DateTime dtBegin = DateTime.Now;
            // A single calculator is shared across all devices, so its countSupplies and
            // countProcessedLogs accumulate over the whole run and are printed at the end.
            Reports.CalcStartEndValues ccc = new Reports.CalcStartEndValues(pdbx);
            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                iAll++;
                wf("<li>" + iAll + " : " + p.P_ID + " : " + p.Model + " : " + p.Address);
                // aSupplyKeys and aSupplyType are parallel arrays read at the same index, so they
                // must stay the same length and order.
                for (int iSuppliesIndex = 0; iSuppliesIndex < aSupplyKeys.Length; iSuppliesIndex++)
                {
                    int keySupply = aSupplyKeys[iSuppliesIndex];
                    string supplyType = aSupplyType[iSuppliesIndex];

                    // The page reports only ccc's accumulated counters, not the individual
                    // results.
                    Reports.StartAndEndValues sv = ccc.FindStartAndEndValues(p, keySupply, supplyType, false, 100);
                }

            }
            w("<p>Total Printrers: " + iAll + " Time: " + DateTime.Now.Subtract(dtBegin));
            w(" Supplies: " + ccc.countSupplies + " Logs: " + ccc.countProcessedLogs);

        }

        private int ReadSuppliesStartEnd(OBTAVEL.Common.PSVPrinter p, int key)
        {
            // The rows are enumerated only to count them; their values are not read.
            IEnumerable<Reports.VarLogData.ViDT> d =
                Reports.VarLogData.ReadDLFromDbDesc(pdbx, p.P_ID, key, DateTime.MaxValue
                );
            int iCount = 0;
            foreach (Reports.VarLogData.ViDT viDT in d)
            {
                iCount++;
            }
            return iCount;
        }

        enum Direction { Up, Down, Unknown };


        private void ShowForm()
        {
            int iAll = 0;
            foreach (PSVPrinter p in d.AllPrintDevices)
            {
                w("<li>" + "<a href=forecast.aspx?p_id=" + p.P_ID + ">"
                +
                 p.P_ID + "</a>" + " : " + p.Address + " : " + p.Model);
                // The counter is incremented before the comparison, so 101 devices are written
                // before the loop stops.
                if (++iAll > 100) break;
            }
        }

        /// <summary>
        /// Draw a grid 1000 wide with a line for each first of month
        /// </summary>
        private void DrawGrid(DateTime dtMin, int scale)
        {
            // horizontal middle line
            DrowLine(0.5, 100.5, 1000.5, 100.5, "silver", 1);

            // vertical lines for first of month
            for (int d = 0; d < 1000 / scale; d++)
            {
                // Here d is the day offset, and it hides the d used elsewhere on the page. With
                // scale 5, the loop covers 200 days, and a line is drawn for each day that falls
                // on the first of a month.
                if (dtMin.AddDays(d).Day == 1)  // 1 of month
                {

                    // The x position is day times scale. The 0.5 offsets centre 1-pixel canvas
                    // strokes on pixel rows and columns.
                    DrowLine(0.5 + d * scale, 0.5,
                        0.5 + d * scale, 200.5, "silver", 1);
                }
            }
        }

        void ShowReport(PSVCore.ObtavelDatabase pdb)
        {
            // Supplies codes
            List<int[]> k = new List<int[]>() {PSVPrinter.arrKeyToner, PSVPrinter.arrKeyDrum,
                PSVPrinter.arrKeyBelt, PSVPrinter.arrKeyFuser};

            // Limit codes
            List<int[]> l = new List<int[]>() {PSVPrinter.arrTonerLimits, PSVPrinter.arrDrumLimits,
                PSVPrinter.arrBeltLimits, PSVPrinter.arrFuserLimits};

            // Flattening both lists keeps the keys and limits paired by position. sl must
            // therefore have at least as many entries as sk, or indexing sl[j] throws.
            List<int> sk = AllKeys(k);
            List<int> sl = AllKeys(l);

            int iAll = 0;
            int iLogAll = 0;

            DateTime dtStartAll = DateTime.Now;
            foreach (PSVPrinter p in d.GetPrinter(0).Printers.Values)
            {
                wf("<hr><h3>(" + p.P_ID + ") " + p.Address + " : " + p.Model + "</h3>");

                for (int j = 0; j < sk.Count; j++)
                {
                    int iKey = sk[j];
                    int iLimit = sl[j];

                    // Each key is expanded to its equivalent keys. History is counted only for
                    // those with a non-empty current value.
                    var eqk = p.GetEqVarKeys(iKey);

                    foreach (int n in eqk)
                    {
                        PSVPrinter.VarV vLevel = p.GetVarV(n);
                        if (vLevel == null) continue;
                        if (string.IsNullOrEmpty(vLevel.Value)) continue;

                        iLogAll += ShowHistory(pdb, p, n);
                    }
                }
                iAll++;

                DateTime dtNow = DateTime.Now;
                // The averages are recomputed after each device. The logs average uses integer
                // division, so 25 logs over 2 devices shows 12.
                double iMsPerDevice = dtNow.Subtract(dtStartAll).TotalMilliseconds / iAll;
                int iLogsPerDevice = iLogAll / iAll;

                wf("<p>Devices: " + iAll + " Log: " + iLogAll + " MiliSec/Device: " + iMsPerDevice + " Logs/Device: " + iLogsPerDevice);

                // The loop stops after 1000 devices, or once the client disconnects.
                if (iAll >= 1000 || !Response.IsClientConnected) break;
            }

            w("<p>Total: Devices: " + iAll + " Log: " + iLogAll + " Time: " + DateTime.Now.Subtract(dtStartAll));



        }

        int ShowHistory(PSVCore.ObtavelDatabase pdb, PSVPrinter p, int key)
        {
            int iLogCount = 0;

            // Enumerating runs the query. Only rows whose Value parses as an integer are counted.
            foreach (Val v in EnumHistory(pdb, p, key))
            {
                iLogCount++;
            }

            return iLogCount;
        }

        private class Val
        {
            public int value;
            public DateTime dt;
        }
        IEnumerable<Val> EnumHistory(PSVCore.ObtavelDatabase pdb, PSVPrinter p, int key)
        {
            // The results are read through pdb's own Read and Reader, not through a separate
            // reader object.
            pdb.DotSql.Select.All.From.Tbl("VarLog").Where.
                Fld("Printer").EQ.Int(p.P_ID).And.Fld("Key").EQ.Int(key).OrderBy.Fld("DateTime").Desc.GetReader();

            string sValue;
            int iValue;

            // Read values
            while (pdb.Read())
            {
                sValue = pdb.ReadStrN("Value");
                if (string.IsNullOrEmpty(sValue)) continue;
                // Empty or non-integer values are skipped silently.
                if (!Int32.TryParse(sValue, out iValue)) continue;
                yield return new Val()
                {
                    value = iValue,
                    dt = pdb.ReadDt("DateTime")
                };
            }
            // Close runs only when the enumeration reaches the end, which ShowHistory always does.
            pdb.Reader.Close();

        }

        /// <summary>
        /// The arrays are concatenated in list order; for example, {1,2} and {3} give [1,2,3].
        /// </summary>
        private static List<int> AllKeys(List<int[]> aaKeyValue)
        {
            List<int> klist = new List<int>();
            foreach (int[] aK in aaKeyValue)
            {
                foreach (int iK in aK)
                {
                    klist.Add(iK);
                }

            }
            return klist;
        }

        /// <summary>
        /// These four arrays are parallel by index. Items 0–3 share type "toner", 4–7 "drum", 8
        /// "belt" and 9 "fuser".
        /// </summary>
        private int[] aSupplyKeys = new int[] {
                469,
                466,
                467,
                468,

                472,
                463,
                470,
                471,

                464,
                465
        };

        /// <summary>
        /// The first four entries are 0, while the others hold a distinct key per supply.
        /// </summary>
        private int[] aMaxKeys = new int[] {
            0,
            0,
            0,
            0,

            1417,
            1418,
            1419,
            1420,

            1421,
            1422,
        };

        private string[] aSupplyType = new string[] {
                "toner",
                "toner",
                "toner",
                "toner",

                "drum",
                "drum",
                "drum",
                "drum",

                "belt",
                "fuser"
        };

        /// <summary>
        /// The colours line up with aSupplyKeys, as the trailing key comments show.
        /// </summary>
        private string[] aSupplyColor = new string[] {
                "Gray",// 469;
                "Cyan", //466;
                "Magenta",//467;
                "Gold",//468;

                "Black", //472;
                "DarkCyan", //463;
                "DarkMagenta", //470;
                "Orange",//471;

                "Brown",//464;
                "Green"//465;
        };

        private void DrawCanvas(string id, int widht, int height)
        {
            // Writes the script returned by CanvasUtil into the response.
            w(PSVCore.CanvasUtil.CanvasScript(id, widht, height));
        }

        private void DrowLine(double x1, double y1, double x2, double y2, string color, int width)
        {
            w(PSVCore.CanvasUtil.LineScript(x1, y1, x2, y2, color, width));
        }


    }


    public class Locations : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate()
            {
                ShowPageHeader(9047);
            });
        }
    }


    /// <summary>
    /// class that loads the location csv file from the path specified in the config under key 4433
    /// </summary>
    public class LocationsData
    {
        public const string header_Zip_Code = "Zip Code";
        /// <summary>
        /// The path is read from configuration on every access and is not cached.
        /// </summary>
        public static string csvFilePath => PsvConfig.Read(DDK.Location_Csv);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this means loaded OR (a non-empty path AND the
        /// file exists). Once the data is loaded, it stays true even if the file later disappears.
        /// </summary>
        public static bool hasData => _csv != null || !string.IsNullOrEmpty(csvFilePath) && File.Exists(csvFilePath);

        public static List<string[]> CsvData
        {
            get
            {
                // The CSV is loaded once. If the read throws, nothing is stored and the next
                // access tries again.
                if (_csv == null)
                {
                    _csv = LoadCsv();
                }
                return _csv;
            }
        }

        static List<string[]> _csv;
    
        public static string[] CsvHeader
        {
            get
            {
                // Row 0 is the header, so an empty CSV makes this throw.
                return CsvData[0];
            }
        }

        static List<string[]> LoadCsv()
        {
            string csvText = File.ReadAllText(csvFilePath);
            IEnumerable<string[]> fullCsvTable = CsvParser.ParseCsvTextToEnumArrays(csvText);
            List<string[]> tbl2 = new List<string[]>();
            foreach (string[] row in fullCsvTable)
            {
                tbl2.Add(row);
            }
            return tbl2;
        }
    
        public static int FindColumn(string name)
        {
            // The comparison ignores case, and the first matching header wins. -1 means no column
            // has that name.
            for (int j = 0; j < CsvHeader.Length; j++)
            {
                if (string.Compare(CsvHeader[j],name,true) == 0)
                {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// find rows with column = value (match is case insensitive)
        /// </summary>
        /// <param name="column">column index</param>
        /// <param name="value">value string</param>
        public static IEnumerable<string[]> EnumMatch(int column, string value)
        {
            // A negative column with a non-empty value yields no rows. An empty or null value
            // yields every data row, whatever the column.
            if (column < 0 && !string.IsNullOrEmpty(value)) yield break;  // invalid args

            // Starting at 1 skips the header row.
            for (int i = 1; i < CsvData.Count; i++)
            {
                string[] row = CsvData[i];
                // The length check skips short rows; for example, with column 3, a row of 3 fields
                // never matches.
                if (string.IsNullOrEmpty(value) ||
                    row.Length > column && string.Compare(row[column], value, true) == 0
                    )
                {
                    yield return row;
                }
            }
        }

        public static IEnumerable<string[]> EnumRows()
        {
            for (int i = 1; i < CsvData.Count; i++)
                yield return CsvData[i];
        }

        public static void ClearCache()
        {
            // The next access reloads from whatever path is configured at that time.
            _csv = null;
        }
    }
}
