using System;
using System.Collections.Generic;

namespace PSVCore.PSVAgent
{
	/// <summary>
	/// Helper class to store the global config of PSV as well as the user configs. 
	/// </summary>
	public class PSVAgentConfig : CachedConfig
	{
		/// <summary>
		/// Cache of database-backed values keyed by integer; filled by both Save and Read, but Read
		/// always queries the database and overwrites the entry.
		/// </summary>
		private Dictionary<int, string> _dPSVAgentConfig;
		private Dictionary<int, string> ConfigDict
		{
			get
			{
				if (_dPSVAgentConfig == null)
					_dPSVAgentConfig = new Dictionary<int, string>();
				return _dPSVAgentConfig;
			}
		}

		/// <summary>
		/// Saves the Value for the Key
		/// </summary>
		/// <param name="iKey">Key to save</param>
		/// <param name="sValue">Value to save</param>
		public void Save(int iKey, string sValue)
		{
			try
			{
				// Opens a fresh database for this one write and disposes it afterwards; any
				// exception is logged and swallowed, so callers get no signal that the save
				// failed.
				using (PsvDatabase pdb = (EditionOption.NewPsvDatabase()))
				{
					Save(pdb, iKey, sValue);
				}
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
			}
		}

		/// <summary>
		/// Saves the Value for the Key
		/// </summary>
		/// <param name="pdb">Database the save should occur on</param>
		/// <param name="iKey">Key to save</param>
		/// <param name="sValue">Value to save</param>
		public void Save(PsvDatabase pdb, int iKey, string sValue)
		{
			try
			{
				// Update first, insert only when no row matched, so an existing key is never
				// duplicated by a repeated Save.
				int iUpdated = pdb.DotSql.Update.Tbl("Config").Set.Fld("Value").EQ.Val(sValue).Where.Fld("Key").EQ.Val(iKey).Exec();
				// A count other than 1 also covers zero rows; if the key somehow had two rows, an
				// extra insert would follow.
				if (iUpdated != 1)
				{
					pdb.DotSql.Insert.Tbl("Config").LP.Fld("Key").CM.Fld("Value").RP.Values.LP.Val(iKey).CM.Val(sValue).RP.Exec();
				}
				// The cache is updated only after both statements succeed; on an exception it
				// keeps the old value.
				ConfigDict[iKey] = sValue;
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
			}
		}

		/// <summary>
		/// Reads the value for the specificed key
		/// </summary>
		/// <param name="iKey">Key</param>
		/// <returns>The value of the specificed Key.</returns>
		public string Read(int iKey)
		{
			try
			{
				// Stays null when no row exists for the key, and that null is cached and returned.
				string sValue = null;
				using (PsvDatabase pdb = (EditionOption.NewPsvDatabase()))
				{
					pdb.DotSql.Select.Fld("Value").From.Tbl("Config").Where.Fld("Key").EQ.Val(iKey).GetReader();
					if (pdb.Read())
					{
						sValue = pdb.ReadStrN("Value");
					}
				}
				ConfigDict[iKey] = sValue;
				return sValue;

			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
				// On any failure the result is null, the same as a missing key, so callers cannot
				// tell the two apart.
				return null;
			}
		}

		public PSVAgentConfig()
		{
			// The HKLM registry key
			RegistryKey = 0x80000002;

			RegistrySubKeyPath = string.Empty;

			RegistryUninstallSubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{24A44FCF-7554-4834-9BA7-B0D878D55B05}";

			// Settings are read from the 32-bit registry view, so on a 64-bit system they sit
			// under the WOW6432Node redirection.
			RegistryBitVersion = RegistryBitVersion.x86;

			// Must run after the registry fields above are set, because the collection copies
			// their current values and does not see later changes.
			_User = new UserPropertiesCollection(this.MachineName, this.RegistryKey, RegistryUninstallSubKeyPath, RegistryBitVersion);
		}

