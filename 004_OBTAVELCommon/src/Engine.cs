namespace OBTAVEL.Common
{
    using Microsoft.VisualBasic;
    using nsoftware.IPWorks;
    using PSVCore;
    using PSVCore.Common;
    using NetUtil = PSVCore.Common.NetUtil;
    using OBTAVEL.DataDict;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web;

    /// <summary>
    /// Has no instance state: every member is static apart from the two nested types at the end, so
    /// the mutable static fields below are shared by all requests in the application domain.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Group id that AutoLoginAsAdmin matches against UserGroup.ParentU_ID; the member of this
        /// group with the lowest U_ID is the account used for the automatic login.
        /// </summary>
        public const int ADMIN_GROUP = 1;
        public const int BRAND_MELROVIK = 0x1b;
        public const int BRAND_FLEET = 0x17;
        public const int BRAND_GENERIC = 0x10;
        public const int BRAND_SYVOZA = 0x12;
        public const int BRAND_VELROTRO = 11;
        public const int BRAND_SHARP_AMERICAS = 0x15;
        public const int BRAND_IXVIVO = 0x11;
        public const int COND_ERROR = 0x4d;
        public const int COND_INFO = 0x41;
        public const int COND_WARNING = 0x52;
        /// <summary>
        /// Comma list of data dictionary key ids used as the column set whenever the first
        /// '#'-field of the session customization string is empty; IsColumnSelected and
        /// ShowSearchForm both fall back to it.
        /// </summary>
        public const string DEFAULT_COLUMNS = "715,126,125,122,123";
        public const string DEFAULT_DEMO_FILE = "help";
        public const string DEFAULT_HELP_FILE = "help";
        public const int DEV_GROUP = 5;
        public const string FRAMES = "frames";
        public const string HEADER_PAGE = "Header";
        public const string HelpHashTable = "HelpHashTable";
        /// <summary>
        /// Data dictionary key ids. KEY_NAME, KEY_LOCATION and KEY_CONTACTNAME label the group-tree
        /// headers, KEY_MACADDR drives IsMACAddressColumnSelected, and KEY_PJLSTATUS supplies the
        /// status subkeys in GetStatusCodeList.
        /// </summary>
        public const int KEY_CONTACTNAME = 0x1a6;
        public const int KEY_CONTPNL = 0x7d;
        public const int KEY_IPADDR = 450;
        public const int KEY_IPXADDR = 0x1e1;
        public const int KEY_LOCATION = 0x7b;
        public const int KEY_MACADDR = 0x185;
        public const int KEY_MODEL = 0x7e;
        public const int KEY_NAME = 0x7a;
        public const int KEY_NICTYPE = 0x1a1;
        public const int KEY_PJLSTATUS = 0x255;
        public const int KEY_STATUS = 0x7c;
        /// <summary>
        /// Has the same value as KEY_IPXADDR, so code comparing against either constant cannot tell
        /// the two apart.
        /// </summary>
        public const int KEY_VENDOR = 0x1e1;
        /// <summary>
        /// Language slot numbers for the data dictionary; LANG_SNMP is the slot GetStatusCodes
        /// reads status names from.
        /// </summary>
        public const int LANG_FORMAT = 5;
        public const int LANG_SNMP = 3;
        public const string LOCALE_SDF = "LocaleShortDateFormat";
        public const string OIDMACADDRESS = "1.3.6.1.2.1.2.2.1.6.1";
        public const string OIDNetAddressESI = "1.3.6.1.4.1.2001.1.2.683.1.6.0";
        public const string OIDNetAddressJCI = "1.3.6.1.4.1.2001.1.2.1.1.140.0";
        public const string PRINTER_VAR_VIEW = "PrinterVarView";
        public const string PRINTER_VAR_VIEW_NAME = "[PrinterVar]";
        public const string PUBLICKEY = "SitePublicKey";
        public const string ROLE = "SiteRole";
        /// <summary>
        /// A static field rather than a const, so it can be changed at run time. It is appended to
        /// Printer queries whenever no positive site id is given, keeping only rows whose RS_ID is
        /// 0 or NULL.
        /// </summary>
        public static string RSIDCONDITION = " AND (RS_ID = 0 OR RS_ID IS Null) ";
        public const string SCUSTOMIZE = "CustColumns";
        public const string SQL_SERVER_USED = "UseSQLServer";
        public const string TIMEOUTOTHER = "TimeOutOther";
        public const string TIMEOUTSNMPGET = "TimeOutSnmpGet";
        public const string TIMEOUTSTATUS = "TimeOutStatus";
        public const int TRANSLATOR_GROUP = 0x18;
        /// <summary>
        /// Mutable flag that starts false. GetPrinterGroupsTree and GetPrinterSubGroups read it to
        /// decide whether the group admin column is rendered.
        /// </summary>
        public static bool isEnterprise = false;
        public const string WIN_DOMAIN = "WinDomain";
        public const string WIN_USER_NAME = "WinUserName";

        /// <summary>
        /// One generator shared by every caller of NextSecure; access to it is serialized with a
        /// lock on the instance.
        /// </summary>
        private static readonly RandomNumberGenerator SecureRandom = RandomNumberGenerator.Create();

        /// <summary>
        /// Returns PsvConfig's value on every access instead of keeping a copy in this class.
        /// </summary>
        public static string DEFAULT_COMMUNITY
        {
            get
            {
                return PsvConfig.SnmpGetCommunity;
            }
        }

        /// <summary>
        /// SQL fragment appended after the other WHERE terms of Printer queries so that only rows
        /// with Status 0 or NULL are returned. It begins with AND, so it must follow an existing
        /// condition.
        /// </summary>
        public static string STATUS_CONDITION
        {
            get
            {
                return " AND (Printer.Status = 0 OR Printer.Status IS Null) ";
            }
        }

        /// <summary>
        /// Returns a value in the half-open range from minValue up to but excluding maxValue, or
        /// minValue when the range is empty or inverted. Example: NextSecure(0, 9) yields 0 to 8,
        /// never 9.
        /// </summary>
        private static int NextSecure(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
            {
                return minValue;
            }
            byte[] buffer = new byte[4];
            // The lock keeps concurrent requests from calling GetBytes on the shared generator at
            // the same time.
            lock (SecureRandom)
            {
                SecureRandom.GetBytes(buffer);
            }
            // Four random bytes become one unsigned 32-bit number. Its remainder by the range
            // width gives the offset added to minValue; with minValue 0, maxValue 9 and a drawn
            // value of 1000, the width is 9 and the result is 1000 % 9 = 1.
            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Builds the data folder from the install directory stored under the registry value
        /// sTargetDirectory. The trailing backslash lets callers append a file name directly, as
        /// CreatePrinterView does with Regions.txt. A missing or empty value throws instead of
        /// returning a partial path.
        /// </summary>
        public static string GetDataFolder()
        {
            string installPath = PsvConfig.GetRegistryValue("sTargetDirectory");
            if (string.IsNullOrEmpty(installPath))
            {
                throw new Exception("Could not find installation path. please reinstall.");
            }
            return installPath + @"\data\";
        }

        /// <summary>
        /// Puts a printer into a group chosen from its own name. Config key 0xb35 holds a mask, and
        /// the position of 'GG' in the mask selects two characters of the printer name as the group
        /// code. Example: mask 'xxGGxx' and name 'P1AB-7' give index 2 and code 'AB', so the
        /// printer joins the group named 'Group AB'; that group is created first if no Printer row
        /// has that name. Every failure is logged except a failing link insert, which is ignored.
        /// </summary>
        public static void AddToGroupFromAutoGroupMask(int P_ID, string strPrinterName, PSVDB pdb)
        {
            try
            {
                string configValue = GetConfigValue(0xb35);
                // Both null and blank are tested because GetConfigValue returns null when no row
                // exists and an empty string after an exception.
                if ((configValue == null) || (configValue.Trim() == ""))
                {
                    return;
                }
                int index = configValue.IndexOf("GG");
                if (index == -1)
                {
                    return;
                }
                string groupCode = null;
                // A printer name too short to contain two characters at the mask position throws
                // ArgumentOutOfRangeException, which ends the method without grouping and without
                // logging.
                try
                {
                    groupCode = strPrinterName.Substring(index, 2);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return;
                }
                if (groupCode != "")
                {
                    int groupP_ID = 0;
                    // Group rows live in the Printer table itself, named 'Group ' plus the code;
                    // the code is quote-escaped before it is placed inside the literal.
                    string sSelect = string.Concat(new string[3] { "SELECT [P_ID] FROM [Printer] WHERE [Name] = 'Group ", EscapeSingleQuote(groupCode), "'" });
                    IDataReader reader = null;
                    reader = pdb.db.GetReader(sSelect);
                    // The reader is closed on both branches before GetNextID and Insert send
                    // further commands through the same pdb.
                    if (reader.Read())
                    {
                        groupP_ID = SafeCInt(reader["P_ID"]);
                        reader.Close();
                    }
                    else
                    {
                        reader.Close();
                        groupP_ID = GetNextID(pdb, "Printer", "P_ID");
                        // The new group takes the next id after the current maximum P_ID. Type 1
                        // marks it as a group, the value every group query in this class filters
                        // on, and Address repeats the code.
                        pdb.db.Insert("Printer", new object[] { 
                            "P_ID", groupP_ID, "Type", 1, "Name", "Group " + groupCode, "Active", 1, "Address", groupCode, 
                            "LastUpdate", DateTime.Now, "Status", 0, "RS_ID", 0, "RP_ID", 0
                         }).Exec();
                    }
                    // The link row ties the printer (P_ID) to its group (ParentP_ID). Any
                    // exception from this insert is swallowed here, so it never reaches the outer
                    // handler or the log.
                    try
                    {
                        // LastUpdate is written as DateTime.Now.ToString(), the current culture's
                        // general format, inside a quoted literal.
                        sSelect = string.Concat(new string[7] { 
                            "INSERT INTO [PrinterGroup] ([ParentP_ID],[P_ID], [LastUpdate]) VALUES (", groupP_ID.ToString(), ", ", P_ID.ToString(), ", '", DateTime.Now.ToString(), 
                            "')"
                         });
                        pdb.db.ExecSql(sSelect);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
        }

        public static void AutoLoginAsAdmin()
        {
            PSVDB psvdb = null;
            try
            {
                // Failing any one of the three tests returns at once; a session U_ID above zero
                // means a login already happened, so an existing login is never replaced.
                if (((Convert.ToString(HttpContext.Current.Application["Edition"]) != "ez") || (Conversion.Val(HttpContext.Current.Session["U_ID"]) > 0.0)) || (HttpContext.Current.Request.UserHostAddress != "127.0.0.1"))
                {
                    return;
                }
                // Sorting by U_ID makes the first row read the administrator with the smallest id.
                string strCmd = "SELECT [User].* FROM [User] INNER JOIN [UserGroup] ON [User].U_ID = UserGroup.U_ID WHERE [UserGroup].ParentU_ID = " + ADMIN_GROUP.ToString() + " ORDER BY [User].U_ID";
                string connectionString = null;
                PSVDBType dbtype = 0;
                if (!GetConnectionString(out connectionString, out dbtype))
                {
                    throw new Exception("Can not find database");
                }
                using (psvdb = new PSVDB(connectionString, dbtype))
                {
                    IDataReader reader = psvdb.db.GetReader(strCmd);
                    // With no administrator rows nothing is stored; the using block still disposes
                    // the connection.
                    if (!reader.Read())
                    {
                        return;
                    }
                    int uid = 0;
                    int iLanguage = 0;
                    string strCustomize = null;
                    uid = Convert.ToInt32(reader["U_ID"]);
                    Convert.ToString(reader["Name"]);
                    // A NULL Language becomes 0, which makes SaveLoginData skip loading a string
                    // file. A NULL Customize becomes an empty string, so the column helpers fall
                    // back to DEFAULT_COLUMNS.
                    if (Convert.IsDBNull(reader["Language"]))
                    {
                        iLanguage = 0;
                    }
                    else
                    {
                        iLanguage = Convert.ToInt32(reader["Language"]);
                    }
                    if (Convert.IsDBNull(reader["Customize"]))
                    {
                        strCustomize = "";
                    }
                    else
                    {
                        strCustomize = Convert.ToString(reader["Customize"]);
                    }
                    // The reader is closed before SaveLoginData inserts into LoginLog through the
                    // same psvdb.
                    reader.Close();
                    SaveLoginData(uid, iLanguage, strCustomize, psvdb);
                    psvdb.db.CloseConnection();
                }
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
        }

        public static void AuthenticateWindowsUser()
        {
            PSVDB psvdb = null;
            try
            {
                string identityName = HttpContext.Current.User.Identity.Name;
                // An anonymous request has an empty identity name, so nothing is done.
                if (identityName.Length == 0)
                {
                    return;
                }
                // A name without a backslash yields only one part, so identityParts[1] throws
                // IndexOutOfRangeException; the catch below logs it and no login happens.
                string[] identityParts = identityName.Split(new char[] { '\\' });
                string domainName = identityParts[0];
                string loginName = identityParts[1];
                string sSelect = "SELECT * FROM [User] WHERE Username = '" + EscapeSingleQuote(loginName) + "'";
                string connectionString = null;
                PSVDBType dbtype = 0;
                if (!GetConnectionString(out connectionString, out dbtype))
                {
                    return;
                }
                using (psvdb = new PSVDB(connectionString, dbtype))
                {
                    IDataReader reader = psvdb.db.GetReader(sSelect);
                    // No matching Username: a new row is inserted with Type 0, Name equal to the
                    // login name and single spaces for Email and Tel. The new id is then logged in
                    // with language 0 and an empty customization.
                    if (!reader.Read())
                    {
                        reader.Close();
                        string userName = loginName;
                        int nextID = GetNextID(psvdb, "User", "U_ID");
                        sSelect = string.Concat(new object[] { "INSERT INTO [User] ([U_ID],[Type],[Username],[Name],[Email],[Tel],[Password]) Values(", nextID, ", 0, '", EscapeSingleQuote(loginName), "', '", EscapeSingleQuote(userName), "', ' ', ' ', '", GetEncodedString("password"), "' )" });
                        psvdb.db.ExecSql(sSelect);
                        SaveLoginData(nextID, 0, "", psvdb);
                        HttpContext.Current.Session[WIN_DOMAIN] = domainName;
                        HttpContext.Current.Session[WIN_USER_NAME] = loginName;
                    }
                    else
                    {
                        // These helpers read the current row of the reader opened by GetReader;
                        // every value is taken before reader.Close below.
                        int uid = psvdb.db.ReadInt0("U_ID");
                        psvdb.db.ReadStrE("Name");
                        int iStatus = psvdb.db.ReadInt0("Status");
                        int iLanguage = psvdb.db.ReadInt0("Language");
                        string strCustomize = psvdb.db.ReadStrE("Customize");
                        reader.Close();
                        // Status 0 is the only value that allows login; any other value leads to
                        // the UserDisabled.aspx redirect.
                        if (iStatus == 0)
                        {
                            SaveLoginData(uid, iLanguage, strCustomize, psvdb);
                            HttpContext.Current.Session[WIN_DOMAIN] = domainName;
                            HttpContext.Current.Session[WIN_USER_NAME] = loginName;
                        }
                        else
                        {
                            // The script sets the location of top.document, so the whole frameset
                            // is replaced; Response.End stops the rest of the page from being
                            // sent.
                            HttpContext.Current.Response.Write("<script>top.document.location.href='UserDisabled.aspx';</script>");
                            HttpContext.Current.Response.End();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogMessage("[AuthenticateWindowsUser] " + exception.Message);
            }
        }

        /// <summary>
        /// Stores a successful login in the session and records it. Session Language is taken from
        /// PsvConfig.GetLanguageId(), not from intLanguage; intLanguage only decides whether a
        /// string file must be loaded into the shared data dictionary. The admin flag and the
        /// cached help table for the language are cleared, so no value from an earlier login
        /// remains. The second customization field becomes Session['menu'] when non-empty.
        /// </summary>
        public static void SaveLoginData(int intU_ID, int intLanguage, string strCustomize, PSVDB pdb)
        {
            HttpContext.Current.Session["U_ID"] = intU_ID;
            HttpContext.Current.Session[PsvConfig.session_UserIsAdmin] = null;
            int languageId = PsvConfig.GetLanguageId();
            HttpContext.Current.Session["Language"] = languageId;
            // Must be stored before GetDefaultFirstPage runs below, because that method reads this
            // session value.
            HttpContext.Current.Session[SCUSTOMIZE] = strCustomize;
            HttpContext.Current.Session[HEADER_PAGE] = "";
            HttpContext.Current.Application[HelpHashTable + languageId] = null;
            // Strings for a language are loaded on demand. String 100 having an empty name in that
            // language is taken as the sign that its file is not loaded yet. Example: intLanguage
            // 2 loads Strings2.xml from ..\data under the application's physical path.
            if (intLanguage > 0)
            {
                DataDictReader datadict = PsvConfig.datadict;
                if (datadict.GetString1(100, intLanguage).Name == "")
                {
                    datadict.LoadStrings(HttpContext.Current.Request.PhysicalApplicationPath + @"..\data\Strings" + intLanguage + ".xml", intLanguage);
                }
            }
            string firstPage = GetDefaultFirstPage();
            if (firstPage != "")
            {
                HttpContext.Current.Session["menu"] = firstPage;
            }
            // In read-only mode the LoginLog row is not written; everything else above still
            // happens.
            if (!PsvConfig.ReadOnlyMode)
            {
                pdb.db.Insert("LoginLog", new object[] { "U_ID", intU_ID, "DateTime", DateTime.Now }).Exec();
            }
        }

        /// <summary>
        /// Returns the first address DNS reports for this machine's host name, or an empty string
        /// when there is none. Which address comes first, and whether it is IPv4 or IPv6, depends
        /// on the resolver.
        /// </summary>
        public static string ComputerIPAddress()
        {
            string hostName = System.Net.Dns.GetHostName();
            string ipAddress = string.Empty;
            System.Net.IPAddress[] hostAddresses = System.Net.Dns.GetHostAddresses(hostName);
            if ((hostAddresses != null) && (hostAddresses.Length > 0))
            {
                ipAddress = hostAddresses[0].ToString();
            }
            return ipAddress;
        }

        /// <summary>
        /// Turns a byte count given as text into whole kilobytes. Example: '5000' gives 5000 / 1024
        /// = 4, so '4 KB'. '512' gives 0 KB and is returned as '512 Bytes'. Null or empty input is
        /// returned unchanged, and non-numeric text throws from Convert.ToInt64.
        /// </summary>
        public static string ConvertRAM(string vValue)
        {
            int kiloBytes = 0;
            if ((vValue == null) || (vValue == ""))
            {
                return vValue;
            }
            kiloBytes = Convert.ToInt32(Convert.ToInt64(vValue) / 0x400L);
            if (kiloBytes > 0)
            {
                return (kiloBytes.ToString() + " KB");
            }
            return (vValue + " Bytes");
        }

        /// <summary>
        /// Formats a count in hundredths of a second as days, hours, minutes and seconds, omitting
        /// zero parts and using singular words for 1. Example: '9006100' is 90061 seconds: 1 day
        /// with 3661 left, then 1 hour with 61 left, then 1 minute and 1 second. That gives '1 Day
        /// 1 Hour 1 Minute 1 Second ' with a trailing space. Zero gives an empty string, because
        /// all four parts stay null.
        /// </summary>
        public static string ConvertTime(string vValue)
        {
            int days = 0;
            int hours = 0;
            int minutes = 0;
            int seconds = 0;
            string sDays = null;
            string sHours = null;
            string sMinutes = null;
            string sSeconds = null;
            double totalSeconds = 0.0;
            if ((vValue == null) || (vValue == ""))
            {
                return vValue;
            }
            // This is integer division done before the result is stored in the double, so the
            // hundredths are dropped; input beyond the Int32 range throws.
            totalSeconds = Convert.ToInt32(vValue) / 100;
            days = Convert.ToInt32(Conversion.Fix(totalSeconds / 86400.0));
            seconds = Convert.ToInt32(totalSeconds % 86400.0);
            if (days > 0)
            {
                if (days == 1)
                {
                    sDays = "1 Day ";
                }
                else
                {
                    sDays = days.ToString() + " Days ";
                }
            }
            // Integer division by 3600 gives whole hours; the remainder carries on to minutes and
            // seconds.
            hours = Convert.ToInt32(Conversion.Int((double)(seconds / 0xe10)));
            seconds %= 0xe10;
            if (hours > 0)
            {
                if (hours == 1)
                {
                    sHours = "1 Hour ";
                }
                else
                {
                    sHours = hours.ToString() + " Hours ";
                }
            }
            minutes = Convert.ToInt32(Conversion.Int(seconds / 60));
            seconds %= 60;
            if (minutes > 0)
            {
                if (minutes == 1)
                {
                    sMinutes = "1 Minute ";
                }
                else
                {
                    sMinutes = minutes.ToString() + " Minutes ";
                }
            }
            if (seconds > 0)
            {
                if (seconds == 1)
                {
                    sSeconds = "1 Second ";
                }
                else
                {
                    sSeconds = seconds.ToString() + " Seconds ";
                }
            }
            return (((sDays + sHours) + sMinutes) + sSeconds);
        }

        /// <summary>
        /// Parses a date typed in the current culture. It tries first to match the culture's short
        /// date pattern ('d') exactly, and when that fails, applies the culture's general rules,
        /// which also accept a time part. If both fail, DateTime.Parse throws.
        /// </summary>
        public static DateTime DateTimeParse(string s)
        {
            // The second argument true lets the user's overridden regional settings apply.
            IFormatProvider provider = new CultureInfo(CultureInfo.CurrentCulture.Name, true);
            try
            {
                return DateTime.ParseExact(s, "d", provider);
            }
            catch
            {
                return DateTime.Parse(s, provider);
            }
        }

        /// <summary>
        /// Writes month/day/year with a 12-hour clock and an AM/PM designator. In a custom format,
        /// '/' and ':' are replaced by the current culture's separators, and 'tt' is empty in
        /// cultures without designators, so the text differs between server cultures.
        /// </summary>
        public static string DBFormatDate2(DateTime dt)
        {
            return dt.ToString("MM/dd/yyyy hh:mm:ss tt");
        }

        /// <summary>
        /// An empty string is returned as is. Any other value is parsed in the current culture and
        /// rewritten in the DBFormatDate2 pattern; text that is not a date, including null, throws.
        /// </summary>
        public static string DBFormatDate3(string dt)
        {
            DateTime date = DateTime.MinValue;
            if (dt == "")
            {
                return dt;
            }
            date = DateTime.Parse(dt);
            return date.ToString("MM/dd/yyyy hh:mm:ss tt");
        }

        /// <summary>
        /// Turns the first six characters of a raw octet string into a dash-separated, upper-case
        /// hex address. Each character's code becomes hex digits, with a leading zero when only one
        /// digit is produced. Example: character codes 0, 26, 171, 1, 2, 3 give
        /// '00-1A-AB-01-02-03'. Input shorter than six characters throws inside the loop and '' is
        /// returned; characters after the sixth are ignored.
        /// </summary>
        public static string DecodeMACAddress(string MACAddress)
        {
            string decoded = "";
            int index = 0;
            string hex = null;
            try
            {
                index = 1;
                while (index <= 6)
                {
                    hex = Convert.ToString((int)MACAddress[index - 1], 0x10).ToUpper();
                    if (hex.Length == 1)
                    {
                        decoded = decoded + "0";
                    }
                    decoded = decoded + hex;
                    if (index < 6)
                    {
                        decoded = decoded + "-";
                    }
                    index++;
                }
                return decoded;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reverse DNS lookup of an address; any failure returns the input, so callers always get a
        /// displayable string.
        /// </summary>
        public static string DnsAddress(string sIpAddress)
        {
            try
            {
                return System.Net.Dns.GetHostByAddress(sIpAddress).HostName;
            }
            catch (Exception)
            {
                return sIpAddress;
            }
        }

        /// <summary>
        /// Keeps the text before the first dot. Example: 'a.b.c' gives 'a'. Without a dot, or with
        /// a dot at position 0, the whole input is returned; null throws.
        /// </summary>
        public static string DnsName(string sDnsAddress)
        {
            int index = sDnsAddress.IndexOf('.');
            if (index <= 0)
            {
                return sDnsAddress;
            }
            return sDnsAddress.Substring(0, index);
        }

        public static string DNS2IPaddress(string sDnsName)
        {
            return NetUtil.DNS2IPaddress(sDnsName);
        }

        /// <summary>
        /// Rewrites CDate-style SQL when the application runs on SQL Server and the session is not
        /// in demo mode. 'CDate(' becomes 'CONVERT(datetime,' and every 'true' and 'false', in any
        /// case, becomes 1 and 0. These are plain text substitutions over the whole statement. Any
        /// exception is swallowed, leaving SQL as it was at that point.
        /// </summary>
        public static void DoSQLServerChanges(ref string SQL)
        {
            try
            {
                string sDemoMode = null;
                try
                {
                    // Reading the session can throw when no session exists; that case counts as
                    // not being in demo mode.
                    sDemoMode = Convert.ToString(HttpContext.Current.Session["demomode"]);
                }
                catch (Exception)
                {
                    sDemoMode = "";
                }
                if (Convert.ToBoolean(HttpContext.Current.Application[SQL_SERVER_USED]) && (sDemoMode != "true"))
                {
                    SQL = SQL.Replace("CDate(", "CONVERT(datetime,");
                    // CompareMethod.Text matches regardless of case, so 'TRUE' and 'True' are
                    // replaced too; start 1 and count -1 mean every occurrence from the beginning.
                    SQL = Strings.Replace(SQL, "true", "1", 1, -1, CompareMethod.Text);
                    SQL = Strings.Replace(SQL, "false", "0", 1, -1, CompareMethod.Text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
        /// it's becomes it''s. Null is returned as null.
        /// </summary>
        public static string EscapeSingleQuote(string strValue)
        {
            if (strValue == null)
            {
                return strValue;
            }
            return strValue.Replace("'", "''");
        }

        /// <summary>
        /// Maps the severity codes '1', '2' and '3' to the information, warning and error icons;
        /// any other value, including null, yields an empty string.
        /// </summary>
        public static string EventStatusIcon(string severity)
        {
            switch (severity)
            {
                case "1":
                    return "<img border='0' alt='Information' src='icons/event_blue.gif'>";

                case "2":
                    return "<img border='0' alt='Warning' src='icons/event_yellow.gif'>";

                case "3":
                    return "<img border='0' alt='Error' src='icons/event_red.gif'>";
            }
            return "";
        }

        public static string XslSpace()
        {
            return XslSpace(1);
        }

        /// <summary>
        /// Produces an xsl:text element with output escaping disabled. Its CDATA holds numSpaces
        /// copies of the '&amp;nbsp;' entity text, so the entities reach the HTML unescaped and
        /// render as non-breaking spaces. A count of zero or less gives an empty CDATA section.
        /// </summary>
        public static string XslSpace(int numSpaces)
        {
            string xsl = null;
            int i = 0;
            xsl = "<xsl:text disable-output-escaping=\"yes\"><![CDATA[";
            for (i = 1; i <= numSpaces; i++)
            {
                xsl = xsl + "&nbsp;";
            }
            return (xsl + "]]></xsl:text>");
        }

        /// <summary>
        /// Pads each dot-separated octet to three digits so the address has a fixed width; for
        /// example, the octet '7' becomes '007'. Text that IsIPFormated rejects is returned
        /// untouched. RemoveLeadingZerosInIPAddress reverses this.
        /// </summary>
        public static string FormatIPAddress(string strIPAddress)
        {
            if (!IsIPFormated(strIPAddress))
            {
                return strIPAddress;
            }
            string[] octets = null;
            int upperBound = 0;
            int i = 0;
            octets = strIPAddress.Split(new char[] { '.' });
            upperBound = octets.GetUpperBound(0);
            for (i = 0; i <= upperBound; i++)
            {
                octets[i] = Convert.ToInt32(octets[i]).ToString("000");
            }
            return Strings.Join(octets, ".");
        }

        /// <summary>
        /// Builds a 20-character password in which the position decides the kind of character.
        /// Positions divisible by 3 take a lower-case letter, other even positions an upper-case
        /// letter, and the rest a digit, so positions 1 to 6 give digit, upper, lower, upper,
        /// digit, lower. Each draw goes through NextSecure, whose upper bound is exclusive.
        /// </summary>
        public static string GeneratePassword()
        {
            string password = "";
            int i = 0;
            for (i = 1; i <= 20; i++)
            {
                if ((i % 3) == 0)
                {
                    password = password + Convert.ToString((char)NextSecure(0x61, 0x7a));
                }
                else if ((i % 2) == 0)
                {
                    password = password + Convert.ToString((char)NextSecure(0x41, 90));
                }
                else
                {
                    password += NextSecure(0, 9).ToString();
                }
            }
            return password;
        }

        /// <summary>
        /// Copies both values from PsvConfig and returns true in every case, so the connection
        /// settings come from PsvConfig alone.
        /// </summary>
        public static bool GetConnectionString(out string sConnection, out PSVDBType dbType)
        {
            sConnection = PsvConfig.ConnectionString;
            dbType = PsvConfig.DbType;
            return true;
        }

        /// <summary>
        /// Looks up a condition in the data dictionary, copies its fields into the ref arguments
        /// and returns 1. A missing condition, or one with an empty name, returns 0 and leaves
        /// every ref argument as the caller passed it.
        /// </summary>
        public static int GetCondition(DataDictReader DataDict, int Cond, ref string CondName, ref int Relation, ref int key, ref string Value, ref int Cond1, ref int Cond2)
        {
            int found = 0;
            ConditionElement condition = null;
            condition = DataDict.GetCondition(Cond);
            if (condition == null)
            {
                found = 0;
            }
            else if (condition.Name == "")
            {
                found = 0;
            }
            else
            {
                found = 1;
                CondName = condition.Name;
                Relation = condition.Relation;
                key = condition.Key;
                Value = condition.Value;
                Cond1 = condition.Cond1;
                Cond2 = condition.Cond2;
            }
            condition = null;
            return found;
        }

        /// <summary>
        /// True when every character lies in the printable ASCII range from space to '~'. An empty
        /// string counts as readable, and null throws.
        /// </summary>
        public static bool IsReadable(string s)
        {
            foreach (char c in s.ToCharArray())
            {
                if ((c < ' ') || (c > '~'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens its own connection and returns the Value column of the first Config row with this
        /// key. No row, or a Value that fails the null check, returns null, while an exception
        /// returns an empty string, so callers must test for both.
        /// </summary>
        public static string GetConfigValue(int Key)
        {
            string sSelect = null;
            string strNodeText = null;
            try
            {
                string connectionString;
                PSVDBType type;
                if (!GetConnectionString(out connectionString, out type))
                {
                    return "";
                }
                using (PSVDB psvdb = new PSVDB(connectionString, type))
                {
                    sSelect = "SELECT * FROM [Config] WHERE [Key] = " + Key;
                    psvdb.db.GetReader(sSelect);
                    if (psvdb.db.Read() && !Convert.IsDBNull(psvdb.db.ReadStrN("Value")))
                    {
                        strNodeText = psvdb.db.ReadStrE("Value");
                    }
                    psvdb.db.CloseReader();
                }
            }
            catch (Exception)
            {
                return "";
            }
            return strNodeText;
        }

        /// <summary>
        /// Returns the site role stored under Config key 1900, cached in the application object
        /// after the first database read. A database with no such row gives role 0, which is cached
        /// too. An exception from the database returns 0 without caching, so the next call tries
        /// again.
        /// </summary>
        public static int GetSiteRole()
        {
            string sSelect = null;
            int role = 0;
            try
            {
                try
                {
                    // Failures while reading the cache are ignored and the database is read
                    // instead.
                    if (HttpContext.Current.Application[ROLE] != null)
                    {
                        return Convert.ToInt32(HttpContext.Current.Application[ROLE]);
                    }
                }
                catch (Exception)
                {
                }
                string connectionString;
                PSVDBType type;
                if (!GetConnectionString(out connectionString, out type))
                {
                    return 0;
                }
                using (PSVDB psvdb = new PSVDB(connectionString, type))
                {
                    sSelect = "SELECT * FROM [Config] WHERE [Key] = 1900";
                    psvdb.db.GetReader(sSelect);
                    if (psvdb.db.Read() && !Convert.IsDBNull(psvdb.db.ReadStrN("Value")))
                    {
                        role = psvdb.db.ReadInt0("Value");
                    }
                    psvdb.db.CloseReader();
                }
                try
                {
                    HttpContext.Current.Application[ROLE] = role;
                }
                catch (Exception)
                {
                }
                return role;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Formats today's date plus iDays (negative for the past) in the current culture's short
        /// date pattern, the same pattern DateTimeParse tries first.
        /// </summary>
        public static string GetDateS(int iDays)
        {
            IFormatProvider provider = new CultureInfo(CultureInfo.CurrentCulture.Name, true);
            DateTime now = DateTime.Now;
            return now.AddDays(iDays).ToString("d", provider);
        }

        public static string GetDateS()
        {
            return GetDateS(0);
        }

        /// <summary>
        /// Returns the second field of the '#'-separated customization string. Appending '##'
        /// guarantees at least three elements, so index 1 exists even for an empty session value.
        /// Example: 'A#B' becomes 'A#B##' and yields 'B'; an empty value yields ''.
        /// </summary>
        public static string GetDefaultFirstPage()
        {
            string[] custSettings = null;
            try
            {
                custSettings = (Convert.ToString(HttpContext.Current.Session[SCUSTOMIZE]) + "##").Split(new char[] { '#' });
                return custSettings[1];
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Scrambles a password into at most 30 characters in two passes. First, each character
        /// code becomes two hex digits (a single digit is padded with 'N'), swapped at even
        /// positions. Then every third character, read as a decimal number together with the
        /// character after it, is replaced by that number in hex, and the last character is never
        /// copied. Example: 'ab' gives '61' and swapped '26', so '6126'; '2' and '6' then become
        /// 26, hex '1A', giving '611A'. Null counts as empty.
        /// </summary>
        public static string GetEncodedString(string password)
        {
            int index = 0;
            string str = password ?? "";
            string str2 = "";
            int index2 = str.Length;
            string str3 = null;
            index = 1;
            while (index <= index2)
            {
                str3 = Conversion.Hex(Strings.Asc(Strings.Mid(str, index, 1))) + "NN";
                str3 = Strings.Left(str3, 2);
                if ((index % 2) == 1)
                {
                    str2 = str2 + str3;
                }
                else
                {
                    str2 = (str2 + Strings.Mid(str3, 2, 1)) + Strings.Mid(str3, 1, 1);
                }
                index++;
            }
            str = "";
            int num3 = str2.Length;
            for (index = 1; index < num3; index++)
            {
                if ((index % 3) != 0)
                {
                    str = str + Strings.Mid(str2, index, 1);
                }
                else
                {
                    str = str + Conversion.Hex(Conversion.Val(Convert.ToString(Conversion.Val(Strings.Mid(str2, index, 1))) + Convert.ToString(Conversion.Val(Strings.Mid(str2, index + 1, 1)))));
                }
            }
            return Strings.Left(str, 30);
        }

        /// <summary>
        /// Returns the first stack-trace line containing 'PSV.'. The trace is split on carriage
        /// returns only, so lines after the first start with a line feed. When no line matches, the
        /// index runs past the array and the resulting exception returns ''. An exception that was
        /// never thrown has a null trace and also yields ''.
        /// </summary>
        public static string GetErrorSourceFromException(Exception ex)
        {
            string source = null;
            try
            {
                string[] stackLines = ex.StackTrace.Split(new char[] { '\r' });
                if (stackLines.Length == 0)
                {
                    return null;
                }
                int index = 0;
                int length = stackLines.Length;
                for (index = 0; index < length; index++)
                {
                    if (stackLines[index].IndexOf("PSV.") >= 0)
                    {
                        break;
                    }
                }
                return stackLines[index];
            }
            catch
            {
                source = "";
            }
            return source;
        }

        /// <summary>
        /// Fills lstReturn with one entry per group instead of returning HTML. Groups are Printer
        /// rows of Type 1 for the site, optionally only the children of ParentP_ID. Each key is the
        /// group id, a comma, and a descendant list that itself starts with a comma: group 5 with
        /// descendants 8 and 9 gives '5,,8,9', and a group with none gives '5,'. MoveGroupID is
        /// left out together with its whole branch.
        /// </summary>
        public static void GetGroupsForDropDown(PSVDB pdb, int RS_ID, string strGroupLabel, int ParentP_ID, int MoveGroupID, List<PrinterDropDown> lstReturn)
        {
            string sSelect = null;
            string sSiteCondition = null;
            string strParentGroupID = null;
            string subgroupList = null;
            string strName = null;
            int groupId = 0;
            DataSet ds = new DataSet();
            // A positive RS_ID restricts the rows to that site; zero or a negative value uses
            // RSIDCONDITION.
            if (RS_ID > 0)
            {
                sSiteCondition = " AND RS_ID = " + RS_ID.ToString() + " ";
            }
            else
            {
                sSiteCondition = RSIDCONDITION;
            }
            sSelect = "SELECT * FROM [Printer] Where Type = 1 " + sSiteCondition + STATUS_CONDITION;
            if (ParentP_ID != 0)
            {
                sSelect = sSelect + " AND P_ID IN (SELECT PrinterGroup.P_ID FROM PrinterGroup WHERE PrinterGroup.ParentP_ID = " + ParentP_ID.ToString() + " and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ))";
            }
            sSelect = sSelect + " ORDER BY Name";
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "Groups");
            // All active group-to-group links are loaded once, so descendants are resolved in
            // memory instead of with one query per level.
            sSelect = "SELECT Printer.P_ID, Printer.Name, PrinterGroup.ParentP_ID, Printer.Location, Printer.MapFile FROM Printer INNER JOIN PrinterGroup ON Printer.P_ID = PrinterGroup.P_ID WHERE Printer.Type=1  and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) " + sSiteCondition + STATUS_CONDITION;
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "SubGroups");
            foreach (DataRow row in ds.Tables["Groups"].Rows)
            {
                groupId = Convert.ToInt32(row["P_ID"]);
                if (groupId != MoveGroupID)
                {
                    strName = row["Name"].ToString();
                    // The table is filled as 'SubGroups' but fetched as 'Subgroups'. DataSet table
                    // lookup falls back to a case-insensitive match when there is no exact one, so
                    // the same table is found.
                    subgroupList = GetSubgroupsCommaSeparatedList(groupId, ds.Tables["Subgroups"], strParentGroupID, strName, 0, strGroupLabel, MoveGroupID);
                    string key = groupId.ToString() + "," + subgroupList;
                    string strValue = string.Empty;
                    if (strGroupLabel != "")
                    {
                        strValue = strValue + strGroupLabel + ": ";
                    }
                    strValue = strValue + HttpContext.Current.Server.HtmlEncode(strName);
                    PrinterDropDown down = new PrinterDropDown(key, strValue);
                    lstReturn.Add(down);
                }
            }
        }

        /// <summary>
        /// These overloads pass 0 for the missing ids: no selection, no parent filter and no group
        /// left out.
        /// </summary>
        public static string GetGroupsForDropDown(PSVDB pdb, int RS_ID, string strGroupLabel)
        {
            return GetGroupsForDropDown(pdb, RS_ID, strGroupLabel, 0, 0, 0);
        }

        public static string GetGroupsForDropDown(PSVDB pdb, int RS_ID, string strGroupLabel, int SelectP_ID)
        {
            return GetGroupsForDropDown(pdb, RS_ID, strGroupLabel, SelectP_ID, 0, 0);
        }

        public static string GetGroupsForDropDown(PSVDB pdb, int RS_ID, string strGroupLabel, int SelectP_ID, int ParentP_ID)
        {
            return GetGroupsForDropDown(pdb, RS_ID, strGroupLabel, SelectP_ID, ParentP_ID, 0);
        }

        /// <summary>
        /// Renders the groups as HTML option elements. Each value is the group id followed directly
        /// by its descendant list, so group 5 with descendants 8 and 9 gives '5,8,9'; the option
        /// matching SelectP_ID is marked SELECTED. With ParentP_ID 0, every active group of the
        /// site is listed at top level, nested ones included, because the first query does not
        /// exclude groups that have a parent.
        /// </summary>
        public static string GetGroupsForDropDown(PSVDB pdb, int RS_ID, string strGroupLabel, int SelectP_ID, int ParentP_ID, int MoveGroupID)
        {
            string sSelect = null;
            string sSiteCondition = null;
            string dropdownGroupsOptions = null;
            string subgroupList = null;
            string groupName = null;
            StringBuilder builder = new StringBuilder(200);
            int groupId = 0;
            DataSet ds = new DataSet();
            if (RS_ID > 0)
            {
                sSiteCondition = " AND RS_ID = " + RS_ID.ToString() + " ";
            }
            else
            {
                sSiteCondition = RSIDCONDITION;
            }
            sSelect = "SELECT * FROM [Printer] Where Type = 1 " + sSiteCondition + STATUS_CONDITION;
            if (ParentP_ID != 0)
            {
                sSelect = sSelect + " AND P_ID IN (SELECT PrinterGroup.P_ID FROM PrinterGroup WHERE  ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) and  PrinterGroup.ParentP_ID = " + ParentP_ID + ")";
            }
            sSelect = sSelect + " ORDER BY Name";
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "Groups");
            sSelect = "SELECT Printer.P_ID, Printer.Name, PrinterGroup.ParentP_ID, Printer.Location, Printer.MapFile FROM Printer INNER JOIN PrinterGroup ON Printer.P_ID = PrinterGroup.P_ID WHERE Printer.Type=1  and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) " + sSiteCondition + STATUS_CONDITION;
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "SubGroups");
            foreach (DataRow row in ds.Tables["Groups"].Rows)
            {
                groupId = Convert.ToInt32(row["P_ID"]);
                if (groupId != MoveGroupID)
                {
                    groupName = row["Name"].ToString();
                    subgroupList = GetSubgroupsCommaSeparatedList(groupId, ds.Tables["Subgroups"], dropdownGroupsOptions, groupName, SelectP_ID, strGroupLabel, MoveGroupID);
                    builder.Append(string.Concat(new object[] { "<option value='", groupId, subgroupList, "'" }));
                    if (groupId == SelectP_ID)
                    {
                        builder.Append(" SELECTED");
                    }
                    builder.Append(">");
                    if (strGroupLabel != "")
                    {
                        builder.Append(strGroupLabel + ": ");
                    }
                    // Only the group name is HTML-encoded; the label is written as given.
                    builder.Append(HttpContext.Current.Server.HtmlEncode(groupName));
                    builder.Append("</option>" + Environment.NewLine);
                    if (ParentP_ID == 0)
                    {
                        builder.Append(dropdownGroupsOptions);
                    }
                }
            }
            return builder.ToString();
        }

        public static string GetSubgroupsCommaSeparatedList(int intParentGroupID, DataTable dtSubgroups, string strSubgroupsOptions, string strParentGroupName, int SelectP_ID, string strGroupLabel, int MoveGroupID)
        {
            return GetSubgroupsCommaSeparatedList(intParentGroupID, dtSubgroups, strSubgroupsOptions, strParentGroupName, SelectP_ID, strGroupLabel, MoveGroupID, new Dictionary<int, bool>());
        }

        /// <summary>
        /// Depth-first walk over the in-memory link table. It returns every descendant of
        /// intParentGroupID as ',id' pieces in visit order. dP_ID2Used records each group once
        /// entered, so a group reached a second time is not walked again. Example: 5 with children
        /// 8 and 9, and 8 with child 12, returns ',8,12,9'. A group without children returns null,
        /// which concatenates as nothing. MoveGroupID and everything below it are skipped.
        /// </summary>
        private static string GetSubgroupsCommaSeparatedList(int intParentGroupID, DataTable dtSubgroups, string strSubgroupsOptions, string strParentGroupName, int SelectP_ID, string strGroupLabel, int MoveGroupID, Dictionary<int, bool> dP_ID2Used)
        {
            dP_ID2Used[intParentGroupID] = true;
            int groupId = 0;
            string groupName = null;
            string subgroupList = null;
            string commaSeparatedList = null;
            string childOptions = null;
            StringBuilder builder = new StringBuilder(100);
            DataRow[] rowArray = null;
            rowArray = dtSubgroups.Select("ParentP_ID=" + intParentGroupID);
            foreach (DataRow row in rowArray)
            {
                groupId = Convert.ToInt32(row["P_ID"]);
                if (!dP_ID2Used.ContainsKey(groupId) && (groupId != MoveGroupID))
                {
                    groupName = row["Name"].ToString();
                    // Option labels carry the path from the top group joined with '>', such as
                    // 'Top>Child'.
                    if (strParentGroupName != "")
                    {
                        groupName = strParentGroupName + ">" + groupName;
                    }
                    subgroupList = GetSubgroupsCommaSeparatedList(groupId, dtSubgroups, childOptions, groupName, SelectP_ID, strGroupLabel, MoveGroupID, dP_ID2Used);
                    commaSeparatedList = commaSeparatedList + "," + groupId + subgroupList;
                    builder.Append(string.Concat(new object[] { "<option value='", groupId, subgroupList, "'" }));
                    if (groupId == SelectP_ID)
                    {
                        builder.Append(" SELECTED");
                    }
                    builder.Append(">");
                    if (strGroupLabel != "")
                    {
                        builder.Append(strGroupLabel + ": ");
                    }
                    builder.Append(HttpContext.Current.Server.HtmlEncode(groupName));
                    builder.Append("</option>" + Environment.NewLine);
                    builder.Append(childOptions);
                }
            }
            strSubgroupsOptions = builder.ToString();
            return commaSeparatedList;
        }

        /// <summary>
        /// Resolves descendants from a table the caller already loaded, with no labels, no
        /// selection and no exclusions.
        /// </summary>
        public static string GetSubgroupsCommaSeparatedList(int intParentGroupID, ref DataTable dtSubgroups)
        {
            string strSubgroupsOptions = null;
            return GetSubgroupsCommaSeparatedList(intParentGroupID, dtSubgroups, strSubgroupsOptions, "", 0, "", 0);
        }

        public static string GetSubgroupsCommaSeparatedList(int intParentGroupID, PSVDB pdb)
        {
            return GetSubgroupsCommaSeparatedList(intParentGroupID, pdb, 0);
        }

        /// <summary>
        /// Loads the active group links for the site itself, then returns the descendant list of
        /// intParentGroupID in the ',id' form; pdb must have an open database.
        /// </summary>
        public static string GetSubgroupsCommaSeparatedList(int intParentGroupID, PSVDB pdb, int RS_ID)
        {
            string strSubgroupsOptions = null;
            string sSelect = null;
            string sSiteCondition = null;
            DataTable dtSubgroups = new DataTable();
            if (RS_ID > 0)
            {
                sSiteCondition = " AND RS_ID = " + RS_ID + " ";
            }
            else
            {
                sSiteCondition = RSIDCONDITION;
            }
            sSelect = "SELECT Printer.P_ID, Printer.Name, PrinterGroup.ParentP_ID, Printer.Location, Printer.MapFile FROM Printer INNER JOIN PrinterGroup ON Printer.P_ID = PrinterGroup.P_ID WHERE Printer.Type=1  and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) " + sSiteCondition + STATUS_CONDITION;
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref dtSubgroups);
            return GetSubgroupsCommaSeparatedList(intParentGroupID, dtSubgroups, strSubgroupsOptions, "", 0, "", 0);
        }

        /// <summary>
        /// Formats a number with thousands grouping and two decimals, then puts the decimals into a
        /// superscript. Example: 1234.5 becomes '1,234.50'; cutting off the last three characters
        /// leaves '1,234', and '50' is written as '&lt;sup&gt;&amp;nbsp;.50&lt;/sup&gt;'. The
        /// character before the decimals is dropped and replaced by '.', whatever the culture's
        /// separator.
        /// </summary>
        public static string GetHTMLCurrencyFormat(double strCurrency)
        {
            string formatted = null;
            formatted = strCurrency.ToString("###,###,##0.00");
            return (formatted.Substring(0, formatted.Length - 3) + "<sup>&nbsp;." + formatted.Substring(formatted.Length - 2) + "</sup>");
        }

        /// <summary>
        /// Parses in the current culture and writes month/day/year without leading zeros; the '/'
        /// follows the culture's date separator. Unparseable text throws.
        /// </summary>
        public static string GetHTMLDateFormat(string strDate)
        {
            return Convert.ToDateTime(strDate).ToString("M/d/yyyy");
        }

        /// <summary>
        /// Only printers whose Protocol is 'DNS' are resolved, and a null resolution falls back to
        /// the stored name; every other protocol returns Address as stored.
        /// </summary>
        public static string GetIpAddress(PSVPrinter p)
        {
            if (p.Protocol == "DNS")
            {
                string ipAddress = DNS2IPaddress(p.Address);
                if (ipAddress == null)
                {
                    return p.Address;
                }
                return ipAddress;
            }
            return p.Address;
        }

        /// <summary>
        /// Maps the data dictionary's type names to IPWorks SNMP object types by exact,
        /// case-sensitive comparison. 'INTEGER' and 'Integer32' give Integer, 'Counter' and
        /// 'Counter32' give Counter32, and 'HexString' gives Opaque. Null and any unknown name fall
        /// back to OctetString.
        /// </summary>
        public static SnmpmgrObjTypes GetIPWObjType(string strDataType)
        {
            SnmpmgrObjTypes objType;
            try
            {
                string dataType = strDataType;
                if (dataType != null)
                {
                    if (!(dataType == "OctetString"))
                    {
                        if (!((dataType == "INTEGER") || (dataType == "Integer32")))
                        {
                            if (dataType == "HexString")
                            {
                                return SnmpmgrObjTypes.otOpaque;
                            }
                            if (dataType == "ObjectID")
                            {
                                return SnmpmgrObjTypes.otObjectID;
                            }
                            if (dataType == "TimeTicks")
                            {
                                return SnmpmgrObjTypes.otTimeTicks;
                            }
                            if (dataType == "Gauge")
                            {
                                return SnmpmgrObjTypes.otGauge32;
                            }
                            if (dataType == "IpAddress")
                            {
                                return SnmpmgrObjTypes.otIPAddress;
                            }
                            if (!((dataType == "Counter") || (dataType == "Counter32")))
                            {
                                return SnmpmgrObjTypes.otOctetString;
                            }
                            return SnmpmgrObjTypes.otCounter32;
                        }
                        return SnmpmgrObjTypes.otInteger;
                    }
                    return SnmpmgrObjTypes.otOctetString;
                }
                objType = SnmpmgrObjTypes.otOctetString;
            }
            catch (Exception)
            {
                objType = SnmpmgrObjTypes.otOctetString;
            }
            return objType;
        }

        /// <summary>
        /// Script that reloads the psvmenu frame inside the psvmain frame of the top window; the
        /// try/catch keeps pages without that frame layout from raising a script error.
        /// </summary>
        public static string GetJavaScriptToRefeshLeftFrame()
        {
            return ("<script>" + Environment.NewLine + "<!--" + Environment.NewLine + "   try{top.psvmain.psvmenu.location.reload();}catch(e){}" + Environment.NewLine + "//-->" + Environment.NewLine + "</script>");
        }

        /// <summary>
        /// Copies a data dictionary key into the ref arguments and returns 1. A missing key, or one
        /// with a null or empty sDesc, returns 0 and leaves the arguments untouched. Type, Flag and
        /// GUI are narrowed by Convert.ToInt16, which throws for values outside the short range.
        /// sStatusCodes receives the comma-separated SubKeys that GetStatusCodeList works on.
        /// </summary>
        public static int GetKey(DataDictReader DataDict, int iKey, ref string kDesc, ref short kType, ref short kFlag, ref short kGui, ref string DataType, ref string kCond, ref string sStatusCodes)
        {
            KeyElement key = DataDict.GetKey(iKey);
            if ((key == null) || string.IsNullOrEmpty(key.sDesc))
            {
                return 0;
            }
            kDesc = key.Desc;
            kType = Convert.ToInt16(key.Type);
            kFlag = Convert.ToInt16(key.Flag);
            kGui = Convert.ToInt16(key.GUI);
            DataType = key.DataType;
            kCond = key.iCondition.ToString();
            sStatusCodes = key.SubKeys;
            return 1;
        }

        /// <summary>
        /// ValueNowPercent gets (MaxCount - ValueNow) / MaxCount and ValueNowPercentUsed the rest,
        /// in percent, rounded with Math.Round's default half-to-even. Example: MaxCount 200 and
        /// ValueNow 50 give 75 and 25. MaxCount 8 and ValueNow 1 give 87.5, rounded to 88, and 12.
        /// When ValueNow reaches or passes MaxCount, the first is '0' and the second can exceed 100
        /// (250 of 200 gives 125). MaxCount of zero or less leaves both strings unchanged.
        /// </summary>
        public static void GetPercentValues(int ValueNow, int MaxCount, ref string ValueNowPercent, ref string ValueNowPercentUsed)
        {
            if (MaxCount > 0)
            {
                double percent;
                if (MaxCount > ValueNow)
                {
                    percent = (((double)(MaxCount - ValueNow)) / ((double)MaxCount)) * 100.0;
                    ValueNowPercent = Convert.ToString(Math.Round(percent));
                    ValueNowPercentUsed = Convert.ToString(100 - Convert.ToInt32(ValueNowPercent));
                }
                else
                {
                    ValueNowPercent = "0";
                    percent = (((double)ValueNow) / ((double)MaxCount)) * 100.0;
                    ValueNowPercentUsed = Convert.ToString(Math.Round(percent));
                }
            }
        }

        /// <summary>
        /// Builds a password of the requested length from letters, digits and the symbols ',.-_#'.
        /// When the length exceeds 2, position 0 is always a digit and position 1 always a symbol,
        /// and the remaining positions draw from the full set. The letter set omits lower-case 'l'
        /// and upper-case 'I'.
        /// </summary>
        public static string GetRandomPassword(int passwordLength)
        {
            string symbols = ",.-_#";
            string digits = "0123456789";
            string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ" + digits + symbols;
            char[] data = new char[passwordLength];
            if (passwordLength > 2)
            {
                data[0] = digits[NextSecure(0, digits.Length)];
                data[1] = symbols[NextSecure(0, symbols.Length)];
            }
            for (int i = 2; i < passwordLength; i++)
            {
                data[i] = chars[NextSecure(0, chars.Length)];
            }
            return new string(data);
        }

        public static string GetRegistryValue(string sKey)
        {
            return PsvConfig.GetRegistryValue(sKey);
        }

        /// <summary>
        /// Reads a comma-separated UTF-8 region file line by line. A line with at least five fields
        /// whose first field equals sRegion is returned in saRegion, and a later match replaces an
        /// earlier one. Every line also raises intMaxRegion to its first field when that is larger,
        /// and maps that field to its fourth field, both as integers, in htRegLang. Returns whether
        /// a match was found; on false, saRegion is null.
        /// </summary>
        public static bool GetRegionData(string sRegion, string filename, ref string[] saRegion, ref int intMaxRegion, ref Hashtable htRegLang)
        {
            bool bFound = false;
            try
            {
                string line = null;
                Stream stream = null;
                string[] fields = null;
                // htRegLang is replaced by a fresh table on every call, even when the file cannot
                // be opened, while intMaxRegion keeps the caller's starting value as a lower
                // bound.
                htRegLang = new Hashtable();
                stream = File.OpenRead(filename);
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                do
                {
                    line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    fields = line.Split(new char[] { ',' });
                    if ((fields.Length >= 5) && (fields[0] == sRegion))
                    {
                        saRegion = fields;
                        bFound = true;
                    }
                    // SafeCInt turns a non-numeric first field into 0. A line with fewer than four
                    // fields throws at fields[3]; the exception is logged and ends the reading,
                    // and what earlier lines produced is kept.
                    if (SafeCInt(fields[0]) > intMaxRegion)
                    {
                        intMaxRegion = SafeCInt(fields[0]);
                    }
                    htRegLang[SafeCInt(fields[0])] = SafeCInt(fields[3]);
                }
                while (true);
                reader.Close();
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
            if (!bFound)
            {
                saRegion = null;
            }
            return bFound;
        }

        /// <summary>
        /// Keeps the comma-separated items that pass a numeric comparison against Value. Relation
        /// 10 is greater than, 11 less than, 12 greater or equal and 13 less or equal; any other
        /// relation keeps nothing. Items are trimmed and compared through Conversion.Val, which
        /// reads leading digits and gives 0 for non-numeric text. Example: '5, 20, 35' with
        /// relation 10 and Value '10' gives '20,35'.
        /// </summary>
        public static string ApplyCondition(string sStatusCodes, int Relation, string Value)
        {
            string[] codes = null;
            string matchingCodes = "";
            bool matches = false;
            bool first = false;
            first = true;
            codes = sStatusCodes.Split(new char[] { ',' });
            foreach (string item in codes)
            {
                matches = false;
                string code = item.Trim();
                if (Relation == 10)
                {
                    if (Conversion.Val(code) > Conversion.Val(Value))
                    {
                        matches = true;
                    }
                }
                else if (Relation == 11)
                {
                    if (Conversion.Val(code) < Conversion.Val(Value))
                    {
                        matches = true;
                    }
                }
                else if (Relation == 12)
                {
                    if (Conversion.Val(code) >= Conversion.Val(Value))
                    {
                        matches = true;
                    }
                }
                else if ((Relation == 13) && (Conversion.Val(code) <= Conversion.Val(Value)))
                {
                    matches = true;
                }
                if (matches)
                {
                    if (first)
                    {
                        first = false;
                        matchingCodes = code;
                    }
                    else
                    {
                        matchingCodes = matchingCodes + "," + code;
                    }
                }
            }
            return matchingCodes;
        }

        /// <summary>
        /// Overload that leaves the choice of dictionary to the method, which then uses
        /// PsvConfig.datadict.
        /// </summary>
        public static string GetStatusCodeList(string Cond)
        {
            DataDictReader DataDict = null;
            return GetStatusCodeList(Cond, ref DataDict);
        }

        /// <summary>
        /// Resolves a condition id to a comma-separated list according to its relation. Relation 3
        /// filters the PJL status list by Cond1 and then by Cond2, so only items passing both
        /// remain. Relation 4 filters the full list by each separately and merges the results.
        /// Relations 8 and 9 treat Value as further condition ids, resolved recursively and joined.
        /// Relations 10 to 13 apply one comparison with Value; any other relation returns Value
        /// itself. DataDict is passed by ref so the recursive calls reuse the dictionary chosen
        /// here.
        /// </summary>
        public static string GetStatusCodeList(string Cond, ref DataDictReader DataDict)
        {
            string condName = null;
            string condValue = null;
            string[] items = null;
            int relation = 0;
            int relation1 = 0;
            int relation2 = 0;
            int key = 0;
            int cond1 = 0;
            int cond2 = 0;
            int subCond1 = 0;
            int subCond2 = 0;
            int subCond3 = 0;
            int subCond4 = 0;
            string value1 = null;
            string value2 = null;
            string codes1 = null;
            string codes2 = null;
            string kDesc = null;
            string dataType = null;
            string kCond = null;
            string sStatusCodes = null;
            short kType = 0;
            short kFlag = 0;
            short kGui = 0;
            string result = null;
            string subList = null;
            if (DataDict == null)
            {
                DataDict = PsvConfig.datadict;
            }
            result = "";
            // The return code is not checked. For an id without a named condition, relation stays
            // 0 and the default branch returns condValue, which is still null.
            GetCondition(DataDict, Convert.ToInt32(Cond), ref condName, ref relation, ref key, ref condValue, ref cond1, ref cond2);
            switch (relation)
            {
                case 3:
                    // The list being filtered is the SubKeys of KEY_PJLSTATUS, turned by
                    // GetStatusCodes into the strings stored for those ids.
                    GetKey(DataDict, KEY_PJLSTATUS, ref kDesc, ref kType, ref kFlag, ref kGui, ref dataType, ref kCond, ref sStatusCodes);
                    condValue = GetStatusCodes(sStatusCodes, ref DataDict);
                    GetCondition(DataDict, cond1, ref condName, ref relation1, ref key, ref value1, ref subCond1, ref subCond2);
                    condValue = ApplyCondition(condValue, relation1, value1);
                    GetCondition(DataDict, cond2, ref condName, ref relation2, ref key, ref value2, ref subCond3, ref subCond4);
                    condValue = ApplyCondition(condValue, relation2, value2);
                    result = condValue;
                    break;

                case 4:
                    GetKey(DataDict, KEY_PJLSTATUS, ref kDesc, ref kType, ref kFlag, ref kGui, ref dataType, ref kCond, ref sStatusCodes);
                    condValue = GetStatusCodes(sStatusCodes, ref DataDict);
                    GetCondition(DataDict, cond1, ref condName, ref relation1, ref key, ref value1, ref subCond1, ref subCond2);
                    codes1 = ApplyCondition(condValue, relation1, value1);
                    GetCondition(DataDict, cond2, ref condName, ref relation2, ref key, ref value2, ref subCond3, ref subCond4);
                    codes2 = ApplyCondition(condValue, relation2, value2);
                    // Each item of codes2 that IndexOf does not find in codes1, ignoring case, is
                    // appended, so items already in the first result are not repeated.
                    items = codes2.Split(new char[] { ',' });
                    foreach (string item in items)
                    {
                        string code = item.Trim();
                        if (codes1.ToUpper().IndexOf(code.ToUpper(), 0) + 1 <= 0)
                        {
                            codes1 = codes1 + "," + code;
                        }
                    }
                    result = codes1;
                    break;

                case 8:
                case 9:
                    // Example: Value '21, 22' resolves conditions 21 and 22 in turn; a result
                    // equal to the empty string is skipped rather than joined.
                    items = condValue.Split(new char[] { ',' });
                    foreach (string item in items)
                    {
                        string subCond = item.Trim();
                        subList = GetStatusCodeList(subCond, ref DataDict);
                        if (subList != "")
                        {
                            if (result != "")
                            {
                                result = result + "," + subList;
                            }
                            else
                            {
                                result = subList;
                            }
                        }
                    }
                    break;

                case 10:
                case 11:
                case 12:
                case 13:
                    GetKey(DataDict, KEY_PJLSTATUS, ref kDesc, ref kType, ref kFlag, ref kGui, ref dataType, ref kCond, ref sStatusCodes);
                    codes1 = GetStatusCodes(sStatusCodes, ref DataDict);
                    codes2 = ApplyCondition(codes1, relation, condValue);
                    result = codes2;
                    break;

                default:
                    result = condValue;
                    break;
            }
            return result;
        }

        public static string GetStatusCodes(string sKeyCodes)
        {
            DataDictReader datadict = null;
            return GetStatusCodes(sKeyCodes, ref datadict);
        }

        /// <summary>
        /// Turns a comma-separated list of numeric string ids into their names in the LANG_SNMP
        /// slot, joined with commas in the same order. Example: '5,7' gives the name of string 5, a
        /// comma, and the name of string 7. Null or blank input gives ''; an item that is not an
        /// integer throws FormatException to the caller.
        /// </summary>
        public static string GetStatusCodes(string sKeyCodes, ref DataDictReader DataDict)
        {
            string[] codes = null;
            string strDesc = null;
            bool first = false;
            if (DataDict == null)
            {
                DataDict = PsvConfig.datadict;
            }
            string descriptions = "";
            first = true;
            if ((sKeyCodes ?? "").Trim() != "")
            {
                codes = sKeyCodes.Split(new char[] { ',' });
                foreach (string item in codes)
                {
                    string code = item.Trim();
                    strDesc = DataDict.StringName(Convert.ToInt32(code), LANG_SNMP);
                    if (first)
                    {
                        first = false;
                        descriptions = strDesc;
                    }
                    else
                    {
                        descriptions = descriptions + "," + strDesc;
                    }
                }
            }
            return descriptions;
        }

        /// <summary>
        /// Checks the column list in the first '#'-field of the customization string, falling back
        /// to DEFAULT_COLUMNS when that field is blank. Matching is an exact string comparison with
        /// each comma-separated entry.
        /// </summary>
        public static bool IsColumnSelected(string strKey)
        {
            string columns = null;
            string[] custSettings = null;
            string[] columnKeys = null;
            custSettings = (Convert.ToString(HttpContext.Current.Session[SCUSTOMIZE]) + "###").Split(new char[] { '#' });
            columns = custSettings[0];
            if (columns.Trim() == "")
            {
                columns = DEFAULT_COLUMNS;
            }
            columnKeys = columns.Split(new char[] { ',' });
            return (Array.IndexOf(columnKeys, strKey) >= 0);
        }

        /// <summary>
        /// IE 4 and later, Netscape 5 and later and any Firefox count as DHTML-capable; every other
        /// browser type, or an older version, returns false.
        /// </summary>
        public static bool IsDHTMLCompatible()
        {
            HttpBrowserCapabilities browser = HttpContext.Current.Request.Browser;
            string browserType = browser.Type.ToUpper();
            if (browserType.StartsWith("IE"))
            {
                if (browser.MajorVersion >= 4)
                {
                    return true;
                }
            }
            else if (browserType.StartsWith("NETSCAPE"))
            {
                if (browser.MajorVersion >= 5)
                {
                    return true;
                }
            }
            else if (browserType.StartsWith("FIREFOX"))
            {
                return true;
            }
            return false;
        }

        public static bool IsIPFormated(string sAddress)
        {
            return NetUtil.IsIPFormated(sAddress);
        }

        /// <summary>
        /// True only when config key 0x76f reads exactly 'YES', case included.
        /// </summary>
        public static bool IsLocalSiteBehindFirewall()
        {
            return (PsvConfig.Read(0x76f) == "YES");
        }

        public static bool IsAddressColumnSelected()
        {
            return IsColumnSelected("715");
        }

        public static bool IsMACAddressColumnSelected()
        {
            return IsColumnSelected(KEY_MACADDR.ToString());
        }

        /// <summary>
        /// An agent containing 'Opera' returns false even when it also contains 'MSIE'; otherwise
        /// any agent containing 'MSIE' counts. A missing agent header is treated as empty.
        /// </summary>
        public static bool IsMSIE()
        {
            bool bMSIE = false;
            HttpContext current = HttpContext.Current;
            if ((current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "").IndexOf("Opera") + 1 > 0)
            {
                bMSIE = false;
            }
            else if ((current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "").IndexOf("MSIE", 0) + 1 > 0)
            {
                bMSIE = true;
            }
            else
            {
                bMSIE = false;
            }
            return bMSIE;
        }

        /// <summary>
        /// Returns false when there is no current request; otherwise it checks the agent for
        /// 'MSIE', and for 'Firefox' ignoring case.
        /// </summary>
        public static bool IsMSIEOrFF()
        {
            bool bMSIEOrFF;
            if ((HttpContext.Current != null) && (HttpContext.Current.Request != null))
            {
                string userAgent = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
                bMSIEOrFF = (userAgent.IndexOf("MSIE") > 0) || (userAgent.IndexOf("Firefox", StringComparison.CurrentCultureIgnoreCase) > 0);
            }
            else
            {
                bMSIEOrFF = false;
            }
            return bMSIEOrFF;
        }

        /// <summary>
        /// True when the second '#'-field of the customization string, the same field
        /// GetDefaultFirstPage returns, is non-empty.
        /// </summary>
        public static bool IsMyPrintersDefault()
        {
            bool bMyPrinters = false;
            string[] custSettings = null;
            custSettings = (Convert.ToString(HttpContext.Current.Session[SCUSTOMIZE]) + "##").Split(new char[] { '#' });
            bMyPrinters = custSettings[1] != "";
            custSettings = null;
            return bMyPrinters;
        }

        public static void LogError(Exception ex)
        {
            TraceUtil.LogError(ex);
        }

        public static void LogMessage(string s)
        {
            TraceUtil.LogMessage(s);
        }

        /// <summary>
        /// Forwards to LogMessage only while PsvConfig.IsTraceEnabled is set, whereas LogError and
        /// LogMessage always forward to TraceUtil.
        /// </summary>
        public static void LogTrace(string s)
        {
            if (PsvConfig.IsTraceEnabled)
            {
                LogMessage(s);
            }
        }

        /// <summary>
        /// Returns the column's text. A missing column or any other error returns '', and a DBNull
        /// value also becomes '' through its ToString.
        /// </summary>
        public static string ReadStr(DbDataReader reader, string ColumnName)
        {
            try
            {
                return reader[ColumnName].ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads up to four lines from Region.txt in the data folder: region, brand, edition and
        /// version. Each is read inside its own try, so a bad line leaves that default in place.
        /// Defaults are region '11', brand 11, edition 'pro' and an empty version, and a missing
        /// file leaves all of them. Example: lines '12', '0', 'Lite' give region '12', then brand 0
        /// resets the region to '11', and the edition becomes 'lite'.
        /// </summary>
        public static void ReadRegionTxt(string sDataFolder, out string sRegion, out int iBrand, out string sEdition, out string sVersion)
        {
            sRegion = "11";
            iBrand = BRAND_VELROTRO;
            sEdition = "pro";
            sVersion = "";
            StreamReader reader = null;
            Stream stream = null;
            try
            {
                int region;
                stream = File.OpenRead(System.StringExtension.RemoveTrailing(sDataFolder, '\\') + @"\Region.txt");
                reader = new StreamReader(stream, Encoding.ASCII);
                reader.BaseStream.Seek(0L, SeekOrigin.Begin);
                try
                {
                    // A region number below 11 is ignored and the default '11' stays.
                    region = Convert.ToInt32(reader.ReadLine());
                    if (region >= 11)
                    {
                        sRegion = region.ToString();
                    }
                }
                catch
                {
                }
                try
                {
                    // TryParse sets iBrand to 0 when the line is not a number, replacing the
                    // default. A brand below 1 then resets the region to '11', while iBrand keeps
                    // the parsed value.
                    int.TryParse(reader.ReadLine(), out iBrand);
                    if (iBrand < 1)
                    {
                        sRegion = "11";
                    }
                }
                catch
                {
                }
                try
                {
                    // At end of file ReadLine returns null and ToLower throws, so the edition
                    // stays 'pro'; a blank line also becomes 'pro'.
                    sEdition = reader.ReadLine().ToLower();
                    if (sEdition.Trim() == "")
                    {
                        sEdition = "pro";
                    }
                }
                catch
                {
                }
                try
                {
                    // No exception occurs at end of file, because ReadLine returns null there, so
                    // sVersion can come back null.
                    sVersion = reader.ReadLine();
                    return;
                }
                catch
                {
                    sVersion = "";
                    return;
                }
            }
            catch
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates or overwrites Region.txt with region, brand and edition on separate ASCII lines,
        /// in the order ReadRegionTxt reads them.
        /// </summary>
        public static void WriteRegionTxt(string sDataFolder, string sRegion, int iBrand, string sEdition, string sVersion)
        {
            using (StreamWriter writer = new StreamWriter(new FileStream(System.StringExtension.RemoveTrailing(sDataFolder, '\\') + @"\Region.txt", FileMode.Create), Encoding.ASCII))
            {
                writer.WriteLine(sRegion);
                writer.WriteLine(iBrand);
                writer.WriteLine(sEdition);
            }
        }

        /// <summary>
        /// Rewrites each dot-separated part through Convert.ToInt32, which drops leading zeros:
        /// '010' becomes '10' and '000' becomes '0'. The address is assigned only after all parts
        /// convert, so a non-numeric part leaves it unchanged and the exception is swallowed.
        /// </summary>
        public static void RemoveLeadingZerosInIPAddress(ref string strAddress)
        {
            try
            {
                string[] octets = null;
                int i = 0;
                octets = strAddress.Split(new char[] { '.' });
                int last = octets.Length - 1;
                for (i = 0; i <= last; i++)
                {
                    octets[i] = Convert.ToInt32(octets[i]).ToString();
                }
                strAddress = string.Join(".", octets);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a search row straight into the response: a drop-down of the user's columns, a
        /// text box and an image submit button. Columns come from the first '#'-field of the
        /// customization string, or DEFAULT_COLUMNS when that is empty, and each key must be an
        /// integer or int.Parse throws. For the left menu, the parts are stacked with line breaks,
        /// the box gets the menubutton class, and a text link submits document.form1, so the page
        /// must contain a form with that name.
        /// </summary>
        public static void ShowSearchForm(int languageId, bool blnForLeftMenu)
        {
            HttpResponse response = HttpContext.Current.Response;
            int searchBoxSize = 0;
            string cssClassOnSearchButtonFormField = null;
            StringElement element = null;
            DataDictReader datadict = PsvConfig.datadict;
            // A DHTML-capable browser gets a 12-character box, others 8.
            if (IsDHTMLCompatible())
            {
                searchBoxSize = 12;
            }
            else
            {
                searchBoxSize = 8;
            }
            response.Write("<tr valign='middle'><td colspan='2'>");
            // The name of string 0x1df supplies the image button's alt text and, in the left menu,
            // the link text.
            element = datadict.GetString(0x1df, languageId);
            response.Write("<select name='SearchKey' class='menuDropDown'>");
            string columns = null;
            string[] columnKeys = null;
            string[] custSettings = null;
            custSettings = (Convert.ToString(HttpContext.Current.Session[SCUSTOMIZE]) + "##").Split(new char[] { '#' });
            columns = custSettings[0];
            if (columns == "")
            {
                columns = DEFAULT_COLUMNS;
            }
            columnKeys = columns.Split(new char[] { ',' });
            foreach (string key in columnKeys)
            {
                response.Write("<option value='" + key + "'>" + datadict.StringName(int.Parse(key), languageId) + "</option>");
            }
            response.Write("</select>");
            if (blnForLeftMenu)
            {
                response.Write("<br>");
                cssClassOnSearchButtonFormField = " class='menubutton' ";
            }
            else
            {
                response.Write("&nbsp;&nbsp;");
                cssClassOnSearchButtonFormField = "";
            }
            response.Write("<nobr><input title='Substring to find' name='Search' size='" + searchBoxSize + "' maxlength='50'" + cssClassOnSearchButtonFormField + ">");
            if (blnForLeftMenu)
            {
                response.Write("<br>");
            }
            else
            {
                response.Write("&nbsp;");
            }
            response.Write("&nbsp;<input type='image' src='icons/lupa.gif' alt='" + element.Name + "' id='submit' name='submit' align='MIDDLE' border='0'>");
            if (blnForLeftMenu)
            {
                response.Write("&nbsp;<a href='javascript:document.form1.submit();' title='Search'>" + element.Name + "</a>");
            }
            response.Write("</nobr></td></tr>");
        }

        /// <summary>
        /// Writes one tab cell followed by a one-pixel grey separator cell. The tab whose mode
        /// equals strSelectedMode gets a white background and no class; the others are light grey
        /// with the menubutton class.
        /// </summary>
        public static void ShowTabButton(string strMode, string sName, string sDesc, string strSelectedMode, string sLinkPage)
        {
            string bgColor = null;
            string cssClass = null;
            if (strMode == strSelectedMode)
            {
                bgColor = "#FFFFFF";
                cssClass = "";
            }
            else
            {
                bgColor = "#DDDDDD";
                cssClass = "class='menubutton'";
            }
            HttpContext.Current.Response.Write(string.Concat(new object[] { "<td width=50 ", cssClass, " bgcolor='", bgColor, "' NOWRAP><nobr>&nbsp;&nbsp;&nbsp;<a title=\"", sDesc, "\" href='", sLinkPage, "'><SPAN class='textplain'>", sName, "</SPAN></a>&nbsp;&nbsp;&nbsp;</nobr></td>" }));
            HttpContext.Current.Response.Write("<td bgcolor='gray' width='1'> </td>");
        }

        /// <summary>
        /// Opens the tab table. The first row holds a two-column colour strip per tab, orange for
        /// the selected mode and silver for the rest, and the second row is opened with a spacer
        /// cell. Table and row are left open; ShowTabs writes the buttons and closes them.
        /// </summary>
        public static string GetTabHeader(string strSelectedMode, string[] arrTabs)
        {
            StringBuilder builder = new StringBuilder("");
            int i = 0;
            int upperBound = arrTabs.GetUpperBound(0);
            builder.Append("<table border='0' cellspacing='0'>");
            builder.Append("<tr height='2'>");
            for (i = 0; i <= upperBound; i++)
            {
                if (arrTabs[i] == strSelectedMode)
                {
                    builder.Append("<td colspan=2 bgcolor='orange'></td>");
                }
                else
                {
                    builder.Append("<td colspan=2 bgcolor='silver'></td>");
                }
            }
            builder.Append("<td bgcolor='gray' width='1'> </td></tr>");
            builder.Append("<tr bgcolor='silver' height='24'>");
            builder.Append("<td bgcolor='silver' width='1'> </td>");
            return builder.ToString();
        }

        public static void ShowTabs(string strSelectedMode, string[] arrTabModes, string[] arrTabKeys, string[] arrTabURLs, int languageId)
        {
            ShowTabs(strSelectedMode, arrTabModes, arrTabKeys, arrTabURLs, languageId, "");
        }

        /// <summary>
        /// Writes a complete tab bar. The four arrays run in parallel by index, and the loop length
        /// comes from arrTabKeys, so arrTabModes and arrTabURLs must be at least as long. Each key
        /// is a data dictionary string id whose Name becomes the label and Desc the tooltip. A
        /// non-empty strDesc is written as a paragraph after the table.
        /// </summary>
        public static void ShowTabs(string strSelectedMode, string[] arrTabModes, string[] arrTabKeys, string[] arrTabURLs, int languageId, string strDesc)
        {
            DataDictReader datadict = PsvConfig.datadict;
            StringElement element = null;
            HttpContext.Current.Response.Write(GetTabHeader(strSelectedMode, arrTabModes));
            int i = 0;
            int length = arrTabKeys.Length;
            for (i = 0; i < length; i++)
            {
                element = datadict.GetString(Convert.ToInt32(arrTabKeys[i]), languageId);
                ShowTabButton(arrTabModes[i], element.Name, element.Desc, strSelectedMode, arrTabURLs[i]);
            }
            HttpContext.Current.Response.Write("</tr></table><p>");
            if (strDesc != "")
            {
                HttpContext.Current.Response.Write(strDesc + "<P>");
            }
        }

        /// <summary>
        /// Updates any of Name, Model and Location of one Printer row and always sets LastUpdate to
        /// now. Nothing happens unless at least one flag is set. Values are cut to 50, 50 and 255
        /// characters, empty values are stored as a single space, and every exception is swallowed.
        /// </summary>
        public static void UpdatePrinterData(int iP_ID, bool blnUpdateName, bool blnUpdateModel, bool blnUpdateLocation, string sName, string sModel, string sLocation)
        {
            PSVDB psvdb = null;
            try
            {
                if (blnUpdateName || blnUpdateModel || blnUpdateLocation)
                {
                    string connectionString = null;
                    PSVDBType dbtype = 0;
                    if (!GetConnectionString(out connectionString, out dbtype))
                    {
                        return;
                    }
                    using (psvdb = new PSVDB(connectionString, dbtype))
                    {
                        // Each chosen field is chained onto the builder with CM after it;
                        // LastUpdate comes last without CM, directly before the Where clause.
                        DotSqlBuilder builder = (psvdb.db.DotSql.Update.Tbl("Printer")).Set;
                        if (blnUpdateName)
                        {
                            if (sName == "")
                            {
                                sName = " ";
                            }
                            builder = (builder.Fld("Name").EQ.Val(Strings.Left(sName, 50).Replace("'", "''"))).CM;
                        }
                        if (blnUpdateModel)
                        {
                            if (sModel == "")
                            {
                                sModel = " ";
                            }
                            builder = (builder.Fld("Model").EQ.Val(Strings.Left(sModel, 50).Replace("'", "''"))).CM;
                        }
                        if (blnUpdateLocation)
                        {
                            if (sLocation == "")
                            {
                                sLocation = " ";
                            }
                            builder = (builder.Fld("Location").EQ.Val(Strings.Left(sLocation, 0xff).Replace("'", "''"))).CM;
                        }
                        builder.Fld("LastUpdate").EQ.Val(DateTime.Now);
                        builder.Where.Fld("P_ID").EQ.Val(iP_ID);
                        builder.Exec();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Puts config key 0x688 into LocalSiteName and returns null when it is not null. When it
        /// is null, returns an HTML message linking to the config tab. An empty string counts as
        /// configured.
        /// </summary>
        public static string GetLocalSiteName(ref string LocalSiteName)
        {
            LocalSiteName = PsvConfig.Read(0x688);
            if (LocalSiteName != null)
            {
                return null;
            }
            return "Local Site Name is not configured. Please go to <A HREF=\"Distrib.aspx?mode=config\">Config</A> tab to configure it.";
        }

        /// <summary>
        /// Validates two optional date strings and returns a localized error text, or '' when both
        /// pass. The To date is checked first, then the From date. Their order is compared only
        /// when both are present, and a From date after the To date yields the name of string
        /// 0x5bc.
        /// </summary>
        public static string ValidateFromAndToDates(int languageId, string strFromDate, string strToDate)
        {
            DataDictReader datadict = PsvConfig.datadict;
            if ((strToDate != "") && !Information.IsDate(strToDate))
            {
                return datadict.GetString(0x494, languageId).Desc;
            }
            if ((strFromDate != "") && !Information.IsDate(strFromDate))
            {
                return datadict.GetString(0x493, languageId).Desc;
            }
            if (((strFromDate != "") & (strToDate != "")) && (Convert.ToDateTime(strFromDate) > Convert.ToDateTime(strToDate)))
            {
                return datadict.StringName(0x5bc, languageId);
            }
            return "";
        }

        public static string SafeCStr(object arg)
        {
            return SafeCStr(arg, "");
        }

        /// <summary>
        /// Returns arg as a string unless it is DBNull, null or the string.Empty instance, or the
        /// conversion throws; in those cases it returns sDefault. The empty test compares
        /// references.
        /// </summary>
        public static string SafeCStr(object arg, string sDefault)
        {
            if (((arg != DBNull.Value) && (arg != null)) && (arg != (object)string.Empty))
            {
                try
                {
                    return Convert.ToString(arg);
                }
                catch
                {
                }
            }
            return sDefault;
        }

        public static int SafeCInt(object arg)
        {
            return SafeCInt(arg, 0);
        }

        /// <summary>
        /// Returns arg as an int, or iDefault when it is DBNull, null, has empty text, or
        /// Convert.ToInt32 fails. Text such as '12.5' or 'abc' fails and gives iDefault, while a
        /// double 2.5 is rounded half to even to 2.
        /// </summary>
        public static int SafeCInt(object arg, int iDefault)
        {
            if (((arg != DBNull.Value) && (arg != null)) && (arg.ToString() != string.Empty))
            {
                try
                {
                    return Convert.ToInt32(arg);
                }
                catch
                {
                }
            }
            return iDefault;
        }

        /// <summary>
        /// Null-like values give false. Strings must be 'True' or 'False' in any case, so '1' fails
        /// and also gives false, while numeric values are true when non-zero.
        /// </summary>
        public static bool SafeCBool(object arg)
        {
            bool value = false;
            if (((arg == DBNull.Value) || (arg == null)) || (arg == (object)string.Empty))
            {
                return false;
            }
            try
            {
                value = Convert.ToBoolean(arg);
            }
            catch
            {
                value = false;
            }
            return value;
        }

        public static double SafeCDbl(object arg)
        {
            return SafeCDbl(arg, 0.0);
        }

        public static double SafeCDbl(object arg, double returnIfEmpty)
        {
            double value = 0.0;
            if (((arg == DBNull.Value) || (arg == null)) || (arg == (object)string.Empty))
            {
                return returnIfEmpty;
            }
            try
            {
                value = Convert.ToDouble(arg);
            }
            catch
            {
                value = returnIfEmpty;
            }
            return value;
        }

        /// <summary>
        /// Creates an OLE DB command for an OleDbConnection and a SqlClient command for anything
        /// else; a connection of another type fails the cast with InvalidCastException. The ref
        /// argument is never reassigned.
        /// </summary>
        public static IDbCommand CreateCommand(string strSQL, ref IDbConnection conn)
        {
            if (conn is System.Data.OleDb.OleDbConnection)
            {
                return new System.Data.OleDb.OleDbCommand(strSQL, (System.Data.OleDb.OleDbConnection)conn);
            }
            return new System.Data.SqlClient.SqlCommand(strSQL, (System.Data.SqlClient.SqlConnection)conn);
        }

        /// <summary>
        /// Creates the PrinterVar view, which turns per-printer values from VarVal into columns.
        /// Each column is named by the language-11 name of a key and holds the newest non-empty
        /// VarVal value for the printer among the key and its named subkeys; the rows are the
        /// Printer rows of Type 0. Returns false when the existence query finds a row or when a
        /// step outside the per-key loop throws, and true after the CREATE VIEW runs.
        /// </summary>
        public static bool CreatePrinterView(PSVDB pdb)
        {
            try
            {
                string sSql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = '[PrinterVar]'";
                DbDataReader reader = null;
                reader = pdb.db.GetReader(sSql);
                if (reader.Read())
                {
                    reader.Close();
                    LogTrace("PrinterView already exits, return false");
                    return false;
                }
                reader.Close();
                LogTrace("Creating PrinterView at Engine.CreatePrinterView()...");
                string dataFolder = GetDataFolder();
                string[] saRegion = null;
                int intMaxRegion = 0;
                Hashtable htRegLang = null;
                GetRegionData("11", dataFolder + "Regions.txt", ref saRegion, ref intMaxRegion, ref htRegLang);
                // Columns come from key 126, the SubKeys of keys 2210, 2209 and 2266, and then
                // keys 1321, 287 and 125, in that order; the order decides which key keeps a name
                // that appears twice.
                List<string> keys = new List<string>();
                keys.Add("126");
                KeyElement key = PsvConfig.datadict.GetKey(2210);
                string[] subKeys = key.SubKeys.Split(new char[] { ',' });
                keys.AddRange(subKeys);
                subKeys = PsvConfig.datadict.GetKey(2209).SubKeys.Split(new char[] { ',' });
                keys.AddRange(subKeys);
                subKeys = PsvConfig.datadict.GetKey(2266).SubKeys.Split(new char[] { ',' });
                keys.AddRange(subKeys);
                keys.Add("1321");
                keys.Add("287");
                keys.Add("125");
                string columnName = null;
                string keySubKeys = null;
                string keyList = null;
                string schema = null;
                schema = "dbo.";
                sSql = "CREATE VIEW " + schema + "[PrinterVar] AS Select P.[P_ID], P.[Address], P.[GUID], P.[LastUpdate] " + Environment.NewLine;
                ArrayList usedNames = new ArrayList(keys.Count);
                foreach (string keyId in keys)
                {
                    try
                    {
                        columnName = PsvConfig.datadict.GetString(SafeCInt(keyId), 11).Name;
                        // Names are cut to 128 characters, the maximum length of a SQL Server
                        // identifier.
                        if (columnName.Length > 128)
                        {
                            columnName = columnName.Substring(0, 128);
                        }
                        // Empty names are skipped, and a name already used keeps its first key, so
                        // the view never has duplicate column names.
                        if ((columnName != "") && !usedNames.Contains(columnName))
                        {
                            keySubKeys = PsvConfig.datadict.GetKey(SafeCInt(keyId)).SubKeys;
                            keyList = keyId.ToString();
                            if (keySubKeys != "")
                            {
                                subKeys = keySubKeys.Split(new char[] { ',' });
                                foreach (string subKey in subKeys)
                                {
                                    // A subkey joins the IN list only if it has a name in language
                                    // slot 3. Example: key 126 with subkeys '130,131', of which
                                    // only 130 is named, gives IN (126,130).
                                    if (PsvConfig.datadict.GetString1(SafeCInt(subKey), 3).Name != "")
                                    {
                                        keyList = keyList + "," + subKey;
                                    }
                                }
                            }
                            // The subquery takes the latest row by DT descending while ignoring
                            // empty values, so each column shows the most recent non-empty
                            // reading.
                            sSql = sSql + ", \"" + columnName + "\" = (SELECT TOP 1 [Value] FROM " + schema + "[VarVal] WHERE [P_ID]=P.[P_ID] AND [Key] IN (" + keyList + ") AND [Value]<>'' ORDER BY [DT] DESC)" + Environment.NewLine;
                            usedNames.Add(columnName);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure for one key is logged and that column is left out; the view is
                        // still created with the other columns.
                        LogMessage("Error1 : " + exception.Message + " stack:" + exception.StackTrace);
                    }
                }
                sSql = sSql + "From " + schema + "[Printer] P Where P.[Type] = 0";
                pdb.db.ExecSql(sSql, 0);
                LogTrace("Done Creating PrinterView at CreatePrinterView()");
                return true;
            }
            catch (Exception exception)
            {
                LogError(exception);
                return false;
            }
        }

        public static bool ReCreatePrinterView(PSVDB pdb)
        {
            return true;
        }

        /// <summary>
        /// Splits on commas, drops empty entries and trims the rest. Example: 'a, b,,c' gives 'a',
        /// 'b' and 'c'. Empty input gives an empty array, and null throws.
        /// </summary>
        public static string[] CSV2Array(string strIncludeStatus)
        {
            string[] values = strIncludeStatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = values[i].Trim();
            }
            return values;
        }

        /// <summary>
        /// Returns false only for agents containing 'MSIE 4.01'; every other agent, including a
        /// missing header, returns true.
        /// </summary>
        public static bool CanTryCatch()
        {
            bool bCanTryCatch = false;
            HttpContext current = HttpContext.Current;
            if ((current.Request.ServerVariables["HTTP_USER_AGENT"] ?? "").IndexOf("MSIE 4.01", 0) + 1 > 0)
            {
                bCanTryCatch = false;
            }
            else
            {
                bCanTryCatch = true;
            }
            return bCanTryCatch;
        }

        public static void ProgBarSet(string sLeftMargin, string sCellAlign)
        {
            ProgBarSet(sLeftMargin, sCellAlign, false);
        }

        /// <summary>
        /// Writes the client script and markup for a progress indicator: a 'working' DIV with an
        /// elapsed-seconds caption and an image named workingspect that grows while a timer runs.
        /// ProgBarShow and ProgBarHide only call the functions and variables defined here, so this
        /// must be written into the page first. With bShowInitially, the DIV is visible and the
        /// timer starts at once.
        /// </summary>
        public static void ProgBarSet(string sLeftMargin, string sCellAlign, bool bShowInitially)
        {
            string imageFile = null;
            string displayStyle = null;
            HttpResponse response = HttpContext.Current.Response;
            DataDictReader datadict = PsvConfig.datadict;
            string workingText = datadict.StringName(0x8ff, Convert.ToInt32(Conversion.Val(HttpContext.Current.Session["Language"])));
            string secondsText = datadict.StringName(0x900, Convert.ToInt32(Conversion.Val(HttpContext.Current.Session["Language"])));
            // The image depends on the browser, but it is overridden to the spectrum image when
            // the bar is shown from the start.
            if (IsMSIE())
            {
                imageFile = "img/WorkingB.gif";
            }
            else
            {
                imageFile = "img/WorkingSpectrum.gif";
            }
            if (bShowInitially)
            {
                imageFile = "img/WorkingSpectrum.gif";
                displayStyle = " style='display:inline' ";
            }
            else
            {
                displayStyle = " style='display:none' ";
            }
            response.Write("<script language='JavaScript'>" + Environment.NewLine);
            response.Write("<!--" + Environment.NewLine);
            // Creating an Image object with this src makes the browser fetch the spectrum image
            // before it is shown.
            response.Write("workingimage1 = new Image(); workingimage1.src = 'img/WorkingSpectrum.gif';" + Environment.NewLine);
            response.Write("var bProgress = false;" + Environment.NewLine);
            response.Write("var progcount = 0;" + Environment.NewLine);
            response.Write("var progseccount = 1;" + Environment.NewLine);
            response.Write("var worklayer;" + Environment.NewLine);
            response.Write("function fnImgReplace() {" + Environment.NewLine);
            response.Write("  var i,j=0,objStr,obj,swapArray=new Array,oldArray=document.MM_swapImgData;" + Environment.NewLine);
            response.Write("  for (i=0; i < (fnImgReplace.arguments.length-2); i+=3) {" + Environment.NewLine);
            response.Write("    objStr = fnImgReplace.arguments[(navigator.appName == 'Netscape')?i:i+1];" + Environment.NewLine);
            response.Write("    if ((objStr.indexOf('document.layers[')==0 && document.layers==null) ||" + Environment.NewLine);
            response.Write("        (objStr.indexOf('document.all[')   ==0 && document.all   ==null))" + Environment.NewLine);
            response.Write("      objStr = 'document'+objStr.substring(objStr.lastIndexOf('.'),objStr.length);" + Environment.NewLine);
            response.Write("    obj = eval(objStr);" + Environment.NewLine);
            response.Write("    if (obj != null) {" + Environment.NewLine);
            response.Write("      swapArray[j++] = obj;" + Environment.NewLine);
            response.Write("      swapArray[j++] = (oldArray==null || oldArray[j-1]!=obj)?obj.src:oldArray[j];" + Environment.NewLine);
            response.Write("      obj.src = fnImgReplace.arguments[i+2];" + Environment.NewLine);
            response.Write("  } }" + Environment.NewLine);
            response.Write("  //document.MM_swapImgData = swapArray; //used for restore" + Environment.NewLine);
            response.Write("}" + Environment.NewLine);
            // changewidth runs every 200 ms. The image grows by 20 pixels and restarts from 0 once
            // it passes 500, and every fifth call (progcount above 4, about once per second)
            // raises the seconds counter and rewrites the caption. ShowHideWorking sets the
            // element's display style through document.all or getElementById, whichever exists.
            response.Write("function ShowHideWorking(layername, value) {" + Environment.NewLine + "try {var theObj;" + Environment.NewLine + "if (document.all) { //IE4+" + Environment.NewLine + "   theObj = document.all(layername).style;" + Environment.NewLine + "}" + Environment.NewLine + "else if (document.getElementById) { //NS6, IE5+" + Environment.NewLine + "   theObj = document.getElementById(layername).style;" + Environment.NewLine + "}" + Environment.NewLine + "if (theObj) {" + Environment.NewLine + "   theObj.display = value;" + Environment.NewLine + "} }catch(e){}" + Environment.NewLine + "}" + Environment.NewLine + "function changewidth(imagename) {" + Environment.NewLine + "try { if (document.workingspect) {" + Environment.NewLine + "   if (document.workingspect.width > 500) {document.workingspect.width = 0;}" + Environment.NewLine + "   document.workingspect.width = document.workingspect.width + 20;" + Environment.NewLine + "}" + Environment.NewLine + "progcount ++;" + Environment.NewLine + "if (progcount > 4 ) {" + Environment.NewLine + "   if (document.all) { worklayer = document.all('working');} else if (document.getElementById) { worklayer = document.getElementById('working');}" + Environment.NewLine + "   progseccount ++; if (worklayer) {worklayer.innerHTML='<B>" + workingText + "(' + progseccount + ' " + secondsText + ")</B>&nbsp;';}" + Environment.NewLine + "   progcount=0;" + Environment.NewLine + "} }catch(e){}" + Environment.NewLine + "}" + Environment.NewLine);
            // progBarHide hides the DIV, stops the timer and swaps the image back to WorkingB.gif.
            // It is also attached to document.onstop, so stopping the page load hides the bar.
            response.Write("function progBarHide(){try { ShowHideWorking('working', 'none'); clearInterval(timerID);  fnImgReplace('document.workingspect','document.workingspect','img/WorkingB.gif'); }catch(e){}}" + Environment.NewLine);
            response.Write("try { document.onstop=progBarHide; } catch(e){}" + Environment.NewLine);
            if (bShowInitially)
            {
                response.Write("timerID = setInterval('changewidth()',200);" + Environment.NewLine);
            }
            response.Write("//-->" + Environment.NewLine);
            response.Write("</script>" + Environment.NewLine);
            response.Write("<table width=100% cellpadding=0 cellspacing=0 border=0><tr><td align='left' nowrap>" + Environment.NewLine);
            // The first image is a one-pixel-high spacer whose width is sLeftMargin, which indents
            // the bar; workingspect starts at width 0 and is widened by changewidth.
            response.Write(string.Concat(new object[] { "<img src='img/WorkingB.gif' width=", sLeftMargin, " border=0 height=1><DIV ID='working'", displayStyle, "><B>", workingText, "(1 ", secondsText, ")</B>&nbsp;</DIV><img src='", imageFile, "' width=0 border=0 height=15 name='workingspect'>" }));
            response.Write("</td></tr></table>" + Environment.NewLine);
        }

        /// <summary>
        /// Starts the bar from a later point in the page. Requiring bProgress to be a boolean that
        /// is false skips the call when ProgBarSet's script is absent or the bar is already
        /// running. Flush sends the script to the browser at once, so the bar shows while the
        /// server keeps working.
        /// </summary>
        public static void ProgBarShow()
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Write("<script>" + Environment.NewLine);
            response.Write("if (('' + typeof(bProgress) == 'boolean') && (bProgress == false)) {" + Environment.NewLine);
            response.Write("    bProgress = true; ShowHideWorking('working', ''); timerID = setInterval('changewidth()',200);}" + Environment.NewLine);
            response.Write("</script>" + Environment.NewLine);
            response.Flush();
        }

        /// <summary>
        /// Emits a call to progBarHide as defined by ProgBarSet. bProgress is not reset, so
        /// ProgBarShow will not restart the bar on the same page.
        /// </summary>
        public static void ProgBarHide()
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Write("<script>" + Environment.NewLine);
            response.Write("<!--" + Environment.NewLine);
            response.Write("progBarHide();" + Environment.NewLine);
            response.Write("//-->" + Environment.NewLine);
            response.Write("</script>" + Environment.NewLine);
        }

        public static string GetPrinterString(string sPrnAddress, string sPrnName, string sPrnModel, string sPrnLocation)
        {
            return GetPrinterString(sPrnAddress, sPrnName, sPrnModel, sPrnLocation, 14);
        }

        public static string GetPrinterString(string sPrnAddress, string sPrnName, string sPrnModel, string sPrnLocation, int iLength)
        {
            int maxLength = 0;
            bool bHasText = false;
            IsAddressColumnSelected();
            string printerString = "";
            if (iLength < 15)
            {
                maxLength = 40;
            }
            else
            {
                maxLength = iLength;
            }
            bHasText = false;
            printerString = sPrnAddress;
            sPrnName = (sPrnName ?? "").Trim();
            if (sPrnName != "")
            {
                if (printerString != "")
                {
                    printerString = printerString + " - " + sPrnName;
                }
                else
                {
                    printerString = sPrnName;
                }
                bHasText = true;
            }
            sPrnModel = (sPrnModel ?? "").Trim();
            if (sPrnModel != "")
            {
                if (bHasText)
                {
                    printerString = printerString + ", " + sPrnModel;
                }
                else
                {
                    if (printerString != "")
                    {
                        printerString = printerString + " - ";
                    }
                    printerString = printerString + sPrnModel;
                    bHasText = true;
                }
            }
            sPrnLocation = (sPrnLocation ?? "").Trim();
            if (sPrnLocation != "")
            {
                if (bHasText)
                {
                    printerString = printerString + "; @" + sPrnLocation;
                }
                else
                {
                    printerString = printerString + " @" + sPrnLocation;
                }
            }
            if (printerString.Length > maxLength)
            {
                printerString = printerString.Substring(0, maxLength) + "...";
            }
            return printerString;
        }

        /// <summary>
        /// Returns the current maximum of the column plus one, treating an empty table or a
        /// negative maximum as 0. Example: maximum 41 gives 42, an empty table gives 1, and maximum
        /// -5 also gives 1, keeping these ids apart from the negative ones GetNextNegativeID
        /// returns.
        /// </summary>
        public static int GetNextID(PSVDB pdb, string TableName, string ColumnName)
        {
            string sqlCmd = null;
            int maxID = 0;
            object max = null;
            sqlCmd = string.Concat(new object[] { "SELECT Max([", ColumnName, "]) FROM [", TableName, "] " });
            max = pdb.db.ExecSqlScalar(sqlCmd);
            if (Convert.IsDBNull(max))
            {
                maxID = 0;
            }
            else
            {
                maxID = Convert.ToInt32(max);
                if (maxID < 0)
                {
                    maxID = 0;
                }
            }
            return (maxID + 1);
        }

        /// <summary>
        /// Returns the current minimum minus one, treating an empty table or a positive minimum as
        /// 0, so the result is always -1 or below. Example: minimum 3 gives -1 and minimum -7 gives
        /// -8.
        /// </summary>
        public static int GetNextNegativeID(PSVDB pdb, string TableName, string ColumnName)
        {
            string sqlCmd = null;
            int minID = 0;
            object min = null;
            sqlCmd = "SELECT Min(" + ColumnName + ") FROM [" + TableName + "]";
            min = pdb.db.ExecSqlScalar(sqlCmd);
            if (Convert.IsDBNull(min))
            {
                minID = 0;
            }
            else
            {
                minID = Convert.ToInt32(min);
                if (minID > 0)
                {
                    minID = 0;
                }
            }
            return (minID - 1);
        }

        public static string GetPrinterModelList(PSVDB pdb)
        {
            return GetPrinterModelList(pdb, true);
        }

        /// <summary>
        /// Lists the distinct non-empty models of Printer rows of Type 0 with RS_ID and Status 0 or
        /// NULL, as links to PrinterList.aspx filtered by model. The menu form targets the 'list'
        /// frame with small icons; the other form writes table rows. The model is HTML-encoded for
        /// text and title and URL-encoded in the query string. Any error returns '', and the
        /// finally block closes the pdb reader either way.
        /// </summary>
        public static string GetPrinterModelList(PSVDB pdb, bool blnForMenu)
        {
            string strSQL = null;
            string model = null;
            string strAttr = null;
            IDataReader reader = null;
            StringBuilder builder = new StringBuilder("");
            try
            {
                strSQL = "SELECT DISTINCT Model FROM [Printer] WHERE Type = 0 " + RSIDCONDITION + STATUS_CONDITION + " ORDER BY Model";
                reader = pdb.db.GetReader(strSQL);
                if (blnForMenu)
                {
                    strAttr = " target='list'";
                }
                while (reader.Read())
                {
                    if (Convert.IsDBNull(reader["Model"]))
                    {
                        model = "";
                    }
                    else
                    {
                        model = reader["Model"].ToString().Trim();
                    }
                    if (model != "")
                    {
                        if (blnForMenu)
                        {
                            builder.Append("<nobr>&nbsp;&nbsp;");
                        }
                        else
                        {
                            builder.Append("<tr bgcolor='white'><td>");
                        }
                        string modelHtml = HttpUtility.HtmlEncode(model);
                        builder.Append("<a" + strAttr + " href='PrinterList.aspx?model=" + HttpContext.Current.Server.UrlEncode(model) + "' title='" + modelHtml + "'>");
                        if (blnForMenu)
                        {
                            builder.Append("<img src='icons/printer-folder16.gif' border='0'>");
                            builder.Append("&nbsp;<font color='navy'>" + modelHtml + "</font></a></nobr><br>");
                        }
                        else
                        {
                            builder.Append("<img src='icons/printer-folder.gif' border='0'>");
                            builder.Append("</a></td><td>" + modelHtml + "</td></tr>");
                        }
                    }
                }
                return builder.ToString();
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                pdb.db.CloseReader();
                builder = null;
            }
        }

        public static string GetPrinterFeatureList(int languageId)
        {
            return GetPrinterFeatureList(languageId, true);
        }

        /// <summary>
        /// Writes two fixed feature entries, strings 0x8e and 0x6c9, linking to PrinterList.aspx
        /// with feature=0 and feature=1 in that order, in menu or table form like the model list.
        /// </summary>
        public static string GetPrinterFeatureList(int languageId, bool blnForMenu)
        {
            DataDictReader datadict = PsvConfig.datadict;
            string[] featureNames = new string[] { datadict.StringName(0x8e, languageId), datadict.StringName(0x6c9, languageId) };
            StringBuilder builder = new StringBuilder("");
            int feature = 0;
            int upperBound = featureNames.GetUpperBound(0);
            string strAttr = "";
            if (blnForMenu)
            {
                strAttr = " target='list'";
            }
            for (feature = 0; feature <= upperBound; feature++)
            {
                if (blnForMenu)
                {
                    builder.Append("<nobr>&nbsp;&nbsp;");
                }
                else
                {
                    builder.Append("<tr bgcolor='white'><td>");
                }
                builder.Append(string.Concat(new object[] { "<a", strAttr, " href='PrinterList.aspx?feature=", feature, "' title='", featureNames[feature], "'>" }));
                if (blnForMenu)
                {
                    builder.Append("<img src='icons/printer-folder16.gif' border='0'>");
                    builder.Append("&nbsp;<font color='navy'>" + featureNames[feature] + "</font></a></nobr><br>");
                }
                else
                {
                    builder.Append("<img src='icons/printer-folder.gif' border='0'>");
                    builder.Append("</a></td><td>" + featureNames[feature] + "</td></tr>");
                }
            }
            return builder.ToString();
        }

        public static string GetPrinterGroupsTree(int sL_ID, PSVDB pdb)
        {
            return GetPrinterGroupsTree(sL_ID, pdb, false, 0, false);
        }

        public static string GetPrinterGroupsTree(int sL_ID, PSVDB pdb, bool blnForLeftMenu)
        {
            return GetPrinterGroupsTree(sL_ID, pdb, blnForLeftMenu, 0, false);
        }

        public static string GetPrinterGroupsTree(int sL_ID, PSVDB pdb, bool blnForLeftMenu, int intRS_ID)
        {
            return GetPrinterGroupsTree(sL_ID, pdb, blnForLeftMenu, intRS_ID, false);
        }

        /// <summary>
        /// Renders the group hierarchy either as a table with headers or as the left-menu link
        /// list. Root groups are Type 1 rows that are not the child in any active PrinterGroup
        /// link. The user and link tables are loaded once, and GetPrinterSubGroups walks them. Each
        /// root's link carries its id followed by all descendant ids, such as P_ID=5,8,12. With a
        /// positive intRS_ID, only name and location are written, with the site-specific
        /// DPrinterList.aspx link.
        /// </summary>
        public static string GetPrinterGroupsTree(int sL_ID, PSVDB pdb, bool blnForLeftMenu, int intRS_ID, bool blnForSearch)
        {
            string sSelect = null;
            string strParentGroupID = null;
            string strCommaSepListOfSubgroups = null;
            string sSiteCondition = null;
            StringBuilder builder = new StringBuilder(300);
            DataDictReader datadict = PsvConfig.datadict;
            if (intRS_ID > 0)
            {
                sSiteCondition = " AND RS_ID = " + intRS_ID + " ";
            }
            else
            {
                sSiteCondition = RSIDCONDITION;
            }
            if (!blnForLeftMenu)
            {
                builder.Append("<p><table cellpadding='1' cellspacing='0' border='1' bordercolor='silver' style='border-collapse: collapse;'>");
                builder.Append("<tr><th>" + datadict.StringName(KEY_NAME, sL_ID) + "</th>");
                builder.Append("<th>" + datadict.StringName(KEY_LOCATION, sL_ID) + "</th>");
                builder.Append("<th>" + datadict.StringName(KEY_CONTACTNAME, sL_ID) + "</b></th>");
                // The extra column for string 0x2ca appears only without a site id, and the admin
                // column only in enterprise mode.
                if (intRS_ID == 0)
                {
                    builder.Append("<th>" + datadict.StringName(0x2ca, sL_ID) + "</th>");
                }
                if (isEnterprise)
                {
                    builder.Append("<th>" + datadict.StringName(0xb4d, sL_ID) + "</b></th>");
                }
                builder.Append("<td></td>");
                builder.Append("</tr><br>");
            }
            DataSet ds = new DataSet();
            sSelect = "SELECT * FROM [Printer] Where Type = 1 " + sSiteCondition + STATUS_CONDITION + " AND NOT EXISTS (SELECT PrinterGroup.P_ID FROM PrinterGroup WHERE PrinterGroup.P_ID = Printer.P_ID AND ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )) ORDER BY Name";
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "Groups");
            // Names of Type 0 users who administer at least one group; they are matched later
            // against each group's ADMIN value.
            sSelect = "SELECT Name ,U_ID FROM [User] where Type = 0 And U_ID in (Select Admin FROM [Printer] where Type = 1 )";
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "User");
            sSelect = "SELECT Printer.P_ID,Printer.Contact, Printer.Name,Printer.ADMIN, PrinterGroup.ParentP_ID, Printer.Location, Printer.MapFile FROM Printer INNER JOIN PrinterGroup ON Printer.P_ID = PrinterGroup.P_ID WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )  AND Printer.Type=1 " + sSiteCondition + STATUS_CONDITION;
            pdb.db.GetAdapter(sSelect, "select");
            pdb.db.Fill(ref ds, "SubGroups");
            foreach (DataRow row in ds.Tables["Groups"].Rows)
            {
                strCommaSepListOfSubgroups = "";
                // Subgroups are rendered first so that the root's link can include their ids;
                // their HTML is appended after the root's own row.
                strParentGroupID = GetPrinterSubGroups(Convert.ToInt32(row["P_ID"]), ds.Tables["Subgroups"], ds.Tables["User"], 1, ref strCommaSepListOfSubgroups, blnForLeftMenu, intRS_ID, blnForSearch);
                if (intRS_ID > 0)
                {
                    builder.Append("<tr bgcolor='white'>");
                    builder.Append(string.Concat(new object[] { "<td><a href='DPrinterList.aspx?rs_id=", intRS_ID, "&mode=group&P_ID=", row["P_ID"].ToString(), strCommaSepListOfSubgroups, "'><img src='icons/printer-folder.gif' border='0'></a>" }));
                    builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()) + "</td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "&nbsp;</td>");
                    builder.Append("</tr>");
                }
                else if (blnForLeftMenu)
                {
                    builder.Append("<nobr>");
                    if (blnForSearch)
                    {
                        builder.Append("<a href='Search.aspx?P_ID=" + row["P_ID"].ToString() + strCommaSepListOfSubgroups + "' title='" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "'>");
                        builder.Append("<img src='icons/printer-folder16.gif' border='0'>&nbsp;");
                        builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()));
                    }
                    else
                    {
                        builder.Append("<a target='list' href='PrinterList.aspx?P_ID=" + row["P_ID"].ToString() + strCommaSepListOfSubgroups + "' title='" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "'>");
                        builder.Append("<img src='icons/printer-folder16.gif' border='0'>&nbsp;");
                        builder.Append("<font color='navy'>" + HttpUtility.HtmlEncode(row["Name"].ToString()) + "</font>");
                    }
                    builder.Append("</a></nobr><br>");
                }
                else
                {
                    builder.Append("<tr bgcolor='white'>");
                    builder.Append("<td><a href='PrinterList.aspx?P_ID=" + row["P_ID"].ToString() + strCommaSepListOfSubgroups + "'><img src='icons/printer-folder.gif' height=16 border='0'>");
                    builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()) + "</a></td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "&nbsp;</td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Contact"].ToString()) + "</td>");
                    builder.Append("<td>&nbsp;");
                    if ((row["MapFile"].ToString().Trim() ?? "").Length > 0)
                    {
                        builder.Append("<a href='MapShow.aspx?Group=" + row["P_ID"].ToString() + "'><img src='icons/map1.gif' height=16 border='0'></a>");
                    }
                    builder.Append("&nbsp;</td>");
                    // The matching user's name is written only in enterprise mode, the only mode
                    // whose header has the admin column.
                    foreach (DataRow userRow in ds.Tables["User"].Rows)
                    {
                        if (row["ADMIN"].ToString() == userRow["U_ID"].ToString())
                        {
                            if (!isEnterprise)
                            {
                                break;
                            }
                            builder.Append("<td>" + HttpUtility.HtmlEncode(userRow["Name"].ToString()) + "</td>");
                            break;
                        }
                    }
                    int groupP_ID = SafeCInt(row["P_ID"]);
                    builder.Append(string.Concat(new object[] { "<td><a href='Printers.aspx?GroupP_ID=", groupP_ID, "'>Printers</a>&nbsp;&nbsp;<a href='PrinterGroupEdit.aspx?P_ID=", groupP_ID, "'>Edit</a>&nbsp;&nbsp;<a href='Discovery4.aspx?GroupP_ID=", groupP_ID, "&btnSelectGroup=true'>Discovery</a></td>" }));
                    builder.Append("</tr>");
                }
                builder.Append(strParentGroupID);
            }
            if (!blnForLeftMenu)
            {
                builder.Append("</table>");
            }
            return builder.ToString();
        }

        public static string GetPrinterSubGroups(int strParentGroup, DataTable dtSubgroups, DataTable dtUser, int level, ref string strCommaSepListOfSubgroups, bool blnForLeftMenu, int intRS_ID)
        {
            return GetPrinterSubGroups(strParentGroup, dtSubgroups, dtUser, level, ref strCommaSepListOfSubgroups, blnForLeftMenu, intRS_ID, false);
        }

        /// <summary>
        /// Renders the children of one group and, recursively, all deeper levels, adding ',id' plus
        /// each child's descendant ids to strCommaSepListOfSubgroups. level sets the indent: a row
        /// at level L starts with L-1 bar images before the sub image, so level 1 has none. The
        /// recursive call runs before the row is written so the link can carry the descendant ids,
        /// and the child HTML follows the row.
        /// </summary>
        public static string GetPrinterSubGroups(int strParentGroup, DataTable dtSubgroups, DataTable dtUser, int level, ref string strCommaSepListOfSubgroups, bool blnForLeftMenu, int intRS_ID, bool blnForSearch)
        {
            StringBuilder builder = new StringBuilder(100);
            DataRow[] rowArray = null;
            int i = 0;
            int groupP_ID = 0;
            string subgroupsHtml = null;
            string subgroupIDs = null;
            rowArray = dtSubgroups.Select("ParentP_ID=" + strParentGroup);
            foreach (DataRow row in rowArray)
            {
                if (!blnForLeftMenu)
                {
                    builder.Append("<tr bgcolor='white'><td>");
                }
                else
                {
                    builder.Append("<nobr>");
                }
                int lastLevel = level;
                for (i = 2; i <= lastLevel; i++)
                {
                    builder.Append("<img border=0 src='icons/bar.gif'> ");
                }
                groupP_ID = Convert.ToInt32(row["P_ID"]);
                subgroupIDs = "";
                builder.Append("<img border=0 src='icons/sub.gif'>");
                subgroupsHtml = GetPrinterSubGroups(groupP_ID, dtSubgroups, dtUser, level + 1, ref subgroupIDs, blnForLeftMenu, intRS_ID, blnForSearch);
                // Example: children 8 and 9, where 8 has child 12, leave ',8,12,9' in the caller's
                // list.
                strCommaSepListOfSubgroups = strCommaSepListOfSubgroups + "," + groupP_ID + subgroupIDs;
                if (intRS_ID > 0)
                {
                    builder.Append(" <a href='DPrinterList.aspx?rs_id=" + intRS_ID + "&mode=group&P_ID=" + groupP_ID + subgroupIDs + "'><img src='icons/printer-folder.gif' border='0'>");
                    builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()) + "</a></td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "&nbsp;</td>");
                    builder.Append("</tr>");
                }
                else if (!blnForLeftMenu)
                {
                    builder.Append(" <a href='PrinterList.aspx?P_ID=" + groupP_ID + subgroupIDs + "'><img src='icons/printer-folder.gif' height=16 border='0'>&nbsp;");
                    builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()) + "</a></td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Location"].ToString()) + "&nbsp;</td>");
                    builder.Append("<td>" + HttpUtility.HtmlEncode(row["Contact"].ToString()) + "</td>");
                    builder.Append("<td>&nbsp;");
                    if ((row["MapFile"].ToString().Trim() ?? "").Length > 0)
                    {
                        builder.Append("<a href='MapShow.aspx?Group=" + groupP_ID + "'><img src='icons/map1.gif' height=16 border='0'></a>");
                    }
                    builder.Append("&nbsp;</td>");
                    if (isEnterprise)
                    {
                        builder.Append("<td>");
                        foreach (DataRow userRow in dtUser.Rows)
                        {
                            if (!(row["ADMIN"].ToString() == userRow["U_ID"].ToString()))
                            {
                                break;
                            }
                            builder.Append(HttpUtility.HtmlEncode(userRow["Name"].ToString()));
                            break;
                        }
                        builder.Append("</td>");
                    }
                    int iP_ID = SafeCInt(row["P_ID"]);
                    builder.Append(string.Concat(new object[] { "<td><a href='Printers.aspx?GroupP_ID=", iP_ID, "'>Printers</a>&nbsp;&nbsp;<a href='PrinterGroupEdit.aspx?P_ID=", iP_ID, "'>Edit</a>&nbsp;&nbsp;<a href='Discovery4.aspx?GroupP_ID=", iP_ID, "&btnSelectGroup=true'>Discovery</a></td>" }));
                    builder.Append("</tr>");
                }
                else
                {
                    if (blnForLeftMenu && (blnForSearch != false))
                    {
                        builder.Append(string.Concat(new object[] { "<a href='Search.aspx?P_ID=", groupP_ID, subgroupIDs, "' title='", HttpUtility.HtmlEncode(row["Location"].ToString()), "'>" }));
                        builder.Append("<img src='icons/printer-folder16.gif' border='0'>&nbsp;");
                        builder.Append(HttpUtility.HtmlEncode(row["Name"].ToString()));
                    }
                    else
                    {
                        builder.Append(string.Concat(new object[] { "<a target='list' href='PrinterList.aspx?P_ID=", groupP_ID, subgroupIDs, "' title='", HttpUtility.HtmlEncode(row["Location"].ToString()), "'>" }));
                        builder.Append("<img src='icons/printer-folder16.gif' border='0'>&nbsp;");
                        builder.Append("<font color='navy'>" + HttpUtility.HtmlEncode(row["Name"].ToString()) + "</font>");
                    }
                    builder.Append("</a></nobr><br>");
                }
                builder.Append(subgroupsHtml);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Classifies an address as 'IP' when it already has IP form, as 'DNS' when it resolves to
        /// an address, and returns null when neither holds.
        /// </summary>
        public static string GetProtocol(string sAddress)
        {
            if (IsIPFormated(sAddress))
            {
                return "IP";
            }
            if (!string.IsNullOrEmpty(DNS2IPaddress(sAddress)))
            {
                return "DNS";
            }
            return null;
        }

        /// <summary>
        /// Returns six localized status names in a fixed order. The index into this array is the
        /// status number used in PrinterList.aspx?status= and matches the icon arrays below. The
        /// language comes from the session value 'Language'.
        /// </summary>
        public static string[] GetPrinterStatusArray()
        {
            DataDictReader datadict = PsvConfig.datadict;
            int languageId = 0;
            languageId = Convert.ToInt32(Conversion.Val(HttpContext.Current.Session["Language"]));
            return new string[] { datadict.StringName(0x480, languageId), datadict.StringName(0x9ee, languageId), datadict.StringName(0x47e, languageId), datadict.StringName(0x47d, languageId), datadict.StringName(0x87e, languageId), datadict.StringName(0x47b, languageId) };
        }

        public static string[] GetPrinterStatusIconsArray()
        {
            return GetPrinterStatusIconsArray(true);
        }

        /// <summary>
        /// Both arrays have six entries in the same order as GetPrinterStatusArray; the last two
        /// icons are the same in the big and small sets.
        /// </summary>
        public static string[] GetPrinterStatusIconsArray(bool ShowBigIcons)
        {
            if (ShowBigIcons)
            {
                return new string[] { "netprinter-green.gif", "netprinter-blue.gif", "netprinter-yellow.gif", "netprinter-red.gif", "netprinter-noaccess.gif", "netprinter-gray.gif" };
            }
            return new string[] { "event_green.gif", "event_blue.gif", "event_yellow.gif", "event_red.gif", "netprinter-noaccess.gif", "netprinter-gray.gif" };
        }

        public static string GetPrinterStatusList()
        {
            return GetPrinterStatusList(true);
        }

        /// <summary>
        /// Writes one link per status, with 16-pixel icons in menu form and 32-pixel icons in table
        /// form, and the status index as the query value.
        /// </summary>
        public static string GetPrinterStatusList(bool blnForMenu)
        {
            string[] statusNames = GetPrinterStatusArray();
            string[] smallIcons = GetPrinterStatusIconsArray(false);
            string[] bigIcons = GetPrinterStatusIconsArray();
            StringBuilder builder = new StringBuilder("");
            int index = 0;
            int length = statusNames.Length;
            string strAttr = "";
            if (blnForMenu)
            {
                strAttr = " target='list'";
            }
            for (index = 0; index < length; index++)
            {
                if (blnForMenu)
                {
                    builder.Append("<nobr>&nbsp;&nbsp;");
                }
                else
                {
                    builder.Append("<tr bgcolor='white'><td>");
                }
                builder.Append("<a" + strAttr + " href='PrinterList.aspx?status=" + index + "' title='" + statusNames[index] + "'>");
                if (blnForMenu)
                {
                    builder.Append("<img width='16' height='16' src='icons/" + smallIcons[index] + "' border='0'>");
                    builder.Append("&nbsp;<font color='navy'>" + statusNames[index] + "</font></a></nobr><br>");
                }
                else
                {
                    builder.Append("<img width='32' height='32' src='icons/" + bigIcons[index] + "' border='0'>");
                    builder.Append("</a></td><td>" + statusNames[index] + "</td></tr>");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Plain holder for configuration values; only dbType has an initializer, SqlServer, so the
        /// other fields start as null or 0.
        /// </summary>
        public class PSVConfig
        {
            public string sDataFolder;
            public string sConnection;
            public int iRegion;
            public int iLang;
            public int iBrand;
            public PSVDBType dbType = PSVDBType.SqlServer;
        }

        /// <summary>
        /// Key and display text for one entry built by the list overload of GetGroupsForDropDown;
        /// the key holds the group id and its descendant ids.
        /// </summary>
        public struct PrinterDropDown
        {
            public string m_strKey;
            public string m_strValue;

            public PrinterDropDown(string strKey, string strValue)
            {
                m_strKey = strKey;
                m_strValue = strValue;
            }
        }
    }
}
