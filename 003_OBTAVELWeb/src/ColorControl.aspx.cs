/*
 * Renders a form page that lists color-capable printers chosen by device or group and by model
 * filter, reads or changes their color mode over PJL on a raw TCP connection, and shows recorded
 * state. Page_Load always writes the form first and then runs at most one action: querying
 * devices, applying the per-device choices posted back from a query, showing the latest stored
 * value, or showing the stored history. A query writes one select per device, named after its
 * printer id, and the later Set Devices post reads those selects back. Successful reads and sets
 * store the mode as a printer variable, which the state and log views read. The nested PJL class
 * builds the command text and parses replies into the fields the page compares.
 */
using PSVCore;
using PSVCore.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PSVC = OBTAVEL.Common;

namespace OBTAVEL.Web
{
/// <summary>
/// Per-request page state: the filter fields are set in wForm before any printer filtering runs,
/// and the cached model list is built from them on first use.
/// </summary>
public class ColorControl : PageBase4 //System.Web.UI.Page
{
    /// <summary>
    /// Set from the trace query value; it adds raw requests, replies and extra controls to the
    /// output.
    /// </summary>
    bool trace;
    private string sASPX = "ColorControl.aspx";
    /// <summary>
    /// Comma-delimited model fragments; a first visit gets the default list, and a postback takes
    /// whatever was posted.
    /// </summary>
    string filterModels;
    /// <summary>
    /// Stays true unless a traced postback reads the checkbox; when true, a read-only query drops
    /// printers that SNMP reports as not responding.
    /// </summary>
    bool snmpFilter = true;
    /// <summary>
    /// Job account id that SetJA registers and deletes, and that traced queries also ask about.
    /// </summary>
    private string colorAccountId = "983240917";

    protected void Page_Load(object sender, EventArgs e)
    {
        TryCatch(delegate
        {
            trace = q("trace") == "true";
            ShowPageHeader(DDK.Product_Name);
            bool actionShow = bq("actionShow");
            bool actionSetDevices = bq("actionSetDevices");
            bool isPostback = bq("postback");

            // The form is written before any action, so output from the action lands inside the
            // open form and its Set_ selects are posted with it.
            wForm(isPostback);

            if (actionShow || actionSetDevices)
            {
                ProcessDevices(actionSetDevices);
            }
            else if (bq("actionShowState"))
            {
                ShowState();
            }
            else if (bq("actionShowLog"))
            {
                ShowLog();
            }
            // The Set Devices button appears only after a query, because only a query writes the
            // Set_ selects that the set action reads.
            if (actionShow) w("<p><input type=submit name=actionSetDevices value='Set Devices'>");

            w("</form>");


            w("</body></html>");
        }
        );
    }

    private void wForm(bool isPostback)
    {
        wJQuery();
        string bgc = "white";
        wStyle();
        wIntro();
        w("<p><form method=post name=form1 action=" + sASPX + ">");
        w("<input type=hidden name=postback value=true>");

        if (trace) w("Trace: <input type=checkbox name=trace value=true checked>");
        w("<table cellspcing=1 cellpadding=5>");

        // filterModels must be set here, before wSelectPrinter runs PrinterFilter, because that
        // filter builds and caches its model list from this value.
        filterModels = isPostback ? qs("filterModels") : "MC560, MC561";
        if (isPostback && trace)
            snmpFilter = bq("snmpFilter");

        wtr(bgc);
        wtd("Filter Models:");
        w("<td>");
        w("<input name=filterModels size=30 value='" + System.Web.HttpUtility.HtmlEncode(filterModels) + "' title='Comma delimited names'>");
        w(" <input type=submit value='Filter' name='actionFilterModels'>");
        
            if (trace) w(" <input type=checkbox name=snmpFilter" + (snmpFilter ? " checked" : "") + ">SNMP");
        w("");
        wtr(bgc);
        wtd("Devices/Groups:");
        w("<td>");
        // The select lists groups and matching devices; PrinterOrGroupFilter keeps every group and
        // passes devices through PrinterFilter.
        Wutil.wSelectPrinter(d, "PrnGrp", PrinterOrGroupFilter);

        w("");

        // Carried across posts so that ShowDevice can preselect the same target mode on every
        // device.
        setAllTo = q("setAllTo", "");
        w("<tr><td>Default Set To:</td>"
        + "<td><select name='setAllTo'>");
        wOption("", "none", setAllTo);
        wOption("MONO", "MONO", setAllTo);
        wOption("COLOR", "COLOR", setAllTo);

        w("</select>"); // setAllTo

        w("");
        wtr(bgc);
        wtd("");
        w("<td>");
        w("<input type=submit name=actionShow value='Get State From Devices'>");
            w(" <input type=submit name=actionShowState value='Show Latest Recorded State'>");
            w(" <input type=submit name=actionShowLog value='Show State Log'>");

        w("</td></tr></table>");
    }

