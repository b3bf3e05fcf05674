// Plain device stand-in for the MFPs that the web pages configure: what a device holds is kept in
// files under the data directory, one folder a device address (Data\Devices\<address>\). A device
// answers while its folder exists (stubs/MfpDevice/pjl_device.py makes it when it starts). A table
// (scan profiles, an address book, its groups) is a CSV file: a header line of field names, then
// one line a record, RecordID first. Used by the MJL stand-ins MJL and MjlMfpBook.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    internal static class MfpDeviceFiles
    {
        static readonly object sync = new object();

        static string DeviceFolder(string address)
        {
            return PsvConfig.DataDirectory + @"\Devices\" + address;
        }

        static string TablePath(string address, string table)
        {
            return DeviceFolder(address) + @"\" + table + ".csv";
        }

        /// <summary>
        /// The table as the device sends it; the empty table (emptyHeader) when it holds none yet;
        /// null when no device answers at the address.
        /// </summary>
        public static string Read(string address, string table, string emptyHeader)
        {
            lock (sync)
            {
                if (!Directory.Exists(DeviceFolder(address)))
                    return null;
                string path = TablePath(address, table);
                return File.Exists(path) ? File.ReadAllText(path) : emptyHeader;
            }
        }

        /// <summary>
        /// Writes the records (CSV lines in the order of csvFieldNames, RecordID first) by their
        /// RecordID, as recordId reads it: a record that the table holds gets the values given, a new
        /// one is added; with add, a RecordID that the table holds is refused. Field names that the
        /// table lacks become new columns. A record whose count of values is not that of the names is
        /// refused. False when no device answers or a record is refused.
        /// </summary>
        public static bool Write(string address, string table, string emptyHeader, string csvFieldNames,
            string[] arrCsvFieldValues, bool add, Func<string, string> recordId)
        {
            lock (sync)
            {
                List<string> header;
                List<List<string>> rows;
                if (!Load(address, table, emptyHeader, out header, out rows))
                    return false;

                List<string> names = ParseCSV.ParseLine(csvFieldNames, ',') ?? new List<string>();
                int[] columns = Columns(header, names);
                bool success = true;
                foreach (string line in arrCsvFieldValues)
                {
                    List<string> values = ParseCSV.ParseLine(line, ',');
                    if (values == null || values.Count != names.Count)
                    {
                        success = false;
                        continue;
                    }
                    string id = recordId(values[0]);
                    List<string> row = rows.Find(r => recordId(r[0]) == id);
                    if (row != null && add)
                    {
                        success = false;
                        continue;
                    }
                    if (row == null)
                    {
                        row = new List<string>();
                        rows.Add(row);
                    }
                    while (row.Count < header.Count)
                        row.Add("");
                    for (int i = 0; i < values.Count && i < columns.Length; i++)
                        row[columns[i]] = values[i];
                    row[0] = id;
                }
                Save(address, table, header, rows);
                return success;
            }
        }

        /// <summary> Removes the records of these RecordIDs; false when one is not held. </summary>
        public static bool Delete(string address, string table, string emptyHeader, string[] recordIDs,
            Func<string, string> recordId)
        {
            lock (sync)
            {
                List<string> header;
                List<List<string>> rows;
                if (!Load(address, table, emptyHeader, out header, out rows))
                    return false;

                bool success = true;
                foreach (string r in recordIDs)
                {
                    string id = recordId(r);
                    success &= rows.RemoveAll(row => recordId(row[0]) == id) > 0;
                }
                Save(address, table, header, rows);
                return success;
            }
        }

        static bool Load(string address, string table, string emptyHeader, out List<string> header, out List<List<string>> rows)
        {
            header = null;
            rows = null;
            string text = Read(address, table, emptyHeader);
            if (text == null)
                return false;
            rows = ParseCSV.ParseText(text);
            header = rows[0];
            rows.RemoveAt(0);
            return true;
        }

        /// <summary> The table's column of each name (by name, a repeated name to its next column); new names are added. </summary>
        static int[] Columns(List<string> header, List<string> names)
        {
            int[] columns = new int[names.Count];
            bool[] taken = new bool[header.Count + names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                int c = 0;
                while (c < header.Count && (taken[c] || header[c] != names[i]))
                    c++;
                if (c == header.Count)
                    header.Add(names[i]);
                taken[c] = true;
                columns[i] = c;
            }
            return columns;
        }

        static void Save(string address, string table, List<string> header, List<List<string>> rows)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(CsvLine(header));
            foreach (List<string> row in rows)
                sb.Append(CsvLine(row));
            File.WriteAllText(TablePath(address, table), sb.ToString());
        }

        static string CsvLine(List<string> values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                string v = values[i] ?? "";
                if (i > 0)
                    sb.Append(',');
                sb.Append(v.IndexOf(',') >= 0 || v.IndexOf('"') >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
            }
            return sb.Append("\r\n").ToString();
        }
    }
}
