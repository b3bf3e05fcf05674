/*
 * Reads and writes printer settings held in dSelected, a map from data-dictionary key numbers to
 * string values. Values enter dSelected from posted form fields named key followed by a number
 * (Request2Selected) or from SNMP GET replies (SNMP2Selected). PaperSource renders those values as
 * select lists and pushes them back to the printer by SNMP SET, checking each one with a
 * read-back. SetEnvir must be called first, because every output and dictionary lookup goes
 * through the Request, Response and DataDict it stores. The shared snmpu helper is created on
 * first SNMP use and disposed at the end of each SNMP pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

using System.Data;
using System.Text;

using OBTAVEL.DataDict;
using OBTAVEL.Common;
using PSVDB = OBTAVEL.Common.PSVDB;

namespace OBTAVEL.Web
{
public class ConfigX
{
    /// <summary>
    /// Selected values keyed by data-dictionary key number; a null value marks a key the printer
    /// answered without returning a value.
    /// </summary>
    public Dictionary<int, string> dSelected = new Dictionary<int, string>();
    protected HttpRequest Request;
    protected HttpResponse Response;
    protected DataDictReader DataDict;
    protected int iLanguageId = PsvConfig.GetLanguageId();
    /// <summary>
    /// Created on first SNMP use and disposed at the end of SNMP2Selected and ApplySelected.
    /// </summary>
    private SnmpUtil snmpu;
    /// <summary>
    /// When set, extra progress and diagnostic lines are written into the page.
    /// </summary>
    protected bool bDebug;

    /// <summary>
    /// Must run before any other member, since all output and dictionary lookups use these
    /// references.
    /// </summary>
    public void SetEnvir(HttpRequest Request, HttpResponse Response, DataDictReader DataDict)
    {
        this.Request = Request;
        this.Response = Response;
        this.DataDict = DataDict;
    }

    protected void w(string s)
    {
        Response.Write(s);
    }

    /// <summary>
    /// Pads the text with a leading space and a CRLF and then flushes, so progress lines reach the
    /// browser while slow SNMP work is still running.
    /// </summary>
    protected void wf(string s)
    {
        w(" " + s + "\r\n");
        Response.Flush();
    }

    public void wtd(string s)
    {
        w("<td>" + s + "</td>");
    }

    /// <summary>
    /// Returns an empty string instead of null when the parameter is absent, so callers can compare
    /// or concatenate without null checks.
    /// </summary>
    protected string RequestStr(string sName)
    {
        if (Request[sName] == null)
            return "";
        else
            return Request[sName].ToString();
    }

    /// <summary>
    /// For all form elements called key[iKey], copy their values into dSelected[iKey]
    /// </summary>
    public void Request2Selected()
    {
        // Only non-blank fields whose name is "key" followed by an integer are taken. For example,
        // key160 = " A4 " sets dSelected[160] = "A4", while an empty key160 or a field named keyX
        // is ignored, so a blank choice leaves any earlier value untouched.
        foreach(string sName in Request.Form.Keys)
        {
            string sValue = Request.Form[sName].Trim();
            int iKey;
            if (sValue != "" && sName.Length > 3 && sName.Substring(0, 3) == "key" && int.TryParse(sName.Substring(3), out iKey))
            {
                KeyElement key = DataDict.GetKey(iKey);
                if (bDebug)
                {
                    w("<li>" + iKey + " " + key.sOID + " = " + HttpUtility.HtmlEncode(sValue));
                }
                dSelected[iKey] = sValue;
            }
        }
    }

    /// <summary>
    /// Sends a GET for every listed key that has an OID, then drains the reply queue in up to ten
    /// rounds. It sleeps one second between rounds while fewer replies than distinct OIDs have been
    /// matched, so the caller can wait about ten seconds in the worst case.
    /// </summary>
    public void SNMP2Selected(PSVPrinter p, List<int> liKeys)
    {
        if (snmpu == null)
        {
            snmpu = new SnmpUtil(0);
            if (bDebug)
                wf("Creating snmpu object");
        }

        string sCommunity = p.GetCommunity();
        string sIpAddress = Engine.GetIpAddress(p);

        // Maps each OID back to its key number; if two keys share an OID, the later key wins and
        // only one reply is counted for both.
        Dictionary<string, int> dOIDs = new Dictionary<string, int>();
        foreach (int iKey in liKeys)
        {
            KeyElement key = DataDict.GetKey(iKey);
            if (key != null && key.sOID != null)
            {
                dOIDs[key.sOID] = iKey;
                snmpu.GetRequest(sIpAddress, sCommunity, key.sOID);
            }
        }

        int iProcessed = 0;
        for (int i = 0; i < 10; i++)
        {
            while (snmpu.qSnmpResponses.Count > 0)
            {
                SnmpResponse response = (SnmpResponse)snmpu.qSnmpResponses.Dequeue();
                if (sIpAddress == response.address) // Ignore callbacks from other IPs
                {
                    // Error status 0 stores the returned value. Status 2 (noSuchName in SNMP) with
                    // a single varbind stores null, so the key counts as answered instead of
                    // stalling the wait loop. Other errors are only reported in debug mode.
                    if (response.errorStatus == 0 || (response.errorStatus == 2 && response.data.Count == 1))
                    {
                        foreach (SnmpData data in response.data)
                        {
                            if (dOIDs.ContainsKey(data.oid))
                            {
                                int iKey = dOIDs[data.oid];
                                string sValue = null;
                                if (response.errorStatus == 0)
                                    sValue = data.value;
                                dSelected[iKey] = sValue;
                                iProcessed++;
                            }
                        }
                    }
                    else
                    {
                        if (bDebug)
                            wf("<li>ErrorStatus: " + response.errorStatus);
                    }
                }
            }
            // Example: with three OIDs and two matched replies after the first drain, the loop
            // sleeps one second and drains again; once all three are matched it breaks.
            if (iProcessed < dOIDs.Count)
            {
                System.Threading.Thread.Sleep(1000);
                if (bDebug)
                    wf("...");
                continue;
            }
            break;
        }
        // Reached after the loop ends whether or not all replies arrived; keys that were never
        // answered keep their previous entries in dSelected.
        snmpu.Dispose();
    }

    /// <summary>
    /// Reads, renders and writes the paper-source settings of six trays, reusing the base class's
    /// dSelected, SNMP read and output helpers.
    /// </summary>
    public class PaperSource : ConfigX
    {
        /// <summary>
        /// Parallel arrays indexed by tray: aikTray[i] supplies the tray label, and the other three
        /// arrays hold that tray's paper size, media type and media weight keys, so all four must
        /// keep the same length and order.
        /// </summary>
        int[] aikTray = new int[] { 158, 159, 679, 684, 689, 688 };
        int[] aikPaperSize = new int[] { 160, 271, 678, 685, 690, 1089 };
        int[] aikMediaType = new int[] { 161, 272, 680, 686, 691, 1090 };
        int[] aikMediaWeight = new int[] { 162, 273, 681, 687, 692, 1091 };
        /// <summary>
        /// Maps a variable name to its allowed values; it is filled by LoadPjlVarOptions and
        /// required by wPaperSourceShowKey.
        /// </summary>
        private Dictionary<string, List<string>> dPjlVarOptions;
        private string sCommunity;
        /// <summary>
        /// Label of the tray being applied; ApplySelected sets it before each ApplyKey call so the
        /// progress line names the right tray.
        /// </summary>
        private string sTrayName;
        /// <summary>
        /// Comma-split model list, loaded once per instance on the first CanSetKey call.
        /// </summary>
        private string[] aEFImodels;

        /// <summary>
        /// A line with '=' after its first character starts a new variable, and each following line
        /// that begins with a tab adds one option. For example, "PAPER=x", "\tA4", "\tLetter" gives
        /// PAPER -&gt; [A4, Letter], and the text after '=' is not used. A lone tab and other lines
        /// are ignored, and a repeated name replaces its earlier list.
        /// </summary>
        public void LoadPjlVarOptions(string sFile)
        {
            dPjlVarOptions = new Dictionary<string, List<string>>();
            string sText;
            using (StreamReader sr = new StreamReader(sFile))
            {
                sText = sr.ReadToEnd();
            }

            List<string> list = null;
            foreach (string sLine in sText.Split(new char[] {'\r', '\n'}))
            {
                int i = sLine.IndexOf('=');
                if (i > 0)
                {
                    string sVar = sLine.Substring(0, i);
                    list = new List<string>();
                    dPjlVarOptions[sVar] = list;
                }
                else if (sLine.Length > 1 && sLine.Substring(0, 1) == "\t")
                {
                    string sVal = sLine.Substring(1);
                    list.Add(sVal);
                }
            }
        }

        /// <summary>
        /// Reads the current size, type and weight of all six trays (18 keys) into dSelected; the
        /// tray label keys are not queried.
        /// </summary>
        public void SNMP2Selected(PSVPrinter p)
        {
            List<int> liKeys = new List<int>();
            foreach (int n in aikPaperSize)
                liKeys.Add(n);
            foreach (int n in aikMediaType)
                liKeys.Add(n);
            foreach (int n in aikMediaWeight)
                liKeys.Add(n);
            SNMP2Selected(p, liKeys);
        }

        /// <summary>
        /// Writes each selected tray setting to the printer in tray order. The &amp;= keeps going
        /// after a failure so every key is attempted, and the result is false if any key failed.
        /// </summary>
        public bool ApplySelected(PSVPrinter p)
        {
            bool bSuccess = true;
            if (snmpu == null)
            {
                snmpu = new SnmpUtil(3);
                if (bDebug)
                    wf("Creating snmpu object");
            }
            sCommunity = p.GetCommunity();

            if (bDebug)
                wf("<li>" + p.Address + "<p>");
            w("");
            for (int i = 0; i < aikTray.Length; i++)
            {
                sTrayName = DataDict.GetString(aikTray[i], 11).Name;
                bSuccess &= ApplyKey(p, aikPaperSize[i]);
                bSuccess &= ApplyKey(p, aikMediaType[i]);
                bSuccess &= ApplyKey(p, aikMediaWeight[i]);
            }
            snmpu.Dispose();
            return bSuccess;
        }

        /// <summary>
        /// Returns true for keys with no selection or keys that CanSetKey skips. Returns false when
        /// the dictionary has no such key, when the SET or the read-back GET reports an error, or
        /// when the read-back text differs from the trimmed value sent; for example, sending "A4"
        /// and reading "Letter" shows Letter and fails.
        /// </summary>
        private bool ApplyKey(PSVPrinter p, int iKey)
        {
            if (dSelected.ContainsKey(iKey))
            {
                string sValue = dSelected[iKey].Trim();
                KeyElement key = DataDict.GetKey(iKey);
                if (key == null)
                    return false;
                w("<li>" + sTrayName + " : " + DataDict.GetString(iKey, 11).Name + " = " + HttpUtility.HtmlEncode(sValue) + " ... ");

                if (CanSetKey(p, iKey))
                {
                    wf("Applying");
                    string sError = snmpu.SetRequest(p.Address, sCommunity, key.sOID, sValue);
                    if (sError != "")
                    {
                        wf(" <b>" + PsvConfig.StringName(1149, iLanguageId) + ": " + sError + "</b>");
                        return false;
                    }

                    // Verify SNMP update...
                    string sOutput;
                    sError = snmpu.Get1(p.Address, sCommunity, key.sOID, out sOutput);
                    if (sError != "")
                    {
                        wf(" <b> " + PsvConfig.StringName(3618, iLanguageId) + ": " + sError + "</b>");
                        return false;
                    }
                    if (sValue != sOutput)
                    {
                        wf(" <b>" + PsvConfig.StringName(3618, iLanguageId) + "</b> (" + HttpUtility.HtmlEncode(sOutput) + ")");
                        return false;
                    }

                    wf(" <b>OK</b>");
                }
                else
                {
                    wf("Skipping");
                }
            }
            return true;
        }

        /// <summary>
        /// Paper size keys are refused for printers whose Model exactly equals an entry of
        /// condition 141's comma list, and the entries are not trimmed. Every other key, and every
        /// key on other models, is allowed. Example: with list "M1,M2" and model M2, key 160 gives
        /// false and key 161 gives true.
        /// </summary>
        private bool CanSetKey(PSVPrinter p, int iKey)
        {
            if (aEFImodels == null)
            {
                ConditionElement ceEFImodels = DataDict.GetCondition(141);
                aEFImodels = ceEFImodels.Value.Split(new char[] { ',' });
            }
            foreach (string sModel in aEFImodels)
            {
                if (p.Model == sModel)
                {
                    for (int i = 0; i < aikPaperSize.Length; i++)
                    {
                        if (aikPaperSize[i] == iKey)
                            return false;
                    }
                }
            }
            return true;
        }

        private void CheckResponses(PSVPrinter p)
        {
            while (snmpu.qSnmpResponses.Count > 0)
            {
                SnmpResponse response = (SnmpResponse)snmpu.qSnmpResponses.Dequeue();
                if (p.Address == response.address) // Ignore callbacks from other IPs
                {
                    foreach (SnmpData data in response.data)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Renders one header row, then one row per tray with a select for each of its three
        /// settings. The option file is reloaded on every call and is read from data\pjl one level
        /// above the physical application path.
        /// </summary>
        public void wPaperSourceForm()
        {
            string sFilename = Request.PhysicalApplicationPath + @"..\data\pjl\" + "C9800PJL_variables.txt";
            string msg = "<font color='black' size='3' >" + PSVCore.Apps.Strings.String("PSV", "Auto_Paper_Sensor_Msg", PsvConfig.GetLanguageId()) + "</font><br>";

            LoadPjlVarOptions(sFilename);

            w("<table border=0 cellspacing=1 cellpadding=5 bgcolor=silver>");
            w("<tr bgcolor='#e0e0e0' align=center>");
            wtd(PsvConfig.StringName(3619, iLanguageId));
            wtd(PsvConfig.StringName(156, iLanguageId));
            wtd(PsvConfig.StringName(3620, iLanguageId));
            wtd(PsvConfig.StringName(3621, iLanguageId));
            w("");
            for (int i = 0; i < aikTray.Length; i++)
            {
                w("<tr bgcolor=white align=center>");
                KeyElement keyTray = DataDict.GetKey(aikTray[i]);
                w("<td>" + keyTray.Desc + "</td>");
                wPaperSourceShowKey(aikPaperSize[i]);
                wPaperSourceShowKey(aikMediaType[i]);
                wPaperSourceShowKey(aikMediaWeight[i]);
            }
            w("</table>");
            w(msg);
        }

        /// <summary>
        /// The select is named key followed by the number so Request2Selected reads it back on
        /// post, and the leading empty option posts a blank that Request2Selected ignores. Options
        /// come from the PJL list named by the key's string 2 entry. With no such list only the
        /// empty option is shown; otherwise the option equal to the current dSelected value is
        /// preselected.
        /// </summary>
        public void wPaperSourceShowKey(int iKey)
        {
            KeyElement key = DataDict.GetKey(iKey);
            string sSNMP_Vars = DataDict.GetString1(iKey, 2).Name;
            w("<td><select name=key" + key.iKey + "><option></option>");

            if (dPjlVarOptions.ContainsKey(sSNMP_Vars))
            {
                string sSel = null;
                if (dSelected.ContainsKey(key.iKey))
                    sSel = dSelected[key.iKey];

                foreach (string sOption in dPjlVarOptions[sSNMP_Vars])
                {
                    w("<option");
                    if (sSel != null && sSel == sOption)
                        w(" selected");
                    w(">" + sOption + "</option>");
                }
            }
            w("</select></td>");
        }
    }
}
}
