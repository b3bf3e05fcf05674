/*
 * Renders and processes the discovery screens: a subnet list with filter and sort controls from
 * which a scan is started, forms to add, edit or delete subnet and exclusion rows, a list of
 * Windows printers to scan, and a form for configuration values. Page_Load reads "mode" and either
 * writes a page header and dispatches to a form, or hands over to DiscoveryPage, which branches
 * again on mode and on which submit button was posted. The filter section of DiscoveryPage sets
 * sSortBy, sCheckAddress, dtDateFrom and bSelectAll, and ListSubnets, ListPrinterGroupSubnets and
 * ShowSortedSubnets then read them, so the filters must be handled before the list is built. Saves
 * and deletes write SQL against the Subnet table and then reload the cached data (ReloadPSVData,
 * d.LoadSubnets), so the list drawn next shows the change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using System.Collections;

namespace OBTAVEL.Web
{
public class Discovery : PageBase4
{
    /// <summary>
    /// Sort field posted as "sortby". It is only set in the "ent" edition. Otherwise it stays
    /// empty, no switch case matches, and the sort key is just the subnet ID as a string.
    /// </summary>
    String sSortBy = "";

    /// <summary>
    /// Text filter from "CheckAddress". When empty, ShowSortedSubnets skips its filter step
    /// entirely.
    /// </summary>
    String sCheckAddress = "";

    private String sMode = "";

    /// <summary>
    /// Starts true so every eligible row can be pre-checked. It is replaced by the posted checkbox
    /// only when the Select Group button was pressed.
    /// </summary>
    bool bSelectAll = true;

    /// <summary>
    /// Rows whose last discovery is earlier than this are pre-checked. MaxValue, kept when no date
    /// or an unparsable date is posted, pre-checks every row discovered at any earlier time.
    /// </summary>
    DateTime dtDateFrom = DateTime.MaxValue;
    /// <summary>
    /// Set by StartWindowsDiscovery from the add2myprinters checkbox that ShowWindowsPrinters
    /// writes.
    /// </summary>
    private bool bAdd2myPrinters;
    /// <summary>
    /// Raised by SaveDiscovery when an exclusion insert matches an existing row. It works only
    /// because the save path in Page_Load calls SaveDiscovery and then DiscoveryPage on the same
    /// page instance. DiscoveryPage shows message 3531 once and then clears the flag.
    /// </summary>
    private bool bAddressInExludedList;
    /// <summary>
    /// User ID handed to the discovery engine. It stays 0 when iU_ID is not numeric.
    /// </summary>
    private int iUser_ID;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        int.TryParse(iU_ID, out iUser_ID);
        string sID = RequestStr("id");

        sMode = RequestStr("mode");

        // Only these three modes take the header-and-form path below. Every other mode, including
        // save, goes to DiscoveryPage, which writes its own header.
        if (sMode != "typesform" && sMode != "form" && sMode != "delete")
        {
            if (sMode == "save")
            {
                // The reload must follow the save, so that the list DiscoveryPage draws next
                // includes the inserted or updated row.
                SaveDiscovery(sID);
                ReloadPSVData();
            }

            DiscoveryPage();
            return;
        }

        // Page Header
        String sTitle = null, sTitleExt = null;
        GetString(476, ref sTitle, ref sTitleExt);

        String sHelpStrId = "";
        if (sMode == "form")
        {
            // An empty id means a new entry is being created, so the title gets the "New" suffix
            // instead of "Edit".
            if (sID == "")
            {
                sTitle = sTitle + " > " + StringName(824);	// New
            }
            else
            {
                sTitle = sTitle + " > " + StringName(713);	// Edit
            }

            // "method" is the code chosen on the method list. It is used both as a string ID for
            // the title and as a key for the help page name. A non-numeric value makes
            // Convert.ToInt32 throw here.
            if (RequestStr("method") != "")
            {
                sTitle = sTitle + " > " + StringName(Convert.ToInt32(Request["method"]));
                sHelpStrId = DataDict.GetString1(Convert.ToInt32(Request["method"]), 8).Name;
            }

            // The generic help page is the fallback when the method string has no help name or no
            // method was posted.
            if (sHelpStrId == "")
                sHelpStrId = "discovery";
        }
        else if (sMode == "typesform")
            sHelpStrId = "discoveryMethods";
        else if (sMode == "configform")
            sHelpStrId = "discoveryConfigure";
        else
            sHelpStrId = "discovery";

        ShowPageHeader(476, sTitle, sTitleExt, sHelpStrId);

        if (sMode == "form")
        {
            // The script has to be written before the form, so that validate() exists when the
            // form's onSubmit handler calls it.
            WriteValidationScript();
        }
        else if (sMode == "configsave")
        {
            // A successful config save clears the mode so the default page follows. A failed one
            // switches to configform so the values can be entered again under the error text.
            if (ConfigFormSave())
            {
                sMode = "";
            }
            else
            {
                sMode = "configform";
            }
        }

        switch (sMode)
        {
            case "delete":
                // Returns without closing the body. DeleteDiscovery either writes a message or
                // redirects back to the list.
                DeleteDiscovery(sID);
                return;
            case "form":
                DisplayDiscoveryForm(sID);
                break;
            case "typesform":
                ShowDiscoveryMethodList();
                break;
            case "configform":
                w("<b>" + StringName(2349) + "</b>" /* List of configureable values for the Discovery module */);
                ConfigFormShow();
                break;
            case "save":
                SaveDiscovery(sID);
                return;
            default:
                DiscoveryPage();
                return;
        }

        w("</body></html>");
    }

    /// <summary>
    /// Draws the main discovery page. Special modes are handled first and return early. Then come
    /// the buttons and, in the "ent" edition, the filter controls. Finally one posted button
    /// decides whether a scan runs or the subnet table is listed.
    /// </summary>
    private void DiscoveryPage()
    {
        // In this mode a scan runs at once under a bare heading. No header, form or buttons are
        // written.
        if (sMode == "TryAddresses")
        {
            w("<h3>" + StringName(476) + "</h3>");	// Discovery
            StartDiscovery(false);
            return;
        }

        // Mode (Nlite) changes Enterprise to something else
        ModeNlite(sMode);

        // Page Header
        ShowPageHeader(476);

        if (sMode == "exclude")
        {
            Exclude();
            return;
        }

        if (sMode == "windows")
        {
            ShowWindowsPrinters();
            return;
        }

        // Headers and buttons

        var sIDGroup = RequestStr("GroupP_ID");
        var btnSelectGroup = RequestStr("btnSelectGroup");
        var pageUrl = "discovery.aspx";
        // On a first visit the button is absent, so bSelectAll keeps its true default.
        if (bq("btnSelectGroup"))
            bSelectAll = bq("bSelectAll");


        // When a group was chosen through the Select Group button, the form action carries
        // GroupP_ID and the button value in the query string, so the next post still lists that
        // group.
        if (!String.IsNullOrEmpty(sIDGroup) && !String.IsNullOrEmpty(btnSelectGroup))
        {
            pageUrl = pageUrl + "?GroupP_ID=" + HttpUtility.UrlEncode(sIDGroup) + "&" +
                        "btnSelectGroup=" + HttpUtility.UrlEncode(btnSelectGroup);
        }

        w("<form action='" + HttpUtility.HtmlAttributeEncode(pageUrl) + "' method='post'>");


        bDebug = bq("debug");
        // write the debug button
        if (bDebug)
            wInputCheckbox("debug", "Debug", true);

        // Reports a refused duplicate exclusion from SaveDiscovery. The flag is reset so the
        // message shows only once.
        if (bAddressInExludedList)
        {
            w(StringName(3531));
            w("<p>");
            bAddressInExludedList = false;
        }

        
        w("<p>");
        // buttons

        wButtonLink(StringName(1318), "Discovery.aspx?mode=typesform");	// Locate a New Printer
        w("");	// nbsp

        wButtonLink(SN(DDK.idDiscoveryExcludeList), "Discovery.aspx?mode=exclude");	// Search Exclude List

        wDistance();
        wButtonLink(SN(DDK.idDiscoveryInstallWindowsPrinters), "Discovery.aspx?mode=windows");	// Install Windows Printers

        // The "ez" edition gets only the first three buttons. Schedule, logs and help are left
        // out.
        if (Edition != "ez")
        {
            wDistance();
            wButtonLink(SN(1478), "Schedule.aspx?type=1");	// Discovery Schedule
            wDistance();
            wButtonLink(SN(1804), "ScheduleLogs.aspx?actiontype=1");	// Logs
            wDistance();
            wButtonLink(2090);	// Help
        }

        PSVPrinter pGroup = null;
        w("<p>");
        // Filter controls exist only in the "ent" edition. In other editions the date, address and
        // sort fields keep their defaults.
        if (Edition == "ent")
        {
            w( "<table cellpadding=10 id='pgdiv'><tr class='opscolor'><td>");
            // Date filter
            string sDateFrom = RequestStr("datefrom");
            // If DateTime.Parse throws on bad input, the field is shown empty and dtDateFrom keeps
            // its earlier value.
            try
            {
                if ("" != sDateFrom)
                {
                    dtDateFrom = DateTime.Parse(sDateFrom);
                }
            }
            catch (Exception )
            {
                sDateFrom = "";
            }
            wInput(SN(3045), "datefrom", sDateFrom, 10);

            w("<br>");
            // Address filter
            sCheckAddress = RequestStr("CheckAddress");
            wInput(SN(3046), "CheckAddress", sCheckAddress, 15);

            // Sort controls
            sSortBy = RequestStr("sortby");
            if (sSortBy == "")
                sSortBy = "SubnetAddress";
            // Value and label pairs: even indexes hold the sortby value and odd indexes the label.
            // The English labels are then replaced by localized strings.
            String[] sSortFields = new string[] {
					"LastDiscovery",    "Last Discovery",
					"SubnetAddress",   "Subnet Address",
					"GroupName",       "Group Name",
				};
            sSortFields[1] = SN(3935);  // Last Discovery
            sSortFields[3] = s("Subnet_Address");
            sSortFields[5] = s("Group_Name");

            w("<br>" + SN(3048) + ": <select name='sortby'>");	// Sort by
            // With six entries the loop runs for iField 0, 2 and 4, writing one option per pair.
            // The option matching sSortBy is marked selected.
            for (int iField = 0; iField < sSortFields.Length - 1; iField += 2)
            {
                w("<option value='" + sSortFields[iField] + "'");
                if (sSortBy == sSortFields[iField])
                    w(" selected");
                w(">" + sSortFields[iField + 1] + "</a>");
            }
            w("");
            // "Select Group" button
            wInputCheckbox("bSelectAll", "Select All", bSelectAll);
            wSubmit("btnSelectGroup", StringName(720));
            w("</td></tr></table>");
        }

        // Only one button is honoured per post, in this order: full scan, scan of the checked
        // Windows printers, address check, or, with no button, the subnet table.
        if (RequestStr("btnStart") != "")
        {
            StartDiscovery(false);
        }
        else if (RequestStr("btnWinDiscover") != "")
        {
            // scan only newly added addresses from the Windows Printers page
            StartWindowsDiscovery();
        }
        else if (RequestStr("btnCheck") != "")
        {
            StartDiscovery(true);
            // back button
            wbr("");
            wButtonBack();
        }
        else
        {
            wTable();

            wtra();
            wth(StringName(831));	// Select
            wth(StringName(3935));	// Last Discovery
            wth(StringName(715));	// Subnet
            wth(StringName(833));	// Group
            wth(StringName(123));	// Location
            w("");

            // The dictionary is rebuilt on every request. The list methods fill it and
            // ShowSortedSubnets renders it in key order.
            dSortedSubnets = new SortedDictionary<string, PSVSubnet>();
            var sGroupP_ID = RequestStr("GroupP_ID");
            // The parsed ID goes to iSelectedGroupP_ID. Only that group and its subgroups are
            // collected, while a missing or non-numeric ID lists all subnets.
            if (sGroupP_ID != "" && int.TryParse(sGroupP_ID, out iSelectedGroupP_ID))
            {
                pGroup = d.GetPrinter(iSelectedGroupP_ID);

                w("<h3>" + StringName(3936) + ": " + HttpUtility.HtmlEncode(pGroup.Name));	// Subnets for
                if (pGroup.Location != "")
                {
                    w(", " + HttpUtility.HtmlEncode(pGroup.Location));
                }
                w("</h3>");

                ListPrinterGroupSubnets(pGroup.P_ID, 0);
            }
            else
            {
                ListSubnets();
            }
            
            ShowSortedSubnets();
            w("</table>");
            // Read-only users see the table without the Show Addresses checkbox and the start
            // button.
            if (!IsReadOnly())
            {
                w("<p><input type=checkbox name=ShowAddresses>" + SN(3047) + " &nbsp; ");	// Show also all active addresses
                wSubmit("btnStart", " " + SN(1317));
            }
        }
        w("</form>");
    }

    /////////////////////////////////////
    private void ShowWindowsPrinters()
    {
        // Lists the Windows printers that have an IP address as checkboxes. Posting btnWinDiscover
        // lets DiscoveryPage pass the checked addresses to StartWindowsDiscovery.
        w("<form action='Discovery.aspx' name='frmDiscover' method='post'>");	// Discovery_Action
        w("<h3>" + StringName(3937) + "</h3>");

        wTable();

        wtra();
        wth(StringName(831));	// Select
        wth(StringName(715));	// Subnet
        wth(StringName(126));	// Name
        wth(StringName(3938));	// Port
        w("");

        var dPrinters = PQDPSetup.PrintersList();

        foreach (string psPrinter in dPrinters.Keys)
        {
            var hashPrinter = (Hashtable) dPrinters[psPrinter];
            // Printers without a usable IPAddress entry are skipped, since only an address can be
            // scanned.
            if (!hashPrinter.ContainsKey("IPAddress") || hashPrinter["IPAddress"] == null)
            {
                continue;
            }
            var sAddress = hashPrinter["IPAddress"].ToString();
            if (sAddress == "")
            {
                continue;
            }
            wtra();
            // All checkboxes share the name winaddress. ASP.NET therefore returns the checked
            // values as one comma-joined string, which StartWindowsDiscovery splits.
            wtdc("<input type=checkbox name='winaddress' value='" + sAddress + "'>");
            w("");
            wtd(sAddress);

            w("");
            wtd(hashPrinter["Name"].ToString());

            w("");
            wtd(hashPrinter["Port"].ToString());

            w("");
            w("");
        }

        w("</table>");
        w("<br>");
        // The checkbox is written pre-checked, so bAdd2myPrinters is true unless the user clears
        // it.
        w("<input type=checkbox name=add2myprinters checked>" + DataDict.GetString(1056, iLanguageId).Desc);	// Also add to My Printers list
        w("<br>");
        
        wButtonBack();
        wDistance();
        wSubmit("btnWinDiscover", " " + SN(1317));

        w("");
        w("</form>");
    }

    /// <summary>
    /// Walks the group and all its subgroups depth-first and adds each subnet with protocol 829,
    /// 2217 or IP to dSortedSubnets. Unlike ListSubnets it does not accept 2216 and does not skip
    /// groups by status. iLevel is only passed down.
    /// </summary>
    void ListPrinterGroupSubnets(int iGroupP_ID, int iLevel)
    {
        PSVPrinter pGroup;
        pGroup = d.GetPrinter(iGroupP_ID);
        if (pGroup == null)
            return;

        if (pGroup.subnets != null)
        {
            foreach (PSVSubnet subnet in pGroup.subnets)
            {
                if (subnet.sProtocol == "829" || subnet.sProtocol == "2217" || subnet.sProtocol == "IP")
                {
                    string sSortKey = "";
                    switch (sSortBy)
                    {
                        case "LastDiscovery":
                            // The fixed-width digits run from year to second, so string order
                            // matches time order.
                            sSortKey = subnet.dtLastDiscovery.ToString("yyMMddHHmmss");
                            break;
                        case "SubnetAddress":
                            sSortKey = subnet.sAddress;
                            break;
                        case "SubnetName":
                            sSortKey = subnet.sName.ToUpper();
                            break;
                        case "GroupName":
                            var gr = d.GetPrinter(subnet.iGroupID);
                            // A subnet whose group is not found gets an empty sort value and so
                            // sorts ahead of named groups.
                            sSortKey = gr == null ? "" : gr.Name.ToUpper();
                            break;
                    }
                    // Appending the ID keeps keys unique when sort values tie. Without it, a later
                    // subnet with the same value would replace an earlier one. The order is by
                    // string, not number: the value "X" with IDs 3 and 12 gives "X3" and "X12",
                    // and "X12" sorts first.
                    sSortKey += subnet.iSubnetID;
                    // The indexer overwrites on a duplicate key instead of throwing.
                    dSortedSubnets[sSortKey] = subnet;
                }
            }
        }
        if (pGroup.SubGroups == null)
            return;
        foreach (PSVPrinter pGroup2 in pGroup.SubGroups.Values)
        {
            ListPrinterGroupSubnets(pGroup2.P_ID, iLevel + 1);
        }
    }

    /// <summary>
    /// Collects every cached subnet with protocol 829, 2216, 2217 or IP, except those whose group
    /// has Status 1. The sort keys are built the same way as in ListPrinterGroupSubnets.
    /// </summary>
    void ListSubnets()
    {
        foreach (PSVSubnet subnet in d.dSubnets.Values)
        {
            var subnetGroup = d.GetPrinter(subnet.iGroupID);
            if (subnetGroup.Status == 1)
                continue;
            if (subnet.sProtocol == "829" || subnet.sProtocol == "2216" || subnet.sProtocol == "2217" ||
                subnet.sProtocol == "IP")
            {
                string sSortKey = "";
                switch (sSortBy)
                {
                    case "LastDiscovery":
                        sSortKey = subnet.dtLastDiscovery.ToString("yyMMddHHmmss");
                        break;
                    case "SubnetAddress":
                        sSortKey = subnet.sAddress;
                        break;
                    case "SubnetName":
                        sSortKey = subnet.sName.ToUpper();
                        break;
                    case "GroupName":
                        var gr = d.GetPrinter(subnet.iGroupID);
                        sSortKey = gr == null ? "" : gr.Name.ToUpper();
                        break;
                }
                sSortKey += subnet.iSubnetID;
                dSortedSubnets[sSortKey] = subnet;
            }
        }
    }

    /// <summary>
    /// Writes one table row per collected subnet in key order and decides for each whether its
    /// checkbox starts checked.
    /// </summary>
    void ShowSortedSubnets()
    {
        foreach (PSVSubnet subnet in dSortedSubnets.Values)
        {
            wtra();

            string sCheck = "";
            // A group ID of 0 or less is treated as no group, which leaves the group and location
            // cells blank.
            var gr = subnet.iGroupID > 0 ? d.GetPrinter(subnet.iGroupID) : null;

            if (subnet.dtLastDiscovery < dtDateFrom)
                sCheck = " checked";

            // The filter can only clear a pre-check, never add one. A row stays checked if the
            // filter text appears in its address (case-sensitive), or in its group name or
            // location (case-insensitive). For example, filter "lab" with an address lacking it
            // but group name "Lab 2" stays checked. With no group, the row is cleared.
            if ("" != sCheckAddress)
            {
                if (subnet.sAddress.IndexOf(sCheckAddress) < 0)
                {
                    if (null == gr
                        || gr.Name.IndexOf(sCheckAddress, StringComparison.InvariantCultureIgnoreCase) < 0
                        && (null == gr.Location
                            || gr.Location.IndexOf(sCheckAddress, StringComparison.InvariantCultureIgnoreCase) < 0
                            )
                        )
                        sCheck = "";
                }
            }

            // Clearing Select All overrides the date and address rules and leaves every box
            // unchecked.
            if (!bSelectAll)
                sCheck = "";

            wtdc("<input type=checkbox name='SubnetID' value='" + subnet.iSubnetID + "'" + sCheck + ">");
            wtd(subnet.sLastDiscovery()); // Format date time correctly
            w("<td><nobr>");
            // Subnet IDs of 1 or less get no edit link. DeleteDiscovery also refuses ID 1.
            if (subnet.iSubnetID > 1)
                w("<a href='Discovery.aspx?mode=form&id=" + subnet.iSubnetID + "'>");
            // The address cell depends on the protocol: 829 shows address and mask, 2216 a single
            // address, 2217 a range, and IP the fixed broadcast text. Any other protocol leaves
            // the cell empty.
            if (subnet.sProtocol == "829")
                w(HttpUtility.HtmlEncode(subnet.sAddress) + " / " + HttpUtility.HtmlEncode(subnet.sMask));
            else if (subnet.sProtocol == "2216")
                // 	in DeviceScanner mode, as a single IP address
                w(HttpUtility.HtmlEncode(subnet.sAddress));
            else if (subnet.sProtocol == "2217")
                // 	in DeviceScanner mode, as a subnet range
                w(HttpUtility.HtmlEncode(subnet.sAddress) + " - " + HttpUtility.HtmlEncode(subnet.sAddress2));
            else if (subnet.sProtocol == "IP")
                w("255.255.255.255");
            if (subnet.iSubnetID > 1)
                w("</a>");

            w("");

            // print the group name
            if (null != gr)
            {
                w("<td><a href='Printers.aspx?GroupP_ID=" + gr.P_ID + "'>" + HttpUtility.HtmlEncode(gr.Name) + "</a></td>" +
                  "<td>" + HttpUtility.HtmlEncode(gr.Location) + "</td>");
            }
            else
                w("<td>&nbsp;</td><td>&nbsp;</td>");

            w("");
        }
    }

    SortedDictionary<String, PSVSubnet> dSortedSubnets = null;
    /// <summary>
    /// Writes table rows directly for each subnet with protocol 829 or 2217 in a group and its
    /// subgroups. Its rows also carry a name column, which ShowSortedSubnets does not have.
    /// </summary>
    void ShowPrinterGroupSubnets(int iGroupP_ID, int iLevel)
    {
        PSVPrinter pGroup;
        pGroup = d.GetPrinter(iGroupP_ID);
        if (pGroup == null)
            return;

        if (pGroup.subnets != null)
        {
            foreach (PSVSubnet subnet in pGroup.subnets)
            {
                if (subnet.sProtocol == "829" || subnet.sProtocol == "2217")
                {
                    wtra();

                    string sCheck = "";
                    if (subnet.dtLastDiscovery < dtDateFrom)
                        sCheck = " checked";
                    wtdc("<input type=checkbox name='SubnetID' value='" + subnet.iSubnetID + "'" + sCheck + ">");
                    wtd(subnet.sLastDiscovery()); // Format date time correctly
                    wtd("<a href='Discovery.aspx?mode=form&id=" + subnet.iSubnetID + "'>" + HttpUtility.HtmlEncode(subnet.sName) + "</a>");
                    w("<td><nobr>");
                    if (subnet.sProtocol == "829")
                        w("<b>" + HttpUtility.HtmlEncode(subnet.sAddress) + " / " + HttpUtility.HtmlEncode(subnet.sMask) + "</b>");
                    else if (subnet.sProtocol == "2217")
                        // in DeviceScanner mode, as a subnet range
                        w("<b>" + HttpUtility.HtmlEncode(subnet.sAddress) + " - " + HttpUtility.HtmlEncode(subnet.sAddress2) + "</b>");
                    w("");

                    // print the group name
                    var gr = d.GetPrinter(subnet.iGroupID);
                    if (null != gr)
                    {
                        w("<td><a href='Printers.aspx?GroupP_ID=" + gr.P_ID + "'>" + HttpUtility.HtmlEncode(gr.Name) + "</a></td>" +
                          "<td>" + HttpUtility.HtmlEncode(gr.Location) + "</td>");
                    }
                    else
                        w("");

                    w("");
                }
            }
        }
        if (pGroup.SubGroups == null)
            return;
        foreach (PSVPrinter pGroup2 in pGroup.SubGroups.Values)
        {
            ShowPrinterGroupSubnets(pGroup2.P_ID, iLevel + 1);
        }
    }

    /// <summary>
    /// Appends an indented &lt;option&gt; for each group that has subnets in itself or below it,
    /// and returns the subnet total for the subtree. The children's options go into sb2 and are
    /// appended after the parent's own option, so parents come first. Example: a group with 1
    /// subnet and a child with 2 gives the child "(2 subnets)" and the parent "(3 subnets)".
    /// </summary>
    int PrinterSubgroupSubnetsOption(PSVPrinter pGroup, int iLevel, string sSearchName, System.Text.StringBuilder sb)
    {
        int iFound = pGroup.subnets == null ? 0 : pGroup.subnets.Count;

        System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
        foreach (PSVPrinter pGroup2 in pGroup.alSubGroups)
        {
            iFound += PrinterSubgroupSubnetsOption(pGroup2, iLevel + 1, sSearchName, sb2);
        }
        // A subtree without any subnets produces no option and contributes 0 to its parent's
        // count.
        if (0 == iFound)
            return 0;
        // A group that fails the name and location search writes no option but still returns its
        // count, so matching descendants are listed and counted under ancestors that are hidden.
        if ("" == sSearchName
        	|| -1 < pGroup.Name.IndexOf(sSearchName, StringComparison.InvariantCultureIgnoreCase)
            || (null != pGroup.Location
            	&& -1 < pGroup.Location.IndexOf(sSearchName, StringComparison.InvariantCultureIgnoreCase)
            )
        )
        {
            sb.Append("<option value='" + pGroup.P_ID + "'");
            if (pGroup.P_ID == iSelectedGroupP_ID)
                sb.Append(" selected");
            sb.Append(">");
            // Each level adds six non-breaking spaces, so the dropdown shows the tree depth.
            for (int i = 1; i <= iLevel; i++)
                sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
            sb.Append(pGroup.Name + ", " + pGroup.Location);
            sb.Append(" (" + iFound + " ");
            sb.Append(iFound > 1 ? "subnets" : "subnet");
            sb.Append(")");
            sb.Append("</option>");
        }
        sb.Append(sb2);
        return iFound;
    }

    /// <summary>
    /// Turns the comma-joined winaddress post into a dictionary of distinct addresses and runs
    /// discovery on those addresses only, with group -1. The cached data is reloaded even when no
    /// address was checked.
    /// </summary>
    private void StartWindowsDiscovery()
    {
        bAdd2myPrinters = qs("add2myprinters") != "";
        string sExcludedAddress = ""; // not used in this discovery mode; always empty.

        var dAddresses = new Dictionary<string, string>();
        String sAddresses = RequestStr("winaddress");
        // Splitting an empty string yields one empty element, which is why the raw string's length
        // is checked as well.
        var arrAddresses = sAddresses.Split(',');
        if (sAddresses.Length > 0 && null != arrAddresses && arrAddresses.Length > 0)
        {
            foreach (var s in arrAddresses)
            {
                // Duplicate addresses are kept once. Every value is the empty exclusion string.
                if (!dAddresses.ContainsKey(s))
                    dAddresses[s] = sExcludedAddress;
            }
            StartDiscovery(false, dAddresses, -1);
        }
        ReloadPSVData();
    }

    /// <summary>
    /// Passes w and f as delegates, so the discovery engine writes its progress straight into this
    /// response and flushes it while running. Any non-empty result text is appended afterwards.
    /// </summary>
    private void StartDiscovery(bool bCheckAddr, Dictionary<string, string> dAddresses, int iGroup)
    {
        // Loop through our subnets and discover printers

        SNMPDiscovery.SNMPDiscoveryDelegate debug = w;
        SNMPDiscovery.SNMPDiscoveryFlushDelegate flush = f;

        var result = Discovery1.StartDiscovery(bDebug, false, iUser_ID, bCheckAddr, dAddresses, iGroup, false, debug, flush);
        if (!string.IsNullOrEmpty(result)) { w("<br />" + result + "<br />"); }
    }

    /// <summary>
    /// Shared by the full scan, the address check and the TryAddresses mode. It passes no address
    /// list and group -1.
    /// </summary>
    private void StartDiscovery(bool bCheckAddr)
    {
        StartDiscovery(bCheckAddr, null, -1);
    }

    /// <summary>
    /// Lists the existing entries with protocol 2219 or 2220 as links to their edit forms. Then it
    /// offers a radio choice between the two codes, posting mode=form so Page_Load opens
    /// DisplayDiscoveryForm for the chosen method.
    /// </summary>
    private void Exclude()
    {
        StringElement se = null;

        w("<form action='Discovery.aspx' name='frmDiscover'>");	// Discovery_Action
        w("<h3>" + StringName(3939) + "</h3>");	// Exclluded Addresses

        // First list already defined excluded addresses
        foreach (PSVSubnet subnet in d.dSubnets.Values)
        {
            if (subnet.sProtocol == "2219" || subnet.sProtocol == "2220")
            {
                w("<li><a href='discovery.aspx?mode=form&id=" + subnet.iSubnetID + "'>" + subnet.sAddress);
                // Only protocol 2220 rows have a second address, so only they show it as the end
                // of a range.
                if (subnet.sProtocol == "2220")
                    w(" - " + subnet.sAddress2);
                w("</a>");
            }
        }
        w("<p><h3>" + StringName(4543));

        // Now the chooser
        w("<p><table border='0' cellpadding='2' cellspacing='1' bgcolor='gray'>"); // listing
        w("<tr bgcolor='#eeeeee' align='center'>");
        w("<th>" + StringName(831) + "</th>");	// Select
        w("<th>" + StringName(2213) + "</th>");	// Add Exclude
        w("<th>" + StringName(121) + "</th>");	// Description
        w("");

        w("<tr bgcolor='white' align='center'>");
        se = this.DataDict.GetString(2219, Convert.ToInt32(iLanguageId));	// Exclude Subnet
        // 2219 is written pre-checked, so submitting without a choice opens the single-subnet
        // exclusion form.
        w("<td><input type='radio' name='method' value='" + 2219 + "'");
        w(" checked");
        w("></td><td align=\"left\">" + se.Name + "&nbsp;</td>");
        w("<td align=\"left\">" + se.Desc + "</td>");
        w("");

        w("<tr bgcolor='white' align='center'>");
        se = this.DataDict.GetString(2220, iLanguageId);	// Exclude Address Range
        w("<td><input type='radio' name='method' value='" + 2220 + "'");
        w("></td><td align=\"left\">" + se.Name + "&nbsp;</td>");
        w("<td align=\"left\">" + se.Desc + "</td>");
        w("");

        w("</table><P>");
        w("<input type='button' class='menubutton' value=' " + StringName(710) + " ' onClick='JavaScript: history.go(-1);'>&nbsp;&nbsp;");	// Cancel
        w("<input type='submit' class='menubutton' value='" + StringName(1708) + "'>");	// Add New
        w("<input type='hidden' name='mode' value='form'></form>");
    }

    //
    // Discovery from localhost
    //

    public void DiscoverLocalSubnet()
    {
        // Writes a trace line first and then runs the same default scan as the start button.
        w("in DiscoverLocalSubnet()");
        StartDiscovery(false);
    }


    /// <summary>
    /// Builds an UPDATE when an id is posted and an INSERT otherwise, from the posted form fields.
    /// A new exclusion row (2219 or 2220) is first checked against existing ones, and a match
    /// aborts the save and sets bAddressInExludedList.
    /// </summary>
    private void SaveDiscovery(String iID)
        // Store an updated discovery or insert a new one
    {
        // check the required values
        // subnet name
        string sName = RequestStr("name");

        string sProtocol = RequestStr("protocol");
        string sAddress = RequestStr("address");
        string sMask = RequestStr("mask");
        string sSegment = RequestStr("segment");
        string sGroup = RequestStr("group");

        // The group is normalised to a number. Empty or non-numeric input becomes 0, and only the
        // re-formatted integer is placed unquoted into the SQL.
        if (sGroup == "")
        {
            sGroup = "0";
        }
        int iGroupID;
        int.TryParse(sGroup, out iGroupID);
        sGroup = iGroupID.ToString();

        string sAddress2 = RequestStr("address2");

        if (bDebug)
            w("<p>" + StringName(3940) + ": " + sProtocol + ":" + sAddress + ":" + sMask + ":" + sAddress2);

        String sSQL;
        using (var pdb = NewPSVDB())
        {
            if (iID != "")
            {
                int iSubnetID;
                // A non-numeric id parses to 0, so the WHERE clause then targets ID 0.
                int.TryParse(iID, out iSubnetID);
                // Update
                sSQL = "UPDATE [subnet] SET [subnet].[name] = '" + Engine.EscapeSingleQuote(sName) + "'" +
                       ", [subnet].[protocol] = '" + Engine.EscapeSingleQuote(sProtocol) + "'" +
                       ", [subnet].[address] = '" + Engine.EscapeSingleQuote(sAddress) + "'" +
                       ", [subnet].[mask] = '" + Engine.EscapeSingleQuote(sMask) + "'" +
                       ", [subnet].[segment] = '" + Engine.EscapeSingleQuote(sSegment) + "'" +
                       ", [subnet].[P_ID] = " + sGroup;

                sSQL += ", [subnet].[address2] = '" + Engine.EscapeSingleQuote(sAddress2) + "'";

                sSQL += " WHERE [subnet].[ID] = " + iSubnetID;
            }
            else
            {
                // Insert
                if (sProtocol == "2219" || sProtocol == "2220")
                {
                    if (IsAddressInExcludedList(pdb, sAddress, sAddress2, sGroup, sProtocol))
                    {
                        bAddressInExludedList = true;
                        return; ;
                    }
                }


                // The new ID is read from the table just before the insert, not generated by the
                // database.
                long lNextID = Engine.GetNextID(pdb, "Subnet", "ID");
                sSQL = "INSERT INTO [subnet] (" +
                       "[ID], [name], [protocol], [address], [mask], [segment], [P_ID], " +
                       "[address2] " +
                       ") " +
                       " VALUES (" + lNextID + ", " +
                       "'" + Engine.EscapeSingleQuote(sName) + "', " +
                       "'" + Engine.EscapeSingleQuote(sProtocol) + "', " +
                       "'" + Engine.EscapeSingleQuote(sAddress) + "', " +
                       "'" + Engine.EscapeSingleQuote(sMask) + "', " +
                       "'" + Engine.EscapeSingleQuote(sSegment) + "', " +
                       "" + sGroup + ", " +
                       "'" + Engine.EscapeSingleQuote(sAddress2) + "'" +
                       ")";
            }
            // A failed statement is reported inline with its message, plus the SQL in debug mode.
            // Nothing is thrown, so Page_Load still reloads and shows the list.
            try
            {
                pdb.db.ExecSql(sSQL);
            }
            catch (Exception exc)
            {
                w(StringName(2505) + ": " + exc.Message);
                if (bDebug)
                {
                    w(" SQL: " + sSQL);
                }
            }
        }
    }

    /// <summary>
    /// Runs a parameterised lookup on address and protocol, and for 2220 also on Address2. It
    /// returns true only when the first row has a non-zero ID. A database error is shown with
    /// wError and counts as no match, so the insert then goes ahead.
    /// </summary>
    private bool IsAddressInExcludedList(PSVDB pdb, string sAddress, string sAddress2, string GroupID, string sProtocol)
    {
        try
        {
            var parms = new PsvDatabase.SqlParams(pdb.db);
            string sSql = "select [ID] from [Subnet] where [Address] = " +
                          parms.NewParam(sAddress, DType.TEXT) +
                          " and [Protocol] = " + parms.NewParam(sProtocol, DType.TEXT);
            if ("2220" == sProtocol)
                sSql += " and [Address2] = " + parms.NewParam(sAddress2, DType.TEXT);
            pdb.db.GetReaderParams(sSql, parms);
            if (pdb.db.Read())
            {
                int iID = pdb.db.ReadInt0("ID");
                if (0 != iID)
                    return true;
            }

            return false;
        }
        catch (Exception exc)
        {
            wError(exc.Message);
            return false;
        }
    }

    private void DeleteDiscovery(String iID)
    {
        // An empty id or ID 1 is refused with message 797. A non-numeric id returns without any
        // output.
        if (String.IsNullOrEmpty(iID) || iID == "1")
        {
            w("<p>" + StringName(797));	// Cannot delete default exclude address!
            return;
        }
        int iSubnetID;
        if (!int.TryParse(iID, out iSubnetID))
            return;
        using (var newDb = EditionOption.NewPsvDatabase())
        {
            // The cached subnet list is reloaded from the same connection right after the delete.
            // Response.Redirect then ends the response and sends the browser back to the list.
            newDb.ExecSql("DELETE FROM [Subnet] WHERE ID=" + iSubnetID);
            d.LoadSubnets(newDb);
        }
        Response.Redirect("Discovery.aspx");
    }

    private void DisplayDiscoveryForm(string sID)
    {
        string sql = null;

        String sProtocol = null;
        String sName = null, sAddress = null, sMask = null, sSegment = null;

        String sAddress2 = null;
        int iP_ID = 0;
        // Method 2216 is not edited here. Redirect with endResponse true stops the page before any
        // form is written.
        if (RequestStr("method") == "2216")
        {
            Response.Redirect("PrinterForm.aspx", true);
        }
        else
        {
            w("<form action='Discovery.aspx' name='frmDiscover' onSubmit='return validate();'>");
        }

        using (var pdb = NewPSVDB())
        {
            // An existing row supplies all field values. If the row is missing, a message is shown
            // and the form is not built.
            if (sID != "")
            {
                w("<input type='hidden' name='id' value='" + HttpUtility.HtmlAttributeEncode(sID) + "'>");

                // Get Discovery Information
                int iSubnetID;
                int.TryParse(sID, out iSubnetID);
                sql = "select * from [subnet] where id = " + iSubnetID;
                pdb.db.GetReader(sql);
                if (!pdb.db.Read())
                {
                    pdb.db.CloseReader();
                    w("<p>" + StringName(1310));	// Printer Subnet is not in the database!
                    return;
                }

                sProtocol = pdb.db.ReadStrE("protocol");

                sName = pdb.db.ReadStrE("name");
                sAddress = pdb.db.ReadStrE("address");
                sMask = pdb.db.ReadStrE("mask");
                sSegment = pdb.db.ReadStrE("segment");
                iP_ID = pdb.db.ReadInt0("P_ID");

                // Address2 is read only when not DBNull. Otherwise it stays null, which HtmlEncode
                // and string concatenation turn into an empty field.
                if (!Convert.IsDBNull(pdb.db.ReadStrN("address2")))
                    sAddress2 = pdb.db.ReadStrE("address2");

                pdb.db.CloseReader();
            }

            // For a new entry the protocol comes from the chosen method, and the group from the
            // hidden group field that ShowDiscoveryMethodList passes on.
            if (sID == "")
            {
                sProtocol = RequestStr("method");
                Int32.TryParse(RequestStr("group"), out iP_ID);
            }

            int iDiscoveryNumber = 0;

            // Val parses leading digits, so 0 means the protocol is text. "IP" or an empty value
            // maps to 829 and "IPX" to 2221, while other text leaves 0. A numeric protocol such as
            // "2217" is used directly as 2217 for the description lookup.
            if (Convert.ToDouble(Microsoft.VisualBasic.Conversion.Val(sProtocol)) == 0)
            {
                if (sProtocol == "IP" || sProtocol == "")
                {
                    iDiscoveryNumber = 829;
                }
                else if (sProtocol == "IPX")
                {
                    iDiscoveryNumber = 2221;
                }
            }
            else
            {
                iDiscoveryNumber = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(sProtocol));
            }

            w("<P>" + DataDict.GetString(Convert.ToInt32(iDiscoveryNumber), iLanguageId).Desc + "</P>");

            w("<p><table border='0' cellpadding='5' cellspacing='0' bgcolor='white'>");
            // The protocol travels as a hidden field, because SaveDiscovery reads it back from the
            // post.
            w("<input type='hidden' name='protocol' value='" + HttpUtility.HtmlAttributeEncode(sProtocol) + "'>");

            switch (sProtocol)
            {
                // Choosing 2215 builds no form. It adds the local broadcast row and draws the list
                // page instead.
                case "2215":
                    AddLocalBroadCast();
                    DiscoveryPage();
                    return;
                case "IP":
                case "829": // IP
                    // Subnet Address:
                    w("<tr bgcolor='white'><td>" + StringName(450) + ":</td><td><input name='address' size='20' value='" +
                      HttpUtility.HtmlEncode(sAddress) + "'></td></tr>");
                    // Subnet Mask:
                    DisplaySubnetMask(sMask);
                    break;
                case "2218": // Device Scanner (single IP address)
                    w("<tr bgcolor='white'><td>" + StringName(829) + ":</td><td><input name='address' size='20' value='" +
                      HttpUtility.HtmlEncode(sAddress) + "'></td></tr>");
                    break;

                case "2217":
                case "2220": // Device Scanner (IP address ranges)
                    // Subnet Address:
                    w("<tr bgcolor='white'><td>" + StringName(2225) + ":</td><td><input name='address' size='20' value='" +
                      HttpUtility.HtmlEncode(sAddress) + "'></td></tr>");
                    // Subnet Address2:
                    w("<tr bgcolor='white'><td>" + StringName(2226) + ":</td><td><input name='address2' size='20' value='" +
                      HttpUtility.HtmlEncode(sAddress2) + "'></td></tr>");
                    break;

                case "2219": // Device Scanner (exlude)
                    w("<tr bgcolor='white'><td>" + StringName(450) + ":</td><td><input name='address' size='20' value='" +
                      HttpUtility.HtmlEncode(sAddress) + "'></td></tr>");
                    break;

                //
                // IPX Discovery
                //
                case "IPX":
                case "2221": // IPX
                    // Address Segment:
                    w("<tr bgcolor='white'><td>" + StringName(1315) + ":</td><td><input name='segment' value='" + HttpUtility.HtmlEncode(sSegment) +
                      "'></td></tr>");
                    break;
                case "2224":
                    break;
            }

            // Exclusion protocols always post group 0. Other protocols get a group dropdown,
            // except in the "ez" edition, which posts no group, so SaveDiscovery stores 0.
            if (sProtocol == "2220" || sProtocol == "2219")
            {
                // This protocol type does not support groups. Use 0 for the group number.
                w("<input type='hidden' name='group' value='0'>");
            }
            else if (Edition != "ez")
            {
                // group name or else offer to create a new group
                w("<tr><td>" + StringName(717) + " " + StringName(833) + ":</td><td>");
                w("<select name='group'><option value='0'></option>");
                // The dropdown is built from the group tree rooted at printer 0, with the entry's
                // current group preselected.
                PSVPrinter firstchild = d.GetPrinter(0);
                wPrinterGroupOption(firstchild, iP_ID, 0);

                w("</select>");

                wDistance(3);
                wButtonLink(SN(805), "PrinterGroupEdit.aspx?mode=addgroup&linkfrom=discovery"); //Create a new group
                w(" (" + StringName(1899) + ")");
                w("");
            }
        }

        w("</table>");

        wbr("");
        w("<input type='button' class='menubutton' value=' " + StringName(710) + " ' onClick='JavaScript: history.go(-1);'>");	// Cancel
        wDistance();
        // The hidden mode=save makes the submit go through SaveDiscovery and then back to the
        // list.
        w("<td><input type='submit' class='menubutton' value=' " + StringName(809) + " '><input type='hidden' name='mode' value='save'></td>");	// Ok
        wDistance();

        // Only an existing entry gets a Delete button, which links to mode=delete with its id.
        if (sID != "")
        {
            var strDeleteUrl = "discovery.aspx?mode=delete&id=" + HttpUtility.UrlEncode(sID);
            wButtonLink(StringName(836), strDeleteUrl); //Delete
        }

        w("</form>");
    }

    /// <summary>
    /// Emits a client-side validate() that runs validateIP on the address and address2 fields and
    /// validateSegment on the segment field, and returns false at the first rejection. Each check
    /// sits in its own try/catch, so if a call throws (the form shows only the fields for its
    /// protocol), the error is swallowed and the next check runs. The localized texts are inserted
    /// into single-quoted JavaScript string literals.
    /// </summary>
    private void WriteValidationScript()
    {
        // validation
        String sAll = null, sAll2 = null, sEMs = null, sEMs2 = null, sSMs = null, sSMs2 = null, sLOCs = null, sLOCs2 = null;
        String sLocation = null, sLocation2 = null;
        String sL = null, sL2 = null;
        string sError;

        GetString(1307, ref sAll, ref sAll2);	// All
        sL = sAll;
        GetString(1308, ref sEMs, ref sEMs2);	// The following must be
        sL2 = sEMs;
        GetString(1309, ref sSMs, ref sSMs2);	// must be
        w(@"<SCRIPT LANGUAGE='JavaScript' SRC='javascript/validateIP.js' TYPE='text/javascript'></SCRIPT>" + Environment.NewLine);

        w(@"<SCRIPT LANGUAGE='JavaScript'>" + Environment.NewLine +
          "   function validate() {" + Environment.NewLine
            );

        // validate Subnet address
        sL = sAll + " " + StringName(450);	// All Subnet
        // Combines "The following must be", the field name and the second part of the "must be"
        // string into the message passed to validateIP.
        sL2 = sEMs + " " + StringName(450) + " " + sSMs2;	// The following must be Subnet ... must be valid
        sError = StringName(1149) + ": " + StringName(450) + " " + sSMs + " " + sSMs2;	// Validation Error Subnet
        w(@"try{" +
          "       retVal = validateIP(document.frmDiscover.address, '" + StringName(450) + "', '" + sL + "', '" + sL2 + "', '" + sError +
          "', true);" + Environment.NewLine +
          "          if (! retVal) {" + Environment.NewLine +
          "              return false;" + Environment.NewLine +
          "          } " +
          " } catch(e) {}" + Environment.NewLine);

        // validate Subnet2 address
        w("try{" +
          "       retVal = validateIP(document.frmDiscover.address2, '" + StringName(450) + "', '" + sL + "', '" + sL2 + "', '" + sError + "', true);" + Environment.NewLine +
          "          if (! retVal) {" + Environment.NewLine +
          "              return false;" + Environment.NewLine +
          "          } " +
          " } catch(e) {}" + Environment.NewLine);

        // validate segment
        GetString(1315, ref sLOCs, ref sLOCs2);	// Address Segment
        sLocation = sAll + " " + sLOCs;	// All Address Segment
        sLocation2 = sEMs + " " + sLOCs + " " + sLOCs2;	// Address Segment must be valid
        w("try{" +
          "          retVal = validateSegment(document.frmDiscover.segment, '" + sLOCs + "', '" + sLocation + "', '" + sLocation2 +
          "');" + Environment.NewLine +
          "          if (! retVal) {" + Environment.NewLine +
          "              return false;" + Environment.NewLine +
          "       }} catch(e) {}" + Environment.NewLine);

        w(@"      return true;" + Environment.NewLine +
          "   }" + Environment.NewLine);

        w(@"</SCRIPT>" + Environment.NewLine);
    }

    /// <summary>
    /// Shows the method codes listed in the sub-keys of dictionary key 2223 as radio buttons,
    /// leaving out 2215, 2218, 2219, 2220, 2221 and 2222. The choice posts mode=form with the
    /// method to DisplayDiscoveryForm. If the key cannot be read, message 3657 is shown and nothing
    /// else is drawn.
    /// </summary>
    private void ShowDiscoveryMethodList()
    {
        DataDict.StringElement se = null;

        string[] sMethods = null;
        try
        {
            sMethods = DataDict.GetKey(2223).SubKeys.Split(',');
        }
        catch
        {
            w(StringName(3657));
            return;
        }


        w("<form action='Discovery.aspx' name='frmDiscover'>");	// Discovery_Action
        w("<h3>" + StringName(1318)); // 	Locate a New Printer

        string sGroupID = RequestStr("group");
        int iGroupID;
        // A valid group is carried on as a hidden field, so the form opened next preselects it.
        if  (sGroupID != "" && Int32.TryParse(sGroupID, out iGroupID))
        {
            var SelectedPrinterGroup = d.GetPrinter(iGroupID);
            if (SelectedPrinterGroup != null)
            {
                w("<input type='hidden' name='group' value='"+ HttpUtility.HtmlAttributeEncode(sGroupID) +"'>");
                w(" to printer group: " + SelectedPrinterGroup.Name + "; " + SelectedPrinterGroup.Location);
            }
        }
        w("</h3>");

        w("<table border='0' cellpadding='2' cellspacing='1' bgcolor='gray'>");
        w("<tr bgcolor='#eeeeee' align='center'>");
        w("<th>" + StringName(831) + "</th>");	// Select
        w("<th>" + StringName(2213) + "</th>");	// Add Exclude
        w("<th>" + StringName(121) + "</th>");	// Description
        w("");

        foreach (var sMethod in sMethods)
        {
            if (sMethod == "2215" || sMethod == "2221" || sMethod == "2222" || sMethod == "2218" || sMethod == "2219" || sMethod == "2220")
            {
                continue;
            }
            se = this.DataDict.GetString(Convert.ToInt32(sMethod), iLanguageId);
            w("<tr bgcolor='white' align='center'>");
            w("<td><input type='radio' name='method' value='" + sMethod + "'");
            // 2217 is pre-checked so that one method is always chosen.
            if (sMethod == "2217")
            {
                w(" checked");
            }
            w("></td><td align=\"left\">" + se.Name + "&nbsp;</td>");
            w("<td align=\"left\">" + se.Desc + "</td>");
            w("");
        }

        w("</table><P>");
        w("<input type='button' class='menubutton' value=' " + StringName(710) + " ' onClick='JavaScript: history.go(-1);'>&nbsp;&nbsp;");	// Cancel
        w("<input type='submit' class='menubutton' value='" + StringName(1708) + "'>");	// Add New
        w("<input type='hidden' name='mode' value='form'></form>");
    }

    /// <summary>
    /// Writes an input for each numeric sub-key of dictionary key 2349 that has a string entry,
    /// filled with the stored configuration value. Inputs are named "key" plus the ID, which is how
    /// ConfigFormSave finds key2533 and key2348. If the key list cannot be read, the error is
    /// logged and no form is written.
    /// </summary>
    private void ConfigFormShow()
    {
        // From the DataDictionary, find the list of Dictionary keys that are up for 
        //  grabs for specialized configuration.
        // These Dictionary keys have an implied order
        String[] sKeys = null;
        try
        {
            sKeys = DataDict.GetKey(2349).SubKeys.Split(',');
        }
        catch (Exception exc)
        {
            OBTAVEL.Common.Engine.LogError(exc);
            return;
        }

        w("<form action='Discovery.aspx' name='frmDiscover'>");
        w("<table border='0' cellpadding='2' cellspacing='1' bgcolor='gray'>");
        foreach (string sKey in sKeys)
        {
            int iId = 0;
            if (!int.TryParse(sKey, out iId))
                continue;
            string sValue = OBTAVEL.Common.PsvConfig.Read(iId);
            var se = DataDict.GetString(iId, iLanguageId);
            if (null == se)
                continue;
            w("<tr bgcolor='white' align='center'><td>" + se.Name + "</td>");
            w("<td><input name='key" + iId + "' value='" + sValue + "'>");
            w("<td>" + se.Desc + "</td></tr>");
        }
        w("</table><P>");

        w("<input type='submit' class='menubutton' value='" + StringName(809) + "'>");	// Ok
        w("<input type='hidden' name='mode' value='configsave'>");
        wDistance(2);
        wButtonLink(StringName(834), "Discovery.aspx");	// clear
        w("</form>");
    }

    /// <summary>
    /// Saves the two posted values key2533 and key2348 and returns false when the second one is
    /// rejected or cannot be stored. The first value is saved before the second is checked, so it
    /// is stored even if the whole call fails.
    /// </summary>
    private bool ConfigFormSave()
    {
        string sSNMP_retry = (Request["key2533"] ?? String.Empty); // replace null with blank
        // Val takes the leading number, so "3abc" becomes 3 and a missing field becomes 0.
        // Negative values are raised to 0.
        int iSNMPRetry = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(sSNMP_retry));

        // save the values
        if (iSNMPRetry < 0)
            iSNMPRetry = 0;
        OBTAVEL.Common.PsvConfig.Save(2533, iSNMPRetry.ToString());

        // save the values

        string sSNMP_timeout = RequestStr("key2348");
        int iTimeout = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(sSNMP_timeout));
        // check the value
        if ((sSNMP_timeout != iTimeout.ToString()) || (iTimeout < 0) || (iTimeout > 1000))
        {
            w("<p><b>" + StringName(2351) + "</b></p>"); // Allowed values are: 1-1000.  0 = 96 ms
            return false;
        }

        try
        {
            OBTAVEL.Common.PsvConfig.Save(2348, iTimeout.ToString());
        }
        catch (Exception exc)
        {
            wError(exc.Message);
            return false;
        }

        return true;
    }

    private void DisplaySubnetMask(string sMask)
    {
        w("<tr><td>" + StringName(1314) + ":</td><td>");
        // Base list on the mask
        if (sMask == null || sMask == "")
            sMask = "255.255.255.0";

        w("<select name='mask'>");

        //
        //	Offer a range of selection choices
        //
        int iBitCount = 0;
        int iHost = 0;
        int iMask = 0;
        iBitCount = 1;
        for (; iBitCount <= 16; iBitCount++)
        {
            // Each step subtracts 2^bits from 65536 and splits the result into the last two octets
            // with integer division and remainder. For 1 bit, 65534 gives 255.255.255.254. For 8
            // bits, 65280 gives 255.255.255.0. For 16 bits, 0 gives 255.255.0.0.
            iHost = Convert.ToInt32(Math.Pow(2, iBitCount));
            iMask = Convert.ToInt32(Math.Pow(2, 16)) - iHost;
            string sNewMask = "255.255." + Convert.ToInt32(Math.Floor((double) (iMask / 256))) + "." + iMask % 256;
            w("<option value='" + sNewMask + "'");
            if (sNewMask == sMask)
                w(" selected");
            w(">" + sNewMask + " (" + iBitCount + " bit)</option>");
        }
        w("</select>");
        w("");
    }

    /// <summary>
    /// Inserts the "Local IP" broadcast row with protocol '0' and group 0, but only when neither
    /// such a row nor the ID 1 IP broadcast row exists. Choosing 2215 again therefore adds no
    /// duplicate.
    /// </summary>
    private void AddLocalBroadCast()
    {
        string sSql = null;
        Int32 iNewId = 0;

        sSql = "SELECT Count(*) FROM Subnet WHERE protocol='0' OR (protocol='IP' AND ID=1 AND Address='255.255.255.255')";
        using (var pdb = NewPSVDB())
        {
            if (Convert.ToInt32(pdb.db.ExecSqlScalar(sSql)) == 0)
            {
                // The next ID is read inside the same connection just before the insert, as in
                // SaveDiscovery.
                iNewId = OBTAVEL.Common.Engine.GetNextID(pdb, "Subnet", "ID");
                sSql = "INSERT INTO Subnet ([ID], [name], [protocol], [address], [mask], [segment], [P_ID]) " +
                       "VALUES (" + iNewId + ", 'Local IP', '0', '255.255.255.255', Null, Null, " + 0 + ")";
                pdb.db.ExecSql(sSql);
            }
        }
    }
}

}
