/*
 * Indexes the archive files in one folder by their names with TsvxArchive's prefix and extension
 * removed, sorted by that key, and picks the smallest and largest keys as the first and last
 * archived year-months.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PSVCore.Archive
{
    public class ArchiveFiles : SortedDictionary<string, FileInfo>
    {
        /// <summary>
        /// Writes the year, a dash and a two-digit month, the layout that YearMonth2DT parses.
        /// </summary>
        public static string DT2YearMonth(DateTime dt)
        { return dt.Year + "-" + dt.Month.ToString("D2"); }
        /// <summary>
        /// Reads characters 0-3 as the year and 5-6 as the month, and returns the first day of that
        /// month; shorter or non-numeric text throws.
        /// </summary>
        public static DateTime YearMonth2DT(string yyyy_mm)
        {
            int year = int.Parse(yyyy_mm.Substring(0, 4));
            int month = int.Parse(yyyy_mm.Substring(5, 2));
            return new DateTime(year, month, 1);
        }
        public string GetLastArchivedYearMonth()
        {
            string val = null;
            foreach (string key in this.Keys)
            {
                // Keys ending in an underscore are skipped; with no other keys the result is null.
                if (key.EndsWith("_"))
                    continue;
                if ((val == null || string.Compare(key, val, true) > 0))
                    val = key;
            }
            return val;
        }
        public string GetFirstArchivedYearMonth()
        {
            string val = null;
            foreach (string key in this.Keys)
            {
                if (key.EndsWith("_"))
                    continue;
                if ((val == null || string.Compare(key, val, true) < 0))
                    val = key;
            }
            return val;
        }
        public ArchiveFiles(string folder)
        {
            DirectoryInfo di = new DirectoryInfo(folder);
            FileInfo[] files = di.GetFiles(TsvxArchive.prefix + "*" + TsvxArchive.fileExt);
            foreach (FileInfo f in files)
            {
                string fn = CleanName(f.Name);
                this[fn] = f;
            }
        }

        /// <summary>
        /// Replace removes every occurrence of the prefix and extension, not only at the ends.
        /// </summary>
        public string CleanName(string fn)
        {
            return fn.Replace(TsvxArchive.fileExt, "").Replace(TsvxArchive.prefix, "");
        }
    }
}
