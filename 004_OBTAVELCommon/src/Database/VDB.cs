/*
 * Keeps integer values per (ID, Key) pair in current-value tables (VVI, VVI2S) beside history
 * tables (VLI, VLI2S), storing each time as whole seconds since 2000-01-01 through DT_TS. Text
 * values that do not parse as integers are turned into integer IDs by I2S, which finds or adds
 * each string in its table and caches the result in a static dictionary. Vdata.SaveVVI and
 * Vdb.VData_Save.Save both read the current value first and only refresh TS when it is unchanged.
 * SaveVVI writes a VLI row on every change, while Save writes a history row only when the key is
 * new. Add2Schema registers the field lists of all seven tables.
 */
using PSVCore;
using System;

namespace OBTAVEL.Common.Database
{
  public class Vdata
  {
    public static bool caching = false;

    public static bool ReadVVI(ObtavelDatabase pdb, int id, int key, out int val, out DateTime dt)
    {
      object val1;
      bool found = Vdb.Read1(pdb, "VVI", id, key, out val1, out dt);
      // A missing row or a null Val both give val 0; the return value tells them apart.
      val = found && val1 != null ? (int) val1 : 0;
      return found;
    }
    public static void SaveVVI(ObtavelDatabase pdb, int id, int key, int val, DateTime dt)
    {
      SaveVVI(pdb, id, key, val, DT_TS.dt2ts(dt));
    }

    public static void SaveVVI(ObtavelDatabase pdb, int id, int key, int val, int ts)
    {
      object val1;
      bool found = Vdb.Read1(pdb, "VVI", id, key, out val1);
      int oldVal = found && val1 != null ? (int) val1 : 0;
      // Unchanged value: only TS moves and no history row is written. A row whose Val is null
      // counts as changed and is overwritten through Update.
      if (found && val1 != null && oldVal == val)
      {
        Vdb.UpdateTS(pdb, "VVI", id, key, ts);
      }
      else
      {
        if (found)
          Vdb.Update(pdb, "VVI", id, key, val, ts);
        else
          Vdb.Insert(pdb, "VVI", id, key, val, ts);
        // Each change, whether update or first insert, appends a VLI row keyed by ID, Key and TS.
        Vdb.Insert(pdb, "VLI", id, key, val, ts);
      }
    }

    private enum vtype { I, I2S, S, T }

    /// <summary>
    /// Holds one value record; dt reads and writes the underlying seconds in ts.
    /// </summary>
    public class VV
    {
      public int id, key, ts;
      public object val;
      public DateTime dt { get { return DT_TS.ts2dt(ts); }
        set { ts = DT_TS.dt2ts(value); }}
    }
  }

  public class DT_TS
  {
    /// <summary>
    /// Epoch for every stored timestamp; 2000-01-02 00:00 becomes 86400, and dates before 2000 give
    /// negative numbers.
    /// </summary>
    static DateTime dt0 = new DateTime(2000, 1, 1);
    public static int dt2ts(DateTime dt)
    {
      // Fractional seconds are cut off by the int cast, and an int of seconds reaches only about
      // 68 years past the epoch.
      return (int)dt.Subtract(dt0).TotalSeconds;
    }

    public static DateTime ts2dt(int ts)
    {
      return dt0.AddSeconds(ts);
    }


  }
  public class Vdb
  {
    public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
    {
      DbSchema.Add2Schema(dbs, dbtype, VVI.table, VVI.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, VLI.table, VLI.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, LI.table, LI.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, VVI2S.table, VVI2S.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, VLI2S.table, VLI2S.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, LI2S.table, LI2S.dfaAllFields, null);
      DbSchema.Add2Schema(dbs, dbtype, I2S.table, I2S.dfaAllFields, null);
    }

    /// <summary>
    /// Two fields share the column name Val, one int and one string; the 2S tables use the int one,
    /// storing I2S IDs rather than text.
    /// </summary>
    public static DbField dfID = new DbField("ID", DType.Int, 4, false);
    public static DbField dfKey = new DbField("Key", DType.Int, 4, false);
    public static DbField dfValI = new DbField("Val", DType.Int, 4, true);
    public static DbField dfValS = new DbField("Val", DType.String, 4000, true);
    public static DbField dfTS = new DbField("TS", DType.Int, 4, false);
    public static DbField dfLID = new DbField("LID", DType.Int, 4, false);
    public static DbField dfI = new DbField("I", DType.Int, 4, false);
    public static DbField dfS = new DbField("S", DType.String, 4000, true);