    /// <summary>
    /// Resolves the posted PrnGrp id to a printer or group and collects the devices it enumerates
    /// through PrinterFilter, so groups themselves are never returned.
    /// </summary>
    List<PSVC.PSVPrinter> GetSelectedPrinters()
    {
        int PrnGrp = qi0("PrnGrp");
        PSVC.PSVPrinter p = d.GetPrinter(PrnGrp);
        List<PSVC.PSVPrinter> al = new List<PSVC.PSVPrinter>();
        foreach (PSVC.PSVPrinter device in p.EnumFilterDevices(PrinterFilter))
        {
            al.Add(device);
        }
        return al;
    }

    private void wIntro()
    {
        w("<br>Through the use of this tool, you can restrict color printing on certain color devices.");
        w("<br>A color print device in 'Color Mode' MONO State will print grayscale only.");
        w("<br>To print in color on such devices, a custom driver or some other tool is needed.");
        w("<br>PIN to unlock MFP console to copy in MONO is '1'");
    }

    /// <summary>
    /// Used only for the picker list, where groups must stay selectable.
    /// </summary>
    private bool PrinterOrGroupFilter(PSVC.PSVPrinter p)
    {
        return p.IsGroup || PrinterFilter(p);
    }

    /// <summary>
    /// A device passes when it is cached as color-capable and, if a model filter is set, its model
    /// contains a filter entry. For example, the filter "AB, cd" gives ["AB","cd"], and a model
    /// "xCD9" matches "cd" because case is ignored.
    /// </summary>
    private bool PrinterFilter(PSVC.PSVPrinter p)
    {
        if (p.IsGroup) return false;
        if (!p.CheckCondCached(PSVC.COND.ColorDevice)) 
        {
            if (trace)
                w("<br><hr>" + p.Title + " : Mono or incompatible model");
            return false;
        }

        if (String.IsNullOrEmpty(filterModels)) return true;

        // The list is built once per page instance and is not rebuilt later. Blank entries are
        // dropped, so "A,,B" becomes [A,B], and a filter of only commas and spaces leaves an empty
        // list that rejects every device.
        if (aFilterModels == null)
        {
            aFilterModels = new List<string>();
            foreach (string s in filterModels.Split(','))
            {
                string s2 = s.Trim();
                if (s2 != "")
                    aFilterModels.Add(s2);
            }
        }
        foreach (string fm in aFilterModels)
            if (p.Model.IndexOf(fm, StringComparison.InvariantCultureIgnoreCase) >= 0) return true;
        return false;
    }

    private void wStyle() {
        w("<style>");
        w(".pTitle {width:500px; display:inline-block; float:left;} ");
        w(".pValue {width:170px; display:inline-block; float:left;} ");
        w("</style>");
    }

    /// <summary>
    /// Sorted counter, so the summary lines come out in key order; a missing key starts at 1.
    /// </summary>
    private class DCounter : SortedDictionary<string, int>
    {
        public void Increment(string name)
        {
            this[name] = ContainsKey(name) ? this[name] + 1 : 1;
        }
    }

