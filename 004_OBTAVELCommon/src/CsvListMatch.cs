/*
 * Splits a comma-separated list into trimmed, non-blank entries and checks strings against them by
 * case-insensitive substring. The manufacturer filter builds an include list and an exclude list
 * from config, and a non-empty include list takes precedence.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.Common
{
    public class CsvListMatch
    {
        List<string> aValues = new List<string>();
        public CsvListMatch(string sCSV)
        {
            if (string.IsNullOrEmpty(sCSV))
                return;
            foreach (string s in sCSV.Split(','))
            {
                var t = s.Trim();
                if (t != "")
                    aValues.Add(t);
            }
        }
        public bool IsEmpty
        {
            get { return aValues.Count == 0; }
        }
        public bool Check(string sValue)
        {
            if (aValues.Count > 0)
                foreach (var s in aValues)
                    if (sValue.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        return true;
            return false;
        }
    }

    public class ExludedManufactures
    {
        CsvListMatch csvIncluded = new CsvListMatch(PsvConfig.Read(PSV_CFG.SPT.KEY_IncludeManufacturers));
        CsvListMatch csvExcluded = new CsvListMatch(PsvConfig.Read(PSV_CFG.SPT.KEY_ExcludeManufacturers));

        public bool IsExcluded(string sManufacturer)
        {
            // With no include list, only a non-blank manufacturer that contains an excluded entry
            // is excluded; otherwise a blank manufacturer, or one matching no included entry, is
            // excluded.
            return csvIncluded.IsEmpty ? (!string.IsNullOrEmpty(sManufacturer) && csvExcluded.Check(sManufacturer))
                : (string.IsNullOrEmpty(sManufacturer) || !csvIncluded.Check(sManufacturer));
        }
    }
}
