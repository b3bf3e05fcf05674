/*
 * Copies the VarVal and VarLog tables into integer-coded tables and splits each row by whether its
 * value parses as an int: integer values go to VVI/VLI, and other values are swapped for a string
 * id from Vdb.I2S and go to VVI2S/VLI2S. CopyOnce runs the two copies in order on two handles,
 * reading through the first and writing through the second, then adds primary keys, yielding
 * ProgressDict snapshots along the way. On SQL Server, rows are buffered in StringBuilder fields,
 * flushed to log files in the attachments directory at progress points, and loaded with BULK
 * INSERT; on other database types each row is inserted directly. ExportVarLog2CSV writes a
 * value-change listing of VarLog to a text file instead. Every public copy method is a lazy
 * iterator, so no work happens until the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using PSVCore;

namespace OBTAVEL.Common.Database {
  /// <summary>
  /// 1.	Copy 'VarVal' table to 'VVI' and 'VVI2S' tables.
  /// 2.	Copy 'VarLog' table to 'VLI' and 'VLI2S' tables.
  /// 3.	Create indexes.
  /// </summary>
  public class CopyVarValLog2VVL
  {
    SortedDictionary<int, int> IdKey2Lid = new SortedDictionary<int, int>();
    /// <summary>
    /// Record buffers for the SQL Server path. Each stays null until its first record; after a
    /// flush it becomes an empty builder rather than null, so the next record starts with ";",
    /// which keeps the row terminator between batches written to the same file.
    /// </summary>
    StringBuilder sbVVI;
    StringBuilder sbVVI2S;
    StringBuilder sbVLI;
    StringBuilder sbVLI2S;
    int maxLID;
    /// <summary>
    /// Progress indication dictionary.
    /// </summary>
    /// <returns></returns>
    public static IEnumerable<ProgressDict> CopyOnce()
    {
      var c = new CopyVarValLog2VVL();
      // Both handles are disposed only when the caller finishes or disposes the enumeration,
      // because the yields sit inside the using blocks.
      using (var pdb = EditionOption.NewPsvDatabase())
      using (var pdb2 = EditionOption.NewPsvDatabase()) {
        foreach (var p in c.CopyVarVal2VV(pdb, pdb2)) {
          yield return p;
        }
        foreach (var p in c.CopyVarLog2VL(pdb, pdb2)) {
          yield return p;
        }
        // dtStart is set when p2 is constructed, so the elapsed time reported afterwards covers
        // AddIndexes.
        var p2 = new ProgressDict();
        p2.msg = "Started Adding Indexes";
        yield return p2;
        // Runs after both copies, including their bulk loads, have finished.
        AddIndexes(pdb);
        p2.msg = "Adding Indexes Time: " + DateTimeUtil.ElapesedTime(p2.dtStart);
        yield return p2;
      }
    }
    /// <summary>
    /// Returns 0 when the count query yields no row; the result becomes countTotal, which
    /// Percentage divides by.
    /// </summary>
    static int TableRowCount(ObtavelDatabase pdb, string table)
    {
      pdb.DotSql.Select.Count.LP.All.RP.As.Fld("Count").From.Tbl(table).GetReader();
      if (!pdb.Read()) { return 0; }
      return pdb.ReadInt0("Count");
    }
    void SaveVarValDataToFile(PSVDBType pdbType, StreamWriter swVVI, StreamWriter swVVI2S)
    {
      // Other database types have already inserted each row directly, so there is nothing buffered
      // to flush.
      if (pdbType != PSVDBType.SqlServer) { return; }
      SaveDataToFile(swVVI, ref sbVVI);
      SaveDataToFile(swVVI2S, ref sbVVI2S);
    }
    class VV
    {
      public int id, key, ts;
      public string sValue;
    }
    /// <summary>
    /// Last value and timestamp seen for one printer/key pair while scanning VarLog.
    /// </summary>
    class ValueAndTs
    {
      public string value;
      public int ts;
    }
    /// <summary>
    /// Reads VarVal grouped by P_ID and keeps one value per folded key per P_ID, yielding one
    /// progress entry for each finished P_ID group and then, on SQL Server, the bulk-load steps.
    /// </summary>
    public IEnumerable<ProgressDict> CopyVarVal2VV(ObtavelDatabase pdb, ObtavelDatabase pdb2)
    {
      string FileVVI, FileVVI2S;
      FileVVI = ObtavelConfig.GetDirectoryForAttachments() + "\\VVI.log";
      FileVVI2S = ObtavelConfig.GetDirectoryForAttachments() + "\\VVI2S.log";
      var yProgress = new ProgressDict();
      yProgress.countTotal = TableRowCount(pdb, "VarVal");
      yProgress["Table"] = "VarVal";
      // Within each P_ID the newest row comes first, so the ContainsKey test below keeps only the
      // newest value: rows for P_ID 5, key 3 at 10:00 "a" and 09:00 "b" copy only "a".
      pdb.DotSql.Select.All.From.Tbl("VarVal").OrderBy.Fld("P_ID").CM.Fld("DT").Desc.GetReader();
      var yD = new Dictionary<int, string>();
      int? prevPID = null;
      using (var swVVI = new StreamWriter(FileVVI))
      using (var swVVI2S = new StreamWriter(FileVVI2S)) {
        while (pdb.Read()) {
          yProgress.countRead++;
          int PID = pdb.ReadInt0("P_ID");
          // A change of P_ID closes the previous group: its buffers are flushed, progress is
          // yielded, and yD is cleared so keys are deduplicated again for the new P_ID.
          if (prevPID != null && prevPID == PID) {
          } else {
            if (prevPID != null) {
              yProgress["Values"] = yD.Count;
              yProgress["P_ID"] = prevPID;
              SaveVarValDataToFile(pdb.DBType, swVVI, swVVI2S);
              yield return yProgress;
              yD.Clear();
            }
            prevPID = PID;
          }
          int key = pdb.ReadInt0("Key");
          var dt = pdb.ReadDt("DT");
          var sValue = pdb.ReadStrE("Value");
          // Keys go through SameOidKeys.SameOidKey before deduplication, so rows whose keys map to
          // the same key1 count as one entry.
          int key1 = SameOidKeys.SameOidKey(key);
          if (!yD.ContainsKey(key1)) {
            yD[key1] = sValue;
            if (pdb.DBType == PSVDBType.SqlServer) {
              VVInsertToString(pdb2, PID, dt, sValue, key1);
            } else {
              VVInsert(pdb2, PID, dt, sValue, key1);
            }
          }
        }
        // The loop only flushes when a new P_ID appears, so the last group needs this separate
        // flush; with an empty table prevPID stays null and nothing is yielded.
        if (prevPID != null) {
          yProgress["Values"] = yD.Count;
          yProgress["P_ID"] = prevPID;
          SaveVarValDataToFile(pdb.DBType, swVVI, swVVI2S);
          yield return yProgress;
        }
      }
      // The writers were closed when the using block ended, so the files are complete before the
      // SQL Server process reads them by path.
      if (pdb.DBType == PSVDBType.SqlServer) {
        var dtStart = DateTime.Now;
        yProgress.msg = "Started Bulk Insert Values 1/2...";
        yield return yProgress;
        // "," and ";" match the separators written by VVInsertToString.
        BulkInsert(pdb2, FileVVI, "VVI", ",", ";");
        yProgress.msg = "Started Bulk Insert Values 2/2...";
        yield return yProgress;
        BulkInsert(pdb2, FileVVI2S, "VVI2S", ",", ";");
        yProgress.msg = "Bulk Insert Values Time:" + DateTimeUtil.ElapesedTime(dtStart);
        yield return yProgress;
      }
    }
    /// <summary>
    /// Appends one "id,key1,ts,value" record. An integer value goes to sbVVI; any other value is
    /// replaced by its I2S string id, which still queries pdb2, and goes to sbVVI2S.
    /// </summary>
    void VVInsertToString(ObtavelDatabase pdb2, int id, DateTime dt, string sValue, int key1)
    {
      var ts = DT_TS.dt2ts(dt);
      int iValue;
      if (int.TryParse(sValue, out iValue)) {
        if (sbVVI == null) {
          sbVVI = new StringBuilder();
        } else {
          sbVVI.Append(";");
        }
        sbVVI.AppendFormat("{0},{1},{2},{3}", id, key1, ts, iValue);
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        if (sbVVI2S == null) {
          sbVVI2S = new StringBuilder();
        } else {
          sbVVI2S.Append(";");
        }
        sbVVI2S.AppendFormat("{0},{1},{2},{3}", id, key1, ts, iValue);
      }
    }
    /// <summary>
    /// Same int/string split as VVInsertToString, but writes each row straight into the table.
    /// </summary>
    void VVInsert(ObtavelDatabase pdb2, int id, DateTime dt, string sValue, int key1)
    {
      var ts = DT_TS.dt2ts(dt);
      int iValue;
      if (int.TryParse(sValue, out iValue)) {
        Vdb.Insert(pdb2, "VVI", id, key1, iValue, ts);
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        Vdb.Insert(pdb2, "VVI2S", id, key1, iValue, ts);
      }
    }
    /// <summary>
    /// A null builder means nothing was ever appended. Replacing the builder after writing frees
    /// the flushed text and makes the next record begin with ";".
    /// </summary>
    void SaveDataToFile(StreamWriter sw, ref StringBuilder sb)
    {
      if (sb == null) { return; }
      sw.Write(sb.ToString());
      sb = new StringBuilder();
    }
    void SaveVarLogDataToFile(PSVDBType pdbType, StreamWriter swVLI, StreamWriter swVLI2S)
    {
      if (pdbType != PSVDBType.SqlServer) { return; }
      SaveDataToFile(swVLI, ref sbVLI);
      SaveDataToFile(swVLI2S, ref sbVLI2S);
    }
    /// <summary>
    /// Reads VarLog in DateTime order, keeping per printer/key the last value seen; on SQL Server,
    /// buffered rows are flushed about once a second, when progress is shown.
    /// </summary>
    public IEnumerable<ProgressDict> CopyVarLog2VL(ObtavelDatabase pdb, ObtavelDatabase pdb2)
    {
      string FileVLI, FileVLI2S;
      FileVLI = ObtavelConfig.GetDirectoryForAttachments() + "\\VLI.log";
      FileVLI2S = ObtavelConfig.GetDirectoryForAttachments() + "\\VLI2S.log";
      var yProgress = new ProgressDict();
      yProgress.msg = "Started Processing Logs...";
      yield return yProgress;
      yProgress.countTotal = TableRowCount(pdb, "VarLog");
      yProgress["Table"] = "VarLog";
      pdb.DotSql.Select.All.From.Tbl("VarLog").OrderBy.Fld("DateTime").GetReader();
      // Packs printer and key into one int: id 2, key 7 gives 2*65025+7 = 130057. Pairs stay
      // distinct only while key is below 65025.
      var dKey2ValueTS = new SortedDictionary<int, ValueAndTs>();//key is id*255*255+key
      DateTime dt = DateTime.MinValue;
      using (var swVLI = new StreamWriter(FileVLI))
      using (var swVLI2S = new StreamWriter(FileVLI2S)) {
        while (pdb.Read()) {
          int id = pdb.ReadInt0("Printer");
          int key = pdb.ReadInt0("Key");
          dt = pdb.ReadDt("DateTime");
          // A null Value leaves the row counted in progress but never written.
          string sValue = pdb.ReadStrN("Value");
          // countRead grows on every row; true comes back at most once a second, and those are the
          // only points where buffers are flushed mid-scan.
          if (yProgress.IcrementAndShow()) {
            SaveVarLogDataToFile(pdb.DBType, swVLI, swVLI2S);
            yield return yProgress;
          }
          if (sValue != null) {
            int ts = DT_TS.dt2ts(dt);
            int key1 = key;
            int id_key1 = id * 255*255 + key1;
            ValueAndTs prev1 = dKey2ValueTS.ContainsKey(id_key1) ? dKey2ValueTS[id_key1] : null;
            // A row is written when the pair is new, or when both its value and its timestamp
            // differ from the stored ones; a different value with an equal ts is skipped and the
            // stored entry is not updated.
            if (prev1 == null || prev1.value != sValue && prev1.ts != ts) {
              if (prev1 == null) {
                dKey2ValueTS[id_key1] = new ValueAndTs() { ts = ts, value = sValue };
              } else {
                prev1.value = sValue;
                prev1.ts = ts;
              }
              if (pdb.DBType == PSVDBType.SqlServer) {
                VLInsertToString(pdb2, id, sValue, ts, key1);
              } else {
                VLinsert(pdb2, id, sValue, ts, key1);
              }
              yProgress.countWrite++;
            }
          }
        }
        // dt stays MinValue only if no row was read, in which case there is no final flush or
        // yield; the empty files are still bulk inserted.
        if (dt != DateTime.MinValue) {
          SaveVarLogDataToFile(pdb.DBType, swVLI, swVLI2S);
          yield return yProgress;
        }
      }
      if (pdb.DBType == PSVDBType.SqlServer) {
        var dtStart = DateTime.Now;
        yProgress.msg = "Started Bulk Insert Logs 1/2...";
        yield return yProgress;
        BulkInsert(pdb2, FileVLI, "VLI", ",", ";");
        yProgress.msg = "Started Bulk Insert Logs 2/2...";
        yield return yProgress;
        BulkInsert(pdb2, FileVLI2S, "VLI2S", ",", ";");
        yProgress.msg = "Bulk Insert Logs Time:" + DateTimeUtil.ElapesedTime(dtStart);
        yield return yProgress;
      }
    }

    /// <summary>
    /// Writes "id, key, DateTime, value" lines using fieldSeparator. Deduplication uses the
    /// SameOidKey-folded key, but the original key is written; a line is emitted whenever the value
    /// changes, whatever the timestamp. Dates use a round-trip format with seven fractional-second
    /// digits.
    /// </summary>
    public IEnumerable<ProgressDict> ExportVarLog2CSV(ObtavelDatabase pdb, string fileName, string fieldSeparator)
    {
      var yProgress = new ProgressDict();
      yProgress.countTotal = TableRowCount(pdb, "VarLog");
      yProgress["Table"] = "VarLog";
      pdb.DotSql.Select.All.From.Tbl("VarLog").OrderBy.Fld("DateTime").GetReader();
      var dKey2ValueTS = new SortedDictionary<int, ValueAndTs>();//key is id*255*255+key
      DateTime dt = DateTime.MinValue;
      using (var sw = new StreamWriter(fileName)) {
        while (pdb.Read()) {
          int id = pdb.ReadInt0("Printer");
          int key = pdb.ReadInt0("Key");
          dt = pdb.ReadDt("DateTime");
          string sValue = pdb.ReadStrN("Value");
          if (yProgress.IcrementAndShow()) {
            yield return yProgress;
          }
          if (sValue != null) {
            int ts = DT_TS.dt2ts(dt);
            int key1 = SameOidKeys.SameOidKey(key);
            int id_key1 = id * 255 * 255 + key1;
            ValueAndTs prev1 = dKey2ValueTS.ContainsKey(id_key1) ? dKey2ValueTS[id_key1] : null;
            if (prev1 == null || prev1.value != sValue) {
              if (prev1 == null) {
                dKey2ValueTS[id_key1] = new ValueAndTs() { ts = ts, value = sValue };
              } else {
                prev1.value = sValue;
                prev1.ts = ts;
              }
              sw.WriteLine(id + fieldSeparator + key + fieldSeparator +
                dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff") + fieldSeparator + sValue);
              yProgress.countWrite++;
            }
          }
        }
        if (dt != DateTime.MinValue) {
          yield return yProgress;
        }
      }
    }
    void BulkInsert(ObtavelDatabase pdb, string fileName, string tableName, string fieldTerminator, string rowTerminator)
    {
      // The command is built by string concatenation, so the path and the terminators go into the
      // SQL text as given.
      string q = "Bulk insert " + tableName + " FROM '" + fileName + "' WITH ( FIELDTERMINATOR ='" + fieldTerminator + "', ROWTERMINATOR ='" + rowTerminator + "')";
      pdb.ExecSql(q);
    }
    /// <summary>
    /// Uses SQL Server's Bulk Insert command to copy a log file into a table.
    /// It also copies any bad records into error file.
    /// </summary>
    /// <param name="pdb">SQL Server database</param>
    /// <param name="fromFile">log file to be copied from</param>
    /// <param name="tableName">table to be copied into.</param>
    /// <param name="fieldTerminator">character that separates fields in the row</param>
    /// <param name="rowTerminator">character that terminates the row</param>
    /// <param name="maxErrors">maximum number of rejected records allowed</param>
    /// <param name="errorFile">path to file in which bad records are copied into
    /// it must be different for different tables.</param>
    /// <returns></returns>
    public static int BulkInsert(ObtavelDatabase pdb, string fromFile, string tableName, string fieldTerminator,
      string rowTerminator, int maxErrors, string errorFile)
    {
      // Passed as ROWS_PER_BATCH; the return value is whatever ExecSql reports.
      int bufSize = 1000;
      string q = "BULK INSERT " + tableName + " FROM '" + fromFile + @"' WITH ( FIELDTERMINATOR ='" +
        fieldTerminator + @"' , ROWTERMINATOR ='" + rowTerminator + @"' , MAXERRORS = " + maxErrors + " , ERRORFILE = '" + errorFile + @"' , ROWS_PER_BATCH = " + bufSize + ")";
      return pdb.ExecSql(q);
    }
    int GetLid(int id, int key)
    {
      int code = id * 256 * 256 + key;
      if (IdKey2Lid.ContainsKey(code)) { return IdKey2Lid[code]; }
      maxLID++;
      IdKey2Lid[code] = maxLID;
      return maxLID;
    }
    public void VLInsertToString(ObtavelDatabase pdb2, int id, string sValue, int ts, int key1)
    {
      int iValue;
      // Values for the PPP and QQQ keys are always stored through I2S, even when they parse as
      // integers.
      if (key1 != (int)DataItemKey.PPP && key1 != (int)DataItemKey.QQQ && int.TryParse(sValue, out iValue)) {
        if (sbVLI == null) {
          sbVLI = new StringBuilder();
        } else {
          sbVLI.Append(";");
        }
        // VarLog records are ordered "ts,id,key1,value", unlike VarVal's "id,key1,ts,value"; each
        // order has to match the column order of its target table.
        sbVLI.AppendFormat("{0},{1},{2},{3}", ts, id, key1, iValue);
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        if (sbVLI2S == null) {
          sbVLI2S = new StringBuilder();
        } else {
          sbVLI2S.Append(";");
        }
        sbVLI2S.AppendFormat("{0},{1},{2},{3}", ts, id, key1, iValue);
      }
    }
    void VLinsert(ObtavelDatabase pdb2, int id, string sValue, int ts, int key1)
    {
      int iValue;
      if (key1 != (int)DataItemKey.PPP && key1 != (int)DataItemKey.QQQ && int.TryParse(sValue, out iValue)) {
        Vdb.Insert(pdb2, "VLI", id, key1, value: iValue, ts: ts);
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        Vdb.Insert(pdb2, "VLI2S", id, key1, value: iValue, ts: ts);
      }
    }
    void VLinsert(ObtavelDatabase pdb2, int id, string sValue, int ts, int key1, int lid)
    {
      int iValue;
      if (key1 != (int)DataItemKey.PPP && key1 != (int)DataItemKey.QQQ && int.TryParse(sValue, out iValue)) {
        Vdb.Insert(pdb2, "LI", lid: lid, value: iValue, ts: ts);
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        Vdb.Insert(pdb2, "LI2S", lid: lid, value: iValue, ts: ts);
      }
    }
    string VLI2S(ObtavelDatabase pdb2, int id, string sValue, int ts, int key1)
    {
      int iValue;
      if (key1 != (int)DataItemKey.PPP && key1 != (int)DataItemKey.QQQ && int.TryParse(sValue, out iValue)) {
        return iValue.ToString();
      } else {
        iValue = Vdb.I2S.GetStringID(pdb2, sValue);
        return "*" + iValue;
      }
    }
    /// <summary>
    /// Adds primary keys to the copied tables.
    /// </summary>
    public static void AddIndexes(ObtavelDatabase pdb)
    {
      // The copy logic keeps these keys unique: yD allows one row per (P_ID, key1), and because
      // VarLog is read in DateTime order and a write needs a changed ts, each printer/key pair
      // gets at most one row per ts.
      pdb.ExecSql("alter table VVI Add PRIMary key (ID, [Key])");
      pdb.ExecSql("alter table VVI2S Add PRIMary key (ID, [Key])");
      pdb.ExecSql("alter table VLI Add PRIMary key (ID, [Key], TS)");
      pdb.ExecSql("alter table VLI2S Add PRIMary key (ID, [Key], TS)");
      pdb.ExecSql("alter table I2S Add PRIMary key (I)");
    }
    public static void DropTables(ObtavelDatabase pdb)
    {
      // Also drops I2S, the string-id table shared by both copies.
      pdb.ExecSql("drop table VVI");
      pdb.ExecSql("drop table VVI2S");
      pdb.ExecSql("drop table VLI");
      pdb.ExecSql("drop table VLI2S");
      pdb.ExecSql("drop table I2S");
    }
  }
  /// <summary>
  /// Dictionary entries hold labelled values such as Table, P_ID and Values for display; the fields
  /// hold timing and counters.
  /// </summary>
  public class ProgressDict : Dictionary<string, object>
  {
    public DateTime dtStart = DateTime.Now, dtPrev = DateTime.Now;
    public int showCount, countRead, countWrite, countTotal;
    public string msg;
    /// <summary>
    /// dtPrev starts at construction, so calls in the first second return false; after a true
    /// result the next one comes only a second or more later.
    /// </summary>
    public bool IcrementAndShow()
    {
      countRead++;
      DateTime dt = DateTime.Now;
      if (dt.Subtract(dtPrev).TotalSeconds < 1) { return false; }
      dtPrev = dt;
      return true;
    }
    public TimeSpan Time { get { return DateTime.Now.Subtract(dtStart); } }
    /// <summary>
    /// Multiplying in long keeps large counts from overflowing: 250 read of 1000 gives 25. A total
    /// of zero or less gives 0.
    /// </summary>
    public int Percentage { get { return countTotal <= 0 ? 0 : (int)(countRead * 100L / countTotal); } }
  }
}
