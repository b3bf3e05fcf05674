using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Collects job accounting logs for B6300 printers through opja0000.dll; per-printer state
	/// lives in 32-bit HKLM registry values under SUBKEY plus the IP address.
	/// </summary>
	public class B6300JobAcct
	{
		const string SUBKEY = @"SOFTWARE\ralmevex\VELROTRO Print Job Accounting\Plug-in\opja0000\";
		const string folderMessage = "Make sure that folder exists and have write permission for everyone";
		const uint HKEY_LOCAL_MACHINE = 0x80000002;
		#region Windows dll that does the job
		/// <summary>
		/// The plug-in calls return nonzero on success; the wrappers below map that to a bool.
		/// </summary>
		[DllImport("opja0000.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 StartLogFxPrinter(string lpAddress);
		[DllImport("opja0000.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 GetLogFxPrinter(UInt32 version, string lpAddress, string lpLogFile);
		[DllImport("opja0000.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 EndLogFxPrinter(string lpAddress);
		public static bool StartLog(string address)
		{ 
			return (StartLogFxPrinter(address) != 0);
		}

		public static bool GetLog(string address, string logFile)
		{
			// Version argument is always 0 here.
			return (GetLogFxPrinter(0, address, logFile) != 0);
		}

		public static bool EndLog(string address)
		{
			return (EndLogFxPrinter(address) != 0);
		}
		#endregion

		/// <summary>
		/// B6300 job log processing
		/// </summary>
		/// <param name="objDetails">Printer model, snmp info</param>
		/// <param name="dtRetrieved">DateTime this job log was first retrieved</param>
		/// <returns></returns>
		private static int RetrieveAndSaveB6300JALogs(PrinterDetails objDetails, out DateTime dtRetrieved)
		{
			dtRetrieved = DateTime.MinValue;
			string strIPAddress = objDetails.strIPAddress;
			int iP_ID = objDetails.p.P_ID;
			string msg = "B6300JobLog collecting logs for: " + strIPAddress;
			TraceUtil.InstanceLogTrace(msg);
			TraceUtil.LogMessage(msg);

			// The file name joins the IP, a timestamp and milliseconds so that repeated pulls from
			// one printer do not overwrite each other. "hh" is the 12-hour clock, so a morning and
			// an evening pull in the same minute differ only by the millisecond suffix.
			string logFile = PsvConfig.TargetDirectory + "\\tmp\\" + strIPAddress + "_" + DateTime.Now.ToString("yyyyMMddhhmmss")
				+ DateTime.Now.Millisecond.ToString() + ".csv";
			// write the log in temporary directory
			if (!B6300JobAcct.GetLog(strIPAddress, logFile))
			{
				msg = "B6300JobLog Error getting log file: " + logFile + Environment.NewLine + folderMessage;
				TraceUtil.InstanceLogTrace(msg);
				TraceUtil.LogMessage(msg);
				// Zero records is returned both when the DLL fails and when the file is missing,
				// so callers cannot tell either case from an empty log.
				return 0;
			}
			// check if log file exists
			if (!File.Exists(logFile))
			{
				msg = "B6300JobLog Error saving log file: " + logFile + Environment.NewLine + folderMessage;
				TraceUtil.InstanceLogTrace(msg);
				TraceUtil.LogMessage(msg);
				return 0;
			}
			// log is saved now
			dtRetrieved = DateTime.Now;

			// get list of log lines
			List<List<string>> llstrLogData = null;
			ParseCSV fcsv = null;
			using (StreamReader sr = new StreamReader(new FileStream(logFile, FileMode.Open)))
			{
				string strFile = sr.ReadToEnd();

				fcsv = new ParseCSV(strFile, ',');	// PSV-940 new line characters handled
				llstrLogData = fcsv.ParseFile();	// handle double quoted strings
			}
			// parse each job log line to segregate fields and data
			// and insert logs to DB
			using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				// Every record from this path is stored with job type "Print".
				string jobType = "Print";		// All logs from 660x is print logs
				for (int i = 0; i < llstrLogData.Count; i++)
				{
					// arrstrLines is read at the same index as the parsed rows, which assumes
					// ParseFile yields exactly one row per raw line.
					string strRawData = fcsv.arrstrLines[i];
					List<string> lstLog = llstrLogData[i];
					// Each row's insert status is ignored; the count returned is rows parsed, not
					// rows stored.
					InsertJALog(pdb, iP_ID, strRawData, lstLog, dtRetrieved, jobType);
				}
			}
			return llstrLogData.Count;
		}

		#region Collect and Save Job logs for 660x
		// re-initialize the counters before retrieving the logs.
		public static int CollectJALogsForB6300(PrinterDetails objDetails, out DateTime dtRetrieved)
		{
			dtRetrieved = DateTime.MinValue;
			string strIPAddress = objDetails.strIPAddress;
			CheckRegistryEntriesForPrinter(strIPAddress);

			// Reads the counters only to trace them; this has to happen before the reset or the
			// old values are lost.
			ReadRegistryCounters(strIPAddress);
			TraceUtil.InstanceLogTrace("B6300JobLog Reset counters in windows registry for: " + strIPAddress);
			ResetRegistryCounters(strIPAddress);

			int iRecordsRetrievedOnRetry = RetrieveAndSaveB6300JALogs(objDetails, out dtRetrieved);
			TraceUtil.InstanceLogTrace("B6300JobLog Adress: " + strIPAddress + " Logs retrieved on retry: " + iRecordsRetrievedOnRetry);
			return iRecordsRetrievedOnRetry;
		}

		/// <summary>
		/// Make sure registry entries exist for the printer
		/// </summary>
		/// <param name="strIPAddress">Printer IP address</param>
		public static void CheckRegistryEntriesForPrinter(string strIPAddress)
		{
			string subkey = SUBKEY + strIPAddress;
			// write the entries if they are missing
			object oLogID = RegistryUtility.GetValue(HKEY_LOCAL_MACHINE, subkey, "LogID", RegistryBitVersion.Reg32Bit);
			// Any existing LogID value, even zero, counts as present, and the counters are left
			// untouched.
			if (oLogID != null)
			{
				return;
			}
			ResetRegistryCounters(strIPAddress);
		}

		/// <summary>
		/// Set registry entries; if values are 0 for LogID, LogJobID and Start
		/// the dll will not write the job logs back.
		/// </summary>
		/// <param name="strIPAddress">Printer IP address</param>
		public static void ResetRegistryCounters(string strIPAddress)
		{
			string subkey = SUBKEY + strIPAddress;

			// All three values are written as DWORDs, and the 32-bit view matches the key that the
			// plug-in reads.
			RegistryUtility.SetValue(HKEY_LOCAL_MACHINE, subkey, RegistryBitVersion.Reg32Bit, "LogID", RegistryDataType.Dword, 0);
			RegistryUtility.SetValue(HKEY_LOCAL_MACHINE, subkey, RegistryBitVersion.Reg32Bit, "LogJobID", RegistryDataType.Dword, 0);
			RegistryUtility.SetValue(HKEY_LOCAL_MACHINE, subkey, RegistryBitVersion.Reg32Bit, "Start", RegistryDataType.Dword, 1);
		}

		/// <summary>
		/// Read registry LogID and LogJobID registry values for trace logging
		/// </summary>
		/// <param name="strIPAddress">Printer IP address</param>
		public static void ReadRegistryCounters(string strIPAddress)
		{
			string subkey = SUBKEY + strIPAddress;
			object oLogID = RegistryUtility.GetValue(HKEY_LOCAL_MACHINE, subkey, "LogID", RegistryBitVersion.Reg32Bit);
			object oLogJobID = RegistryUtility.GetValue(HKEY_LOCAL_MACHINE, subkey, "LogJobID", RegistryBitVersion.Reg32Bit);
			if (oLogID != null && oLogJobID != null)
			{
				// Unboxing to uint assumes the values were stored as DWORDs; any other registry
				// type makes this cast throw.
				uint uiLogID = (uint)oLogID;
				uint uiLogJobID = (uint)oLogJobID;
				TraceUtil.InstanceLogTrace("B6300JobLog registry values for " + strIPAddress + ": "
					+ "LogID=" + uiLogID + " LogJobID=" + uiLogJobID);
				return;
			}
			TraceUtil.InstanceLogTrace("B6300JobLog Error reading registry for " + strIPAddress + ": ");
		}

		private static UInt32 GetLogIDOffset(string strIPAddress)
		{
			string subkey = SUBKEY + strIPAddress;
			UInt32 uiLogID = 0;
			UInt32 uiLogJobID = 0;

			object oLogID = RegistryUtility.GetValue(HKEY_LOCAL_MACHINE, subkey, "LogID", RegistryBitVersion.Reg32Bit);
			if (oLogID != null)
			{
				uiLogID = (UInt32)oLogID;
			}
			oLogID = RegistryUtility.GetValue(HKEY_LOCAL_MACHINE, subkey, "LogJobID", RegistryBitVersion.Reg32Bit);
			if (oLogID != null)
			{
				uiLogJobID = (UInt32)oLogID;
			}
			// Unsigned subtraction; if LogJobID is less than LogID the result wraps around to a
			// large value instead of going negative.
			return (uiLogJobID - uiLogID);
		}
		#endregion

		/// <summary>
		/// Insert the JobLog for the current job
		/// </summary>
		/// <param name="iP_ID"></param>
		/// <param name="strRawData"></param>
		/// <returns></returns>
		public static DevJobLog.JobLogInsertStatus InsertJALog(PsvDatabase pdb, int iP_ID, string strRawData, List<string> lstLogData, DateTime dtRetrieved, string jobType)
		{
			DevJobLog.JobLogInsertStatus jobLogState = DevJobLog.JobLogInsertStatus.Success;
			try
			{
				List<object> lInsertList = new List<object>();

				if (lstLogData == null)
				{
					lstLogData = ParseCSV.ParseLine(strRawData, ',');
				}

				lInsertList.Add(DevJobLog.dfP_ID.name);
				lInsertList.Add(iP_ID);

				// get hash of whole line 'together' data and the date -> whole string array together as a string.
				string[] logRawData = lstLogData.ToArray();
				// Indexes 0 and 27 are written without a length check, so a row with fewer than 28
				// fields throws here and the catch below reports Error.
				logRawData[0] = "";			// User name can change from PC to PC, we don't want that, remove this value
				logRawData[27] = "";		// Retrieved date can change from time to time if printer is power cycled ignore this value also.
				// OVE2-3586 and PSV-745
				string strJALog = logRawData.Join(",");

				// insert the data - we MUST follow 2 array columns - just like sql column/value should be
				// available in the JobLog array.
				if (lstLogData.Count >= 3)
				{
					// Field 2 is taken as the user name for the UserID column. Field 0 is not used
					// for this.
					string strUsername = lstLogData[2];
					lInsertList.Add(DevJobLog.dfUserID);
					lInsertList.Add(JobLogUser.GetUserID(strUsername));
				}
				DevJobLog.CsvUtil.InsertString(3, lstLogData, lInsertList, DevJobLog.dfDocument);
				DevJobLog.CsvUtil.InsertInt(4, lstLogData, lInsertList, DevJobLog.dfSheets);
				DevJobLog.CsvUtil.InsertInt(5, lstLogData, lInsertList, DevJobLog.dfPages);

				// for 6300 log start time is at 28
				DevJobLog.CsvUtil.InsertDateTime(28, lstLogData, lInsertList, DevJobLog.dfStartTime);
				// for 6300 log end time is at 32
				DevJobLog.CsvUtil.InsertDateTime(32, lstLogData, lInsertList, DevJobLog.dfEndTime);
				lInsertList.Add(DevJobLog.dfRetrievedTime);		// when was the log retrieved
				lInsertList.Add(dtRetrieved);

				lInsertList.Add(DevJobLog.dfJALog.name);
				// The unmodified raw line is stored, even though the hash input is blanked.
				lInsertList.Add(strRawData);

				// PSV-670
				// we are not going to put common computed data - pages/sheets/simplex/duplex/color/mono etc
				// for reason it's now stored with the log and not common to all printers so shouldn't be sent to DB.
				// this drastically reduces DB and Archive file size

				// do jobtype where applicable
				if (jobType != null)
				{
					lInsertList.Add(DevJobLog.dfJobType.name);
					// Truncated to the column width, for example "Print" (5 characters) fits
					// MAX_JOBTYPE_LENGTH exactly.
					lInsertList.Add(jobType.Length <= DevJobLog.MAX_JOBTYPE_LENGTH ?
						jobType : jobType.Substring(0, DevJobLog.MAX_JOBTYPE_LENGTH));
				}

				jobLogState = DevJobLog.AddJobLogToDb(pdb, iP_ID, lInsertList.ToArray(), strJALog);
			}
			catch (SqlException x)
			{
				// if job log exists, nothing should be done.
				// as the job was already written to DB
				if (x.Number != 2627 && x.Number != 2601)
				{
					TraceUtil.InstanceLogTrace("B6300JobLog SQL Error DB Insert: " + x.Message + " " + x.ErrorCode);
					jobLogState = DevJobLog.JobLogInsertStatus.Error;
					TraceUtil.LogError(x);
				}
				else
				{
					jobLogState = DevJobLog.JobLogInsertStatus.Duplicate;
				}
			}
			catch (Exception x)
			{
				TraceUtil.LogError(x);
				TraceUtil.InstanceLogTrace("B6300JobLog Error DB Insert: " + x.Message);
				jobLogState = DevJobLog.JobLogInsertStatus.Error;
			}

			return jobLogState;
		}
	}
}
