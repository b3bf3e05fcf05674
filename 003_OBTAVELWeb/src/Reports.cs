using System;
using System.Collections.Generic;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// What the supplies report pages call of the report: the names of the report properties,
    /// and a supply's start and end levels read from the printer's VarLog.
    /// </summary>
    public class Reports
    {
        /// <summary>
        /// The printer attribute that holds the property in the report XML ("k" + key, as
        /// UsageReportData writes it).
        /// </summary>
        public static string GetXmlAttrNameForProperty(PsvProperty prop)
        {
            return "k" + (int)prop;
        }

        /// <summary>
        /// A key's English name, or a user attribute's name; empty when neither is known.
        /// </summary>
        public static string GetPropertyName(PsvProperty prop)
        {
            int i = (int)prop;
            return i > 0 ? PsvConfig.datadict.GetStringNameE(i, 11) : PSVVarKey.UserAttributeName(i) ?? "";
        }

        public class StartAndEndValues
        {
            public int vStart;
            public int vEnd;
            public int vMax;
            public DateTime dtStart;
            public DateTime dtEnd;
        }

        /// <summary>
        /// Finds, for one supply of a printer, the level when it was put in (start) and its last
        /// level (end), counting the supplies and the log rows it reads.
        /// </summary>
        public class CalcStartEndValues
        {
            PsvDatabase pdb;
            public int countSupplies;
            public int countProcessedLogs;

            public CalcStartEndValues(PsvDatabase pdb)
            {
                this.pdb = pdb;
            }

            /// <summary>
            /// Reads the supply's levels newest first; the start is the oldest level before the
            /// level last rose (a new supply). With bCurrentValue the end is the printer's current
            /// reading instead of the newest logged one. Null when nothing is logged.
            /// </summary>
            public StartAndEndValues FindStartAndEndValues(PSVPrinter p, int keySupply, string supplyType, bool bCurrentValue, int maxValue)
            {
                countSupplies++;
                StartAndEndValues sv = null;
                foreach (VarLogData.ViDT v in VarLogData.ReadDLFromDbDesc(pdb, p.P_ID, keySupply, DateTime.MaxValue))
                {
                    countProcessedLogs++;
                    if (sv == null)
                    {
                        sv = new StartAndEndValues() { vStart = v.value, dtStart = v.dt, vEnd = v.value, dtEnd = v.dt, vMax = maxValue };
                        continue;
                    }
                    if (v.value < sv.vStart)
                        break;  // lower before a higher level: the supply was changed in between
                    sv.vStart = v.value;
                    sv.dtStart = v.dt;
                }
                int iCurrent;
                PSVPrinter.VarV vv = bCurrentValue ? p.GetVarV(keySupply) : null;
                if (sv != null && vv != null && int.TryParse(vv.Value, out iCurrent))
                {
                    sv.vEnd = iCurrent;
                    sv.dtEnd = vv.dtUpdated;
                }
                return sv;
            }
        }

        public class VarLogData
        {
            public class ViDT
            {
                public int value;
                public DateTime dt;
            }

            /// <summary>
            /// The printer's integer values of the key logged before dtBefore, newest first. The
            /// query runs when the enumeration starts; the reader closes when it ends.
            /// </summary>
            public static IEnumerable<ViDT> ReadDLFromDbDesc(PsvDatabase pdb, int p_id, int key, DateTime dtBefore)
            {
                PSVCore.DotSqlBuilder sql = pdb.DotSql.Select.Fld("Value").CM.Fld("DateTime").From.Tbl("VarLog")
                    .Where.Fld("Printer").EQ.Val(p_id).And.Fld("Key").EQ.Val(key);
                if (dtBefore != DateTime.MaxValue)
                    sql = sql.And.Fld("DateTime").LT.Val(dtBefore);
                sql.OrderBy.Fld("DateTime").Desc.GetReader();
                try
                {
                    int iValue;
                    while (pdb.Read())
                    {
                        if (!int.TryParse(pdb.ReadStrN("Value"), out iValue)) continue;
                        yield return new ViDT() { value = iValue, dt = pdb.ReadDt("DateTime") };
                    }
                }
                finally
                {
                    pdb.Reader.Close();
                }
            }
        }
    }
}
