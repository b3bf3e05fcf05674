/*
 * Adds one printer by address and then renders the add form again. Page_Load reads the request
 * values, checks or resolves the address and skips excluded addresses. It then takes one of two
 * paths: DiscoverMonoMfp saves a model and MAC read through MonoMfp, while DoDiscovery reads
 * values over SNMP into dsnmpData, which SavePrinter and DBSaveVar then write out. LoadData must
 * run before any lookup by address or MAC, and the OID maps must be filled before the SNMP reads.
 * A successful save sets iP_ID, which ShowPrinterLink uses to send the browser to the new
 * printer's page.
 */
using System;
using System.Collections.Generic;
using System.Web;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using PSVCore;

namespace OBTAVEL.Web {
    public class PrinterForm : PageBase4 {
        /// <summary>
        /// Filled from the request in Page_Load; sAddress is later replaced by the resolved IP when
        /// a host name was entered.
        /// </summary>
        string sAddress = string.Empty;
        string sCommunity = string.Empty;
        string sGroup = string.Empty;

        private PSVDB pdb1 = null;
        /// <summary>
        /// Set only by DiscoverMonoMfp (through DBSavePrinter's out value) and at the end of
        /// SavePrinter, and read by ShowPrinterLink.
        /// </summary>
        private int iP_ID;

        /// <summary>
        /// Maps each OID to read to its DDK key; DBSaveVar stores only dsnmpData entries whose OID
        /// is a key here.
        /// </summary>
        private Dictionary<string, int> dOid2Key = new Dictionary<string, int>();
        private bool bMonoMFP;
        /// <summary>
        /// Stays null until LoadModelNameOids runs, which uses null to mean the model OIDs are not
        /// loaded yet.
        /// </summary>
        private Dictionary<string, int> dModelOids2Key;
        /// <summary>
        /// Both lookups are rebuilt by LoadData and updated in place after each save.
        /// </summary>
        private Dictionary<string, PSVPrinter> dAddress2PSVPrinter;
        private Dictionary<string, PSVPrinter> dMacAddr2PSVPrinter;
        /// <summary>
        /// Holds one value per OID from DoDiscovery; its indexer overwrites, so reading an OID
        /// again replaces the old value.
        /// </summary>
        private Dictionary<string, SnmpData> dsnmpData = new Dictionary<string, SnmpData>();

