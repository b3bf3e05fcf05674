/*
 * Keeps typed values per item and key in a database, along with a history of changes. Add2Schema
 * defines a VKey table of named attributes for each key. It also defines a current-value table and
 * a log table for each of the Int, Str and Txt value types. At run time Save reads a key's
 * "System:DType" attribute through a static cache of VKey rows to pick the table pair. It then
 * updates or inserts the current value and appends a log row only when the value changes.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class VKeyValLog
    {
        public static void Add2Schema(DbSchema dbs)
        {
            // Each entry yields one VVal and one VLog table whose Val column uses this type and
            // length; the name is the table suffix, e.g. "Int" gives VValInt and VLogInt.
            List<VType> lTypes = new List<VType>
            {
                new VType("Int", DType.Int, 4),
                new VType("Str", DType.Str, 255),
                new VType("Txt", DType.Txt, 0)
            };
            DbTable dt;
            dt = new DbTable("VKey");
            dt.AddField("VK", DType.Int, 4, false);
            dt.AddField("Name", DType.Str, 100, true);
            dt.AddField("Value", DType.Str, 255, true);
            dt.AddField("DT", DType.DT, 8, false);
            // The key makes attribute names unique per key, so each (VK, Name) pair holds one
            // Value.
            dt.AddPK(new List<string> { "VK", "Name" });
            dbs.AddTable(dt);
            foreach (VType vt in lTypes)
            {
                dt = new DbTable("VVal" + vt.name);
                dt.AddField("IID", DType.Int, 4, false);
                dt.AddField("VK", DType.Int, 4, false);
                dt.AddField("DT", DType.DT, 8, false);
                dt.AddField("Val", vt.type, vt.len, true);
                // One current value per item (IID) and key.
                dt.AddPK(new List<string> { "IID", "VK" });
                dbs.AddTable(dt);

                dt = new DbTable("VLog" + vt.name);
                dt.AddField("IID", DType.Int, 4, false);
                dt.AddField("VK", DType.Int, 4, false);
                dt.AddField("DT", DType.DT, 8, false);
                dt.AddField("Val", vt.type, vt.len, true);
                // Adding DT to the key lets the log hold one row per item, key and timestamp.
                dt.AddPK(new List<string> { "IID", "VK", "DT" });
                dbs.AddTable(dt);
            }
        }

        public class VType
        {
            public string name;
            public DType type;
            public int len;

            public VType(string name, DType type, int len)
            {
                this.name = name;
                this.type = type;
                this.len = len;
            }
        }

        private ObtavelDatabase _pdb;
        public ObtavelDatabase pdb
        {
            get {
                if (_pdb == null)
                {
                    // Opened on first use unless a database was assigned through the setter.
                    _pdb = EditionOption.Current.GetPsvDatabase();
                }
                return _pdb; 
            }
            set { _pdb = value; }
        }

        public class VKey : Dictionary<string, string>
        {
            public string GetValue(string sName)
            {
                // A missing name gives null instead of throwing, so VK2sType gets null for an
                // absent attribute.
                if (!ContainsKey(sName)) return null;
                return this[sName];
            }
        }

        public VKey ReadVKey(int iVK)
        {
            VKey v = new VKey();
            pdb.DotSql.Select.All.From.Tbl("VKey").Where.Fld("VK").EQ.Val(iVK).GetReader();
            while (pdb.Read())
            {
                v[pdb.ReadStrE("Name")] = pdb.ReadStrN("Value");
            }
            pdb.CloseReader();
            return v;
        }

        /// <summary>
        /// Static, so every instance shares the cache; entries are never removed or refreshed here.
        /// </summary>
        static Dictionary<int, VKey> _dVKeys = null;
        private static Dictionary<int, VKey> dVKey
        {
            get {
                if (_dVKeys == null)
                {
                    _dVKeys = new Dictionary<int, VKey>();
                }
                return _dVKeys; 
            }
        }

        public VKey GetVKey(int iVK)
        {
            // The first request for a key reads it from the VKey table; later requests reuse that
            // dictionary.
            if (!dVKey.ContainsKey(iVK)) dVKey[iVK] = ReadVKey(iVK);
            return dVKey[iVK];
        }

        public string VK2sType(int iVK)
        {
            // The returned suffix selects the table pair, e.g. "Str" leads Save to VValStr and
            // VLogStr.
            return GetVKey(iVK).GetValue("System:DType");
        }

        public bool Save(int iIID, int iVK, DateTime dt, object oVal)
        {
            string
                sType = VK2sType(iVK),
                sTable = "VVal" + sType;
            pdb.DotSql.Select.Fld("Val").From.Tbl(sTable).Where.Fld("IID").EQ.Val(iIID).And.Fld("VK").EQ.Val(iVK).GetReader();
            bool
                bValChanged = true;
            // Both branches close the reader before Update or Insert, because the same database
            // object runs those statements.
            if (pdb.Read())
            {
                object oCurVal = pdb.ReadObjN("Val");
                pdb.CloseReader();
                // object.Equals needs equal type and value, so a boxed value of a different
                // numeric type than the one read back counts as a change.
                if (object.Equals(oVal, oCurVal))
                {
                    // Unchanged value: only the timestamp moves forward, no log row is written,
                    // and Save returns false.
                    Update(sTable, iIID, iVK, dt);
                    bValChanged = false;
                }
                else
                    Update(sTable, iIID, iVK, dt, oVal);
            }
            else
            {
                pdb.CloseReader();
                Insert(sTable, iIID, iVK, dt, oVal);
            }
            // Every new or changed value is appended to the log with the same DT as the current
            // row.
            if(bValChanged)
                Insert("VLog" + sType, iIID, iVK, dt, oVal);
            return bValChanged;
        }

        private int Insert(string sTable, int iIID, int iVK, DateTime dt, object oVal)
        {
            return pdb.DotSql.Insert.Tbl(sTable).LP.Fld("IID").CM.Fld("VK").CM.Fld("DT").CM.Fld("Val").CM.RP.Values.LP.Val(iIID).CM.Val(iVK).CM.Val(dt).CM.Val(oVal).RP.Exec();

        }

        private int Update(string sTable, int iIID, int iVK, DateTime dt, object oVal)
        {
            return pdb.DotSql.Update.Tbl(sTable).Set.Fld("DT").EQ.Val(dt).CM.Fld("Val").EQ.Val(oVal).Where.Fld("IID").EQ.Val(iIID).And.Fld("VK").EQ.Val(iVK).Exec();
        }

        private int Update(string sTable, int iIID, int iVK, DateTime dt)
        {
            return pdb.DotSql.Update.Tbl(sTable).Set.Fld("DT").EQ.Val(dt).Where.Fld("IID").EQ.Val(iIID).And.Fld("VK").EQ.Val(iVK).Exec();
        }

        private int InsertVKey(int iVK,string sName,string sValue, DateTime dt)
        {
            return pdb.DotSql.Insert.Tbl("VKey").LP.Fld("VK").CM.Fld("Name").CM.Fld("Value").CM.Fld("DT").CM.RP.Values.LP.Val(iVK).CM.Val(sName).CM.Val(sValue).CM.Val(dt).RP.Exec();
        }

        private int UpdateVKey(int iVK, string sName, string sValue, DateTime dt)
        {
            return pdb.DotSql.Update.Tbl("VKey").Set.Fld("Value").EQ.Val(sValue).CM.Fld("DT").EQ.Val(dt).Where.Fld("VK").EQ.Val(iVK).And.Fld("Name").EQ.Val(sName).Exec();
        }

    }
}
