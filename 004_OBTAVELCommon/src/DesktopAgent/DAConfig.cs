/*
 * Reads and writes desktop-agent settings, either from the registry through the CachedConfig base
 * or, when a PSV agent is detected, from that agent's configuration. Detection is a non-empty
 * DisplayVersion. In the agent case, server address, port and virtual path are not stored
 * separately: they are sliced out of, and spliced back into, the agent's single ServerUrl string.
 * Instances come from Local, one lazily built object for this machine, or from Remote, which
 * builds and caches one object per machine name.
 */
namespace OBTAVEL.Common.DesktopAgent {
    using System;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using PSVCore;
    using PSVCore.PSVAgent;

    public class DAConfig : CachedConfig 
    {
        public const string SERVICE_NAME = "PrintSuperVision Agent";


        /// <summary>
        /// Computed on first access and kept for the life of the instance, so an agent installed or
        /// removed later is not noticed.
        /// </summary>
        private Nullable<bool> bPSVAgentInstalled = null;
        public bool PSVAgentInstalled
        {
            get
            {
                if (bPSVAgentInstalled == null)
                {
                    bPSVAgentInstalled = !string.IsNullOrEmpty(m_objPSVAgentConfig.DisplayVersion);
                }
                return bPSVAgentInstalled.Value;
            }
        }

        #region Singleton
        private PSVAgentConfig m_objPSVAgentConfig;
        private DAConfig()
        {
            m_objPSVAgentConfig = new PSVAgentConfig();
            RegistryKey = 0x80000002u;
            RegistrySubKeyPath = @"Software\PrintSuperVision Desktop Agent";
            RegistryUninstallSubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrintSuperVision Desktop Agent";
            RegistryBitVersion = RegistryBitVersion.bit32;
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so the registry paths are set before the
        /// machine name is applied to both configs.
        /// </summary>
        private DAConfig(string machineName) : this()
        {
            this.MachineName = machineName;
            m_objPSVAgentConfig.MachineName = machineName;
        }

        private static DAConfig _Local;
        public static DAConfig Local
        {
            get
            {
                if (_Local == null)
                {
                    _Local = new DAConfig();
                }
                return _Local;
            }

        }
        private static DAConfigCollection _Remote;
        public static DAConfigCollection Remote
        {
            get
            {
                if (_Remote == null)
                {
                    _Remote = new DAConfigCollection();
                }
                return _Remote;
            }
        }
        public sealed class DAConfigCollection
        {
            /// <summary>
            /// Keyed by the exact machine-name string, so differently cased names get separate
            /// instances.
            /// </summary>
            private Dictionary<string, DAConfig> _Configs = new Dictionary<string, DAConfig>();
            internal DAConfigCollection()
            {
            }
            public DAConfig this[string machineName]
            {
                get
                {
                    // Null or empty names throw rather than falling back to the local machine.
                    if (String.IsNullOrEmpty(machineName)) throw new ArgumentException("You must specify a machine name");
                    if (!_Configs.ContainsKey(machineName))
                        _Configs[machineName] = new DAConfig(machineName);
                    return _Configs[machineName];
                }
            }
        }
        #endregion

        [CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.Root)]
        public string TargetPath {
            get {
                if (PSVAgentInstalled)
                    return m_objPSVAgentConfig.InstallLocation;
                return (string) Read("TargetPath", "");
            } 
        }
        
        [CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.Root)]
        public string Version
        {
            get
            {
                if (PSVAgentInstalled)
                    return m_objPSVAgentConfig.DisplayVersion;
                return (string)Read("Version", "");
            }
        }