    /// <summary>
    /// In read mode, the SNMP pre-filter may remove devices, and those later appear as not
    /// responding. Set mode uses every selected device. A disconnected browser ends the loop at
    /// once, before the not-responding list and the totals are written.
    /// </summary>
    private void ProcessDevices(bool setDevices)
    {
        wTag("h3", setDevices ? "Set Color Mode To Print Devices" : "Get Color Mode From Print Devices");
        wf("<p>To stop click 'X' in web browser");
        List<PSVC.PSVPrinter> all = GetSelectedPrinters();
        var printers = !setDevices && snmpFilter ? PSVC.AsyncSNMP.FilterRespondingPrinters(all) : all;
        Dictionary<int, bool> responded = new Dictionary<int, bool>();
        DCounter dManaged = new DCounter();
        foreach (PSVC.PSVPrinter p in printers)
        {
            // Marked before the protocol and status skips, so skipped devices still count as
            // responded in the totals.
            responded[p.P_ID] = true;
            if (!Response.IsClientConnected) return;
            if (p.Protocol == "PJL") continue;

            if (p.Status != PSVC.PSVPrinter.iStatusActive) continue;

            if (setDevices)
            {
                // Reads the select that a previous query wrote for this printer id; an empty "no
                // change" value or any other value leaves the device untouched.
                string c = q("Set_" + p.P_ID);
                if (c == "MONO" || c == "COLOR")
                {
                    string results = SetDeviceColorMode(p, c);
                    dManaged.Increment("Set " + results);
                }
            }
            else
            {
                // Returns the mode or a status label; only a real MONO or COLOR result is stored,
                // and it becomes a counter key such as "Color Mode MONO".
                string currColorMode = ShowDevice(p);
                if (currColorMode == "MONO" || currColorMode == "COLOR")
                {
                    p.SaveVarVal(pdbx, (int)DDK.Printer_Color_Mode, currColorMode, DateTime.Now);
                    currColorMode = "Color Mode " + currColorMode;
                }
                dManaged.Increment(currColorMode);
            }
        }
        foreach (var p in all)
            if (!responded.ContainsKey(p.P_ID))
                w(hr() + "<div class=ptitle>" + p.Title + "</div> Not responding");
        // In read mode, Responded counts the devices that reached the loop, not just those that
        // replied.
        w(hr() + (setDevices ? "All Done." : "Total Devices: " + all.Count + " Responded: " + responded.Count));
        foreach (var kvp in dManaged)
            w("<li>" + kvp.Key + " : " + kvp.Value);
    }

    private string hr()
    {
        return ("<br><hr size=1>");
    }

    /// <summary>
    /// Writes progress, stores the new mode only on success, and returns "Success" or "Failed",
    /// which the caller counts as "Set Success" or "Set Failed".
    /// </summary>
    private string SetDeviceColorMode(PSVC.PSVPrinter p, string colorMode)
    {

        w("<br><hr size=1>Setting Color Mode to: " + colorMode + " at: " + p.Title + " ... ");
        bool SUCCESS = SetDeviceMode(p, colorMode == "MONO");
        if (SUCCESS)
            p.SaveVarVal(pdbx, (int)DDK.Printer_Color_Mode, colorMode, DateTime.Now);
        string results = SUCCESS ? "Success" : "Failed";
        w("Done. " + results);
        return results;
    }

    String setAllTo;

    /// <summary>
    /// Sends the status query, checks the reply, prints the current mode, and offers a select for
    /// the opposite mode. The returned string is the mode or a failure label, and the caller uses
    /// it as a summary key.
    /// </summary>
    private string ShowDevice(PSVC.PSVPrinter p)
    {
        wf(hr() + "<div class=pTitle>" + p.Title + "</div> ");
        string jaRequest;
        string jaResponse;
        PJL.JaData ja;
        bool? iAmSame;

        try
        {
            jaRequest = PJL.GetJA();
            if (trace)
            {
                // Traced runs also ask about account 1 and the configured color account, and list
                // the account ids, so the raw reply shows them.
                jaRequest += 
                    PJL.GetAccount("1") 
                    + PJL.GetAccount(colorAccountId) 
                    + PJL.GetAccountIds();
            }
            jaResponse = PJL.WriteRead(p.IPaddress, jaRequest);
            if (String.IsNullOrEmpty(jaResponse))
            {
                w("No response");
                return "Incomplete response";
            }
            if (trace)
                w("<pre>" + jaResponse + "</pre>");

            ja = PJL.ParseJaData(jaResponse);

            if (trace) wParsedPJL(ja.dPJLs);

            // A null result is reported as a different device and false as a mono device; both end
            // here as incompatible.
            iAmSame = ja.dPJLs.IsColorDevice();
            if (!(iAmSame ?? false))
            {
                w((iAmSame == false ? "Mono" : "Different") + " device");
                return "Incompatible";
            }

            // True whenever the reply reports accounting as either ON or OFF, so the set select is
            // shown only when the accounting field is present.
            bool acctingOn = ja.Accounting == "ON" || ja.Accounting == "OFF";
            // ParseJaData has already turned OFF into MONO, so anything other than ON or MONO is
            // treated as unknown.
            if (ja.ColorAttr != "ON" && ja.ColorAttr != "MONO")
            {
                w("Unknown state " + ja.ColorAttr);
                return "Unknown state";
            }
            w("<div class=pValue>");

            string modeColor = ja.ColorMode == "MONO" ? "black" : "orange";
            w(" Color Mode: <b><font color=" + modeColor + ">" + ja.ColorMode + "</font></b>");

            w(""); // pValue

            if (trace)
                w(" Accounting: " + ja.Accounting + " Logging: " + ja.Logging + " 0-Color: " + ja.ColorAttr + "<br>");

            if (ja.Accounting == "ON")
            {
                // A server id of "0" is the value SetDeviceMode writes when switching to color, so
                // it counts as unclaimed.
                bool manageMe = ja.ServerId == PSVC.PsvConfig.ServerID || ja.ServerId == "0";
                if (!manageMe)
                {
                    w("Managed by some other server");
                }
            }
            // setting
            if (acctingOn)
            {
                w(" Set To: <select name='Set_" + p.P_ID + "'><option value=''>no change</option>");
                // Only the opposite mode is offered. For example, a MONO device with setAllTo set
                // to COLOR gets a COLOR option that is passed as selected; otherwise null is
                // passed.
                string v = ja.ColorMode == "MONO" ? "COLOR" : "MONO";
                wOption(v, v, setAllTo == v ? v : null);
                wf("</select>");
            }
            return ja.ColorMode;
        }
        catch (Exception ex)
        {
            wError(ex);
            return "Error";
        }
    }

