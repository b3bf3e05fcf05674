/*
 * Pulls job logs from a printer over the Output Management web service and stores them as job log
 * rows. CollectLogsForOutputManagement reads the last saved registered time for the printer and
 * asks the device for logs after it. It records whether the password worked, parses the returned
 * XML into entries and hands them to AddLogsToDB. AddLogsToDB inserts each entry through
 * AddLogEntryToDB, which turns it into a DevJobLogEntry with BuildDataForDBUpdate, then saves the
 * newest registered time seen so the next run continues from there. All database work shares the
 * one database object opened in the collector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;


using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Common.Accounting
{
    internal class MB780JobLogs
    {
    }

    public class OutputManagementJobLogs
    {
        /// <summary>
        /// call webservice to collect logs for given printer
        /// </summary>
        /// <returns>count of JobLogs collected and added to database</returns>
        public static int CollectLogsForOutputManagement(PrinterDetails objDetails, out DateTime dtRetrieved, out string sLatestFromLogs, out Exception ex)
        {
            sLatestFromLogs = null;

            int numAdded = 0;
            string logs = null;
            OutputManagement2.OutputManagementFault.OutputManageFaultType faultType =
                OutputManagement2.OutputManagementFault.OutputManageFaultType.None;

            // An empty stored password falls back to the Output Management default password; the
            // trace records only which of the two was used, never the value.
            string password = objDetails.p.GetPassword();
            password = string.IsNullOrEmpty(password) ? OBTAVEL.Common.Models.OutputManagementDefaultPassword() : password;  //3.2.3

            TraceUtil.InstanceLogTrace(password == OBTAVEL.Common.Models.OutputManagementDefaultPassword()
                ? "CollectLogsForOutputManagement using default password"
                : "CollectLogsForOutputManagement not using default password");

            SortedDictionary<int, Dictionary<string, string>> dLogEntries = null;
            OutputManagementJobLogsInstance job = null;

            using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // get last time logs were collected. filter by that.
                int nLastRegTimeVarKey = OBTAVELVarKey.GetOrAddVarKey(pdb, "OutputManagement", "LastRegisteredTime");

                // apparently LstRegTime is a UTC-style time value and can easily be compared everywhere
                DateTime dtLastRegisteredTimeFromDb = DateTime.MinValue;

                // The stored value is a schema-format date string kept per printer under the
                // OutputManagement/LastRegisteredTime var key; an empty value leaves the MinValue
                // marker so the seven-day default below applies.
                string sLastRegtimeFromDb = objDetails.p.GetVarValValue(nLastRegTimeVarKey);
                if (!string.IsNullOrEmpty(sLastRegtimeFromDb))
                    dtLastRegisteredTimeFromDb = OutputManagement2.XmlData.SchemaDateToUtc(sLastRegtimeFromDb);

                TraceUtil.InstanceLogTrace("### OutputMan. " + objDetails.p.Address + " from dt: " + sLastRegtimeFromDb); //2.7.12_03 [7570]

                if (dtLastRegisteredTimeFromDb == DateTime.MinValue)
                    dtLastRegisteredTimeFromDb = DateTime.Now.AddDays(-7); //defaults to 7 days ago if there is no prev time from the db

                if (dtLastRegisteredTimeFromDb > DateTime.MinValue)
                {
                    // The filter starts one minute past the stored time so that the entry whose
                    // time was saved last run is not requested again; for example, a stored 10:15
                    // asks for logs from 10:16.
                    dtLastRegisteredTimeFromDb = dtLastRegisteredTimeFromDb.AddMinutes(1);
                    TraceUtil.InstanceLogTrace("### OutputMan. adjusted from dt: " + OutputManagement2.XmlData.FormatAsDateTimeSchema(dtLastRegisteredTimeFromDb)); //2.7.12_03 [7570]
                    // Login is always "admin" here, and the port is given explicitly as the same
                    // number the instance class uses by default.
                    job = new OutputManagementJobLogsInstance(objDetails.strIPAddress, "admin", password, 49629, dtLastRegisteredTimeFromDb);
                }
                else
                {
                    job = new OutputManagementJobLogsInstance(objDetails.strIPAddress, "admin", password);
                }

                TraceUtil.InstanceLogTrace("CollectLogsForOutputManagement for " + objDetails.strIPAddress + " from: " +
                    sLastRegtimeFromDb + " = " + DateTimeUtil.DateTimeStrT(dtLastRegisteredTimeFromDb));

                // GetLogs returns the fault type and exception instead of throwing, so the
                // password status below is saved even when collection fails.
                faultType = job.GetLogs(out logs, out ex);

                // A zero fault type counts as a working password, a login fault as a failed one,
                // and any other fault leaves the status uncertain.
                OBTAVELPrinter.PasswordStatuses passwordStatus = faultType == 0
                        ? OBTAVELPrinter.PasswordStatuses.PasswordWorked
                        : OutputManagement2.OutputManagementFault.IsLoginFault(faultType)
                            ? OBTAVELPrinter.PasswordStatuses.PasswordFailed
                            : OBTAVELPrinter.PasswordStatuses.NotSure;

                objDetails.p.SavePasswordStatus(pdb, passwordStatus, null);
                // dtRetrieved is taken after the request and is stamped on every stored entry and
                // on the saved registered time.
                dtRetrieved = DateTime.Now;

                if (!string.IsNullOrEmpty(logs))
                {
                    // Entries stay null when the device returns no logs, so AddLogsToDB is skipped
                    // and the stored registered time is unchanged.
                    dLogEntries = OutputManagement2.XmlData.ParseLogsXmlString(logs);

                    // 2.7.16_01 Log to Instance Debug file.
                    if (TraceUtil.InstanceLogEnabled)
                    {
                        // When instance logging is on, the raw XML is also written to a per-day
                        // folder, in a file named by address, current time and filter start,
                        // through TraceUtil.TryLog.
                        ObtavelCoreBase.NoArgDelegate dl = delegate ()
                        {
                            string strFileName = TraceUtil._InstanceLogTraceFolder + "\\" + DateTimeUtil.NowDateName() + "\\DevJobLogs_"
                                + objDetails.strIPAddress + "_" + DateTimeUtil.NowDateTimeName() + "_from_"
                                + DateTimeUtil.DateTimeName(dtLastRegisteredTimeFromDb) + ".xml";
                            File.WriteAllText(strFileName, logs);
                        };
                        PSVCore.TraceUtil.TryLog(dl);
                    }
                }

                //2.7.8_03 - only add if we got logs back.
                if (dLogEntries != null)
                 numAdded = OutputManagementJobLogs.AddLogsToDB(pdb, objDetails, dLogEntries, dtRetrieved, dtLastRegisteredTimeFromDb, out sLatestFromLogs);
            }

            // Returns only the count of rows actually inserted, not the number of entries
            // received.
            return numAdded;
        }


        /// <summary>
        /// add the data from the logs to the joblog table in the database
        /// update the db's RegisteredTime which is used to collect only later logs in subsequent collections
        /// </summary>
        private static int AddLogsToDB(ObtavelDatabase pdb, PrinterDetails objDetails, SortedDictionary<int, Dictionary<string, string>> dLogEntries,
            DateTime dtRetrieved, DateTime dtLastRegisteredTimeFromDb, out string sLatestFromLogs)
        {
            int total = 0;
            DateTime dtLatestRegisteredTimeFromLogs = DateTime.MinValue;
            sLatestFromLogs = null;

            int c = dLogEntries.Count;

            // Entries are visited in ascending key order because the dictionary is sorted.
            foreach (KeyValuePair<int, Dictionary<string, string>> val in dLogEntries)
            {
                // A rejected entry, such as one with no printed pages, is not counted, but its
                // registered time still moves the stored marker forward.
                if (AddLogEntryToDB(pdb, objDetails.p.P_ID, val.Value, dtRetrieved))
                {
                    TraceUtil.InstanceLogTrace("OutputMan: AddLogsToDB added log entry");
                    total++;
                }

                if (val.Value.ContainsKey("RegisteredTime"))
                {
                    string sRegTime = val.Value["RegisteredTime"];
                    DateTime dtRegTimeVal = OutputManagement2.XmlData.SchemaDateToUtc(sRegTime);

                    // Unparsable times give MinValue and are ignored; the latest time wins, so
                    // entries timed 09:00, 11:00 and 10:00 leave 11:00 and its original string.
                    if (dtRegTimeVal > DateTime.MinValue && dtRegTimeVal > dtLatestRegisteredTimeFromLogs)
                    {
                        dtLatestRegisteredTimeFromLogs = dtRegTimeVal;
                        sLatestFromLogs = sRegTime;
                    }
                }
            }

            // Nothing is saved when no entry carried a usable registered time, so the next
            // collection reuses the old filter.
            if (sLatestFromLogs != null)
            {             
                // should only do this I think, if achieved success
                // Update DB to specify last registered time for output management. ensures more logs will follow after this time value
                int nLastRegTimeVarKey = OBTAVELVarKey.GetOrAddVarKey(pdb, "OutputManagement", "LastRegisteredTime");
                TraceUtil.InstanceLogTrace("OutputMan: Updating RegisteredTime for " + objDetails.strIPAddress + " " + sLatestFromLogs);
                // The raw string from the log is stored as-is, which is the form SchemaDateToUtc
                // parses on the next collection.
                objDetails.p.SaveVarVal(pdb, nLastRegTimeVarKey, sLatestFromLogs, dtRetrieved);// (string s, DateTime dt)
            }

            return total;
        }


        /// <summary>
        /// Returns true only when an entry builds into a DevJobLogEntry and the insert reports
        /// Success; entries without pages never reach the database.
        /// </summary>
        private static bool AddLogEntryToDB(ObtavelDatabase pdb, int printerId, Dictionary<string, string> dLogValues, DateTime dtRetrieved)
        {
            bool success = false;
            object[] valuesForDBUpdate = null;

            DevJobLogEntry data = BuildDataForDBUpdate(dLogValues, printerId);

            if (data != null)
            {
                data.dtRetrieved = dtRetrieved;
                valuesForDBUpdate = data.ToDBArray();

                success = DevJobLog.AddJobLogToDb(pdb, printerId, valuesForDBUpdate, data.m_RawData)
                    == DevJobLog.JobLogInsertStatus.Success;
            }

            return success;
        }

        
        /// <summary>
        /// Maps one parsed log entry, keyed by element path, to a DevJobLogEntry, or returns null
        /// when the entry has no positive page count.
        /// </summary>
        public static DevJobLogEntry BuildDataForDBUpdate(Dictionary<string, string> data, int P_ID)
        {
            int TotalPrintedImages = 0; //tracks total images printed
            
            int noPapers = 0; //tracks total sheets printed. ie useful for duplex and multiup printing
            int nSetSheetValue = 0;

            DevJobLogEntry jd = null;
            string logId = "";

            if (data.ContainsKey("Id"))
                logId = data["Id"];

            TraceUtil.InstanceLogTrace("Collecting log data for log id " + logId);

            // Entries without a type are treated as print jobs.
            string _Type = data.ContainsKey("_Type") ? data["_Type"] : "Print";

            if (data.ContainsKey("BasicInfo/Status"))
            {
                string sBasicInfoStatus = data["BasicInfo/Status"];
            }

            // Scan jobs take their page count from OriginalPages and all other types from
            // PrintedPages; both read TotalPapers for sheets.
            if (_Type == OutputManagement2.XmlData.SCANJOB_TYPE)
            {
                //scanner
                if (data.ContainsKey("TotalPapers") && !int.TryParse(data["TotalPapers"], out noPapers)) noPapers = 0;
                if (data.ContainsKey("OriginalPages") && !int.TryParse(data["OriginalPages"], out TotalPrintedImages)) TotalPrintedImages = 0;
            }
            else
            {
                //printer
                if (data.ContainsKey("TotalPapers") && !int.TryParse(data["TotalPapers"], out noPapers)) noPapers = 0;
                if (data.ContainsKey("PrintedPages") && !int.TryParse(data["PrintedPages"], out TotalPrintedImages)) TotalPrintedImages = 0;
            }

            // A zero, missing or unparsable page count leaves TotalPrintedImages at 0, which skips
            // the entry.
            if (TotalPrintedImages > 0)
            {
                jd = new DevJobLogEntry(P_ID, TotalPrintedImages);
                jd.m_strType = _Type;

                if(noPapers > 0)
                    jd.iSheets = noPapers;

                if (data.ContainsKey("ColorMode/Item"))
                {
                    bool bMono = OutputManagement2.XmlData.IsMono(data["ColorMode/Item"]);
                }

                if (data.ContainsKey("DocumentName"))
                    jd.m_strDocument = data["DocumentName"];
                if (data.ContainsKey("_XML_"))
                    jd.m_RawData = data["_XML_"];

                if (data.ContainsKey("BasicInfo/FinishTime"))
                {
                    DateTime dtEnd = OutputManagement2.XmlData.SchemaDateToUtc(data["BasicInfo/FinishTime"]);

                    // Times that fail to parse come back as MinValue and leave the entry's
                    // existing start or end unchanged.
                    if (dtEnd != DateTime.MinValue)
                        jd.dtEnd = dtEnd;
                }
                if (data.ContainsKey("BasicInfo/StartTime"))
                {
                    DateTime dtStart = OutputManagement2.XmlData.SchemaDateToUtc(data["BasicInfo/StartTime"]);

                    if (dtStart != DateTime.MinValue)
                        jd.dtStart = dtStart;
                }
                if (data.ContainsKey("BasicInfo/UserName"))
                    jd.m_strUser = data["BasicInfo/UserName"];

                // The shared temporary is assigned to a field only after a successful parse, so a
                // bad value leaves that field as it was.
                if (data.ContainsKey("SimplexCount") && int.TryParse(data["SimplexCount"], out nSetSheetValue))
                    jd.iSimplex = nSetSheetValue;
                if (data.ContainsKey("DuplexCount") && int.TryParse(data["DuplexCount"], out nSetSheetValue))
                    jd.iDuplex = nSetSheetValue;

                if (data.ContainsKey("MonoPages") && int.TryParse(data["MonoPages"], out nSetSheetValue))
                    jd.iMono = nSetSheetValue;
                if (data.ContainsKey("ColorPages") && int.TryParse(data["ColorPages"], out nSetSheetValue))
                    jd.iColor = nSetSheetValue;

                //3.3.03 [7600]
                if (jd.DoesSimplexDuplexExceedPages())
                {
                    // If the simplex and duplex counts fail the check against the page total, both
                    // are reset to defaults together rather than keeping either one; color and
                    // mono are handled the same way below.
                    jd.SetSimplexDefault();
                    jd.SetDuplexDefault();
                }

                if(jd.DoesColorMonoExceedPages())
                {
                    jd.SetColorDefault();
                    jd.SetMonoDefault();
                }
            }

            return jd;
        }
    }
}
