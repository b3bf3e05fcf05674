/*
 * Imports printers and subnets from a delimited text file and writes their attributes to the
 * database, reporting progress as HTML through w(). Content comes either from a caller stream
 * (interactive) or from a configured file path (scheduled), is decoded and parsed into m_lTable,
 * whose first row is the header naming each column. ImportSubnetsAndPrepareAddressesForDiscovery
 * walks the rows: subnet rows immediately create a subnet, a group and group attributes, while
 * printer rows are stored in dAddress2Data and dAddress2Community for later discovery. After
 * discovery, UpdateAttributes is called per found printer to apply that stored row: attributes,
 * group membership, printer web-page settings and optional device configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using PSVCore;
using PSVCore.Web;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common {
    public class PrinterImportUtil : PsvCoreBase {

        /// <summary>
        /// Skip importing addresses that are already discovered.
        /// </summary>
        public bool? skipKnownAddresses = null;

        /// <summary>
        /// When true, UpdateAttributes requests the ConfigureDevices page for each updated printer;
        /// scheduled mode reads it from configuration.
        /// </summary>
        public bool? configurePrintDevices = null;

        string m_strFileContent = string.Empty;
        int m_iGroup;
        char m_cDelimiter = ',';
        string m_strFileFormat = string.Empty;
        /// <summary>
        /// Header positions of the [GROUP] and [STATE] columns, set from the first row; -1 when the
        /// column is absent.
        /// </summary>
        int m_iColumnIndexForGroupAttr = -1;
        int m_iColumnIndexForStatusAttr = -1;

        /// <summary>
        /// Parsed rows; row 0 is the header, and both UpdateAttributes overloads and
        /// ProcessSubnetRow read column names from it, so ParseImportFile must have run first.
        /// </summary>
        public List<List<string>> m_lTable;

        public static readonly string ANSI = "ANSI 1252";
        public static readonly string UTF = "UTF-8";

        /// <summary>
        /// Parallel arrays: a configured separator index picks the character from arrcDelimiters,
        /// and the same index names it in arrstrDelimiters.
        /// </summary>
        public static string[] arrstrDelimiters = { "comma", "SemiColon", "Tab" };
        public static char[] arrcDelimiters = { ',', ';', '\t' };

        /// <summary>
        /// False makes ImportSubnetsAndPrepareAddressesForDiscovery return at once with no errors.
        /// </summary>
        public bool m_bImportRequired;

        /// <summary>
        /// Replaces the default delimiter names with localized strings once per process.
        /// </summary>
        static PrinterImportUtil() {
            arrstrDelimiters[0] = s("PSV", "Comma_");
            arrstrDelimiters[1] = s("PSV", "Semi_Colon");
            arrstrDelimiters[2] = s("PSV", "Tab_");
        }

        /// <summary>
        /// Only stores settings; the stream is not read here, so GetFileContent or SetFileContent
        /// must fill the content before import. A group of zero or less keeps the previous default
        /// group.
        /// </summary>
        public void InitializeForInteractiveImport(Stream objFileStream, string strFileFormat, char cDelimiter, int iGroup) {
            m_bImportRequired = true;
            m_objFileStream = objFileStream;
            m_strFileFormat = strFileFormat;
            m_cDelimiter = cDelimiter;
            if (iGroup > 0) {
                m_iGroup = iGroup;
            }
        }
        public void InitializeForScheduledMode() {
            try {
                // The value of this key is used as the file path; when it is empty, no import
                // runs.
                string strFileTabWasImportedToday = PsvConfig.Read(4433);
                if (string.IsNullOrEmpty(strFileTabWasImportedToday)) {
                    m_bImportRequired = false;
                    return;
                }
                m_bImportRequired = true;

                m_strFileFormat = PsvConfig.Read(DDK.IMPORT_CODEPAGE);
                string strDelimiter = PsvConfig.Read(DDK.IMPORT_SEPARATOR);
                int iDelimiter = 0;
                // An unparsable separator leaves index 0, a comma; an index outside 0 to 2 throws,
                // which is logged and cancels the import.
                int.TryParse(strDelimiter, out iDelimiter);
                m_cDelimiter = arrcDelimiters[iDelimiter];

                skipKnownAddresses = PsvConfig.ReadBool(DDK.IP_IMPORT_SKIP_KNOWN_ADDRESS);
                configurePrintDevices = PsvConfig.ReadBool(DDK.ImportPrintersConfigurePrintDevices);

                string strDefaultPrinterGroupID = PsvConfig.Read(DDK.m_iPrinterGroup);
                Int32.TryParse(strDefaultPrinterGroupID, out m_iGroup);

                // The file is read completely into m_strFileContent inside the using, so disposing
                // the stream afterwards loses nothing.
                using(m_objFileStream = new FileStream(strFileTabWasImportedToday, FileMode.Open, FileAccess.Read))
                GetFileContent();
            } catch (Exception x) {
                Engine.LogError(x);
                m_bImportRequired = false;
            }
        }

        string GROUP_ATTR {
            get { return "[GROUP]"; }
        }

        PSVData d {
            get { return PSVDataCache.Get(); }
        }

        public void ParseImportFile() {
            ParseCSV pc = new ParseCSV(m_strFileContent, m_cDelimiter);
            m_lTable = pc.ParseFile();
        }

        #region Processing

        /// <summary>
        /// Only addresses recorded during the import, either as written in the file or as resolved
        /// IP, are updated; any other address returns before device configuration. Database errors
        /// are reported and logged, and configuration still runs afterwards.
        /// </summary>
        public void UpdateAttributes(int iP_ID, string sAddress) {
            try {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase()) {
                    DateTime dtNow = DateTime.Now;
                    if (!dAddress2Data.ContainsKey(sAddress))
                        return;

                    var lRowCellsFromFile = dAddress2Data[sAddress];

                    UpdateAttributes(pdb, iP_ID, sAddress, lRowCellsFromFile, true);
                }
            } catch (Exception x) {
                w("Error: " + WebUtility.HtmlEncode(x.Message));
                Engine.LogError(x);
            }

            // Call configure devices.
            if (configurePrintDevices.GetValueOrDefault() && configurePrintDevices != null) {
                TraceUtil.TryLog(delegate {
                    CallConfigureDevices(iP_ID, sAddress);
                });
            }
        }
        /// <summary>
        /// Asks the internal site to configure all models of this printer from its stored
        /// attributes, flagged as coming from an import.
        /// </summary>
        void CallConfigureDevices(int p_id, string sAddress) {
            w("<li>Configuring: " + WebUtility.HtmlEncode(sAddress));
            string sAddr = OBTAVEL.Common.Web.WebConfig.Current.InternalSiteUrl + "/ConfigureDevices.aspx?P_ID="
                + p_id + "&modelx=_all_&cmdSetSelectedFromAttributes=on&fromImport=on";
            TraceUtil.LogMessage("PrinterImportUtil.CallConfigureDevices(" + p_id + ") " + sAddr);
            HTTPUtil.GetWebPage(sAddr);
        }

        /// <summary>
        /// iP_ID refers to the printer or the group.
        /// sPrinterAddress is null before printer discovery.
        /// bPrinterAttributesImport = false means group attributes import.
        /// </summary>
        void UpdateAttributes(PsvDatabase pdb, int iP_ID, string sPrinterAddress, List<string> lRowCellsFromFile, bool bPrinterAttributesImport) {
            // Walks the header columns and saves each cell of the row under the key its column
            // name maps to; with a known printer the value goes through the printer object,
            // otherwise a VarValLog entry is written for the ID.
            Dictionary<string, int> attributeName2VarKey = PSVVarKey.GetAttrNames2Key();

            var t = m_lTable[0];
            int iColumnIndex = -1;

            Dictionary<string, string> titleValues = null;
            PSVPrinter pr = d.GetPrinter(iP_ID);
            foreach (string strColumnName in t) {
                iColumnIndex++;
                // Printer rows skip column 0 (the address); group rows skip the subnet range
                // column instead.
                if (bPrinterAttributesImport && iColumnIndex == 0)  // The first column is always the IP address.
                    continue;

                if (!bPrinterAttributesImport) {
                    if (strColumnName.ContainsInv(IP_RANGE))         // This column indexes the subnet row.
                        continue;
                }
                // Rows shorter than the header stop the walk at their last cell.
                if (iColumnIndex >= lRowCellsFromFile.Count)
                    break;

                string strFieldValue = lRowCellsFromFile[iColumnIndex];

                // Predefined user attributes, matched by trimmed name, take precedence over every
                // other column kind.
                if (PreDefinedUserAttr2Key.ContainsKey(strColumnName.Trim())) {
                    int iAttrKey = PreDefinedUserAttr2Key[strColumnName.Trim()];
                    if (pr != null)
                        pr.SaveVarVal(pdb, iAttrKey, strFieldValue, DateTime.Now);
                    else
                        VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, iAttrKey, strFieldValue, DateTime.Now));

                } else if (strColumnName == GROUP_ATTR) {   // Group Name attr.
                    if (bPrinterAttributesImport) {
                        SavePrinterInGroup(pdb, iP_ID, strFieldValue);
                    }
                } else if (strColumnName == STATUS_ATTR) {  // Status column
                } else if (strColumnName.StartsWith("System_", StringComparison.InvariantCultureIgnoreCase)) {  // SNMP import title ("System_", "Printer_" etc)
                    if (!bPrinterAttributesImport)
                        continue;
                    // Example: column "System_Location" gives title key "LOCATION" in titleValues,
                    // later sent to the printer's web page.
                    string strUrlSystemValue = strColumnName.ToUpper().Replace("SYSTEM_", "");
                    if (titleValues == null) {
                        titleValues = new Dictionary<string, string>();
                    }
                    titleValues[strUrlSystemValue] = strFieldValue;

                    // The full column name is also looked up, so a known System_ attribute is
                    // saved as a variable too.
                    if (attributeName2VarKey.ContainsKey(strColumnName)) {
                        int iVarKey = attributeName2VarKey[strColumnName];
                        if (pr != null)
                            pr.SaveVarVal(pdb, iVarKey, strFieldValue, DateTime.Now);
                        else
                            VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, iVarKey, strFieldValue, DateTime.Now));
                    }
                } else if (attributeName2VarKey.ContainsKey(strColumnName)) {
                    int iVarKey = attributeName2VarKey[strColumnName];
                    if (pr != null)
                        pr.SaveVarVal(pdb, iVarKey, strFieldValue, DateTime.Now);
                    else
                        VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, iVarKey, strFieldValue, DateTime.Now));
                }
            }
            // Got all the field values. Set printer configuration through web page.
            if (titleValues != null) {
                string model = null, passwordForWepPage = null;
                bool result = ReadModelPassword(iP_ID, pdb, ref model, ref passwordForWepPage);

                // Web-page configuration is only attempted for models C710 and B6300.
                if (result && (model == "C710" || model == "B6300")) {
                    if (passwordForWepPage != null) {
                        StringBuilder sbCfg = new StringBuilder();
                        // Builds text only for the progress line, for example "NAME=Lobby;
                        // LOCATION=2F; ".
                        foreach (var kv in titleValues) {
                            sbCfg.Append(kv.Key + "=" + kv.Value + "; ");
                        }

                        VelrotroWebPage.WebGetSet webGetSet = null;
                        if (model == "C710")
                            webGetSet = new VelrotroWebPage.C710GeneralPrn2(sPrinterAddress, passwordForWepPage);
                        else if (model == "B6300")
                            webGetSet = new VelrotroWebPage.B6300GeneralPrn2(sPrinterAddress, passwordForWepPage);

                        if (webGetSet != null) {
                            w("<li>Setting " + WebUtility.HtmlEncode(sbCfg.ToString()) + " on " + WebUtility.HtmlEncode(model) + " at " + WebUtility.HtmlEncode(sPrinterAddress) + " ... ");
                            webGetSet.SetByTitle(titleValues);
                            w(" Done.");

                            // After the page is set, each title with a non-zero summary key is
                            // stored for the printer, or as a log entry when no printer object
                            // exists.
                            foreach (var kv in titleValues) {
                                string sTitle = kv.Key;
                                int iSummaryKey = VelrotroWebPage.WebGetSet.TITLE2Key(sTitle);
                                if (iSummaryKey != 0) {
                                    if (pr != null) {
                                        pr.SaveVarVal(pdb, iSummaryKey, kv.Value, DateTime.Now);
                                        // Backward compatibility. Set the database field too.
                                        TryCatch(delegate {
                                            UpdatePrinterDb(pdb, pr, kv.Key, kv.Value);
                                        });
                                    }
                                    else
                                        VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, iSummaryKey, kv.Value, DateTime.Now));
                                }
                            }// foreach
                        }
                    }// if(password!=null)
                }// if(printer C710)
            }// if titleValues != null
        }

        /// <summary>
        /// Only Name, Location and Contact are applied to both the object and the Printer row; any
        /// other title returns unchanged, so only these three names reach the SQL column position.
        /// </summary>
        void UpdatePrinterDb(PsvDatabase pdb, PSVPrinter p, string name, string value) {
            if (name.EqInv("Name"))
                p.Name = value;
            else if (name.EqInv("Location"))
                p.Location = value;
            else if (name.EqInv("Contact"))
                p.Contact = value;
            else
                return;

            pdb.DotSql.Update.Tbl("Printer").Set.Fld(name).EQ.Val(value).Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
        }

        /// <summary>
        /// Returns false when no Printer row has this P_ID; an empty stored password is replaced
        /// with PSVPrinter.DefaultPassword for the ID.
        /// </summary>
        static bool ReadModelPassword(int iP_ID, PsvDatabase pdb, ref string sModel, ref string sPassword) {

            pdb.DotSql.Select.Fld("Model").CM.Fld("Pwd").CM.Fld("MacAddress").From.Tbl("Printer").Where.Fld("P_ID").EQ.Int(iP_ID).GetReader();
            if (!pdb.Read()) {
                return false;
            }
            sModel = pdb.ReadStrN("Model");
            sPassword = pdb.ReadStrN("Pwd");
            if (string.IsNullOrEmpty(sPassword)) {
                string sMac = pdb.ReadStrN("MacAddress");
                sPassword = PSVPrinter.DefaultPassword(iP_ID);
            }
            return true;
        }

        void SavePrinterInGroup(PsvDatabase pdb, int iP_ID, string groupName) {
            // Check printer group exists before adding to that group.
            int iPrinterGroup = 0;

            // An empty group cell falls back to the default group m_iGroup; an unknown name
            // creates a new group.
            if (string.IsNullOrEmpty(groupName))
                iPrinterGroup = m_iGroup;
            else if (!ReadPrinterGroupP_ID(pdb, groupName, ref iPrinterGroup))
                iPrinterGroup = AddPrinterGroup(pdb, groupName);

            // In single-group mode every other membership of the printer is deleted first; with
            // group 0 this removes every membership with a non-zero parent before returning.
            if (PsvConfig.ReadBool(DDK.FISCAL_IMPORT_SINGLE_GROUP)) {
                pdb.DotSql.Delete.Tbl("PrinterGroup")
                .Where.Fld("P_ID").EQ.Int(iP_ID).And.Fld("ParentP_ID").NE.Int(iPrinterGroup).Exec();
            }
            if (iPrinterGroup == 0)
                return;

            int iStatus = 0;
            // An existing DEAD membership is revived to ALIVE; a missing one is inserted as ALIVE;
            // an existing link in any other status is left alone.
            if (pdb.DotSql.Select.Fld("Status").From.Tbl("PrinterGroup").Where.Fld("ParentP_ID").EQ.Val(iPrinterGroup)
                .And.Fld("P_ID").EQ.Val(iP_ID).Read()) {
                iStatus = pdb.ReadInt0("Status");
                if ((int)PSVWebGroupInfo.eGroupStatus.DEAD == iStatus) {
                    pdb.DotSql.Update.Tbl("PrinterGroup").Set
                        .Fld("Status").EQ.Val((int)PSVWebGroupInfo.eGroupStatus.ALIVE).CM
                        .Fld("LastUpdate").EQ.Val(DateTime.Now).Where.Fld("ParentP_ID").EQ.Val(iPrinterGroup)
                        .And.Fld("P_ID").EQ.Val(iP_ID).Exec();
                }
            }
            else {
                pdb.DotSql.Insert.Tbl("PrinterGroup").LP.Fld("ParentP_ID").CM.Fld("P_ID").CM.Fld("LastUpdate").CM.Fld("Status").RP.Values
                    .LP.Val(iPrinterGroup).CM.Val(iP_ID).CM.Val(DateTime.Now).CM.Val((int)PSVWebGroupInfo.eGroupStatus.ALIVE).RP.Exec();
            }
        }

        static int AddPrinterGroup(PsvDatabase pdb, string groupName) {
            // Groups are rows in the Printer table with Type Group, taking the next free P_ID.
            int iPrinterGroup = pdb.GetNextID("Printer", "P_ID");
            pdb.DotSql.Insert.Tbl("Printer").LP.Fld("P_ID").CM.Fld("Type").CM.Fld("Name").CM.Fld("LastUpdate").RP
                .Values.LP.Val(iPrinterGroup).CM.Val((int)PSVPrinter.Types.Group).CM.Val(groupName).CM.Val(DateTime.Now).RP.Exec();
            return iPrinterGroup;
        }
        /// <summary>
        /// Matches only group rows with a null or zero RS_ID and a null or ALIVE status; on a match
        /// the found P_ID is written to iPrinterGroup.
        /// </summary>
        static bool ReadPrinterGroupP_ID(PsvDatabase pdb, string name, ref int iPrinterGroup) {
            bool result = pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where.Fld("Name").EQ.Val(name)
                .And.Fld("Type").EQ.Val((int)PSVPrinter.Types.Group)
                .And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP
                .And.LP.Fld("Status").Is.Null.Or.Fld("Status").EQ.Val((int)PSVWebGroupInfo.eGroupStatus.ALIVE).RP
                .Read();
            if (result) iPrinterGroup = pdb.ReadInt0("P_ID");
            return result;
        }
        #endregion

        /// <summary>
        /// Returns errors for unresolvable addresses; the list is empty when no import is required.
        /// </summary>
        public List<string> ImportSubnetsAndPrepareAddressesForDiscovery() {
            List<string> lstrErrors = new List<string>();

            if (!m_bImportRequired) {
                return lstrErrors;
            }
            // Recreated on each call, so only the latest import's rows are available to
            // UpdateAttributes.
            dAddress2Community = new Dictionary<string, string>();
            dAddress2Data = new Dictionary<string, List<string>>();

            int iAddressLineCount = 0;
            ParseImportFile();

            // Saves the header names as user attributes before any row is processed.
            SynchronizeAttributes(); // Get all user-specific attributes to user attribute table.

            List<int> lSubnetAttributesToShow = null;
            int iColumnIndexForSubnet = -1;

            foreach (List<string> lRowCellsFromFile in m_lTable) {
                iAddressLineCount++;
                // The first line of the csv file is the header line. Stores the index for subnet attribute which is used in other places.
                if (iAddressLineCount == 1) {
                    const string IP_RANGE = "IP range";
                    m_iColumnIndexForGroupAttr = lRowCellsFromFile.IndexOf(GROUP_ATTR);
                    m_iColumnIndexForStatusAttr = lRowCellsFromFile.IndexOf(STATUS_ATTR);

                    // The subnet table lists every header column except the "IP range" one.
                    iColumnIndexForSubnet = lRowCellsFromFile.IndexOf(IP_RANGE);
                    if (iColumnIndexForSubnet >= 0) {
                        lSubnetAttributesToShow = new List<int>();
                        // Write subnet title
                        w("<table border=0 cellspacing=1 cellpadding=1 bgcolor=silver>" +
                            "<tr bgcolor='#f0f0f0'><td>Subnet ID</td><td>From Address</td><td>To Address</td><td>Group Name</td>");
                        for (int iColumn = 0; iColumn < lRowCellsFromFile.Count; iColumn++) {
                            string strColumnName = lRowCellsFromFile[iColumn];
                            if (!strColumnName.ContainsInv(IP_RANGE)) {
                                lSubnetAttributesToShow.Add(iColumn);
                                w("<td>" + WebUtility.HtmlEncode(strColumnName) + "</td>");
                            }
                        }
                        w("</tr>");
                    }
                    continue;  // The first line does not hold any data, simply title.
                }
                if (lRowCellsFromFile.Count == 0) // Empty line
                    continue;

                // This is subnet row
                if (iColumnIndexForSubnet >= 0 && lRowCellsFromFile.Count > iColumnIndexForSubnet && !string.IsNullOrEmpty(lRowCellsFromFile[iColumnIndexForSubnet])) {
                    string strGroupName;
                    PSVSubnet sn = ProcessSubnetRow(lRowCellsFromFile, iColumnIndexForSubnet, out strGroupName);
                    // Subnet rows that fail to parse or save are skipped without an error entry.
                    if (sn == null)
                        continue;

                    ShowAddedSubnet(sn, strGroupName, lRowCellsFromFile, lSubnetAttributesToShow);
                } else {    // This is printer row
                    string sFirstColumn = lRowCellsFromFile[0]; // First column of csv file is Address

                    if (skipKnownAddresses == true && d.GetPrinterByAddress(sFirstColumn) != null) {    // skipKnownAddresses can be configured by hand or by csv import.
                        TraceUtil.InstanceLogTrace("Import skipping known address: " + sFirstColumn);
                        w("<li>Skipping known address: " + WebUtility.HtmlEncode(sFirstColumn));
                        continue;
                    }

                    string strStatus = string.Empty;
                    // The status cell is read only when the header had a [STATE] column and the
                    // row reaches it.
                    if (-1 != m_iColumnIndexForStatusAttr && lRowCellsFromFile.Count > m_iColumnIndexForStatusAttr)
                        strStatus = lRowCellsFromFile[m_iColumnIndexForStatusAttr];

                    string address = sFirstColumn;
                    dAddress2Data[sFirstColumn] = lRowCellsFromFile;

                    if (!Engine.IsIPFormated(sFirstColumn)) {
                        address = Engine.DNS2IPaddress(sFirstColumn);
                        if (address == null) {
                            lstrErrors.Add("Invalid Address: " + sFirstColumn + " at line " + iAddressLineCount);
                            continue;
                        }
                    }
                    // The row is kept under both the written name and the resolved IP so either
                    // lookup in UpdateAttributes finds it.
                    if (sFirstColumn != address) {
                        dAddress2Data[address] = lRowCellsFromFile;
                    }
                    // A non-empty status other than "Active" (any case) updates existing printers
                    // instead of queueing the address for discovery.
                    if (!string.IsNullOrEmpty(strStatus) && string.Compare(strStatus, "Active", StringComparison.InvariantCultureIgnoreCase) != 0) {
                        ModifyPrinterStatus(address, strStatus);
                    } else {
                        dAddress2Community[address] = PsvConfig.SnmpGetCommunity;
                    }
                }
            }

            if (iColumnIndexForSubnet >= 0) {
                w("</table><p><a href='Discovery.aspx'>Discovery</a><br/>");
            }
            return lstrErrors;
        }

        void ShowAddedSubnet(PSVSubnet sn, string strGroupName, List<string> lAttributes, List<int> lSubnetAttributesToShow) {
            w("<tr bgcolor=white><td>" + sn.iSubnetID + "</td><td>" + WebUtility.HtmlEncode(sn.sAddress) + "</td><td>" + WebUtility.HtmlEncode(sn.sAddress2)
                + "</td><td>" + WebUtility.HtmlEncode(strGroupName) + "</td>");
            foreach (int iColumn in lSubnetAttributesToShow) {
                // Cells missing from a short row are shown blank.
                w("<td>" + WebUtility.HtmlEncode(iColumn < lAttributes.Count ? lAttributes[iColumn] : string.Empty) + "</td>");
            }
            w("</tr>");
        }

        /// <summary>
        /// iGroupName is the index of the "IP range" column; its cell serves as both range and
        /// group name.
        /// </summary>
        PSVSubnet ProcessSubnetRow(List<string> lRowCells, int iGroupName, out string strGroupName) {
            strGroupName = iGroupName != -1 && lRowCells.Count > iGroupName ? lRowCells[iGroupName] : string.Empty;
            if (string.IsNullOrEmpty(strGroupName))
                return null;

            try {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase()) {
                    Dictionary<string, int> attributeName2VarKey = PSVVarKey.GetAttrNames2Key();

                    var t = m_lTable[0];

                    // First check the subnet range and add subnet.
                    string sFrom, sTo;
                    string[] arr = strGroupName.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    if (arr.Length < 2)
                        return null;

                    sFrom = arr[0];
                    sTo = (sFrom.Substring(0, sFrom.LastIndexOf('.') + 1)) + arr[1];
                    if (!Engine.IsIPFormated(sFrom) || !Engine.IsIPFormated(sTo))
                        return null;

                    // A returned ID of 0 means the subnet was not added, and the row is dropped.
                    int sn_id = Database.Tables.Subnet.AddSubnet(pdb, string.Empty, "2217", sFrom, sTo);
                    if (sn_id == 0)
                        return null;

                    PSVSubnet sn = new PSVSubnet();
                    sn.iSubnetID = sn_id;
                    sn.sAddress = sFrom;
                    sn.sAddress2 = sTo;
                    sn.sProtocol = "2217";

                    // Then add group and attributes.
                    int iGroupID = -1;
                    if (!string.IsNullOrEmpty(strGroupName)) {
                        // The group is named after the range text and linked to the new subnet.
                        iGroupID = Database.Tables.PrinterGroup.AddPrinterGroup(pdb, strGroupName, string.Empty, string.Empty, string.Empty, string.Empty);
                        Database.Tables.Subnet.UpdateSubnetGroup(pdb, sn_id, iGroupID);
                    }

                    if (iGroupID == -1)
                        return sn;

                    sn.iGroupID = iGroupID;
                    // Writes the row's remaining columns as attributes of the group rather than of
                    // a printer.
                    UpdateAttributes(pdb, iGroupID, string.Empty, lRowCells, false);
                    return sn;
                }
            } catch (Exception x) {
                w("Error: " + WebUtility.HtmlEncode(x.Message));
                Engine.LogError(x);
                return null;
            }
        }

        /// <summary>
        /// Built on first access and then kept for the life of the process.
        /// </summary>
        static Dictionary<string, int> dPreDefinedUserAttr2Key = null;

        public static Dictionary<string, int> PreDefinedUserAttr2Key {
            get {
                if (dPreDefinedUserAttr2Key == null) {
                    LoadPredefinedUserAttributes();
                }
                return dPreDefinedUserAttr2Key;
            }
        }

        /// <summary>
        /// Maps the display name of each type-7 subkey of item 3251, in the current language, to
        /// its key, so header names must use that language to match.
        /// </summary>
        static void LoadPredefinedUserAttributes() {
            dPreDefinedUserAttr2Key = new Dictionary<string, int>();

            const int ITEM_ID = 3251;
            KeyElement ke = PsvConfig.datadict.GetKey(ITEM_ID);

            int iLanguageID = PsvConfig.GetLanguageId();
            foreach (KeyElement subKey in ke.alSubkeys) {
                if (subKey.iType == 7) {
                    dPreDefinedUserAttr2Key[PsvConfig.StringName(subKey.iKey, iLanguageID)] = subKey.iKey;
                }
            }
        }

        /// <summary>
        /// Device must have previous status existed already
        /// </summary>
        void ModifyPrinterStatus(string sIpAddress, string sStatus) {
            // "INACTIVE" and "DISABLED" are matched in any case; any other value sets status 0.
            int iStatus = 0;
            if (sStatus.ToUpper() == "INACTIVE")
                iStatus = (int)WQID.STATUS_INACTIVE;
            if (sStatus.ToUpper() == "DISABLED")
                iStatus = (int)WQID.STATUS_DISABLED;

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase()) {
                // Updates every Printer row with this address and a null or zero RS_ID; no row is
                // inserted when none matches.
                pdb.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Val(iStatus).CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                    .Where.Fld("Address").EQ.Val(sIpAddress).And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP.Exec();
            }
        }

        void SynchronizeAttributes() {
            PSVVarKey.SaveUserAttributes(m_lTable[0]);
        }

        /// <summary>
        /// Alternative to GetFileContent when the caller already holds the text.
        /// </summary>
        public void SetFileContent(string strFileContent) {
            m_strFileContent = strFileContent;
        }

        /// <summary>
        /// An unknown encoding name falls back to UTF-8; disposing the reader also closes
        /// m_objFileStream.
        /// </summary>
        public string GetFileContent() {
            Encoding enc;
            try {
                enc = Encoding.GetEncoding(m_strFileFormat);
            } catch {
                enc = Encoding.GetEncoding(UTF);
            }
            using (StreamReader sr = new StreamReader(m_objFileStream, enc)) {
                m_strFileContent = sr.ReadToEnd();
            }
            return m_strFileContent;
        }

        Stream m_objFileStream;
        /// <summary>
        /// Resolved IP to SNMP community for the addresses to discover.
        /// </summary>
        public Dictionary<string, string> dAddress2Community;
        /// <summary>
        /// Keyed by both the written address and its resolved IP, each pointing to the same row.
        /// </summary>
        public Dictionary<string, List<string>> dAddress2Data;

        const string STATUS_ATTR = "[STATE]";
        /// <summary>
        /// Matched by substring through ContainsInv in UpdateAttributes, but by exact name when
        /// locating the header column.
        /// </summary>
        const string IP_RANGE = "IP range";
    }
}