    /// <summary>
    /// Prints each parsed command's entries with the DINQUIRE and INFO prefixes stripped; a nested
    /// list is opened only when a command has more than one entry.
    /// </summary>
    private void wParsedPJL(PJLParser.PjlDictionary dPJLs)
    {
        foreach (KeyValuePair<string, Dictionary<string, string>> kvp in dPJLs)
        {
            if (kvp.Value.Count > 1) w("<li>" + kvp.Key + "<ul>");

            foreach (var kvp2 in kvp.Value)
                w("<li>" + kvp2.Key.Replace("DINQUIRE ", "").Replace("INFO ", "") + " : " + kvp2.Value + "</li>");

            if (kvp.Value.Count > 1) w("</ul></li>");
        }
    }

    /// <summary>
    /// MONO turns accounting on under this server's id, with the default account colour attribute
    /// set to MONO. COLOR turns accounting off, with server id "0" and the attribute ON. A status
    /// query is appended so that the same reply shows the resulting state.
    /// </summary>
    private bool SetDeviceMode(PSVC.PSVPrinter p, bool setColorModeMONO)
    {
        try
        {
            string serverId = setColorModeMONO ? PSVC.PsvConfig.ServerID : "0";
            string colorValue = setColorModeMONO ? "MONO" : "ON";
            string jaRequest = PJL.SetJA(
                setColorModeMONO, 
                serverId, 
                colorValue, colorAccountId, p.Model == "MC560");
            jaRequest += PJL.GetJA();
            if (trace)
                w("Request:<pre>" + jaRequest + "</pre>");
            string jaResponse = PJL.WriteRead(p.IPaddress, jaRequest);
            if (trace)
                w("<hr size=1>Response:<pre>" + jaResponse + "</pre>");

            var ja = PJL.ParseJaData(jaResponse);
            if (trace) wParsedPJL(ja.dPJLs);

            if (trace)
                w("<br>Accounting: " + ja.Accounting + " Color Mode: " + ja.ColorMode + "<p>");
            // MONO succeeds only if accounting is ON and the parsed mode is MONO; COLOR needs only
            // accounting OFF. Any exception counts as failure.
            return setColorModeMONO 
                ? ja.Accounting == "ON"  && ja.ColorMode == "MONO"
                : ja.Accounting == "OFF";
        }
        catch (Exception ex)
        {
            wError(ex);
            return false;
        }
    }

    private void ShowState()
    {
        wTag("h3", "Latest Recorded Color Mode State");
        DateTime? lastSetDateTime = null;

        string prevState;
        // Printers are listed in address order, each with the last stored mode and the time it was
        // stored.
        foreach (var p in PSVC.PSVPrinter.SortByAddress(GetSelectedPrinters()).Values)
        {
            prevState = p.GetVarValDt((int)DDK.Printer_Color_Mode, out lastSetDateTime);
            w(hr() + "<div class=pTitle>" + p.Title + "</div>"
            + "<div class=pValue>" + prevState + "</div>" + lastSetDateTime);
        }
        w(hr());
    }

