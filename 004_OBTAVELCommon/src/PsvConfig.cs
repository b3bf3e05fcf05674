/*
 * Holds the application's settings in one static class, read from three stores: the database
 * config table (rows keyed by integer), the 64-bit registry view under the product key and the
 * uninstall key, and text and XML files in the install Data directory. Database settings go
 * through ReadN, which keeps a lock-guarded per-key cache, checks the value and falls back to
 * GetDefaultValue; Save writes through DbSave and then refreshes that cache. Web-server settings
 * wait in fields with matching IsChanged flags and reach the registry only when Save() runs. Most
 * other values are cached lazily in nullable fields until ClearCache resets them, and
 * LoadDataDictionary fills the region, edition and language fields plus the data dictionary
 * reader. Per-user language and property choices use the ASP.NET session and cookies when an
 * HttpContext exists.
 */
global using ObtavelConfig = OBTAVEL.Common.PsvConfig;
using System;
using System.Web;
using System.Text;
using System.IO;
using System.Data;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Globalization;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

using OBTAVEL.DataDict;

using PSVCore;
using DDK = PSVCore.DDK;
using PSVAgent = PSVCore.PSVAgent.PSVAgentConfig;
using System.Web.UI.WebControls;
using PSVCore.PSVAgent;
using PSVCore.Web; 

namespace OBTAVEL.Common
{
   /// <summary>
   /// Get descriptions and strings for data dictionary keys and values.
   /// </summary>
   public class PsvConfig
	{
        #region	Constructor & Destructor
		/// <summary>
		/// No instance can be created from outside, so every member is reached statically and all
		/// cached state is shared by the whole process.
		/// </summary>
		private PsvConfig()
		{
		}
        #endregion  //	Constructor & Destructor

        #region Help Locations

        /// <summary>
        /// Name written into the Printer row that DesktopGroupID creates when no desktop group ID
        /// is configured yet.
        /// </summary>
        private const string	DESKTOPGROUPDEFAULTNAME = "Desktop Printers";	// Desktop Printer Group Name saved in DB

        /// <summary>
        /// Because this is const, its value is compiled into any caller that uses it; the keys
        /// below are public static fields instead, so other code can reassign them and the
        /// properties use whatever value they hold at call time.
        /// </summary>
        public  const int iKeyEmailMethod   = 3504;

        /// <summary>
        /// Config-table keys read by the properties further down; several take their value from the
        /// DDK enum, so they follow that enum's numbering.
        /// </summary>
        public static int iKeySnmpGet = 2089;
        public static int iKeyEmailMaxRetry = 3417;
        public static int iKeyStatusIconTimeout = 3368;
        public static int iKeyAutoRefreshTimeout = 4312;
        public static int iKeyAutoSetOnline = 4318;
        public static int iKeyRetryInterval = (int)DDK.Retry_Interval;
        public static int iKeyRetryMaxIntervalForPrinter = (int)DDK.Retry_Max_Interval_For_Printer;
        public static int iKeyQueryPJL = (int)DDK.Enable_PJL_Collection;
        public static int iKeyVLIEnabled = (int)DDK.USE_VLI_Tables;
        public static int iKeyUseDnsAddresses = (int)DDK.UseDnsAddresses;
        public static int iKeyDesktopGroup = 3366;
        public static int iKeyVELSAREXService = 3367;
        public static int iKeyVELSAREXSubGroup = 2869;
        public static int iKeyAlertsInterval = 673;
        public static int iKeyWorkingTime = 3757;
        public static int iKeySiteGuid = 3762;
        /// <summary>
        /// Bounds enforced by the SnmpGetTimeout and EmailMaxRetry setters, inclusive at both ends;
        /// the defaults are returned by the getters when the row is missing, cannot be parsed, or
        /// the database read fails.
        /// </summary>
        public static int iSnmpGetTimeoutMin = 1;
        public static int iSnmpGetTimeoutMax = 15;
        public static int iSnmpGetTimeoutDefault = 5;
        public static int iEmailMaxRetryMinValue = 0;
        public static int iEmailMaxRetryMaxValue = 5;
        public static int iEmailMaxRetryDefault = 0;

        /// <summary>
        /// Null in these nullable caches means not yet loaded. ClearCache resets iSnmpGetTimeout,
        /// iEmailMaxRetry and iStatusIconTimeout; the other ones here keep their value until the
        /// process ends.
        /// </summary>
        private static int? iSnmpGetTimeout = null;
        private static int? iEmailMaxRetry = null;
        private static int? iStatusIconTimeout = null;
        private static int? iAutoRefreshTimeout = null;
        private static int? iRetryInterval = null;
        private static int? iRetryMaxIntervalForPrinter = null;
        private static bool? bQueryPJL = null;
        /// <summary>
        /// Predefined Windows handle value for HKEY_LOCAL_MACHINE, passed to RegistryUtility as the
        /// root of every registry read and write in this class.
        /// </summary>
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// _RegistryPath holds the product's own values (web settings, connection string, language,
        /// flags); _RegistryPathU is the uninstall entry, read for InstallLocation, DisplayVersion,
        /// ProdKey and the installed edition.
        /// </summary>
        private const string _RegistryPath = @"Software\PrintSuperVision";
        private const string _RegistryPathU = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{BB14497F-0E1B-4E79-8B02-DEC377154856}";

        /// <summary>
        /// Null until EmailProperties first reads the database; SetEmailProperties and ClearCache
        /// replace or reset it.
        /// </summary>
        public static List<int> liKeysEmailProperties = null;
        private static List<int> liKeysReportProperties = null;

        /// <summary>
        /// Caches the IsWow64Process result once per cache lifetime; ClearCache sets it back to
        /// null.
        /// </summary>
        private static bool? _isWow64Process = null;
        /// <summary>
        /// Cache for WorkingTime; ClearCache does not reset it, so only the WorkingTime setter
        /// changes it after the first read.
        /// </summary>
        private static string strWorkingTime = null;

        #endregion

        public static bool bUseADVAPIDLL = true;

        #region Configutations
        /// <summary>
        /// Per-key cache of raw config-table values, guarded by _ConfigDictLock. A missing row is
        /// stored as null, so it is not queried again until a reload is requested or ClearCache
        /// drops the whole dictionary.
        /// </summary>
        private static Dictionary<int, string> _ConfigDict = null;
        #endregion

        #region Data dictionary
        /// <summary>
        /// Filled by LoadDataDictionary and read through the datadict property.
        /// </summary>
        private static DataDictReader _DataDict = null;
        private static int _MaxRegion = 0;

        public static int PASSWORD_MIN_LENGTH = 6;
        /// <summary>
        /// objLockDD serializes dictionary loading; _ConfigDictLock guards every access to
        /// _ConfigDict in ReadN, Save and ClearCache.
        /// </summary>
        private static object objLockDD = new object();
        private static object _ConfigDictLock = new object();

        private static string _HomePageUrl = null;
        private static string _SuppliesID = null, _Supplies = null;
        private static string _HomePageTitle = null;
        private static string _Region = null;
        private static string _LanguageID = null;
        private static int? _DefaultLanguageId = null;

        private static string _Customer = null;
        
		private static string _Edition = null;
		private static bool? _IsEntEditionEnabled = null;
		private static string _InstalledEdition = null;

        private static bool? _B6300JobLogsSupported = null;
        private static bool? _XIPJobLogsSupported = null;
        private static bool? _MB7xxLoggingSupported = null;
        private static bool? _CX4545LoggingSupported = null;
        private static bool? _AutoSetOnline = null;

        private static int? _iEmailMethod = null;
		
		/// <summary>
		/// The null check runs outside the lock, so two threads may both enter LoadDataDictionary
		/// one after the other. The second one sees _DataDict already set and skips rebuilding the
		/// reader, but it still re-reads the region file. The setter replaces the reader without
		/// taking the lock.
		/// </summary>
		public static DataDictReader datadict
		{
            get
            {
                if (_DataDict == null)
                {
                    lock(objLockDD)
                        LoadDataDictionary();
                }
                return _DataDict;
            }
            set { _DataDict = value; }
		}
        #endregion
        #region Desktop Printer
        /// <summary>
        /// Get/(create if not exist) desktop printer group P_ID
        /// </summary>
        public static int DesktopGroupID
        {
            // When the stored ID is missing or not numeric, a new group is created on every such
            // read. Read returns "" for a missing row, and TryParse rejects "", which leads to the
            // same branch.
            get
            {
                int iDesktopGroupID;
                string sDesktoGroupID = Read(iKeyDesktopGroup);


                if (sDesktoGroupID == null ||
                    !int.TryParse(sDesktoGroupID, out iDesktopGroupID))
                {
                    //  create a new desktop group
                    using (PSVDB pdb = CommonBase.NewPSVDB())
                    {
                        // Creates the group row: P_ID comes from Engine.GetNextID, the type is
                        // LOCAL and the name is the fixed default. The new ID is saved to config
                        // only after the insert affects a row; otherwise the getter throws and
                        // nothing is stored.
                        PSVCore.ObtavelDatabase.SqlParams sp = new PSVCore.ObtavelDatabase.SqlParams("Printer");
                        iDesktopGroupID = Engine.GetNextID(pdb, "Printer", "P_ID");
                        sp.SetEq("P_ID", iDesktopGroupID, PSVCore.DType.Int);
                        sp.SetEq("Type", (int)TypePrinter.LOCAL, PSVCore.DType.Int);
                        sp.SetEq("Name", DESKTOPGROUPDEFAULTNAME, PSVCore.DType.String);
                        if (pdb.db.ExecSqlInsertParams(sp) > 0)
                            Save(iKeyDesktopGroup, iDesktopGroupID.ToString());
                        else
                            throw new Exception("Can not add desktop printer group");

                        // Then add desktop printers to the new created group
                        using (PSVDB pdbx = CommonBase.NewPSVDB())
                        {
                            // The reader stays open on pdb while the loop inserts through the
                            // second connection pdbx, so each insert runs on a connection without
                            // an active reader. Every printer whose Protocol is 'PJL' becomes a
                            // member of the new group.
                            pdb.db.GetReader("select [P_ID] from [Printer] where [Protocol] = 'PJL'");
                            while (pdb.db.Read())
                            {
                                int iPrinterID = pdb.db.ReadInt0("P_ID");
                                sp = new PSVCore.ObtavelDatabase.SqlParams("PrinterGroup");
                                sp.SetEq("ParentP_ID", iDesktopGroupID, PSVCore.DType.Int);
                                sp.SetEq("P_ID", iPrinterID, PSVCore.DType.Int);
                                sp.SetEq("LastUpdate", DateTime.Now, PSVCore.DType.DateTime);
                                // A failed membership insert is only logged, so the group can end
                                // up with fewer members and the getter still returns its ID.
                                if (pdbx.db.ExecSqlInsertParams(sp) <= 0)
                                    Engine.LogMessage("Error adding printer into desktop printers group");
                            }// while
                        }//using
                    }//using
                }//if
             
                return iDesktopGroupID;
            }//get
        }//property
		#endregion
        /// <summary>
        /// Service URL held under iKeyVELSAREXService. It goes through Read and Save, so a missing
        /// row comes back as "" and a write also updates the shared key cache.
        /// </summary>
        public static string VELSAREXServiceUrl
        {
            get
            {
                return Read(iKeyVELSAREXService);
            }
            set
            {
                Save(iKeyVELSAREXService, value);
            }
        }

        /// <summary>
        /// Read-only view of key iKeyVELSAREXSubGroup; "" when the row is missing.
        /// </summary>
        public static string VELSAREXSubGroup
        {
            get
            {
                return Read(iKeyVELSAREXSubGroup);
            }
        }

        #region Email configuration
        /// <summary>
        /// Key 756 holds a comma-separated list of property keys. DbRead returns null only when the
        /// row is absent, and only then is the built-in default list used. For example, "450,126,x"
        /// gives [450, 126]. The parsed list is cached until SetEmailProperties or ClearCache.
        /// </summary>
        public static List<int> EmailProperties
        {
            get
            {
                if (liKeysEmailProperties == null)
                {
                    string sArr = DbRead(756);
                    if (sArr == null)
                        sArr = csvKeysDefaultProperties;
                    liKeysEmailProperties = Csv2ListInt(sArr);
                }
                return liKeysEmailProperties;
            }
        }

        /// <summary>
        /// Returns TargetDirectory\tmp and creates it first if needed, so callers can write
        /// attachment files there at once.
        /// </summary>
        public static string GetDirectoryForAttachments()
        {
            string sPath = TmpDirectory;
            if (!Directory.Exists(sPath))
                Directory.CreateDirectory(sPath);
            return sPath;
        }