    /// <summary>
    /// Returns null when no row exists for the pair, which Save uses to choose between insert and
    /// update.
    /// </summary>
    public static int? GetVal(ObtavelDatabase pdb, string table, int id, int key)
    {
      pdb.DotSql.Select.Fld("Val").From.Tbl(table).Where.Fld("ID").EQ.Val(id).And.Fld("Key").EQ.Val(key).GetReader();
      if (pdb.Read())
        return pdb.ReadIntN("Val");
      return null;
    }

    public static int Insert(ObtavelDatabase pdb, string table, int id, int key, object value, int ts)
    {
       // Val is passed by plain name with an untyped value, unlike the other columns, which go as
       // DbField objects.
       return pdb.Insert(table, Vdb.dfID, id, Vdb.dfKey, key, "Val", value, Vdb.dfTS, ts).Exec();
    }
    /// <summary>
    /// Writes the LID, TS, Val shape used by the LI and LI2S tables.
    /// </summary>
    public static int Insert(ObtavelDatabase pdb, string table, int lid, object value, int ts)
    {
      return pdb.Insert(table, Vdb.dfLID, lid, Vdb.dfTS, ts, "Val", value).Exec();
    }
    public static int Insert(ObtavelDatabase pdb, string table, int id, int key, object value, int ts, int lid)
    {
       return pdb.Insert(table, Vdb.dfID, id, Vdb.dfKey, key, "Val", value, Vdb.dfTS, ts, Vdb.dfLID, lid).Exec();
    }

    public static int Update(ObtavelDatabase pdb, string table, int id, int key, object val, int ts)
    {
       return pdb.Update(table, "Val", val, Vdb.dfTS, ts).Where.Fld(Vdb.dfID).EQ.Int(id).And.Fld(Vdb.dfKey).EQ.Int(key).Exec();
    }
    public static int Update(ObtavelDatabase pdb, string table, int id, int key, object val, int ts, int lid)
    {
       return pdb.Update(table, "Val", val, Vdb.dfTS, ts, Vdb.dfLID, lid).Where.Fld(Vdb.dfID).EQ.Int(id).And.Fld(Vdb.dfKey).EQ.Int(key).Exec();
    }

    public static int UpdateTS(ObtavelDatabase pdb, string table, int id, int key, int ts)
    {
       // Touches only TS, keeping the stored value.
       return pdb.Update(table, Vdb.dfTS, ts).Where.Fld(Vdb.dfID).EQ.Int(id).And.Fld(Vdb.dfKey).EQ.Int(key).Exec();
    }