    /// <summary>
    /// One stored color-mode row from the VarLog table.
    /// </summary>
    class VarLog
    {
        public int printer;
        public int key;
        public string value;
        public DateTime datetime;
    }

    /// <summary>
    /// An iterator, so the query runs only when enumeration starts; rows are read from the shared
    /// pdbx reader, filtered to the color-mode key and the given printer ids, newest first.
    /// </summary>
    private IEnumerable<VarLog> ReadVarLog(string p_ids)
    {
        {
            pdbx.DotSql.Select.All
            .From.Tbl("VarLog")
            .Where.Fld("Key").EQ.Int((int)DDK.Printer_Color_Mode).And.Fld("Printer").In.LP.AddSql(p_ids).RP
            .OrderBy.Fld("DateTime").Desc.GetReader();
        }

        while (pdbx.Read())
        {
            yield return new VarLog
            {
                printer = pdbx.ReadInt("Printer"),
                key = pdbx.ReadInt("Key"),
                value = pdbx.ReadStrN("Value"),
                datetime = pdbx.ReadDt("DateTime"),
            };
        }
    }

    /// <summary>
    /// Joins printer ids with commas and no spaces; for example, ids 3, 7 and 12 give "3,7,12", and
    /// no printers give an empty string.
    /// </summary>
    private static string GetP_IDsCSV(IEnumerable<PSVC.PSVPrinter> enumPrinters)
    {
        StringBuilder sb = new StringBuilder();
        foreach (PSVC.PSVPrinter p in enumPrinters)
        {
            if (sb.Length > 0) sb.Append(",");
            sb.Append(p.P_ID.ToString());
        }
        return sb.ToString();
    }

    private void ShowLog()
    {
        wTag("h3", "Color Mode State Log");

        PSVC.PSVPrinter p;
        foreach (VarLog vl in ReadVarLog(GetP_IDsCSV(GetSelectedPrinters())))
        {
            p = d.GetPrinter(vl.printer);
            // Log rows whose printer id no longer resolves are skipped.
            if (p == null) continue;
            w(hr() + "<div class=pValue>" + vl.datetime + "</div>"
            + "<div class=pTitle>" + p.Title + "</div>"
            + vl.value);

        }
        w(hr());
    }

    private List<string> aFilterModels;

    /// <summary>
    /// Builds the PJL command text that ends every line with CRLF, and parses the replies into the
    /// accounting and colour fields.
    /// </summary>
    private class PJL
    {
        public const string INFO_ID = "@PJL INFO ID\r\n";
        public const string DINQUIRE_ = "@PJL DINQUIRE ";

        public const string DEFAULT_ = "@PJL DEFAULT ";
        public const string ECHO_ = "@PJL ECHO ";
        public const string OKIJOBACCOUNTSYSTEM = "OKIJOBACCOUNTSYSTEM";
        public const string OKIACCOUNTLOG = "OKIACCOUNTLOG";
        public const string OKIJOBACCOUNTSERVERID = "OKIJOBACCOUNTSERVERID";

        public class JaData
        {
            public PJLParser.PjlDictionary dPJLs;

            public string Accounting;
            public string Logging;
            public string ServerId;
            public string ColorAttr;
            public string ColorMode;
        }

        /// <summary>
        /// ColorMode is MONO only when accounting is ON and the default account's colour attribute
        /// is MONO or OFF. For example, accounting OFF with attribute OFF gives ColorAttr MONO but
        /// ColorMode COLOR.
        /// </summary>
        public static JaData ParseJaData(string pjlResponse)
        {
            PJLParser.PjlDictionary dPJLs = PJLParser.ParseMultiplePJLCommands(pjlResponse);
            string accounting = dPJLs.Value(OKIJOBACCOUNTSYSTEM);
            string colorAttr = dPJLs.GetAccountAttribute("0", "COLOR");
            if (colorAttr == "OFF")
                colorAttr = "MONO";
            return new JaData
            {
                dPJLs = dPJLs,
                Accounting = accounting,
                Logging = dPJLs.Value(OKIACCOUNTLOG),
                ServerId = dPJLs.Value(OKIJOBACCOUNTSERVERID),
                ColorAttr = colorAttr,
                ColorMode = accounting == "ON" && colorAttr == "MONO" ? "MONO" : "COLOR"
            };
        }

