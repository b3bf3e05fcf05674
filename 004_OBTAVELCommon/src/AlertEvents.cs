using System;
using System.Data.Common;

using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Plain record for one AlertEventLog row; Status values follow StatusName below.
    /// </summary>
    public class AlertEventLog_Data
    {
        public int ID;
        public int A_ID;
        public int P_ID;
        public int E_ID;
        public int AlertEventKey;
        public string Value;
        public int PageCount;
        public DateTime Detected;
        public DateTime Updated;
        public int Repeat;
        public int Status;
        public int? VarKey;
        public int? VarVal100;
        public DateTime? SupplyChanged;
        public int? SupplyChangeKey;
        /// <summary>
        /// Not set by the constructor; defaults to false.
        /// </summary>
        public bool bDuplicate;

        public AlertEventLog_Data(int iID, int iA_ID, int iP_ID, int iE_ID, int iAlertEventKey, string strValue,
            int iPageCount, DateTime dtDetected, DateTime dtUpdated, int iRepeat, int iStatus, int? inVarKey,
            int? inVarVal100)
        {
            ID = iID;
            A_ID = iA_ID;
            P_ID = iP_ID;
            E_ID = iE_ID;
            AlertEventKey = iAlertEventKey;
            Value = strValue;
            PageCount = iPageCount;
            Detected = dtDetected;
            Updated = dtUpdated;
            Repeat = iRepeat;
            Status = iStatus;
            VarKey = inVarKey;
            VarVal100 = inVarVal100;
        }

        public string StatusName
        {
            get
            {
                // 0 Active, 1 Cleared, 2 Deleted, 3 Incomplete; any other value shows as Unknown.
                switch (Status)
                {
                    case 0: return "Active";
                    case 1: return "Cleared";
                    case 2: return "Deleted";
                    case 3: return "Incomplete";
                    default: return "Unknown";
                }
            }
        }
    }


    /// <summary>
    /// Base for alert and data classes, with logging, localized strings and exception-swallowing
    /// helpers.
    /// </summary>
    public class CommonBase:ObtavelCoreBase
    {
        public delegate void NoArgDelegate();
        public delegate void ObtavelDatabaseDelegate(ObtavelDatabase pdb);

        /// <summary>
        /// Executes the code within try block and writes the exception message to log
        /// </summary>
        /// <param name="code">the code to execute</param>
        protected void TryCatch(NoArgDelegate code)
        {
            // Exceptions are reduced to their message and logged, so the caller never sees the
            // failure.
            try
            {
                code();
            }
            catch (Exception ex)
            {
                w(ex.Message);
            }
        }

        /// <summary>
        /// Writes to database within TryCatch block and writes the exception message to log
        /// </summary>
        /// <param name="code">the code to execute against a database handle</param>
        protected void TryCatchDb(ObtavelDatabaseDelegate code)
        {
            try
            {
                // A new connection is opened for each call and disposed after code runs, even if
                // it throws.
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    code(pdb);
                }
            }
            catch (Exception ex)
            {
                w(ex.Message);
            }
        }

        /// <summary>
        /// Looks up a localized string by id in the current configured language.
        /// </summary>
        protected string s(string id)
        {
            return PSVCore.Apps.Strings.String("OBTAVEL", id, ObtavelConfig.GetLanguageId());
        }


        /// <summary>
        /// Writes a message to the log file without checking for the verbose level
        /// </summary>
        /// <param name="s">The string to log</param>
        protected void WriteLog(string s, string strTraceLogFile)
        {
            // strTraceLogFile is not used; all messages go to the same trace log.
            TraceUtil.LogMessage(s);
        }

        /// <summary>
        /// Writes a message to the log file without checking for the verbose level
        /// </summary>
        /// <param name="s">The string to log</param>
        protected void WriteLog(string s)
        {
            TraceUtil.LogMessage(s);
        }

        /// <summary>
        /// Writes an exception to the log
        /// </summary>
        /// <param name="ex">Exception to log</param>
        protected void WriteLog(Exception ex)
        {
            TraceUtil.LogError(ex);
        }

        public event wDelegate WriteLogDelegate;
        private bool bLogSizeCheck = true;
        private object IsFileLocked = new object();

        /// <summary>
        /// Writes a message to the log file if the verbose level equals true
        /// </summary>
        /// <param name="s">The string to log</param>
        protected void WriteTraceLog(string s, string strTraceLogFile)
        {
            // Writes only when tracing is enabled in the configuration.
            if (ObtavelConfig.IsTraceEnabled)
                WriteLog(s, strTraceLogFile);
        }

        public bool bDebug;

        /// <summary>
        /// Read once at construction, so a later language change is not seen by this instance.
        /// </summary>
        int _LanguageId = ObtavelConfig.GetLanguageId();
        public int LanguageId {
            get {  return _LanguageId ;}
        }

        public string StringName(int key)
        {
            return ObtavelConfig.StringName(key, LanguageId);
        }

        public static PSVDB NewPSVDB()
        {
            return new PSVDB();
        }
    }
}