        [CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.Root)]
        public uint Interval
        {
            get
            {
                if (PSVAgentInstalled)
                    return m_objPSVAgentConfig.Interval;
                // Defaults to 60 when the registry value is absent.
                return (uint)Read("Interval", (uint)60);
            }
            set
            {
                if (PSVAgentInstalled)
                    m_objPSVAgentConfig.Interval = value;
                else
                    Save("Interval", value);
            }
        }

        [CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.Root)]
        public string ServerAddress
        {
            get
            {
                if (PSVAgentInstalled)
                {
                    int iIndex, iLength;
                    return GetServerAddress(m_objPSVAgentConfig.ServerUrl, out iIndex, out iLength);
                }
                return (string)Read("ServerAddress", "");
            }
            set
            {
                if (PSVAgentInstalled)
                {
                    string strServerUrl = m_objPSVAgentConfig.ServerUrl;
                    int iStartIndex, iLength;
                    string oldServerAddress = GetServerAddress(strServerUrl, out iStartIndex, out iLength);
                    // The old host is removed before the check below. An empty new value or an
                    // empty current host therefore leaves the agent's ServerUrl unchanged, because
                    // the shortened string is never written back.
                    strServerUrl = strServerUrl.Remove(iStartIndex, iLength);
                    if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(oldServerAddress))
                        m_objPSVAgentConfig.ServerUrl = strServerUrl.Insert(iStartIndex, value);
                }
                else
                    Save("ServerAddress", value);
            }
        }

        private static string GetServerAddress(string strServerUrl, out int iStartIndex, out int iLength)
        {
            iStartIndex = 0;
            iLength = 0;
            if (string.IsNullOrEmpty(strServerUrl))
                return string.Empty;
            iStartIndex = strServerUrl.IndexOf("//") + 2;
            int iLastIndex = strServerUrl.IndexOf(":", iStartIndex);
            iLength = (iLastIndex > 0 ? iLastIndex : strServerUrl.IndexOf("/", iStartIndex)) - iStartIndex;
            return strServerUrl.Substring(iStartIndex, iLength);
        }

        private ushort GetServerPort(string strServerUrl, out int iStartIndex, out int iLength)
        {
            iLength = 0;
            iStartIndex = 0;
            if (string.IsNullOrEmpty(strServerUrl))
                return 80;
            int iValueStart = strServerUrl.IndexOf("//") + 2;
            iStartIndex = strServerUrl.IndexOf(":", iValueStart) + 1;
            if (iStartIndex <= 0)
            {
                iStartIndex = strServerUrl.IndexOf("/", iValueStart);
                return 80;
            }
            iLength = strServerUrl.IndexOf("/", iValueStart) - iStartIndex;
            string strPortValue = strServerUrl.Substring(iStartIndex, iLength);
            ushort iPort;
            if (!ushort.TryParse(strPortValue, out iPort))
                return 80;
            return iPort;
        }

        private string GetVirtualPath(string strServerUrl, out int iStartIndex)
        {
            iStartIndex = 0;
            if (string.IsNullOrEmpty(strServerUrl))
                return string.Empty;
            int iValueStart = strServerUrl.IndexOf("//") + 2;
            iStartIndex = strServerUrl.IndexOf("/", iValueStart) + 1;

            return strServerUrl.Substring(iStartIndex);

        }

        [CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.Root)]
        public ushort PortNumber
        {
            get
            {
                if (PSVAgentInstalled)
                {
                    int iIndex, iLength;
                    return GetServerPort(m_objPSVAgentConfig.ServerUrl, out iIndex, out iLength);
                }
                // The registry holds a DWORD, so it is unboxed as uint before narrowing to ushort;
                // the default is 80.
                return (ushort)(uint)Read("PortNumber", (uint)80);
            }
            set
            {
                if (PSVAgentInstalled)
                {
                    int iStartIndex, iLength;
                    string strServerUrl = m_objPSVAgentConfig.ServerUrl;
                    GetServerPort(strServerUrl, out iStartIndex, out iLength);
                    string strNewValue = value.ToString();
                    if (iLength != 0)
                        strServerUrl = strServerUrl.Remove(iStartIndex, iLength);
                    else
                        strNewValue = ":" + strNewValue;
                    m_objPSVAgentConfig.ServerUrl = strServerUrl.Insert(iStartIndex, strNewValue); 
                }
                else
                    Save("PortNumber", value);
            }
        }


        [CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.Root)]
        public string VirtualPath
        {
            get
            {
                if (PSVAgentInstalled)
                {
                    int iIndex;
                    return GetVirtualPath(m_objPSVAgentConfig.ServerUrl, out iIndex);
                 }
                return (string)Read("VirtualPath", "");
            }
            set
            {
                if (PSVAgentInstalled)
                {
                    int iStartIndex;
                    string strServerUrl = m_objPSVAgentConfig.ServerUrl;
                    GetVirtualPath(strServerUrl, out iStartIndex);
                    // Drops the existing path but keeps the "/" before it, then appends the new
                    // value.
                    strServerUrl = strServerUrl.Remove(iStartIndex);
                    m_objPSVAgentConfig.ServerUrl = strServerUrl.Insert(iStartIndex, value);
                }
                else
                    base.Save("VirtualPath", (value ?? ""));
            }
        }

        [CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.Root)]
        public bool CreateShortCuts
        {
            get
            {
                // Shortcuts are never reported when the agent is present, and the setter below
                // ignores writes in that case.
                if (PSVAgentInstalled) return false;
                bool bCreate;
                // Stored as "TRUE"/"FALSE" text. A missing value defaults to "TRUE", and
                // unparsable text also reads as true.
                if (!Boolean.TryParse((string)Read("CreateShortCuts", "TRUE"), out bCreate))
                    return true;
                return bCreate;
            }
            set
            {
                if (!PSVAgentInstalled) Save("CreateShortCuts", value.ToString().ToUpperInvariant());
            }
        }


    }
}