        /// <summary>
        /// Write-only: updates the cached list, saves the raw CSV under key 756, then asks the
        /// engine process over IPC to reload that key. A failed IPC call is logged and not
        /// rethrown, so the database value stands even when the engine does not hear about it.
        /// </summary>
        public static string SetEmailProperties
        {
            set
            {
                int iKeyProperties = 756;

                liKeysEmailProperties = Csv2ListInt(value);
                DbSave(iKeyProperties, value);

                try
                {
                    PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "ReloadConfigKeys", new string[] { iKeyProperties.ToString() }, null, TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    PSVCore.TraceUtil.LogMessage(@"Error in sending IPC message to Engine to reload Email Properties key");
                    PSVCore.TraceUtil.LogError(ex);
                }
            }
        }
		#endregion

		#region Report configuration

        /// <summary>
        /// Same scheme as EmailProperties but under key 3384, with the same default list.
        /// </summary>
        public static List<int> ReportProperties
        {
            get
            {
                if (liKeysReportProperties == null)
                {
                    liKeysReportProperties = Csv2ListInt(DbRead(3384) ?? csvKeysDefaultProperties);
                }
                return liKeysReportProperties;
            }
        }

        /// <summary>
        /// Splits on commas and keeps each piece that int.TryParse accepts; surrounding spaces are
        /// allowed. For example, "450, 12,,abc" gives [450, 12]. Null or empty input gives an empty
        /// list rather than null.
        /// </summary>
        private static List<int> Csv2ListInt(string csv)
        {
            List<int> li = new List<int>();
            if (!string.IsNullOrEmpty(csv))
            {
                int value;
                foreach (string s in csv.Split(','))
                    if (int.TryParse(s, out value))
                        li.Add(value);
            }
            return li;
        }

        /// <summary>
        /// Write-only: replaces the cached report list and stores the CSV under key 3384. Unlike
        /// SetEmailProperties, no IPC message is sent.
        /// </summary>
        public static string SetReportProperties
        {
            set
            {
                liKeysReportProperties = Csv2ListInt(value);
                DbSave(3384, value);
            }
        }
		#endregion

		#region Custom mail properties
		// Method not currently used.
		private static void _setPropertiesOf(string sArr, SortedDictionary<int, bool> dProperties)
		{
			if (dProperties == null)
				dProperties = new SortedDictionary<int, bool>();
			else
				dProperties.Clear();
			int iKey;
			foreach (string s in sArr.Split(','))
			{
				if (int.TryParse(s, out iKey))
					dProperties[iKey] = true;
			}
		}
		#endregion

        #region Query generation
        /// <summary>
        /// Exact, case-sensitive match against "true", so a stored "True" counts as false here,
        /// unlike ReadBool.
        /// </summary>
        public static bool AccountNumIsPIN
        {
            get
            {
                return Read(4347) == "true";
            }
        }
        #endregion

		#region Database
		// Save Config into database
		public static void DbSave(int iKey, string sValue)
		{
			// Opens a connection just for this one save and disposes it afterwards.
			using (PSVDB pdb = CommonBase.NewPSVDB())
				DbSave(pdb, iKey, sValue);
		}
		/// <summary>
		/// Works as an upsert. It first updates the row for the key and returns only if exactly one
		/// row changed; any other count leads to an insert. The insert's Desc column comes from the
		/// data dictionary name in the current language, which can trigger LoadDataDictionary. An
		/// exception is thrown if the insert also does not affect exactly one row.
		/// </summary>
		public static void DbSave(PSVDB pdb, int iKey, string sValue)
		{
            PSVCore.ObtavelDatabase.SqlParams sqlParam = new PSVCore.ObtavelDatabase.SqlParams("Config");
            sqlParam.WhereEq("Key", iKey, PSVCore.DType.Int);
            sqlParam.SetEq("Value", sValue, PSVCore.DType.String);
            //  Try to update value
            if (1 == pdb.db.ExecSqlUpdateParams(sqlParam))
            {
                return;
            }

            //  If updation returns 0 then insert a new row
            sqlParam = new PSVCore.ObtavelDatabase.SqlParams("Config");
            sqlParam.SetEq("Key", iKey, PSVCore.DType.Int);
            sqlParam.SetEq("Desc", datadict.StringName(iKey, GetLanguageId()), PSVCore.DType.Text);
            sqlParam.SetEq("Value", sValue, PSVCore.DType.String);
            if (1 == pdb.db.ExecSqlInsertParams(sqlParam))
            {
                return;
            }
            throw new Exception("Error saving config " + iKey + " into database");
        }
		/// <summary>
		/// Opens its own connection from CommonBase.NewPSVDB and delegates to the overload below.
		/// </summary>
		public static int DbRead(int iKey, int iDefault)
		{
			using (PSVDB pdb = CommonBase.NewPSVDB())
				return DbRead(pdb.db, iKey, iDefault);
		}

		/// <summary>
		/// Returns iDefault when no row exists or the value does not parse as an integer; for
		/// example, "abc" or an empty value gives iDefault. Any database error is logged and
		/// rethrown as ApplicationException, which the timeout properties catch to fall back to
		/// their defaults.
		/// </summary>
		public static int DbRead(PSVCore.ObtavelDatabase pdb, int iKey, int iDefault)
		{
			try
			{
				// iKey is an int, so the concatenated SQL contains only digits and an optional
				// minus sign.
				pdb.GetReader("select [value] from [config] where [key] = " + iKey);
				if (pdb.Read())
				{
					string sValue = pdb.ReadStrN("Value");
					int iValue;
					if (int.TryParse(sValue, out iValue))
						return iValue;
				}
				return iDefault;
			}
			catch (Exception e)
			{
				PSVCore.TraceUtil.LogMessage("Error reading Config key: " + iKey);
				PSVCore.TraceUtil.LogError(e);
				throw new ApplicationException("Failed to load configuration settings from the database.  Please ensure that the database configuration is valid and that the database server is running.", e);
			}
		}
		

		/// <summary>
		/// Uses EditionOption.NewPsvDatabase for its connection, unlike the integer overload, which
		/// uses CommonBase.NewPSVDB.
		/// </summary>
		public static string DbRead(int iKey)
		{
			using (PSVCore.ObtavelDatabase pdb = PSVCore.EditionOption.NewPsvDatabase())
				return DbRead(pdb, iKey);
		}

		/// <summary>
		/// Returns null only when no row exists; an existing row returns whatever ReadStrN yields
		/// for its value. Errors are wrapped in ApplicationException just as in the integer
		/// overload.
		/// </summary>
		public static string DbRead(PSVCore.ObtavelDatabase pdb, int iKey)
		{
			try
			{
				pdb.GetReader("select [value] from [config] where [key] = " + iKey);
				if (pdb.Read())
					return pdb.ReadStrN("Value");
				else
					return null;
			}
			catch (Exception e)
			{
				PSVCore.TraceUtil.LogMessage("Error reading Config key: " + iKey);
				PSVCore.TraceUtil.LogError(e);
				throw new ApplicationException("Failed to load configuration settings from the database.  Please ensure that the database configuration is valid and, in the case of SQL Server / Express, that the database server is running.", e);
			}
		}
		#endregion

		#region Read/Save DataDictionary Key
		/// <summary>
		/// Read data from config table using config key.
		/// If Data is not found, then return Empty string
		/// </summary>
		public static string Read(int iKey)
		{
            string ret = ReadN(iKey);
            if (ret != null)
                return ret;
            else
                return string.Empty;
        }
        /// <summary>
        /// With bReload true, the cached value is replaced by a fresh database read before
        /// validation.
        /// </summary>
        public static string Read(int iKey, bool bReload)
        {
            string ret = ReadN(iKey, bReload);
            if (ret != null)
                return ret;
            else
                return string.Empty;
        }

        public static string Read(DDK dKey)
        {
            return Read((int)dKey);
        }
        /// <summary>
        /// Case-insensitive match against "true"; any other text, including the "" that Read
        /// returns for a missing row, gives false.
        /// </summary>
        public static bool ReadBool(DDK dKey)
        {
            return (0 == string.Compare(Read((int)dKey), "true", StringComparison.InvariantCultureIgnoreCase));
        }
        /// <summary>
        /// An empty or unparsable value gives null. SaveDtn stores "" for null, so a saved null
        /// reads back as null. TryParse uses the current culture.
        /// </summary>
        public static DateTime? ReadDtn(int key)
        {
            String value = Read(key);
            DateTime dt;
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, out dt))
                return dt;

