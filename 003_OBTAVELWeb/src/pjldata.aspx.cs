/*
 * Receives printer data from an agent over HTTP and stores it against a printer record. Page_Load
 * picks the path: a MsgNum query sends the request to AssistantData, which reads values from query
 * parameters and a PJL status string; mode "parsexml" reads an XML document from the xmldata
 * field; mode "commands" returns the PJL command block the agent is asked to run. Both data paths
 * fill the shared dNewData map of numeric keys to values and then call UpdateDB, which checks
 * required keys, saves through Printer.SavePrinter and runs a cleanup when the reported agent
 * version changes. sAddress is set in Page_Load before either data path runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PSVCore;
using System.Data;
using System.Xml;
using System.Text;
using OBTAVEL.Common;
using OBTAVEL.DataDict;

using OBTAVEL.Common.Database.Tables;

namespace OBTAVEL.Web
{
    public partial class PJLdata : PageBase4
    {

        /// <summary>
        /// Agent address for this request, taken from the address field or, when that is empty,
        /// from GetAgentAddress; UpdateDB refuses to save without it.
        /// </summary>
        string sAddress;
        bool bDebug;
        /// <summary>
        /// Numeric data key to value, built by ParseXML or AssistantData and passed whole to
        /// Printer.SavePrinter; a later write to the same key replaces the earlier value.
        /// </summary>
        Dictionary<int, string> dNewData;
        /// <summary>
        /// Set only in UpdateDB's catch block, so AssistantData can leave out its closing "OK"
        /// reply.
        /// </summary>
        bool bUpdateFailed;

        //parameters conveyed in page
        //['id','admin','staffid','address','ModeCode','TrayPath','Model','SerialNumber','JobLogCode','UsageReportText','InfoStatus','PortType','Version','Type','SiteGUID']


        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The query value "Test" is checked before any other work, separately from the "test"
            // mode read below through RequestStr.
            if (q("mode") == "Test")
            {
                w("OK");
                return;
            }

            sAddress = RequestStr("address");
            //mode given by HTTP is used to determine which format is used for transfer PJL data.
            //old mode sends all PJL data in another format which is been replaced by assistantNet->pjldata.  xml doc passing via post was choosen.
            //again, new data in xml format by post has a limitation by about 512k.

            if (sAddress == "")
            {
                sAddress = GetAgentAddress();
            }

            // A non-empty MsgNum query is handled completely by AssistantData, and the mode value
            // below is not read for that request.
            string sMsgNum = q("MsgNum");
            if (!string.IsNullOrEmpty(sMsgNum))
            {
                // The raw body is read only for the debug line; AssistantData takes its values
                // from query parameters.
                string sXMLData = PostedData();
                wd("Address: " + sAddress + "\r\nData: " + sXMLData);
                AssistantData();
                return;
            }

            // Any non-empty debug value turns on wd output and the key dump at the end of
            // ParseXML.
            bDebug = (RequestStr("debug") != "");
            string sMode = RequestStr("mode");
            // Mode values are compared exactly, so a value matching none of the branches leaves
            // the response empty.
            if (sMode == "commands")
            {
                string sAssistantData = "mode: " + RequestStr("mode");
                // The trace name is a timestamp of the form yyyyMMdd_HHmmss, an underscore, the
                // address and ".txt"; SaveTraceFile skips the write if the address holds
                // characters not allowed in file names.
                SaveTraceFile("pjldata/tracexml/", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + sAddress + ".txt", ref sAssistantData);
                w(PJLcommands());
                return;
            }
            if (sMode == "test")
            {
                TestData();
                return;
            }
            if (sMode == "parsexml")
            {
                // UpdateDB runs only after a successful parse; ParseXML has already written any
                // error reply.
                bool res = ParseXML();
                if (res == false) return;
                UpdateDB();
            }

        }

        /// <summary>
        /// Writes nothing unless bDebug is set, and puts a line break before each message.
        /// </summary>
        public void wd(string s)
        {
            if (bDebug) w("<br>" + s);
        }

        /// <summary>
        /// Writes sText to a file inside an existing site folder and returns true; returns false
        /// without writing when the folder does not exist or the name is empty or has characters
        /// invalid in file names, and returns false after reporting through wd on any I/O error.
        /// sText is only read despite being passed by ref.
        /// </summary>
        public bool SaveTraceFile(string sFolder, string sFilename, ref string sText)
        {
            try
            {
                string sServerFolder = Server.MapPath(sFolder);
                if (!System.IO.Directory.Exists(sServerFolder))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(sFilename) || sFilename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
                // An existing file of the same name is overwritten, so two traces from one address
                // within the same second keep only the later one.
                System.IO.StreamWriter sw = new System.IO.StreamWriter(sServerFolder + sFilename);
                sw.Write(sText);
                sw.Close();
                return true;
            }
            catch (Exception ex)
            {
                wd("Trace Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the command block as one string: fixed INFO and dump lines, then one DINQUIRE
        /// line per data-dictionary key, with the same escape text at the start and end.
        /// </summary>
        public string PJLcommands()
        {
            StringBuilder sb = new StringBuilder();
            // In C# "\\" is one backslash, so the string holds a backslash followed by the
            // characters 1B, not an escape byte.
            sb.Append("\\1B%-12345X@PJL\r\n");
            sb.Append("@PJL INFO ID\r\n");
            sb.Append("@PJL INFO ID\r\n");
            sb.Append("@PJL INFO STATUS\r\n");
            sb.Append("@PJL INFO CONFIG\r\n");
            sb.Append("@PJL INFO OKIREVISION FW\r\n");
            sb.Append("@PJL INFO OKIREVISION ENG\r\n");
            sb.Append("@PJL INFO OKIREVISION PS\r\n");
            sb.Append("@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H0000002A SIZE=H00000020 TYPE=ASCIISHORT\r\n");
            // Lines follow the dictionary's key order; keys starting with "_" and keys containing
            // OKIREVISION are left out, the latter being requested by the INFO lines above.
            foreach (string s in DataDict.dPJL2Keys.Keys)
            {
                if (s.Substring(0, 1) != "_" && s.IndexOf("OKIREVISION") < 0)
                {
                    sb.Append("@PJL DINQUIRE " + s + "\r\n");
                }
            }
            sb.Append("\\1B%-12345X");
            return sb.ToString();
        }

        /// <summary>
        /// The "test" mode writes nothing, since this method has no body.
        /// </summary>
        public void TestData()
        {

        }


        /// <summary>
        /// Reads the xmldata field, saves it as a trace and fills dNewData from var, status and
        /// system elements. Returns false with no reply when the field is empty, or after writing
        /// ERROR_XML when it is not well-formed XML.
        /// </summary>
        bool ParseXML()
        {
            string sXML = RequestStr("xmldata");
            if (string.IsNullOrEmpty(sXML)) return false;
            SaveTraceFile("pjldata/tracexml/", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + sAddress + ".xml", ref sXML);

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // document.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(sXML.Trim());
            }
            catch
            {
                w("ERROR_XML");
                return false;
            }

            dNewData = new Dictionary<int, string>();

            // Each var name maps through dPJL2Keys to one or more numeric keys, all given the same
            // value; a name repeated later overwrites the earlier value, and unknown names only
            // show in debug output.
            foreach (XmlElement xmlVar in xmlDoc.SelectNodes("//var"))
            {
                string s = xmlVar.GetAttribute("name");
                string v = xmlVar.GetAttribute("value");

                if (DataDict.dPJL2Keys.ContainsKey(s))
                {
                    foreach (int k in DataDict.dPJL2Keys[s])
                    {
                        dNewData[k] = v;
                    }
                }
                else
                {
                    wd(("Unknown PJL: " + s));
                }
            }

            // Status texts are keyed by code; code 10001 discards everything collected before it,
            // and texts containing ARRIVE are dropped. Example: codes 10023, 10001, 10023 in that
            // order leave entries for 10001 and the second 10023.
            Dictionary<string, string> dStatus = new Dictionary<string, string>();
            foreach (XmlElement xmlStatus in xmlDoc.SelectNodes("//status"))
            {
                string s = xmlStatus.GetAttribute("code");
                if (s == "10001") dStatus = new Dictionary<string, string>();
                string v = xmlStatus.GetAttribute("text");
                if (v.IndexOf("ARRIVE") < 0) dStatus[s] = v;
            }
            StringBuilder sbError = new StringBuilder();
            StringBuilder sbStatus = new StringBuilder();
            int n = 0;
            // Builds a comma list of codes and a matching list of texts; commas inside a text
            // become spaces so both lists keep one item per status, e.g. text "A,B" is stored as
            // "A B".
            foreach (KeyValuePair<string, string> kvp in dStatus)
            {
                if (n > 0)
                {
                    sbError.Append(",");
                    sbStatus.Append(",");
                }
                sbError.Append(kvp.Key);
                sbStatus.Append(kvp.Value.Replace(",", " "));
                n++;
            }

            // These three keys are written even when no status survived, holding empty strings;
            // key 125 is the text list with ", " between items.
            dNewData[1321] = sbError.ToString();
            dNewData[1322] = sbStatus.ToString();
            dNewData[125] = sbStatus.ToString().Replace(",", ", ");

            // Each system element is optional; a missing one leaves its key out of dNewData rather
            // than empty.
            XmlNode xNode;
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"port.address\"]");
            if (xNode != null)
                dNewData[3016] = (((XmlElement)xNode).GetAttribute("value"));
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"datetime.local\"]");
            if (xNode != null)
                dNewData[3018] = (((XmlElement)xNode).GetAttribute("value"));
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"agent.version\"]");
            if (xNode != null)
                dNewData[3019] = (((XmlElement)xNode).GetAttribute("value"));
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"site.guid\"]");
            if (xNode != null)
                dNewData[3021] = (((XmlElement)xNode).GetAttribute("value"));
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"windows.username\"]");
            if (xNode != null)
                dNewData[422] = (((XmlElement)xNode).GetAttribute("value"));
            xNode = xmlDoc.SelectSingleNode("//system[@name=\"windows.userdomain\"]");
            if (xNode != null)
                dNewData[123] = (((XmlElement)xNode).GetAttribute("value"));

            if (bDebug)
            {
                w("<hr>");
                foreach (KeyValuePair<int, string> kvp in dNewData)
                {
                    // Values are HTML-encoded because the dump is written into the page.
                    w("<li>" + kvp.Key + " = " + HttpUtility.HtmlEncode(kvp.Value));
                }
            }
            return true;
        }

        /// <summary>
        /// Requires key 194 (model), a non-empty sAddress and key 2640 (serial number), writing an
        /// error and returning otherwise, then saves dNewData through Printer.SavePrinter. If a
        /// printer comes back and key 3019 differs from the version returned in sAgentVersion,
        /// AssistantCleanup runs with the same key dictionary and the printer's values are
        /// reloaded.
        /// </summary>
        public void UpdateDB()
        {
            string sAgentVersion = String.Empty;

            if (dNewData.ContainsKey(194) == false)
            {
                w(("Error: Model missing"));
                return;
            }
            if (sAddress == null || ("" == sAddress))
            {
                w(("Error: Address missing"));
                return;
            }
            const int intSNKey = 2640;
            if (dNewData.ContainsKey(intSNKey) == false)
            {
                w(("Error: Serial number missing"));
                return;
            }

            try
            {
                string sComputerName = FormatAddress(sAddress);
                wd(("Address: " + sComputerName));

                // A ComputerName query replaces the formatted address as the name passed to
                // SavePrinter and is also stored under key 3868.
                string sMyComputerName = q("ComputerName");
                if (!string.IsNullOrEmpty(sMyComputerName))
                {
                    sComputerName = sMyComputerName;
                    dNewData[3868] = sMyComputerName;
                }

                // The database handle is disposed when the using block ends, including when
                // SavePrinter throws.
                using (var pdb = EditionOption.Current.GetPsvDatabase())
                {
                    string sModel = dNewData[194];
                    string sSerialNumber = dNewData[intSNKey];
                    // Key 3016 comes from port.address in the XML path and from PortType in the
                    // MsgNum path; an absent key passes an empty string.
                    string sIPAddress = dNewData.ContainsKey(3016) ? dNewData[3016] : string.Empty;

                    PSVPrinter psvPrinter = null;
                    int intPID = 0;

                    // psvPrinter, intPID and sAgentVersion are passed by ref and may be set by the
                    // call; sAgentVersion starts empty and is compared with key 3019 afterward.
                    Printer.SavePrinter(pdb, AssistantFolderPath, sComputerName,
                       sIPAddress, sModel, sSerialNumber, AgentSource.PJL.ToString(), string.Empty,
                       string.Empty, string.Empty, string.Empty,
                       default(int?), (int)EnumClientType.Unknown, dNewData, true, ref psvPrinter, ref intPID, ref sAgentVersion);

                    if (psvPrinter != null)
                    {
                        // An empty or absent 3019 skips the cleanup, whatever version came back
                        // from SavePrinter.
                        string sNewAgentVersion = dNewData != null && dNewData.ContainsKey(3019) ? dNewData[3019] : string.Empty;

                        if (!string.IsNullOrEmpty(sNewAgentVersion))
                        {
                            if (sAgentVersion != sNewAgentVersion)
                            {
                                AssistantCleanup.Cleanup(pdb, psvPrinter.P_ID, DataDict.dPJL2Keys);

                                psvPrinter.ReloadVarVal();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and written into the response rather than rethrown; the
                // flag lets AssistantData skip its "OK".
                bUpdateFailed = true;
                TraceUtil.InstanceLogTrace("<p>Error Updating DB: " + ex.Message + "<br>" + ex.StackTrace);

                w("<p>Error Updating DB: " + ex.Message + "<br>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the request body into a byte array sized from the stream length and decodes it as
        /// ASCII, where bytes above 127 become "?".
        /// </summary>
        public string PostedData()
        {
            System.IO.Stream sPostedData = Request.InputStream;
            int clength = Convert.ToInt32(sPostedData.Length);
            byte[] sFormData = new byte[clength];
            sPostedData.Read(sFormData, 0, clength);
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetString(sFormData);
        }

        /// <summary>
        /// Returns the query value or throws when it is missing or empty; in AssistantData the
        /// exception ends up in its catch block and is reported through wError.
        /// </summary>
        private string QVal(string sName)
        {
            string s = q(sName);
            if (string.IsNullOrEmpty(s))
                throw new Exception(sName + " missing");

            return s;
        }

        /// <summary>
        /// Returns one more than the largest value in the column, or 1 when no row is read; table
        /// and column names are bracket-quoted with "]" doubled.
        /// </summary>
        private int GetNextId(PsvDatabase pdb, string sTable, string sKey)
        {
            pdb.GetReader("select max([" + sKey.Replace("]", "]]") + "]) as [MaxKey] from [" + sTable.Replace("]", "]]") + "]");
            if (!pdb.Read())
                return 1;
            return pdb.ReadInt0("MaxKey") + 1;

        }

        /// <summary>
        /// Handles the MsgNum request: ID, PRINTERSERIALNUMBER, PortType, Version and SiteGUID must
        /// be present, other values come from the query parameters named in Assistant.VarList, the
        /// PJL status string is parsed into status keys, and UpdateDB saves the result. "OK" is
        /// written only when UpdateDB did not fail.
        /// </summary>
        private void AssistantData()
        {
            TraceUtil.InstanceLogTrace("\r\n ############################ ");
            try
            {
                string idRaw = QVal("ID");
                string sPrinterSerialNumber = QVal("PRINTERSERIALNUMBER");
                string sPortType = QVal("PortType");
                string sVersion = QVal("Version");

                dNewData = new Dictionary<int, string>();
                dNewData[3016] = sPortType;
                dNewData[3019] = sVersion;

                string sSiteGUID = QVal("SiteGUID");
                dNewData[3021] = sSiteGUID;

                // Every listed variable whose pjl name gives a non-null query value is stored; key
                // 3424 is skipped here because it is built from UsageReport below, and key 194 has
                // the prefix shown removed.
                foreach (Assistant.Var vAssistantKey in Assistant.VarList)
                {
                    string vVal = null;
                    if (vAssistantKey.pjl != null)
                        vVal = q(vAssistantKey.pjl);
                    if (vVal != null)
                    {
                        if (vAssistantKey.key != 3424)
                        {
                            if (vAssistantKey.key == 194)
                                vVal = vVal.Replace("OKI ", "");
                            dNewData[vAssistantKey.key] = vVal;
                            TraceUtil.InstanceLogTrace("" + vAssistantKey.key + " : " + vVal);
                        }
                    }
                }

                //"UsageReport" is used instead of "JobLogCode" to designate a status of Assistant.aspx  
                string sUsageReport = q("UsageReport");
                if (!String.IsNullOrEmpty(sUsageReport))
                {
                    // Key 3424 holds a PJL read line, the report text, a form feed and CRLF; key
                    // 4471 is set to "ON" together with it.
                    dNewData[3424] = "@PJL OKIRESOURCEREAD LOCATION=\"PrintStatistic:getStatisticInfo\"" + "\r\n" + sUsageReport + "\f" + "\r\n";
                    dNewData[4471] = "ON";
                }

                // order of import on var list from INFO STATUS
                //	ONLINE=NO|TEXT= =OFFLINE BY PANEL STATE||||||
                //	JAM=0001|15|PAPER JAM|P|M|19|
                //	ERROR=10016|2|PRINTER NOT READY|2|1|26|
                //	OPTION=1|1|MP TRAY ERROR (PAPER LENGTH SENSOR NG)|P|16|27|

                string sInfoStatus = q("INFOOKISTATUS");
                // The first non-empty of INFOOKISTATUS, INFOSTATUS and STATUS is used.
                if (string.IsNullOrEmpty(sInfoStatus))
                {
                    sInfoStatus = q("INFOSTATUS");
                }
                if (string.IsNullOrEmpty(sInfoStatus))
                {
                    sInfoStatus = q("STATUS");
                }
                if (!string.IsNullOrEmpty(sInfoStatus))
                {
                    TraceUtil.InstanceLogTrace("Status: " + sInfoStatus);
                    Dictionary<string, string> statusPairs;
                    // The not-responding marker is mapped by hand rather than passed to PJLParser.
                    if (sInfoStatus == "DISPLAY=NOTRESPONDING")
                        statusPairs = new Dictionary<string, string>() { { "DISPLAY", "NOTRESPONDING" } };
                    else
                        statusPairs = PJLParser.ParsePJL(sInfoStatus);

                    // When PJLParser returns null, the raw status string goes to key 125
                    // unchanged.
                    if (statusPairs != null)
                    {
                        if (statusPairs.ContainsKey("ONLINE"))
                        {
                            dNewData[124] = statusPairs["ONLINE"];
                        }
                        string sCode = string.Empty;
                        // Codes are combined as CODE, then CODE2 after a comma, then each
                        // pipe-separated piece under the empty key that is not already a
                        // substring. Example: CODE "10016" with pieces "10016|26" gives
                        // "10016,26".
                        if (statusPairs.ContainsKey("CODE"))
                        {
                            sCode = statusPairs["CODE"];
                        }
                        if (statusPairs.ContainsKey("CODE2"))
                        {
                            sCode += string.IsNullOrEmpty(sCode) ? statusPairs["CODE2"] : "," + statusPairs["CODE2"];
                        }
                        if (statusPairs.ContainsKey(""))
                        {
                            //Exception parsing RC-Text: "F176|3568|9999|9998|9997|9996|9995|99"
                            foreach (string s in statusPairs[""].Split('|'))
                            {
                                if (sCode.IndexOf(s) < 0)
                                {
                                    sCode = sCode + "," + s;
                                }
                            }
                        }
                        string sLine1 = null;
                        if (statusPairs.ContainsKey("DISPLAY"))
                        {
                            sLine1 = statusPairs["DISPLAY"];
                            //if agent can not communicate with printer
                            if (sLine1 == "NOTRESPONDING")
                            {
                                // Not responding overrides any collected code with -27 and sets
                                // the display text.
                                sCode = "-27";
                                sLine1 = "Not Responding";
                            }
                            // Key 125 gets only DISPLAY; DISPLAY2 is appended afterward, so it
                            // reaches key 1322 but not 125.
                            dNewData[125] = sLine1;
                        }
                        if (statusPairs.ContainsKey("DISPLAY2"))
                        {
                            sLine1 += string.IsNullOrEmpty(sLine1) ? statusPairs["DISPLAY2"] : "," + statusPairs["DISPLAY2"];
                        }
                        if (!string.IsNullOrEmpty(sCode))
                        {
                            dNewData[1321] = sCode;
                        }
                        if (!string.IsNullOrEmpty(sLine1))
                        {
                            // The text "DATA ARRIVE" is removed before the line is stored under
                            // key 1322.
                            if (sLine1.IndexOf("DATA ARRIVE") >= 0)
                                sLine1 = sLine1.Replace("DATA ARRIVE", "");
                            dNewData[1322] = sLine1;
                        }
                    }
                    else
                    {
                        dNewData[125] = sInfoStatus;
                    }

                }

                TraceUtil.InstanceLogTrace("\r\n ---- Load Data ---- ");

                TraceUtil.InstanceLogTrace("\r\n ---- UPDATE DB ---- ");
                UpdateDB();
                // UpdateDB has already written its error, so no "OK" follows it.
                if (bUpdateFailed) return;

                TraceUtil.InstanceLogTrace("\r\n --- Done. ---- ");

                w("OK");
            }
            catch (Exception ex)
            {
                // bDebug is set before wError so that any wd output from here on appears in the
                // response.
                bDebug = true;
                wError(ex);
            }
        }
    }
}
