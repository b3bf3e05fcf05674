/*
 * Static logging helpers with three sinks: the Trace listeners, which EnableTrace points at a
 * file; a per-run instance log file under _InstanceLogTraceFolder; and the Windows Application
 * event log. LogError and LogMessage write timestamped, tab-separated lines to Trace and flush
 * after each entry. The instance log is switched on only if its folder exists when bLog is first
 * read. Most methods swallow their own exceptions, so logging cannot break a caller, but the
 * event-log methods let failures through.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace PSVCore
{
    /// <summary>
    /// Trace, instance file and event log helpers.
    /// </summary>
    public class TraceUtil
    {
        /// <summary>
        /// Handles error logging to debug window
        /// </summary>
        /// <param name="ex"></param>
        public static void LogError(Exception ex)
        {
            LogError(ex, null);
        }

        /// <summary>
        /// Runs the delegate and returns null on success, or the logged exception, so callers can
        /// branch without their own try/catch.
        /// </summary>
        public static Exception TryLog(PsvCoreBase.NoArgDelegate code)
        {
            try
            {
                code();
                return null;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return ex;
            }
        }

        public static void LogError(Exception ex, string message)
        {
            try
            {
                // A null message concatenates as empty, leaving an empty field between the tabs.
                Trace.WriteLine(DateTimeUtil.NowDateTime() + '\t' + message + '\t' + ex.Message + '\t' + ex.GetType() + '\t' + ex.StackTrace);
                if (ex is System.Data.OleDb.OleDbException)
                {
                    Trace.WriteLine("# of open db connections: " + PsvDatabase.iOpenConnections);
                    Trace.WriteLine("OleDb Error Code: " + ((System.Data.OleDb.OleDbException)ex).ErrorCode);
                }
                // Lists every database connection still open, with the stack that opened it when
                // one was captured.
                if (PsvDatabaseTrace.Enabled && PsvDatabaseTrace.OpenDatabaseTraces.Count>0)
                {
                    Trace.WriteLine("Open database connection traces: ");
                    foreach(PsvDatabaseTrace pdbt in PsvDatabaseTrace.OpenDatabaseTraces.Values)
                    {
                        Trace.WriteLine(pdbt.Db.Id + " opened at " + pdbt.Opened + ".");
                        if (pdbt.OpenedStackTrace != null)
                        {
                            for (int i = 0; i < pdbt.OpenedStackTrace.Length; i++)
                                Trace.WriteLine(pdbt.OpenedStackTrace[i].GetMethodDescription());
                        }
                        else
                        {
                            Trace.WriteLine("No stack trace available.");
                        }
                    }
                }
                Trace.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs a message without exception
        /// </summary>
        /// <param name="s"></param>
        public static void LogMessage(string s)
        {
            try
            {
                Trace.WriteLine(DateTimeUtil.NowDateTime() + '\t' + s);
                Trace.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns on tracing
        /// </summary>
        /// <param name="strTraceLogFile"></param>
        public static void EnableTrace(string strTraceLogFile, int? iMaxFileSize)
        {
            try
            {
                // Runs before the listener is added, so an oversized file is deleted before it is
                // reopened for writing.
                if (iMaxFileSize != null)
                    ClearLog(strTraceLogFile, (int)iMaxFileSize);
                Trace.Listeners.Add(new TextWriterTraceListener(strTraceLogFile));
                LogMessage("*** Started ***");
            }
            catch
            {
            }
        }



		/// <summary>
		/// Clears the log if it gets too big
		/// </summary>
		/// <param name="strTraceLogFile"></param>
		/// <param name="iMaxFileSize"></param>
		public static void ClearLog(string strTraceLogFile, int iMaxFileSize)
		{
			try
			{
				FileInfo fi = new FileInfo(strTraceLogFile);
				// With iMaxFileSize 1000000, a 1500000-byte file is deleted, while a 1000000-byte
				// or missing file is left alone.
				if (fi.Exists && fi.Length > iMaxFileSize)
				{
					File.Delete(strTraceLogFile);
				}
			}
			catch
			{
			}
		}





		#region InstanceLog

		private static string _InstanceLogTraceFile = null;

		public static string _InstanceLogTraceFolder = @"C:\tmp\PSV\Trace";

		private static object _InstanceLogLock = new object();

		public static bool InstanceLogEnabled
		{
			get
			{
				return bLog;
			}
		}

		public static void InstanceLogTrace(string Message)
		{
			try
			{
				if (!bLog)
					return;
				wLog(Message);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Logs an exception to the instance log
		/// </summary>
		/// <param name="ex"></param>
		public static void InstanceLogTrace(string Message, Exception ex)
		{
			InstanceLogTrace(Message + " Error: " + ex.Message + "\r\n" + ex.StackTrace);
		}

		public static void InstanceLogTrace(Exception ex)
		{
			InstanceLogTrace("Error: " + ex.Message + "\r\n" + ex.StackTrace);
		}

		private static bool _bFirst = true;

		private static bool _bLog = false;

		public static bool bLog
		{
			get
			{
				// The folder check runs only on the first read, and its result holds for the rest
				// of the process, so creating the folder later has no effect. LogName must be set
				// before that first read, because it is built into the file name.
				if (_bFirst)
				{
					_bLog = Directory.Exists(_InstanceLogTraceFolder);

					if (_bLog && _bFirst)
					{
						string sDate = _InstanceLogTraceFolder + @"\" + DateTimeUtil.NowDateName();
						if (!Directory.Exists(sDate))
							Directory.CreateDirectory(sDate);
						// The file goes in a date-named subfolder, and its name adds LogName and a
						// timestamp, giving one file per run.
						_InstanceLogTraceFile = sDate + @"\" + LogName + "_" + DateTimeUtil.NowDateTimeName() + ".txt";
					}
					_bFirst = false;
				}
				return _bLog;
			}
		}

		public static string LogName = "PSV";

		public static void wLog(string txt)
		{
			try
			{
				// The lock serialises writers within this process, and each entry reopens the file
				// in append mode. If bLog was never read, the path is null, the writer throws, and
				// the entry is silently lost.
				lock (_InstanceLogLock)
				{
					using (StreamWriter writer = new StreamWriter(_InstanceLogTraceFile, true))
					{
						writer.WriteLine(DateTimeUtil.NowDateTime() + " " + txt);
					}
				}
			}
			catch
			{
			}
		}

		#endregion



		private static EventLog theLog = null;
		public static string eventLogSource = "PrintSuperVision";
		public static void LogEventMessage(string sLog, EventLogEntryType type)
		{
			// The EventLog is created once and reused, and its Source is taken from eventLogSource
			// at that moment.
			if (theLog == null)
			{
				theLog = new EventLog("Application");
				theLog.Source = eventLogSource;
			}
			theLog.WriteEntry(sLog, type);
		}

		public static void TryLogEvent(PsvCoreBase.NoArgDelegate code)
		{
			try
			{
				code();
			}
			catch (Exception ex)
			{
				// Unlike TryLog, the error is logged to both sinks and then rethrown wrapped. If
				// the event-log write itself fails, that exception escapes instead.
				LogEventMessage("Error: " + ex.Message + " " + ex.StackTrace, EventLogEntryType.Error);
				LogError(ex);
				throw new ApplicationException("Logged Error", ex);
			}
		}
	}
}
