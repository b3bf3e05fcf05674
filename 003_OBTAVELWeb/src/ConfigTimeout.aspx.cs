/*
 * Renders and processes a settings page for printer monitoring: timeouts, web access credentials,
 * status colours, manufacturer exclusion patterns and IP/DNS addressing. Page_Load runs inside
 * PsvPage and calls SaveData before ShowForm when the posted form carries btnSave, so the
 * redisplayed form reads the values just stored. Every input is named "k" plus the integer key of
 * its setting, which is how ShowForm's fields and SaveData's q lookups find each other. SaveData
 * checks each value on its own, writes accepted ones through PsvConfig and prints a message for
 * each rejected one without stopping. Changing the exclusion patterns or the DNS flag also
 * rewrites printer rows and the in-memory printer list.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using PSVCore;

namespace OBTAVEL.Web
{
	public class ConfigTimeout : PageBase4
	{
        // The keys of this page's texts.
        const int id_psvnet_ConfigTimeout = (int)DDK.PrinterMonitorSettings;
        /// <summary>
        /// Text appended after a field's label whenever its posted value is rejected.
        /// </summary>
        const int id_att_invalid = (int)DDK.InvalidEntry;
        /// <summary>
        /// Labels put in front of the violated bound in the SNMP timeout range messages.
        /// </summary>
        const int id_Services__Min = (int)DDK.Min;
        const int id_Services__Max = (int)DDK.Max;

        protected void Page_Load(object sender, EventArgs e)
        {
            // All page output is written inside this callback, which receives the database wrapper
            // that the save and display steps share.
            PsvPage(id_psvnet_ConfigTimeout, delegate(PSVDB pdb)
            {
                w("<p>");
                // Saving runs only when the submit button's field is posted; a plain GET just
                // shows the form with the stored values.
                if (q("btnSave") != null)
                {
                    SaveData(pdb);
                }

                ShowForm(pdb);
            });
        }

        /// <summary>
        /// Each field is checked and saved on its own, so one bad entry prints a message and keeps
        /// its stored value while the other fields are still saved. The printer-rewriting steps,
        /// DNS conversion and manufacturer status updates, run after the simple values are stored.
        /// </summary>
        private void SaveData(PSVDB pdb)
        {
            string s = q("k" + PsvConfig.iKeySnmpGet);
            int i;
            // The prefix is the field's own label, so each message reads as the label followed by
            // the reason.
            string sError = StringName(PsvConfig.iKeySnmpGet) + ": ";

            // A non-number such as "abc" gets the invalid text; a number outside the configured
            // bounds prints the Min or Max label followed by that bound; only an in-range value is
            // stored.
            if (!int.TryParse(s, out i))
            {
                w(sError + StringName(id_att_invalid));
            }
            else if (i < PsvConfig.iSnmpGetTimeoutMin)
            {
                w(sError + StringName(id_Services__Min)+PsvConfig.iSnmpGetTimeoutMin);
            }
            else if (i > PsvConfig.iSnmpGetTimeoutMax)
            {
                w(sError + StringName(id_Services__Max)+PsvConfig.iSnmpGetTimeoutMax);
            }
            else
            {
                PsvConfig.SnmpGetTimeout = i;
            }

            string s2 = q("k" + PsvConfig.iKeyStatusIconTimeout);
            int i2;
            // Zero is accepted here; only negative numbers and non-numbers are rejected, and there
            // is no upper limit.
            if (!int.TryParse(s2, out i2) || i2 < 0)
            {
                w("<br>" + SN(PsvConfig.iKeyStatusIconTimeout) + ": ");
                w(StringName(id_att_invalid));
            }
            else
            {
                PsvConfig.StatusIconTimeout = i2;
            }

            string s3 = q("k" + PsvConfig.iKeyAutoRefreshTimeout);
            int i3;
            if (!int.TryParse(s3, out i3) || i3 < 0)
            {
                w("<br>" + SN(PsvConfig.iKeyAutoRefreshTimeout) + ": ");
                w(StringName(id_att_invalid));
            }
            else
            {
                PsvConfig.AutoRefreshTimeout = i3;
            }

            // Browsers do not post an unchecked checkbox, so this flag depends on whether the
            // field is present.
            PsvConfig.AutoSetOnline = bq("k" + PsvConfig.iKeyAutoSetOnline);
            
            // Colour strings are stored exactly as typed, with no format check.
            foreach (DDK ddk in ddkColors)
            {
                s = q("k" + (int)ddk);
                PsvConfig.Save((int)ddk, s);
            }

            // May rewrite every active printer's address, so it can take a while and writes a
            // progress list to the page.
            UpdateSaveDnsAddresses();

            {
                // Collects both pattern changes so the printer statuses are recomputed only once,
                // even if both patterns changed.
                bool changed = false;
                // SaveConfigKey returns true only when the posted text differs from the stored
                // one, so an unchanged pattern does not touch any printer.
                if (SaveConfigKey(pdb.db, DDK.ExcludeManufactures))
                {
                    // Update list of mamnageble printers
                    changed = true;
                }

                if (SaveConfigKey(pdb.db, DDK.ExcludeManufacturesExpansion))
                {
                    // Update list of mamnageble printers
                    changed = true;
                }

                if (changed)
                {
                    UpdateManufacturers(pdb.db);
                }

                {
                    // VLI/PJL Retry Printer Query
                    string s4 = q("k" + PsvConfig.iKeyRetryInterval);
                    int i4 = 10;
                    // Same rule as the other timeouts: zero or more is saved, anything else prints
                    // the invalid text.
                    if (!int.TryParse(s4, out i4) || i4 < 0)
                    {
                        w("<br>" + SN(PsvConfig.iKeyRetryInterval) + ": ");
                        w(StringName(id_att_invalid));
                    }
                    else
                    {
                        PsvConfig.RetryInterval = i4;
                    }

                    string s5 = q("k" + PsvConfig.iKeyRetryMaxIntervalForPrinter);
                    int i5 = 60;
                    if (!int.TryParse(s5, out i5) || i5 < 0)
                    {
                        w("<br>" + SN(PsvConfig.iKeyRetryMaxIntervalForPrinter) + ": ");
                        w(StringName(id_att_invalid));
                    }
                    else
                    {
                        PsvConfig.RetryMaxIntervalForPrinter = i5;
                    }

                    // The QueryPJL property is set from its checkbox only for this one customer
                    // value; the QueryPJL key is still written below by SaveConfigKey for every
                    // customer.
                    if (PsvConfig.Customer == "BRAVERIA")
                    {
                        PsvConfig.QueryPJL = !string.IsNullOrEmpty(q("k" + PsvConfig.iKeyQueryPJL));
                    }
                }

                // The VLI flag becomes true when its checkbox field is posted with any non-empty
                // value.
                PsvConfig.UsingVLI = !string.IsNullOrEmpty(q("k" + PsvConfig.iKeyVLIEnabled));

                SaveConfigKey(pdb.db, DDK.StatusIconRefreshInterval);
                SaveConfigKey(pdb.db, DDK.QueryPJL);
                SaveConfigKey(pdb.db, DDK.SNMPget_Community);

                SaveConfigKey(pdb.db, DDK.SNMPget_Timeout_ms);

                // Bounds are inclusive: 0 and 1000 are stored, 1001 prints "(0 - 1000)".
                SaveConfigInt(DDK.UPNPinterval, 0, 1000);

                SaveConfigKey(pdb.db, DDK.Admin_Web_access_user);
                // the password is shown empty: left empty, the saved one stays (unless the user is cleared too)
                if (!string.IsNullOrEmpty(q("k" + (int)DDK.Admin_Web_access_password)) || string.IsNullOrEmpty(q("k" + (int)DDK.Admin_Web_access_user)))
                {
                    SaveConfigKey(pdb.db, DDK.Admin_Web_access_password);
                }
                SaveConfigKey(pdb.db, DDK.Admin_Web_access_domain);
                // The upper bound is the same constant ShowForm uses for this field's description,
                // so the shown range and the accepted range match.
                SaveConfigInt(DDK.HTTPtimeout, 5, maxHttpTimeout);
                SaveConfigInt(DDK.DCATimeout, 1, 100);

                SaveConfigInt(DDK.CCPrinterDataGatheringTimeout, 0, 1000);

                // Printed after every save attempt, including attempts where some fields were
                // rejected.
                w("<h3>" + StringName(DDK.Changes_take_effect_on_next_startup) + "</h3>");
            }
        }

        /// <summary>
        /// A null bound means no limit on that side, and both bounds are inclusive. An empty or
        /// non-numeric entry is rejected too, so a blank field prints an error instead of clearing
        /// the setting. With bounds 5 and 300, "4" and "301" fail while "300" is saved. A null
        /// bound prints as empty text, so bounds 0 and null give "(0 - )".
        /// </summary>
        private void SaveConfigInt(DDK ddk, int? minValue, int? maxValue)
        {
            string d = q("k" + (int)ddk);
            int s;
            if (!string.IsNullOrEmpty(d) && int.TryParse(d, out s)
                && !(minValue.HasValue && s < minValue)
                && !(maxValue.HasValue && s > maxValue)
                )
            {
                PsvConfig.Save(ddk, s);
            }
            else
            {
                w("<br>" + SN((int)ddk) + ": ");
                w(StringName(id_att_invalid) + (minValue.HasValue || maxValue.HasValue ? " (" + minValue + " - " + maxValue + ")" : null));
            }
        }

        /// <summary>
        /// Converts active printers between IP and DNS addressing only when the posted checkbox
        /// differs from the stored flag; an unchanged flag returns before any printer is touched.
        /// </summary>
        private void UpdateSaveDnsAddresses()
        {
            bool newDns = !string.IsNullOrEmpty(q("k" + PsvConfig.iKeyUseDnsAddresses));
            bool oldDns = PsvConfig.ReadBool(DDK.UseDnsAddresses);

            if (newDns == oldDns)
            {
                return;
            }


            // The flag is stored before the printers are converted, so it stays changed even if
            // the loop ends early.
            PsvConfig.Save(DDK.UseDnsAddresses, newDns);

            w(newDns ? "IP => DNS (" + StringName(DDK.Excluded_Manufactures_name_pattern) + ")" : "DNS => IP");

            // A separate database connection is opened for the printer updates and disposed when
            // the loop ends or throws.
            using (PsvDatabase pd = EditionOption.NewPsvDatabase())
            {
                string address, dns, address2;

                foreach (PSVPrinter p in psvdata.GetPrinter(0).Printers.Values)
                {
                    // The name lookups can be slow, so the loop stops with an exception once the
                    // browser disconnects; printers converted before that keep their new
                    // addresses.
                    if (!Response.IsClientConnected)
                    {
                        throw (new ApplicationException("lost connection"));
                    }
                    // Only active printers are converted, and PJL printers keep whatever address
                    // they have.
                    if (p.Status == PSVPrinter.iStatusActive
                        && (p.Protocol != "PJL") // always use DNS instead of IP for PJL
                        )
                    {
                        // DNS to IP: if the name does not resolve, the printer is left as it is
                        // and "?" is written.
                        if (p.Protocol == "DNS"
                            && !newDns
                            )
                        {
                            wf("<li>" + HttpUtility.HtmlEncode(p.Address) + " => ");
                            address = Engine.DNS2IPaddress(p.Address);
                            if (!string.IsNullOrEmpty(address))
                            {
                                w(HttpUtility.HtmlEncode(address));
                                UpdatePrinter(pd, p, address, "IP", PSVPrinter.iStatusActive);
                            }
                            else
                            {
                                w("?");
                            }
                        }
                        else if (p.Protocol == "IP")
                        {
                            if (newDns)
                            {
                                wf("<li>" + HttpUtility.HtmlEncode(p.Address) + " => ");
                                dns = Engine.DnsAddress(p.Address);
                                // An empty reverse lookup, or one that returns the IP text itself,
                                // leaves the printer on its IP address.
                                if (string.IsNullOrEmpty(dns)
                                    || dns == p.Address
                                    )
                                {
                                    w("?");
                                }
                                else
                                {
                                    w(HttpUtility.HtmlEncode(dns));
                                    address2 = Engine.DNS2IPaddress(dns);
                                    if (p.Address == address2)
                                    {
                                        // Stores the old IP and the found name as timestamped
                                        // values before the address is switched.
                                        p.SaveVarVal(pd, (int)DDK.General_Address, p.Address, DateTime.Now);
                                        p.SaveVarVal(pd, (int)DDK.Last_valid_DNS_address, dns, DateTime.Now);
                                        UpdatePrinter(pd, p, dns, "DNS", PSVPrinter.iStatusActive);
                                    }
                                    else
                                    {
                                        w(" reverse mismatch: " + HttpUtility.HtmlEncode(address2));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the in-memory printer first and then its database row. Any exception is written
        /// to the page and swallowed, so a failed update leaves the object changed but the row
        /// unchanged.
        /// </summary>
        private void UpdatePrinter(PsvDatabase pdb, PSVPrinter p, string address, string protocol, int status)
        {
            try
            {
                p.Address = address;
                p.Protocol = protocol;
                p.Status = status;

                pdb.Update("Printer",
                    "Address", p.Address,
                    "Protocol", p.Protocol,
                    "Status", p.Status
                    )
                    .Where.Fld("P_ID").EQ.Int(p.P_ID)
                    .Exec();
            }
            catch (Exception x)
            {
                wError(x);
            }
        }

        /// <summary>
        /// A key whose data dictionary GUI type is "5" is treated as a checkbox: an absent field
        /// becomes "false" and any posted value becomes "true". The exact string is then compared
        /// with the stored one. For example, with "true" stored and the box unchecked, "false" is
        /// saved and the method returns true.
        /// </summary>
        private bool SaveConfigKey(PsvDatabase pdb, DDK k)
        {
            string s = q("k" + (int)k);
            if (PsvConfig.datadict.GetKey((int)k).GUI == "5")
            {
                // checkbox
                s = string.IsNullOrEmpty(s) ? "false" : "true";
            }

            string old = PsvConfig.Read(k);
            if (old == s)
            {
                return false;
            }

            PsvConfig.Save((int)k, s);
            return true;
        }

        /// <summary>
        /// Recomputes each printer's status from its stored model value against the current
        /// exclusion patterns. Disabled printers are never touched, an active printer that is now
        /// excluded becomes inactive, and an inactive one that is no longer excluded becomes
        /// active.
        /// </summary>
        private void UpdateManufacturers(PsvDatabase pdb)
        {
            ExludedManufactures em = new ExludedManufactures();
            string s;
            bool excluded;
            int newstatus;

            foreach (PSVPrinter p in psvdata.GetPrinter(0).Printers.Values)
            {
                newstatus = p.Status;

                if (p.Status != PSVPrinter.iStatusDisabled)
                {
                    s = VarValLog.GetVarValue(pdb, p.P_ID, (int)DDK.General_Model);
                    excluded = em.IsExcluded(s);

                    if (p.Status == PSVPrinter.iStatusActive && excluded)
                    {
                        newstatus = PSVPrinter.iStatusInactive;
                    }
                    else if (p.Status == PSVPrinter.iStatusInactive && !excluded)
                    {
                        newstatus = PSVPrinter.iStatusActive;
                    }

                    if (p.Status != newstatus)
                    {
                        wf("<li>Changing state of " + HttpUtility.HtmlEncode(p.Address) + " : " + HttpUtility.HtmlEncode(s) + " : " + HttpUtility.HtmlEncode(p.Model) + " to " + (newstatus == PSVPrinter.iStatusInactive ? "Inactive" : "Active"));
                        try
                        {
                            pdb.DotSql.Update
                                .Tbl("Printer")
                                .Set.Fld("Status").EQ.Int(newstatus)
                                .Where.Fld("P_ID").EQ.Int(p.P_ID)
                                .Exec();
                            // The in-memory status changes only after the database update
                            // succeeds, so a failed row keeps its old status in both places.
                            p.Status = newstatus;
                        }
                        catch (Exception x)
                        {
                            wError(x);
                        }
                    }
                }
            }

            // Reload _psv session variable
            ReloadPSVData();
        }

        /// <summary>
        /// Builds one table row per setting inside a form that posts back to this page. Each input
        /// name follows the "k" plus key pattern that SaveData reads.
        /// </summary>
        private void ShowForm(PSVDB pdb)
        {
            StringElement se = DataDict.GetString(PsvConfig.iKeySnmpGet, iLanguageId);
            int i = PsvConfig.SnmpGetTimeout;

            w("<form name='pgform' action='ConfigTimeout.aspx' method='post'>");
                w("<table border=0 cellspacing=2 cellpadding=5>");

                ShowEditField(DDK.Admin_Web_access_user, "size=40");
                // The password is rendered with an empty value; this pairs with the save rule that
                // keeps the stored password when the field is left empty.
                ShowEditField(DDK.Admin_Web_access_password, null, "size=40 type=password");
                ShowEditField(DDK.Admin_Web_access_domain, "size=40");
                // Browsers do not post disabled inputs, so the site GUID is shown but never
                // submitted.
                ShowEditField(DDK.SiteGUID, PsvConfig.SiteGUID, "size=40 disabled");

                ShowEditField(DDK.SNMPget_Community, PsvConfig.SnmpGetCommunity);
                // This is the two-argument overload, so the null is the attribute string and the
                // value is read from the stored configuration.
                ShowEditField(DDK.SNMPget_Timeout_ms, null);

                wtr(sBgColor);
                wtd(se.Name);
                // Built by hand instead of with a helper so the description can show the SNMP
                // timeout bounds that SaveData checks.
                wtd("<input maxlength=4 size=2 name='k" + PsvConfig.iKeySnmpGet + "' value='" + i + "'>");
                wtd(se.Desc + " (" + PsvConfig.iSnmpGetTimeoutMin + " - " + PsvConfig.iSnmpGetTimeoutMax + ")");
                w("");

                ShowEditField(DDK.UPNPinterval, "size=2");
                ShowInputText(DDK.HTTPtimeout, 3, 5, maxHttpTimeout);

                i = PsvConfig.StatusIconTimeout;
                se = DataDict.GetString(PsvConfig.iKeyStatusIconTimeout, iLanguageId);
                wtr(sBgColor);
                wtd(se.Name);
                wtd("<input maxlength=4 size=2 name='k" + PsvConfig.iKeyStatusIconTimeout + "' value='" + i + "'>");
                wtd(se.Desc);
                w("");

                se = DataDict.GetString(PsvConfig.iKeyAutoRefreshTimeout, iLanguageId);
                wtr(sBgColor);
                wtd(se.Name);
                wtd("<input maxlength=4 size=2 name='k" + PsvConfig.iKeyAutoRefreshTimeout + "' value='" + PsvConfig.AutoRefreshTimeout + "'>");
                wtd(se.Desc);
                w("");

                ShowInputText(DDK.RetryInterval, 2);
                ShowInputText(DDK.RetryMaxIntervalForPrinter, 2);
                ShowInputText(DDK.StatusIconRefreshInterval, 2);
                ShowInputText(DDK.CCPrinterDataGatheringTimeout, 2);

                se = DataDict.GetString(PsvConfig.iKeyAutoSetOnline, iLanguageId);
                wtr(sBgColor);
                wtd(se.Name);
                wtd("<input type=checkbox name='k" + PsvConfig.iKeyAutoSetOnline + "'" + (PsvConfig.AutoSetOnline ? " checked" : "") + ">");
                wtd(se.Desc);
                w("");

                ShowInputText(DDK.DCATimeout, 2);

                // Three nested loops over these two parts give 2 x 2 x 2 = 8 swatches, from
                // #FFFFFF to #CCCCCC. Clicking a swatch copies its colour into the text box and
                // its background.
                string[] hexColorRomperts = new string[] { "FF", "CC" };

                string color, kx, color2;
                foreach (DDK ddk in ddkColors)
                {
                    se = DataDict.GetString((int)ddk, iLanguageId);
                    wtr(sBgColor);
                    color = PsvConfig.Read(ddk);
                    wtd(se.Name);
                    kx = "k" + (int)ddk;
                    // The stored colour is HTML-encoded both as the input value and inside the
                    // style attribute.
                    w("<td><input type=text size=7 name='" + kx + "' value='" + HttpUtility.HtmlEncode(color) + "' style='background-color:" + HttpUtility.HtmlEncode(color) + "'>");
                    w(" <table style='display:inline;' bgcolor=silver cellspacing=1><tr>");
                    foreach (string h1 in hexColorRomperts)
                    {
                        foreach (string h2 in hexColorRomperts)
                        {
                            foreach (string h3 in hexColorRomperts)
                            {
                                color2 = "#" + h1 + h2 + h3;
                                wtd("<span title='" + color2 + "' onclick='javascript:{document.pgform." + kx + ".value=\"" + color2 + "\";document.pgform." + kx + ".style.backgroundColor=\"" + color2 + "\";}'>&nbsp;&nbsp;&nbsp;</span>", color2);
                            }
                        }
                    }
                    w("</tr></table></td>");
                    w("<td>" + se.Desc + "</td>");
                    w("");
                }
                ShowInputText(DDK.ExcludeManufactures, 40);
                ShowInputText(DDK.ExcludeManufacturesExpansion, 40);
                ShowInputCheckbox(DDK.UseDnsAddresses, null);
                // Shown disabled, so the browser never posts it, and SaveData does not read this
                // key.
                ShowInputCheckbox(DDK.BadWSDLCannotUse, "disabled='disabled'");
                ShowInputCheckbox(DDK.UsingVLI, null);
                ShowInputCheckbox(DDK.QueryPJL, null);
                wtr(sBgColor);
                    w("<td>");
                    w("");
                    w("<td colspan=2>");
                    wSubmit("btnSave", "Save");
                    w("</td>");
                w("</tr></table>");
            w("</form>");

            // Back to Main Page
            w("<a href='printers.aspx'>" + StringName(DDK.PSV_NET_Main_Menu) + "</a>");
            // The printer group editor link is left out when the edition is "ez", compared without
            // regard to case.
            if (string.Compare(Edition, "ez", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                w(" | <a href='PrinterGroupEdit.aspx?P_ID=0&ShowAll=true' title='" + StringName(DDK.Printer_Group_Editor) + "'>" + StringName(DDK.printer_Groups) + "</a>");
            }
            w(" | <a href='Discovery.aspx'>" + StringName(DDK.AddPrinters) + "</a>");
        }

        private void ShowEditField(DDK k, string attributes)
        {
            ShowEditField(k, PsvConfig.Read(k), attributes);
        }

        private void ShowEditField(DDK k, string value, string attributes)
        {
            wtr(sBgColor);
            wtd(SN(k));
            wtd("<input name='k" + (int)k + "' value='" + HttpUtility.HtmlEncode(value) + "' " + attributes + ">");
            wtd(StringDesc(k));
            w("");

        }

        /// <summary>
        /// Rows get the same layout as the other fields, with a line break inserted after every
        /// period of the description.
        /// </summary>
        private StringElement ShowInputCheckbox(DDK ddk, string attributes)
        {
            StringElement se = DataDict.GetString((int)ddk, iLanguageId);
            wtr(sBgColor);
            wtd(se.Name);
            wtd("<input type=checkbox name='k" + (int)ddk + "'" + (PsvConfig.ReadBool(ddk) ? " checked" : "") + " " + attributes + ">");
            wtd(se.Desc.Replace(".", ".<br>"));
            w("");
            return se;
        }

        private void ShowInputText(DDK ddk, int size)
        {
            ShowInputText(ddk, size, null, null);
        }

        /// <summary>
        /// The min and max values only change the description text; the input itself does not limit
        /// the number typed.
        /// </summary>
        private void ShowInputText(DDK ddk, int size, int? min, int? max)
        {
            StringElement se = DataDict.GetString((int)ddk, iLanguageId);
            wtr(sBgColor);
            wtd(se.Name);
            wtd("<input maxlength=255 size=" + size + " name='k" + (int)ddk + "' value='" + HttpUtility.HtmlEncode(PsvConfig.Read((int)ddk)) + "'>");
            wtd(se.Desc.Replace(".", ".<br>") + (min.HasValue || max.HasValue ? " (" + min + " - " + max + ")" : null));
            w("");
        }

        private const int minHttpTimeout = 5;
        /// <summary>
        /// Used both when saving and when showing the HTTP timeout, so the range the user sees
        /// matches the range that is checked.
        /// </summary>
        private const int maxHttpTimeout = 300;

        /// <summary>
        /// Used by both the save loop and the display loop, so the colour rows appear in this order
        /// and are saved under these keys.
        /// </summary>
        private DDK[] ddkColors = new DDK[] { DDK.PrinterStatusOfflineClrForMassTesterAndWebPage, DDK.PrinterStatusOfflineClrForWebpageForDisplayedPrinter };
        /// <summary>
        /// Background colour passed to every table row of the form.
        /// </summary>
        private string sBgColor = "#f0f0f0";



	}
}
