/*
 * Runs a scheduled multi-file print job from a collection of query values. MultiFilePrinting
 * parses the options, falling back to defaults, and narrows the requested printers with
 * DPrinting_Filter. DPrinting_Controller.MainLoop then sends the files. Afterwards the filter
 * output and send log are emailed to a user and the outcome is recorded in the action log. Text
 * passed to wOutput during filtering and printing builds up in strOutput and starts the email
 * body. Any exception is caught and recorded in the action log with status -1.
 */
using System;
using System.Collections.Specialized;
using PSVCore;
using OBTAVEL.DataDict;
namespace OBTAVEL.Common
{
    public class DPrinting_Scheduling
    {
        string strOutput = string.Empty;
        int ScheduleType;
        int EmailToUserID;
        PSVDB pdb1;
        NameValueCollection Query;
        string sProtocol;
        /// <summary>
        /// Passed as a delegate to the filter and to DPrinting_Scheduled, so everything they report
        /// ends up in strOutput.
        /// </summary>
        public void wOutput(string s)
        {
            strOutput += s;
        }
        public DPrinting_Scheduling(int iScheduleType, int iEmailToUserID, PSVDB pdb, NameValueCollection Query, string sProtocol)
        {
            ScheduleType = iScheduleType;
            EmailToUserID = iEmailToUserID;
            this.Query = Query;
            pdb1 = pdb;
            this.sProtocol = sProtocol;
        }
        public void MultiFilePrinting()
        {
            try
            {
                TraceUtil.LogMessage("DPrinting_Scheduling.MultiFilePrinting started");
                string includestatus = Query["txtIncludeStatus"];
                string excludestatus = Query["txtExcludeStatus"];
                string sFiles = Query["filenames"];
                string LPRqueue = Query["LPRqueue"];
                int iTimeout = 60;
                string sTimeout = Query["timeout"];
                // A failed TryParse sets the out value to 0, so the default is restored
                // explicitly: a missing or non-numeric "timeout" gives 60. Buffer size (10000) and
                // max threads (5) follow the same rule.
                if (!int.TryParse(sTimeout, out iTimeout))
                {
                    iTimeout = 60; // default
                }
                int iTcpBufferSize = 10000;
                string sTcpBufSize = Query["BufferSize"];
                if (!int.TryParse(sTcpBufSize, out iTcpBufferSize))
                {
                    iTcpBufferSize = 10000; //default
                }
                int iMaxThreads = 5;
                string sMaxThreads = Query["MaxThreads"];
                if (!int.TryParse(sMaxThreads, out iMaxThreads))
                {
                    iMaxThreads = 5;
                }
                // A checkbox counts as set when its key has any non-empty value.
                bool blnExactNameMatch = string.IsNullOrEmpty(Query["chkNoDuplicate"]) == false;
                // A missing "p_id" key makes Trim throw, which sends control to the catch block
                // and its -1 action-log entry.
                string sCP_PIDs = Query["p_id"].Trim();
                bool blnFirmwareUpgrade = string.IsNullOrEmpty(Query["chkFirmwareUpgrade"])==false;
                bool blnIPFiltering = string.IsNullOrEmpty(Query["chkIPFiltering"]) == false;
                strOutput = string.Empty;
                //step 1, filter printers
                OBTAVELData dOBTAVEL = OBTAVELDataCache.Get();
                TraceUtil.LogMessage("PIDs of devices before filtering for control panel " + sCP_PIDs);
                // Step 1 returns the printer IDs that survive filtering, and that list is what
                // MainLoop prints to.
                string sPIDs = DPrinting_Filter.FilterPrinters(Engine.CSV2Array(includestatus), Engine.CSV2Array(excludestatus), sFiles,
                        new ObtavelCoreBase.wDelegate(wOutput), dOBTAVEL, blnExactNameMatch, sCP_PIDs);
                TraceUtil.LogMessage("PIDS of devices after filtering for control panel " + sPIDs);
                IDPrintOutput output = new DPrinting_Scheduled(new ObtavelCoreBase.wDelegate(wOutput));
                //step 2, print
                string log = DPrinting_Controller.MainLoop(dOBTAVEL, sProtocol, sPIDs, sFiles, LPRqueue, iTimeout, iTcpBufferSize, iMaxThreads,
                    blnFirmwareUpgrade, blnIPFiltering, output);
                //step 3, email
                string strEmailBody = strOutput + " " + log;
                TraceUtil.LogMessage("Sending Email to user: " + EmailToUserID + Environment.NewLine + strEmailBody);
                // The combined filter output and send log form both arguments that carry the
                // report text.
                new Email_Scheduling().EmailScheduleReport(EmailToUserID, strEmailBody, ScheduleType, strEmailBody, pdb1);
                //wrap up
                pdb1.PopulateActionLog(0, 0, 7, 1, log);
                TraceUtil.LogMessage("DPrinting_Scheduling.MultiFilePrinting Completed Status: " + log);
            }
            catch (Exception ex)
            {
                pdb1.PopulateActionLog(0, 0, 7, -1, ex.Message);
                TraceUtil.LogMessage("Error occurred in DPrinting_Scheduling.MultiFilePrinting Error" + ex.Message);
            }
        }
    }
}
