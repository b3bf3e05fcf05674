/*
 * Keeps the rows of the VarKey table that have negative keys in three lazily built sorted
 * dictionaries: one by key, one by name and one by OID. Rows without an OID are keyed by name, or
 * by "type:name" when they have a type, and compared case-insensitively. Rows with an OID go only
 * into the OID dictionary. Any reader finding its dictionary null reloads all three, and
 * ClearUserAttrCache nulls them to force that reload. New rows take the next free negative key and
 * are patched into the cached dictionaries instead of triggering a reload.
 */
global using OBTAVELVarKey = OBTAVEL.Common.PSVVarKey;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using PSVCore;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    public class PSVVarKey : CommonBase
    {
        private const string tableName = "VarKey";
        /// <summary>
        /// One VarKey row. eqToKey stays null when the column is NULL.
        /// </summary>
        public class VarKey
        {
            public int key;
            public string name;
            public string description;
            public string oid;
            public string type;
            public int? eqToKey;
        }

        public const string PrinterIP = "PrinterIP";
        public const string SubnetMask = "SubnetMask";
        public const string DefaultGateway = "DefaultGateway";
        public static readonly string[] GroupAttrForConfigStaticIP =
        { PrinterIP, SubnetMask, DefaultGateway };

        /// <summary>
        /// Null means not loaded yet. These hold all loaded rows, the rows without an OID keyed
        /// through MakeDictKey, and the rows with an OID keyed by OID.
        /// </summary>
        private static SortedDictionary<int, VarKey> dKey2VarKey = null;
        private static SortedDictionary<string, VarKey> dAttrName2VarKey = null;
        private static SortedDictionary<string, VarKey> dOid2VarKey = null;

        public static DbTable GetVarKeyTable()
        {
            DbTable table = new DbTable(tableName);
            table.AddField("Key", DType.I4, 4);
            table.AddField("Type", DType.Str, 30, true);
            table.AddField("Name", DType.Str, 255, true);
            table.AddField("Description", DType.Str, 255, true);
            table.AddField("OID", DType.Str, 255, true);
            table.AddField("EqToKey", DType.I4, 4, true);
            table.AddIndex("PrimaryKey", true, true, "Key");
            table.AddIndex("EqToKey", false, false, "EqToKey");
            table.AddIndex("OidIndex", false, false, "OID");
            return table;
        }
        /// <summary>
        /// Uses the same type-object lock as ReadVarKeysFromDb and the in-place cache updates.
        /// </summary>
        public static void ClearUserAttrCache()
        {
            lock (typeof(PSVVarKey))
            {
                dKey2VarKey = null;
                dAttrName2VarKey = null;
                dOid2VarKey = null;
            }
        }
        public static SortedDictionary<int, VarKey> Key2VarKey
        {
            get
            {
                if (dKey2VarKey == null) { ReadVarKeysFromDb(); }
                return dKey2VarKey;
            }
        }
        public static SortedDictionary<string, VarKey> GetAttrName2VarKey()
        {
            if (dAttrName2VarKey == null) { ReadVarKeysFromDb(); }
            return dAttrName2VarKey;
        }
        /// <summary>
        /// Keeps only untyped, named entries and re-keys them by plain name. The result is sorted
        /// case-insensitively by name.
        /// </summary>
        public static IEnumerable<VarKey> EnumAttr()
        {
            SortedDictionary<string, VarKey> dic =
                new SortedDictionary<string, VarKey>(StringComparer.InvariantCultureIgnoreCase);
            foreach (VarKey vk in GetAttrName2VarKey().Values)
            {
                if (string.IsNullOrEmpty(vk.type) && !string.IsNullOrEmpty(vk.name))
                {
                    dic[vk.name] = vk;
                }
            }
            return dic.Values;
        }
        public static SortedDictionary<string, VarKey> GetOid2VarKey()
        {
            if (dOid2VarKey == null) { ReadVarKeysFromDb(); }
            return dOid2VarKey;
        }
        public static VarKey GetVarKey(int key)
        {
            VarKey o;
            if (!Key2VarKey.TryGetValue(key, out o)) { return null; }
            return o;
        }
        /// <summary>
        /// Names missing from the VarKey cache are resolved through the data dictionary instead.
        /// </summary>
        public static string GetAttrName(int key)
        {
            if (!Key2VarKey.ContainsKey(key))
            {
                return PsvConfig.datadict.GetStringName(key, 11);
            }
            return Key2VarKey[key].name;
        }
        /// <summary>
        /// Builds three fresh dictionaries and assigns them only after the reader finishes, so a
        /// failed read leaves the previous caches untouched. Only negative keys are read, in the
        /// order -1, -2, and so on. When two rows share a name, the later, more negative one wins:
        /// for keys -1 and -5 both named "Dept", -5 stays. Because the name comparer ignores case,
        /// "dept" and "Dept" collide as well.
        /// </summary>
        private static void ReadVarKeysFromDb()
        {
            lock (typeof(PSVVarKey))
            {
                SortedDictionary<int, VarKey> k2v = new SortedDictionary<int, VarKey>();
                SortedDictionary<string, VarKey> n2v = new SortedDictionary<string, VarKey>(StringComparer.InvariantCultureIgnoreCase);
                SortedDictionary<string, VarKey> o2v = new SortedDictionary<string, VarKey>();
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    string sql = "Select * from [VarKey] where [Key] < 0 order by [Key] desc";
                    db.GetReader(sql);
                    while (db.Read())
                    {
                        VarKey vk = new VarKey()
                        {
                            key = db.ReadInt0("Key"),
                            name = db.ReadStrN("Name"),
                            description = db.ReadStrN("Description"),
                            oid = db.ReadStrN("OID"),
                            eqToKey = db.ReadIntN("EqToKey"),
                            type = db.ReadStrN("Type")
                        };
                        k2v[vk.key] = vk;
                        if (string.IsNullOrEmpty(vk.oid))
                        {
                            // A null type with a null or empty name gives no usable key, so such
                            // rows are reachable only by key.
                            string dictKey = MakeDictKey(vk.type, vk.name);
                            if (!string.IsNullOrEmpty(dictKey))
                            {
                                n2v[dictKey] = vk;
                            }
                        }
                        else
                        {
                            o2v[vk.oid] = vk;
                        }
                    }
                }
                dKey2VarKey = k2v;
                dAttrName2VarKey = n2v;
                dOid2VarKey = o2v;
            }
        }

        /// <summary>
        /// Worked examples: type null with name "Dept" gives "Dept", and type "Grp" with name "A"
        /// gives "Grp:A".
        /// </summary>
        private static string MakeDictKey(string type, string name)
        {
            return string.IsNullOrEmpty(type) ? name : (type + ":" + name);
        }

        /// <summary> The user attributes (GetUserAttrKeys) by key, with their names. </summary>
        public static SortedDictionary<int, string> GetUserAttributes()
        {
            // Each name comes from the cached row, so a key yielded here always has an entry.
            SortedDictionary<int, string> attrs = new SortedDictionary<int, string>();
            foreach (int key in GetUserAttrKeys())
            {
                attrs[key] = UserAttributeName(key);
            }
            return attrs;
        }

        /// <summary>
        /// Yields lazily in ascending key order, which means most negative first, e.g. -5, -2, -1.
        /// It scans the key dictionary, so rows hidden from the name dictionary by a duplicate name
        /// are still included.
        /// </summary>
        public static IEnumerable<int> GetUserAttrKeys()
        {
            foreach (VarKey vk in Key2VarKey.Values)
            {
                if (string.IsNullOrEmpty(vk.oid) && string.IsNullOrEmpty(vk.type))
                {
                    yield return vk.key;
                }
            }
        }
        /// <summary>
        /// The existence check is a case-insensitive lookup on the untyped name. Missing names are
        /// added with no type and no description, through one shared connection.
        /// </summary>
        public static void SaveUserAttributes(List<string> lsAttr)
        {
            using (PsvDatabase db = EditionOption.NewPsvDatabase())
            {
                SortedDictionary<string, VarKey> name2vs = GetAttrName2VarKey();
                foreach (string name in lsAttr)
                {
                    if (!name2vs.ContainsKey(name))
                    {
                        AddNewUserAttribute(db, name, null, null);
                    }
                }
            }
        }

        public static Dictionary<string, int> GetAttrNames2Key()
        {
            Dictionary<string, int> name2key = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            foreach (VarKey vk in EnumAttr())
            {
                name2key[vk.name] = vk.key;
            }
            return name2key;
        }
        /// <summary>
        /// Compares type with ordinal equality, so GetVarKeys(null) returns the untyped entries.
        /// Results are keyed by bare name, without the type prefix.
        /// </summary>
        public static SortedDictionary<string, VarKey> GetVarKeys(string type)
        {
            SortedDictionary<string, VarKey> vss = new SortedDictionary<string, VarKey>(StringComparer.InvariantCultureIgnoreCase);
            foreach (VarKey vk in GetAttrName2VarKey().Values)
            {
                if (vk.type == type) { vss[vk.name] = vk; }
            }
            return vss;
        }
        /// <summary>
        /// Lookup uses the combined key, so a typed entry is found only by passing "type:name".
        /// </summary>
        public static VarKey GetKeyByAttrName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            SortedDictionary<string, VarKey> name2vs = GetAttrName2VarKey();
            if (!name2vs.ContainsKey(name)) { return null; }
            return name2vs[name];
        }
        public static int GetOrAddKeyByAttrName(PSVDB psvdb, string name)
        {
            return GetOrAddVarKey(psvdb.db, null, name);
        }
        /// <summary>
        /// Data dictionary names take precedence. A result of 0 means unknown, and the name is then
        /// stored as an untyped VarKey.
        /// </summary>
        public static int GetAttrKey(PsvDatabase pdb, string name)
        {
            int iKey = GetDataDictAttrKey(name);
            if (iKey == 0) { return GetOrAddVarKey(pdb, null, name); } // vendor defined name
            return iKey;
        }
        /// <summary>
        /// Returns the first subkey of the given type whose data dictionary name matches
        /// case-insensitively. It returns 0 when there is no match or no subkeys.
        /// </summary>
        public static int GetDataDictAttrKey(string name)
        {
            KeyElement ke_VarKey = PsvConfig.datadict.GetKey(3251);
            if (ke_VarKey.alSubkeys != null)
            { // go over all the supported keys
                foreach (KeyElement ke in ke_VarKey.alSubkeys)
                {
                    if (ke.iType == 7)
                    {
                        if (string.Compare(name, PsvConfig.datadict.GetStringName(ke.iKey, 11),
                                            true) == 0)
                        {
                            return ke.iKey;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for an empty name or a null combined key. It also returns 0 on any exception,
        /// including a failed insert, after logging it.
        /// </summary>
        public static int GetOrAddVarKey(PsvDatabase pdb, string type, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) { return 0; }

                SortedDictionary<string, VarKey> name2vs = GetAttrName2VarKey();
                string dictKey = MakeDictKey(type, name);
                if (string.IsNullOrEmpty(dictKey)) { return 0; }

                return name2vs.ContainsKey(dictKey) ? name2vs[dictKey].key :
                    AddNewUserAttribute(pdb, name, type, null);
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                return 0;
            }
        }
        /// <summary>
        /// Checks the database directly so a row inserted after the cache was loaded is reused
        /// rather than duplicated. Returns 0 when no row matches.
        /// </summary>
        private static int ReadKey(PsvDatabase pdb, string type, string name)
        {
            pdb.DotSql.Select.Fld("Key").From.Tbl(tableName).Where.
                Fld("Type").EQ.Val(type).And.Fld("Name").EQ.Val(name).GetReader();
            if (!pdb.Read()) { return 0; }
            return pdb.ReadInt0("Key");
        }
        /// <summary>
        /// A row found in the database or newly inserted is cached with eqToKey 0, matching the
        /// value InsertRecord writes.
        /// </summary>
        private static int AddNewUserAttribute(PsvDatabase pdb,
            string name, string type, string description)
        {
            int key = ReadKey(pdb, type, name);
            if (key == 0)
            {
                key = InsertRecord(pdb, name, type, description);
            }
            VarKey vk = new VarKey()
            {
                key = key,
                name = name,
                description = null,
                eqToKey = 0,
                type = type
            };

            // Patches the loaded dictionaries in place under the shared lock rather than reloading
            // the table.
            lock (typeof(PSVVarKey))
            {
                dKey2VarKey[key] = vk;
                string dictKey = MakeDictKey(vk.type, vk.name);
                if (!string.IsNullOrEmpty(dictKey))
                {
                    dAttrName2VarKey[dictKey] = vk;
                }
            }
            return key;
        }
        /// <summary>
        /// Takes the next negative key and inserts one row. An affected-row count other than 1
        /// throws. The Type column is left unset when type is null.
        /// </summary>
        private static int InsertRecord(PsvDatabase pdb,
            string name, string type, string description)
        {
            int key = GetNextKey(pdb);

            PsvDatabase.SqlParams sqlParms = new PsvDatabase.SqlParams(tableName);
            sqlParms.SetEq("Key", key, DType.I4);
            sqlParms.SetEq("Name", name, DType.Str);
            sqlParms.SetEq("Description", description, DType.Str);
            if (type != null) { sqlParms.SetEq("Type", type, DType.Str); }
            sqlParms.SetEq("EqToKey", 0, DType.I4);

            if (1 != pdb.ExecSqlInsertParams(sqlParms))
            {
                throw new ApplicationException("VarKey Insert");
            }
            TraceUtil.InstanceLogTrace("Insert VarKey: type=" + type + " + name=" + name + " Key=" + key);

            return key;
        }
        /// <summary>
        /// Unlike GetAttrName, there is no data dictionary fallback: keys that are not cached
        /// return null.
        /// </summary>
        public static string UserAttributeName(int key)
        {
            VarKey vk;
            if (!Key2VarKey.TryGetValue(key, out vk)) { return null; }
            return vk.name;
        }
        /// <summary>
        /// Negating the negative keys makes MAX return the magnitude of the most negative one. For
        /// keys -1 and -3 it gets 3, so next is 4 and the result is -4. With no negative keys the
        /// scalar converts to an empty string, TryParse leaves 0, and the result is -1.
        /// </summary>
        private static int GetNextIDN(PsvDatabase pdb, string table, string column)
        {
            string sql = "select max(-[" + column + "]) from [" + table + "] Where [" + column + "] < 0";
            object o = pdb.ExecSqlScalar(sql);
            int next;
            int.TryParse(Convert.ToString(o), out next);
            ++next;
            return -next;
        }
        private static int GetNextKey(PsvDatabase pdb)
        {
            return GetNextIDN(pdb, tableName, "Key");
        }

        /// <summary>
        /// A cached OID, matched with ordinal comparison, returns its key without touching the
        /// database. Otherwise a row with only Key, Name and OID is inserted, and the method throws
        /// unless exactly one row was written.
        /// </summary>
        public static int GetKeyByOid(PdbOnDemand pdbod, string name, string oid)
        {
            SortedDictionary<string, VarKey> oid2vk = GetOid2VarKey();
            if (oid2vk.ContainsKey(oid))
            {
                return oid2vk[oid].key;
            }

            PsvDatabase pdb = pdbod.pdb;
            int newKey = GetNextKey(pdb);
            int n = pdb.Insert(tableName, "Key", newKey, "Name", name, "OID", oid).Exec();
            if (1 != n)
            {
                throw new ApplicationException("Addint VarKey to Database");
            }

            VarKey vk = new VarKey()
            {
                key = newKey,
                name = name,
                oid = oid
            };
            // The new row goes into the key and OID caches only, not the name cache, matching how
            // ReadVarKeysFromDb files rows that have an OID.
            lock (typeof(PSVVarKey))
            {
                dKey2VarKey[newKey] = vk;
                oid2vk[oid] = vk;
            }
            return newKey;
        }
    }
}
