/*
 * Rebuilds the compact tables VL, VV and VS from the raw variable rows in VarLog and VarVal.
 * CopyVar2T runs three stages in a fixed order. First it reads both source tables into one
 * in-memory tree keyed by printer, key and a numeric/string flag, and writes tab-separated VS.csv,
 * VL.csv and VV.csv files to the temp directory. Then it empties the three tables, and then it
 * bulk-loads each file. String values are mapped to integer ids through VS so that every stored
 * value column is an int.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PSVCore;
using PSVCore.Web;
using SortedTV = System.Collections.Generic.SortedDictionary<int, int>;
using System.IO;
using PSVCore.Database;
using System.Data;

namespace OBTAVEL.Common.Data
{
    public class Tdata : ObtavelCoreBase 
    {
        /// <summary>
        /// Checked every 1,000,000 rows in ReadVarTable; if it is true at a check,
        /// ApplicationException("Cancelled") is thrown and the remaining stages do not run.
        /// </summary>
        public bool cancel;

        public void CopyVar2T(ObtavelDatabase pdb,string csvKeys, string tmpFolder)
        {
            DateTime dtStart = DateTime.Now;
            
            // The export must come first because it writes the CSV files that ImportVVLS loads.
            // The old rows are deleted only after those files exist.
            ExportSortVarLog2VL(pdb, dtStart);
            DeleteVVLS(pdb, dtStart);
            ImportVVLS(pdb, dtStart);

            w("Done. Total time: " + DateTimeUtil.ElapesedTime(dtStart));
        }

        public class Schema
        {
            public static void AddTables(DbSchema dbs, PSVDBType dbtype)
            {
                // VL holds one row per printer, key and time in seconds. VV holds one latest value
                // and time per printer and key, indexed by key and value. VS maps an integer id V
                // to its string S.
                dbs.AddTable(new DbTable("VL")
                    .AddField("P", DType.Int)
                    .AddField("K", DType.Int)
                    .AddField("T", DType.Int)
                    .AddField("V", DType.Int)
                    .AddPK(new List<string>() { "P", "K", "T" }));
                dbs.AddTable(new DbTable("VV")
                    .AddField("P", DType.Int)
                    .AddField("K", DType.Int)
                    .AddField("V", DType.Int)
                    .AddField("T", DType.Int)
                    .AddPK(new List<string>() { "P", "K" })
                    .AddIndex("K-V", false, new List<string>() { "K", "V" }));
                dbs.AddTable(new DbTable("VS")
                    .AddField("V", DType.Int)
                    .AddField("S", DType.String, ObtavelDatabase.MaxStringSize(dbtype))
                    .AddField("T", DType.Int)
                    .AddPK("V"));
            }
            /// <summary>
            /// Builds int columns named F0 to F(n-1); for example, n = 3 gives F0, F1 and F2, and n
            /// = 0 gives a table with no columns.
            /// </summary>
            public static DataTable GetDataTableInts(int n)
            {
                DataTable dt = new DataTable();
                for (int i = 0; i < n; i++)
                {
                    dt.Columns.Add("F" + i, typeof(int));
                }
                return dt;
            }
            public static DataTable GetDataTable_VS()
            {
                return new DataTable()
                {
                    Columns =
                    {
                        {"V", typeof(int)},
                        {"S", typeof(string)},
                        {"T", typeof(int)}
                    }
                };
            }
        }
        void DeleteVVLS(ObtavelDatabase pdb, DateTime dtStart)
        {
            w("Deleting previous optimized data...");
            pdb.ExecSql("Delete from [VL]");
            pdb.ExecSql("Delete from [VV]");
            pdb.ExecSql("Delete from [VS]");
        }
        void ImportVVLS(ObtavelDatabase pdb, DateTime dtStart)
        {
            //Insert V,S pairs with timestamp
            ImportToDb(pdb, dtStart, "VS", "Strings", true);
            //Insert P K V pairs with Timestamps
            ImportToDb(pdb, dtStart, "VV", "Values", false);
            //Insert P K T V
            ImportToDb(pdb, dtStart, "VL", "Logs", false);
            
        }
        /// <summary>
        /// The file is TmpDirectory\&lt;name&gt;.csv with tab fields and "\r\n" rows. unicode is
        /// true only for VS, because SaveToVS writes with Encoding.Unicode while VV and VL are
        /// written as ASCII.
        /// </summary>
        void ImportToDb(ObtavelDatabase pdb, DateTime dtStart, string name, string title, bool unicode)
        {
            w("Importing " + title + "... " + DateTimeUtil.ElapesedTime(dtStart));
            DbUtil.BulkInsert(pdb, ObtavelConfig.TmpDirectory + "\\" + name + ".csv", name, "\t", "\r\n", unicode);
        }

        void ExportSortVarLog2VL(ObtavelDatabase pdb, DateTime dtStart)
        {
            w("Exporting logs, sorting...");
            // The tree is printer → key → flag (0 for a parsed integer, 1 for a string id) → TVs,
            // and each TVs holds a sorted time→value series.
            SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs
                = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>>();

            VS ts = new VS(); // strings => V
            int iMax = 0;
            // Each new (printer, key, flag) leaf gets the next i, stepped by 4: the first gets 4,
            // the next 8.
            int iDelta = 4;
            // VarLog is read before VarVal, and both fill the same tree and string map. A VarVal
            // row with the same printer, key, flag and second overwrites the VarLog value.
            ReadVarTable(pdb, dtStart, dP2K2D2TVs, ref iMax, iDelta, ts, "VarLog", "Printer", "DateTime");
            ReadVarTable(pdb, dtStart, dP2K2D2TVs, ref iMax, iDelta, ts, "VarVal", "P_ID", "DT");

            w("Saving...");
            SaveToVS(pdb, dtStart, ts);

            // SaveToVL must run before SaveToVV, because only SaveToVL sets each TVs.t and TVs.v,
            // which SaveToVV writes out.
            SaveToVL(pdb, dtStart, dP2K2D2TVs);
            SaveToVV(pdb, dtStart, dP2K2D2TVs);
        }
        private void ReadVarTable(ObtavelDatabase pdb, DateTime dtStart,
            SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs,
            ref int iMax, int iDelta, VS ts,
            string tableName, string fieldPrinter, string fieldDateTime)
        {
            int cTot = 0;
            int cCur = 0;
            pdb.DotSql.Select.All.From.Tbl(tableName).GetReader();
            while (pdb.Read())
            {
                int p = pdb.ReadInt(fieldPrinter);
                int k = pdb.ReadInt("Key");
                DateTime dt = pdb.ReadDt(fieldDateTime);
                // Times are kept at whole-second resolution, so two rows within the same second
                // collapse into one series entry.
                int t = DateTimeUtil.DT2Secs(dt);
                string v = pdb.ReadStrN("Value");
                cTot++;
                int vNum = 0;
                // A null or empty value leaves hasString = 1 and vNum = 0. It is filed under the
                // string branch with value 0, which no VS id uses, because ids start at 1.
                int hasString = 1;
                if (!string.IsNullOrEmpty(v))
                {
                    // Outer commas are trimmed, then whitespace: " 42," becomes " 42" and then
                    // "42", which parses as an integer with flag 0.
                    v = v.Trim(',').Trim();
                    hasString = int.TryParse(v, out vNum) ? 0 : 1;
                    if (hasString == 1)
                    {
                        // Tabs are replaced because the tab is the field separator in VS.csv.
                        v = v.Replace('\t', ' ');
                        if (k == SnmpUtil.keyStatusCodes || k == SnmpUtil.keyStatusDescs)
                        {
                            v = CleanUpCommas(v);
                        }
                        vNum = ts.GetV(v);
                    }
                }

                // Levels are created on demand, so the first row for a printer, key or flag
                // creates that branch.
                if (!dP2K2D2TVs.ContainsKey(p))
                {
                    dP2K2D2TVs[p] = new SortedDictionary<int, SortedDictionary<int, TVs>>();
                }
                SortedDictionary<int, SortedDictionary<int, TVs>> dK2D2TVs = dP2K2D2TVs[p];
                if (!dK2D2TVs.ContainsKey(k))
                {
                    dK2D2TVs[k] = new SortedDictionary<int, TVs>();
                }
                SortedDictionary<int, TVs> dT2O = dK2D2TVs[k];
                if (!dT2O.ContainsKey(hasString))
                {
                    iMax += iDelta;
                    dT2O[hasString] = new TVs() { i = iMax };
                }
                // A later row with the same second replaces the earlier value in the series.
                dT2O[hasString].dT2V[t] = vNum;
                cCur++;
                // The check runs every million rows, while the tables have not been touched yet; a
                // throw here leaves VL, VV and VS unchanged.
                if (cCur % 1000000 == 0)
                {
                    if (cancel || !Hx.IsClientConnected)
                    {
                        throw new ApplicationException("Cancelled");
                    }
                    w("Read: " + cCur + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
                }
            }
            w(tableName + " Read: " + cTot + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
        }
        private string CleanUpCommas(string sValue)
        {
            // Repeats until nothing changes, because one Replace pass does not collapse every run.
            // For example, "a,,,b" becomes "a,,b", then "a,b", and the third pass makes no change,
            // which ends the loop.
            while (true)
            {
                string sValue0 = sValue;
                sValue = sValue.Replace(",,", ",");
                if (sValue == sValue0)
                {
                    break;
                }
            }
            return sValue;
        }
        private void SaveToVS(ObtavelDatabase pdb, DateTime dtStart, VS ts)
        {
            // All strings get the same timestamp, taken once at save time.
            int t1 = DateTimeUtil.DT2Secs(DateTime.Now);

            string spath = ObtavelConfig.TmpDirectory + @"\VS.csv";
            int c = 0;
            using (StreamWriter sw = new StreamWriter(spath, false, Encoding.Unicode))
            {
                // Rows come out in sorted string order, not id order; columns are V, S, T,
                // matching the VS table.
                foreach(KeyValuePair<string, int> kvp in ts.dS2V)
                {
                    sw.WriteLine(kvp.Value + "\t" + kvp.Key + "\t" + t1);
                    c++;
                }
            }
            w("Saved Strings: " + c + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
        }
        private void SaveToVV(ObtavelDatabase pdb, DateTime dtStart, SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs)
        {
            string spath = ObtavelConfig.TmpDirectory + @"\VV.csv";
            int c = 0;
            using (StreamWriter sw = new StreamWriter(spath, false, Encoding.ASCII))
            {
                foreach (KeyValuePair<int, SortedDictionary<int, SortedDictionary<int, TVs>>> kvP2K2D2TVs in dP2K2D2TVs)
                {
                    foreach (KeyValuePair<int, SortedDictionary<int, TVs>> kvK2D2T in kvP2K2D2TVs.Value)
                    {
                        foreach (KeyValuePair<int, TVs> kv2 in kvK2D2T.Value)
                        {
                            // The stored key packs key and flag together: key 5 numeric gives 50,
                            // and key 5 string gives 54. t and v are the last series entry, set by
                            // SaveToVL.
                            int x = 10 * kvK2D2T.Key + 4 * kv2.Key;
                            sw.WriteLine(kvP2K2D2TVs.Key + "\t" + x + "\t" + kv2.Value.v + "\t" + kv2.Value.t);
                            c++;
                        }
                    }
                }
            }
            w("Saved Values: " + c + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
        }
        private void SaveToVL(ObtavelDatabase pdb, DateTime dtStart, SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs)
        {
            string spath = ObtavelConfig.TmpDirectory + @"\VL.csv";
            int c = 0;
            using (StreamWriter sw = new StreamWriter(spath, false, Encoding.ASCII))
            {
                foreach (KeyValuePair<int, SortedDictionary<int, SortedDictionary<int, TVs>>> kvP2K2D2TVs in dP2K2D2TVs)
                {
                    foreach (KeyValuePair<int, SortedDictionary<int, TVs>> kvK2D2T in kvP2K2D2TVs.Value)
                    {
                        foreach (KeyValuePair<int, TVs> kv2 in kvK2D2T.Value)
                        {
                            TVs tvs = kv2.Value;
                            // MinValue marks the start of each series, so the first entry is never
                            // written to VL but still sets t and v.
                            DateTime dtLast = DateTime.MinValue;
                            foreach (KeyValuePair<int, int> kvDT2V in kv2.Value.dT2V)
                            {
                                int t = kvDT2V.Key;
                                int v = kvDT2V.Value;
                                DateTime dt = DateTimeUtil.Secs2DT(t);
                                if (dtLast != DateTime.MinValue)
                                {
                                    // Adds +3 when the month differs from the previous entry,
                                    // otherwise +2 when the day differs, otherwise +1 when the
                                    // hour differs. For key 5 numeric, a step from 10:59 to 11:00
                                    // on the same day gives 51.
                                    int x = 10 * kvK2D2T.Key + 4 * kv2.Key;
                                    v = kvDT2V.Value;
                                    if (dtLast.Month != dt.Month)
                                    {
                                        x += 3;
                                    }
                                    else if (dtLast.Day != dt.Day)
                                    {
                                        x += 2;
                                    }
                                    else if (dtLast.Hour != dt.Hour)
                                    {
                                        x += 1;
                                    }
                                    //P_ID K_ID DT_ID I_STR
                                    sw.WriteLine(kvP2K2D2TVs.Key + "\t" + x + "\t" + kvDT2V.Key + "\t" + kvDT2V.Value);
                                    c++;
                                    if (c % 1000000 == 0)
                                    {
                                        w("Saving Log: " + c + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
                                    }
                                }
                                dtLast = dt;
                                // dT2V iterates in ascending time, so after the loop t and v hold
                                // the latest entry.
                                tvs.t = t;
                                tvs.v = v;
                            }
                        }
                    }
                }
            }
            w("Saved Log: " + c + " Time: " + DateTimeUtil.ElapesedTime(dtStart));
        }
        /// <summary>
        /// i is the leaf's step-of-4 number, t and v hold the latest entry once SaveToVL has run,
        /// and dT2V is the full series.
        /// </summary>
        private class TVs
        {
            public int i;
            public int t;
            public int v;
            public SortedDictionary<int, int> dT2V = new SortedDictionary<int, int>();
        }
        private class VS
        {
            public int vMax = 0;
            public SortedDictionary<string, int> dS2V = new SortedDictionary<string, int>();

            /// <summary>
            /// Returns the existing id or assigns the next one, so ids run 1, 2, 3 in first-seen
            /// order.
            /// </summary>
            public int GetV(string s)
            {
                int v;
                if (dS2V.TryGetValue(s, out v))
                {
                    return v;
                }
                else
                {
                    dS2V[s] = ++vMax;
                    return vMax;
                }
            }
        }
        /// <summary>
        /// Passes the lazily built rows to ProcessVarLogAll; nothing is enumerated until that call
        /// consumes them.
        /// </summary>
        private void SaveToUsageLog(ObtavelDatabase pdb, SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs)
        {
            UsageLog.Data.ProcessVarLogAll(pdb, true, EnumVarLogInts(dP2K2D2TVs));
        }
        /// <summary>
        /// Yields rows lazily as the consumer iterates, printer by printer in ascending id.
        /// </summary>
        IEnumerable<VarLogInt> EnumVarLogInts(SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TVs>>> dP2K2D2TVs)
        {
            {
                foreach (KeyValuePair<int, SortedDictionary<int, SortedDictionary<int, TVs>>> kvP2K2D2TVs in dP2K2D2TVs)
                {
                    SortedDictionary<int, SortedDictionary<int, TVs>> dK2D2TVs = kvP2K2D2TVs.Value;
                    // The comma list is split and parsed again for each printer; a non-numeric
                    // entry makes int.Parse throw.
                    foreach (string ks in UsageLog.GetKeys().Split(','))
                    {
                        int k = int.Parse(ks);
                        if (dK2D2TVs.ContainsKey(k))
                        {
                            SortedDictionary<int, TVs> dT2V = dK2D2TVs[k];
                            // Only the numeric branch (flag 0) is read; string-valued series for
                            // these keys are skipped.
                            if (dT2V.ContainsKey(0))
                            {
                                TVs tvs = dT2V[0];
                                foreach (KeyValuePair<int, int> kvT2V in tvs.dT2V)
                                {
                                    // Yields one row per entry in the series, in ascending time.
                                    yield return new VarLogInt() { printer = kvP2K2D2TVs.Key, key = k, t = kvT2V.Key, value = kvT2V.Value };
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
