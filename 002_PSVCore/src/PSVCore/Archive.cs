/*
 * Archives the VarLog table (printer, key, time, value) into monthly gzip tab-separated files and
 * rebuilds the table from them. TsvxArchive.ExportMonths reads the table through its own database
 * connection and groups rows by calendar month. DataFileWriter writes each row, leaving a field
 * blank when it equals the same field on the line before. ReadFile reverses this by carrying blank
 * fields forward and handing each row to a delegate. TrimVarLogs recreates the table from those
 * files, thinning each file to one row per printer, key and day through DailyPKTV and loading
 * through SqlBulkInsert; PTKVx and PKTVx keep in-memory maps with text forms that use the same
 * blank-field shorthand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace PSVCore {
namespace Archive {

    /// <summary>
    /// Because every level is a SortedDictionary, enumeration runs in ascending p, then k, then day
    /// order.
    /// </summary>
    public class DailyPKTV {
        // Stores lines based on p, k and time in days, choosing the newest line on hash collision of time
        // p   => k  => d     => { value, time }

        SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TV>>> dp =
            new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, TV>>>();

        public class TV { public int t; public string v; }

        public void Add(int p, int k, int t, string v) {
            // Integer division turns seconds into a day number, so t = 90000 gives day 1, and all
            // times from 86400 to 172799 share that slot.
            int d = t / 24/60/60;
            if (!dp.ContainsKey(p)) dp[p] = new SortedDictionary<int, SortedDictionary<int, TV>>();
            var pp = dp[p];
            if (!pp.ContainsKey(k)) pp[k] = new SortedDictionary<int, TV>();
            var pk = pp[k];
            if (!pk.ContainsKey(d)) pk[d] = new TV() { t = t, v = v };
            else {
                var pkd = pk[d];
                // Only a strictly later time replaces the stored line; an equal time keeps the
                // line that was added first.
                if (pkd.t < t) { pkd.t = t;  pkd.v = v; }
            }
        }

        /// <summary>
        /// Emits one call per day for each (p, k), carrying the newest time and value kept for that
        /// day.
        /// </summary>
        public void GetAll(Wbase.PKTVdelegate proc) {
            foreach (var kp in dp) {
                var p = kp.Key;
                foreach (var dk in kp.Value) {
                    var k = dk.Key;
                    foreach (var tv in dk.Value.Values) {
                        proc(p, k, tv.t, tv.v);
                    }
                }
            }
        }

        public void GetAllNoDuplicates(Wbase.PKTVdelegate proc) {
            foreach (var kp in dp) {
                var p = kp.Key;
                foreach (var dk in kp.Value) {
                    var k = dk.Key;
                    // The previous value is reset for each key, so the first day of every key is
                    // emitted unless its value equals this form-feed sentinel. For days 1, 2 and 3
                    // holding A, A and B, only day 1 with A and day 3 with B are emitted.
                    // Consecutive null values also compare equal and collapse.
                    var vp = "\f";
                    foreach (var tv in dk.Value.Values) {
                        if (tv.v == vp) continue;
                        proc(p, k, tv.t, tv.v);
                        vp = tv.v;
                    }
                }
            }
        }
    }

    // Stores key=>value replacing old values with new ones
    // p  => k =>  v
    public class PTKVx {
        char tab = '\t';
        /// <summary>
        /// Maps p to time to key to value; a later Set for the same p, time and key overwrites the
        /// value. KV is a plain Dictionary, so keys within one time come out in insertion order
        /// rather than sorted order.
        /// </summary>
        public SortedDictionary<int, TKV> dp = new SortedDictionary<int, TKV>();
        public class KV : Dictionary<int, string> { }
        public class TKV : SortedDictionary<int, KV> { }
        
        public void Set(int p, int k, int t, string v) {
            if (!dp.ContainsKey(p)) dp[p] = new TKV();
            var pt = dp[p];
            if (!pt.ContainsKey(t)) pt[t] = new KV();
            var tv = pt[t];
            tv[k] = v;
        }
        
        /// <summary>
        /// Returns 0 and appends nothing when p has no entries; otherwise returns the number of
        /// lines appended.
        /// </summary>
        public int GetTsvx(int p, StringBuilder sb) {
            if (!dp.ContainsKey(p)) return 0;
            int countAdd = 0;
            var tkv = dp[p];
            int sp = int.MinValue;
            foreach (var kt in tkv) {
                var t = kt.Key;
                foreach (var kv in kt.Value) {
                    var k = kv.Key;
                    var v = kv.Value;
                    // A blank time field means the same time as the line before; sp holds the
                    // previous time, and the key is always written.
                    sb.Append(
                        (t == sp ? null : t.ToString()) + tab +
                        k.ToString() +
                        (v == null ? null : tab + TsvxArchive.EncodeSpecChars(v)) + "\n");
                    // A null value drops both the value and its tab, leaving two fields, which
                    // ParseTsvx reads back as null.
                    countAdd++;
                }
                sp = t;
            }
            return countAdd;
        }

        /// <summary>
        /// Lines are split on CRLF or LF, and any line with fewer than two tab fields is skipped,
        /// including a trailing empty line.
        /// </summary>
        public int ParseTsvx(string tsvx, int p) {
            var lines = Regex.Split(tsvx, "\r\n|\n");
            int countAdd = 0;
            int k, t, pt = int.MinValue, pk = int.MinValue;
            foreach (var line in lines) {
                var fields = line.Split(tab);
                if (fields.Length < 2) continue;
                
                if (!string.IsNullOrEmpty(fields[0])) {
                    // A time that does not parse skips the whole line and leaves the carried time
                    // unchanged.
                    if (!int.TryParse(fields[0], out t)) continue;
                    pt = t;
                }
                else {
                    // A blank time before any time has been read has nothing to carry, so the line
                    // is dropped. For "100\t5\tA" followed by "\t6\tB", both lines are stored at
                    // time 100.
                    if (pt == int.MinValue) continue;
                    t = pt;
                }

                if (!string.IsNullOrEmpty(fields[1])) {
                    if (!int.TryParse(fields[1], out k)) continue;
                    pk = k;
                } else {
                    if (pk == int.MinValue) continue;
                    k = pk;
                }

                string v = fields.Length < 3 ? null : TsvxArchive.DecodeSpecChars(fields[2]);
                // The count includes lines that overwrite an existing entry, so it is the number
                // of lines applied, not the number of distinct entries.
                countAdd++;
                Set(p, k, t, v);
            }
            return countAdd;
        }
        
    }

    // File -> p =>  k => t, v
    public class PKTVx {
        
        const char tab = '\t';
        
        /// <summary>
        /// Maps p to k to a single time and value, so only one record per (p, k) is held.
        /// </summary>
        public SortedDictionary<int, SortedDictionary<int, TV>> d = new SortedDictionary<int, SortedDictionary<int, TV>>();
        
        public class TV { public int t; public string v; }
        
        public void Set(int p, int k, int t, string v) {
            if (!d.ContainsKey(p)) d[p] = new SortedDictionary<int, TV>();
            SortedDictionary<int, TV> kd = d[p];
            // The existing record is overwritten in place whatever its time, so a later call with
            // a smaller t still replaces a newer record.
            if (kd.ContainsKey(k)) { kd[k].t = t; kd[k].v = v; }
            else kd[k] = new TV() { t = t, v = v };
        }

        public string GetAllTsvx() {
            var sb = new StringBuilder();
            foreach (int p in d.Keys) AddOneTsvx(sb, p, true);
            return sb.ToString();
        }
        
        public string GetOneTsvx(int p) {
            var sb = new StringBuilder();
            AddOneTsvx(sb, p, false);
            return sb.ToString();
        }
        
        void AddOneTsvx(StringBuilder sb, int p, bool includeP) {
            // Indexing directly throws KeyNotFoundException when p is absent, so GetOneTsvx needs
            // a p that has been Set.
            SortedDictionary<int, TV> kd = d[p];
            int sv = int.MinValue;
            foreach (KeyValuePair<int, TV> kv in kd) {
                int k = kv.Key;
                TV tv = kv.Value;
                sb.Append(
                    (!includeP ? null : (sv == int.MinValue ? p.ToString() : null) + tab) + 
                    k.ToString() + tab + 
                    (tv.t == sv ? "" : tv.t.ToString()) +
                    (tv.v == null ? null : tab + TsvxArchive.EncodeSpecChars(tv.v)) + "\n"
                );
                sv = tv.t;
            }
        }
        
        public int ParseAllTsvx(string tsvx) {
            var lines = Regex.Split(tsvx, "\r\n|\n");
            int countAdd = 0;
            int p, k, t, pp = int.MinValue, pk = int.MinValue, pt = int.MinValue;
            foreach (var line in lines) {
                var fields = line.Split(tab);
                // Three fields are needed for p, k and t; a fourth, when present, is the encoded
                // value.
                if (fields.Length < 3) continue;
                
                if (!string.IsNullOrEmpty(fields[0])) {
                    if (!int.TryParse(fields[0], out p)) continue;
                    pp = p;
                }
                else {
                    if (pp == int.MinValue) continue;
                    p = pp;
                }

                if (!string.IsNullOrEmpty(fields[1])) {
                    if (!int.TryParse(fields[1], out k)) continue;
                    pk = k;
                } else {
                    if (pk == int.MinValue) continue;
                    k = pk;
                }

                if (!string.IsNullOrEmpty(fields[2])) {
                    if (!int.TryParse(fields[2], out t)) continue;
                    pt = t;
                } else {
                    if (pt == int.MinValue) continue;
                    t = pt;
                }

                // A line with exactly three fields has no value column and stores null, matching
                // what AddOneTsvx writes for a null value.
                string v = fields.Length < 4 ? null : TsvxArchive.DecodeSpecChars(fields[3]);
                countAdd++;
                Set(p, k, t, v);
            }
            return countAdd;
        }
        
        /// <summary>
        /// Reads the format GetOneTsvx writes, with k and t in the first two fields and every line
        /// assigned to the p passed in.
        /// </summary>
        public int ParseOneTsvx(string tsvx, int p) {
            var lines = Regex.Split(tsvx, "\r\n|\n");
            int countAdd = 0;
            int k, t, pk = int.MinValue, pt = int.MinValue;
            foreach (var line in lines) {
                var fields = line.Split(tab);
                if (fields.Length < 2) continue;
                
                if (!string.IsNullOrEmpty(fields[0])) {
                    if (!int.TryParse(fields[0], out k)) continue;
                    pk = k;
                } else {
                    if (pk == int.MinValue) continue;
                    k = pk;
                }

                if (!string.IsNullOrEmpty(fields[1])) {
                    if (!int.TryParse(fields[1], out t)) continue;
                    pt = t;
                } else {
                    if (pt == int.MinValue) continue;
                    t = pt;
                }

                string v = fields.Length < 3 ? null : TsvxArchive.DecodeSpecChars(fields[2]);
                countAdd++;
                Set(p, k, t, v);
            }
            return countAdd;
        }
        
    }
    
    /// <summary>
    /// Buffers rows in datatab and writes them to the table named by datatab.TableName once count
    /// reaches maxCount. Both datatab and sqlConn must be set before the first Add, and rows must
    /// match the column order of datatab.
    /// </summary>
    public class SqlBulkInsert {

	    // to avoid out of memory add in batches

	    public int maxCount = 100* 1000;

        public DataTable datatab;
        public SqlConnection sqlConn;
        public int count = 0;

        public void Add(object[] data) {
            DataRow row = datatab.NewRow();
            row.ItemArray = data;
            datatab.Rows.Add(row);

            count++;
            // This flush only happens when the threshold is reached, so callers must call Insert
            // themselves to write the remaining rows.
            if (count >= maxCount) Insert();
        }

        /// <summary>
        /// Clearing the buffer and resetting count after each write keeps memory bounded to one
        /// batch. The timeout of 3600 is in seconds.
        /// </summary>
        public void Insert() {
            int bulkCopyTimeOut = 3600;
            using (SqlBulkCopy sbc = new SqlBulkCopy(sqlConn)) {
                sbc.DestinationTableName = datatab.TableName;
                sbc.BulkCopyTimeout = bulkCopyTimeOut;
                sbc.WriteToServer(datatab);
                datatab.Clear();
            }
            datatab.Clear();
            count = 0;
        }
    }
    
    public class Wbase {
	    
	    /// <summary>
	    /// A logging sink: w forwards to wEvent when a handler is attached and otherwise discards
	    /// the text.
	    /// </summary>
	    public delegate void wDelegate(string s);
	    public wDelegate wEvent;
	    
        public delegate void PKTVdelegate(int p, int k, int t, string value);

        public static bool debug = false;
        
        public int progressInterval = 1000* 1000;
        
        public DateTime dtStart = DateTime.Now;
        
        public void w(string s) {
            if (wEvent != null) wEvent(s);
        }
        
        public int count = 0;
        public void wProgress(string msg) {
            // A null message does not advance count, so it can report again at the same count.
            // With the default interval, reports come at the 1,000,000th, 2,000,000th and later
            // counted calls.
            if (msg != null) count++;
            if (count % progressInterval == 0) wCount(msg);
        }
        
        public void wCount(string msg) {
            // With debug on, GC.GetTotalMemory(true) forces a full collection before measuring,
            // which makes each report slower.
            w("Count: " + count + " Time: " + DateTimeUtil.HMSstr(DateTime.Now.Subtract(dtStart)) + (debug ? " Memory: " + GC.GetTotalMemory(true) : null) + " " + msg);
        }
    }
    
    public class TrimVarLogs : Wbase {

        // id 9016 holds last date trimmed to 

        public const int keyDbTrimmedTo = 9016;
        
        ObtavelDatabase pdb;
        string archiveFolder;

        DateTime? trimFrom = null;
        DateTime? trimTo = null;

        public TrimVarLogs(ObtavelDatabase pdb, string archiveFolder) {
            this.pdb = pdb;
            this.archiveFolder = archiveFolder;
        }

        /// <summary>
        /// The order matters: the table is dropped and recreated empty, refilled only from the
        /// archive files, and indexed after loading so the bulk insert does not have to maintain
        /// the index. Any row not already in an archive file is lost.
        /// </summary>
        public void Trim() {
            w("** Trimming Data Logs... ");
            DropTable();
            CreateTable();
            TrimLogs();
            CreateIndex();
            w("** Done Trimming Data Logs. " + DateTimeUtil.ElapesedTime(dtStart));
        }

        void RunSql(string msg, string sql) {
            w(msg + " ... ");
            pdb.DotSql.AddSql(sql).Exec(0);
            w(msg + " Done. " + DateTimeUtil.ElapesedTime(dtStart));
        }

        public void DropTable() {
            RunSql(
                "Dropping logs table", 
                "DROP TABLE [VarLog]"
            );
        }

        public void CreateTable() {
            RunSql(
                "Creating log table", 
                @"CREATE TABLE [VarLog] (
[Printer]   INT      NOT NULL,
[Key]       INT      NOT NULL,
[DateTime]  DATETIME NOT NULL,
[Value]     NVARCHAR(4000) NULL
)"
            );
        }

        public void CreateIndex() {
            RunSql(
                "Creating db index", 
	            "CREATE NONCLUSTERED INDEX [PrinterKeyDatetime] on [VarLog] ([Printer], [Key], [DateTime])"
            );
        }

        public void TrimLogs() {

            w("Importing trimmed logs ...");
            
            TsvxArchive adin = new TsvxArchive(archiveFolder);
            // SqlBulkCopy needs a SqlConnection, so the database connection is cast; the table
            // name "VarLog" from GetVarLogTable becomes the bulk-copy destination.
            SqlBulkInsert sb = new SqlBulkInsert() { datatab = TrimVarLogs.GetVarLogTable(), sqlConn = (SqlConnection) pdb.Connection };
            int countAdd = 0;
            foreach (FileInfo fi in adin.GetArchiveFiles()) {
	            w("Processing " + fi.Name.Replace(TsvxArchive.prefix, "").Replace(TsvxArchive.fileExt, "") + " ... ");
		        
	            // Files ending in "_" plus the extension are the current-month files written by
	            // ExportMonths. They are loaded row for row, with no per-day thinning and no
	            // trimFrom or trimTo filter.
	            if (fi.Name.EndsWith("_" + TsvxArchive.fileExt)) {
		            adin.ReadFile(fi.FullName, delegate(int p, int k, int t, string v) {
			            sb.Add(new object[] { p, k, DateTimeUtil.Secs2DT(t), v });
			            countAdd++;
		            });
	            }
	            else {
		            DailyPKTV dd = new DailyPKTV();
		            adin.ReadFile(fi.FullName, delegate(int p, int k, int t, string v) {
			            DateTime dt = DateTimeUtil.Secs2DT(t);
			            // trimFrom and trimTo start as null, which lets every row through. When
			            // set, the range includes trimFrom and excludes trimTo.
			            if ((trimFrom == null || dt >= trimFrom) && (trimTo == null || dt < trimTo)) 
				            dd.Add(p, k, t, v);
		            });
		            // A new DailyPKTV per file keeps memory to one month. It yields at most one
		            // row per printer, key and day, and skips days whose value repeats the
		            // previous kept day.
		            dd.GetAllNoDuplicates(delegate(int p, int k, int t, string v) {
			            sb.Add(new object[] { p, k, DateTimeUtil.Secs2DT(t), v });
			            countAdd++;
		            });
	            }

                // Flushes whatever is left from this file, so each file's rows are in the table
                // before the next file is read.
                sb.Insert();
                wProgress(countAdd);

            }

        }

        /// <summary>
        /// countAdd is the running total across all files so far, not the count for the current
        /// file.
        /// </summary>
        void wProgress(int countAdd) {
            w("  total records: " + countAdd + " time: " + DateTimeUtil.ElapesedTime(dtStart));
        }

        /// <summary>
        /// Creates a datatable for logdata and returns a datatable
        /// </summary>
        public static DataTable GetVarLogTable() {
            // The column order matches CREATE TABLE, which matters because SqlBulkCopy without
            // column mappings matches columns by position.
            DataTable datatab = new DataTable("VarLog");
            datatab.Columns.Add("Printer", typeof(Int32));
            datatab.Columns.Add("Key",     typeof(Int32)); // varid
            datatab.Columns.Add("DateTime",typeof(DateTime));
            datatab.Columns.Add("Value",   typeof(string));
            return datatab;
        }
        
    }
    
    /// <summary>
    /// Archiving logs into text files.
    /// </summary>
    public class TsvxArchive : Wbase {
        public static string fileExt = ".tsvx.gz";
        public static string prefix = "OBTAVEL_VL_";
        public string folder;

        public TsvxArchive(string folder) {
            this.folder = folder;
        }

        /// <summary>
        /// The previous fields start at int.MaxValue, so the first line of a file writes p, key and
        /// time in full.
        /// </summary>
        class DataFileWriter : IDisposable {
            public GzipUtil.StreamFileWriter sfw;
            int p_idPrev = int.MaxValue, keyPrev = int.MaxValue, tPrev = int.MaxValue;
            
            public DataFileWriter(string filename) {
                sfw = new GzipUtil.StreamFileWriter(filename, true);
            }
            
            public void Add(int p_id, int key, int t, string value) {
                // The value is written as given, so ExportMonths encodes it first to keep it on
                // one line and in one field. Rows (3,10,100,A), (3,10,160,B) and (3,11,160,null)
                // come out as "3\t10\t100\tA", "\t\t160\tB" and "\t11\t".
                sfw.sw.WriteLine(
                    (p_id == p_idPrev ? null : p_id.ToString()) + '\t' +
                    (key == keyPrev ? null : key.ToString()) + '\t' +
                    (t == tPrev ? null : t.ToString()) +
                    (value != null ? '\t' + value : null)
                );
                p_idPrev = p_id; keyPrev = key; tPrev = t;
            }
            public void Dispose() {
                sfw.Dispose();
            }
	        
        }

        /// <summary>
        /// Replaces CR, LF and tab with backslash sequences so a value fits in one field on one
        /// line; DecodeSpecChars applies the reverse replacements.
        /// </summary>
        public static string EncodeSpecChars(string value) {
            return value.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t");
        }

        public static string DecodeSpecChars(string value) {
            value = value.Replace(@"\r", "\r").Replace(@"\n", "\n").Replace(@"\t", "\t");
            return value;
        }

        public void ExportMonths(DateTime? dtnFrom, DateTime? dtnTo) {
            // dtnFrom is inclusive and dtnTo is exclusive; a null bound leaves that side open.
            w("Archiving " + (dtnFrom.HasValue ? "from: " + DateTimeUtil.DateStrN(dtnFrom) : null) + (dtnTo.HasValue ?  " to: " + DateTimeUtil.DateStrN(dtnTo) : null) + " in folder: " + folder + " ... ");
            int p, k, t, kt;
            string v;
            DateTime dt;

            SortedDictionary<int, DataFileWriter> dfws = new SortedDictionary<int, DataFileWriter>();
            DateTime dtnow = DateTime.Now;
            // Year times 100 plus month gives one key per calendar month, and these keys sort in
            // time order.
            int ktnow = dtnow.Year * 100 + dtnow.Month;
            try {
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase()) { // separate connection so can read while update happens
                    pdb.DotSql.Select.All.From.Tbl("VarLog").GetReader();
                    while (pdb.Read()) {
                        wProgress("...");
                        dt = pdb.ReadDt("DateTime");
	                    if (dtnFrom != null && dt < dtnFrom) continue;
	                    if (dtnTo != null && dt >= dtnTo) continue;

                        kt = dt.Year * 100 + dt.Month;
                        if (!dfws.ContainsKey(kt)) {
                            bool thisMonth = kt == ktnow;
                            // The current month's file gets "_" before the extension, which
                            // TrimLogs uses to load it without thinning. An existing file of that
                            // name is renamed with a timestamp suffix instead of being
                            // overwritten.
                            string filename = folder + "\\OBTAVEL_VL_" + dt.Year + "-" + dt.Month.ToString("D2") + (thisMonth ? "_" : "") + fileExt;
                            if (thisMonth && File.Exists(filename))
                                File.Move(filename, filename + "_" + DateTimeUtil.NowDateTimeName());
                            dfws[kt] = new DataFileWriter(filename);
                        }
                        var dfw = dfws[kt];
                        v = pdb.ReadStrN("Value"); if (v != null) v = EncodeSpecChars(v);
                        p = pdb.ReadInt("Printer");
                        k = pdb.ReadInt("Key");
                        t = DateTimeUtil.DT2Secs(dt);
                        // No ORDER BY is used, so the blank-field shortening only applies to
                        // repeated values on rows that happen to come next to each other from the
                        // reader.
                        dfw.Add(p, k, t, v);
                    }
	            }
            } finally {
                // Every writer is closed, even when reading fails, so the gzip output of each
                // month file is finished.
                foreach (DataFileWriter fw in dfws.Values) fw.sfw.Dispose();
            }
            wCount("Done.");
        }

        /// <summary>
        /// TSV file read for new file format. Shortens by skipping repeated data on successive lines.
        /// </summary>
        public void ReadFile(string filepath, Wbase.PKTVdelegate proc) {
            w("<p>Reading: " + filepath);
            // Each field carries its last value forward; the int.MaxValue starting values would
            // pass through only if the first line left a field blank.
            int	nP = int.MaxValue, nK = int.MaxValue, nT = int.MaxValue;
            using (GzipUtil.StreamFileReader sfr = new GzipUtil.StreamFileReader(filepath, true))
            for (;;) {
                string line;
                
                // Reading stops at end of stream or at the first empty line, so nothing after a
                // blank line is read.
                try { line = sfr.sr.ReadLine(); }  
                catch (EndOfStreamException) {
                    break;
                }
                
                if (string.IsNullOrEmpty(line)) break;

                string[] fields = line.Split('\t');
                
                try {            
                    if (fields[0] != "") nP = int.Parse(fields[0]);
                    if (fields[1] != "") nK = int.Parse(fields[1]);
                    if (fields[2] != "") nT = int.Parse(fields[2]);
                } 
                catch (Exception ex) { w(" Error: " + ex + "<br>line=" + line); }
                // Exactly three fields means the writer left out the value, so null is passed.
                // "\t11\t" splits into three fields, for example.
                var v = fields.Length == 3 ? null : DecodeSpecChars(fields[3]);
                
                proc(nP, nK, nT, v);
                
                wProgress("...");
            }
            wCount("<p>Done " + filepath);
        }

        /// <summary>
        /// Returns files in the folder itself, not subfolders, whose names start with the prefix
        /// and end with the extension, in the order the file system lists them.
        /// </summary>
        public IEnumerable<FileInfo> GetArchiveFiles() {
            DirectoryInfo fd = new DirectoryInfo(folder);
            FileInfo[] afi = fd.GetFiles(TsvxArchive.prefix + "*" + TsvxArchive.fileExt);
            foreach (var fi in afi) yield return fi;
        }

        /// <summary>
        /// Strips the extension and prefix; for a current-month file the trailing "_" stays in the
        /// result.
        /// </summary>
        public string CleanName(string fn) {
            return fn.Replace(fileExt, "").Replace(prefix, "");
        }
    }
}
}
