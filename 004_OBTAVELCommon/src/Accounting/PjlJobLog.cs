/*
 * Imports a printer's job accounting log into the PjlJobLog table and keeps per-user usage and
 * last-print times current. SavePJLLog walks the records produced by the base class's
 * EnumPjlJobLogs. For PSV version 3.8 and later it first resolves each record's directory user.
 * SaveSinglePJLLogInDB then writes the row and the usage figures in one transaction, and
 * afterwards moves the user's LastPrinting forward. Add2Schema registers the table and its indexes
 * with a schema object.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class PjlJobLog : PjlJobLogBase 
    {
        /// <summary>
        /// Holds one user's identity and job end time. bScanFileFound is not set by the
        /// constructor, so it starts as false.
        /// </summary>
        public class JobLog
        {
            public int iDirUserID;
            public DateTime dtJobEndTime;
            public string strUserName;
            public string strDomainName;
            public bool bScanFileFound;
            public JobLog(int DirUserID, DateTime JobEndTime, string UserName, string DomainName)
            {
                iDirUserID = DirUserID;
                dtJobEndTime = JobEndTime;
                strUserName = UserName;
                strDomainName = DomainName;
            }
        }

        /// <summary>
        /// A batch of PJL queries sent as one string; each command ends in CRLF.
        /// </summary>
        const string sPjlInfo =
                "@PJL ECHO TEST\r\n@PJL INFO ID\r\n@PJL DINQUIRE PRINTERSERIALNUMBER\r\n@PJL DINQUIRE OKIJOBACCOUNTSYSTEM\r\n@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n@PJL DINQUIRE OKIPAGECOUNT\r\n";
        const string sPjlOkiJobLog = "@PJL OKIJOBACCOUNTLOGUPLOAD LOGNUM=ALL";

        /// <summary>
        /// Declares the P_ID/LOGID/StartTime index as unique (true), so the same log entry from the
        /// same printer cannot be stored twice. Any table already in dTables under the same name is
        /// replaced.
        /// </summary>
        public static void Add2Schema(DbSchema dbs)
        {
            DbTable dbt = GetSchemaTable();
            dbt.AddIndex("P_IDLogIDStartTime", true, new List<string> { "P_ID", "LOGID", "StartTime" });
            dbt.AddIndex("DateTime", false);
            dbs.dTables[dbt.name] = dbt;
        }

        /// <summary>
        /// iUserID stays 0 below version 3.8, and SaveSinglePJLLogInDB then returns before touching
        /// DirUser.
        /// </summary>
        public static void SavePJLLog(int iP_id, string strJobLogs, string strDomainName, List<string> lstUserIDs, int iEngineCount, double dDeviceOffset, string idForSystemAccounts)
        {
            int iUserID;
            foreach (PJLJobLogForDB dRecord2Import in EnumPjlJobLogs(iP_id, strJobLogs, lstUserIDs, iEngineCount, dDeviceOffset))
            {
                iUserID = 0;
                if (PsvConfig.PsvVersion >= "3.8")
                {
                    iUserID = GetDirUserID(iP_id, strDomainName, dRecord2Import.sAccountIDInPjlLog, dRecord2Import.sUserIDInPjlLog, idForSystemAccounts);
                    // lstInsert is passed to Insert as a flat list, so each column is appended as
                    // a name followed by its value.
                    dRecord2Import.lstInsert.Add("DirUserID");
                    dRecord2Import.lstInsert.Add(iUserID);
                    dRecord2Import.lstInsert.Add("AccountID");
                    dRecord2Import.lstInsert.Add(dRecord2Import.sAccountIDInPjlLog);
                }
                SaveSinglePJLLogInDB(dRecord2Import.dParsedPJL, dRecord2Import.dPagesAndSheetsCount, dRecord2Import.bScanJob, iUserID, dRecord2Import.dtEndTimeOfPrint, dRecord2Import.lstInsert);
            }
        }


        private static void SaveSinglePJLLogInDB(Dictionary<string, string> d, Dictionary<string, int> dPagesAndSheetsCount, bool bScanJob, int iUserID, DateTime dtEndTimeOfPrint, List<object> lo)
        {
            // An empty insert list skips the database write, but the LastPrinting update below
            // still runs.
            if (lo.Count > 0)
            {
                using (PsvDatabase psvDb = EditionOption.Current.GetPsvDatabase())
                {
                    try
                    {
                        psvDb.BeginTransaction();
                        psvDb.Insert("PjlJobLog", lo.ToArray()).Exec();

                        if (PsvConfig.PsvVersion > "3.7")
                        {
                            var pagesMono = dPagesAndSheetsCount.ContainsKey("PAGEDETAIL|COLOR NUMPAGE") ? dPagesAndSheetsCount["PAGEDETAIL|COLOR NUMPAGE"] : 0;
                            var pagesColor = dPagesAndSheetsCount.ContainsKey("PAGEDETAIL|MONO NUMPAGE") ? dPagesAndSheetsCount["PAGEDETAIL|MONO NUMPAGE"] : 0;
                            int pagesscan = 0;
                            // Scan pages count only when SCANPAGEPRINTINFO contains "NO PRINT" in
                            // any case. With COLORSCANPAGES "3" and GRAYSCALESCANPAGES "2" that
                            // gives 5. A missing or unparsable value counts as 0.
                            if (bScanJob)
                            {
                                int colorscans = 0;
                                int nocolorscans = 0;
                                if (d.ContainsKey("SCANPAGEPRINTINFO") && d["SCANPAGEPRINTINFO"].IndexOf("NO PRINT", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                {
                                    if (d.ContainsKey("COLORSCANPAGES"))
                                        int.TryParse(d["COLORSCANPAGES"], out colorscans);
                                    if (d.ContainsKey("GRAYSCALESCANPAGES"))
                                        int.TryParse(d["GRAYSCALESCANPAGES"], out nocolorscans);
                                }
                                pagesscan = nocolorscans + colorscans;
                            }
                            // Usage is stamped with the current time, not the job's end time.
                            DirUserUsage.Add(psvDb, iUserID, DateTime.Now, pagesMono, pagesColor, pagesscan);
                        }
                        psvDb.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        // Any failure rolls back both the log row and the usage entry. The
                        // exception is not rethrown, so the caller moves on to the next record.
                        psvDb.RollbackTransaction();
                    }
                }
            }

            if (PsvConfig.PsvVersion < "3.8") return;
            using (PsvDatabase psvDb = EditionOption.Current.GetPsvDatabase())
            {
                // If no DirUser row matches, MinValue makes any real end time count as newer.
                DateTime dtLastPrinting = DateTime.MinValue;
                if (psvDb.DotSql.Select.Fld("LastPrinting").From.Tbl("DirUser").Where.Fld("ID").EQ.Val(iUserID).Read())
                {
                    dtLastPrinting = psvDb.ReadDt("LastPrinting");
                }
                if (dtEndTimeOfPrint > dtLastPrinting)
                {
                    psvDb.DotSql.Update.Tbl("DirUser").Set.Fld("LastPrinting").EQ.Val(dtEndTimeOfPrint).Where.Fld("ID").EQ.Val(iUserID).Exec();
                }
            }
        }

        private static int GetDirUserID(int iP_ID, string strDomainName, string strDeviceUserID, string sUserIDInPjlLog, string idForSystemAccounts)
        {
            int iUserID = 0;
            string strUserName = strDomainName + @"\" + sUserIDInPjlLog;
            DirUser.UserAccountType type = DirUser.UserAccountType.Standard;
            if (sUserIDInPjlLog.ContainsInv(PjlJobLogBase.aPjlSystemUsers))
            {
                if (idForSystemAccounts != null && int.TryParse(idForSystemAccounts, out iUserID))
                    return iUserID;
                else
                    type = DirUser.UserAccountType.System;
            }
            if (!string.IsNullOrEmpty(strDeviceUserID))
            {
                using (var psvDb = EditionOption.Current.GetPsvDatabase())
                {
                    var oPrinterDirUser = PrinterDirUser.Load(psvDb, iP_ID, strDeviceUserID, type, strUserName);
                    iUserID = oPrinterDirUser.DirUserId;
                }
            }
            else
                iUserID = DirUser.Load(strUserName, type, true).ID;
            return iUserID;
        }
    }
}