        protected void Page_Load(object sender, EventArgs e) {
            try {
                ShowPageHeader(DDK.PrinterAdd);



                sAddress = q("address");
                sGroup = q("group");
                sCommunity = q("community");
                // Any non-empty MonoMFP value selects the mono path; a checked checkbox sends a
                // value, and an unchecked one sends nothing.
                bMonoMFP = (!string.IsNullOrEmpty(q("MonoMFP")));

                if (qs("cmdAdd") != "") {
                    if (string.IsNullOrEmpty(sAddress)) {
                        throw new ApplicationException("Address?");
                    }

                    // IsValidIPAddress writes its "Invalid address." message before returning
                    // false, so a host name shows that text and is then resolved.
                    if (! IsValidIPAddress(sAddress)) {
                        sAddress = Engine.DNS2IPaddress(sAddress);
                        if (string.IsNullOrEmpty(sAddress)) {
                            // The thrown message reaches the catch at the end of Page_Load, and
                            // the form is not rendered.
                            throw new ApplicationException("Address??");
                        }
                    }
                    using (pdb1 = NewPSVDB()) {
                        // An excluded address gets only the notice, and the form below is still
                        // rendered.
                        if (IPExcluded(sAddress)) {
                            w("<br><b>" + StringName(DDK.ExcludedIP) + "</b><br>");
                        } else {
                            if (bMonoMFP) {
                                wf("<p>" + StringName(DDK.Adding) + " " + StringName(DDK.MonochromeMFP) + " " + StringName(DDK.Device) + ": " + HttpUtility.HtmlEncode(sAddress) + " ...<p>");
                                // No ShowPrinterLink call is needed here because DiscoverMonoMfp
                                // makes that call itself after its save.
                                if (DiscoverMonoMfp(sAddress)) {
                                    return;
                                }
                            } else {
                                wf("<p>" + StringName(DDK.AddingPrinter) + ": " + HttpUtility.HtmlEncode(sAddress) + " ...<p>");
                                if (DoDiscovery()) {
                                    ShowPrinterLink();
                                    return;
                                }
                            }

                            // Reached when discovery or saving returned false; the form that
                            // follows is prefilled with the entered values so the user can retry.
                            w("<br><b>" + StringName(DDK.AddPrinterFailed) + " " + HttpUtility.HtmlEncode(sAddress) + " " + StringName(DDK.RetryMsg) + "</b><br><br>");
                        }
                    }
                }

                w("<form action='PrinterForm.aspx' name='PrinterForm'>");
                w("<table cellspacing=1 cellpadding=3>");
                w("<tr><td>" + StringName(DDK.Address) + "</td>");
                w("<td><input name='address'  value='" + HttpUtility.HtmlEncode(sAddress) + "' size='15' maxlen='15'></td></tr>");

                // Plain string comparison of the version text; for example "3.7" and "3.8" show
                // the checkbox, but "3.6" does not.
                if (string.Compare(PsvConfig.Version, "3.7", StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    w("<tr><td>" + StringName(DDK.MonochromeMFP) + "</td>");
                    w("<td><input type='checkbox' name='MonoMFP' " + (bMonoMFP ? "checked" : "") + "></td></tr>");
                }
                // The group selector appears in every edition except "ez", compared in any letter
                // case.
                if (string.Compare(this.Edition.ToLower(), "ez", StringComparison.InvariantCultureIgnoreCase) != 0) {
                    w("<tr><td>" + SN(DDK.PrinterGroup) + ":</td><td><select name='group'>");
                    w("<option>");
                    w("</option>");
                    int iSelectedPrinterGroupIDInt;
                    // TryParse leaves 0 when the group value is empty or not a number.
                    int.TryParse(sGroup, out iSelectedPrinterGroupIDInt);
                    wPrinterGroupOption(d.GetPrinter(0), iSelectedPrinterGroupIDInt, 0);
                    w("</select></td></tr>");
                }

                w("<tr><td>" + SN(DDK.SNMPgetCommIP) + ":</td><td><input name='community'  value='" + HttpUtility.HtmlEncode(sCommunity) + "' size='10'></td></tr>");
                w("");
                wDistance();
                wButtonLink(StringName(DDK.PrinterTypes), "Discovery.aspx?mode=typesform");
                w("</td><td><input type=submit name='cmdAdd' value=' " + SN(DDK.Add) + " '></td></tr>");
                w("</table></form>");
            } catch (Exception ex) {
                // Any exception from the steps above ends output at this point, and its message is
                // passed to we.
                we(ex.Message);
            }
        }

        private void ShowPrinterLink() {
            string sUrl = "Printer1.aspx?P_ID=" + iP_ID.ToString() + "&refresh=true";
            w("<script>document.location='" + sUrl + "';</script>");   // browser doesn't redirect if response has already been sent above
            w("<p><a href='" + sUrl + "'>" + StringName(DDK.ClickFollow) + "</a>");
        }

        /// <summary>
        /// Handles a monochrome MFP without SNMP discovery. A model name containing "4545" is sent
        /// to DoDiscovery instead. Otherwise it lists the model and the MonoMfp data, reads the MAC
        /// and looks that MAC up in the printers loaded by LoadData. A match marked deleted stops
        /// with an edit link. A live match is edited, and no match is added, through DBSavePrinter
        /// with protocol "XML" and subnet 0. Exceptions go to wError and return false.
        /// </summary>
        private bool DiscoverMonoMfp(string sAddress) {
            try {
                string sModel = MonoMfp.GetModelName(sAddress);
                if (sModel.Contains("4545")) {
                    return DoDiscovery();
                }

                LoadData();
                wf("<li>" + StringName(DDK.ModelName) + ": " + HttpUtility.HtmlEncode(sModel));
                Dictionary<int, string> dData = MonoMfp.GetMonoMfpData(sAddress, DataDict);
                foreach (var kvp in dData) {
                    w("<li>" + StringName(kvp.Key) + ": " + HttpUtility.HtmlEncode(kvp.Value));
                }
                string sMacAddr = string.Empty;
                MonoMfp.GetParameters(sAddress, ref sMacAddr);
				w("<li>" + StringName(DDK.MACaddress) + ": " + sMacAddr);

                PSVPrinter pPSVPrt = null;
                // TryGetValue leaves pPSVPrt null for an unknown MAC, and that null makes
                // DBSavePrinter add a new record.
                dMacAddr2PSVPrinter.TryGetValue(sMacAddr, out pPSVPrt);
                string sMsg = "";
                if (pPSVPrt != null) {
                    if (pPSVPrt.Status != 0) {
                        wf("<br><b>" + StringName(DDK.AddPrinterFailed) + " " + HttpUtility.HtmlEncode(sAddress) + " " + StringName(DDK.MarkDeleted) + ". <a href='PrinterEdit.aspx?P_ID=" + pPSVPrt.P_ID + "'> " + StringName(DDK.Edit) + " </a> " + StringName(DDK.ReverseDeleted) + ".</b>");
                        return false;
                    }                   
                    // LoadData also indexes printers by their wMacAdress2 value, so a printer
                    // found through that key has a different MACaddress. It gets the
                    // already-listed message but is still passed on as the existing record.
                    if (pPSVPrt.MACaddress == sMacAddr) {
                        sMsg = StringName(DDK.UpdatingInfo);
                        iP_ID = pPSVPrt.P_ID;
                    } else {
                        sMsg = StringName(DDK.PrintAlreadyListed);
                    }
                } else {
                    if (dMacAddr2PSVPrinter.ContainsKey(sMacAddr)) {
                        sMsg = StringName(DDK.PrintAlreadyListed);
                    } else {
                        sMsg = StringName(DDK.IPMatchSaveP);
                    }
                }

                w("<br><b>" + sMsg + "</b>");
                Printer1 p = new Printer1();
                p.sAddress = sAddress;
                p.sMacAddress = sMacAddr;
                p.sLocation = string.Empty;
                p.sModel = sModel;
                p.sName = string.Empty;
                int iSelectedPrinterGroupIDInt;
                // The group ID is parsed the same way as in Page_Load, so an empty group gives 0.
                int.TryParse(sGroup, out iSelectedPrinterGroupIDInt);
                PSVPrinter pPGroup = d.GetPrinter(iSelectedPrinterGroupIDInt);
                bool bRet = DBSavePrinter(sAddress, "XML", p, pPSVPrt, 0, pPGroup, out iP_ID);	// 0 = subnet
                ReloadPSVData();
                ShowPrinterLink();
                return bRet;
            } catch (Exception ex) {
				wError(ex);
				return false;
			}
        }

        /// <summary>
        /// Runs SNMP discovery, reads every OID registered in dOid2Key, saves the printer from
        /// those values and reloads the data. It returns false when discovery fails or SavePrinter
        /// fails.
        /// </summary>
        private bool DoDiscovery() {
            using (PSVIP ip = new PSVIP()) {
                // A blank or whitespace-only community falls back to the configured one; a
                // community that isn't blank is used as typed, without trimming.
                string community = sCommunity.Trim() == "" ? OBTAVEL.Common.PsvConfig.SnmpGetCommunity : sCommunity;
                if (ip.DiscoverPrinter(sAddress, community, 30)) {
                    if (bDebug) {
                        w("<br>Discovered printer with address: " + HttpUtility.HtmlEncode(sAddress));
                    }

                    // Both loaders must run before the loop, because the loop reads only the OIDs
                    // they register; the model-name OIDs are also read one by one.
                    Loadoids();
					LoadModelNameOids();
					foreach (string oid in dOid2Key.Keys) {
                        string sValue = ip.SNMPGet1(sAddress, oid, community, PsvConfig.SnmpGetTimeout);
                        // When the OID mapped to DDK.Model returns nothing, each model-name OID is
                        // tried in turn and every attempt is written out. The first non-empty
                        // value is stored under the DDK.Model OID, which is where SavePrinter
                        // reads the model.
                        if (oid == "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0" && string.IsNullOrEmpty(sValue)) {
                            foreach (string sModelOid in dModelOids2Key.Keys) {
                                sValue = ip.SNMPGet1(sAddress, sModelOid, community, PsvConfig.SnmpGetTimeout);
                                w("<br> " + StringName(DDK.ModelKey) + " = " + dModelOids2Key[sModelOid] + " " + StringName(DDK.VALUE) + ": " + HttpUtility.HtmlEncode(sValue));
                                if (! string.IsNullOrEmpty(sValue)) {
                                    break;
                                }
                            }
                        }
                        // Every value is stored with the octet-string type, whatever its real SNMP
                        // type is.
                        SnmpData p = new SnmpData() { oid = oid, value = sValue, type = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString };
                        dsnmpData[oid] = p;
                    }

                    if (! SavePrinter()) {
                        return false;
                    }

                    ReloadPSVData();
                } else {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Saves the discovered printer from dsnmpData. It takes the MAC from the DDK.wMacAdress
        /// OID, falling back to the DDK.wMacAdress2 OID when that value is empty or all zeros, and
        /// returns false if both are empty. After the save it puts the printer in the chosen group
        /// and stores the variables. It then updates both lookups and sets the iP_ID field.
        /// </summary>
        private bool SavePrinter() {
            try {
                LoadData();
                string sMacAddr = dsnmpData.ContainsKey("1.3.6.1.2.1.2.2.1.6.1") ? dsnmpData["1.3.6.1.2.1.2.2.1.6.1"].value : null;	// wired
				if (string.IsNullOrEmpty(sMacAddr) || sMacAddr == "00-00-00-00-00-00") {
					sMacAddr = dsnmpData.ContainsKey("1.3.6.1.2.1.2.2.1.6.2") ? dsnmpData["1.3.6.1.2.1.2.2.1.6.2"].value : null;	// wireless
				}
				if (string.IsNullOrEmpty(sMacAddr)) {
					return false;
				}
                PSVPrinter p = null;
                // This local hides the field of the same name, so only the assignment at the end
                // of the method changes the field.
                int iP_ID = 0;
                DDK ddk;
                using (PsvDatabase datap = EditionOption.Current.GetPsvDatabase()) {
                    // The indexers here need entries for the DDK.Model, DDK.DeviceName and
                    // DDK.Location OIDs. DoDiscovery stores a value for every OID that Loadoids
                    // registers, so these entries exist when it calls this method.
                    ddk = OBTAVEL.Common.Database.Tables.Printer.SavePrinter(datap, d, sAddress, string.Empty, dsnmpData["1.3.6.1.4.1.2001.1.1.1.1.1.3530.0"].value, null, "IP", sMacAddr, dsnmpData["1.3.6.1.2.1.1.5.0"].value, dsnmpData["1.3.6.1.2.1.1.6.0"].value, 
                        string.Empty, 0, 0, null, false, out p, out iP_ID);
                    // Only MACMatchSaveP stops the save here, with a duplicate notice and an edit
                    // link for the returned ID; every other outcome goes on to the null check of
                    // p.
                    switch (ddk) {
                        case DDK.MACaddressIsNullOrEmptyInSavePrinter:
                            StringName(DDK.PrintAlreadyListed);
                            break;
                        case DDK.MACaddressIsInPDB:
                            StringName(DDK.MACaddressIsInPDB);
                            break;
                        case DDK.IPMatchSaveP:
                        case DDK.SuccessIPMatchSaveP:
                            StringName(DDK.IPMatchSaveP);
                            break;
                        case DDK.MACMatchSaveP:
                            wf("<br><b>" + StringName(DDK.AddPrinterFailed) + " " + HttpUtility.HtmlEncode(sAddress) + " " + StringName(DDK.DuplicateSerial) + ". <a href='PrinterEdit.aspx?P_ID=" + iP_ID + "'> " + StringName(DDK.Edit) + " </a> " + StringName(DDK.ReverseDeleted) + ".</b>");
                            return false;
                        case DDK.ReplaceMACmatchSaveP:
                            StringName(DDK.UpdatingInfo);
                            break;
                        case DDK.SuccessRedundantSaveP:
                            break;
                    }
                }
                if (p == null) {
                    return false;
                }

                int iSelectedPrinterGroupIDInt;
                int.TryParse(sGroup, out iSelectedPrinterGroupIDInt);
                PSVPrinter pGroup = d.GetPrinter(iSelectedPrinterGroupIDInt);
                using (PSVDB datap = NewPSVDB()) {
                    if (pGroup != null) {
                        if (p != null || p.pGroup != pGroup) {
                            try {
                                datap.SavePrinterGroup(pGroup.P_ID, p.P_ID);
                            } catch {
                            }
                        }
                    }
                    DBSaveVar(datap, p.P_ID);
                }

                dAddress2PSVPrinter[p.Address] = p;
                dMacAddr2PSVPrinter[p.MACaddress] = p;
                this.iP_ID = p.P_ID;
                return true;
            } catch (Exception ex) {
				Engine.LogError(ex);
				w("<p>Error: " + ex.Message);
				return false;
			}
        }

        /// <summary>
        /// Writes a printer record and its variables. With p null it adds a new record, starting
        /// from ID 0; otherwise it edits p's record and passes p's old status. SavePrinterDiscovery
        /// fills iP_ID by ref. The out value stays -1 if an exception occurs before that call. The
        /// result is DBSaveVar's result, so a record can be saved while the method still returns
        /// false.
        /// </summary>
        private bool DBSavePrinter(string sAddress, string sProtocol, Printer1 p1, PSVPrinter p, int iSubnetID, PSVPrinter pGroup, out int iP_ID) {
            iP_ID = -1;

            try {
                using (PSVDB pdb1 = NewPSVDB()) {

                    PsvDatabase.SaveType iAddNew;
                    int iOldStatus = 0;
                    if (p == null) {
                        iAddNew = PsvDatabase.SaveType.ADD;
                        iP_ID = 0;
                        iOldStatus = 0;
                    } else {
                        iAddNew = PsvDatabase.SaveType.EDIT;
                        iP_ID = p.P_ID;
                        iOldStatus = p.Status;
                    }
                    if (! pdb1.SavePrinterDiscovery(iAddNew, ref iP_ID, sAddress, p1.sMacAddress, p1.sModel, p1.sName, p1.sLocation, "", iSubnetID, sProtocol, iOldStatus)) {
                        return false;
                    }

                    bool bVars = DBSaveVar(pdb1, iP_ID);

                    if (p == null) {
                        p = new PSVPrinter(0);
                        p.P_ID = iP_ID;
                        p.Address = sAddress;
                        p.Protocol = sProtocol;
                        p.MACaddress = p1.sMacAddress;
                        p.Model = p1.sModel;
                        p.Name = p1.sName;
                        p.Location = p1.sLocation;
                        p.Contact = "";
                        p.SubnetID = iSubnetID;
                        // A new printer is added to both lookups so later checks in the same
                        // request find it.
                        dAddress2PSVPrinter[p.Address] = p;
                        dMacAddr2PSVPrinter[p.MACaddress] = p;
                    } else {
                        // When the address has changed, the printer is also indexed under the new
                        // address; its entry under the old address is left in place.
                        if (p.Address != sAddress) {
                            p.Address = sAddress;
                            dAddress2PSVPrinter[sAddress] = p;
                        }
                    }

                    if (pGroup != null) {
                        if (p == null || p.pGroup != pGroup) {
                            try {
                                pdb1.SavePrinterGroup(pGroup.P_ID, iP_ID);
                            } catch (Exception ex) {
                                // A failure to add the printer to the group is only logged, so the
                                // save still counts as done.
                                Engine.LogMessage("PrinterForm: Error adding to group. " + ex.Message);
                            }
                        }
                    }

                    return bVars;
                }
            } catch (Exception ex) {
                if (bDebug) { w("<li>DB Save Error: " + ex.Message + "<p>" + ex.StackTrace); }
				Engine.LogError(ex);
                return false;
            }
		}

        /// <summary>
        /// Stores every dsnmpData value whose OID is in dOid2Key, both as the current value and as
        /// a log entry, all with one timestamp. It writes nothing when dsnmpData is empty, and only
        /// DoDiscovery fills it. An exception stops the remaining inserts and returns false, but
        /// inserts already made stay.
        /// </summary>
        private bool DBSaveVar(PSVDB pdb1, int iP_ID) {
            try {
                DateTime Time1 = DateTime.Now;
                foreach (var s in dsnmpData.Keys) {
                    if (dOid2Key.ContainsKey(s)) {
                        int k = dOid2Key[s];
                        pdb1.InsertVarVal(iP_ID, k, dsnmpData[s].value, Time1);
                        pdb1.InsertVarLog(iP_ID, k, dsnmpData[s].value, Time1);   // logged as collection logs a new value (the log's start is the printer's added date)
                    }
                }
            } catch (Exception ex) {
                if (bDebug) {
                    w("<li>####" + ex.StackTrace);
                }
				Engine.LogError(ex);
				return false;
            }
            return true;
        }

		/// <summary>
		/// Adds the OIDs of DDK.ModelName's sub-variables to both maps, once per page instance. It
		/// skips sub-variables whose OID is null or empty, and those keyed DDK.Model or
		/// DDK.SerialNumberPassword.
		/// </summary>
		private void LoadModelNameOids() {
			if (dModelOids2Key == null) {
				dModelOids2Key = new Dictionary<string, int>();
				KeyElement ke = DataDict.GetKey((int)DDK.ModelName);
				foreach (KeyElement k in ke.alSubVars) {
					if (k.sOID != null && k.sOID != "" &&
						k.iKey != (int)DDK.Model && k.iKey != (int)DDK.SerialNumberPassword) {
						dOid2Key[k.sOID] = k.iKey;
						dModelOids2Key[k.sOID] = k.iKey;
					}
				}
			}
		}

        /// <summary>
        /// Registers five fixed OIDs; the indexer makes repeated calls harmless.
        /// </summary>
        private void Loadoids() {
            dOid2Key["1.3.6.1.2.1.2.2.1.6.1"] = (int)DDK.wMacAdress;
            dOid2Key["1.3.6.1.2.1.2.2.1.6.2"] = (int)DDK.wMacAdress2;
            dOid2Key["1.3.6.1.4.1.2001.1.1.1.1.1.3530.0"] = (int)DDK.Model;
            dOid2Key["1.3.6.1.2.1.1.6.0"] = (int)DDK.Location;
            dOid2Key["1.3.6.1.2.1.1.5.0"] = (int)DDK.DeviceName;
        }

        /// <summary>
        /// Creates new, empty lookups by address and by MAC. When d.RS_ID is non-zero they stay
        /// empty, so every lookup misses. Otherwise each device with protocol "", "IP", "DNS" or
        /// "XML" is indexed under its address and MAC, and also under its wMacAdress2 value when it
        /// has one; a later device with the same key replaces an earlier one.
        /// </summary>
        private void LoadData() {
			dAddress2PSVPrinter = new Dictionary<string, PSVPrinter>();
            dMacAddr2PSVPrinter = new Dictionary<string, PSVPrinter>();
            if (d.RS_ID != 0) {
				return;
			}

			foreach (PSVPrinter p in d.AllPrintDevices) {
				if (p.Protocol == "" || p.Protocol == "IP" || p.Protocol == "DNS" || p.Protocol == "XML") {
					dAddress2PSVPrinter[p.Address] = p;
					dMacAddr2PSVPrinter[p.MACaddress] = p;
                    string sWAddr = p.VarVal((int)DDK.wMacAdress2);
                    if (sWAddr != null) {
                        dMacAddr2PSVPrinter[sWAddr] = p;
                    }
					// DNS-named printers are also indexed under their resolved IP, so an entered
					// IP address matches them.
					if (p.Protocol == "DNS") {
						string sIPAddr = Engine.DNS2IPaddress(p.Address);
						if (sIPAddr != null) {
							dAddress2PSVPrinter[sIPAddr] = p;
						}
					}
				}
			}
        }

        /// <summary>
        /// Builds a new SNMPDiscovery and loads the exclude list on every call.
        /// </summary>
        private bool IPExcluded(string sAddress1) {
            using (SNMPDiscovery snmp1 = new SNMPDiscovery(d)) {
                snmp1.PopulateIPExcludes();
                return snmp1.IsAddressExcluded(sAddress1);
            }
        }

        private bool CheckPrintersIfAlreadyExists() {
            return false;
        }

        /// <summary>
        /// Returns false for an empty address, for parts that Util.BadAddress rejects (the message
        /// is written first), or for any exception during the check.
        /// </summary>
        private   bool IsValidIPAddress(string sAddress1) {
            try {
                if (sAddress1 == string.Empty ||
                    Util.BadAddress(sAddress1.Split('.'))) {
                    we("Invalid address.");
                    return false;
                }
            } catch{
                return false;
            }
            return true;
        }

        /// <summary>
        /// Emits a client-side validate function that runs validateIP on the PrinterForm address
        /// field with localized messages; if validateIP throws, the error is swallowed and validate
        /// returns true.
        /// </summary>
        private void WriteValidationScript()
        {
            w("<SCRIPT LANGUAGE='JavaScript' SRC='javascript/validateIP.js' TYPE='text/javascript'></SCRIPT>" + System.Environment.NewLine +
                "<SCRIPT LANGUAGE='JavaScript'>" + System.Environment.NewLine +
                "   function validate() {" + System.Environment.NewLine);
            string sIPName = SN(DDK.InvalidEntry) + " " + SN(DDK.IPaddress);
            string sIPentryIsBlank = SN(DDK.BlankEntry) + " " + SN(DDK.IPaddress);
            string sMustBeAnInteger = SN(DDK.WheresSNetMask) + ": " + SN(DDK.IPaddress) + " " + SN(DDK.MustBeAnInteger);
            w("try{"+
                    "       retVal = validateIP(document.PrinterForm.address, '" + SN(DDK.IPaddress) + "', '" + sIPName + "', '" + sIPentryIsBlank + "', '" + sMustBeAnInteger + "', true);" + System.Environment.NewLine + 
                    "          if (! retVal) {" + System.Environment.NewLine +
                    "              return false;" + System.Environment.NewLine +
                    "          } } catch(e) {}" + System.Environment.NewLine);
          
            w("      return true;" + System.Environment.NewLine +
                "   }" + System.Environment.NewLine);

            w("</SCRIPT>" + System.Environment.NewLine);
        }

        /// <summary>
        /// Holds the address, MAC, model, name and location that DiscoverMonoMfp passes to
        /// DBSavePrinter.
        /// </summary>
        class Printer1 {
            public string sMacAddress;
            public string sModel;
            public string sLocation;
            public string sAddress;
            public string sName;
        }
    }
}
