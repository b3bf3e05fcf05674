/*
 * Keeps job-account users on a PJL-speaking network printer in step with directory users, and
 * turns PJL responses into XML records of printer data and job logs. Synchronize wraps the device
 * connection in a PjlRequestResponse and passes it to PrinterDirUserSync. CollectDeviceUsers,
 * Save, Delete and CommitChanges cast their deviceParams back to that object, so callers must hand
 * in the one built there. That object queues PJL commands and sends them in batches of ten, and
 * again whenever GetResponse is called. The first user built from device data fills a static list
 * of supported attribute names. That list controls which attribute setters take effect and what
 * Save writes, and CommitChanges clears it. The static XML helpers are independent of the sync
 * path: AppendDeviceLogs chains the printer-info, job-log and attribute steps onto one PjlPrinter
 * element.
 */
global using OkiPjlDevice = OBTAVEL.Common.Accounting.VelrotroPjlDevice;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using PJLParser = PSVCore.PJLParser;
using PjlJobLogBase = PSVCore.PjlJobLogBase;

using Assistant = PSVCore.Assistant;
using DDK = PSVCore.DDK;
using EditionOption = PSVCore.EditionOption;
using PsvCoreBase = PSVCore.PsvCoreBase;

namespace OBTAVEL.Common.Accounting
{
    /// <summary>
    /// Velrotro device that uses PJL commands as the primary method
    /// of communication.
    /// </summary>
    public class VelrotroPjlDevice : VelrotroDevice, IAccountingDevice, IPasswordChangeableDevice
    {
        #region Internal Vars

        // Varpull & Specific PJL Commands
        public const string pjlGetAllUsers = "@PJL INFO OKIJOBACCOUNTID";

        // Response Parsing Constants
        public const string INFO_OKIJAID = "INFO OKIJOBACCOUNTID";

        // True if takeover mode is set
        public bool bTakeOver;

        // Network Communication Class
        protected NetworkPJLComm netPjlComm;

        #endregion

        #region Constructors / Initializer

        /// <summary>
        /// Default Constructor for VelrotroPjlDevice
        /// </summary>
        /// <param name="p_id">P_ID in PSV Database</param>
        /// <param name="model">Device Model Name</param>
        /// <param name="address">IP Address</param>
        /// <param name="macAddress">MAC Address</param>
        public VelrotroPjlDevice(
            int p_id, string model, string address, string macAddress, string strManufacturer
        ) : base(p_id, model, address, macAddress)
        {
            // Each device owns its own connection, built from its address, model and manufacturer.
            // Synchronize and VerifyDeviceConfiguration send their commands through it.
            netPjlComm = new NetworkPJLComm(address, model, strManufacturer);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the configured default directory domain straight from the configuration store,
        /// with no processing of the value.
        /// </summary>
        public static string GetDefaultDomain()
        {
            // The enum value is cast to int because DbRead is called with a numeric key here.
            return PsvConfig.DbRead((int)DDK.DirDefaultDomain);
        }

        /// <summary>
        /// Adds the site attributes to the document element
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="strMacAddress"></param>
        /// <param name="strMachineName"></param>
        /// <param name="strVersion"></param>
        /// <param name="strIPAddress"></param>
        public static void AppendSiteAttributes(
            XmlDocument xd,
            string strMacAddress,
            string strMachineName,
            string strVersion,
            string strIPAddress
        )
        {
            if (PSVCore.TraceUtil.bLog)
            {
                PSVCore.TraceUtil.wLog("VelrotroPjlDevice.AppendSiteAttributes");
            } // if
            // DocumentElement must already exist, so the caller has to give an XmlDocument with a
            // root element. Existing attributes with these names are overwritten.
            xd.DocumentElement.SetAttribute("MACAddress", strMacAddress);
            xd.DocumentElement.SetAttribute("MachineName", strMachineName);
            xd.DocumentElement.SetAttribute("Version", strVersion);
            xd.DocumentElement.SetAttribute("Address", strIPAddress);
        }

        /// <summary>
        /// Converts PJL response information into PJL Log Data
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="objPjlResponse"></param>
        /// <param name="objPjlPrinter"></param>
        /// <param name="bCreateXmlForLocalStorage">
        ///     If set to TRUE will parse the job logs (if any) and add parsed job logs in the Xml.
        ///     If set to FALSE it will add the job logs retrieved from device directly in the xml [Used For Network Devices]
        /// </param>
        public static void AppendDeviceLogs(XmlDocument xd, PrinterPjlResponse objPjlResponse, PrinterPJLComm objPjlPrinter, bool bCreateXmlForLocalStorage)
        {
            // Network devices, when not building local-storage XML, also get the device's raw
            // properties, followed by the job log and attribute steps below.
            XmlElement xePrinterPjlData;
            // The raw device properties are added only for network connections that are not
            // building local-storage XML. Every other case gets the bare Port/Protocol element
            // from AppendPrinterInfo.
            if (!bCreateXmlForLocalStorage && objPjlPrinter is NetworkPJLComm)
            {
                AppendNetworkDeviceInfo(xd, objPjlResponse, objPjlPrinter);
                // AppendNetworkDeviceInfo does not return its element. It appends the new
                // PjlPrinter as the root's last child, so LastChild is read right after the call,
                // before anything else is appended to the root.
                xePrinterPjlData = (XmlElement)xd.DocumentElement.LastChild;
            }
            else
            {
                // Both branches yield the same PjlPrinter element, which receives the job logs and
                // the attributes below.
                xePrinterPjlData = AppendPrinterInfo(xd, objPjlResponse, objPjlPrinter);
            }

            // There job logs in the response
            if (!string.IsNullOrEmpty(objPjlResponse.m_strJobLogs))
            {
                // If we are creating xml to get stored in local storage then we will parse the job logs and insert in
                // xml
                if (bCreateXmlForLocalStorage)
                {
                    // Local storage gets one parsed JobLog element per log. The other branch
                    // stores the raw log text as a single attribute.
                    ParseAndAppendDeviceJobLogs(xd, objPjlResponse, xePrinterPjlData);
                }
                else
                {
                    // otherwise we will just add the job logs retrieved from device
                    AppendLogsFromDevice(xd, objPjlResponse, xePrinterPjlData);
                }

            }

            // GetPrinterAttributes returns an empty dictionary when this is null, so the loop
            // below then adds nothing.
            var dPJLResponse = objPjlResponse.m_dPJLResponse;

            // Append PJL Queries Specific to Velrotro Printers
            Dictionary<Assistant.Var, object> dAttributes = GetPrinterAttributes(dPJLResponse);

            // Attribute names differ by target. Local storage uses the variable title with spaces
            // turned into underscores, so "Page Count" becomes "Page_Count". Otherwise the name is
            // "K" plus the numeric key, for example K12.
            foreach (KeyValuePair<Assistant.Var, object> pair in dAttributes)
            {
                // In XML schema to get stored in local storage, replace spaces with _
                string strAttribute = bCreateXmlForLocalStorage ? pair.Key.title.Replace(' ', '_') : "K" + pair.Key.key.ToString();
                // Values are stored as strings. GetPrinterAttributes only puts non-empty strings
                // in the dictionary.
                xePrinterPjlData.SetAttribute(strAttribute, pair.Value.ToString());
            }


            // A line break follows each printer block under the root, so every device's data sits
            // on its own line in the output.
            xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));

        }

