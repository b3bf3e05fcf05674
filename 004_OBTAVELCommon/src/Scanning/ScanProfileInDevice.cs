/*
 * Holds one profile as read from the device, with its number and field values, plus the action
 * Sync decides for it.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.Common.Scanning
{
    public class ScanProfileInDevice
    {
        private int m_iProfileID = -1;
        private string m_strName;
        private Dictionary<string, string> m_dAttributesInDevice;
        /// <summary>
        /// Starts as Delete. Sync sets NoAction on each profile it matches, and any profile left at
        /// Delete is removed from the device.
        /// </summary>
        public Action eAction = Action.Delete;

        public string Name
        {
            get { return m_strName; }
        }

        public Dictionary<string, string> AttributesInDevice
        {
            get { return m_dAttributesInDevice; }
        }

        public int ProfileID
        {
            get { return m_iProfileID; }
        }

        public ScanProfileInDevice(string sName, int iProfileId, Dictionary<string, string> AttributesInDevice)
        {
            m_strName = sName;
            m_iProfileID = iProfileId;
            m_dAttributesInDevice = AttributesInDevice;
        }
    }
}
