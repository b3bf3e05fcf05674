/*
 * Queries and configures printers over PJL: it builds command strings, sends them through a
 * PrinterPJLComm's WriteReadPJL, and parses replies with ParseMultiplePJLCommands into a
 * PjlDictionary keyed by command. GetPJLPrinterData is the main path. It first gates on
 * IsPJLSupportedByPrinter, then gathers identity and status with GetPrinterInfo. Next,
 * CheckAndConfigureJA reads the JA settings, aligns the server ID and configuration, and finally
 * device logs are collected through PJLJobLogCollector. A single PjlDictionary is passed along and
 * filled in place, and behaviour depends on settings read from PSVAgentConfig.Local.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using PSVCore;
using PSVCore.PSVAgent;
using static PSVCore.PJLParser;
using PSVCore.PJLJobLog;

using OBTAVEL.Common;

namespace OBTAVEL.Common.Accounting
{
    public class PJLPrinterUtilBase
    {
		/// <summary>
		/// Entries are matched as case-insensitive substrings of PrinterName; a match lets
		/// IsPJLSupportedByPrinter skip its manufacturer and model checks.
		/// </summary>
		static private String[] aOkiModels = new String[] { "B4350" };

		#region PJLEnvironmentConversion Commands
		
		public const string OKIJA_INFO_ID = "INFO ID";
        public const string sPJL_INFO_ID = "@PJL INFO ID";
        public const string OKIJA_SYSTEM = "DINQUIRE OKIJOBACCOUNTSYSTEM";
        public const string sPJL_OKIJA_SYSTEM = "@PJL DINQUIRE OKIJOBACCOUNTSYSTEM";
        public const string OKIJA_LOG = "DINQUIRE OKIACCOUNTLOG";
        public const string sPJL_OKIJA_LOG = "@PJL DINQUIRE OKIACCOUNTLOG";
        public const string OKIJA_SERVERID = "DINQUIRE OKIJOBACCOUNTSERVERID";
        public const string sPJL_OKIJA_SERVERID = "@PJL DINQUIRE OKIJOBACCOUNTSERVERID";
        public const string OKIJA_RELATIVETIME = "DINQUIRE OKIRELATIVETIME";
        public const string sPJL_OKIJA_RELATIVETIME = "@PJL DINQUIRE OKIRELATIVETIME";
		
		public static string AssistantPjls()
		{
			string cmd = "@PJL INFO ID\r\n@PJL INFO STATUS\r\n";
			
			foreach(PSVCore.Assistant.Var var in PSVCore.Assistant.VarList) 
			{
				if (string.IsNullOrEmpty(var.pjl) == false && var.pjl.StartsWith("_") == false && var.pjl != "ID")
					cmd += "@PJL DINQUIRE " + var.pjl + "\r\n";
			}
			
			return cmd;
		}

		/// <summary>
		/// Accepts a printer whose name holds a listed model, or whose manufacturer matches the
		/// fixed string ignoring case and whose name fails Is1145MFP. It then requires an actual
		/// INFO ID reply: the probe is sent at most twice, two seconds apart, and the result is
		/// true only if a reply contains "INFO ID". Send errors are logged and treated as no reply,
		/// so the retry still runs.
		/// </summary>
		public static bool IsPJLSupportedByPrinter(PrinterPJLComm objPrinter)
        {
            bool supported = false;

			foreach (string item in aOkiModels)
			{
				if (objPrinter.PrinterName.IndexOf(item, StringComparison.CurrentCultureIgnoreCase) >= 0)
				{
					supported = true;
					break;
				}
			}

			if(!supported)
			{
				if (String.Compare(objPrinter.Manufacturer, "OKI DATA CORP", StringComparison.CurrentCultureIgnoreCase) != 0)
					return false;

				if(OBTAVEL.Common.Models.Is1145MFP(objPrinter.PrinterName))
                    return false;
			}

            const string cmd = "@PJL INFO ID\r\n";
            const string checkResp = sPJL_INFO_ID;

            string pjlResp = null;

            try
            {
                pjlResp = objPrinter.WriteReadPJL(cmd, checkResp);
            }
            catch (Exception ex)
            {
                Testing.w("Error while sending PJL to \"" + objPrinter.PortName + "\": " + ex.Message);
            }

            if (String.IsNullOrEmpty(pjlResp) == false && pjlResp.Contains(OKIJA_INFO_ID))
                return true;

            Testing.w("Retry...");
            Thread.Sleep(2000);

            try
            {
                pjlResp = objPrinter.WriteReadPJL(cmd, checkResp);
            }
            catch (Exception ex)
            {
                Testing.w("Error while sending PJL to \"" + objPrinter.PortName + "\": " + ex.Message);
            }

            return (String.IsNullOrEmpty(pjlResp) == false && pjlResp.Contains(OKIJA_INFO_ID));
        }

		public static String GetJobAccountingInfo(PrinterPJLComm objPrinter)
		{
			const string strSystemQuery = "@PJL INFO ID\r\n@PJL DINQUIRE OKIACCOUNTLOG\r\n@PJL DINQUIRE OKIJOBACCOUNTSYSTEM\r\n@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";
            return objPrinter.WriteReadPJL(strSystemQuery, sPJL_OKIJA_SERVERID);
		}

		/// <summary>
		/// Sends the Assistant query set. When NoJA is on, it also switches JA off, resets the
		/// server ID to 0, sets overwrite mode and deletes all device logs. If reading that setting
		/// throws, the error is logged and the plain query is still sent. A time-stamped ECHO is
		/// appended and passed to WriteReadPJL, tying the reply to this request.
		/// </summary>
		public static String GetPjlPrinterInfo(PrinterPJLComm objPrinter)
		{
			string qryToPRN = Assistant.AssistantPJLs();
			
			try
			{
				if(PSVAgentConfig.Local.NoJA)
				{
					qryToPRN += "@PJL DEFAULT OKIJOBACCOUNTSYSTEM=OFF\r\n" +
								"@PJL DEFAULT OKIACCOUNTLOG=OFF\r\n" +
								"@PJL DEFAULT OKIJOBACCOUNTSERVERID=0\r\n" +
								"@PJL DEFAULT OKIJOBACCOUNTLOGFULLMODE=LOGOVERWRITE\r\n" +
								"@PJL OKIJOBACCOUNTLOGDELETE LOGNUM=ALL\r\n";
				}
			}
			catch(Exception ex)
			{
				TraceUtil.LogError(ex);
			}
			
			string echo = "@PJL ECHO " + DateTime.Now;
			qryToPRN += echo;
			
			string strResponse = objPrinter.WriteReadPJL(qryToPRN, echo);
			
			if (PSVAgentConfig.Local.DEBUG)
				TraceUtil.LogMessage("PJL Request:\r\n" + qryToPRN + "\r\nPJL Response:\r\n" + strResponse);	
			
			return strResponse;
		}

		/// <summary>
		/// Status is good only when INFO STATUS exists, has DISPLAY or DISPLAY2, and neither
		/// contains "Data Arrive" (ContainsInv). For example, DISPLAY="Ready" passes,
		/// DISPLAY2="Data Arrive" fails, and a reply with no INFO STATUS fails.
		/// </summary>
		public static bool IsStatusGood(PjlDictionary dResponse)
		{
			if (dResponse.ContainsKey("INFO STATUS") == false)
				return false;
			
			Dictionary<string, string> hashTemp = dResponse["INFO STATUS"];

			if (hashTemp.ContainsKey("DISPLAY") == false && hashTemp.ContainsKey("DISPLAY2") == false)
				return false;

			if (hashTemp.ContainsKey("DISPLAY") && hashTemp["DISPLAY"].ContainsInv("Data Arrive"))
				return false;
			
			if (hashTemp.ContainsKey("DISPLAY2") && hashTemp["DISPLAY2"].ContainsInv("Data Arrive"))
				return false;

			return true;
		}

		/// <summary>
		/// Polls up to ten times with a one-second pause after each attempt and returns the first
		/// parsed reply whose status is good, or null after ten failures.
		/// </summary>
		public static PjlDictionary GetPjlPrinterStatus(PrinterPJLComm objPrinter)
		{
			string qryToPRN = "@PJL INFO ID\r\n@PJL INFO STATUS\r\n" +
							  "@PJL DINQUIRE OKIJOBACCOUNTSERVERID";

			for (int i=0; i<10; i++)
			{
				string strResponse = objPrinter.WriteReadPJL(qryToPRN, sPJL_OKIJA_SERVERID);
				
				PjlDictionary hashResponse = ParseMultiplePJLCommands(strResponse);
				
				if(IsStatusGood(hashResponse))
					return hashResponse;
			
				Thread.Sleep(1000);
			}
			
			return null;
		}

		/// <summary>
		/// Removes every leading and trailing double quote and every occurrence of the fixed prefix
		/// text with its trailing space.
		/// </summary>
		public static string TrimModelName(string sValue)
		{
			return sValue.TrimEnd('"').TrimStart('"').Replace("OKI ", "");
		}

		/// <summary>
		/// Runs the full info query. If the status in that reply is not good, only its INFO STATUS
		/// entry is replaced with a copy taken from GetPjlPrinterStatus's polling, and the rest of
		/// the first reply is kept. Any exception is logged and turns into a null result.
		/// </summary>
		public static PjlDictionary GetPrinterInfo(PrinterPJLComm objPrinter)
		{
			string strResponse = String.Empty;

			try
			{
				strResponse = GetPjlPrinterInfo(objPrinter);
				
				PjlDictionary hashResponse = ParseMultiplePJLCommands(strResponse);

                if (IsStatusGood(hashResponse) == false)
                {
                    PjlDictionary hashTemp = GetPjlPrinterStatus(objPrinter);
                    if (hashTemp != null && hashTemp.ContainsKey("INFO STATUS"))
                    {
                        Dictionary<String, String> hashInfoTemp = new Dictionary<String, String>();

                        foreach (KeyValuePair<string, string> keyValuePair in hashTemp["INFO STATUS"])
                        {
                            hashInfoTemp[keyValuePair.Key] = keyValuePair.Value;
                        }

                        hashResponse["INFO STATUS"] = hashInfoTemp;
                    }
                }

				return hashResponse;
			}
			catch (Exception ex)
			{
				Testing.wError(ex);
				strResponse = null;
			}

			return null;
		}

        /// <summary>
        /// A null dResponse is replaced locally, so the caller sees the JA values only when it
        /// passes its own dictionary. A network printer with no database returns false right after
        /// reading. Only non-network printers get SetUserFlags, and database writes happen only
        /// when pdb is given.
        /// </summary>
        public static bool CheckAndConfigureJA(PrinterPJLComm m_objPrinterPjlComm, bool bTakeOver, String strServerIDInDB, PsvDatabase pdb, Int32 P_ID, PjlDictionary dResponse, string sManaging)
        {
            if (dResponse == null)
                dResponse = new PjlDictionary();

            CheckJA(m_objPrinterPjlComm, dResponse);

            if (pdb == null && m_objPrinterPjlComm is NetworkPJLComm)
                return false;

            if (!(m_objPrinterPjlComm is NetworkPJLComm))
                SetUserFlags(m_objPrinterPjlComm, sManaging);

            if (pdb != null)
                UpdateDB(pdb, P_ID, dResponse);

            string strServerID = dResponse.PjlValue(OKIJA_SERVERID);

			bool bChanged = false;

            // A differing server ID marks the device as changed even when SetServerID fails, so
            // the caller still sees a change and the settings are re-read.
            if (strServerID != strServerIDInDB)
            {
				if (!String.IsNullOrEmpty(strServerID) && strServerID != "0" && !bTakeOver)
					TraceUtil.LogMessage("Warning: Print Device is being managed by other application, Server ID does not match");

				if (!SetServerID(m_objPrinterPjlComm, strServerIDInDB))
					TraceUtil.LogMessage("Warning: Print Device ServerID could not be changed.");

				bChanged = true;
            }

            PSVData pdata = PSVDataCache.Get();
            PSVPrinter printer = pdata.GetPrinter(P_ID);
            // ConfigureJA is called before "|| bChanged" so it runs even when the server ID
            // already changed.
            bChanged = ConfigureJA(m_objPrinterPjlComm, dResponse, sManaging, printer.IsDirUserLoggedIn() && !printer.IsDirUserLoggingOut()) || bChanged;

            // After a change, settings are read back from the printer before being saved, so the
            // database holds what the device reports, not what was requested.
            if (bChanged && pdb != null)
            {
                CheckJA(m_objPrinterPjlComm, dResponse);
                UpdateDB(pdb, P_ID, dResponse);
            }

            return bChanged;
        }

        /// <summary>
        /// Throws when dResponse is null or the printer gives no JA reply. Each parsed command's
        /// entry then overwrites the entry with the same key in dResponse, and keys not in the
        /// reply are left untouched.
        /// </summary>
        public static void CheckJA(PrinterPJLComm objPrinter, PjlDictionary dResponse)
        {
            if (dResponse == null)
                throw new ApplicationException("JA Dictionary not created");

            string strJAResponse = GetJobAccountingInfo(objPrinter);

            Testing.w(strJAResponse);

            if (string.IsNullOrEmpty(strJAResponse))
                throw new ApplicationException("No PJL JA response");
            
            PjlDictionary dResponse1 = ParseMultiplePJLCommands(strJAResponse);

            foreach (var objResponse1Val in dResponse1)
            {
                Dictionary<string, string> temp = new Dictionary<string, string>();

                foreach (var var  in objResponse1Val.Value)
                {
                    temp.Add(var.Key, var.Value);
                }

                dResponse[objResponse1Val.Key] = objResponse1Val.Value;
            }
        }

        /// <summary>
        /// The three JA values are saved with one shared timestamp, so a single read is recorded as
        /// one moment.
        /// </summary>
        public static void UpdateDB(PsvDatabase pdb, Int32 iP_ID, PjlDictionary dResponse)
        {            
            string strServerID = dResponse.PjlValue(OKIJA_SERVERID);
            string strLogFile = dResponse.PjlValue(OKIJA_LOG);
            string strJASystem = dResponse.PjlValue(OKIJA_SYSTEM);

            DateTime print_log = DateTime.Now;
            VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, (int)ConfigurationVar.VarConst.JA_SERVERID, strServerID, print_log));
            VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, (int)ConfigurationVar.VarConst.JA_SYSTEM, strJASystem, print_log));
            VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, (int)ConfigurationVar.VarConst.JA_LOG, strLogFile, print_log));
        }

        public static bool ConfigureJA(PrinterPJLComm objPrinter, PjlDictionary dResponse, string sManaging, bool bUserLoggedIntoDevice)
        {
            return PJLJobLogCollector.ConfigureJA(objPrinter.WriteReadPJL, dResponse, sManaging);
        }

        private static string GetPJLJobLogs(PrinterPJLComm objPrinter)
        {
            return PJLJobLogCollector.GetPJLJobLogs(objPrinter.WriteReadPJL);
        }

        #endregion


        #region ServerID

        /// <summary>
        /// Sets the server ID to 0 and then to the wanted value in one request, and reads it back.
        /// The result is true only if the read-back text equals strServerID exactly; an empty reply
        /// or any exception gives false.
        /// </summary>
        public static bool SetServerID(PrinterPJLComm objPrinter, string strServerID)
        {
            try
            {
                string strServerIDCommand = "@PJL INFO ID\r\n@PJL DEFAULT OKIJOBACCOUNTSERVERID=0\r\n@PJL DEFAULT OKIJOBACCOUNTSERVERID=" + strServerID + "\r\n@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";
                string strChkServerID = objPrinter.WriteReadPJL(strServerIDCommand, sPJL_OKIJA_SERVERID);

                if (String.IsNullOrEmpty(strChkServerID))
                    return false;

                PjlDictionary dResponse = ParseMultiplePJLCommands(strChkServerID);
                string strGivenServerID = dResponse.PjlValue("DINQUIRE OKIJOBACCOUNTSERVERID");

                return strGivenServerID == strServerID;
            }
            catch
            {
                return false;    
            }
        }

        #endregion

        public static bool ShouldLogsBeCleared(bool bCalledFromAgent)
        {
            return true;
        }

        /// <summary>
        /// Returns an empty response (no dictionary, empty log text) when logs are not wanted, or
        /// for a network printer when the "XML" feature is off; otherwise it does the full
        /// collection.
        /// </summary>
        public static PrinterPjlResponse CheckAgnentConfigAndGetPJLPrinterData(PrinterPJLComm objPrinter, bool bCollectLogs)
        {
            if ((!Features.IsFeatureSupported("XML") && objPrinter is NetworkPJLComm) || !bCollectLogs)
                return new PrinterPjlResponse(objPrinter.Identifier, null, String.Empty, null);
            else
                return GetPJLPrinterData(objPrinter);
        }

        /// <summary>
        /// Returns null for unsupported printers. It passes a null database and printer ID 0, so
        /// CheckAndConfigureJA reads and configures but skips database writes. If JA setup throws,
        /// the printer info is returned without logs.
        /// </summary>
        public static PrinterPjlResponse GetPJLPrinterData(PrinterPJLComm objPrinter)
        {
            if (!IsPJLSupportedByPrinter(objPrinter))
                return null;

            PjlDictionary dResponse = GetPrinterInfo(objPrinter);

            bool bTakeOver = PSVAgentConfig.Local.TakeOver;
            bTakeOver = true;

            string strServerID = PSVAgentConfig.Local.ServerID;

            // Only "logging" or "false" is passed on from here, so SetUserFlags, which turns PRINT
            // off only for "true", always sets it on.
            string sManaging = PSVAgentConfig.Local.EnableDeviceLogs ? "logging" : "false";
                TraceUtil.InstanceLogTrace(objPrinter.Address + " PJL JA: " + sManaging + " device job logs: " + PSVAgentConfig.Local.EnableDeviceLogs); 

                try
                {
                    CheckAndConfigureJA(objPrinter, bTakeOver, strServerID, null, 0, dResponse, sManaging);
                }
                catch (Exception ex)
                {
                    TraceUtil.InstanceLogTrace(ex.Message + ex.StackTrace);
                    return new PrinterPjlResponse(objPrinter.Identifier, dResponse, String.Empty, null);
                }

                string strLogFile = string.Empty;
                List<string> cmdResponse = null;

                int fileCount = 0;
                double progress = 0.0;
                PJLJobLogCollector.CollectDeviceLogs(objPrinter.WriteReadPJL, ShouldLogsBeCleared(true), 
                    ref strLogFile, ref cmdResponse, out fileCount, out progress);

                return new PrinterPjlResponse(objPrinter.Identifier, dResponse, strLogFile, cmdResponse);
            }

        /// <summary>
        /// An empty setting means every model is included. Otherwise the model is checked against
        /// the comma-separated entries with empty entries dropped, and a read error also falls back
        /// to true.
        /// </summary>
        public static bool IsModelIncludedForJobLogsCollection(string strModel)
        {
            try
            {
                string strModelList = PSVAgentConfig.Local.Read(4781); //SendLogsForModels
                if (String.IsNullOrEmpty(strModelList)) // send logs for all the models by default
                    return true;

                return strModel.ContainsInv(strModelList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }
            
            return true;
        }

        /// <summary>
        /// Sends the PRINT attribute for account ID 0, OFF only when sManaging is exactly "true"
        /// and ON otherwise, with the command text itself as the WriteReadPJL marker. Errors are
        /// logged and not rethrown.
        /// </summary>
        public static void SetUserFlags(PrinterPJLComm objPrinter, string sManaging)
        {
            try
            {
                OkiPjlDevice.AttributeOption sOption = OkiPjlDevice.AttributeOption.ON;
                if (sManaging == "true")
                    sOption = OkiPjlDevice.AttributeOption.OFF;

                const uint submPrintAccountId = 0;
                string sUserFlagsCmd = "@PJL OKIJOBACCOUNTATTRIBUTE JOBACCOUNTID="
                                    + submPrintAccountId
                                    + " ATTRIBUTE=\" PRINT="
                                    + (Enum.GetName(typeof(OkiPjlDevice.AttributeOption), sOption))
                                    + "\"\r\n";

                const string sPJL_INFO_ID = "@PJL INFO ID\r\n";
                var cmd = sPJL_INFO_ID + sUserFlagsCmd;

                objPrinter.WriteReadPJL(cmd, sUserFlagsCmd);
            }
            catch (Exception e)
            {
                Testing.wError(e);
            }
        }
	}
}