            return null;
        }

        /// <summary>
        /// Returns defaultValue both for an empty stored value and for text that double.TryParse
        /// rejects in the current culture.
        /// </summary>
        public static double? ReadDoubleN(int key, double? defaultValue) 
        {
            string value = Read(key);
            double outValue;
            return string.IsNullOrEmpty(value) || !double.TryParse(value, out outValue)
                ? defaultValue
                : outValue;
        }

        public static void SaveDtn(int key, DateTime? value)
        {
            Save(key, value.HasValue == false ? "" : DateTimeUtil.DateTimeStr(value.Value));
        }

        /// <summary>
        /// Saves "true" for any non-empty sVal and "false" for null or ""; the text itself is not
        /// parsed, so "false" and "0" are both stored as "true".
        /// </summary>
        public static void SaveBool(DDK dKey, string sVal)
        {
            Save(dKey, !string.IsNullOrEmpty(sVal));
        }

        /// <summary>
        /// The database read and GetDefaultValue both run while _ConfigDictLock is held, so
        /// concurrent readers wait on each other. GetDefaultValue may call Save, which takes the
        /// same lock again; C# lock is re-entrant for the same thread, so this does not deadlock.
        /// Only the raw value is cached, not the default. For example, if key 4364 holds "yes",
        /// validation fails, "true" is saved and returned, and the cache now holds "true".
        /// </summary>
        public static string ReadN(int iKey, bool bReload)
        {
            string sConfig,ret;
            lock (_ConfigDictLock)
            {
                if (_ConfigDict == null)
                    _ConfigDict = new Dictionary<int, string>();

                if (!_ConfigDict.ContainsKey(iKey) || bReload)
                    _ConfigDict[iKey] = DbRead(iKey);

                sConfig = _ConfigDict[iKey];
                if (IsValidConfigValue(iKey, sConfig))
                    ret = sConfig;
                else
                    ret = GetDefaultValue(iKey);
            }

            return ret;
        }

        public static string ReadN(int iKey)
        {
            return ReadN(iKey, false);
        }

        /// <summary>
        /// Null is always invalid, which sends a missing row to GetDefaultValue. Keys 4187 and 4345
        /// also reject whitespace-only text, and keys 4364 and 4365 must parse as a boolean
        /// (bool.TryParse ignores case). Every other key accepts any non-null value, including "".
        /// </summary>
        private static bool IsValidConfigValue(int iKey, string value)
        {
            //  1st, there must be a value
            if (value == null)
                return false;

            switch (iKey)
            {
                //  For non-empty strings, make sure it is not empty or whitespace
                case 4187:
                case 4345:
                    return (value ?? "").Trim().Length > 0;
                    
                case 4364:
                case 4365:
                    bool temp;
                    return bool.TryParse(value ?? "", out temp);
                
                default:
                    return true;
            }
        }

        /// <summary>
        /// Only the special keys persist their default through Save, so later reads find a stored
        /// value. The dictionary-based default is returned without being saved, so it is recomputed
        /// on each invalid read.
        /// </summary>
        public static string GetDefaultValue(int iKey)
        {
            switch (iKey)
            {
                case 4187:
                    try
                    {
                        // Asks the engine for the machine's NT domain. On success the first
                        // message item is saved and returned. On a non-success status, a timeout
                        // or any exception, null is returned and nothing is saved, so the next
                        // read asks again.
                        var res = PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "GetComputerNTDomainName", (string[])null, null, TimeSpan.FromSeconds(10));
                        if (res.Status == "Success")
                        {
                            Save(4187, res.Message[0]);
                            return res.Message[0];
                        }
                        else
                            return null;
                    }
                    catch
                    {
                        return null;
                    }

                case 4345:
                    try
                    {
                        string serverName = "PSVServer";
                        Save(4345, serverName);
                        return serverName;
                    }
                    catch
                    {
                        return null;
                    }

                case 4364:
                    Save(4364, "true");
                    return "true";

                case 4365:
                    Save(4365, "false");
                    return "false";

                case 4363:
                    try
                    {
                        // Key 4363 gets a freshly generated ID. Because 4363 has no validation
                        // rule, this branch runs only when the row is missing. If generation or
                        // saving throws, null is returned.
                        string serverID = PSVAgentConfig.GenerateServerID();
                        Save(4363, serverID);
                        return serverID;
                    }
                    catch
                    {
                        return null;
                    }

                default:
                    //  Check if the data dictionary has a default value for the key
                    StringElement se = datadict.GetString1(iKey, 1);    //  Only want description, not values
                    // A default exists only when the key's dictionary text starts with "Default:"
                    // (any case). For example, "Default:30" yields "30"; any other text, or no
                    // entry at all, yields null.
                    if (se == null || se.Name.StartsWith("Default:", StringComparison.InvariantCultureIgnoreCase) == false)
                        return null;
                    return se.Name.Substring("Default:".Length);
            }
        }

        /// <summary>
        /// Falls back to iDefault when the value is missing, blank or not an integer; for example,
        /// "12a" gives iDefault.
        /// </summary>
        public static int ReadInt(int iKey, int iDefault)
        {
            int iRet;
            if (!int.TryParse(Read(iKey), out iRet))
                iRet = iDefault;
            return iRet;
        }

        /// <summary>
        /// Has no fallback: when ReadN returns null, or text that is not an integer, int.Parse
        /// throws, and callers such as AutoRefreshTimeout then cache nothing.
        /// </summary>
        public static int ReadInt(int iKey)
        {
            return int.Parse(ReadN(iKey));
        }

        /// <summary>
        /// The database write happens inside the lock and before the cache update, so if DbSave
        /// throws, the cache keeps its old value. The return value is 1 when sValue differs from
        /// the cached value and 0 otherwise; a key not cached yet counts as null, so saving any
        /// non-null value returns 1.
        /// </summary>
        public static int Save(int iKey, string sValue)
        {
            string oldValue;
            lock(_ConfigDictLock)
            {
                if (_ConfigDict == null)
                    _ConfigDict = new Dictionary<int, string>();

                if (_ConfigDict.ContainsKey(iKey) == true)
                    oldValue = _ConfigDict[iKey];
                else
                    oldValue = null;
                DbSave(iKey, sValue);
                _ConfigDict[iKey] = sValue;
            }
            return (oldValue != sValue) ? 1 : 0;
        }
        public static int Save(DDK dKey, string sValue)
        {
            return Save((int)dKey, sValue);
        }
        /// <summary>
        /// Writes lowercase "true"/"false", which ReadBool and the exact-match readers both
        /// recognize.
        /// </summary>
        public static int Save(DDK dKey, bool bValue)
        {
            return Save((int)dKey, bValue ? "true" : "false");
        }
        public static int Save(DDK dKey, int iValue)
        {
            // For this key the value first passes through the TonerReplacedValue setter, which
            // throws outside 1–100 before anything is written to the database.
            if (dKey == DDK.iKeyToReplacedValue)
                TonerReplacedValue = iValue;
            return Save((int)dKey, iValue.ToString());
        }

        /// <summary>
        /// Positive keys take their name from the data dictionary. Only keys of type 7 are wrapped
        /// in parentheses; all others return the plain name. Keys of zero or below take their name
        /// from PSVVarKey.UserAttributeName and are always wrapped when non-empty. Brackets and
        /// parentheses are stripped only at the ends before wrapping, so "[Cost]" becomes "(Cost)".
        /// </summary>
        public static string StringName(int iKey, int languageId)
        {
            string name;
            if (iKey > 0)
            {
                name = datadict.StringName(iKey, languageId);
                KeyElement key = datadict.GetKey(iKey);
                if (key == null || key.iType != 7)
                    return name;
            }
            else
                name = PSVVarKey.UserAttributeName(iKey);

            if (!string.IsNullOrEmpty(name))
                return "(" + name.Trim('(', ')', '[', ']') + ")";
            return name;
        }

        /// <summary>
        /// Uses GetLanguageId, which reads the language cookie and falls back to DefaultLanguageId
        /// outside a web request.
        /// </summary>
        public static string StringName(int iKey)
        {
            return StringName(iKey, GetLanguageId());
        }

        public static string StringName(DDK eKey)
        {
            return StringName((int)eKey, GetLanguageId());
        }

        public static string StringDesc(int iKey, int languageId)
        {
            return datadict.StringDesc(iKey, languageId);
        }
        #endregion

		#region Update Data Dictionary
		
		/// <summary>
		/// Must run before the region fields, the edition and DefaultLanguageId are usable; their
		/// getters call it when their backing field is null.
		/// </summary>
		public static void LoadDataDictionary()
		{
			// Check Brand
			string sVersion, sCurrEdit;
			// Fills _Region and _Brand from the region text file in the install Data directory.
			// The edition is lowercased before use, so the rest of the class compares editions
			// against lowercase strings such as "ez" and "ent".
			Engine.ReadRegionTxt(TargetDirectory + @"\Data\", out _Region, out _Brand, out sCurrEdit, out sVersion);
			sCurrEdit = sCurrEdit.ToLower();
			// Update installed edition
			if (InstalledEdition == null)
				InstalledEdition = sCurrEdit;
			// The Edition setter also sets _EditionIsChanged, so the next Save() writes the region
			// file back through Engine.WriteRegionTxt.
			Edition = sCurrEdit;

			int iMaxRegion = 0;
            string langID = null;
			// GetRegionData sets every out value, using "" for anything it cannot read, so after
			// one call the HomePageUrl and HomePageTitle getters no longer trigger a reload.
			GetRegionData(_Region, TargetDirectory + @"\Data\", out _HomePageUrl, out _HomePageTitle, out langID, out _SuppliesID, out iMaxRegion);

            // The language read from the region data is replaced by the registry-backed
            // LanguageID, which is "11" when the registry has no value.
            langID = LanguageID;

            int id;
            // A language ID that is not numeric falls back to Language.DEFAULT_ID.
            if (int.TryParse(langID, out id))
                _DefaultLanguageId = id;
            else
                _DefaultLanguageId = Language.DEFAULT_ID;

            // load data disctionary
            if (_DataDict == null)
            {
                // The reader is built only once per process, since ClearCache does not reset
                // _DataDict. The strings file Strings{id}.xml is loaded only for a non-default
                // language; for example, language 3 loads Data\Strings3.xml.
                DataDictReader dataDict = DataDictReader.GetDataDict();
                dataDict.InitXml(TargetDirectory + @"\data\DataDict.xml", iMaxRegion, new Hashtable());
                dataDict.LoadLanguages(TargetDirectory + @"\data\Languages.xml");
                if (_DefaultLanguageId.Value != Language.DEFAULT_ID)
                    dataDict.LoadStrings(TargetDirectory + @"\Data\Strings" + _DefaultLanguageId.Value + ".xml", _DefaultLanguageId.Value);
                _DataDict = dataDict;
            }
        }
		
		#endregion //Methods

        #region set-up Engine by using Remoting

        /// <summary>
        /// Ask Engine to release any resource.
        /// </summary>
        public static void ClearEngineCache()
        {
            // Sends the ClearCache IPC message only when the engine service is installed and
            // running; every exception is swallowed, so callers never learn whether the engine
            // received it.
            try
            {
                if (ServiceControllerExtension.IsInstalled("PrintSuperVision Engine")
                    && ServiceControllerExtension.GetStatus("PrintSuperVision Engine") == ServiceControllerStatus.Running)
                    
                    PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "ClearCache", (string[])null, null, TimeSpan.FromSeconds(15));

            }
            catch
            {
            }
        }
        /// <summary>
        /// Unlike ClearEngineCache, this throws ApplicationException when the engine is missing or
        /// stopped, and it lets any IPC exception reach the caller.
        /// </summary>
        public static PSVCore.Remoting.IpcMessageResponse ResetEngineDataCollectionTimer()
        {
            if (ServiceControllerExtension.IsInstalled("PrintSuperVision Engine")
                && ServiceControllerExtension.GetStatus("PrintSuperVision Engine") == ServiceControllerStatus.Running)

                return PSVCore.Remoting.IpcSender.SendMessage(
                                    "PSVEngine", 
                                    "ResetDataCollectionTimer", (string[])null, null, TimeSpan.FromSeconds(15));
            else
                throw new ApplicationException("Engine not installed or not running");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Resets the cached web settings so the next getter reads the registry again. Only the
        /// public-site-name changed flag is cleared here, so the other flags stay set and a later
        /// Save() writes back the values that the getters reload.
        /// </summary>
        public static void ClearWebConfigCache()
        {
            _WebServer = null;
            _WebSiteName = null;
            _WebAuthType = null;
            _IsWindowsAuthentication = null;

            _PublicWebSiteName = null;
            _PublicWebSiteNameIsChanged = false;
            _PublicSiteVirtualDirectory = null;
            _Port = null;
            _VirtualDirectory = null;

            _SiteAddress = null;
        }
        /// <summary>
        /// The dictionary cache is reset under its lock, while the other fields are reset without
        /// locking. _DataDict, TargetDirectory, LanguageID, SuppliesID, SiteGUID, ServerID,
        /// WorkingTime, PsvVersion and the other caches not listed here survive the call.
        /// </summary>
        public static void ClearCache()
        {
            iSnmpGetTimeout = null;
            iEmailMaxRetry = null;
            iStatusIconTimeout = null;
            liKeysEmailProperties = null;
            _iEmailMethod = null;
            liKeysReportProperties = null;
            _IsTraceEnabled = null;

            _isWow64Process = null;
            _readOnly = null;

            lock (_ConfigDictLock)
                _ConfigDict = null;
            _HomePageUrl = null;
            _SuppliesID = null;
            _HomePageTitle = null;
            _Region = null;
            _DefaultLanguageId = null;

            _Edition = null;
            _Version = null;
            ClearProfile();

            _Version = null;
            _ConnectionString = null;
            _IsSqlServerRunning = null;
            _IsSqlExpressRunning = null;
            _IsSqlCompactInstalled = null;

            _LocalSiteName = null;
            strSiteDataForwardingURL = null;
            _UseIEProxySettings = null;
            _ProxyConfig = null;
            _DataSyncTime = null;
            _DataSyncInterval = null;

            ClearWebConfigCache();
            ClearEntEditionEnabled();
        }

		/// <summary>
		/// Write in-memory changes to database
		/// </summary>
		public static void Save()
		{
			try
			{
				if (_WebServerIsChanged)
				{
					SetRegistryValue("webserver", WebServer, PSVCore.RegistryDataType.String);
					_WebServerIsChanged = false;
				}
				if (_WebAuthTypeIsChanged)
				{
					// The flag is set only by the WebAuthType setter, which assigns the value at
					// the same time, so Value is present whenever this runs. It is stored as a
					// DWORD holding the enum's integer value.
					SetRegistryValue("WebAuthType", (int)_WebAuthType.Value, PSVCore.RegistryDataType.DWord);
					_WebAuthTypeIsChanged = false;
				}
				if (_WebSiteNameIsChanged)
				{
					SetRegistryValue("Site", WebSiteName, PSVCore.RegistryDataType.String);
					_WebSiteNameIsChanged = false;
				}
                if (_PublicWebSiteNameIsChanged)
                {
                    // A null value, set by SaveWebPublicSite when no site is given, makes
                    // SetRegistryValue delete the registry value instead of writing it.
                    SetRegistryValue("PublicSite", _PublicWebSiteName, PSVCore.RegistryDataType.String);
                    _PublicWebSiteNameIsChanged = false;
                }
				if (_PortIsChanged)
				{
					SetRegistryValue("lPort", Port, PSVCore.RegistryDataType.DWord);
					_PortIsChanged = false;
				}
				if (_VirtualDirectoryIsChanged)
				{
					SetRegistryValue("sVirtualDirectory", VirtualDirectory, PSVCore.RegistryDataType.String);
					_VirtualDirectoryIsChanged = false;
				}
                if (_PublicSiteVirtualDirectoryIsChanged)
                {
                    SetRegistryValue("sPublicSiteVirtualDirectory", _PublicSiteVirtualDirectory, PSVCore.RegistryDataType.String);
                    _PublicSiteVirtualDirectoryIsChanged = false;
                }
				if (_SiteAddressIsChanged)
				{
					SetRegistryValue("SiteAddress", SiteAddress, PSVCore.RegistryDataType.String);
					_SiteAddressIsChanged = false;
				}
				if (_ConnectionStringIsChanged)
				{
					// SaveConnectionString encrypts the string before it reaches the registry.
					SaveConnectionString(ConnectionString);
					_ConnectionStringIsChanged = false;
				}
				if (_EditionIsChanged)
				{
					// Rewrites the region file in DataDirectory with the current region, brand,
					// edition and version.
					Engine.WriteRegionTxt(DataDirectory, Region, Brand, Edition, Version);
					_EditionIsChanged = false;
				}
			}
            catch (Exception e)
            { PSVCore.TraceUtil.LogError(e); }
		}
        /// <summary>
        /// Sets the server type from the enum's name (for example "IIS" or "EWS") and writes it to
        /// the registry at once.
        /// </summary>
        public static void SaveWebServerType(PSVCore.Web.WebServerType serverType)
        {
            WebServer = serverType.ToString();
            Save();
        }

        /// <summary>
        /// WebServer must already match the kind of site. For IIS, the virtual directory,
        /// authentication, port, site ID and address are all set, with an address of "" when the
        /// site has none. For EWS only anonymous authentication is accepted, and only the
        /// directory, port and Windows-authentication flag are set. For any other site type nothing
        /// is set, but Save() still writes any pending changes.
        /// </summary>
        public static void SaveWebInternalSite(PSVCore.Web.WebSite site, string virDirName, WebAuthenticationType authType)
        {
            if (site is PSVCore.Web.IISWebSite)
            {
                if (WebServer != "IIS")
                    throw new InvalidOperationException("An IIS web site cannot be configured unless IIS is used as the web server.");

                PSVCore.Web.IISWebSite iisSite = site as PSVCore.Web.IISWebSite;
                VirtualDirectory = virDirName;
                WebAuthType = authType;

                IsWindowsAuthentication = authType == WebAuthenticationType.Windows;
                Port = site.Port;
                WebSiteName = iisSite.Id;
                SiteAddress = iisSite.Address != null ? iisSite.Address.ToString() : "";
            }
            else if (site is PSVCore.Web.EWSWebSite)
            {
                if (WebServer != "EWS")
                    throw new InvalidOperationException("An EWS web site cannot be configured unless EWS is used as the web server.");
                if (authType != WebAuthenticationType.Anonymous)
                    throw new InvalidOperationException("Only Anonymous authentication is supported for an EWS web site.");

                VirtualDirectory = virDirName;
                IsWindowsAuthentication = false;
                Port = site.Port;
            }

            Save();
        }

        /// <summary>
        /// Passing null clears both public-site values; Save() then deletes the two registry values
        /// because they are null.
        /// </summary>
        public static void SaveWebPublicSite(PSVCore.Web.IISWebSite site, string virDirName)
        {
            if (site != null)
            {
                if (WebServer != "IIS")
                    throw new InvalidOperationException("The public web site cannot be configured unless IIS is used as the web server.");

                PublicWebSiteName = site.Id;
                PublicSiteVirtualDirectory = virDirName;
            }
            else
            {
                PublicWebSiteName = null;
                PublicSiteVirtualDirectory = null;
            }

            Save();
        }

        /// <summary>
        /// The region's entry must have more than four parts. Entry 1 is used as the URL only when
        /// it is not blank, and entries 3 and 4 are kept only when VB's Val reads a positive
        /// leading number. For example, "12abc" gives 12, so the text "12abc" is kept; "0" or "x"
        /// leaves "". maxRegion is set even when the lookup fails.
        /// </summary>
        private static void GetRegionData( string region, string dataDirectory, out string homePageUrl, out string homePageTitle, out string languageID, out string suppliesID, out int maxRegion )
        {
            string[] sLines = null;
            int iMaxRegion = 0;
            Hashtable keyTable = null;
            homePageUrl	= "";
            homePageTitle = "";
            languageID = "";
            suppliesID = "";
            if (Engine.GetRegionData(region, dataDirectory+@"\Regions.txt", ref sLines, ref iMaxRegion, ref keyTable)
                && sLines != null
                && sLines.Length > 4)
            {
                if (sLines[1].Trim() != "")
                    homePageUrl = sLines[1];
                homePageTitle = sLines[2];
                if (Microsoft.VisualBasic.Conversion.Val(sLines[3]) > 0)
                    languageID = sLines[3];
                if (Microsoft.VisualBasic.Conversion.Val(sLines[4]) > 0)
                    suppliesID = sLines[4];
            }
            maxRegion = iMaxRegion;
        }

        /// <summary>
        /// Scans Regions.txt as UTF-8 and returns the first line whose first field equals the ID
        /// and that has more than four fields; null when none matches. The name is the text before
        /// the first "(", so "France (FR)" becomes "France". A non-numeric language field gives 0.
        /// </summary>
        public static RegionData GetRegionData(int regionID)
        {
            RegionData data = null;
            using (StreamReader reader = new StreamReader(File.OpenRead(DataDirectory + @"\Regions.txt"), System.Text.Encoding.UTF8))
            {
                while (!reader.EndOfStream)
                {
                    string[] stringArray = reader.ReadLine().Split(new char[] { ',' });
                    if ((stringArray.Length > 4) &&
                        (stringArray[0] == regionID.ToString()))
                    {
                        data = new RegionData();
                        data.RegionID = regionID;
                        data.HomePageUrl = stringArray[1];
                        data.RegionName = stringArray[2].Split(new char[] { '(' })[0].Trim();
                        int languageID;
                        data.LanguageID = int.TryParse(stringArray[3], out languageID) ? languageID : 0;
                        data.SuppliesID = stringArray[4];
                        break;
                    }
                }
            }

            return data;
        }
        #endregion
        #region Registry
        /// <summary>
        /// Always reads the 64-bit registry view. Both a missing value and an ArgumentException
        /// give null; any other exception reaches the caller.
        /// </summary>
        public static string GetRegistryValue(string name)
        {
            try
            {
                object obj = PSVCore.RegistryUtility.GetValue(
                    HKEY_LOCAL_MACHINE,
                    _RegistryPath,
                    name, 
                    PSVCore.RegistryBitVersion.x64);

                return obj != null ? obj.ToString() : null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Null deletes the value instead of writing it; SetRegistryValue is the only path by which
        /// values under the product key are removed.
        /// </summary>
        public static void SetRegistryValue(string name, object value, PSVCore.RegistryDataType dataType)
        {
            if (value != null)
                PSVCore.RegistryUtility.SetValue(HKEY_LOCAL_MACHINE, _RegistryPath, PSVCore.RegistryBitVersion.x64, name, dataType, value);
            else
                PSVCore.RegistryUtility.DeleteValue(HKEY_LOCAL_MACHINE, _RegistryPath, PSVCore.RegistryBitVersion.x64, name);
        }

        /// <summary>
        /// "Version" is mapped to the uninstall entry's DisplayVersion, ignoring case. Every
        /// exception gives null, including the one from calling ToString on a missing value.
        /// </summary>
        public static string GetRegistryValueU(string name)
        {
            if (string.Compare(name, "Version", true, CultureInfo.InvariantCulture) == 0)
                name = "DisplayVersion";
            try
            {
                return PSVCore.RegistryUtility.GetValue(
                            HKEY_LOCAL_MACHINE,
                            _RegistryPathU,
                            name,
                            PSVCore.RegistryBitVersion.x64).ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Has no null branch, unlike SetRegistryValue; it always calls SetValue on the uninstall
        /// key.
        /// </summary>
        public static void SetRegistryValueU(string name, object value, PSVCore.RegistryDataType dataType)
        {
            PSVCore.RegistryUtility.SetValue(HKEY_LOCAL_MACHINE, _RegistryPathU, PSVCore.RegistryBitVersion.x64, name, dataType, value);
        }

        [DllImport("kernel32.dll", EntryPoint = "IsWow64Process")]
        private static extern bool IsWow64Process(IntPtr hProcess, ref bool isWow64Process);

        /// <summary>
        /// Returns the IsWow64Process result, which is true for a 32-bit process on 64-bit Windows.
        /// A failed call, or a kernel32 without that export, gives false.
        /// </summary>
        public static bool Is64Process
        {
            get
            {
                try
                {
                    if (!_isWow64Process.HasValue)
                    {
                        bool isWow64 = false;
                        isWow64 = IsWow64Process(System.Diagnostics.Process.GetCurrentProcess().Handle, ref isWow64) ? isWow64 : false;
                        _isWow64Process = isWow64;
                    }
                    return _isWow64Process.Value;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// An encrypted SQLConnectionS registry value takes precedence and is decrypted with
        /// ConnectionStringKey; otherwise the connection string points at psv.mdb in the data
        /// directory.
        /// </summary>
        private static string GetConnectionString(string dataDirectory)
        {
            string connectionString = GetRegistryValue("SQLConnectionS");
            if (string.IsNullOrEmpty(connectionString))
                connectionString = PSVCore.PsvDatabaseAccess.GetConnectionString(dataDirectory + @"\psv.mdb");
            else
                connectionString = PSVCore.Crypto.DES_B64_Dec(connectionString, ConnectionStringKey);
            return connectionString;
        }

        /// <summary>
        /// Encrypts with the same key that GetConnectionString decrypts with and stores the result
        /// under SQLConnectionS.
        /// </summary>
        private static void SaveConnectionString(string connectionString)
        {
            string encrypted = "";
            PSVCore.Crypto crypto = new PSVCore.Crypto();
            crypto.DES_B64_Enc(ConnectionString, ConnectionStringKey, ref encrypted);
            SetRegistryValue("SQLConnectionS", encrypted, PSVCore.RegistryDataType.String);
        }
        #endregion

        #region Static variables
        /// <summary>
        /// Each value below with an IsChanged partner is written to the registry only by Save():
        /// its setter records the value and sets the flag, and Save() writes it and clears the
        /// flag.
        /// </summary>
        private static string _ConnectionString = null;
        private static bool _ConnectionStringIsChanged = false;

        /// <summary>
        /// The server (i.e. IIS or EWS) acting as the PrintSuperVision web management server.
        /// </summary>
        private static string _WebServer = null;
        private static bool _WebServerIsChanged = false;

        private static PSVCore.Web.WebAuthenticationType? _WebAuthType = null;
        private static bool _WebAuthTypeIsChanged = false;
        private static string _WebSiteName = null;
        private static bool _WebSiteNameIsChanged = false;
        private static string _PublicWebSiteName = null;
        private static bool _PublicWebSiteNameIsChanged = false;

        private static int? _Port = null;
        private static bool _PortIsChanged = false;
        /// <summary>
        /// Filled once from the uninstall key's InstallLocation and never reset by ClearCache.
        /// </summary>
        private static string _TargetDirectory = null;
        private static string _VirtualDirectory = null;
        private static bool _VirtualDirectoryIsChanged = false;
        private static string _PublicSiteVirtualDirectory = null;
        private static bool _PublicSiteVirtualDirectoryIsChanged = false;
        private static string _Version = null;
        private static PSVCore.PsvVersion? _PsvVersion = null;
        
        /// <summary>
        /// 0 until LoadDataDictionary reads the region file.
        /// </summary>
        private static int _Brand = 0;
        
        private static bool _EditionIsChanged = false;
        
        private static bool? _IsWindowsAuthentication = null;
        private static bool _IsWindowsAuthenticationIsChanged = false;
        
        private static string _SiteAddress = null;
        private static bool _SiteAddressIsChanged = false;

        private static bool? _IsSqlServerRunning = null;
        private static bool? _IsSqlExpressRunning = null;
        private static bool? _IsMySqlRunning = null;
        private static bool? _IsSqlCompactInstalled = null;

        private static bool? _IsTraceEnabled = null;
        private static bool? _IsDbTraceEnabled = null;

        private static bool? _DEBUG = null;

        public static int DnsRetryMax = 2;

        /// <summary>
        /// Signature for the callback IsDbServiceRunning calls after starting a service;
        /// SqlConnection.ClearAllPools matches it.
        /// </summary>
        private delegate void NoArgDelegate();

        #endregion

        #region Constants
        private const string sRegKeySuppliesID = "SuppliesID";
        private const string sRegKeyLanguageID = "LanguageID";
        private const string LANGUAGE_COOKIE = "PSV_Language";
        private const string sRegKeyInstalledEdition = "InstalledEdition";
        /// <summary>
        /// Fallback list used by EmailProperties and ReportProperties when their config row does
        /// not exist.
        /// </summary>
        private const string csvKeysDefaultProperties = "450,126,125,123,422,1351";
        /// <summary>
        /// The same key both encrypts and decrypts the stored connection string, so changing it
        /// makes existing registry values unreadable.
        /// </summary>
        private const string ConnectionStringKey = "CHANGEME";
        #endregion

        #region Static properties

        // Properties
        public static string	HomePageUrl	    { get { if (_HomePageUrl == null) LoadDataDictionary(); return _HomePageUrl; } }
        /// <summary>
        /// Like HomePageUrl, triggers LoadDataDictionary only while the field is null; ClearCache
        /// resets both fields.
        /// </summary>
        public static string	HomePageTitle	{ get { if (_HomePageTitle == null) LoadDataDictionary(); return _HomePageTitle; } }

        /// <summary>
        /// Missing registry value gives "11". Setting null deletes the registry value, and because
        /// _Supplies becomes null the next read falls back to "11" again.
        /// </summary>
        public static string	SuppliesID
        {
            get
            {
                if (_Supplies == null)
                    _Supplies = GetRegistryValue(sRegKeySuppliesID) ?? "11";
                return _Supplies;
            }
            set
            {
                _Supplies = value;
                SetRegistryValue(sRegKeySuppliesID, value, PSVCore.RegistryDataType.String);
            }
        }

        /// <summary>
        /// Same registry-with-"11"-fallback pattern as SuppliesID. LoadDataDictionary reads this to
        /// choose the default language, and ClearCache does not reset it.
        /// </summary>
        public static string LanguageID
        {
            get
            {
                if (_LanguageID == null)
                    _LanguageID = GetRegistryValue(sRegKeyLanguageID) ?? "11";
                return _LanguageID;
            }
            set
            {
                _LanguageID = value;
                SetRegistryValue(sRegKeyLanguageID, value, PSVCore.RegistryDataType.String);
            }
        }


        public static string Region
        {
            get
            {
                return LanguageID;
            }
        }

        /// <summary>
        /// The language is accepted only when Data\Strings{id}.xml exists, so language 3 requires
        /// Strings3.xml. The User row's Language column is then updated for that user ID.
        /// </summary>
        public static void SaveUserLanguageIdDB(int userId, int languageId)
        {
            if (File.Exists(DataDirectory + @"\" + "Strings" + languageId + ".xml") == false)
                throw new ArgumentOutOfRangeException("languageId", @"Invalid language id specified.  There must be corresponding strings xml file in the PSV data directory.");

            using (PSVCore.ObtavelDatabase db = PSVCore.EditionOption.Current.GetPsvDatabase())
            {
                db.Update("User", "Language", languageId)
                  .Where.Fld("U_ID").EQ.Int(userId)
                  .Exec();
            }
        }

        /// <summary>
        /// Same file check as SaveUserLanguageIdDB, but the choice goes into a language cookie that
        /// expires in ten years, and only when a web response is available.
        /// </summary>
        public static void SaveUserLanguageId(int userId, int languageId)
        {
            if (File.Exists(DataDirectory + @"\" + "Strings" + languageId + ".xml") == false)
                throw new ArgumentOutOfRangeException("languageId", @"Invalid language id specified.  There must be corresponding strings xml file in the PSV data directory.");

            if (HttpContext.Current != null &&
                HttpContext.Current.Response != null &&
                HttpContext.Current.Response.Cookies != null)
            {
                HttpContext.Current.Response.Cookies[LANGUAGE_COOKIE].Value = languageId.ToString();
                HttpContext.Current.Response.Cookies[LANGUAGE_COOKIE].Expires = DateTime.Now.AddYears(10);
            }
        }

        /// <summary>
        /// Returns DefaultLanguageId when the user row is missing or its Language column is null.
        /// </summary>
        public static int LoadUserLanguageIdDB(int userId)
        {
            using (var db = PSVCore.EditionOption.Current.GetPsvDatabase())
            {
                if (db.DotSql.Select.Fld("Language")
                    .From.Tbl("User")
                    .Where.Fld("U_ID").EQ.Int(userId).Read())
                {
                    return db.ReadIntN("Language") ?? DefaultLanguageId;
                }
            }
            return DefaultLanguageId;
        }

        /// <summary>
        /// A missing or empty cookie gives DefaultLanguageId, but a non-empty cookie that does not
        /// parse gives 0, because TryParse leaves iValue at 0.
        /// </summary>
        public static int LoadUserLanguageId(int userId)
        {
            HttpCookie	cookie = null;
            
            if (HttpContext.Current != null &&
                HttpContext.Current.Request != null &&
                HttpContext.Current.Request.Cookies != null)
            {
                cookie = HttpContext.Current.Request.Cookies[LANGUAGE_COOKIE];
            }

            string value = null;
            if (cookie != null)
            {
                value = cookie.Value;
                if (!String.IsNullOrEmpty(value))
                {
                    int iValue;
                    int.TryParse(value.Trim(), out iValue);

                    return iValue;
                }
            }

            return DefaultLanguageId;
        }

        /// <summary>
        /// A positive language ID in the session wins. Otherwise the logged-in user's ID from the
        /// session is looked up in the database, and the result is stored back in the session.
        /// Without a user the default is stored in the session too, so later calls stop at the
        /// first check. Outside a web session the default is returned.
        /// </summary>
        public static int GetLanguageIdDB()
        {
            if (HttpContext.Current != null &&
                HttpContext.Current.Session != null)
            {
                int languageId;
                if (HttpContext.Current.Session["Language"] != null &&
                    int.TryParse(HttpContext.Current.Session["Language"].ToString(), out languageId) &&
                    languageId > 0)
                    return languageId;
                int userId;
                if (HttpContext.Current.Session["U_ID"] != null &&
                    int.TryParse(HttpContext.Current.Session["U_ID"].ToString(), out userId) &&
                    userId > 0)
                {
                    languageId = LoadUserLanguageIdDB(userId);
                    HttpContext.Current.Session["Language"] = languageId.ToString();
                    return languageId;
                }
                else
                {
                    HttpContext.Current.Session["Language"] = DefaultLanguageId.ToString();
                    return DefaultLanguageId;
                }
            }

            return PsvConfig.DefaultLanguageId;
        }

        /// <summary>
        /// Cookie-based and not session-based; the argument passed to LoadUserLanguageId is not
        /// used there.
        /// </summary>
        public static int GetLanguageId()
        {
            return LoadUserLanguageId(0);
        }

        /// <summary>
        /// Get string for ID and language
        /// </summary>
        /// <param name="id">String ID</param>
        /// <returns>String</returns>
        public static string s(string id)
        {
            // Looks up string id under the "PSV" application in the current cookie language.
            return PSVCore.Apps.Strings.String("PSV", id, PsvConfig.GetLanguageId());
        }

        /// <summary>
        /// Get key name for ID and language
        /// </summary>
        /// <param name="eKey">DDK that represents the key name to get - must be in format 'Title' rather than 'Title:'</param>
        /// <returns>Name</returns>
        public static string SN(PSVCore.DDK eKey)
        {
            return StringName(eKey);
        }

        /// <summary>
        /// Triggers LoadDataDictionary while the field is null, which is also the case after
        /// ClearCache.
        /// </summary>
        public static int DefaultLanguageId
        {
            get
            {
                if (_DefaultLanguageId == null)
                    LoadDataDictionary();
                return _DefaultLanguageId.Value;
            }
        }
        #endregion //Static properties

        /// <summary>
        /// A missing, non-numeric or zero registry value gives 80. The setter only marks the port
        /// for Save(); nothing is written until then.
        /// </summary>
        public static int Port
        {
            get
            {
                if (_Port == null)
                {
                    int port;
                    int.TryParse(GetRegistryValue("lPort"), out port);
                    _Port = port == 0 ? 80 : port;
                }
                return _Port.Value;
            }
            set
            {
                _Port = value;
                _PortIsChanged = true;
            }
        }

        #region InternalSiteUrl

        public static string InternalSiteUrl
        {
            // Read and written straight through the registry with no caching; a null value deletes
            // the registry entry.
            get { return GetRegistryValue("InternalSiteUrl"); }
            set { SetRegistryValue("InternalSiteUrl", value, PSVCore.RegistryDataType.String); }
        }

        public static void LaunchInternalSite()
        {
            // Starts the system's default handler for the URL with "/Default.htm" appended; a null
            // setting gives the bare "/Default.htm".
            System.Diagnostics.Process.Start(InternalSiteUrl + "/Default.htm");
        }
        #endregion

        /// <summary>
        /// Read once from InstallLocation. If that is missing, it stays null and the derived paths
        /// start with a bare backslash, for example DataDirectory becomes "\Data".
        /// </summary>
        public static string TargetDirectory
        {
            get
            {
                if (_TargetDirectory == null)
                    _TargetDirectory = GetRegistryValueU("InstallLocation");
                return _TargetDirectory;
            }
        }

        public static string DataDirectory
        {
            get { return TargetDirectory + @"\Data"; }
        }

        public static string TmpDirectory
        {
            get { return TargetDirectory + @"\tmp"; }
        }

        public static string SetPwdLogFilePath
        {
            get { return DataDirectory + @"\SetPwdLog.txt"; }
        }

        /// <summary>
        /// A missing or empty registry value gives "PrintSuperVision". The setter only marks the
        /// value for Save().
        /// </summary>
        public static string VirtualDirectory
        {
            get
            {
                if (_VirtualDirectory == null)
                {
                    _VirtualDirectory = GetRegistryValue("sVirtualDirectory");
                    if (string.IsNullOrEmpty(_VirtualDirectory))
                        _VirtualDirectory = "PrintSuperVision";   // Default
                }
                return _VirtualDirectory;
            }
            set
            {
                _VirtualDirectory = value;
                _VirtualDirectoryIsChanged = true;
            }
        }
        public static string PublicSiteVirtualDirectory
        {
            get
            {
                if (_PublicSiteVirtualDirectory == null)
                    _PublicSiteVirtualDirectory =  GetRegistryValue("sPublicSiteVirtualDirectory");
                return _PublicSiteVirtualDirectory;
            }
            set
            {
                _PublicSiteVirtualDirectory = value;
                _PublicSiteVirtualDirectoryIsChanged = true;
            }
        }
        /// <summary>
        /// Comes from the uninstall entry's DisplayVersion through the name mapping in
        /// GetRegistryValueU.
        /// </summary>
        public static string Version
        {
            get
            {
                if (_Version == null)
                    _Version = GetRegistryValueU("Version");
                return _Version;
            }
        }
        /// <summary>
        /// Parsed once from Version. ClearCache resets _Version but not this cache, so a parsed
        /// version stays until the process ends.
        /// </summary>
        public static PSVCore.PsvVersion PsvVersion
        {
            get
            {
                if (!_PsvVersion.HasValue)
                {
                    _PsvVersion = PSVCore.PsvVersion.Parse(Version);
                }
                return _PsvVersion.Value;
            }
        }
        public static int DeviceRandomPasswordLength
        {
            get { return 8; }
        }

        /// <summary>
        /// Removes the text "Provider=SQLOLEDB" wherever it appears and leaves the separators, so
        /// "Provider=SQLOLEDB;Data Source=x" becomes ";Data Source=x". The setter only marks the
        /// value for Save(), which encrypts it.
        /// </summary>
        public static string ConnectionString
        {
            get 
            {                
                if (_ConnectionString == null)
                {
                    _ConnectionString = GetConnectionString(DataDirectory);
                    if (String.IsNullOrEmpty(_ConnectionString) == false)
                        _ConnectionString = _ConnectionString.Replace("Provider=SQLOLEDB", "");
                }
                return _ConnectionString; 
            }
            set 
            {   
                _ConnectionString = value;
                _ConnectionStringIsChanged = true;                
            }
        }
        
        /// <summary>
        /// The server (i.e. IIS or EWS) acting as the PrintSuperVision web management server.
        /// </summary>
        public static string WebServer
        {
            // The registry value is uppercased, and anything other than "EWS" becomes "IIS". The
            // check also applies to a value set in memory, so setting "ews" reads back as "IIS".
            get
            {
                if (_WebServer == null)
                    _WebServer = (GetRegistryValue("webserver") ?? "").ToUpperInvariant();
                if (_WebServer != "EWS")
                    _WebServer = "IIS"; // IIS is the default
                return _WebServer;
            }
            set { _WebServer = value; _WebServerIsChanged = true; }
        }

        public static PSVCore.Web.WebAuthenticationType WebAuthType
        {
            // For IIS, a missing registry value is taken as 1 and cast to the enum, and
            // non-numeric text gives Anonymous. For any other server it is Anonymous. The setter
            // is ignored unless WebServer is "IIS".
            get
            {
                if (!_WebAuthType.HasValue)
                    if (WebServer == "IIS")
                        try
                        {
                            int t;
                            _WebAuthType = int.TryParse(GetRegistryValue("WebAuthType") ?? "1", out t) ? (PSVCore.Web.WebAuthenticationType)t : PSVCore.Web.WebAuthenticationType.Anonymous;
                        }
                        catch
                        {
                            _WebAuthType = PSVCore.Web.WebAuthenticationType.Anonymous;
                        }
                    else
                        _WebAuthType = PSVCore.Web.WebAuthenticationType.Anonymous;
                return _WebAuthType.Value;
            }
            set
            {
                if (WebServer == "IIS")
                {
                    _WebAuthType = value;
                    _WebAuthTypeIsChanged = true;
                }
            }
        }
        public static string Customer
        {
            get
            {
                // Read once from the registry; ClearCache does not reset it. Several feature
                // checks compare it with a fixed value.
                if (_Customer == null)
                    _Customer = GetRegistryValue("Customer");
                return _Customer;
            }
        }
        /// <summary>
        /// A missing or empty registry value gives "1".
        /// </summary>
        public static string WebSiteName
        {
            get
            {
                if (_WebSiteName == null)
                {
                    _WebSiteName = GetRegistryValue("Site");
                    _WebSiteName = !String.IsNullOrEmpty(_WebSiteName) ? _WebSiteName : "1";
                }
                return _WebSiteName; 
            }
            set { _WebSiteName = value; _WebSiteNameIsChanged = true; }
        }
        public static string PublicWebSiteName
        {
            get
            {
                if (_PublicWebSiteName == null)
                    _PublicWebSiteName = GetRegistryValue("PublicSite");
                return _PublicWebSiteName;
            }
            set { _PublicWebSiteName = value; _PublicWebSiteNameIsChanged = true; }
        }

        public static int Brand
        {
            get
            {
                return _Brand;
            }
        }

        /// <summary>
        /// Brand numbers (Region.txt's second line): 11 is the maker's own, which the pages give
        /// the Americas menu items and the default footer.
        /// </summary>
        public enum PrintBrand
        {
            Velrotro = 11
        }
        /// <summary>
        /// Returns "ent" whenever IsEntEditionEnabled is true, whatever the region file says;
        /// otherwise the lowercased value from LoadDataDictionary. The setter lowercases the value
        /// and marks it for Save().
        /// </summary>
        public static string Edition
        {
            get
            {
                if (IsEntEditionEnabled)
                    return "ent";
                else if (_Edition == null)
                    LoadDataDictionary();
                return _Edition;
            }
            set { _Edition = value.ToLower(); _EditionIsChanged = true; }
        }
        public static bool IsEntEditionEnabled
        {
            get
            {
                // Enterprise is on when the product key tests as enterprise or legacy, or, failing
                // that, when the local agent config has a non-empty TE and a TD above zero. The
                // result is cached until ClearEntEditionEnabled or ClearCache.
                if (!_IsEntEditionEnabled.HasValue)
                {
                    bool IsEZ, IsEnt, IsLegacyKey;
                    PSVCore.ProdKey.TestKey(ProdKey, out IsEZ, out IsEnt, out IsLegacyKey);
                    _IsEntEditionEnabled = IsEnt || IsLegacyKey;
                    if (_IsEntEditionEnabled == false && !String.IsNullOrEmpty(PSVAgentConfig.Local.TE) && PSVAgentConfig.Local.TD > 0)
                        _IsEntEditionEnabled = true;
                }
                return _IsEntEditionEnabled.Value;
            }
        }
        public static void ClearEntEditionEnabled()
        {
            _IsEntEditionEnabled = null;
        }
		public static string InstalledEdition
		{
			get
			{
				// Read from the uninstall key. The setter writes straight to the registry without
				// waiting for Save().
				if (_InstalledEdition == null)
					_InstalledEdition = GetRegistryValueU(sRegKeyInstalledEdition);
				return _InstalledEdition;
			}
			set { _InstalledEdition = value; SetRegistryValueU(sRegKeyInstalledEdition, value, PSVCore.RegistryDataType.String); }
		}
		public static string ProdKey
		{
			get
			{
                // The uninstall key's ProdKey is preferred; if it is empty, the local agent
                // config's LK is used. Any exception gives null.
                try
                {
                    string ProdKey = GetRegistryValueU("ProdKey");
                    if (String.IsNullOrEmpty(ProdKey))
                        ProdKey = PSVCore.PSVAgent.PSVAgentConfig.Local.LK;
                    return ProdKey;
                }
                catch
                {
                    return null;
                }
            }
			set
			{
                // The key is stored only when TestKey succeeds and reports it as both EZ and Ent.
                // The cached enterprise flag is cleared in every case, so the next
                // IsEntEditionEnabled read tests the current key again.
                bool IsEZ, IsEnt, IsLegacyKey;
                if (PSVCore.ProdKey.TestKey(value, out IsEZ, out IsEnt, out IsLegacyKey))
                    if (IsEZ)
                    {
                        if (IsEnt)
                        {
                            SetRegistryValueU("ProdKey", value, PSVCore.RegistryDataType.String);
                        }
                    }

                ClearEntEditionEnabled();
			}
        }

        public static bool AllowRemoteAccess
        {
            get
            {
                // False only for the "ez" edition, so an enterprise key, which makes Edition
                // "ent", always allows remote access.
                return Edition != "ez";
            }
        }

        public static bool IsWindowsAuthentication
        {
            get
            {
                // Queried from IIS for the current site and virtual directory on first use.
                if (!_IsWindowsAuthentication.HasValue)
                    _IsWindowsAuthentication = PSVCore.Web.IISUtil.GetVirDirAuthType(WebSiteName, VirtualDirectory) == WebAuthenticationType.Windows;
                return _IsWindowsAuthentication.Value;
            }
            set { _IsWindowsAuthentication = value; _IsWindowsAuthenticationIsChanged = true; }
        }

        public static PSVCore.PSVDBType DbType
        {
            // Works the type out from ConnectionString on every call; nothing is cached.
            get { return PSVCore.ObtavelDatabase.GetDbType(ConnectionString); }
        }

        public static string SiteAddress
        {
            get
            {
                if (_SiteAddress == null)
                    _SiteAddress = GetRegistryValue("SiteAddress");
                return _SiteAddress;
            }
            set { _SiteAddress = value; _SiteAddressIsChanged = true; }
        }

        public static bool IsSqlServerRunning
        {
            get
            {
                // Checking may also start the service, and the result is cached, so the start
                // attempt happens once per cache lifetime. Once started, pooled SQL connections
                // are cleared.
                if (!_IsSqlServerRunning.HasValue)
                    _IsSqlServerRunning = IsDbServiceRunning("MSSQLSERVER", SqlConnection.ClearAllPools);
                return _IsSqlServerRunning.Value;
            }
        }

        public static bool IsSqlExpressRunning
        {
            get
            {
                if (!_IsSqlExpressRunning.HasValue)
                    _IsSqlExpressRunning = IsDbServiceRunning("MSSQL$SQLEXPRESS", SqlConnection.ClearAllPools);
                return _IsSqlExpressRunning.Value;
            }
        }

        public static bool IsMySqlRunning
        {
            get
            {
                if (!_IsMySqlRunning.HasValue)
                    _IsMySqlRunning = IsDbServiceRunning("MySQL", null);
                return _IsMySqlRunning.Value;
            }
        }

        /// <summary>
        /// A service that is not installed gives false. A stopped service is started with a
        /// ten-second argument, then onStart runs; any exception from either gives false. An
        /// installed service that is already running gives true without any further step.
        /// </summary>
        private static bool IsDbServiceRunning(string dbServiceName, NoArgDelegate onStart)
        {
            if (!ServiceControllerExtension.IsInstalled(dbServiceName))
                return false;
            
            ServiceController controller = new ServiceController(dbServiceName);
            if (controller.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    controller.Start(TimeSpan.FromSeconds(10));
                    if (onStart != null)
                        onStart();
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsSqlCompactInstalled
        {
            get
            {
                if (!_IsSqlCompactInstalled.HasValue)
                {
                    try
                    {
                        // Looks for InstallDir under the SQL Server Compact v3.5 key; any
                        // exception counts as not installed.
                        _IsSqlCompactInstalled = PSVCore.RegistryUtility.SubKeyContainsValue(
                            HKEY_LOCAL_MACHINE, 
                            "Software\\Microsoft\\Microsoft SQL Server Compact Edition\\v3.5", 
                            "InstallDir",
                            PSVCore.RegistryBitVersion.x64);
                    }
                    catch (Exception)
                    {
                        _IsSqlCompactInstalled = false;
                    }
                }
                return _IsSqlCompactInstalled.Value;
            }
        }

        public static bool IsTraceEnabled
        {
            get
            {
                // Registry text "true" in any case enables tracing. ClearCache resets this flag
                // but not IsDbTraceEnabled or DEBUG.
                if (!_IsTraceEnabled.HasValue)
                    _IsTraceEnabled = string.Compare(GetRegistryValue("TraceEnabled"), "true", true) == 0;
                return _IsTraceEnabled.Value;
            }
        }

        public static bool IsDbTraceEnabled
        {
            get
            {
                if (!_IsDbTraceEnabled.HasValue)
                    _IsDbTraceEnabled = string.Compare(GetRegistryValue("DbTraceEnabled"), "true", true) == 0;
                return _IsDbTraceEnabled.Value;
            }
        }

        public static bool DEBUG
        {
            get
            {
                if (!_DEBUG.HasValue)
                    _DEBUG = string.Compare(GetRegistryValue("DEBUG"), "true", true) == 0;
                return _DEBUG.Value;
            }
        }

        #region new Logic for ActiveDirectory/LDAP
        public static string DefaultDomain
        {
            // Key 4187 is validated as non-blank, and a missing value is fetched from the engine
            // and saved, so the first read may make an IPC call.
            get { return Read(4187); }
            set { Save(4187, value); }
        }

        private static bool? _UseIEProxySettings = null;
        private static PSVCore.Web.HttpProxyConfig _ProxyConfig = null;

        public static bool UseIEProxySettings
        {
            get
            {
                // A missing value gives true. Any other text that bool.Parse rejects throws, and
                // nothing is cached.
                if (!_UseIEProxySettings.HasValue)
                    _UseIEProxySettings = !String.IsNullOrEmpty(Read(DDK.iKeyUseIEProxySettings)) ? bool.Parse(Read(DDK.iKeyUseIEProxySettings)) : true;
                return _UseIEProxySettings.Value;
            }
            set { _UseIEProxySettings = value; Save(DDK.iKeyUseIEProxySettings, value); }
        }
        public static PSVCore.Web.HttpProxyConfig ProxyConfig
        {
            get
            {
                // Built from four keys, with these defaults when a key is empty: auto-detect true,
                // enabled false, address "", port 80. bool.Parse and ushort.Parse throw on other
                // text, so a port above 65535 or a non-numeric port fails the getter.
                if (_ProxyConfig == null)
                    _ProxyConfig = new PSVCore.Web.HttpProxyConfig(
                        !String.IsNullOrEmpty(Read(DDK.EmailServerProxyAutoDetect)) ? bool.Parse(Read(DDK.EmailServerProxyAutoDetect)) : true,
                        !String.IsNullOrEmpty(Read(DDK.EmailServerProxyEnabled)) ? bool.Parse(Read(DDK.EmailServerProxyEnabled)) : false,
                        Read(DDK.EmailServerProxyAddress) ?? String.Empty,
                        !String.IsNullOrEmpty(Read(DDK.EmailServerProxyPort)) ? ushort.Parse(Read(DDK.EmailServerProxyPort)) : ushort.Parse("80"));
                return _ProxyConfig;
            }
            set
            {
                // Booleans are stored as "True"/"False", which the getter's bool.Parse accepts;
                // the cached object is replaced only after all four saves succeed.
                Save(DDK.EmailServerProxyAutoDetect, value.AutoDetect.ToString());
                Save(DDK.EmailServerProxyEnabled, value.Enabled.ToString());
                Save(DDK.EmailServerProxyAddress, value.Address ?? String.Empty);
                Save(DDK.EmailServerProxyPort, value.Port.ToString());
                _ProxyConfig = value;
            }
        }
        #endregion
        #region Retry and Timeout

        public static int SnmpGetTimeout
        {
            get
            {
                // A missing or unparsable row gives 5. A database failure also returns 5 but is
                // not cached, so the next call tries again.
                int defaultTimeout = iSnmpGetTimeoutDefault;
                try
                {
                    if (!iSnmpGetTimeout.HasValue)
                        iSnmpGetTimeout = DbRead(iKeySnmpGet, defaultTimeout);
                    return (int)iSnmpGetTimeout;
                }
                catch
                {
                    return defaultTimeout;
                }
            }
            set
            {
                // Accepts 1 to 15 inclusive, so 15 is stored and 16 throws. Saving goes through
                // DbSave, not Save, so a copy of this key held in the ReadN cache is not updated.
                if (value < iSnmpGetTimeoutMin || value > iSnmpGetTimeoutMax)
                    throw new Exception("Outside range: " + iSnmpGetTimeoutMin + " - " + iSnmpGetTimeoutMax);

                DbSave(iKeySnmpGet, value.ToString());
                iSnmpGetTimeout = value;
            }
        }
        public static int EmailMaxRetry
        {
            get
            {
                // Same pattern as SnmpGetTimeout with range 0 to 5 and default 0; writes also
                // bypass the ReadN cache.
                int defaultTimeout = iEmailMaxRetryDefault;
                try
                {
                    if (!iEmailMaxRetry.HasValue)
                        iEmailMaxRetry = DbRead(iKeyEmailMaxRetry, defaultTimeout);
                    return (int)iEmailMaxRetry;
                }
                catch
                {
                    return defaultTimeout;
                }
            }
            set
            {
                if (value < iEmailMaxRetryMinValue || value > iEmailMaxRetryMaxValue)
                    throw new Exception("Outside range: " + iEmailMaxRetryMinValue + " - " + iEmailMaxRetryMaxValue);

                DbSave(iKeyEmailMaxRetry, value.ToString());
                iEmailMaxRetry = value;
            }
        }

        #endregion
        #region Reading config

        public static string WorkingTime
        {
            get
            {
                try
                {
                    // Cached after the first read and not reset by ClearCache. The setter writes
                    // through DbSave, so the ReadN cache keeps the old text while this field holds
                    // the new one.
                    if (strWorkingTime == null)
                        strWorkingTime = Read(iKeyWorkingTime);
                     return strWorkingTime;
                }
                catch
                {
                    return string.Empty;
                }
            }
            set
            {
                DbSave(iKeyWorkingTime, value.ToString());
                strWorkingTime = value;
            }
        }
        public static int StatusIconTimeout
        {
            get
            {
                // Defaults to 60 both for a missing row and on a database failure, and only the
                // first case is cached. The setter performs no range check.
                int defaultTimeout = 60;
                try
                {
                    if (!iStatusIconTimeout.HasValue)
                        iStatusIconTimeout = DbRead(iKeyStatusIconTimeout, defaultTimeout);
                    return (int)iStatusIconTimeout;
                }
                catch
                {
                    return defaultTimeout;
                }
            }
            set
            {
                DbSave(iKeyStatusIconTimeout, value.ToString());
                iStatusIconTimeout = value;
            }
        }
        public static int AutoRefreshTimeout
        {
            get
            {
                // Relies on a stored value or a "Default:" dictionary entry; without either,
                // ReadInt throws and nothing is cached.
                if (!iAutoRefreshTimeout.HasValue)
                {
                    iAutoRefreshTimeout = ReadInt(iKeyAutoRefreshTimeout);
                }
                return (int)iAutoRefreshTimeout;
            }
            set
            {
                DbSave(iKeyAutoRefreshTimeout, value.ToString());
                iAutoRefreshTimeout = value;
            }
        }

        public static int RetryInterval
        {
            get
            {
                if (!iRetryInterval.HasValue)
                {
                    // Reads key 4614 through ReadInt, so the same missing-value rule as
                    // AutoRefreshTimeout applies. The setter uses Save, which also updates the
                    // ReadN cache.
                    iRetryInterval = ReadInt(4614);
                }
                return (int)iRetryInterval;
            }
            set
            {
                Save(4614, value.ToString());
                iRetryInterval = value;
            }
        }
        public static int RetryMaxIntervalForPrinter
        {
            get
            {
                if (!iRetryMaxIntervalForPrinter.HasValue)
                {
                    // Same pattern as RetryInterval under key 4615.
                    iRetryMaxIntervalForPrinter = ReadInt(4615);
                }
                return (int)iRetryMaxIntervalForPrinter;
            }
            set
            {
                Save(4615, value.ToString());
                iRetryMaxIntervalForPrinter = value;
            }
        }

        public static bool IsB6300JobLogsSupported
        {
            get
            {
                if (!_B6300JobLogsSupported.HasValue)
                {
                    // Both the DLL and its .ini file must exist under www\bin for this to be true;
                    // the result is cached for the process lifetime.
                    _B6300JobLogsSupported =    File.Exists(TargetDirectory + @"\www\bin\opja0000.dll")  &&
                                                File.Exists(TargetDirectory + @"\www\bin\opja0000.ini") ;
                }
                return _B6300JobLogsSupported.Value;
            }
        }

        public static bool IsXIPJobLogsSupported
        {
            get
            {
                if (!_XIPJobLogsSupported.HasValue)
                    _XIPJobLogsSupported = IsDllAvailable("opja0001.dll");
                return _XIPJobLogsSupported.Value;
            }
        }

        public static bool IsMB7xxLoggingSupported()
        {
             if (!_MB7xxLoggingSupported.HasValue)
                _MB7xxLoggingSupported = IsDllAvailable("MB7xx.dll");
            return _MB7xxLoggingSupported.Value;
        }
        public static bool IsCX4545LoggingSupported()
        {
            if (!_CX4545LoggingSupported.HasValue)
                _CX4545LoggingSupported = IsDllAvailable("OutputManagement2.dll");
            return _CX4545LoggingSupported.Value;
        }

        /// <summary>
        /// True when the file exists in the install directory's www\bin folder.
        /// </summary>
        private static bool IsDllAvailable(string ddlName)
        {
            return File.Exists(TargetDirectory + @"\www\bin\" + ddlName);
        }

        public static bool QueryPJL
        {
            get
            {
                return false;
            }
            set
            {
                // Stores key 4616 as lowercase "true"/"false" and updates the in-memory flag.
                Save(4616, value ? "true" : "false");
                bQueryPJL = value;
            }
        }

        /// <summary>
        /// DataCollection may set UserGuessing alert.
        /// If AutoSetOnline is true, DataCollection sets online status, otherwise not.
        /// </summary>
        public static bool AutoSetOnline
        {
            get
            {
                // Exact match against lowercase "true"; a missing row gives false. The setter
                // writes lowercase, so its values read back correctly.
                if (!_AutoSetOnline.HasValue)
                    _AutoSetOnline = DbRead(iKeyAutoSetOnline) == @"true";
                return _AutoSetOnline.Value;
            }
            set
            {
                DbSave(iKeyAutoSetOnline, value ? @"true" : @"false");
                _AutoSetOnline = value;
            }
        }
        #endregion
        #region Notification configuration

        #region Email device configuration
        public static int EmailMethod
        {
            get
            {
                // A missing or non-numeric value gives MailMethod.PSVServer. ClearCache resets the
                // cache, so a value changed elsewhere is picked up afterwards.
                if (!_iEmailMethod.HasValue)
                    _iEmailMethod = ReadInt(iKeyEmailMethod, (int)PSVCore.MailMethod.PSVServer);
                return _iEmailMethod.Value;
            }
            set
            {
                Save(iKeyEmailMethod, value.ToString());
                _iEmailMethod = value;
            }
        }
        #endregion
        #endregion //Notification configuration

        #region Usage Alerts & Event Log
        private static bool? bUsageAlertsEnabled = null;

        public static bool IsEventLogEnabled
        {
            get
            {
                // Follows UsageAlertsEnabled exactly.
                return UsageAlertsEnabled;
            }
        }

        public static bool UsageAlertsEnabled
        {
            get
            {
                // True when Version compares at or above "3.7" as text, ignoring case (for example
                // "3.8" or "4.0"), or when Customer equals one fixed value. The result is cached
                // for the process lifetime.
                if (!bUsageAlertsEnabled.HasValue)
                    bUsageAlertsEnabled = string.Compare(Version, "3.7", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                          Customer == "BRAVERIA";
                return bUsageAlertsEnabled.Value;
            }
        }

        private static string strSiteDataForwardingURL = null;

        public static string SiteDataForwardingURL
        {
            get
            {
                // A missing row gives "". ClearCache resets the field, so the next read goes back
                // to the database.
                if (strSiteDataForwardingURL == null)
                    strSiteDataForwardingURL = DbRead(4156) ?? string.Empty;
                return strSiteDataForwardingURL;
            }
            set
            {
                strSiteDataForwardingURL = value;
                DbSave(4156, strSiteDataForwardingURL);
            }
        }

        private static string _LocalSiteName = null;

        public static string LocalSiteName
        {
            get
            {
                if (_LocalSiteName == null)
                    _LocalSiteName = DbRead(1672) ?? string.Empty;
                return _LocalSiteName;
            }
            set
            {
                // Does nothing when the value is unchanged. Otherwise it asks the engine to clear
                // its cache, then stores the new name in memory and in the database.
                if (_LocalSiteName != value)
                {
                    ClearEngineCache();
                    _LocalSiteName = value;
                    DbSave(1672, value);
                }
            }
        }

        private static string _DataSyncTime = null;
        public static string DataSyncTime
        {
            get
            {
                // A missing or empty value gives "00:00".
                if (_DataSyncTime == null)
                {
                    _DataSyncTime = DbRead(4196);
                    if (string.IsNullOrEmpty(_DataSyncTime))
                        _DataSyncTime = "00:00";
                }
                return _DataSyncTime;
            }
            set
            {
                _DataSyncTime = value;
                DbSave(4196, value);
            }
        }

        private static int? _DataSyncInterval = null;

        public static int DataSyncInterval
        {
            get
            {
                if (!_DataSyncInterval.HasValue)
                {
                    int value;
                    // A missing or non-numeric value gives 24.
                    if (!int.TryParse(DbRead(4486), out value))
                        value = 24; //default to 24 hours
                    _DataSyncInterval = value;
                }
                return _DataSyncInterval.Value;
            }
            set
            {
                _DataSyncInterval = value;
                DbSave(4486, value.ToString());
            }
        }

        public static bool AutoEnableUsageReport
        {
            get
            {
                // Not cached: every read queries the database. A missing or unparsable value gives
                // false, and the setter stores "True"/"False", which TryParse accepts.
                bool value = false;
                bool.TryParse(DbRead(4472), out value);

                return value;
            }
            set
            {
                DbSave(4472, value.ToString());
            }
        }
        #endregion

        #region DPrint
        private static bool? bDPrintLogEnabled = null;

        public static bool DPrintLogEnabled
        {
            get
            {
                // Same rule as UsageAlertsEnabled, cached separately.
                if (!bDPrintLogEnabled.HasValue)
                    bDPrintLogEnabled = string.Compare(Version, "3.7", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                        Customer == "BRAVERIA";
                return bDPrintLogEnabled.Value;
            }
        }
        #endregion

	/// <summary>
	/// When false, SiteGUID skips the database and uses only the registry value.
	/// </summary>
	private static bool bDatabase = true;
	public static bool IsDatabaseUsed
	{
		get
		{
			return bDatabase;
		}
		set
		{
			bDatabase = value;
		}
	}
    private static string sGUID = null;
    /// <summary>
    /// Cached for the process lifetime and not reset by ClearCache. With the database in use, an
    /// empty database value, for example with a registry value of "abc", gives "abc", which is then
    /// saved to the database. If both are empty, a new GUID is generated and saved to the database.
    /// The registry is never written here.
    /// </summary>
    public static string SiteGUID
    {
        get
        {
            // check cache
            if (sGUID != null)
                return sGUID;

            // The database SiteGUID must be used when available so that installs done in
            // disconnected mode do not end up with multiple databases holding different SiteGUIDs.
            // get from database
            string sDB;
            if (!IsDatabaseUsed)
                sDB = null;
            else
            
            {
                sDB = Read(iKeySiteGuid);
            }
       
            // get from registry
            string sReg = GetRegistryValue("SiteGUID");
            // The database value takes precedence over the registry one. Read returns "" rather
            // than null, so an empty result is treated as missing.
            sGUID = string.IsNullOrEmpty(sDB) ? sReg : sDB;
            // null means not configured
            if (string.IsNullOrEmpty(sGUID))
                sGUID = Guid.NewGuid().ToString();
            // update db
                if (IsDatabaseUsed && string.IsNullOrEmpty(sDB))
                Save(iKeySiteGuid, sGUID);
            return sGUID;
        }
    }

    private static string sSiteGuidForAgent = string.Empty;
    public static string SiteGuidForAgent
    {
        get
        {
            // Not cached in this field: each call goes through Read, which itself caches. Unlike
            // SiteGUID, this ignores the registry and IsDatabaseUsed, and it creates and saves a
            // new GUID whenever the value is empty.
            sSiteGuidForAgent = Read(iKeySiteGuid);
            if (string.IsNullOrEmpty(sSiteGuidForAgent))
            {
                sSiteGuidForAgent = Guid.NewGuid().ToString();
                Save(iKeySiteGuid, sSiteGuidForAgent);
            }
            return sSiteGuidForAgent;
        }
    }

    private static bool IsCalledFromPSVAgent()
    { 
        return PSVCore.EditionOption.Current is PSVCore.PSVAgent.PSVAgentEditionOption;
    }


    private static System.Nullable<bool> _readOnly = null;
    /// <summary>
    /// Registry DWORD 1 means read-only; anything else, including a missing value, means false. The
    /// setter updates the cache and writes 0 or 1 at once.
    /// </summary>
    public static bool ReadOnlyMode
    {
        get
        {
            if (!_readOnly.HasValue)
            {
                var dbPath = GetRegistryValue("ReadOnly");

                int v;
                int.TryParse(dbPath, out v);
                
                _readOnly = v == 1;
            }
            return _readOnly.Value;
        }
        set
        {
            _readOnly = value;
            SetRegistryValue("ReadOnly", (value ? 1 : 0), PSVCore.RegistryDataType.DWord);
        }
    }

    public static bool isBRAVERIA_MPS
    {
        get
        {
            // True only in read-only mode together with the same fixed Customer value that the
            // other feature checks use.
            return ReadOnlyMode && Customer == "BRAVERIA";
        }
    }

    private static System.Nullable<bool> m_bIncludeStatus = null;
    public static bool IncludeStatus
    {
        get
        {
            if (!m_bIncludeStatus.HasValue)
                m_bIncludeStatus = ReadBool(DDK.iKeyIncludeStatus);

            return m_bIncludeStatus.Value;
        }
        set
        {
            // Before the first read the cache is null, so any assigned value counts as a change
            // and is saved. A save also asks the engine to clear its cache.
            if (m_bIncludeStatus != value)
            {
                m_bIncludeStatus = value;
                Save(DDK.iKeyIncludeStatus, value);
                //Clearing engine cache, forces Engine to reread include status from config
                ClearEngineCache();
            }
        }
    }
    #region Help
    public static bool IncludeStatusVisible
    {
        get
        {
            // Reread from the registry on every call; only "true" in any case counts.
            return string.Compare(GetRegistryValue("IncludeStatusVisible"), "true", StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
    #endregion

    private static System.Nullable<bool> m_bIncludeAddresses = null;
    public static bool IncludeAddresses
    {
        get
        {
            if (!m_bIncludeAddresses.HasValue)
                m_bIncludeAddresses = ReadBool(DDK.iKeyIncludeAddresses);

            return m_bIncludeAddresses.Value;
        }
        set
        {
            if (m_bIncludeAddresses != value)
            {
                m_bIncludeAddresses = value;
                Save(DDK.iKeyIncludeAddresses, value);
                //Clearing engine cache, forces Engine to reread address data from config
                ClearEngineCache();
            }
        }
    }

    private static System.Nullable<bool> m_bUsingVLI = null;
    public static bool UsingVLI
    {
        get
        {
            if (!m_bUsingVLI.HasValue)
            {
                // A new database has no config table while its schema is first built; the
                // setting then counts as false and is read again on the next call.
                try { m_bUsingVLI = ReadBool(DDK.iKeyUsingVLI); }
                catch (ApplicationException) { return false; }
            }
            return m_bUsingVLI.Value;
        }
        set
        {
            // Same compare-then-save rule as IncludeStatus, but without the engine cache clear.
            if (m_bUsingVLI != value)
            {
                m_bUsingVLI = value;
                Save(DDK.iKeyUsingVLI, value);
            }
        }
    }

    private static int _usingTdata = 0;
    public static bool UsingTdata
    {
        get
        {
            return _usingTdata == 1;
        }
    }

    public static bool OptimizedLogs
    {
        get
        {
            // True when either optimized log source is active; reading UsingVLI may hit the
            // database the first time.
            return UsingTdata || UsingVLI;
        }
    }

    public static bool IncludedForPSVAgent31
    {
        get
        {
            // Uses PsvVersion's own comparison against the text "3.7"; this and the next property
            // fail if Version cannot be parsed.
            return PsvVersion >= "3.7";
        }
    }

    public static bool LogsAndQuotaManagementEnabled
    {
        get
        {
            return PsvVersion >= "3.8";
        }
    }


    /// <summary>
    /// Only key 5219 can be hidden, and only when Customer differs from the fixed value; every
    /// other key is always shown.
    /// </summary>
    public static bool HideFeature(int key)
    {
        // For now, only Quota is feature controlled by Customer
        if (key == 5219 &&
            Customer != "BRAVERIA")
            return true;
        return false;
    }
      

    public static string SnmpGetCommunity
    {
        get
        {
            // An empty or missing value reads as "public", the usual SNMP default community, so
            // saving "" also reads back as "public".
            string value = Read(DDK.SnmpGetCommunity);
            if (string.IsNullOrEmpty(value))
                value = @"public";
            return value;
        }
        set
        {
            Save(DDK.SnmpGetCommunity, value);
        }
    }
    #region CollectTrayPageCounts
    public static bool CollectTrayPageCounts
    {
        get
        {
            // Depends only on Customer matching the fixed value.
            return Customer == "BRAVERIA";
        }
    }
    #endregion

    private static String _ServerID = null;

    public static String ServerID
    {
        get
        {
            // Cached for the process lifetime once read, including "" for a missing row;
            // ClearCache does not reset it.
            if (_ServerID == null)
            {
                _ServerID = Read(DDK.ServerID);
            }
            return _ServerID;
        }
    }

    #region TonerReplacedValue

    private static int? _TonerReplacedValue = null;

    public static int TonerReplacedValue
    {
        get
        {
            // Reads key 9003 with no fallback, so a missing value with no "Default:" entry throws.
            // The setter checks 1–100 and changes only memory; Save(DDK, int) with
            // iKeyToReplacedValue writes both.
            if (!_TonerReplacedValue.HasValue)
                _TonerReplacedValue = ReadInt(9003);
            return (int)_TonerReplacedValue;
        }
        set
        {
            if (value < 1 || value > 100)
                throw new ApplicationException("Toner Replaced Value must be between 1 and 100");
            _TonerReplacedValue = value;
        }
    }
    #endregion

    #region Shared Methods
    public static void ClearEngineCache2()
    {
        // Sends the message without checking whether the engine service is installed or running,
        // unlike ClearEngineCache, with a ten-second timeout, inside TraceUtil.TryLog.
        PSVCore.TraceUtil.TryLog(() =>
        {
            PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "ClearCache", (string[])null, null, TimeSpan.FromSeconds(10));
        });
    }
    #endregion

    /// <summary>
    /// Derived from TargetDirectory, so it also starts with a bare backslash when the install
    /// location is unknown.
    /// </summary>
    public static string ArchiveFolder { get { return TargetDirectory + @"\archive"; } }



    #region new user customizable profile
    public static List<int> _DefaultProperties = null;

    public static List<int> DefaultProperties
    {
        get
        {
            // Built once from the SubKeys text of dictionary key 755 and parsed like a user's
            // list. Callers receive this same list instance, so changing a returned list changes
            // the defaults for everyone.
            if (_DefaultProperties == null)
                _DefaultProperties = ParseCustomizedList(datadict.GetKey(755).SubKeys);
            return _DefaultProperties;
        }
    }

    public static List<int> GetUserProfilePropertiesDB(int iU_ID)
    {
        // Order of lookup: a list already in the session, then the user's Customize column for a
        // non-zero ID, then the defaults. The chosen list is stored in the session, so later calls
        // in the same session skip the database.
        var safeSession = HttpContext.Current;
        if (safeSession != null)
        {
            List<int> properties = (List<int>)safeSession.Session[csSelectProperties];
            if (properties != null)
                return properties;
        }
        if (iU_ID != 0)
        {
            string customize = null;
            using (var pdb = CommonBase.NewPSVDB())
            {
                pdb.db.GetReader("Select [Customize] from [User] Where [U_ID] = " + iU_ID);
                if (pdb.db.Read())
                    customize = pdb.db.ReadStrE("Customize");
            }
            if (!String.IsNullOrEmpty(customize))
            {
                List<int> properties = ParseCustomizedList(customize);
                if (HttpContext.Current != null)
                    HttpContext.Current.Session[csSelectProperties] = properties;
                return properties;
            }
        }
        if (HttpContext.Current != null)
            HttpContext.Current.Session[csSelectProperties] = DefaultProperties;
        return DefaultProperties;
    }

    public static void SaveUserProfilePropertiesDB(int iU_ID, string sCustomize)
    {
        // A negative ID or an empty string is ignored. ID 0 updates only the session, while
        // positive IDs also write the Customize column.
        if (iU_ID < 0 || String.IsNullOrEmpty(sCustomize))
            return;
        if (HttpContext.Current != null)
            HttpContext.Current.Session[csSelectProperties] = ParseCustomizedList(sCustomize);
        if (iU_ID > 0)
        {
            using (var pdb = CommonBase.NewPSVDB())
            {
                PSVCore.ObtavelDatabase.SqlParams sp = new PSVCore.ObtavelDatabase.SqlParams("User");
                sp.WhereEq("U_ID", iU_ID, PSVCore.DType.Int);
                sp.SetEq("Customize", sCustomize, PSVCore.DType.String);
                pdb.db.ExecSqlUpdateParams(sp);
            }
        }
    }

    public static void ClearProfileSession()
    {
        var safeSession = HttpContext.Current;
        if (safeSession != null)
        {
            // Removes the session copy so the next GetUserProfilePropertiesDB call reads the
            // database again.
            safeSession.Session[csSelectProperties] = null;
        }
    }

    #region 
    #region Generics
    public static string GetUserProperties(int iU_ID)
    {
        // Joins the cookie-based list with commas, so [450, 126] becomes "450,126".
        List<int> iDDK = GetUserProfileProperties(iU_ID);
        bool first = true;
        StringBuilder sName = new StringBuilder();
        foreach (int i in iDDK)
        {
            if (!first)
                sName.Append(@",");
            else
                first = false;
            sName.Append(i.ToString());
        }
        return sName.ToString();
    }

    /// <summary>
    /// The same name serves as both the session key and the cookie name for property lists.
    /// </summary>
    private const string csSelectProperties = "SelectedProperties";

    public static List<int> GetUserProfileProperties(int iU_ID)
    {
        //from cookie
        HttpCookie cookie = null;
        // Only the request cookie is consulted. A cookie holding no valid integers, such as "abc",
        // gives an empty list rather than the defaults; a missing or empty cookie gives the
        // defaults.
        if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.Cookies != null)
        {
            cookie = HttpContext.Current.Request.Cookies[csSelectProperties];
        }
        if (cookie != null)
        {
            String customize = cookie.Value;

            if (!String.IsNullOrEmpty(customize))
                return ParseCustomizedList(customize);
        }

        //from Default
        return DefaultProperties;
    }


    //update cookie
    public static List<int> SaveUserProfileProperties(int iU_ID, string sCustomize)
    {
        // Returns null for a negative ID or empty text. Otherwise it writes a cookie that expires
        // in ten years when a response is available, and it returns the parsed list either way.
        if (iU_ID < 0 || String.IsNullOrEmpty(sCustomize))
            return null;

        //cookie
        if (HttpContext.Current != null && HttpContext.Current.Response != null && HttpContext.Current.Response.Cookies != null)
        {
            HttpContext.Current.Response.Cookies[csSelectProperties].Value = sCustomize;
            HttpContext.Current.Response.Cookies[csSelectProperties].Expires = DateTime.Now.AddYears(10);
        }

        return ParseCustomizedList(sCustomize);
    }

    public static void ClearProfile()
    {
        var safeSession = HttpContext.Current;
        if (safeSession == null)
            return;

    }

    /// <summary>
    /// Same parsing as Csv2ListInt, so "5, 7,x" gives [5, 7], but a null argument throws because
    /// Split is called on it.
    /// </summary>
    public static List<int> ParseCustomizedList(string sCustomize)
    {
        List<int> properties = new List<int>();
        int value;
        foreach (string s in sCustomize.Split(','))
            if (int.TryParse(s, out value))
                properties.Add(value);
        return properties;
    }

    public static string GetU_ID()
    {
        // Null when there is no web context, no session, or no U_ID entry; otherwise the entry's
        // text form.
        if (HttpContext.Current == null || 
            HttpContext.Current.Session == null || 
            HttpContext.Current.Session["U_ID"] == null)
            return null;
        return HttpContext.Current.Session["U_ID"].ToString();
    }

    #endregion
    #endregion
    #endregion

    #region Is User In Group
    private static bool IsUserInGroup(int U_ID, int group, PSVCore.ObtavelDatabase pdb)
    {
        // Counts UserGroup rows linking the user to the parent group; a count above zero means
        // membership.
        pdb.DotSql.Select.Count.LP.All.RP.As.Fld("groupcount").From.Tbl("UserGroup").Where.Fld("ParentU_ID").EQ.Val(group).And.Fld("U_ID").EQ.Val(U_ID).GetReader();

        if (pdb.Read())
        {
            int grpCount = pdb.ReadInt0("groupcount");
            if (grpCount > 0)
                return true;
        }
        return false;
    }

    #endregion

    public static System.Web.SessionState.HttpSessionState GetHttpSession()
    {
        {
            // Null outside a web request; callers treat that as having no user.
            var safeContext = System.Web.HttpContext.Current;
            if (safeContext != null)
                return safeContext.Session;
        }
        return null;
    }

    /// <summary>
    /// Session key under which UserIsAdmin caches its answer.
    /// </summary>
    public const string session_UserIsAdmin = "UserIsAdmin";

    public static bool UserIsAdmin()
    {
        var session = GetHttpSession();
        if (session == null)
            return false;
        // The session values must be a boxed bool and a boxed int; a U_ID stored as text would
        // make the cast throw. With no U_ID the answer is false and is not cached.
        bool? UserIsAdmin = (bool?)session[session_UserIsAdmin];
        if (!UserIsAdmin.HasValue)
        {
            int? U_ID = (int?)session["U_ID"];
            if (!U_ID.HasValue)
                return false;

            using (var pdb = PSVCore.EditionOption.NewPsvDatabase())
            {
                UserIsAdmin = IsUserInGroup((int)U_ID, (int)PSVCore.Security.UserGroup.ADMINS, pdb);
            }
            // The answer stays cached in the session, so a group change takes effect only in a new
            // session or after this entry is removed.
            session[session_UserIsAdmin] = UserIsAdmin;
        }
        return (bool)UserIsAdmin;
    }
}
}
