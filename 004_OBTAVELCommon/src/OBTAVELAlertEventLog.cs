/*
 * Data holder for one alert event log record; every field is public and is set once by the
 * constructor from the matching argument.
 */
using System;

namespace OBTAVEL.Common
{
    public class OBTAVELAlertEventLog {
        public int m_iID;
        public int m_iA_ID;
        public int m_iP_ID;
        public int m_iE_ID;
        public int m_iAlertEventKey;
        public string m_strValue;
        public int m_iPagecount;
        public DateTime m_dtDetected;
        public DateTime m_dtUpdated;
        public int m_iRepeat;
        public int m_iStatus;
        /// <summary>
        /// Arguments are positional and several adjacent ints share a type, so swapped IDs still
        /// compile; iPageCount fills m_iPagecount.
        /// </summary>
        public OBTAVELAlertEventLog(int iID, int iA_ID, int iP_ID, int iE_ID, int iAlertEventKey, string strValue, int iPageCount, DateTime dtDetected, DateTime dtUpdated, int iRepeat, int iStatus) {
            m_iID = iID;
            m_iA_ID = iA_ID;
            m_iP_ID = iP_ID;
            m_iE_ID = iE_ID;
            m_iAlertEventKey = iAlertEventKey;
            m_strValue = strValue;
            m_iPagecount = iPageCount;
            m_dtDetected = dtDetected;
            m_dtUpdated = dtUpdated;
            m_iRepeat = iRepeat;
            m_iStatus = iStatus;
        }
    }
}