        /// <summary>
        /// Write the PJL with a terminator and read response
        /// </summary>
        /// <param name="address"></param>
        /// <param name="pjl"></param>
        /// <returns></returns>
        public static string WriteRead(string address, string pjl)
        {
            // 9100 is the usual raw printing port, and the reply must arrive within 10 seconds.
            int port = 9100;
            int timeoutSeconds = 10;
            // The ECHO text includes the current time, so the reader can recognise the end of this
            // reply by its echoed terminator.
            string terminator = ECHO_ + DateTime.Now;

            // The terminator must start on its own line, or it would be joined to the last
            // command.
            if (!pjl.EndsWith("\r\n"))
                pjl += "\r\n";
            pjl += terminator;

            return TCP9100.PJLWriteRead(address, port, timeoutSeconds, pjl, true, terminator);
        }

        public static string Get(string name)
        {
            return DINQUIRE_ + name + "\r\n";
        }

        public static string Set(string name, string value)
        {
            return DEFAULT_ + name + "=" + value + "\r\n";
        }

        public static string SetLogOverwrite()
        {
            return Set("OKIJOBACCOUNTLOGFULLMODE", "LOGOVERWRITE");
        }

        /// <summary>
        /// Asks for printer identity, the three accounting variables and the default account "0"
        /// settings; ParseJaData reads these fields.
        /// </summary>
        public static string GetJA()
        {
            return INFO_ID + Get(OKIJOBACCOUNTSYSTEM) + Get(OKIACCOUNTLOG) + Get(OKIJOBACCOUNTSERVERID) + GetAccount("0");
        }

        /// <summary>
        /// Account "0" always gets the colour value. Enabling also sets log overwrite, registers
        /// account "1" with the same colour, and gives the color account COLOR=ON, adding
        /// SCANTOPRNCOL=OFF unless isMC560 is set. Disabling deletes both accounts.
        /// </summary>
        public static string SetJA(bool turnOnJa, string serverId, string colorValue, string colorAccountId, bool isMC560)
        {
            string enableJaValue = turnOnJa ? "ON" : "OFF";
            string result = INFO_ID
                + Set(OKIJOBACCOUNTSYSTEM, enableJaValue)
                + Set(OKIACCOUNTLOG, enableJaValue)
                + Set(OKIJOBACCOUNTSERVERID, serverId)
                + SetAccount("0", new Dictionary<string, string> { { "COLOR", colorValue } })
                ;
            if (turnOnJa)
            {
                result += SetLogOverwrite();
                Dictionary<string, string> defaultAccountAttributes = new Dictionary<string, string> { { "COLOR", colorValue } };
                Dictionary<string, string> colorAccountAttributes = new Dictionary<string, string> { { "COLOR", "ON" } };
                if (!isMC560)
                    colorAccountAttributes["SCANTOPRNCOL"] = "OFF";
                result += SetAccount("1", defaultAccountAttributes)
                    + SetAccount(colorAccountId, colorAccountAttributes);
            }
            else
            {
                result += DeleteAccount("1") + DeleteAccount(colorAccountId);
            }
            return result;
        }

        public static string GetAccount(string id)
        {
            return "@PJL OKIJOBACCOUNTINQUIRE JOBACCOUNTID=" + id + "\r\n";
        }

        public static string DeleteAccount(string id)
        {
            return "@PJL OKIJOBACCOUNTID DELETE=" + id + "\r\n";
        }

        public static string GetAccountIds()
        {
            return "@PJL INFO OKIJOBACCOUNTID" + "\r\n";
        }

        /// <summary>
        /// Account "0" gets no registration line. Any other id is registered first, and then every
        /// attribute is written as key=value followed by a space inside the quotes. For example, id
        /// "1" with COLOR=MONO ends in ATTRIBUTE="COLOR=MONO ".
        /// </summary>
        public static string SetAccount(string id, Dictionary<string, string> attributes)
        {
            // Starting from null works because += on a null string concatenates as if it were
            // empty.
            string result=null;
            if (id != "0")
                result += "@PJL OKIJOBACCOUNTID REGISTRATION=" + id + "\r\n";
            result += "@PJL OKIJOBACCOUNTATTRIBUTE JOBACCOUNTID=" + id + " ATTRIBUTE=\"";
            foreach (KeyValuePair<string, string> kvp in attributes)
                result += kvp.Key + "=" + kvp.Value + " ";
            result += "\"\r\n";
            return result;
        }
    }
}
}