		/// <summary>
		/// Lazily created shared instance; creation is not locked, so two threads starting at once
		/// could each build one.
		/// </summary>
		private static PSVAgentConfig _Local;

		/// <summary>
		/// Gets the current instance of the PSVAgentConfig class.
		/// </summary>
		public static PSVAgentConfig Local
		{
			get
			{
				if (_Local == null)
					_Local = new PSVAgentConfig();
				return _Local;
			}
		}

		/// <summary>
		/// Gets or sets the name of the machine.
		/// </summary>
		public new string MachineName
		{
			get { return base.MachineName; }
			set { base.MachineName = value; }
		}

		/// <summary>
		/// Gets or sets the logging interval used by PSV.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint Interval
		{
			get
			{
				uint val = (uint)Read("Interval", 60U);
				// A stored 0 is raised to 1, so the interval is never zero; 60 is used when
				// nothing is stored.
				if (val < 1)
					val = 1;
				return val;
			}
			set { Save("Interval", value); }
		}
		/// <summary>
		/// Gets or sets the time to keep .sps files server.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint SpKeepFiles
		{
			get
			{
				uint val = (uint)Read("SpKeepFiles", 24U);
				// Same floor of 1 as Interval; the default is 24.
				if (val < 1)
					val = 1;
				return val;
			}
			set { Save("SpKeepFiles", value); }
		}
		/// <summary>
		/// Gets or sets the time to keep log data within printsv.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint StorageInterval
		{
			get { return (uint)Read("StorageInterval", 24U); }
			set { Save("StorageInterval", value); }
		}
		/// <summary>
		/// Gets or sets a numerator that specifies 10ms delays between TCP operations.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint Num
		{
			get { return (uint)Read("Num", 0U); }
			set { Save("Num", value); }
		}

