using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Security.Permissions;
using System.DirectoryServices;
using System.IO;
using System.Data.SqlClient;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Collects job accounting logs for B6500 models through opja0001.dll; unlike B6300, this path
	/// keeps no registry counters.
	/// </summary>
	public class B6500JobLogs
	{
		const string folderMessage = "Make sure that folder exists and have write permission for everyone";
		/// <summary>
		/// This per-instance field is never read by the static members shown.
		/// </summary>
		bool enabled = PsvConfig.ReadBool(DDK.ddkISPSVSoft);
		#region imported Windows DLLs that does the job

		// check if Job acct is active in printer and retrieve jobs
		[DllImport("opja0001.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 StartLogVenderPrinter(
			[MarshalAs(UnmanagedType.LPStr)]
			string lpAddress);
		[DllImport("opja0001.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 GetLogVenderPrinter(uint version,
			[MarshalAs(UnmanagedType.LPStr)]
			string lpAddress,
			[MarshalAs(UnmanagedType.LPStr)]
			string lpLogFile);
		[DllImport("opja0001.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 InfoLogVenderPrinter(
		string lpAddress, ref int lpdwStart);
		[DllImport("opja0001.dll", CharSet = CharSet.Ansi)]
		private static extern UInt32 EndLogVenderPrinter(
			[MarshalAs(UnmanagedType.LPStr)]
			string lpAddress);
		public static bool StartLogVersion1(string address)
		{ return (StartLogVenderPrinter(address) != 0); }

		public static bool GetLogVersion1(string address, string logFile)
		{
			UInt32 ui32 = GetLogVenderPrinter(0, address, logFile);
			return (ui32 != 0);
		}

		public static bool Isjobaccountingactive(string address)
		{
			int lpdwStart = 0;
			// The return code is ignored; if the call fails, lpdwStart stays 0 and the result is
			// false.
			InfoLogVenderPrinter(address, ref lpdwStart);
			return (lpdwStart == 1);
		}

		public static bool EndLogVersion1(string address)
		{ return (EndLogVenderPrinter(address) != 0); }
		#endregion

		public static void EnableJobLogs(bool enable, PSVData d)
		{
			// enable/disable job log only for job accounting models - OVE2-2968
			int iP_ID = PsvConfig.ReadInt((int)DDK.ddkItemId);
			// Only master printers with a known model that is a job accounting model get switched
			// on or off; an error on one printer is logged and the loop continues.
			foreach (PSVPrinter p in d.GetPrinter(iP_ID).Printers.Values)
			{
				if (p != null && p.Status == PRINTER_SERVE_OPT.Master && !string.IsNullOrEmpty(p.Model))
				{
					try
					{
						if (Models.IsXIPJobAccountingModel(p.Model))
						{
							if (enable)
							{
								// Start and end return values are discarded, so the trace line
								// reports the requested state, not whether it took effect.
								B6500JobLogs.StartLogVersion1(p.Address);
							}

							else
							{
								B6500JobLogs.EndLogVersion1(p.Address);
							}
							TraceUtil.InstanceLogTrace("EnableJobLogs " + p.Address + " " + enable.ToString());
						}
					}
					catch (Exception e)
					{
						TraceUtil.LogError(e);
					}
				}
			}
		}

		#region Retrieve Job logs for 6500
		/// <summary>
		/// Save job logs for 6500 models
		/// </summary>
		/// <param name="objDetails">Printer model, snmp info</param>
		/// <param name="dtRetrieved">DateTime this job log was first retrieved</param>
		/// <returns></returns>
		public static int RetrieveAndSaveB6500JALogs(PrinterDetails objDetails, out DateTime dtRetrieved)
		{
			dtRetrieved = DateTime.MinValue;
			int iP_ID = objDetails.p.P_ID;
			string strIPAddress = objDetails.strIPAddress;

			// write the log in temporary directory
			string logFile = PsvConfig.TmpDirectory + "\\" + strIPAddress + "_" + DateTime.Now.ToString("yyyyMMddhhmmss")
				+ DateTime.Now.Millisecond.ToString() + ".csv";
			
			string msg = "B6500JobLog collecting logs for: " + strIPAddress;
			TraceUtil.InstanceLogTrace(msg);
			if (!GetLogVersion1(strIPAddress, logFile))
			{
				msg = "B6500JobLog Error getting log file: " + logFile + Environment.NewLine + folderMessage;
				TraceUtil.InstanceLogTrace(msg);
				TraceUtil.LogMessage(msg);
				return 0;
			}
			// check if log file exists
			if (!File.Exists(logFile))
			{
				msg = "B6500JobLog Error saving log file: " + logFile + Environment.NewLine + folderMessage;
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
				// OVE2-2094 -> parse the csv here
				string strFile = sr.ReadToEnd();

				fcsv = new ParseCSV(strFile, ',');	// PSV-940 new line characters handled
				llstrLogData = fcsv.ParseFile();	// handle double quoted strings
			}
			// parse each job log line to segregate fields and data
			// and insert logs to DB
			if (llstrLogData.Count > 0)
			{
				using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
				{
					for (int i = 0; i < llstrLogData.Count; i++)
					{
						string strRawData = fcsv.arrstrLines[i];
						List<string> lstLog = llstrLogData[i];
						// A null job type means the JobType column is left out of the insert.
						InsertJALog(pdb, iP_ID, strRawData, lstLog, dtRetrieved, null/*no job type required*/);
					}
				}
			}

			return llstrLogData.Count;
		}
		#endregion

		public static string GetHash(List<string> lstRawData)
		{
			string[] logRawData = lstRawData.ToArray();
			// Writing the current time into field 28 makes every hash unique, and it throws when a
			// row has 29 or fewer fields. InsertJALog computes this hash but never uses it.
			logRawData[28] = DateTime.Now.ToString();
			string strHash = logRawData.Join(",");
			return DigitalSignature.GetMD5Hash(strHash);
		}
		/// <summary>
		/// Insert JALog data to database for jsut the one current job
		/// </summary>
		/// <param name="iP_ID">Printer ID for which a job just completed</param>
		/// <param name="strRawData">raw csv string log data</param>
		/// <returns></returns>
		public static DevJobLog.JobLogInsertStatus InsertJALog(PsvDatabase pdb, int iP_ID, string strRawData, List<string> lstLogData,
			DateTime dtRetrieved, string jobType)
		{
			DevJobLog.JobLogInsertStatus jobLogStatus = DevJobLog.JobLogInsertStatus.Success;
			try
			{
				List<object> lInsertList = new List<object>();

				if (lstLogData == null)
				{
					lstLogData = ParseCSV.ParseLine(strRawData, ',');
				}

				lInsertList.Add(DevJobLog.dfP_ID.name);
				lInsertList.Add(iP_ID);

				string strHash = GetHash(lstLogData);

				// insert the data - we MUST follow 2 array columns - just like sql column/value should be
				// available in the JobLog array.
				if (lstLogData.Count >= 3)
				{
					string strUsername = lstLogData[2];
					lInsertList.Add(DevJobLog.dfUserID);
					lInsertList.Add(JobLogUser.GetUserID(strUsername));
				}
				DevJobLog.CsvUtil.InsertString(3, lstLogData, lInsertList, DevJobLog.dfDocument);
				DevJobLog.CsvUtil.InsertInt(4, lstLogData, lInsertList, DevJobLog.dfSheets);
				DevJobLog.CsvUtil.InsertInt(5, lstLogData, lInsertList, DevJobLog.dfPages);

				// for 6500 log start time is at 29
				DevJobLog.CsvUtil.InsertDateTime(29, lstLogData, lInsertList, DevJobLog.dfStartTime);
				// for 6500 log end time is at 33
				DevJobLog.CsvUtil.InsertDateTime(33, lstLogData, lInsertList, DevJobLog.dfEndTime);
				lInsertList.Add(DevJobLog.dfRetrievedTime);		// when was the log retrieved
				lInsertList.Add(dtRetrieved);

				lInsertList.Add(DevJobLog.dfJALog.name);
				lInsertList.Add(strRawData);

				// PSV-670
				// we are not going to put common computed data - pages/sheets/simplex/duplex/color/mono etc
				// for reason it's now stored with the log and not common to all printers so shouldn't be sent to DB.
				// this drastically reduces DB and Archive file size

				// do jobtype where applicable
				if (jobType != null)
				{
					lInsertList.Add(DevJobLog.dfJobType.name);
					lInsertList.Add(jobType.Length <= DevJobLog.MAX_JOBTYPE_LENGTH ?
						jobType : jobType.Substring(0, DevJobLog.MAX_JOBTYPE_LENGTH));
				}

				// The raw line, with nothing blanked, is the hash input here, so one job pulled
				// twice is a duplicate only if the printer sends byte-identical text.
				jobLogStatus = DevJobLog.AddJobLogToDb(pdb, iP_ID, lInsertList.ToArray(), strRawData);
			}
			catch (SqlException x)
			{
				// Unlike B6300, no SQL error is mapped to Duplicate here.
				TraceUtil.InstanceLogTrace("B6500JobLog SQL Error DB Insert: " + x.Message + " " + x.ErrorCode);
				TraceUtil.LogError(x);
				jobLogStatus = DevJobLog.JobLogInsertStatus.Error;
			}
			catch (Exception x)
			{
				TraceUtil.InstanceLogTrace("B6500JobLog Error DB Insert: " + x.Message);
				TraceUtil.LogError(x);
				jobLogStatus = DevJobLog.JobLogInsertStatus.Error;
			}
			return jobLogStatus;
		}
	}
}