    public static bool Read1(ObtavelDatabase pdb, string table, int id, int key, out object val, out DateTime dt)
    {
      // Returns true for an existing row even when its Val is null; without a row dt is
      // DateTime.MinValue.
      pdb.DotSql.Select.Fld(Vdb.dfValI).CM.Fld(Vdb.dfTS).From.Tbl(table).Where.Fld(Vdb.dfID).EQ.Int(id).And.Fld(Vdb.dfKey).EQ.Int(key).GetReader();
      if (pdb.Read())
      {
        val = pdb.ReadObjN("Val");
        dt = DT_TS.ts2dt(pdb.ReadInt0(Vdb.dfTS));
        return true;
      }
      val = null;
      dt = DateTime.MinValue;
      return false;
    }
    public static bool Read1(ObtavelDatabase pdb, string table, int id, int key, out object val)
    {
      pdb.DotSql.Select.Fld(Vdb.dfValI).From.Tbl(table).Where.Fld(Vdb.dfID).EQ.Int(id).And.Fld(Vdb.dfKey).EQ.Int(key).GetReader();
      if (pdb.Read())
      {
        val = pdb.ReadObjN("Val");
        return true;
      }
      val = null;
      return false;
    }
    /// <summary>
    /// VVI holds one current row per (ID, Key), while VLI adds TS to its key so that one pair can
    /// have many history rows.
    /// </summary>
    public class VVI
    {
      public const string table = "VVI";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfValI, Vdb.dfTS };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfID, Vdb.dfKey };
    }
    public class VLI
    {
      public const string table = "VLI";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfTS, Vdb.dfValI };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfTS };
    }
    public class LI
    {
      public const string table = "LI";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfLID, Vdb.dfTS, Vdb.dfValI };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfLID, Vdb.dfTS };
    }
    public class VVI2S
    {
      public const string table = "VVI2S";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfValI, Vdb.dfTS };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfID, Vdb.dfKey };
    }
    public class VLI2S
    {
      public const string table = "VLI2S";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfTS, Vdb.dfValI };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfID, Vdb.dfKey, Vdb.dfTS };
    }
    public class LI2S
    {
      public const string table = "LI2S";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfLID, Vdb.dfTS, Vdb.dfValI };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfLID, Vdb.dfTS };
    }
    public class I2S
    {
      public const string table = "I2S";
      public static DbField[] dfaAllFields = new DbField[] { Vdb.dfI, Vdb.dfS, Vdb.dfTS };
      public static DbField[] dfaPKFields = new DbField[] { Vdb.dfI };
      /// <summary>
      /// Created on first use and shared by all database instances in the process; entries are only
      /// ever added.
      /// </summary>
      static System.Collections.Generic.SortedDictionary<string,int> dS2I = null;
      public static void Insert(ObtavelDatabase pdb, int iStringID, string sValue)
      {
        pdb.DotSql.Insert.Tbl(table).LP.Fld(Vdb.dfI).CM.Fld(Vdb.dfS).CM.Fld(Vdb.dfTS).RP.Values.LP.Val(iStringID).CM.Val(sValue).CM.Val(DT_TS.dt2ts(DateTime.Now)).RP.Exec();
      }
      public static int GetStringID(ObtavelDatabase pdb, string sValue)
      {
        // A null string maps to 0 without touching the cache or the table.
        if (sValue == null)
          return 0;
        if (dS2I == null)
          dS2I = new System.Collections.Generic.SortedDictionary<string, int>();

        if (dS2I.ContainsKey(sValue))
          return dS2I[sValue];

        // On a cache miss the database lookup either finds the row or creates one, so the cached
        // ID always exists in I2S.
        int iStringID = GetStringIDfromDB(pdb, sValue);
        dS2I[sValue] = iStringID;
        return iStringID;
      }
      public static int GetStringIDfromDB(ObtavelDatabase pdb, string sValue)
      {
        pdb.DotSql.Select.Fld(Vdb.dfI).From.Tbl(table).Where.Fld(Vdb.dfS).EQ.Val(sValue).GetReader();
        if (pdb.Read())
          return pdb.ReadInt(Vdb.dfI);

        int iStringID = pdb.GetNextID(table, dfI.name);
        Insert(pdb, iStringID, sValue);
        return iStringID;
      }
    }
    public class VarLog2VLI
    {
    }

    public class VData_Save
    {
      /// <summary>
      /// For "42" the value 42 goes to VVI/VLI; for "abc" the I2S ID of "abc" goes to VVI2S/VLI2S.
      /// A null val fails TryParse and is stored as 0 in the 2S tables.
      /// </summary>
      public static void Save(ObtavelDatabase pdb, int id, int key, string val, DateTime dt)
      {
        int ival;
        string sVVItable = Vdb.VVI.table;
        string sVLItable = Vdb.VLI.table;
        if (!int.TryParse(val, out ival))
        {
          ival = Vdb.I2S.GetStringID(pdb, val);
          sVVItable = Vdb.VVI2S.table;
          sVLItable = Vdb.VLI2S.table;
        }
        int? oval = GetVal(pdb, sVVItable, id, key);
        int its = DT_TS.dt2ts(dt);
        if (oval.HasValue)
        {
          if (oval.Value == ival)
            // no change - update ts only...
            UpdateTS(pdb, sVVItable, id, key, its);
          else
            // change to existing key-val - update 
            Update(pdb, sVVItable, id, key, ival, its);
        }
        else
        {
          // new key-val - insert into both tables
          Insert(pdb, sVVItable, id, key, ival, its);
          // The history table is written only here, on the first value for the pair; the update
          // path above leaves it unchanged.
          Insert(pdb, sVLItable, id, key, ival, its);
        }
      }
    }
  }
}
