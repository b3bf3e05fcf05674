/*
 * Moves printer-monitoring table data from a sending site to a receiving site and merges it there.
 * On the sending side, SendToDataService asks ExportDataXml for XML messages of rows newer than
 * the per-table date marks saved in configuration. Each message is compressed, signed and posted
 * over HTTP or email, and the loop repeats while a message reports that it hit the size cap,
 * saving the advanced marks after each accepted post. On the receiving side, RetrieveData reads
 * the posted Base64 text, and ImportDataXml decompresses it, registers the sender through
 * DataMapping and RemoteSite, rewrites the sender's IDs to local ones, and inserts or updates each
 * row. The static tables below (export order, date columns, site columns and master-detail links)
 * drive export, import and ClearAllDataForRemoteSite together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using System.Text;
using System.Collections.Specialized;

using nsoftware.IPWorks;
using PSVCore;

namespace OBTAVEL.Common
{
    public class DataServiceUtil
    {
        /// <summary> Printer.Protocol values: a locally attached (PJL) printer, an IP or a DNS address. </summary>
        public const string PROTOCOL_PJL = "PJL";
        public const string PROTOCOL_IP = "IP";
        public const string PROTOCOL_DNS = "DNS";

        /// <summary>
        /// Root folder for posted-data logs, and also an on/off switch. RetrieveData decompresses,
        /// and LogPost writes, only when this folder exists. LogPost creates per-day subfolders
        /// beneath it but never the folder itself.
        /// </summary>
        private static string sFolder = @"c:\tmp\psvagent\";

        private static bool bSkipStatusData = true;
        /// <summary>
        /// Maps each table to the comma-separated date columns used as change marks for incremental
        /// export. GetDSBForExportData filters and orders on these columns, and ExportDataXml
        /// tracks their running maximum. The keys also decide which tables MaxVals reads from saved
        /// XML and which element names ImportDataXml treats as rows, so a table missing here is
        /// neither exported nor imported.
        /// </summary>
        private static SortedDictionary<string, string> dTable2Index = new SortedDictionary<string, string>()
        {
            {"Printer", "LastUpdate"},
            {"VarVal", "DT"},
            {"VarLog", "DateTime"},
            {"VarValMemo", "DT"},
            {"VarLogMemo", "DateTime"},
            {"PrinterGroup", "LastUpdate"},
            {"DirUser", "LastSync,LastEdit,LastPrinting"},
            {"AgentSite", "LatestDataPosted"},
            {"PrintQueue", "LastUpdate"},
            {"WinJobLog", "DateTime"},
            {"PjlJobLog", "DateTime"},
            {"PrinterDirUser", "LastReceived,LastSync"},
            {"PrinterDirUserLog", "Received"},
            {"PrinterSyncLog", "Started"},
            {"JobLogUser", "LastUpdate"},
            {"B6300JobLog", "EndTime"},
            {"DevJobLog", "Retrieved" }
        };

        /// <summary>
        /// Tables that carry a remote-site column, keyed to that column's name. Export keeps only
        /// rows where the column is 0 or null, ClearAllDataForRemoteSite deletes by it, and
        /// GetListOfMasterTableValues finds master IDs through it. Detail tables without the column
        /// reach it through dDetailsTables.
        /// </summary>
        private static SortedDictionary<string, string> dTable2RS_ID = new SortedDictionary<string, string>()
        {
            {"Printer", "RS_ID"},
            {"DirUser", "RS_ID"},
            {"AgentSite", "RS_ID"},
            {"PrintQueue", "RS_ID"},
            {"PrinterDirUser", "RS_ID"},
            {"JobLogUser", "RS_ID"},
        };

        /// <summary>
        /// Export order. Each table follows every table that the importer maps its ID columns
        /// through, for example DirUser before PjlJobLog and PrinterDirUser before
        /// PrinterDirUserLog. This way master rows reach the receiver before the rows that point at
        /// them. When a message hits the size cap, the tables after the current one wait for the
        /// next message.
        /// </summary>
        private static List<string> aTables = new List<string>() {
        "Printer",
        "VarVal",
        "VarLog",
        "VarValMemo",
        "VarLogMemo",
        "PrinterGroup",
        "DirUser",
        "AgentSite",
        "PrintQueue",
        "WinJobLog",
        "PjlJobLog",
        "PrinterDirUser",
        "PrinterDirUserLog",
        "PrinterSyncLog",
        "JobLogUser",
        "B6300JobLog",
        "DevJobLog"
        };

        /// <summary>
        /// Maps each detail table to the link used to find its site: detail column, master table
        /// and master column. For example, VarLog joins on VarLog.Printer = Printer.P_ID, and
        /// WinJobLog joins on WinJobLog.AgentSite = AgentSite.ID. The export query uses the link to
        /// apply the master's site filter, and ClearAllDataForRemoteSite uses it to delete detail
        /// rows before their masters.
        /// </summary>
        private static Dictionary<string, MasterDetail> dDetailsTables = new Dictionary<string, MasterDetail>() {
        {"VarVal", new MasterDetail("VarVal", "P_ID", "Printer", "P_ID")}, 
        {"VarLog", new MasterDetail("VarLog", "Printer", "Printer", "P_ID")}, 
        {"VarValMemo", new MasterDetail("VarValMemo", "P_ID", "Printer", "P_ID")}, 
        {"VarLogMemo", new MasterDetail("VarLogMemo", "Printer", "Printer", "P_ID")}, 
        {"PrinterGroup", new MasterDetail("PrinterGroup", "P_ID", "Printer", "P_ID")}, 
        {"WinJobLog", new MasterDetail("WinJobLog", "AgentSite", "AgentSite", "ID")}, 
        {"PjlJobLog", new MasterDetail("PjlJobLog", "P_ID", "Printer", "P_ID")}, 
        {"PrinterDirUserLog", new MasterDetail("PrinterDirUserLog", "IID", "PrinterDirUser", "IID")}, 
        {"PrinterSyncLog", new MasterDetail("PrinterSyncLog", "P_ID", "Printer", "P_ID")}, 
        {"B6300JobLog", new MasterDetail("B6300JobLog", "P_ID", "Printer", "P_ID")}, 
        {"DevJobLog", new MasterDetail("DevJobLog", "P_ID", "Printer", "P_ID")}, 
        };

        /// <summary>
        /// Receives a posted body. The raw Base64 text always comes back through strCompressedData.
        /// The decompressed XML is produced and logged only when bUncompress is set or the log
        /// folder exists; otherwise the return value is an empty string.
        /// </summary>
        public static string RetrieveData(HttpRequest Request, out string strCompressedData, bool bUncompress)
        {
            string contentType = Request.ContentType;
            strCompressedData = PostedData(Request);

            string sData = string.Empty;
            if (bUncompress || Directory.Exists(sFolder))
            { 
                sData = ZipUtil.GzDecompressBase64Utf8(strCompressedData); 
            
                // Local requests are logged under the name localhost, and others under the client
                // host name, which becomes part of the log file name.
                if (!Request.IsLocal)
                {
                    LogPost(sData, Request.UserHostName);
                }
                else
                {
                    LogPost(sData, "localhost");
                }
            }
            return sData;
        }

        /// <summary>
        /// Writes sData to a file in a per-day folder under sFolder, and does nothing when sFolder
        /// is absent. The file name joins the time to the second with sType and .xml. StreamWriter
        /// replaces any existing file of that name, so two posts with the same sType in the same
        /// second leave only the later one.
        /// </summary>
        public static void LogPost(string sData, string sType)
        {
            if (!Directory.Exists(sFolder))
            {
                return;
            }
            string sDayFolder = sFolder + DateTime.Now.ToString("yyyy-MM-dd");
            if (!Directory.Exists(sDayFolder))
            {
                Directory.CreateDirectory(sDayFolder);
            }
            string sFileName = DateTime.Now.ToString("yyyyMMdd_hhmmss_") + sType + ".xml";
            using (StreamWriter sw = new StreamWriter(sDayFolder + "\\" + sFileName))
            {
                sw.Write(sData);
            }
        }

        /// <summary>
        /// Reads the whole request body into one buffer sized from the stream length, then decodes
        /// it as ASCII. PostData sends GzCompressUtf8Base64 output, which is Base64 text, so ASCII
        /// decoding keeps every character. Any byte above 127 would decode as a question mark.
        /// </summary>
        public static string PostedData(HttpRequest Request)
        {
            Stream stream = Request.InputStream;
            // Convert.ToInt32 throws OverflowException for a body longer than int.MaxValue bytes.
            int iLength = Convert.ToInt32(stream.Length);
            byte[] bytes = new byte[iLength];
            stream.Read(bytes, 0, iLength);
            ASCIIEncoding encoding = new ASCIIEncoding();
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Base for classes that query the database. The connection is created on the first use of
        /// pdb and disposed only if it was created, so an instance that never queries opens
        /// nothing. Methods in this file that open their own connection with GetPsvDatabase in a
        /// using block do not share it.
        /// </summary>
        public class PsvBase : IDisposable
        {
            private PSVCore.ObtavelDatabase _pdb;
            protected PsvDatabase pdb
            {
                get
                {
                    if (_pdb == null)
                    { 
                        _pdb = PSVCore.EditionOption.Current.GetPsvDatabase(); 
                    }
                    return _pdb;
                }
            }
            public void Dispose()
            {
                if (_pdb != null)
                {
                    _pdb.Dispose();
                }
            }
        }

        /// <summary>
        /// Holds the receiving side's view of one sending site during an import: the local RS_ID
        /// and name set by SetSite, plus one TableMapping per table whose rows are matched by
        /// remote ID. SetSite must run before any lookup, because the mappings are null until then
        /// and iRS_ID is part of every query.
        /// </summary>
        public class DataMapping : PsvBase
        {
            public string strSiteName;
            public int iRS_ID;
            public TableMapping tmPrinter;
            public TableMapping tmDirUser;
            public TableMapping tmAgentSite;
            public TableMapping tmPrintQueue;
            public TableMapping tmPrinterDirUser;
            public TableMapping tmJobLogUser;

            /// <summary>
            /// Resolves the RemoteSite row for the GUID, creating or renaming it if needed. It then
            /// rebuilds every TableMapping with that RS_ID, which also empties their ID caches.
            /// Validation failures from GetRemoteSiteID surface as exceptions rather than as a
            /// false result.
            /// </summary>
            public bool SetSite(string sSiteGUID, string sSiteName)
            {
                using (RemoteSite rs = new RemoteSite())
                {
                    iRS_ID = rs.GetRemoteSiteID(sSiteGUID, sSiteName);
                    strSiteName = sSiteName;

                    // Printer uses RP_ID as its remote ID column, PrinterDirUser uses R_IID, and
                    // the others use R_ID. The fourth argument names the site column that
                    // ProcessMappingRecord stamps on each imported row.
                    tmPrinter = new TableMapping("Printer", "P_ID", "RP_ID", "RS_ID", iRS_ID);
                    tmDirUser = new TableMapping("DirUser", "ID", "R_ID", "RS_ID", iRS_ID);
                    tmAgentSite = new TableMapping("AgentSite", "ID", "R_ID", "RS_ID", iRS_ID);
                    tmPrintQueue = new TableMapping("PrintQueue", "ID", "R_ID", "RS_ID", iRS_ID);
                    tmPrinterDirUser = new TableMapping("PrinterDirUser", "IID", "R_IID", "RS_ID", iRS_ID);
                    tmJobLogUser = new TableMapping("JobLogUser", "ID", "R_ID", "RS_ID", iRS_ID);
                }
                return true;
            }

            /// <summary>
            /// Cache of DirUser remote ID to local ID for this site. Only successful lookups are
            /// stored, so an ID not yet imported is queried again on each call.
            /// </summary>
            private SortedDictionary<int, int> dR_ID2ID = new SortedDictionary<int, int>();
            /// <summary>
            /// Looks up the local DirUser ID for a remote R_ID within iRS_ID, answering from
            /// dR_ID2ID when possible. Returns false with iID 0 when no row matches.
            /// </summary>
            public bool Map_ID(int iR_ID, out int iID)
            {
                if (dR_ID2ID.ContainsKey(iR_ID))
                {
                    iID = dR_ID2ID[iR_ID];
                    return true;
                }

                pdb.DotSql.Select.Fld("ID").From.Tbl("DirUser").Where.Fld("RS_ID").EQ.Int(iRS_ID).And.Fld("R_ID").EQ.Int(iR_ID).GetReader();
                if (pdb.Read())
                {
                    iID = pdb.ReadInt0("ID");
                    dR_ID2ID[iR_ID] = iID;
                    return true;
                }
                iID = 0;
                return false;
            }
            /// <summary>
            /// Maps a sender's row IDs in one table to local IDs. strRemoteID holds the sender's ID
            /// and strRemoteSiteID holds the site, so the pair (site = iRS_ID, remote = sender's
            /// ID) identifies the local row whose strLocalID is returned.
            /// </summary>
            public class TableMapping
            {
                public string strTableName;
                public string strLocalID;
                public string strRemoteID;
                public string strRemoteSiteID;
                public int iRS_ID;
                public SortedDictionary<string, DbField> dName2DbField;
                /// <summary>
                /// Cache that stores hits only, one per instance. Because SetSite builds new
                /// instances for each data element, the cache lasts for one message.
                /// </summary>
                private SortedDictionary<int, int> dRemoteID2LocalID = new SortedDictionary<int, int>();

                public TableMapping(string sTableName, string sLocalID, string sRemoteID, string sRemoteSiteID, int iRS_ID)
                {
                    strTableName = sTableName;
                    strLocalID = sLocalID;
                    strRemoteID = sRemoteID;
                    strRemoteSiteID = sRemoteSiteID;
                    this.iRS_ID = iRS_ID;
                }
                /// <summary>
                /// Example: for the Printer mapping of site 3 and remote ID 5, it runs SELECT P_ID
                /// FROM Printer WHERE RS_ID = 3 AND RP_ID = 5. A hit such as 120 is cached and
                /// returned. A miss gives false and 0, which ProcessMappingRecord reads as an
                /// insert. The caller's pdb is used, so the reader runs on the import's connection.
                /// </summary>
                public bool Map_ID(PsvDatabase pdb, int iRemoteID, out int iLocalID)
                {
                    if (dRemoteID2LocalID.ContainsKey(iRemoteID))
                    {
                        iLocalID = dRemoteID2LocalID[iRemoteID];
                        return true;
                    }
                    pdb.DotSql.Select.Fld(strLocalID).From.Tbl(strTableName).Where.Fld(strRemoteSiteID).EQ.Int(iRS_ID).And.Fld(strRemoteID).EQ.Int(iRemoteID).GetReader();
                    if (pdb.Read())
                    {
                        iLocalID = pdb.ReadInt0(strLocalID);
                        dRemoteID2LocalID[iRemoteID] = iLocalID;
                        return true;
                    }
                    iLocalID = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// Plain link between a detail table column and the master table column it points at; the
        /// instances live in dDetailsTables.
        /// </summary>
        public class MasterDetail
        {
            public string strDetailTableName;
            public string strDetailColumnName;

            public string strMasterTableName;
            public string strMasterColumnName;

            public MasterDetail(string strDetailTableName, string strDetailColumnName, string strMasterTable, string strMasterColumnName)
            {
                this.strDetailTableName = strDetailTableName;
                this.strDetailColumnName = strDetailColumnName;
                this.strMasterTableName = strMasterTable;
                this.strMasterColumnName = strMasterColumnName;
            }

        }
        /// <summary>
        /// Per-table high-water marks for incremental export, loaded from and written back to a
        /// single XML element whose attributes are table names. Values read from XML are DateTime,
        /// and values set through SetMaxVal are strings. MaxValsXml writes both in the same text
        /// form, so either kind round-trips through the next constructor.
        /// </summary>
        public class MaxVals
        {
            private Dictionary<string, object> dTable2MaxVal;
            /// <summary>
            /// Reads only attributes named after keys of dTable2Index, and only when
            /// DateTime.TryParse accepts their value; other attributes are dropped. Null, empty or
            /// malformed XML leaves the map empty, which GetDSBForExportData sees as no mark for
            /// every table.
            /// </summary>
            public MaxVals(string sMaxValXml, SortedDictionary<string, string> dTable2Index)
            {
                dTable2MaxVal = new Dictionary<string, object>();
                if (string.IsNullOrEmpty(sMaxValXml))
                {
                    return;
                }
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(sMaxValXml);
                    foreach (string sTable in dTable2Index.Keys)
                    {
                        if (xmlDoc.DocumentElement.HasAttribute(sTable))
                        {
                            string sValue = xmlDoc.DocumentElement.GetAttribute(sTable);
                            DateTime dtValue;
                            if (DateTime.TryParse(sValue, out dtValue))
                            {
                                dTable2MaxVal[sTable] = dtValue;
                            }
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Returns null for a table with no mark. GetDSBForExportData casts the result to
            /// DateTime?. The cast holds because it reads a table's mark before ExportDataXml calls
            /// SetMaxVal for that table in the same message, so it only ever sees parsed DateTime
            /// values.
            /// </summary>
            public object GetMaxVal(string sTable)
            {
                if (!dTable2MaxVal.ContainsKey(sTable))
                {
                    return null;
                }
                return dTable2MaxVal[sTable];
            }
            /// <summary>
            /// Stores the mark as text. ExportDataXml passes the same seven-digit format that
            /// MaxValsXml uses for DateTime values, so the saved XML looks the same either way.
            /// </summary>
            public void SetMaxVal(string sTable, string sValue)
            {
                dTable2MaxVal[sTable] = sValue;
            }
            /// <summary>
            /// Example: marks for Printer and VarVal give &lt;MaxVals Printer="..."
            /// VarVal="..."/&gt;, with each value in yyyy-MM-ddTHH:mm:ss.fffffff form. With no
            /// marks the result is &lt;MaxVals/&gt;.
            /// </summary>
            public string MaxValsXml()
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml("<MaxVals/>");
                foreach (KeyValuePair<string,object> kvp in dTable2MaxVal)
                {
                    xmlDoc.DocumentElement.SetAttribute(kvp.Key, kvp.Value is DateTime ? ((DateTime)kvp.Value).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff") : kvp.Value.ToString());
                }
                return xmlDoc.OuterXml;
            }
        }
        /// <summary>
        /// Finds or creates the top-level group row for a sending site and keeps its P_ID in the
        /// instance. ImportDataXml creates one instance per call, so later PrinterGroup rows in the
        /// same message reuse the cached ID without querying.
        /// </summary>
        public class PrinterGroup: PsvBase
        {
            public int iTopLevelGroup = 0;
            /// <summary>
            /// The group is a Printer row with Type 1, RS_ID equal to the site and RP_ID 0. When
            /// such a row exists, its Name is reset to strSiteName, so a renamed site renames its
            /// group. Otherwise a new row is inserted under the next P_ID.
            /// </summary>
            public int GetTopLevelGroupForSite(int iSiteID, string strSiteName)
            {
                // A value of 0 means not yet resolved. Once set, the cached value ignores later
                // arguments, so an instance must serve a single site.
                if (iTopLevelGroup != 0)
                {
                    return iTopLevelGroup;
                }
                
                if(pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where.Fld("Type").EQ.Val(1).And.Fld("RS_ID").EQ.Val(iSiteID).And.Fld("RP_ID").EQ.Val(0).Read())
                {
                    iTopLevelGroup = pdb.ReadInt0("P_ID");
                    pdb.DotSql.Update.Tbl("Printer").Set.Fld("Name").EQ.Val(strSiteName).Where.Fld("RS_ID").EQ.Val(iSiteID).And.Fld("RP_ID").EQ.Val(0).And.Fld("Type").EQ.Val(1).Exec();
                }
                else
                {
                    int iNewPID = pdb.GetNextID("Printer", "P_ID");
                    pdb.DotSql.Insert.Tbl("Printer").LP.Fld("P_ID").CM.Fld("Type").CM.Fld("RS_ID").CM.Fld("RP_ID").CM.Fld("Name").RP.Values.LP.Val(iNewPID).CM.Val(1).CM.Val(iSiteID).CM.Val(0).CM.Val(strSiteName).RP.Exec();
                    iTopLevelGroup = iNewPID;
                }
                return iTopLevelGroup;
            }
        }
        /// <summary>
        /// Registers sending sites in the RemoteSite table and keeps a static name cache shared by
        /// all instances.
        /// </summary>
        public class RemoteSite : PsvBase
        {
            public const string TableName = "RemoteSite";

            /// <summary>
            /// Returns an empty string when the site may send data, and a message otherwise. A name
            /// already used by a different GUID is rejected first. Then the row for this GUID, if
            /// any, supplies iRS_ID, the stored name and the status, and an Inactive status is
            /// rejected. iRS_ID stays 0 for an unknown GUID, which GetRemoteSiteID reads as a new
            /// site. Database errors are returned as their message rather than thrown.
            /// </summary>
            public string ValidateSite(string strSiteGuid, string strName, out int iRS_ID, out string strExistingSiteName)
            {
                string strError = string.Empty;
                strExistingSiteName = string.Empty;
                iRS_ID = 0;
                try
                {
                    if (pdb.DotSql.Select.All.From.Tbl("RemoteSite").Where.Fld("SiteGuid").NE.Val(strSiteGuid).And.Fld("Name").EQ.Val(strName).Read())
                    {
                        return "Site Name already exists for a different site. Resend data after changing Site Name";
                    }

                    int? Status;
                    if (pdb.DotSql.Select.Fld("Name").CM.Fld("RS_ID").CM.Fld("Status").From.Tbl("RemoteSite").Where.Fld("SiteGuid").EQ.Val(strSiteGuid).Read())
                    {
                        iRS_ID = pdb.ReadInt0("RS_ID");
                        strExistingSiteName = pdb.ReadStrE("Name");
                        Status = pdb.ReadIntN("Status");
                        if (Status == (int)(SiteStatus.Inactive) && Status != null)
                        {
                            strError += "Data Rejected. Site marked as Inactive at Receiver";
                        }
                    }
                }
                catch (Exception ex)
                {
                    strError += ex.Message;
                }
                return strError;
            }

            /// <summary>
            /// Maps RS_ID to site name. A null value records a site that was looked up and not
            /// found.
            /// </summary>
            private static SortedDictionary<int, string> dRS_ID2Name;
            /// <summary>
            /// Returns the RS_ID for the GUID and throws on any validation message. A known GUID
            /// with the same name returns at once and leaves the name cache as it is. A known GUID
            /// with a new name updates the row. An unknown GUID inserts a row under the next RS_ID.
            /// The last two cases also refresh the name cache.
            /// </summary>
            public int GetRemoteSiteID(string strSiteGuid, string strName)
            {
                int iRS_ID = 0;
                string strExistingSiteName = string.Empty;
                string strError = ValidateSite(strSiteGuid, strName, out iRS_ID, out strExistingSiteName);
                if (!string.IsNullOrEmpty(strError))
                {
                    throw new Exception(strError);
                }
                if (iRS_ID != 0)
                {
                    if (strName == strExistingSiteName)
                    {
                        return iRS_ID;
                    }

                    pdb.DotSql.Update.Tbl("RemoteSite").Set.Fld("Name").EQ.Val(strName).Where.Fld("RS_ID").EQ.Int(iRS_ID).Exec();
                }
                else
                {
                    iRS_ID = pdb.GetNextID("RemoteSite", "RS_ID");
                    pdb.DotSql.Insert.Tbl("RemoteSite").LP.Fld("RS_ID").CM.Fld("SiteGuid").CM.Fld("Name").RP.Values.LP.Val(iRS_ID).CM.Val(strSiteGuid).CM.Val(strName).RP.Exec();
                }
                SetName(iRS_ID, strName);
                return iRS_ID;
            }
            /// <summary>
            /// Stamps LastComm with the current local time, using its own short-lived connection
            /// rather than the lazy pdb.
            /// </summary>
            public void UpdateLastComm(int iRS_ID)
            {
                using (PsvDatabase pdb = PSVCore.EditionOption.Current.GetPsvDatabase())
                {
                    pdb.DotSql.Update.Tbl("RemoteSite").Set.Fld("LastComm").EQ.Val(DateTime.Now).Where.Fld("RS_ID").EQ.Val(iRS_ID).Exec();
                }
            }
            private void SetName(int iRS_ID, string sName)
            {
                if (dRS_ID2Name == null)
                {
                    dRS_ID2Name = new SortedDictionary<int, string>();
                }
                dRS_ID2Name[iRS_ID] = sName;
            }
            /// <summary>
            /// Looks up a site name, querying the database once per RS_ID on a cache miss. A
            /// missing row caches null, so later calls return null without querying until
            /// GetRemoteSiteID sets that ID's name.
            /// </summary>
            public static string GetName(int iRS_ID)
            {
                if (dRS_ID2Name == null)
                {
                    dRS_ID2Name = new SortedDictionary<int, string>();
                }
                // if site name cannot be found by the id, assume that remote site was deleted, but still sending data.
                if (!dRS_ID2Name.ContainsKey(iRS_ID))
                {
                    using (PsvDatabase pdb = PSVCore.EditionOption.Current.GetPsvDatabase())
                    {
                        pdb.DotSql.Select.Fld("Name").From.Tbl("RemoteSite").Where.Fld("RS_ID").EQ.Int(iRS_ID).GetReader();
                        dRS_ID2Name[iRS_ID] = pdb.Read() ? pdb.ReadStrE("Name") : null;
                    }
                }

                return dRS_ID2Name[iRS_ID];
            }
        }

        /// <summary>
        /// Drives the send side: it builds messages with ExportDataXml, posts them, and writes
        /// progress HTML to an optional HttpResponse.
        /// </summary>
        public class SendToDataService
        {
            HttpResponse Response;
            bool bXml = false;
            /// <summary>
            /// Forwarding needs both a local site name and a target URL in configuration; if either
            /// is empty, it returns false.
            /// </summary>
            public static bool CanDataBeForwarded()
            {
                if (string.IsNullOrEmpty(PsvConfig.LocalSiteName))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(PsvConfig.SiteDataForwardingURL))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Response may be null. In that case w writes nothing and ShowXml traces the XML
            /// instead.
            /// </summary>
            public SendToDataService(HttpResponse Response)
            {
                this.Response = Response;
            }
            /// <summary>
            /// Writes and flushes each fragment so a browser sees progress during long sends.
            /// </summary>
            private void w(string s)
            {
                if (Response == null) return;
                Response.Write(s);
                Response.Flush();
            }
            /// <summary>
            /// Incremental send, the same as SendData(false, ...).
            /// </summary>
            public void SendData(out string strError)
            {
                strError = string.Empty;
                SendData(false, out strError);
            }
            /// <summary>
            /// Sends messages until one reports that it fit under the size cap. Each pass exports
            /// rows past the saved marks and posts them. It throws on a reply that starts with
            /// ERROR; otherwise it saves the advanced marks to configuration, and the next pass
            /// reads them back as its starting point. A failure stops the loop with the marks of
            /// the last accepted message saved. The error then goes to strError, the response and
            /// the action log, not to the caller as an exception.
            /// </summary>
            public void SendData(bool bResendingAllData,out string strError)
            {
                strError = string.Empty;
                try
                {
                    using (PSVCore.ObtavelDatabase pdb = PSVCore.EditionOption.Current.GetPsvDatabase())
                    {
                        DateTime dt1 = DateTime.Now;
                        string strSiteName = OBTAVEL.Common.PsvConfig.LocalSiteName;
                        string strSiteGuid = OBTAVEL.Common.PsvConfig.SiteGuidForAgent;
                        NameValueCollection objCollection = new NameValueCollection(); //add site's name and guid in header
                        objCollection.Add("SiteGuid", strSiteGuid);
                        objCollection.Add("SiteName", strSiteName);

                        string sMaxValXml = string.Empty;
                        w("<hr>");
                        // Starts true so the loop runs at least once. PrepareData sets it to false
                        // when a message holds all remaining rows.
                        bool bTooLarge = true;
                        int iMessageCount = 1;
                        while (bTooLarge)
                        {
                            string sXml = PrepareData(pdb,bResendingAllData, iMessageCount, out bTooLarge, out sMaxValXml);
                            ShowXml("Data For Sending", sXml);

                            string sURL = PsvConfig.SiteDataForwardingURL;
                            // HTTP targets get the receiver page appended; mailto: targets are
                            // used as they are.
                            if (!IsEmailUrl(sURL))
                            {
                                sURL += "/Dataservice.aspx";
                            }
                            
                            TraceUtil.InstanceLogTrace("Data [" + iMessageCount + "] ready to be forwarded:" + sXml);
                            //POST this sXml
                            string sResult = PostData(sXml, sURL, objCollection);

                            TraceUtil.InstanceLogTrace("Response from Manager Site: " + sResult);
                            // A failed reply skips saving the marks for this message, so its rows
                            // are exported again on the next run.
                            if (sResult.StartsWith("ERROR"))
                            {
                                throw new Exception("Error occured in Data sync.<br/>" + sResult);
                            }

                            w("<hr>Response: " + sResult);
                            // Saving only after a successful post makes the next pass, or the next
                            // run, start after the rows just delivered.
                            PsvConfig.Save(PSVCore.DDK.DataLastTimeMsgIdSent, sMaxValXml); //store last time updated value
                            iMessageCount++;
                        }
                        w("<hr>Total time: " + DateTime.Now.Subtract(dt1));
                    }
                }
                catch (Exception ex)
                {
                    w("<br/>Error: " + ex.Message);
                    strError = "Error in Sending Data: " + ex.Message;
                    PSVDB.LogAction(DateTime.Now, (int)ActionType.OtherActivity, (int)ResultStatus.Error, strError);
                }
            }
            /// <summary>
            /// Compresses the XML to Base64 gzip text and signs that text. It then sends it either
            /// as an email attachment or as an HTTP POST carrying the site GUID, name and signature
            /// as headers. The return value is the reply text. objCollection is shared across
            /// passes, and its indexer replaces the DigSig1 entry each time rather than adding a
            /// second one.
            /// </summary>
            private string PostData(string sData, string sURL, NameValueCollection objCollection)
            {
                string sCompData = ZipUtil.GzCompressUtf8Base64(sData);
                // Timeout in seconds, as the progress line shows.
                int timeout = 600;
                w("<br>Sending data to server (timeout = " + timeout + "s)");
                w("<br> length of compressed data:" + sCompData.Length);

                //create signature of compressed data and add it to header
                string signature = DigitalSignature.DigSig1(sCompData);
                objCollection["DigSig1"] = signature;

                if (IsEmailUrl(sURL))
                {
                    return SendEmail(sURL, sCompData, "Data Update", signature);
                }

                return PSVCore.Web.HTTPUtil.PostData(sURL, "text/custom", sCompData, timeout, objCollection, PsvConfig.ProxyConfig);
            }
            public static bool IsEmailUrl(string sURL)
            {
                // Case-insensitive prefix test; null returns false.
                return (sURL != null && sURL.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase));
            }
            /// <summary>
            /// Sends the compressed data as a text/custom attachment to the address after the
            /// mailto: prefix, with the local site name and GUID in the subject and body. A null
            /// status from SendEmailStatus maps to OK. Any status text or exception becomes ERROR:
            /// followed by the text, which matches the prefix check in SendData.
            /// </summary>
            public static string SendEmail(string sURL, string sCompData, string emailText, string sDigSignature)
            {
                try
                {
                    string sToAddress = sURL.Substring("mailto:".Length);
                    string sSubject = "PSV Data from " + OBTAVEL.Common.PsvConfig.LocalSiteName;
                    emailText += "\r\nSite Name: " + OBTAVEL.Common.PsvConfig.LocalSiteName + "\r\n" +
                                 "Site GUID: " + OBTAVEL.Common.PsvConfig.SiteGuidForAgent + "\r\n";
                    OBTAVEL.Common.Email email = new Email(sToAddress, sSubject, emailText, Email.MailType.Text);
                    email.AddAttachment("Data_" + DateTimeUtil.NowDateTimeName(), sCompData,"text/custom");
                    string sStatus = email.SendEmailStatus();
                    return sStatus == null ? "OK" : "ERROR: " + sStatus;
                }
                catch (Exception ex)
                {
                    return "ERROR: " + ex.Message;
                }
            }
            /// <summary>
            /// Sends a compressed minimal XML document through the same email path, without a
            /// signature, so the mail settings can be checked without exporting data.
            /// </summary>
            public static string SendTestEmail(string sURL)
            {
                string sTestXml = PSVCore.XmlUtil.NewXmlDocument("test").OuterXml; //a simple xml document with root = test
                string sCompData = PSVCore.ZipUtil.GzCompressUtf8Base64(sTestXml);
                return SendEmail(sURL, sCompData, "Test", null);
            }

            /// <summary>
            /// Writes the export into a memory stream as UTF-8 without a byte order mark and
            /// returns it as a string. The stream is passed to ExportDataXml so it can measure the
            /// message size as rows are flushed. Closing the writer flushes the last bytes, and
            /// ToArray still works after the stream is closed.
            /// </summary>
            private string PrepareData(PSVCore.ObtavelDatabase pdb, bool bResendingAllData, int iMessageCount, out bool bTooLarge, out string sMaxValXml)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding(false));
                    ExportDataXml(pdb, xw, bResendingAllData, iMessageCount, ms,out bTooLarge, out sMaxValXml);
                    xw.Close();
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            /// <summary>
            /// With no response, the XML goes to the trace log. Otherwise only the title and length
            /// are written, unless bXml is set.
            /// </summary>
            private void ShowXml(string title, string sxml)
            {
                if (Response == null)
                {
                    TraceUtil.InstanceLogTrace(sxml);
                }
                if (bXml)
                {
                    Response.ContentType = "text/xml";
                    w(sxml);
                }
                else
                {
                    w(title + "<p>");
                    w("XML Lenth = " + (sxml == null ? 0 : sxml.Length));
                }
            }

        }

        /// <summary>
        /// Writes one message. It has a data root with the export time, message number, the first
        /// message's resend flag, site name and GUID, then one element per row with the row's
        /// columns as attributes, then a LastPacket element. Tables are read in aTables order from
        /// the saved marks, and the running maximum of each table's index columns becomes its new
        /// mark. Once the stream passes the size cap, the current row is left out, the table's mark
        /// stops at the last row written and the remaining tables are skipped. sMaxValsXml returns
        /// the updated marks for the caller to save.
        /// </summary>
        public static void ExportDataXml(PsvDatabase pdb, XmlTextWriter xw, bool bResendingAllData, int iMessageCount, MemoryStream ms, out bool bTooLarge, out string sMaxValsXml)
        {
            // Size cap in bytes of the UTF-8 stream, compared with ms.Length. The check runs
            // before a row is written, so a message can end somewhat above this size.
            int iMaxMessageLength = 1000000;
                bTooLarge = false;
                DbSchema schema = Psv4Schema.LoadSchemaCSharp(pdb.DBType);
                xw.WriteStartDocument();
                xw.WriteStartElement("data");
                xw.WriteAttributeString("Exported", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
                xw.WriteAttributeString("MessageCount", iMessageCount.ToString());
                // The importer reads this flag only on message 1, where a true value clears the
                // site's earlier data before the rows are merged.
                if (iMessageCount == 1) //send for first message only
                {
                    xw.WriteAttributeString("ResendingAllData", bResendingAllData.ToString());
                }

                string sSiteName = PsvConfig.LocalSiteName;
                if (!string.IsNullOrEmpty(sSiteName))
                {
                    xw.WriteAttributeString("SiteName", sSiteName);
                }
                xw.WriteAttributeString("SiteGUID", PsvConfig.SiteGuidForAgent);
                // A full resend starts message 1 with no marks, so every table is read from the
                // start. Later messages read the marks that SendData saved after the previous one,
                // which is how the sequence advances.
                sMaxValsXml = (bResendingAllData && iMessageCount == 1) ? string.Empty : PsvConfig.Read(PSVCore.DDK.DataLastTimeMsgIdSent);
                MaxVals mv = new MaxVals(sMaxValsXml, dTable2Index);
                PSVCore.Testing.Trace("Creating Message " + iMessageCount + " MsxVals Value " + sMaxValsXml);
                foreach (string sTable in aTables)
                {
                    // Tables absent from the database schema are skipped.
                    DbTable dbt = schema.GetTable(sTable);

                    List<string> lstIndexColumns;

                    if (dbt != null)
                    {
                        //limit rows, requried for large data
                        DotSqlBuilder dsb = GetDSBForExportData(dbt, pdb, mv, sTable, out lstIndexColumns);
                        if (dsb != null)
                        {
                            dsb.GetReader();

                            // Running maximum over this table's index columns for the rows written
                            // so far. It starts null, so the first row's first index value is
                            // taken as is, even when that value is null.
                            DateTime? dtmMaxVal = null;
                            while (pdb.Read())
                            {
                                // With status data excluded, VarVal and VarLog rows whose Key is a
                                // status key are dropped before they can move the mark.
                                if (!PsvConfig.IncludeStatus)
                                {
                                    if (string.Compare(sTable, "varval", StringComparison.InvariantCultureIgnoreCase) == 0
                                        || string.Compare(sTable, "varlog", StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        int iStatusKey = pdb.ReadInt0("Key");
                                        if (PSVPrinter.IsStatusKey(iStatusKey))
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // The same filter for address keys when addresses are excluded.
                                // Printer address columns are handled field by field below.
                                if (!PsvConfig.IncludeAddresses)
                                {
                                    if (string.Compare(sTable, "varval", StringComparison.InvariantCultureIgnoreCase) == 0
                                        || string.Compare(sTable, "varlog", StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        int iAddressKey = pdb.ReadInt0("Key");
                                        if (PSVPrinter.IsAddressKey(iAddressKey))
                                        {
                                            continue;
                                        }
                                    }
                                }
                                //avoid large records. Limit the size of the loop. Will be enough to ensure that export data doesn't go above iMaxMessageLength in a single export
                                foreach (string sColumn in lstIndexColumns) //apply on all columns requried for update
                                {
                                    // Example: with the mark at 10:00 and a row whose DT is 10:05,
                                    // the value passes the comparison. If the stream is already
                                    // past the cap, the loop stops here without writing the row;
                                    // otherwise the mark moves to 10:05.
                                    DateTime? dtValue = pdb.ReadDtn(sColumn);
                                    // Once a mark exists, a null value or one not newer than the
                                    // mark neither moves it nor triggers the size check.
                                    if (dtmMaxVal != null)
                                    {
                                        if (dtValue == null)
                                        {
                                            continue;
                                        }
                                        DateTime? dtCurrent = dtValue; DateTime? dtPrevious = dtmMaxVal;
                                        if (!(dtCurrent > dtPrevious))
                                        {
                                            continue;
                                        }
                                    }
                                    // The size check is made only on the first index column,
                                    // before that column moves the mark. A row cut here therefore
                                    // leaves the mark at the last row actually written.
                                    if (ms != null && ms.Length > iMaxMessageLength && sColumn == lstIndexColumns[0])
                                    {
                                        bTooLarge = true;
                                        break;
                                    }
                                    dtmMaxVal = dtValue; //reset Max Dt value
                                }
                                if (bTooLarge)
                                {
                                    break;
                                }

                                // The element name is the table name, which ImportDataXml looks up
                                // in dTable2Index.
                                xw.WriteStartElement(sTable);

                                foreach (DbField fld in dbt.Fields)
                                {
                                    if (!PsvConfig.IncludeAddresses
                                        && string.Compare(sTable, "Printer", StringComparison.InvariantCultureIgnoreCase) == 0
                                        && (string.Compare(fld.name, "Address", StringComparison.InvariantCultureIgnoreCase) == 0
                                        || string.Compare(fld.name, "IPaddres", StringComparison.InvariantCultureIgnoreCase) == 0))
                                    {
                                        continue; //when exporting configuration, skip printer addresses
                                    }

                                    // Null values are left out as attributes; the importer turns a
                                    // missing attribute back into null.
                                    string strValue = null; ;
                                    // Dates use a seven-digit fraction so that DateTime.Parse on
                                    // the receiver restores the full tick value.
                                    if (fld.type == DType.DateTime)
                                    {
                                        DateTime? dt = pdb.ReadDtn(fld.name);
                                        if (dt != null)
                                            strValue = ((DateTime)dt).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff");
                                    }
                                    else if (fld.type == DType.Bin)
                                    {
                                        // Binary columns are carried as the UTF-16 reading of
                                        // their bytes; the importer reverses this with
                                        // Encoding.Unicode.GetBytes.
                                        object o = pdb.ReadObjN(fld.name);
                                        if (o != null)
                                        {
                                            byte[] bytes = (byte[])o;
                                            strValue = Encoding.Unicode.GetString(bytes);
                                        }
                                    }
                                    else
                                    { 
                                        strValue = pdb.ReadStrN(fld.name); 
                                    }
                                    if (strValue != null)
                                    {
                                        xw.WriteAttributeString(fld.name, strValue);
                                    }
                                }
                                xw.WriteEndElement();
                                // Line break between rows; the importer's reader skips whitespace,
                                // so it has no effect there.
                                xw.WriteString("\r\n");
                                // Flushing after each row pushes the writer's buffer into ms, so
                                // ms.Length counts every row written and the size check sees the
                                // true size.
                                xw.Flush();
                            }
                            //record last sync value
                            if (dtmMaxVal != null)
                            {
                                // Stored as text in the same format MaxValsXml uses for parsed
                                // dates. A table with no rows written keeps the mark it started
                                // with.
                                mv.SetMaxVal(sTable, ((DateTime)dtmMaxVal).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
                            }
                            if (bTooLarge)
                            {
                                break;
                            }
                        }
                    }
                }
                // LastPacket is True only when every table finished; the importer logs completion
                // only for that message.
                bool bLast = !bTooLarge;
                xw.WriteStartElement("LastPacket");
                xw.WriteAttributeString("value", bLast.ToString());
                xw.WriteEndElement();
                xw.WriteEndElement();
                // Because mv started from the saved XML, the result also carries forward the marks
                // of tables not reached in this message.
                sMaxValsXml = mv.MaxValsXml();
                PSVCore.Testing.Trace("End of Message " + iMessageCount + " MaxVals value " + sMaxValsXml);
        }
        
        /// <summary>
        /// Decompresses one message and merges its rows into the local database, returning the
        /// number of XML elements read. The data root comes first; it registers the sender and
        /// fills dm, whose mappings the row handlers use. Each row is parsed into typed values by
        /// schema and passed to its table handler, which rewrites IDs and chooses insert or update.
        /// The row is then written with parameters. Handler and write failures are logged and the
        /// row is skipped; any other exception ends the import and is logged with the site name.
        /// </summary>
        public static int ImportDataXml(PsvDatabase pdb, string strCompressedData)
        {
            TraceUtil.InstanceLogTrace("ImportDataXml called");
            bool bLastPacket = false;
            string sData = ZipUtil.GzDecompressBase64Utf8(strCompressedData);
            int iCount = 0;
            using (StringReader sr = new StringReader(sData))
            {
                XmlTextReader xr = new XmlTextReader(sr);
                // DTDs are refused, so a message containing one throws and ends the import through
                // the outer handler.
                xr.DtdProcessing = DtdProcessing.Prohibit;
                // Skipping whitespace drops the line breaks that ExportDataXml writes between
                // rows.
                xr.WhitespaceHandling = WhitespaceHandling.None; 
                DateTime dt1 = DateTime.Now;
                DbSchema schema = Psv4Schema.LoadSchemaCSharp(pdb.DBType);
                string sCurTable = null;
                SortedDictionary<string, DbField> dName2DbField = null;
                DataMapping dm = new DataMapping();

                // This flag stays false, so a message carrying this site's own GUID is always
                // refused.
                bool bAllowForSameSite = false;

                // One instance per import, so the top-level group lookup is shared by all
                // PrinterGroup rows.
                PrinterGroup objPrinterGroup = new PrinterGroup();
                #region Processing Messages
                try
                {
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element)
                        {
                            // Counts every element, including the root and LastPacket, not just
                            // imported rows.
                            iCount++;
                            string sTable = xr.Name;
                            #region First Message processing
                            if (sTable.Equals("data"))
                            {
                                string sSiteGUID = xr.GetAttribute("SiteGUID");
                                string sSiteName = xr.GetAttribute("SiteName");
                                if (sSiteGUID == PsvConfig.SiteGuidForAgent && !bAllowForSameSite)
                                {
                                    throw new Exception("Data cannot be imported from same site.");
                                }
                                if (!dm.SetSite(sSiteGUID, sSiteName))
                                {
                                    throw new Exception("Site GUID or Name missing.");
                                }

                                string sMessageCount = xr.GetAttribute("MessageCount");
                                TraceUtil.InstanceLogTrace("ImportDataXml Message read " + sMessageCount);
                                string sResendingAllData = xr.GetAttribute("ResendingAllData");
                                // Message 1 logs the start. When the resend flag parses as true,
                                // it also deletes everything previously imported from this site
                                // before any row of the message is merged. A missing or unparsable
                                // flag means no clearing.
                                if (!string.IsNullOrEmpty(sMessageCount) && (sMessageCount.Trim() == "1"))
                                {
                                    string sLogMessage = "Import data started, for data received from " + sSiteName;
                                    PSVDB.LogAction(DateTime.Now, (int)ActionType.OtherActivity, (int)ResultStatus.Info, sLogMessage);
                                    if (!string.IsNullOrEmpty(sResendingAllData))
                                    {
                                        bool bResendingAllData = false;
                                        bool.TryParse(sResendingAllData, out bResendingAllData);

                                        if (bResendingAllData)
                                        {
                                            // Runs on its own connection. SetSite has just rebuilt
                                            // the TableMapping caches, so no cached local IDs
                                            // survive the delete.
                                            ClearAllDataForRemoteSite(dm.iRS_ID);
                                        }
                                    }
                                }
                            }
                            
                            //last message contains bool value, that whether data is full or not
                            if (sTable.Equals("LastPacket"))
                            {
                                string sValue = xr.GetAttribute("value");
                                // An unparsable value leaves bLastPacket false.
                                bool.TryParse(sValue, out bLastPacket);
                            }
                        #endregion
                         
                            // Only element names listed in dTable2Index are rows; data and
                            // LastPacket fall through here.
                            if (dTable2Index.ContainsKey(sTable))
                            {
                                DbTable dbt = schema.GetTable(sTable);
                                // Rows of one table arrive together, so the name-to-field map is
                                // rebuilt only when the table changes. The handlers use it to find
                                // ID fields by name.
                                if (sTable != sCurTable)
                                {
                                    dName2DbField = new SortedDictionary<string, DbField>();
                                    foreach (DbField fld in dbt.Fields)
                                    {
                                        dName2DbField[fld.name] = fld;
                                    }
                                    sCurTable = sTable;
                                }

                                //Read all the fields into a dictionary of fields and their values and also parse values based on datatype
                                Dictionary<DbField, object> dValue = new Dictionary<DbField, object>();
                                // Every schema field gets an entry, null when its attribute is
                                // missing, so an update also sets absent columns to null. Dates
                                // and ints are parsed here, and a bad value throws into the outer
                                // handler, ending the import. Other types stay strings until the
                                // parameters are built.
                                foreach (DbField fld in dbt.Fields)
                                {
                                    string sValue = xr.GetAttribute(fld.name);
                                    if (sValue != null)
                                    {
                                        if (fld.type == DType.DateTime)
                                        {
                                            dValue[fld] = DateTime.Parse(sValue);
                                        }
                                        else if (fld.type == DType.Int)
                                        {
                                            dValue[fld] = int.Parse(sValue);
                                        }
                                        else
                                        {
                                            dValue[fld] = sValue;
                                        }
                                    }
                                    else
                                    {
                                        dValue[fld] = null;
                                    }
                                }

                                // A handler sets this to false when a matching local row exists,
                                // after adding that row's key to sp's WHERE clause.
                                bool bInsert = true;

                                //Construct parameters required for POSTing data into DB
                                PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams(sTable);
                                // A handler that returns false has already logged its error, and
                                // the row is skipped.
                                bool bProcess = true;

                                if (sTable == "Printer")
                                {
                                    bProcess = ProcessMappingRecord(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "VarVal")
                                {
                                    bProcess = ProcessVarVal(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "VarLog")
                                {
                                    bProcess = ProcessVarLog(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "DirUser")
                                {
                                    bProcess = ProcessMappingRecord(dm.tmDirUser, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PrinterGroup")
                                {
                                    bProcess = ProcessPrinterGroup(dm, dName2DbField, pdb, dValue, sp, objPrinterGroup, out bInsert);
                                }
                                else if (sTable == "AgentSite")
                                {
                                    bProcess = ProcessMappingRecord(dm.tmAgentSite, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PrintQueue")
                                {
                                    bProcess = ProcessPrintQueue(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "WinJobLog")
                                {
                                    bProcess = ProcessWinJobLog(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PjlJobLog")
                                {
                                    bProcess = ProcessPjlJobLog(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PrinterDirUser")
                                {
                                    bProcess = ProcessPrinterDirUser(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PrinterDirUserLog")
                                {
                                    bProcess = ProcessPrinterDirUserLog(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "PrinterSyncLog")
                                {
                                    bProcess = ProcessPrinterSyncLog(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "VarValMemo")
                                {
                                    bProcess = ProcessVarValMemo(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "VarLogMemo")
                                {
                                    bProcess = ProcessVarLogMemo(dm.tmPrinter, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "JobLogUser")
                                {
                                    bProcess = ProcessMappingRecord(dm.tmJobLogUser, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == "B6300JobLog")
                                {
                                    bProcess = ProcessB6300JobLog(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }
                                else if (sTable == OBTAVEL.Common.Accounting.DevJobLog.TableName)
                                {
                                    bProcess = ProcessDevJobLog(dm, dName2DbField, pdb, dValue, sp, out bInsert);
                                }

                                // Fields that a handler removed, usually the key of an update, are
                                // not written.
                                if (bProcess)
                                {
                                    //Construct params to be passed to PostSQL method of psvcore
                                    foreach (KeyValuePair<DbField, object> kvp in dValue)
                                    {
                                        //Restore column with null value to its defined DateType
                                        if (kvp.Key.type == DType.DateTime)
                                        {
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, kvp.Value, DType.DateTime));
                                        }
                                        else if (kvp.Key.type == DType.Int)
                                        {
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, kvp.Value, DType.Int));
                                        }
                                        else if (kvp.Key.type == DType.Long)
                                        {
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, kvp.Value, DType.Long));
                                        }
                                        else if (kvp.Key.type == DType.Bin)
                                        {
                                            // Binary text from ExportDataXml is turned back into
                                            // bytes with the same UTF-16 encoding; a null or empty
                                            // value becomes a null parameter.
                                            object val = null;
                                            if (!string.IsNullOrEmpty((string)kvp.Value))
                                            {
                                                val = System.Text.Encoding.Unicode.GetBytes((string)kvp.Value);
                                            }
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, val, DType.Bin));
                                        }
                                        else if (kvp.Key.type == DType.Bool)
                                        {
                                            // Bool values arrive as True or False text; null or
                                            // any unparsable value is written as false.
                                            bool b = false;
                                            bool.TryParse(Convert.ToString(kvp.Value), out b);
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, b , DType.Bool));
                                        }
                                        else
                                        {
                                            sp.lParams.Add(new PsvDatabase.SqlParams.Param(kvp.Key.name, kvp.Value, DType.String));
                                        }
                                    }
                                    int iRowsAffected = 0;

                                    try
                                    {
                                        // A failed insert or update is traced and the row skipped,
                                        // so one bad row does not end the message.
                                        iRowsAffected = bInsert ? pdb.ExecSqlInsertParams(sp) : pdb.ExecSqlUpdateParams(sp);
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceUtil.InstanceLogTrace("Insert " + bInsert.ToString() + " Table " + sTable + " " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                    // Logged only for the message that carried LastPacket True, and only when no
                    // exception ended the loop.
                    if (bLastPacket)
                    {
                        string sLogMessage = "Import data completed successfully, for data received from " + dm.strSiteName;
                        PSVDB.LogAction(DateTime.Now, (int)ActionType.OtherActivity, (int)ResultStatus.Info, sLogMessage);
                    }
                }
                #endregion
                catch (Exception ex)
                {
                    // dm.strSiteName is null when the failure happened before SetSite completed.
                    string sLogMessage = "Error while Importing data, for data received from " + dm.strSiteName + " ";
                    sLogMessage += ex.Message;
                    sLogMessage += ex.StackTrace;
                    PSVDB.LogAction(DateTime.Now, (int)ActionType.OtherActivity, (int)ResultStatus.Error, sLogMessage);
                }
                finally
                {
                    xr.Close();
                }
            }
            return iCount;
        }

        /// <summary>
        /// Deletes everything previously imported from one remote site. Detail rows go first and
        /// are matched through their master's IDs, because once the masters are deleted nothing is
        /// left to find them by. Then every table with a site column is cleared by RS_ID. Tables
        /// missing from the schema are skipped.
        /// </summary>
        public static void ClearAllDataForRemoteSite(int iRS_ID)
        {
            //Delete from detail table then from mastertable
            
            using (PsvDatabase pdb = PSVCore.EditionOption.Current.GetPsvDatabase())
            {
                DbSchema schema = Psv4Schema.LoadSchemaCSharp(pdb.DBType);
                Dictionary<string, string> dSql = new Dictionary<string, string>();
                foreach (KeyValuePair<string, MasterDetail> kvp in dDetailsTables) //detail table and detail column name
                {
                    DbTable dbt = schema.GetTable(kvp.Value.strDetailTableName);
                    if (dbt != null)
                    {
                        string strMasterTableIDs = string.Empty;
                        // Several detail tables share a master link; for example, VarVal,
                        // PjlJobLog and DevJobLog all use Printer.P_ID. The ID list is therefore
                        // fetched once per upper-cased MASTER.COLUMN key and reused.
                        string strKey = kvp.Value.strMasterTableName.ToUpper() + "." + kvp.Value.strMasterColumnName.ToUpper();
                        if (dSql.ContainsKey(strKey))
                        {
                            strMasterTableIDs = dSql[strKey];
                        }
                        else
                        {
                            //Get id for the given remote site id
                            strMasterTableIDs = GetListOfMasterTableValues(pdb, kvp.Value,iRS_ID);
                            dSql[strKey] = strMasterTableIDs;
                        }
                        // An empty list means the site has no master rows, and the delete is
                        // skipped.
                        if(!string.IsNullOrEmpty(strMasterTableIDs))
                        {
                            // Example: Printer IDs 12,15,40 for the site give DELETE FROM VarVal
                            // WHERE VarVal.P_ID IN (12,15,40). The list is inserted into the SQL
                            // text as it is.
                            pdb.DotSql.Delete.Tbl(kvp.Value.strDetailTableName).Where.Fld(kvp.Value.strDetailTableName, kvp.Value.strDetailColumnName).In.LP.AddSql(strMasterTableIDs).RP.Exec();
                        }
                    }
                }

                //Delete from all tables
                foreach (KeyValuePair<string, string> kvp in dTable2RS_ID) //table name and remote site column name
                {
                    DbTable dbt = schema.GetTable(kvp.Key);
                    if (dbt != null)
                    {
                        pdb.DotSql.Delete.Tbl(kvp.Key).Where.Fld(kvp.Value).EQ.Val(iRS_ID).Exec();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the master column values of the site's rows as a comma-separated list, for
        /// example 12,15,40. The result is an empty string when the master table has no site column
        /// or no rows match. Null values are skipped, and a separator is added only between values.
        /// </summary>
        private static string GetListOfMasterTableValues(PsvDatabase pdb, MasterDetail masterDetail, int iRS_ID)
        {
            string strMasterRemoteSiteCol = string.Empty;
            string strMasterTableIDs = string.Empty;
            if (!dTable2RS_ID.ContainsKey(masterDetail.strMasterTableName))
            {
                return strMasterTableIDs;
            }

            strMasterRemoteSiteCol = dTable2RS_ID[masterDetail.strMasterTableName];

            pdb.DotSql.Select.Fld(masterDetail.strMasterTableName, masterDetail.strMasterColumnName).As.Fld("master").From.Tbl(masterDetail.strMasterTableName).Where.Fld(strMasterRemoteSiteCol).EQ.Val(iRS_ID).GetReader();
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (pdb.Read())
            {
                object o = pdb.ReadObjN("master");
                if (o != null)
                {
                    if (i != 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(o.ToString());
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Log rows are always inserted, and only P_ID is rewritten. A P_ID whose printer has not
        /// been imported makes the row skipped with a logged error.
        /// </summary>
        private static bool ProcessPrinterSyncLog(DataMapping.TableMapping tmPrinter, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {
                if (!Map("P_ID", dValue, dName2DbField, tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Rewrites IID through the PrinterDirUser mapping, so that PrinterDirUser row must already
        /// be imported. The row is then always inserted.
        /// </summary>
        private static bool ProcessPrinterDirUserLog(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {
                if (!Map("IID", dValue, dName2DbField, dm.tmPrinterDirUser, pdb))
                {
                    throw new Exception("Error in Importing data, IID could not be maapped.");
                }
                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Rewrites P_ID and DirUserID first. Then it matches the row itself by its remote IID,
        /// updating the existing local copy or inserting one under a new IID.
        /// </summary>
        private static bool ProcessPrinterDirUser(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {

                if (!Map("P_ID", dValue, dName2DbField, dm.tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }

                if (!Map("DirUserID", dValue, dName2DbField, dm.tmDirUser, pdb))
                {
                    throw new Exception("Error in Importing data, DirUserID could not be maapped.");
                }
                return ProcessMappingRecord(dm.tmPrinterDirUser, dName2DbField, pdb, dValue, sp, out bInsert);
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Job log rows are always inserted after P_ID and DirUserID are rewritten. A null
        /// DirUserID is left null and accepted.
        /// </summary>
        private static bool ProcessPjlJobLog(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {
                if (!Map("P_ID", dValue, dName2DbField, dm.tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }

                if (!Map("DirUserID", dValue, dName2DbField, dm.tmDirUser, pdb))
                {
                    throw new Exception("Error in Importing data, DirUserID could not be maapped.");
                }

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// Same shape as ProcessPjlJobLog, but the user is mapped through JobLogUser by UserID.
        /// </summary>
        private static bool ProcessB6300JobLog(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {
                if (!Map("P_ID", dValue, dName2DbField, dm.tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }

                if (!Map("UserID", dValue, dName2DbField, dm.tmJobLogUser, pdb))
                {
                    throw new Exception("Error in Importing data, UserID could not be maapped.");
                }

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Same as ProcessB6300JobLog: P_ID through Printer and UserID through JobLogUser, always
        /// inserted.
        /// </summary>
        private static bool ProcessDevJobLog(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            try
            {
                if (!Map("P_ID", dValue, dName2DbField, dm.tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }

                if (!Map("UserID", dValue, dName2DbField, dm.tmJobLogUser, pdb))
                {
                    throw new Exception("Error in Importing data, UserID could not be maapped.");
                }

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// Replaces the sender's ID held in the named field with the local ID. A null value is left
        /// as is and counts as success; an ID with no local row returns false. The field name must
        /// exist in the schema map, or the dictionary lookup throws; the handlers catch and log
        /// that.
        /// </summary>
        private static bool Map(string strFieldName, Dictionary<DbField, object> dValue, SortedDictionary<string, DbField> dName2DbField, DataMapping.TableMapping tm, PsvDatabase pdb)
        {
            DbField fld = dName2DbField[strFieldName];
            // The value was parsed as int for Int columns, so the cast to int? holds; a string
            // value would throw here.
            int? iR_ID = (int?)dValue[fld];
            if (iR_ID != null)
            {
                int iID;
                if (!tm.Map_ID(pdb, (int)iR_ID, out iID))
                {
                    return false;
                }
                dValue[fld] = iID;
            }
            return true;
        }

        /// <summary>
        /// Rewrites AgentSite, User and PrinterQueue through their mappings and always inserts. The
        /// PrinterQueue field is mapped through the PrintQueue table.
        /// </summary>
        private static bool ProcessWinJobLog(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;
            try
            {

                if (!Map("AgentSite", dValue, dName2DbField, dm.tmAgentSite, pdb))
                {
                    throw new Exception("Error in Importing data, AgentSite could not be maapped.");
                }

                if (!Map("User", dValue, dName2DbField, dm.tmDirUser, pdb))
                {
                    throw new Exception("Error in Importing data, User could not be maapped.");
                }

                if (!Map("PrinterQueue", dValue, dName2DbField, dm.tmPrintQueue, pdb))
                {
                    throw new Exception("Error in Importing data, PrintQueue could not be maapped.");
                }
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps AgentSite and P_ID to local IDs, then matches the queue itself by its remote ID to
        /// choose update or insert.
        /// </summary>
        private static bool ProcessPrintQueue(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            DataMapping.TableMapping tm = dm.tmPrintQueue;
            bInsert = true;

            try
            {
                if (!Map("AgentSite", dValue, dName2DbField, dm.tmAgentSite, pdb))
                {
                    throw new Exception("Error in Importing data, AgentSite could not be maapped.");
                }

                if (!Map("P_ID", dValue, dName2DbField, dm.tmPrinter, pdb))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                return ProcessMappingRecord(tm, dName2DbField, pdb, dValue, sp, out bInsert);
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Handles group membership rows, where both P_ID and ParentP_ID are the sender's Printer
        /// IDs. A parent of 0 is attached to the site's top-level group, so each site's tree hangs
        /// under its own node. If the local pair already exists, the row becomes an update keyed on
        /// both columns; otherwise it is inserted with the mapped IDs. Null IDs make the int casts
        /// throw, which is logged and skips the row.
        /// </summary>
        private static bool ProcessPrinterGroup(DataMapping dm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, PrinterGroup objPrinterGroup, out bool bInsert)
        {
            bInsert = true;
            try
            {
                DbField fldP_ID = dName2DbField["P_ID"];
                DbField fldParent = dName2DbField["ParentP_ID"];
                int iR_GroupPID = (int)dValue[fldP_ID];
                int iR_ParentPID = (int)dValue[fldParent];

                DataMapping.TableMapping tm = dm.tmPrinter;
                int iGroupPID;
                if (!tm.Map_ID(pdb, iR_GroupPID, out iGroupPID))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }

                int iParentPID;
                if (iR_ParentPID == 0)
                {
                    iParentPID = objPrinterGroup.GetTopLevelGroupForSite(dm.iRS_ID,dm.strSiteName);
                }
                else
                {
                    if (!tm.Map_ID(pdb, iR_ParentPID, out iParentPID))
                    {
                        throw new Exception("Error in Importing data, ParentP_ID could not be maapped.");
                    }
                }

                if (pdb.DotSql.Select.All.From.Tbl("PrinterGroup").Where.Fld("ParentP_ID").EQ.Val(iParentPID).And.Fld("P_ID").EQ.Val(iGroupPID).Read())
                {
                    bInsert = false;
                    sp.WhereEq("ParentP_ID", iParentPID, DType.Int);
                    sp.WhereEq("P_ID", iGroupPID, DType.Int);
                    // The key columns are taken out of the values because they now sit in the
                    // WHERE clause and stay unchanged.
                    dValue.Remove(fldP_ID);
                    dValue.Remove(fldParent);
                }
                else
                {
                    dValue[fldP_ID] = iGroupPID;
                    dValue[fldParent] = iParentPID;
                }
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Matches a row to its local copy by the sender's ID and chooses insert or update. Example
        /// for Printer from site 3 with P_ID 5: with no local row where RS_ID is 3 and RP_ID is 5,
        /// the row is inserted under the next local P_ID, say 120. A later row with P_ID 5 finds
        /// 120 and becomes an update WHERE P_ID = 120. In both cases RP_ID is set to 5 and RS_ID to
        /// 3, which Map_ID and the export site filter rely on. A null ID throws: called directly
        /// from ImportDataXml this ends the import, while from a handler's try block it is logged
        /// and the row skipped.
        /// </summary>
        public static bool ProcessMappingRecord(DataServiceUtil.DataMapping.TableMapping tm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            bInsert = true;

            int iR_RecID = (int)dValue[dName2DbField[tm.strLocalID]];
            int iRecID;
            bInsert = (!tm.Map_ID(pdb, iR_RecID, out iRecID));
            if (bInsert)
            {
                iRecID = pdb.GetNextID(tm.strTableName,tm.strLocalID);
                dValue[dName2DbField[tm.strLocalID]] = iRecID;
            }
            else
            {
                sp.WhereEq(tm.strLocalID, iRecID, DType.Int);
                dValue.Remove(dName2DbField[tm.strLocalID]);
            }
            dValue[dName2DbField[tm.strRemoteID]] = iR_RecID;
            dValue[dName2DbField[tm.strRemoteSiteID]] = tm.iRS_ID;
            return true;
        }
        /// <summary>
        /// Keeps current-value rows one per printer and Key. P_ID is rewritten to the local
        /// printer; an existing row with that P_ID and Key is updated in place, otherwise the row
        /// is inserted. The P_ID cast sits before the try, so a null P_ID escapes to ImportDataXml
        /// and ends the import.
        /// </summary>
        public static bool ProcessVarVal(DataMapping.TableMapping tmPrinter, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            int iR_PrinterPID = (int)dValue[VarValLog.dfP_ID];
            bInsert = true;

            try
            {
                int iPrinterPID;
                if (!tmPrinter.Map_ID(pdb, iR_PrinterPID, out iPrinterPID))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                dValue[VarValLog.dfP_ID] = iPrinterPID;
                int iKey = (int)dValue[VarValLog.dfKey];
                if (pdb.DotSql.Select.All.From.Tbl("VarVal").Where.Fld("P_ID").EQ.Val(iPrinterPID).And.Fld("Key").EQ.Val(iKey).Read())
                {
                    bInsert = false;
                    sp.WhereEq("P_ID", iPrinterPID, DType.Int);
                    sp.WhereEq("Key", iKey, DType.Int);
                    dValue.Remove(VarValLog.dfP_ID);
                    dValue.Remove(VarValLog.dfKey);
                }

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

                return false;
            }
        
        }
        /// <summary>
        /// Memo log rows are always inserted after the Printer column is rewritten. The Printer
        /// cast before the try lets a null value end the import.
        /// </summary>
        public static bool ProcessVarLogMemo(DataMapping.TableMapping tm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            int iR_PrinterPID = (int)dValue[VarValLog.dfPrinter];
            bInsert = true;

            try
            {
                int iPrinterPID;
                if (!tm.Map_ID(pdb, iR_PrinterPID, out iPrinterPID))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                dValue[VarValLog.dfPrinter] = iPrinterPID;
                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

                return false;
            }
        }

        /// <summary>
        /// Same update-or-insert by P_ID and Key as ProcessVarVal, applied to VarValMemo.
        /// </summary>
        public static bool ProcessVarValMemo(DataMapping.TableMapping tmPrinter, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            int iR_PrinterPID = (int)dValue[VarValLog.dfP_ID];
            bInsert = true;

            try
            {
                int iPrinterPID;
                if (!tmPrinter.Map_ID(pdb, iR_PrinterPID, out iPrinterPID))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                dValue[VarValLog.dfP_ID] = iPrinterPID;
                int iKey = (int)dValue[VarValLog.dfKey];
                if (pdb.DotSql.Select.All.From.Tbl("VarValMemo").Where.Fld("P_ID").EQ.Val(iPrinterPID).And.Fld("Key").EQ.Val(iKey).Read())
                {
                    bInsert = false;
                    sp.WhereEq("P_ID", iPrinterPID, DType.Int);
                    sp.WhereEq("Key", iKey, DType.Int);
                    dValue.Remove(VarValLog.dfP_ID);
                    dValue.Remove(VarValLog.dfKey);
                }

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

                return false;
            }
        }

        /// <summary>
        /// History rows are always inserted, and only the Printer column is rewritten. As in
        /// ProcessVarVal, the cast before the try lets a null Printer value end the import.
        /// </summary>
        public static bool ProcessVarLog(DataMapping.TableMapping tm, SortedDictionary<string, DbField> dName2DbField, PsvDatabase pdb, Dictionary<DbField, object> dValue, PsvDatabase.SqlParams sp, out bool bInsert)
        {
            int iR_PrinterPID = (int)dValue[VarValLog.dfPrinter];
            bInsert = true;

            try
            {
                int iPrinterPID;
                if (!tm.Map_ID(pdb, iR_PrinterPID, out iPrinterPID))
                {
                    throw new Exception("Error in Importing data, P_ID could not be maapped.");
                }
                dValue[VarValLog.dfPrinter] = iPrinterPID;

                return true;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

                return false;
            }
        }
        
        /// <summary>
        /// Builds the export query for one table. It returns null for tables without index columns.
        /// A table whose mark is absent is exported in full, except on the BRAVERIA customer, where
        /// only the last 7 days are taken.
        /// </summary>
        private static DotSqlBuilder GetDSBForExportData(DbTable dbt, PsvDatabase pdb, MaxVals mv, string sTable, out List<string> lstIndexColumns)
        {
            // The index columns are returned alongside the builder, so ExportDataXml tracks the
            // mark over the same columns the query filters and sorts on.
            lstIndexColumns = new List<string>();
            if (dbt == null)
            {
                return null;
            }
            if (!dTable2Index.ContainsKey(sTable))
            {
                return null;
            }
            string strIndex = dTable2Index[sTable];
            foreach (string strColumn in strIndex.Split(','))
            {
                lstIndexColumns.Add(strColumn);
            }

            DotSqlBuilder dsb = null;
            // Holds the DateTime parsed from saved XML; MaxVals.GetMaxVal explains why the cast
            // holds.
            DateTime? dtmMaxVal = (DateTime?)mv.GetMaxVal(sTable);
            if (dtmMaxVal == null && PsvConfig.Customer == "BRAVERIA")
            {
                // The fallback window is measured from the current time, so each message computes
                // it afresh.
                dtmMaxVal = DateTime.Now.AddDays(-7);
            }
            {
                // Selecting sTable.* keeps the result to this table's columns even when the master
                // table is joined below.
                dsb = pdb.DotSql.Select.Fld(sTable, "*").From.Tbl(sTable);
                string strTable = sTable; //relation has something to do with remote site
                // Detail tables are joined to their master through a comma join and an equality in
                // WHERE, so the site filter can use the master's column. Example: VarVal gets FROM
                // VarVal, Printer WHERE VarVal.P_ID = Printer.P_ID.
                if (dDetailsTables.ContainsKey(sTable))
                {
                    MasterDetail md = dDetailsTables[sTable];
                    strTable = md.strMasterTableName;
                    dsb = dsb.CM.Tbl(strTable);
                    dsb = dsb.Util.AndWhere().Fld(sTable, md.strDetailColumnName).EQ.Fld(strTable, md.strMasterColumnName);
                }
                // Only rows whose site column is 0 or null are exported. This excludes rows the
                // importer stamped with a nonzero remote RS_ID, so data received from other sites
                // is not forwarded again.
                if (dTable2RS_ID.ContainsKey(strTable))
                {
                    string sRSID = dTable2RS_ID[strTable];
                    dsb = dsb.Util.AndWhere().LP.Fld(strTable, sRSID).EQ.Int(0).Or.Fld(strTable, sRSID).Is.Null.RP;
                }
                // Example for DirUser with mark m: AND (DirUser.LastSync > m OR DirUser.LastEdit >
                // m OR DirUser.LastPrinting > m). The table's single mark is compared against
                // every index column.
                if (dtmMaxVal != null && lstIndexColumns.Count > 0)
                {
                    dsb = dsb.Util.AndWhere().LP; //surround with ()
                    bool bFirst = true;
                    foreach (string sColumn in lstIndexColumns)
                    {
                        if (bFirst)
                        {
                            bFirst = false;
                        }
                        else
                        {
                            dsb = dsb.Or;
                        }
                        dsb = ((dsb.Fld(sTable, sColumn)).GT.Val(dtmMaxVal));
                        PSVCore.Testing.Trace("Table Name.columnName " + sTable + " " + sColumn);
                        PSVCore.Testing.Trace(dtmMaxVal.Value.ToString());
                    }
                    dsb = dsb.RP;//end with )
                }
                if (sTable == "PrinterGroup")
                {
                    //identify site, remove id = 0 records, they should be site rec
                    dsb = dsb.Util.AndWhere().Fld("ParentP_ID").GT.Val(0);
                }

                // Last update for correctness of data set, should be larger than last value, because printer does not set lastupdate
                // Order by is important. Dates should be sorted in correct order.
                bool bFirstOrderBy = true;
                // Sorting by the index columns delivers rows in mark order. The running maximum in
                // ExportDataXml can then stop at a row boundary, and the next message's
                // greater-than filter resumes after it.
                foreach (string sColumn in lstIndexColumns)
                {
                    if (bFirstOrderBy)
                    {
                        dsb = dsb.OrderBy;
                        bFirstOrderBy = false;
                    }
                    else
                    {
                        dsb = dsb.CM;
                    }
                    dsb = dsb.Fld(sTable, sColumn);
                }
                // The SQL text is built only for the trace output.
                string sSql = dsb.Sql;
                PSVCore.Testing.Trace(sSql);
            }
            return dsb;
        }

    }
}
