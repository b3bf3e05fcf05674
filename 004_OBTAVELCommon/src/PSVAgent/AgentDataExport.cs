/*
 * Adds rows written to the agent's job-log table since the last export to a given XmlDocument,
 * then records the newest timestamp seen so that the next call continues from there. The table and
 * its date column come from dTable2Index, the field list from the agent schema, and the bookmark
 * from agent config key 7001.
 */
using PSVCore;
using PSVCore.PSVAgent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace OBTAVEL.Common.PSVAgent
{
    public class AgentDataExport
    {
        /// <summary>
        /// Maps each exported table to the date column that selects new rows and advances the
        /// bookmark.
        /// </summary>
        static SortedDictionary<string, string> dTable2Index =
            new SortedDictionary<string, string>
            {
                {"PjlJobLog","DateTime"}
            };


        public static void ExportToXml(XmlDocument xd)
        {
            string path = PSVAgentConfig.Local.InstallLocation + "\\data\\psva.mdb";
            // With an Access database whose file is missing there is nothing to export, and the
            // XML is left unchanged.
            if (PsvDatabase.GetDbType(PSVAgentEditionOption.DbConnectionString) == PSVDBType.MsAccess && !File.Exists(path)) return;

            // for manual update script, this somehow uses the folder of dll, bin folder instead of the install location.
            DbSchema dbSchema = PSVAgent.Database.PSVAgentDBSchema.LoadSchemaCSharp(PSVCore.PSVDBType.MSACCESS);

            DateTime dtLastExport;
            string sLastExport = PSVAgentConfig.Local.Read(7001);
            // The bookmark is parsed leniently first, then with the exact format it is saved in,
            // which has seven fractional digits. An empty or unparsable value falls back to
            // DateTime.MinValue, which exports every row.
            if (string.IsNullOrEmpty(sLastExport)
                || (!DateTime.TryParse(sLastExport, out dtLastExport)
                    && !DateTime.TryParseExact(sLastExport, "yyyy-MM-dd'T'HH:mm:ss.fffffff"
                                        , null, DateTimeStyles.None, out dtLastExport))
            )
            {
                dtLastExport = DateTime.MinValue;
            }

            try
            {
                XmlElement xeAgentDB = xd.CreateElement("AgentDB");
                // The AgentDB element is attached before any reading, so a failure partway leaves
                // it holding the records added so far; the exception is only logged.
                xd.DocumentElement.AppendChild(xeAgentDB);

                using (PsvDatabase db = PSVCore.EditionOption.NewPsvDatabase())
                {
                    // loop over tables
                    foreach (KeyValuePair<string, string> kvp in dTable2Index)
                    {

                        string tblname = kvp.Key;
                        string colCurrentDT = kvp.Value;

                        {
                            // get new entries
                            DateTime dtLatestRecord = dtLastExport;

                            DbTable dbTable = dbSchema.GetTable(tblname);
                            if (dbTable == null) continue;


                            db.DotSql
                                .Select.All
                                .From.Tbl(tblname)
                                .Where.Fld(colCurrentDT).GT.Val(dtLastExport).GetReader();

                            while (db.Read())
                            {
                                DateTime dt = db.ReadDt(colCurrentDT);
                                // Tracks the maximum rather than the last row, since the query has
                                // no ordering.
                                dtLatestRecord = dt > dtLatestRecord ? dt : dtLatestRecord;

                                XmlElement xeRecord = xd.CreateElement(tblname);
                                xeAgentDB.AppendChild(xeRecord);
                                // for each field in the table schema
                                foreach (PSVCore.DbField field in dbTable.Fields)
                                {
                                    object o = db.ReadObjN(field.name);
                                    // Null fields are left out, so a missing attribute means a
                                    // null column.
                                    if (o != null)
                                    {
                                        string v = (field.type == DType.DateTime)
                                            ? ((DateTime)o).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff")
                                            : o.ToString();

                                        xeRecord.SetAttribute(field.name, v);
                                    }
                                }
                            }
                            // Saved even when no rows were read, which rewrites the previous
                            // bookmark; every entry in dTable2Index shares this one key.
                            PSVAgentConfig.Local.Save(7001, dtLatestRecord.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }

        }
    }
}