		/// <summary>
		/// Gets or sets the specified device's last log time.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string LastLogTime
		{
			get { return (string)Read("LastLogTime", ""); }
			set { Save("LastLogTime", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the remote server URL.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string ServerUrl
		{
			get { return (string)Read("ServerUrl", ""); }
			set { Save("ServerUrl", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the display version of PSV installation.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string DisplayVersion
		{
			get { return (string)Read("DisplayVersion", ""); }
			set { Save("DisplayVersion", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the installation directory of PSV.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string InstallLocation
		{
			get { return (string)Read("InstallLocation", ""); }
			set { Save("InstallLocation", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the email or username of the user used by this session of PSV.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string UserName
		{
			get { return ReadS("UserName"); }
			set { SaveS("UserName", value); }
		}
		/// <summary>
		/// Gets or sets the fully qualified domain name of the user used by this session of PSV.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string UserDomain
		{
			get { return ReadS("UserDomain"); }
			set { SaveS("UserDomain", value); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to clear logs once data is collected.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool ClearDeviceLogs
		{
			// The stored DWORD is cast to uint before conversion, so any non-zero value reads as
			// true.
			get { return Convert.ToBoolean((uint) Read("ClearDeviceLogs", 0U)); }
			// Stored as 1 or 0, unlike DEBUG and the other flags, which pass the bool itself to
			// Save.
			set { Save("ClearDeviceLogs", Convert.ToUInt32(value)); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether time markers should be inserted into the log.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool DEBUG
		{
			get { return Convert.ToBoolean((uint) Read("DEBUG", 0U)); }
			set { Save("DEBUG", value); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to take over communication of all SNMP enabled devices when a device is manually added.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool TakeOver
		{
			get { return Convert.ToBoolean(Read("TakeOver", 1U)); }
			set { Save("TakeOver", value); }
		}

		/// <summary>
		/// The licence values stored with the agent's settings: LK the product key, TE and TD the
		/// trial's edition and the days it has left.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string LK
		{
			get { return ReadS("LK"); }
		}

		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string TE
		{
			get { return ReadS("TE"); }
		}

		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint TD
		{
			get { return (uint)Read("TD", 0U); }
		}

		/// <summary>
		/// Gets or sets the server GUID used to identify the remote server.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string ServerID
		{
			get
			{
				// An empty stored value counts as missing, so an ID is generated on the first read
				// and saved for later reads.
				string val = ReadS("ServerID");
				if (string.IsNullOrEmpty(val))
				{
					val = GenerateServerID();
					SaveS("ServerID", val);
				}
				return val;
			}
			set { SaveS("ServerID", value); }
		}

		/// <summary>
		/// Gets the GUID of this agent, generating and saving a new one if none is stored.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string AgentGUID
		{
			get
			{
				string guidAgent = ReadS("AgentGUID");
				if (string.IsNullOrEmpty(guidAgent))
				{
					guidAgent = Guid.NewGuid().ToString();
					// The GUID is saved on the first read so later reads return the same agent
					// identity.
					SaveS("AgentGUID", guidAgent);
				}

				return guidAgent;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to enable Windows Event logging.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool EnableWindowsLogs
		{
			get { return Convert.ToBoolean(Read("EnableWindowsLogs", 0U)); }
			set { Save("EnableWindowsLogs", value); }
		}
		/// <summary>
		/// Gets or sets a value indicating whether to enable logging via SNMP.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool EnableDeviceLogs
		{
			// When the NoJA feature is on this always reads false, whatever value is stored.
			get { return (!NoJA) && Convert.ToBoolean(Read("EnableDeviceLogs", 0U)); }
			set { Save("EnableDeviceLogs", value); }
		}

		public bool NoJA
		{
			get { return PSVCore.PSVAgent.Features.IsFeatureSupported("NoJA"); }
		}
		/// <summary>
		/// Gets or sets a value indicating whether to enable secure printing.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool EnableSecurePrint
		{
			get { return Convert.ToBoolean(Read("EnableSecurePrint", 0U)); }
			set { Save("EnableSecurePrint", value); }
		}
		/// <summary>
		/// Gets or sets the directory to save printer spool (.sps) files in.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string PrintFilesLocation
		{
			get
			{
				// The default follows InstallLocation; with no install location it becomes the
				// relative-looking "\Print".
				string _default = InstallLocation + @"\Print";

				return (string)Read("PrintFilesLocation", _default);
			}
			set { Save("PrintFilesLocation", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the feature flags to enable a set of features to be enabled or disabled.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string Features
		{
			get { return (string)Read("Features", string.Empty); }
			set { Save("Features", value ?? ""); }
		}

		/// <summary>
		/// Generates a random number for use as the server's GUID.
		/// </summary>
		/// <returns>The generated ID.</returns>
		/// <remarks>N.B. this ID can be anything that can be stored in an SQL integer.</remarks>
		public static string GenerateServerID()
		{
			// Seeded from the tick count, so two calls within the same tick return the same ID.
			Random random = new Random(Environment.TickCount);
			// The result falls between 31 and int.MaxValue - 1, so it always fits a positive SQL
			// integer.
			return random.Next(31, int.MaxValue).ToString();
		}


		/// <summary>
		/// Gets or sets the list of user accounts currently registered to PSV and a list of the associated PrintSV GUIDs.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string RegisteredMessengers
		{
			get { return ReadS("RegisteredMessengers"); }
			set { SaveS("RegisteredMessengers", value); }
		}

		/// <summary>
		/// Gets or sets the log file for Device Logs.
		/// </summary>
		public string LocalDeviceLogsFilesLocation
		{
			// Goes through the shared Local instance and the database store, not this instance's
			// registry-backed properties.
			get { return Local.Read(4786); }
			set { Local.Save(4786, value); }
		}



		/// <summary>
		/// Gets or sets the interval to write device info to the job logs.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint JobLogsIntervalSeconds
		{
			get { return (uint)Read("JobLogsIntervalSeconds", 60U); }
			set { Save("JobLogsIntervalSeconds", value); }
		}

		/// <summary>
		/// Gets or sets the interval to resynchronize the individual data points.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public uint JobLogsSnmpSeconds
		{
			get { return (uint)Read("JobLogsSnmpSeconds", 10U); }
			set { Save("JobLogsSnmpSeconds", value); }
		}

		/// <summary>
		/// Gets or sets the job logs file.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string JobLogsFile
		{
			get { return (string)Read("JobLogsFile", @"C:\VELROTRO\JobLogs.csv"); }
			set { Save("JobLogsFile", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets a comma seperated list of models to match for the Job Logs function.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string JobLogsModels
		{
			get { return (string)Read("JobLogsModels", "C9650"); }
			set { Save("JobLogsModels", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the comma seperated list serial numbers to skip for the Job Logs function.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string JobLogsExcludeSNs
		{
			get { return (string)Read("JobLogsExcludeSNs", ""); }
			set { Save("JobLogsExcludeSNs", value ?? ""); }
		}




		/// <summary>
		/// Gets or sets the URL of the third-party database to post collected data to.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string InterfaceHttpPostUrl
		{
			get { return (string)Read("InterfaceHttpPostUrl", ""); }
			set { Save("InterfaceHttpPostUrl", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the IP address of the third-party database to post collected data to.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string InterfaceTcpAddress
		{
			get { return (string)Read("InterfaceTcpAddress", ""); }
			set { Save("InterfaceTcpAddress", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets the TCP port number to use when attempting to contact a third-party database.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public int InterfaceTcpPort
		{
			get { return Convert.ToInt32(Read("InterfaceTcpPort", 0)); }
			set { Save("InterfaceTcpPort", value); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to send collected log data to a third-party database.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool InterfaceSendJobLogs
		{
			get { return ReadBool("InterfaceSendJobLogs"); }
			set { SaveBool("InterfaceSendJobLogs", value); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to send USB connected status to a third-party database.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool InterfaceSendUsbStatus
		{
			get { return ReadBool("InterfaceSendUsbStatus"); }
			set { SaveBool("InterfaceSendUsbStatus", value); }
		}

		/// <summary>
		/// Gets or sets the URL that PSV should listen on as a web service if it should act as a proxy.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string InterfaceHttpListenUrl
		{
			get { return (string)Read("InterfaceHttpListenUrl", "http://localhost:8888/"); }
			set { Save("InterfaceHttpListenUrl", value ?? ""); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether PSV will attempt to listen as a proxy.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool InterfaceEnableListenHttp
		{
			get { return ReadBool("InterfaceEnableListenHttp"); }
			set { SaveBool("InterfaceEnableListenHttp", value); }
		}

		private bool ReadBool(string name)
		{
			// Any non-zero stored number counts as true; a missing value defaults to 0, which is
			// false.
			return Convert.ToInt32(Read(name, 0)) != 0;
		}

		private void SaveBool(string name, bool value)
		{
			Save(name, value ? 1 : 0);
		}

		/// <summary>
		/// Gets or sets a value indicating whether PSV should dump Win32 object statuses to a log file.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool StatusWin32
		{
			get { return ReadBool("StatusWin32"); }
			set { SaveBool("StatusWin32", value); }
		}

		/// <summary>
		/// Gets or sets the status log file.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string StatusLogFile
		{
			get { return (string)Read("StatusLogFile", ""); }
			set { Save("StatusLogFile", value ?? ""); }
		}


		/// <summary>
		/// Gets or sets a value indicating whether PSV should use domain authentication to log with the remote server.
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_DWORD, RegistryLocation.UninstallRegistryKey)]
		public bool SpAuth2Server
		{
			get { return ReadBool("SpAuth2Server"); }
			set { SaveBool("SpAuth2Server", value); }
		}


		private UserPropertiesCollection _User;
		/// <summary>
		/// Gets the list of configured user proprties found in the registry.
		/// </summary>
		public UserPropertiesCollection User
		{
			get { return _User; }
		}

		/// <summary>
		/// Gets the UserProperties associated with the user currently running the tray application.
		/// </summary>
		public UserProperties CurrentUser
		{
			// Keyed by the Windows account running this process, so each account gets its own
			// entry.
			get { return User[Environment.UserName, Environment.UserDomainName]; }
		}

		/// <summary>
		/// Gets or sets the group identification for the server admin
		/// </summary>
		[CachedRegistryProperty(RegistryDataType.REG_SZ, RegistryLocation.UninstallRegistryKey)]
		public string SP_Admins
		{
			get { return (string)Read("SP_Admins", ""); }
			set { Save("SP_Admins", value ?? ""); }
		}

		/// <summary>
		/// Encapsulates a collection of UserProperties values indexed by the user name.
		/// </summary>
		public sealed class UserPropertiesCollection
		{
			private string _MachineName;
			private uint _HKey;
			private string _SubKeyPath;
			private RegistryBitVersion _BitVersion;
			/// <summary>
			/// Key is "DOMAIN\USER" in upper case; entries are created on first access and never
			/// removed.
			/// </summary>
			private Dictionary<string, UserProperties> _UserProperties = new Dictionary<string, UserProperties>();

			internal UserPropertiesCollection(string machineName, uint hKey, string subKeyPath, RegistryBitVersion bitVersion)
			{
				_MachineName = machineName;
				_HKey = hKey;
				_SubKeyPath = subKeyPath;
				_BitVersion = bitVersion;
			}

			/// <summary>
			/// Gets an instance of the UserProperties class for the name of the user.
			/// </summary>
			public UserProperties this[string userName, string ntDomainName]
			{
				get
				{
					// Strip leading and trailing whitespace, and normalize to UPPER CASE
					userName = (userName ?? "").Trim().ToUpper();
					// Upper-casing makes lookups case-insensitive, e.g. "corp" and " Corp " both
					// become "CORP".
					ntDomainName = (ntDomainName ?? "").Trim().ToUpper();

					// Both parts are required because they form the registry path
					// Users\DOMAIN\USER.
					if (userName.Length == 0 || ntDomainName.Length == 0)
						throw new ArgumentException("userName and ntDomainName cannot be null or empty.");

					if (!_UserProperties.ContainsKey(ntDomainName + "\\" + userName))
						_UserProperties[ntDomainName + "\\" + userName] = new UserProperties(userName, ntDomainName, _MachineName, _HKey, _SubKeyPath, _BitVersion);
					return _UserProperties[ntDomainName + "\\" + userName];
				}
			}
		}

		/// <summary>
		/// Encapsulates PSV properties stored in the registry for a particular user.
		/// </summary>
		public sealed class UserProperties
		{
			private const string USERS_SUBKEY_NAME = "Users";

			private string _UserName;
			private string _NTDomainName;

			private string _MachineName;
			private uint _HKey;
			private string _SubKeyPath;
			private RegistryBitVersion _BitVersion;

			/// <summary>
			/// Create a new instance of the UserProperties class.
			/// </summary>
			internal UserProperties(string userName, string ntDomainName, string machineName, uint hKey, string subKeyPath, RegistryBitVersion bitVersion)
			{
				_UserName = userName;
				_NTDomainName = ntDomainName;

				_MachineName = machineName;
				_HKey = hKey;
				_SubKeyPath = subKeyPath;
				_BitVersion = bitVersion;

				// All four values are read once here; later registry changes made elsewhere are
				// not seen by this instance.
				_AccountNum = (string)Read("AccountNum");
				_PIN = (string)Read("PIN");
				_ConfiguredPrinterQueues = (string)Read("ConfiguredPrinterQueues");
				_FailedPrinterQueues = (string)Read("FailedPrinterQueues");
			}

			private string _AccountNum;
			/// <summary>
			/// Gets or sets the account number associated with the user who is running PSV.
			/// </summary>
			public string AccountNum
			{
				get { return _AccountNum; }
				set
				{
					// Assigning null deletes the registry value instead of storing an empty
					// string; the same rule holds for the setters below.
					if (value != null)
						Save("AccountNum", RegistryDataType.REG_SZ, value);
					else
						Delete("AccountNum");
					_AccountNum = value;
				}
			}

			private string _PIN;
			/// <summary>
			/// Gets or sets the PIN associated with the user who is running PSV.
			/// </summary>
			public string PIN
			{
				get { return _PIN; }
				set
				{
					if (value != null)
						Save("PIN", RegistryDataType.REG_SZ, value);
					else
						Delete("PIN");
					_PIN = value;
				}
			}

			private string _ConfiguredPrinterQueues;
			/// <summary>
			/// Gets or sets the HASH of configured printer queues associated with the user who is running PSV.
			/// </summary>
			public string ConfiguredPrinterQueues
			{
				get { return _ConfiguredPrinterQueues; }
				set
				{
					if (value != null)
						Save("ConfiguredPrinterQueues", RegistryDataType.REG_SZ, value);
					else
						Delete("ConfiguredPrinterQueues");
					_ConfiguredPrinterQueues = value;
				}
			}

			private string _FailedPrinterQueues;
			/// <summary>
			/// Gets or sets the HASH of printer queues that failed setup.
			/// </summary>
			public string FailedPrinterQueues
			{
				get { return _FailedPrinterQueues; }
				set
				{
					if (value != null)
						Save("FailedPrinterQueues", RegistryDataType.REG_SZ, value);
					else
						Delete("FailedPrinterQueues");
					_FailedPrinterQueues = value;
				}
			}

			/// <summary>
			/// Reads the specified value from the registry.
			/// </summary>
			/// <param name="valueName">The name of the value to read.</param>
			/// <returns>The value read.</returns>
			private object Read(string valueName)
			{
				return RegistryUtility.GetValue(_MachineName, _HKey, this._SubKeyPath + @"\Users\" + _NTDomainName + "\\" + _UserName, valueName, _BitVersion);
			}

			/// <summary>
			/// Saves the specified value to the registry.
			/// </summary>
			/// <param name="valueName">The name of the value to save.</param>
			/// <param name="dataType">The registry data type of the value.</param>
			/// <param name="value">The value to save.</param>
			private void Save(string valueName, RegistryDataType dataType, object value)
			{
				// Each level of Users\DOMAIN\USER is created in order, so the registry path exists
				// before SetValue is called.
				if (!RegistryUtility.SubKeyExists(_MachineName, _HKey, _SubKeyPath, _BitVersion, USERS_SUBKEY_NAME))
					RegistryUtility.CreateSubKey(_MachineName, _HKey, _SubKeyPath + @"\Users", true, _BitVersion);

				if (!RegistryUtility.SubKeyExists(_MachineName, _HKey, _SubKeyPath + @"\Users", _BitVersion, _NTDomainName))
					RegistryUtility.CreateSubKey(_MachineName, _HKey, _SubKeyPath + @"\Users\" + _NTDomainName, true, _BitVersion);

				if (!RegistryUtility.SubKeyExists(_MachineName, _HKey, _SubKeyPath + @"\Users\" + _NTDomainName, _BitVersion, _UserName))
					RegistryUtility.CreateSubKey(_MachineName, _HKey, _SubKeyPath + @"\Users\" + _NTDomainName + "\\" + _UserName, true, _BitVersion);

				RegistryUtility.SetValue(_MachineName, _HKey, _SubKeyPath + @"\Users\" + _NTDomainName + "\\" + _UserName, _BitVersion, valueName, dataType, value);
			}

			/// <summary>
			/// Deletes the specified value from the registry.
			/// </summary>
			/// <param name="valueName">The name of the value to delete.</param>
			private void Delete(string valueName)
			{
				RegistryUtility.DeleteValue(_MachineName, _HKey, _SubKeyPath + @"\Users\" + _NTDomainName + "\\" + _UserName, _BitVersion, valueName);
			}
		}
	}
}