        /// <summary>
        /// Adds printer information in the xml
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="objPjlResponse"></param>
        /// <param name="objPjlPrinter"></param>
        /// <returns></returns>
        private static XmlElement AppendPrinterInfo(XmlDocument xd, PrinterPjlResponse objPjlResponse, PrinterPJLComm objPjlPrinter)
        {
            // Each call appends a new PjlPrinter element, so calling it twice for one response
            // would leave two elements under the root.
            XmlElement xePrinterPjlData = xd.CreateElement("PjlPrinter");

            xd.DocumentElement.AppendChild(xePrinterPjlData);

            xePrinterPjlData.SetAttribute("Port", objPjlResponse.m_strPortName);
            // Enum.GetName gives the protocol's name, such as its enum member text, rather than
            // its number.
            xePrinterPjlData.SetAttribute("Protocol", Enum.GetName(typeof(PrinterProtocol), objPjlPrinter.Protocol));

            return xePrinterPjlData;
        }

        /// <summary>
        /// Adds network device PJL info
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="objPjlResponse"></param>
        /// <param name="objPjlPrinter"></param>
        private static void AppendNetworkDeviceInfo(XmlDocument xd, PrinterPjlResponse objPjlResponse, PrinterPJLComm objPjlPrinter)
        {
            // The Port/Protocol element is built first, and the device's cached property pairs are
            // then added to it.
            XmlElement xePrinterPjlData = AppendPrinterInfo(xd, objPjlResponse, objPjlPrinter);

            // The cast succeeds because AppendDeviceLogs calls this only after checking that the
            // connection is a NetworkPJLComm.
            NetworkPJLComm netPjlComm = (NetworkPJLComm)objPjlPrinter;
            foreach (var kvp in netPjlComm.dProperties)
            {
                // Property keys get a "K" prefix, the same naming as the non-local attributes in
                // AppendDeviceLogs. A property whose key matches a later attribute key is
                // overwritten there.
                xePrinterPjlData.SetAttribute("K" + kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Parse retrieved jobs logs from job logs Xml and appending them in xml
        /// </summary>
        /// <param name="xd">PSV4 schema compliant xml with device information added</param>
        /// <param name="objPjlResponse"></param>
        /// <param name="xePrinterPjlData"></param>
        private static void ParseAndAppendDeviceJobLogs(XmlDocument xd, PrinterPjlResponse objPjlResponse, XmlElement xePrinterPjlData)
        {
            // The job log text comes from the response object, and AppendDeviceLogs calls this
            // only when that text is non-empty.
            var strXml = objPjlResponse.m_strJobLogs;

            // EnumPjlJobLogs is called with 0 as its first argument, and each log it yields
            // carries an alternating key/value list plus a parsed PJL dictionary.
            var lstJobLogs =
                PjlJobLogBase.EnumPjlJobLogs(0, strXml);
            foreach (var log in lstJobLogs)
            {
                var xeLog = xd.CreateElement("JobLog");

                // Whitespace goes in before each JobLog so that every log starts on a new line in
                // the output.
                xePrinterPjlData.AppendChild(xd.CreateWhitespace("\r\n"));
                xePrinterPjlData.AppendChild(xeLog);

                // lstInsert holds key/value pairs side by side. The bound Count - 1 ignores a
                // trailing key without a value: with Count 5, i takes 0 and 2, and the item at
                // index 4 is skipped.
                for (var i = 0; i < log.lstInsert.Count - 1; i += 2)
                {
                    var key = log.lstInsert[i];
                    var val = log.lstInsert[i + 1];

                    // A pair with a null key or value is dropped instead of being written as an
                    // empty attribute.
                    if (key == null || val == null)
                    {
                        continue;
                    }

                    var strKey = key.ToString();
                    // These two keys are skipped, so the JobLog gets no P_ID or PJLLOG attribute.
                    if (strKey == "P_ID" || strKey == "PJLLOG")
                    {
                        // skip
                        continue;
                    }

                    // Dates are written as ISO text with seven fractional digits, such as
                    // 2000-01-02T03:04:05.0000000. Any other value is converted to a string and
                    // passed through RemoveLeading("|").
                    var strVal = (val is DateTime) 
                        ? ((DateTime)val).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff") // match db date format for web service Caller
                        : (val.ToString()).RemoveLeading("|");

                    xeLog.SetAttribute(strKey, strVal);
                }

                // Per-paper-size details are added only when the parsed PJL has a
                // "PAGEDETAIL|ROWS" entry.
                if (log.dParsedPJL.ContainsKey("PAGEDETAIL|ROWS"))
                {
                    var strSizes = log.dParsedPJL["PAGEDETAIL|ROWS"];
                    // Empty entries are removed, so "|A4|LETTER|" gives ["A4", "LETTER"].
                    var strarySizes =
                        strSizes.Split(new []{'|'}, StringSplitOptions.RemoveEmptyEntries);

                    // A list with only one size produces no Details elements at all. Two or more
                    // sizes produce one Details element per size.
                    if (strarySizes.Length >= 2)
                    {
                        foreach (var strSize in strarySizes)
                        {
                            // Each Details element holds one attribute per entry in
                            // PjlJobLogBase.dPjlPageDetails, plus the Size attribute.
                            var xeDetails = xd.CreateElement("Details");

                            xeLog.AppendChild(xd.CreateWhitespace("\r\n\t"));
                            xeLog.AppendChild(xeDetails);

                            xeDetails.SetAttribute("Size", strSize);

                            foreach (var cpp in PjlJobLogBase.dPjlPageDetails)
                            {
                                // Per-size values are keyed as "<detail key>|<size>". With size A4
                                // and detail key K, the lookup is "K|A4", and a missing key is
                                // written as an empty attribute.
                                var strCppKey = cpp.Key + "|" + strSize;
                                var strCppVal = cpp.Value;
                                var strCppInsert = log.dParsedPJL.ContainsKey(strCppKey)
                                                       ? log.dParsedPJL[strCppKey]
                                                       : string.Empty;
                                // The attribute is named after the dictionary value, not its key,
                                // so the XML names come from dPjlPageDetails' values.
                                xeDetails.SetAttribute(strCppVal, strCppInsert);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Appends job logs from newtwork device in xml as it is retrieved from device, no other parsing is done
        /// </summary>
        /// <param name="xd">PSV4 schema compliant xml with device information added</param>
        /// <param name="objPjlResponse"></param>
        /// <param name="xePrinterPjlData"></param>
        private static void AppendLogsFromDevice(XmlDocument xd, PrinterPjlResponse objPjlResponse, XmlElement xePrinterPjlData)
        {
            // The raw log text is stored unparsed as one attribute on a single PjlJobLogs element.
            XmlElement xeJobLogs = xd.CreateElement("PjlJobLogs");
            xeJobLogs.SetAttribute("JobLogs", objPjlResponse.m_strJobLogs);

            xePrinterPjlData.AppendChild(xeJobLogs);

            // The log ids. We'll take this away from the logs in the device.
            if (objPjlResponse.m_lstJobLogIDs != null)
            {
                // The IDs are joined with a "|" before each one, so IDs 12 and 13 become "|12|13".
                // An empty list writes an empty JobLogIds attribute, and a null list writes none.
                StringBuilder sbLogIds = new StringBuilder();
                foreach (string strLogId in objPjlResponse.m_lstJobLogIDs)
                {
                    sbLogIds.Append("|" + strLogId);
                } // foreach

                xeJobLogs.SetAttribute("JobLogIds", sbLogIds.ToString());
            } // if
        }

        /// <summary>
        /// The Special PJL Queries Specific to Velrotro Printers
        /// </summary>
        /// <param name="dPJLResponse"></param>
        public static Dictionary<Assistant.Var, object> GetPrinterAttributes(
            Dictionary<string, Dictionary<string, string>> dPJLResponse
        )
        {
            // Each Assistant.Var whose value is found goes into the result, keyed by the Var
            // itself.
            var dAttributes = new Dictionary<Assistant.Var, object>();

            // Bail out if no PJL Responses to Parse
            if (dPJLResponse == null)
            {
                return dAttributes;
            }

            // Every entry in Assistant.VarList is tried, and a Var with no matching response is
            // simply left out.
            foreach (Assistant.Var attr in Assistant.VarList)
            {
                string strPjlID    = attr.pjl;
                string strMultProp = string.Empty;
                int key        = attr.key;
                string strValue    = string.Empty;

                // The Var's pjl name is mapped to the command key used in the response dictionary.
                // "ID" becomes "INFO ID", the two status pseudo-names become "INFO STATUS" with a
                // key prefix, and any other name X becomes "DINQUIRE X".
                if (strPjlID == "ID")
                {
                    strPjlID = "INFO ID";
                }
                else if (strPjlID == "_STATUS_CODES_")
                {
                    strPjlID    = "INFO STATUS";
                    strMultProp = "CODE";
                }
                else if (strPjlID == "_STATUS_DISPLAY_")
                {
                    strPjlID    = "INFO STATUS";
                    strMultProp = "DISPLAY";
                }
                else
                {
                    strPjlID = "DINQUIRE " + strPjlID;
                }

                if (dPJLResponse.ContainsKey(strPjlID))
                {
                    // The inner dictionary holds the properties returned for that command. A plain
                    // value is stored under the command text itself.
                    Dictionary<string, string> props = dPJLResponse[strPjlID];

                    if (props.ContainsKey(strPjlID))
                    {
                        strValue = props[strPjlID];
                        // Only the INFO ID value has its double quotes stripped, so "\"ABC\""
                        // becomes ABC.
                        if (strPjlID == "INFO ID")
                        {
                            strValue = strValue.Replace("\"", ""); // Velrotro pads the return with quotes
                        }
                    }
                    else
                    {
                        // The status entries have no value under the command key. Instead, every
                        // property whose name starts with CODE or DISPLAY is collected.
                        if (!string.IsNullOrEmpty(strMultProp))
                        {
                            // For the details
                            // @PJL INFO STATUS CODE
                            // @PJL INFO STATUS CODE NAME= not PREPARING
                            // for instance

                            foreach (var pk in props.Keys)
                            {
                                if (pk.StartsWith(strMultProp))
                                {
                                    // The matching values are joined in key enumeration order with
                                    // a trailing comma. For example, values 10001 and 40000 give
                                    // "10001,40000,", and the last comma is removed below.
                                    strValue = strValue + props[pk] + ","; // Seperate codes by commas
                                }
                            }
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                strValue = strValue.RemoveTrailing(",");
                            }
                        }
                    }
                } // if

                // Empty values and the literal "?" in quotes are not added to the result, so those
                // Vars are treated like missing ones.
                if (!string.IsNullOrEmpty(strValue) && strValue != "\"?\"")
                {
                    dAttributes [attr] = strValue;
                } // if

            } // foreach

            return dAttributes;
        }

        #endregion

        #region IAccountingDevice Members

        /// <summary>
        /// Will go out to the device and read any pending logs off of it.
        /// </summary>
        /// <param name="syncStep">
        /// Null will represent that we are doing a full synchronize.
        /// </param>
        /// <param name="wEvent"></param>
        /// <param name="bTakeOver">
        /// True if we are in the midst of taking over this device from another server.
        /// </param>
        public void Synchronize(AccountingSyncStep? syncStep, PsvCoreBase.wDelegate wEvent, bool bTakeOver)
        {
            // A start trace and an end trace bracket the whole sync, so a sync that starts but
            // never finishes shows up in the log.
            if (PSVCore.TraceUtil.bLog)
            {
                PSVCore.TraceUtil.wLog("PJL Synchronize Start: " + netPjlComm.Address + " : " + netPjlComm.PrinterName);
            } // if

            // Stored on the instance so that VerifyDeviceConfiguration, which receives no takeover
            // flag of its own, can pass it to CheckAndConfigureJA.
            this.bTakeOver = bTakeOver;
            // The batching object wraps this device's connection. It is the deviceParams object
            // that the user methods below cast back.
            PjlRequestResponse prr = new PjlRequestResponse() { netPjlComm = netPjlComm };
            PrinterDirUserSync.Synchronize(this, prr, wEvent);
            // Flushes any requests still queued after the sync logic has run, for example a batch
            // of fewer than ten Save or Delete commands.
            prr.GetResponse();

            if (PSVCore.TraceUtil.bLog)
            {
                PSVCore.TraceUtil.wLog("PJL Synchronize Done: " + netPjlComm.Address + " : " + netPjlComm.PrinterName);
            } // if
        }

        /// <summary>
        /// Updates the rights of a user object that came from the device, following the directory
        /// user's rights and quotas.
        /// </summary>
        public void UpdateUserObject(PrinterDirUser user, IPrinterDeviceUser deviceUser)
        {
            PjlDeviceUser pdu = null;

            // Objects of any other IPrinterDeviceUser type are left untouched.
            if (deviceUser is PjlDeviceUser)
            {
                pdu = (PjlDeviceUser)deviceUser;
            }
            else
            {
                return;
            }

            // When quotas are not enforced, only the rights and the mono-only status decide Color,
            // and only the PRINT right decides Print.
            var bQuotasEnforced = PsvConfig.ReadBool(DDK.DirQuotasEnforced);

            // Color is ON only if the user has the COLOR right, is not ActiveMono, and either
            // quotas are off, no color quota is set, or usage is below the quota. With
            // enforcement, quota 100 and usage 100, Color is OFF.
            pdu.Color = user.DirUser.DoesUserHaveRights("COLOR") && user.Status != PrinterDirUserStatus.ActiveMono &&
                        (!bQuotasEnforced || user.DirUser.QuotaColor == null || user.DirUser.QuotaColor > user.DirUser.UsageColor)
                ? AttributeOption.ON
                : AttributeOption.OFF;

            // Print follows the same rule using the mono quota and mono usage.
            pdu.Print = user.DirUser.DoesUserHaveRights("PRINT") && (!bQuotasEnforced || user.DirUser.QuotaMono == null || user.DirUser.QuotaMono > user.DirUser.UsageMono)
                ? AttributeOption.ON
                : AttributeOption.OFF;

            // The scan and fax options depend on rights alone. Like every setter here, each
            // assignment only takes effect when the device's attribute list contains that name.
            pdu.ScanToEmail = user.DirUser.DoesUserHaveRights("SCANTOEMAIL") ? AttributeOption.ON : AttributeOption.OFF;
            pdu.ScanToServer = user.DirUser.DoesUserHaveRights("SCANTOSERVER") ? AttributeOption.ON : AttributeOption.OFF;
            pdu.ScanToUSB = user.DirUser.DoesUserHaveRights("SCANTOUSBMEMORY") ? AttributeOption.ON : AttributeOption.OFF;
            pdu.Fax = user.DirUser.DoesUserHaveRights("FAX") ? AttributeOption.ON : AttributeOption.OFF;
        }

        /// <summary>
        /// Reads every job account on the device and returns them keyed by account number as a
        /// string.
        /// </summary>
        public Dictionary<string, IPrinterDeviceUser> CollectDeviceUsers(object deviceParams)
        {
            Dictionary<string, IPrinterDeviceUser> dUsers = new Dictionary<string, IPrinterDeviceUser>();
            PjlRequestResponse prr = (PjlRequestResponse)deviceParams;
            // The account-list query is sent at once, outside the batching queue. An empty reply
            // gives an empty dictionary.
            string response = prr.netPjlComm.WriteReadPJL(pjlGetAllUsers, pjlGetAllUsers);
            if (string.IsNullOrEmpty(response))
            {
                return dUsers;
            }

            PJLParser.PjlDictionary dAllInfo = PJLParser.ParseMultiplePJLCommands(response);
            // The account IDs come back as one value separated by "|". For example, "|1|2|abc"
            // gives the strings 1, 2 and abc, and abc is skipped by TryParse below.
            string strJAIDs = dAllInfo.PjlValue(INFO_OKIJAID);
            string[] JA_IDs = strJAIDs.Split(new [] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            int intJAID;


            foreach (string strJAID in JA_IDs)
            {

                if (int.TryParse(strJAID, out intJAID))
                {
                    // One inquiry per account is queued. AddRequest sends a batch at every tenth
                    // request, so 25 accounts are sent as 10, 10 and then the last 5 in
                    // GetResponse.
                    string pjl = "@PJL OKIJOBACCOUNTINQUIRE JOBACCOUNTID=" + intJAID;
                    prr.AddRequest(pjl);
                }
            }

            // GetResponse sends whatever is still queued and returns every batch's reply joined
            // together, then empties the buffer.
            string allResponse = prr.GetResponse();

            PJLParser.PjlDictionary newResponse = PJLParser.ParseMultiplePJLCommands(allResponse);

            foreach (string key in newResponse.Keys)
            {
                // Only response keys containing "=" identify an account. The number is the text
                // after the first "=", so a key ending in "=42" yields 42.
                if (key.Contains("="))
                {
                    string[] ary = key.Split(new [] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ary.Length < 2)
                    {
                        continue;
                    }
                    
                    int intUserNum;
                    // A key whose part after "=" is not an integer is skipped. When the part after
                    // "=" has text after the number, TryParse fails and the key is ignored.
                    if (!int.TryParse(ary[1] , out intUserNum))
                    {
                        continue;
                    }

                    Dictionary<string, string> userAttributes = newResponse[key];
                    
                    // These users are marked as present on the device, so Save sends no
                    // registration for them. A repeated number overwrites the earlier entry.
                    dUsers[intUserNum.ToString()] = new PjlDeviceUser(intUserNum, userAttributes, true, ManagingType);
                } // if

            } // --- foreach


            return dUsers;
        } // ---
        

        /// <summary>
        /// Directory users are matched to device users by account number, the same string used as
        /// the key in CollectDeviceUsers.
        /// </summary>
        public string GetDeviceUserKey(DirUser user)
        {
            return user.AccountNum;
        }

        public IPrinterDeviceUser CreateUserObject(PrinterDirUser user)
        {
            // A user built here is not yet on the device, so its later Save queues a registration
            // first. All options start ON.
            PjlDeviceUser deviceUser = new PjlDeviceUser(user.DirUser.AccountNum, false, ManagingType);

            // Here the quota check does not read DirQuotasEnforced. A null quota makes the
            // comparison false, so color is turned off only by reaching a set quota or by
            // ActiveMono status.
            if (user.DirUser.QuotaColor <= user.DirUser.UsageColor && user.DirUser.QuotaColor != null ||
                user.Status == PrinterDirUserStatus.ActiveMono)
            {
                // Setters take effect only when the static attribute list exists and contains the
                // name. If it is null, this object keeps its ON defaults.
                deviceUser.Color = AttributeOption.OFF;
            }
            else
            {
                deviceUser.Color = user.DirUser.DoesUserHaveRights("COLOR") ? AttributeOption.ON : AttributeOption.OFF;
            }

            // Same rule for printing: mono usage at or above a set mono quota turns Print OFF, and
            // otherwise the PRINT right decides.
            if (user.DirUser.QuotaMono <= user.DirUser.UsageMono && user.DirUser.QuotaMono != null)
            {
                deviceUser.Print = AttributeOption.OFF;
            }
            else
            {
                deviceUser.Print = user.DirUser.DoesUserHaveRights("PRINT") ? AttributeOption.ON : AttributeOption.OFF;
            }
            
            return deviceUser;
        }

        /// <summary>
        /// This checks for special settings and would configure it.
        /// </summary>
        public void VerifyDeviceConfiguration(object deviceParams)
        {
            // The database handle is released when the using block ends, after the check has run.
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                // Reads the account-ID offset and a logged variable for this device, then passes
                // both, with the takeover flag stored by Synchronize, to CheckAndConfigureJA.
                var jaIdOffset = PsvConfig.Read(DDK.JaIdOffset);
                var jaValue = VarValLog.GetVarValue(db, P_ID, 4270);
                var pdD = new PJLParser.PjlDictionary();

                // deviceParams is not used here: the device's own connection is passed, together
                // with a new, empty PJL dictionary.
                PJLPrinterUtilBase.CheckAndConfigureJA(netPjlComm, bTakeOver, jaIdOffset, db, P_ID, pdD, jaValue);
            }
        }
        
        /// <summary>
        /// Send all the changes off to the printer.
        /// </summary>
        public void CommitChanges(object deviceParams)
        {
            // Sends all queued Save and Delete commands. The combined reply is read but not
            // examined.
            PjlRequestResponse prr = (PjlRequestResponse)deviceParams;
            if (PSVCore.TraceUtil.bLog) PSVCore.TraceUtil.wLog("Applying Changes to " + netPjlComm.Address + "...");
            prr.GetResponse();

            // Empty out the static var so we can force a check again.
            PjlDeviceUser.lstUserAttributes = null;
        }

        #endregion

        #region Classes

        /// <summary>
        /// Queues PJL command lines and sends them to the printer in batches, collecting the
        /// replies into one buffer.
        /// </summary>
        private class PjlRequestResponse
        {
            /// <summary>
            /// The batch size: AddRequest sends the queue each time its count is a multiple of this
            /// value.
            /// </summary>
            public int maxRequest = 10;
            public NetworkPJLComm netPjlComm;

            List<string> lsRequests = new List<string>();

            StringBuilder sbResponse = new StringBuilder();

            public void AddRequest(string pjl)
            {
                lsRequests.Add(pjl);
                // The queue is cleared only after a non-empty reply. After an empty reply the
                // lines stay queued and are sent again with the next flush, so a queue of 10 that
                // stays queued next flushes at 20.
                if (lsRequests.Count % maxRequest == 0)
                {
                    WriteRead();
                }
            }

            void WriteRead()
            {
                if (lsRequests.Count == 0)
                {
                    return;
                }
                // The queued lines are joined with CRLF into one write. The last queued line is
                // passed as WriteReadPJL's second argument.
                string response = netPjlComm.WriteReadPJL(string.Join("\r\n", lsRequests), lsRequests[lsRequests.Count - 1]);
                if (!string.IsNullOrEmpty(response))
                {
                    // When earlier replies are buffered and the new reply does not end with a form
                    // feed, a form feed is inserted before the new reply.
                    if (!response.EndsWith("\x0C") && sbResponse.Length > 0)
                    {
                        sbResponse.Append("\x0C");
                    }
                    sbResponse.Append(response);
                    lsRequests.Clear();
                }
            }

            /// <summary>
            /// Sends anything still queued, then returns and clears the collected reply text. A
            /// second call with nothing queued returns an empty string.
            /// </summary>
            public string GetResponse()
            {
                WriteRead();
                string result = sbResponse.ToString();
                // Setting Length to 0 empties the buffer so replies are not returned twice.
                sbResponse.Length = 0;
                return result;
            } // ---
        }

        /// <summary>
        /// Account User Object for the PJL Printer
        /// </summary>
        private class PjlDeviceUser : IPrinterDeviceUser
        {
            /// <summary>
            /// The attribute names reported by the first device-loaded user. The field is static,
            /// so it is shared by every user object on every device until CommitChanges resets it.
            /// </summary>
            public static List<string> lstUserAttributes;

            public string AccountID;
            public string Username;

            // Query device to determine if the user is in the device
            public bool inDevice;

            // Signals that this object should be saved to the printer
            bool bUserAttrChanged;

            /// <summary>
            /// The raw attribute values read from the device. Only IsAttrChanged reads this, and it
            /// is null for users built by CreateUserObject.
            /// </summary>
            Dictionary<string, string> dAttr;

            public PjlDeviceUser(string AccountNum, bool bUserInDevice, DeviceManagement eDeviceManagementLevel)
            {
                // Users created here default to every option ON. They are marked as not in the
                // device, so Save registers them.
                this.AccountID = AccountNum.ToString();
                this.inDevice = bUserInDevice;

                m_Print = AttributeOption.ON;
                m_Color = AttributeOption.ON;
                m_ScanToEmail = AttributeOption.ON;
                m_ScanToServer = AttributeOption.ON;
                m_ScanToUSB = AttributeOption.ON;
                m_Fax = AttributeOption.ON;
                m_eDeveiceManagementLevel = eDeviceManagementLevel;
            }

            public PjlDeviceUser(
                int iAccountID, Dictionary<string, string> dUserAttr, bool bUserInDevice, DeviceManagement eDeviceManagementLevel
            )
            {
                this.inDevice = bUserInDevice;
                // Users loaded from the device start with every option UNKNOWN. Any attribute
                // missing from the reply stays UNKNOWN.
                this.AccountID = iAccountID.ToString();
                dAttr = dUserAttr;
                m_eDeveiceManagementLevel = eDeviceManagementLevel;

                // Static check.  This is to force the device to initialize static vars
                if (lstUserAttributes == null)
                {
                    lstUserAttributes = new List<string>();
                    lstUserAttributes.AddRange(dUserAttr.Keys);
                }

                m_Print = AttributeOption.UNKNOWN;
                m_Color = AttributeOption.UNKNOWN;
                m_ScanToEmail = AttributeOption.UNKNOWN;
                m_ScanToServer = AttributeOption.UNKNOWN;
                m_ScanToUSB = AttributeOption.UNKNOWN;
                m_Fax = AttributeOption.UNKNOWN;

                foreach (string key in dUserAttr.Keys)
                {
                    var val = dUserAttr[key];

                    switch (key)
                    {
                        case "PRINT":
                            // Any value other than exactly "ON", including lowercase "on", is read
                            // as OFF.
                            m_Print = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                        case "COLOR":
                            m_Color = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                        case "SCANTOEMAIL":
                            m_ScanToEmail = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                        case "SCANTOSERVER":
                            m_ScanToServer = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                        case "SCANTOUSBMEMORY":
                            m_ScanToUSB = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                        case "FAX":
                            m_Fax = val == "ON" ? AttributeOption.ON : AttributeOption.OFF;
                            break;
                    }

                } // ---
            }

            AttributeOption m_Print;
            public AttributeOption Print
            {
                get { return m_Print; }
                set
                {
                    // A value is ignored when the device did not report PRINT, or when it is
                    // unchanged. Only a real change sets the flag that makes Save write
                    // attributes.
                    if (lstUserAttributes != null &&
                        lstUserAttributes.Contains("PRINT") &&
                        value != m_Print )
                    {
                        bUserAttrChanged = true;
                        m_Print = value;
                    }
                }
            }
            
            AttributeOption m_Color;
            public AttributeOption Color
            {
                get { return m_Color; }
                set
                {
                    // Same gate as Print, keyed on COLOR.
                    if (lstUserAttributes != null &&
                        PjlDeviceUser.lstUserAttributes.Contains("COLOR") &&
                        value != m_Color )
                    {
                        bUserAttrChanged = true;
                        m_Color = value;
                    }
                }
            }

            AttributeOption m_ScanToEmail;
            public AttributeOption ScanToEmail
            {
                get { return m_ScanToEmail; }
                set
                {
                    // Same gate, keyed on SCANTOEMAIL.
                    if (lstUserAttributes != null &&
                        lstUserAttributes.Contains("SCANTOEMAIL") &&
                        value != m_ScanToEmail )
                    {
                        bUserAttrChanged = true;
                        m_ScanToEmail = value;
                    }
                }
            }

            AttributeOption m_ScanToServer;
            /// <summary>
            /// Chooses what Delete writes for reserved accounts: OFF when the level is None, ON for
            /// any other level.
            /// </summary>
            DeviceManagement m_eDeveiceManagementLevel = DeviceManagement.None;
            public AttributeOption ScanToServer
            {
                get { return m_ScanToServer; }
                set
                {
                    // Same gate, keyed on SCANTOSERVER.
                    if (lstUserAttributes != null &&
                        lstUserAttributes.Contains("SCANTOSERVER") &&
                        value != m_ScanToServer )
                    {
                            bUserAttrChanged = true;
                        m_ScanToServer = value;
                    }
                }
            }

            AttributeOption m_ScanToUSB;
            public AttributeOption ScanToUSB
            {
                get { return m_ScanToUSB; }
                set
                {
                    // The device attribute name is SCANTOUSBMEMORY, while the property is named
                    // ScanToUSB.
                    if (lstUserAttributes != null &&
                        lstUserAttributes.Contains("SCANTOUSBMEMORY") &&
                        value !=  m_ScanToUSB )
                    {
                        bUserAttrChanged = true;
                        m_ScanToUSB = value;
                    }
                }
            }

            AttributeOption m_Fax;
            public AttributeOption Fax
            {
                get { return m_Fax; }
                set
                {
                    // Same gate, keyed on FAX.
                    if (lstUserAttributes != null &&
                        lstUserAttributes.Contains("FAX") &&
                        value != m_Fax )
                    {
                        bUserAttrChanged = true;
                        m_Fax = value;
                    }
                }
            }

            /// <summary>
            /// Queues the commands for this account. Nothing is sent until the queue reaches a
            /// batch boundary or GetResponse runs.
            /// </summary>
            public void Save(object deviceParams)
            {
                PjlRequestResponse prr = (PjlRequestResponse)deviceParams;

                string strLog = "Save Account: " + AccountID + " to " + prr.netPjlComm.Address;

                if (PSVCore.TraceUtil.bLog) PSVCore.TraceUtil.wLog(strLog);

                // A registration is queued for an account that is not yet on the device, and
                // attributes are always written after it.
                if (!inDevice)
                {
                    var pjlRegister = "@PJL OKIJOBACCOUNTID REGISTRATION=" + AccountID;
                    prr.AddRequest(pjlRegister);
                    bUserAttrChanged = true;
                }

                if (!bUserAttrChanged)
                {
                    if (PSVCore.TraceUtil.bLog) PSVCore.TraceUtil.wLog("Account Attributes not changed.");
                    return;
                }

                // Without the shared attribute list there is no way to know which attributes the
                // device accepts, so a new account is registered but gets no attributes.
                if ( lstUserAttributes == null )
                {
                    if (PSVCore.TraceUtil.bLog) PSVCore.TraceUtil.wLog("Account Attributes missing?");
                    return;
                }

                // Builds one command of the form OKIJOBACCOUNTATTRIBUTE JOBACCOUNTID=5
                // ATTRIBUTE="PRINT=ON COLOR=OFF". The attributes appear in the order of the shared
                // list.
                StringBuilder sbModifyUserAttr =
                    new StringBuilder(
                        "@PJL OKIJOBACCOUNTATTRIBUTE JOBACCOUNTID=" + AccountID + " ATTRIBUTE=\"");

                int count = 0;

                // Names in the list that none of these cases handle are skipped. Every handled
                // attribute is written, whether or not it changed.
                foreach (string lstAttr in lstUserAttributes)
                {
                    switch (lstAttr)
                    {
                        case "PRINT":
                            Attr2PJL(sbModifyUserAttr, m_Print, "PRINT", ref count);
                            break;
                        case "COLOR":
                            Attr2PJL(sbModifyUserAttr, m_Color, "COLOR", ref count);
                            break;
                        case "SCANTOEMAIL":
                            Attr2PJL(sbModifyUserAttr, m_ScanToEmail, "SCANTOEMAIL", ref count);
                            break;
                        case "SCANTOSERVER":
                            Attr2PJL(sbModifyUserAttr, m_ScanToServer, "SCANTOSERVER", ref count);
                            break;
                        case "SCANTOUSBMEMORY":
                            Attr2PJL(sbModifyUserAttr, m_ScanToUSB, "SCANTOUSBMEMORY", ref count);
                            break;
                        case "FAX":
                            Attr2PJL(sbModifyUserAttr, m_Fax, "FAX", ref count);
                            break;
                    } // switch

                } // foreach

                // Closes the quoted attribute list. If no listed name was handled, the command
                // ends with ATTRIBUTE="".
                sbModifyUserAttr.Append("\"");


                prr.AddRequest(sbModifyUserAttr.ToString());

            } // function

            /// <summary>
            /// This test does not pan out for Velrotro printers.  Even if the settings in the device
            /// case matches the return request, we still have to assume that the setting indeed
            /// should be changed.  This is because PSV is responsible for user privileges.
            /// </summary>
            /// <returns></returns>
            bool IsAttrChanged()
            {
                // Every attribute counts as changed when no device values were read or the device
                // returned more attributes than the shared list. Otherwise any attribute that is
                // not exactly "ON" counts as changed.
                if (dAttr == null || dAttr.Count > lstUserAttributes.Count)
                {
                    return true;
                }

                foreach (string strAttr in lstUserAttributes)
                {
                    if (!dAttr.ContainsKey(strAttr) || dAttr[strAttr] != "ON")
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Adds one NAME=VALUE pair, putting a space before every pair after the first. The
            /// value is the enum member's name, such as ON, OFF or UNKNOWN.
            /// </summary>
            static void Attr2PJL(StringBuilder sbModifyUserAttr, AttributeOption ao, string pjlAttr, ref int count)
            {
                if (count > 0)
                {
                    sbModifyUserAttr.Append(" ");
                }
                sbModifyUserAttr.Append(pjlAttr + "=" + Enum.GetName(typeof(AttributeOption), ao));
                count++;
            } // Attr2PJL

            public void Delete(object deviceParams)
            {
                // Reserved accounts are not deleted; their attributes are reset instead
                if (AccountID == "1879048192" ||           // unused pricer user id in VELROTRO xml files. '0x70000000 = 1879048192'
                    AccountID == "0")                      // unused pricer user id in psv wizard xml file. '0'
                {
                    // The setters apply each value only if that attribute is in the shared list
                    // and the value differs from the current one. Save then writes all listed
                    // attributes if any changed or the account is new.
                    AttributeOption attributeOn = m_eDeveiceManagementLevel == DeviceManagement.None
                                                  ? AttributeOption.OFF
                                                  : AttributeOption.ON;
                    Color = attributeOn;
                    Print = attributeOn;
                    Fax = attributeOn;
                    ScanToEmail = attributeOn;
                    ScanToServer = attributeOn;
                    ScanToUSB = attributeOn;

                    Save(deviceParams);
                }
                else
                {
                    PjlRequestResponse prr = (PjlRequestResponse)deviceParams;

                    if (PSVCore.TraceUtil.bLog) PSVCore.TraceUtil.wLog(
                        "Delete Account " + AccountID + " from " + prr.netPjlComm.Address
                    );

                    // Any account other than the two reserved IDs is removed from the device by
                    // queuing a DELETE command.
                    string pjl = "@PJL OKIJOBACCOUNTID DELETE=" + AccountID;

                    prr.AddRequest(pjl);
                }
            }
        }

        /// <summary>
        /// The member names are sent to the printer by Attr2PJL, so renaming a member changes the
        /// PJL that is written. UNKNOWN marks an attribute the device did not report.
        /// </summary>
        public enum AttributeOption
        {
            OFF,
            ON,
            UNKNOWN
        }

        #endregion
    }

    /// <summary>
    /// Used in Pjl Printer Communication Class
    /// </summary>
    public class PrinterPjlResponse
    {
        /// <summary>
        /// Holds what AppendDeviceLogs reads from one device query: the port name, the parsed PJL
        /// replies keyed by command, the raw job log text and the job log IDs.
        /// </summary>
        public string m_strPortName;
        public string m_strJobLogs;
        public List<string> m_lstJobLogIDs;
        /// <summary>
        /// The outer key is the command text, such as "INFO ID" or "DINQUIRE X". The inner
        /// dictionary maps property names to values, as GetPrinterAttributes expects.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> m_dPJLResponse;

        public PrinterPjlResponse(
            string strPortName,
            Dictionary<string, Dictionary<string, string>> dPjlResponse,
            string strJobLogs,
            List<string> lstLogUserID
        )
        {
            // The references are stored as given, and null replies or log IDs are handled by the
            // methods that read them.
            m_strPortName = strPortName;
            m_dPJLResponse = dPjlResponse;
            m_strJobLogs = strJobLogs;
            m_lstJobLogIDs = lstLogUserID;
        }
    }
}
