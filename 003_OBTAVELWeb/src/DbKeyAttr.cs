/*
 * Maps attribute names to negative integer keys stored in the VarKey table, and reads the value of
 * an attribute for an id through those keys. Name lookups check a process-wide cache, guarded by
 * one lock, before the database. AttrName2KeyAddDb inserts a new key when a name is missing. Each
 * instance lazily opens its own database object and releases it in Dispose. SetMemoKeys gives the
 * listed memo names keys and marks them as Memo, after which later calls do nothing.
 */
using System;
using PSVCore;
using System.Collections.Generic;
namespace OBTAVEL.Web
{

public class DbKeyAttr : IDisposable
{
    /// <summary>
    /// Drops every cached mapping, so the next lookup of each name queries the database again.
    /// </summary>
    public static void ClearCache() { lock (cacheLock) { dAttrName2Key = null; } }

    // --------------------------------------- attribute loading

    private PsvDatabase _pdb;
    /// <summary>
    /// The object is created on first use, belongs to this instance and is disposed in Dispose.
    /// </summary>
    public PsvDatabase pdb { get { if (_pdb == null) _pdb = EditionOption.NewPsvDatabase(); return _pdb; } }

    private bool commonFirst = true;

    // return null if no such attribute name (or value is unassigned, because Key rows are created on assignment)
    public int? AttrName2Key(string attrName)
    {
        lock (cacheLock)
        {
        if (dAttrName2Key == null) dAttrName2Key = new SortedDictionary<string, int?>();
        // Only names that were found are cached, so a missing name is queried again on each call
        // and is picked up once it has been created.
        if (!dAttrName2Key.ContainsKey(attrName)) { int? k = AttrName2KeyDb(attrName); if (k != null) dAttrName2Key[attrName] = k; }
        if (!dAttrName2Key.ContainsKey(attrName)) return null;
        else return dAttrName2Key[attrName];
        }
    }

    public int AttrName2KeyAddDb(string attrName)
    {
        int? k = AttrName2KeyDb(attrName);
        if (k != null) return k.Value;

        pdb.DotSql.Select.Min.LP.Fld("Key").RP.As.Fld("MinKey").
            From.Tbl("VarKey").GetReader();
        int min = pdb.Read() ? pdb.ReadInt0("MinKey") : 0;
        // New keys stay negative: a minimum of -3 gives -4, and a zero or positive minimum gives
        // -1.
        int newMin = (min < 0 ? min : 0) - 1;

        pdb.Insert("VarKey",
            "Key", newMin,
            "Name", attrName
            ).Exec(0);

        return newMin;
    }

    public int? AttrName2KeyDb(string attrName)
    {
        if (String.IsNullOrEmpty(attrName)) return null;
        // Only negative keys count as named attributes, which matches how AttrName2KeyAddDb
        // allocates them.
        pdb.DotSql.Select.Fld("Key").From.Tbl("VarKey").
            Where.Fld("Name").EQ.Val(attrName).
            And.Fld("Key").LT.Int(0).
            GetReader();
        if (!pdb.Read()) return null;
        return pdb.ReadInt0("Key");
    }

    public string ReadAttribute(int p_id, int key)
    {
        return OBTAVEL.Common.VarValLog.GetVarValue(pdb, p_id, key);
    }

    public string ReadAttributeTrim(int p_id, int key)
    {
        string val = ReadAttribute(p_id, key);
        if (val == null) return null;
        return val.Trim();
    }

    public string ReadAttributeOrCommonTrim(int p_id, int key, out bool commonAttr)
    {
        string str = null;
        // Id 0 holds the common value, and commonAttr reports whether the returned value came from
        // it. An empty string is treated as unset before falling back to the other source.
        if (commonFirst)
        {
            str = ReadAttributeTrim(0, key);
            if (str == "") str = null;
            commonAttr = (str != null);
            if (!commonAttr) str = ReadAttributeTrim(p_id, key);
        }
        else
        {
            str = ReadAttributeTrim(p_id, key);
            if (str == "") str = null;
            if (str == null) { str = ReadAttributeTrim(0, key); commonAttr = (str != null); }
            else commonAttr = false;
        }
        return str;
    }

    public string ReadAttributeTrim(int p_id, string attrName)
    {
        int? key = AttrName2Key(attrName);
        if (key == null) return null;
        return ReadAttributeTrim(p_id, key.Value);
    }


    public void Dispose()
    {
        if (_pdb != null) _pdb.Dispose();
    }

    static SortedDictionary<string, int?> dAttrName2Key = null;
    static readonly object cacheLock = new object();

    // default list of memo keys to be converted to MEMO data type, even for new key attributes
    public static string[] memoKeyNames = new string[] { "Scan_to_Email_Addresses", "Scan_to_Email_Groups" };

    static bool memoKeysSet = false;

    public void SetKeyMemoDataType(string name)
    {
        int? k = AttrName2Key(name);
        if (k.HasValue)
        {
            OBTAVEL.Common.KeyDataType.Key2DataType[k.Value] = OBTAVEL.Common.KeyDataType.DataType.Memo;
        }
    }

    public void SetMemoKeys()
    {
        // The flag is static, so the memo keys are registered only once for all instances.
        if (memoKeysSet) return;

        foreach (string memKey in memoKeyNames)
        {
            int k = AttrName2KeyAddDb(memKey);
            OBTAVEL.Common.KeyDataType.Key2DataType[k] = OBTAVEL.Common.KeyDataType.DataType.Memo;
        }
        memoKeysSet = true;
    }

}

}
