/*
 * Copies every row linked to one printer id from five tables into a single gzipped XML file in the
 * backup folder, then deletes those rows, and later reads such files back. Archiving and deleting
 * share one table-to-column list: rows are written in list order and deleted in reverse order. The
 * static readers scan every archive file in the folder. One path rebuilds printer objects with
 * their VarVal values and caches them in a shared static dictionary that GetPrinter consults. The
 * other streams VarLog rows, filtered by key, as VarLogInt values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml;
using PSVCore;
using PSVCore.Archive;

namespace OBTAVEL.Common.Data
{
    /// <summary>
    /// Archives printers to gzipped XML files and deletes them from the database.
    /// Defines IEnumerable<VarLogInt> from those archive files.
    /// </summary>
    public class ArchiveAndDeletePrinters : PsvCoreBase
    {
        private const string prefix = "Archive";
        private const string extension = ".xml.gz";
        /// <summary>
        /// Set only by GetArchivedDeletedPrinters, which replaces it whole on each call, and read
        /// by GetPrinter; it is static, so all instances share it.
        /// </summary>
        public static Dictionary<int, PSVPrinter> _dArchived;

        public ArchiveAndDeletePrinters(PsvCoreBase.wDelegate w)
        {
            wEvent += w;
        }

        public static string BackupFolder
        {
            // Built from PsvConfig.TargetDirectory on every access; the writer, the file
            // enumerator and the reader all resolve file names against it.
            get { return PsvConfig.TargetDirectory + @"\backup"; }
        }

        /// <summary>
        /// This method archives and delete a printer.
        /// </summary>
        public void ArchiveAndDeletePrinter(PSVPrinter p, PsvDatabase pdb)
        {
            // The archive is written before anything is deleted, so if writing throws, no rows are
            // removed and Status is left unchanged.
            var aTable2Id = ListTable2Id();
            ArchivePrinter(pdb, p.P_ID, aTable2Id);
            DeletePrinter(pdb, p.P_ID, aTable2Id);
            p.Status = 1;
        }

        private List<KeyValuePair<string, string>> ListTable2Id()
        {
            // Each pair is a table name and the column holding the printer id; VarLog and
            // VarLogMemo key on a column named Printer rather than P_ID.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Printer", "P_ID"),
                new KeyValuePair<string, string>("PrinterGroup", "P_ID"),
                new KeyValuePair<string, string>("VarVal", "P_ID"),
                new KeyValuePair<string, string>("VarLog", "Printer"),
                new KeyValuePair<string, string>("VarLogMemo", "Printer")
            };
        }

        private void ArchivePrinter(PsvDatabase pdb, int p_id, List<KeyValuePair<string, string>> aTable2Id)
        {
            w("<p>Archive Printer with ID=" + p_id);
            // All five tables go into this one document, with one element per row named after its
            // table.
            var xd = XmlUtil.NewXmlDocument("PrintSuperVision");
            for (var i = 0; i < aTable2Id.Count; i++)
                ArchiveFromTable(pdb, xd, aTable2Id[i].Key, aTable2Id[i].Value, p_id);

            // Produces names like Archive_42_<yyyyMMdd-HHmmss>.xml.gz. The timestamp has
            // one-second resolution, so a second archive of the same printer within that second
            // overwrites the first.
            var filename = BackupFolder + "\\" + prefix + "_" + p_id + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                + extension;

            File.WriteAllBytes(filename, GzipUtil.Gzip(xd.OuterXml));

            w("<p>Saved to: " + filename);
        }


        private void ArchiveFromTable(PsvDatabase pdb, XmlDocument xd, string tableName, string fieldName, int id)
        {
            var n = 0;
            var rdr = pdb.DotSql.Select.All
                .From.Tbl(tableName).Where.Fld(fieldName).EQ.Int(id).GetReader();
            while (rdr.Read())
            {
                var xe = XmlUtil.AddElement(xd, tableName);
                for (var iField = 0; iField < rdr.FieldCount; iField++)
                    if (!rdr.IsDBNull(iField))
                    {
                        var fldName = rdr.GetName(iField);
                        var sType = rdr.GetFieldType(iField);
                        string sValue;
                        // Only int and DateTime columns are converted explicitly; every other
                        // column type is read with GetString. Dates use a round-trip format with
                        // seven fractional digits and no offset, which DateTime.TryParse in
                        // ReadVarLogs accepts.
                        if (sType == typeof (int)) sValue = rdr.GetInt32(iField).ToString();
                        else if (sType == typeof (DateTime)) sValue = rdr.GetDateTime(iField).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff");
                        else sValue = rdr.GetString(iField);
                        xe.SetAttribute(fldName, sValue);
                    }
                n++;
            }
            w("<br>Archived: " + tableName + " Records: " + n);
        }

        private void DeletePrinter(PsvDatabase pdb, int p_id, List<KeyValuePair<string, string>> aTable2Id)
        {
            w("<p>Deleting Printer with ID=" + p_id);
            // Walking the list backwards deletes VarLogMemo, VarLog, VarVal and PrinterGroup rows
            // first and the Printer row last.
            for (var i = aTable2Id.Count - 1; i >= 0; i--)
                DeleteFromTable(pdb, aTable2Id[i].Key, aTable2Id[i].Value, p_id);
        }

        private void DeleteFromTable(PsvDatabase pdb, string tableName, string fieldName, int id)
        {
            var n = pdb.DotSql.Delete
                .Tbl(tableName).Where.Fld(fieldName).EQ.Int(id).Exec();
            w("<br>Deleted: " + tableName + " Records: " + n);
        }

        /// <summary>
        /// Lazy; the pattern matches the prefix and extension ArchivePrinter uses. GetFiles throws
        /// if the backup folder does not exist.
        /// </summary>
        public static IEnumerable<FileInfo> EnumArchiveFiles()
        {
            var di = new DirectoryInfo(BackupFolder);
// ReSharper disable once LocalizableElement
            foreach (var fi in di.GetFiles("Archive*.xml.gz"))
                yield return fi;
        }

        /// <summary>
        /// Expects a bare file name relative to BackupFolder, such as the FileInfo.Name values from
        /// EnumArchiveFiles.
        /// </summary>
        public static XmlDocument GetArchivedXml(string filename)
        {
            var ba = File.ReadAllBytes(BackupFolder + "\\" + filename);
            var archived = GzipUtil.UnGzip(ba);
            var xd = new XmlDocument();
            xd.LoadXml(archived);
            return xd;
        }

        public static XmlElement GetPrinterElement(XmlDocument xd)
        {
            // Returns the first Printer element in the document, or null when there is none.
            return (XmlElement)xd.SelectSingleNode("//Printer");
        }

        /// <summary>
        /// converts a comma separated list to a dictionary
        /// </summary>
        /// <param name="csv">comma separated list of strings</param>
        /// <returns>dictionary of keys found in the CSV string</returns>
        public static SortedDictionary<string, int> Csv2Dict(string csv)
        {
            // Used as a set, and every value is 1. For example, "3,7,3" gives the keys "3" and
            // "7". Items are not trimmed, so "3, 7" gives " 7". A null or empty csv gives an empty
            // set, which filters out every VarLog row.
            var d = new SortedDictionary<string, int>();
            if (!string.IsNullOrEmpty(csv))
                foreach (var s in csv.Split(','))
                    d[s] = 1;
            return d;
        }


        public static IEnumerable<VarLogInt> ReadVarLogs(XmlDocument xd, SortedDictionary<string, int> sdKeys)
        {
            var n = xd.SelectNodes("//VarLog");
            foreach (XmlNode v in n)
            {
                var ve = (XmlElement)v;
                var key = ve.GetAttribute("Key");
                // Only rows whose Key text exactly matches an entry in sdKeys pass.
                if (key == null || !sdKeys.ContainsKey(key)) continue;
                var SPrinter = ve.GetAttribute("Printer");
                var SDateTime = ve.GetAttribute("DateTime");
                var SValue = ve.GetAttribute("Value");
                int ip, ik, iv;
                DateTime dt;
                // A row is silently dropped if any of printer, key, time or value fails to parse,
                // so VarLog rows with non-integer values never appear.
                if (!int.TryParse(SPrinter, out ip) 
                    || !int.TryParse(key, out ik) 
                    || !DateTime.TryParse(SDateTime, out dt)
                    || !int.TryParse(SValue, out iv))
                    continue;
                var vli = new VarLogInt
                {
                    printer = ip,
                    key = ik,
                    t = DateTimeUtil.DT2Secs(dt),
                    value = iv
                };
                yield return vli;
            }
        }

        public static IEnumerable<VarLogInt> ReadVarLogs(string csvKeys)
        {
            TraceUtil.LogMessage("ArchiveAndDeletePritner.ReadVarLogs("+ csvKeys +")");
            foreach (var fi in EnumArchiveFiles())
            {
                // Each file is loaded whole and read only when the caller enumerates this far.
                // Results from all files are concatenated in file enumeration order.
                var xd = GetArchivedXml(fi.Name);
                var sdKeys = Csv2Dict(csvKeys);
                foreach (var vli in ReadVarLogs(xd, sdKeys))
                    yield return vli;
            }
        }

        public static Dictionary<int, PSVPrinter> GetArchivedDeletedPrinters()
        {
            var dArchived = new Dictionary<int, PSVPrinter>();
            // Each file is handled in its own TraceUtil.TryLog call.
            foreach (var fi in EnumArchiveFiles()) 
                TraceUtil.TryLog(() =>
                {
                    var xd = GetArchivedXml(fi.Name);
                    var xp = GetPrinterElement(xd);
                    if (xp != null)
                    {
                        var p = new PSVPrinter
                        {
                            P_ID = int.Parse(xp.GetAttribute("P_ID")),
                            Address = xp.GetAttribute("Address"),
                            Model = xp.GetAttribute("Model"),
                            MACaddress = xp.GetAttribute("MACaddress"),
                            SerialNumber = xp.GetAttribute("SerialNumber"),
                            Protocol = xp.GetAttribute("Protocol"),
                            Name = xp.GetAttribute("Name"),
                            Location = xp.GetAttribute("Location"),
                            Status = int.Parse(xp.GetAttribute("Status")),
                        };
                        // A printer archived more than once keeps the entry from whichever file is
                        // enumerated last.
                        dArchived[p.P_ID] = p;
                        
                        // Load VarVal into VarV
                        foreach (XmlElement xml in xd.SelectNodes("//VarVal"))
                        {
                            var key = xml.GetAttribute("Key");
                            var date = xml.GetAttribute("DT");
                            var value = xml.GetAttribute("Value");
                            // Unlike ReadVarLogs, this uses Parse, which throws on bad data. That
                            // stops the rest of this file's VarVal rows, but the printer already
                            // stored above stays in the dictionary with partial values.
                            var devType = int.Parse(key);
                            var dtLog = DateTime.Parse(date);
                            p.SetVarV(devType, value, dtLog);
                        }
                    }
                });
            // The shared cache is replaced even when no printers were found.
            _dArchived = dArchived;
            return dArchived;
        }


        public static PSVPrinter GetPrinter(int p_id)
        {
            // Returns null for an unknown id, and for every id until GetArchivedDeletedPrinters
            // has run.
            if (_dArchived != null && _dArchived.ContainsKey(p_id))
                return _dArchived[p_id];
            return null;
        }
    }
}
