/*
 * Renders and handles a configuration page for the one printer selected by the P_ID request value,
 * and only administrators or holders of a feature access key may use it. Page_Load writes the
 * header and links, then opens a self-posting form whose mode drop-down chooses one handler. Most
 * handlers first act on their own posted button and then redraw their form, so a submit applies
 * the change and then shows the device state read back afterwards. Device state is reached over
 * SNMP, raw PJL on port 9100, or the device's web pages, and changed values are logged per printer
 * in the database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using OBTAVEL.Common.Accounting.TopAccess;
using static OBTAVEL.Common.OkiWebPage;
using OBTAVEL.Common.Web;
using PSVCore;
using PSVCore.PJLJobLog;
using PSVCore.Web;

namespace OBTAVEL.Web
{
	public class PrinterConfig : PageBase4
	{
		/// <summary>
		/// Parallel arrays: aiSetKeysName[i] is the label key for the SNMP OID key
		/// aiSetKeysSNMP[i]. Both arrays must keep the same length and order, because
		/// ShowPrinterProperties loops over one and indexes the other.
		/// </summary>
		private static int[] aiSetKeysName = new int[] { 122, 123, 422, 2641 };
		private static int[] aiSetKeysSNMP = new int[] { 4426, 4424, 4425, 2641 };

		protected void Page_Load(object sender, System.EventArgs e)
		{
// The access check runs before any output, and the return stops the rest of the page for a
// redirected user.
if(!UserIsAdmin() && !Features.HasAppAccess(4058))
			{
				Response.Redirect("LoginForm.aspx");
				return;
			}

			// int.Parse throws when P_ID is missing or not numeric, so a valid printer id must be
			// present in the request.
			PSVPrinter p = d.GetPrinter(int.Parse(RequestStr("P_ID")));
			PrinterDevice device = PrinterDevice.Load(p.P_ID);

			// Address, model and name are stored data that end up in the page header, so the
			// combined label is HTML-encoded.
			string sDeviceData = Server.HtmlEncode(p.Address + " (" + p.Model + "," + p.Name + " )");
			string sImage = "PrinterConfig.gif";
			string sHead = StringName(2153) + ": " + sDeviceData;
			PrintTextHead();
			string sHelpLink = "Printer1.aspx?P_ID=" + p.P_ID;
			CreatePageHeader(sImage, sHead, "help", "printerConfig", true, sHelpLink, "", "", "");

			w("");
			wButtonLink(StringName(DDK.Printer), "Printer1.aspx?P_ID=" + p.P_ID);

			// Edit Printer Entry
			if (UserIsAdmin() || Features.HasAppAccess(3015))
			{
				w("");
				wButtonLink(StringName(DDK.Edit_Printer), "PrinterEdit.aspx?P_ID=" + p.P_ID);
			}

			// A null or empty protocol, "IP" and "DNS" continue. Any other protocol writes a
			// message and returns before the form opens, so no configuration mode runs.
			if (p.Protocol != null && p.Protocol != "" && p.Protocol != "IP" && p.Protocol != "DNS")
			{
				w(StringName(4035));
				return;
			}

			ShowWebLinkToDevice(p, device);

			// The form posts back to this page with the same P_ID, so the chosen mode and any
			// pressed button arrive together in the next request.
			w("<form name='configForm' action='PrinterConfig.aspx?P_ID=" + p.P_ID + "' method='POST'>");

			// The returned mode is the posted one, or the first permitted one when none was
			// posted. A mode without a case below produces only the empty form.
			DDK iCMode = ShowConfigModeSelect(device);
			switch (iCMode)
			{
			case DDK.Web_Password:
				ShowWebPasswordForm(p, device);
				break;
			case DDK.Velrotro_SNMP_Settings:
				ShowSnmpSettings(device);
				break;
			case DDK.Printer_Properties:
				ShowPrinterProperties(p, device);
				break;
			case DDK.Control_Panel_Message:
				ShowControlPanelMessage(p);
				break;
			case DDK.PrinterOnlineStatus:
				ShowOnlineOffline(p, device);
				break;
			case DDK.Return_Status_When_Offline:
				Return_Status_When_Offline(p);
				break;
			case DDK.Restart_Printer:
				RestartPrinter(p);
				break;

			case DDK.Enable_Logging:
				EnableLogging(p);
				break;

			case DDK.Configure_Name_Location_Contact:
				ShowNameLocationContact(p);
				break;

			case DDK.Configure_IP_Filtering:
				ConfigureIpFiltering(p);
				break;
			}

			w("</form>");

			w("</body></html>");
		}

		/// <summary>
		/// The Enable and Disable buttons are written on every request. Only a posted button
		/// changes the device; otherwise the device's own page is just embedded.
		/// </summary>
		private void ConfigureIpFiltering(PSVPrinter p)
		{
			w(StringName(DDK.Configure_IP_Filtering) + ":");
			w(" <input type=submit value='Enable' name='cmdEnable'> ");
			w(" <input type=submit value='Disable' name='cmdDisable'> ");

			string address = p.IPaddress;

			// The stored IP address must be in IP form; a blank or non-IP address writes a message
			// and stops before any device call.
			if (string.IsNullOrEmpty(address) || !Engine.IsIPFormated(address))
			{
				w("Wrong IP address: " + address);
				return;
			}

			try
			{
				// The value from Engine.ComputerIPAddress is passed as both allowed-address
				// arguments when filtering is enabled.
				string ipAllow = Engine.ComputerIPAddress();
				if (bq("cmdEnable"))
				{
					wf("Enabling ip filtering at " + address + " allow: " + ipAllow + "... ");
					B6500Web.EnableIpFiltering(address, ipAllow, ipAllow);
					w("Done.");
				}
				else if (bq("cmdDisable"))
				{
					wf("Disabling ip filtering at " + address + "... ");
					B6500Web.DisableIpFiltering(address);
					w("Done.");
				}
				// The device page is embedded after either action, or when no button was pressed,
				// so the result can be checked straight away.
				w("<p><iframe width='700' height='1000' src='http://" + p.IPaddress + "/ipsectop.htm'/>");
			}
			catch (Exception ex)
			{
				wError(ex);
			}
		}

		/// <summary>
		/// The method works in two phases. Without the EnableLogging button it reads and shows the
		/// device's job-accounting state. With the button it reconfigures the device for logging.
		/// </summary>
		private void EnableLogging(PSVPrinter p)
		{
			bool bCheckOnly = bq("EnableLogging");

			if (!bCheckOnly)
			{
				w("<form action='PrinterConfig.aspx'>");

				string sDevEntry;
				using (PsvDatabase pdbx = EditionOption.Current.GetPsvDatabase())
				{
					// The stored entry under key 481 is given to the PJL connection. It also takes
					// part in the vendor check below.
					sDevEntry = VarValLog.GetVarValue(pdbx, p.P_ID, 481);
					NetworkPJLComm comm = new NetworkPJLComm(p.Address, p.Model, sDevEntry);
					PJLParser.PjlDictionary pld = new PJLParser.PjlDictionary();
					// CheckJA fills pld from the device, and UpdateDB stores those values for this
					// printer before any comparison is made.
					PJLPrinterUtilBase.CheckJA(comm, pld);
					PJLPrinterUtilBase.UpdateDB(pdbx, p.P_ID, pld);

					bool bShowTakeOverOption = false;
					string sServerId = pld.PjlValue("DINQUIRE OKIJOBACCOUNTSERVERID");
					string sCompatibleServerId = PsvConfig.Read(DDK.ServerID);

					if (Models.OkiModels.Contains(p.Model.ToUpper()) || Models.OkiPjlModels.Contains(p.Model.ToUpper()) || (!string.IsNullOrEmpty(sDevEntry) && sDevEntry.IndexOf("OKI") >= 0))
					{
						// A trimmed server id that differs from the configured one means a
						// different server id is set in the device, so a take-over checkbox is
						// offered. For example, "ABC " read from the device and "ABC" in the
						// configuration compare equal after Trim, so no take-over checkbox
						// appears.
						if (sServerId.Trim() != sCompatibleServerId)
						{
							w("Device is being managed by another tool<br/>");
							w("<input type=checkbox name='TakeOver'>Take Over");
							bShowTakeOverOption = true;
						}
					}

					string sGetLogging = pld.PjlValue("DINQUIRE OKIACCOUNTLOG");
					string sGetAccSystem = pld.PjlValue("DINQUIRE OKIJOBACCOUNTSYSTEM");
					string sCalcSystem;
					string sCalcLogging;

					// The expected system and logging values are computed from the read logging
					// value and whether a directory user is logged in. They are then compared with
					// what the device reports.
					PSVCore.PJLJobLog.PJLJobLogCollector.GetExpectedJAValues("logging", sGetLogging, p.IsDirUserLoggedIn(), out sCalcSystem, out sCalcLogging);

					// An empty logging value, or one containing "?", counts as not yet set. Then
					// only the accounting system value decides the result. For example, "?" with a
					// matching system value is reported as enabled.
					bool bLogging_notYetSet = (string.IsNullOrEmpty(sGetLogging) || sGetLogging.Contains("?"));

					bool bLoggingProblem = (sCalcSystem != sGetAccSystem) || ((!bLogging_notYetSet) && (sCalcLogging != sGetLogging));

					if (bLoggingProblem)
					{
						w("<p>Logging not enabled in device<br/>");
					}
					else
					{
						w("<p>Logging is enabled in device<br/>");
					}

					// The enable button appears only when there is something to fix or a take-over
					// is possible.
					if (bLoggingProblem || bShowTakeOverOption)
					{
						w("<input type=submit name=EnableLogging value='" + StringName(4505) + "'>");
					}

					w("<p><a href='Joblogs.aspx?mode=list&PID=" + p.P_ID + "'> Device Print Job Logs </a><br/>");
				}

				w("</form>");
				return;
			}

			try
			{
				bool bTakeOver = bq("TakeOver");
				using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					// The logging request is timestamped before the device type is checked, so the
					// attempt is recorded even for a device that is then rejected.
					p.SaveVarVal(pdb, 4270, "logging", System.DateTime.Now);
				}

				PrinterDevice device = PrinterDevice.Load(p.P_ID);
				// Only an OkiPjlDevice can be configured here; any other device type gets a
				// message and no device call.
				if (!(device is OkiPjlDevice))
				{
					wf("<br/>Device does not support logging.<br/>");
					return;
				}

				wf("Configuring device for logging...");
				OkiPjlDevice dev = device as OkiPjlDevice;
				// The take-over choice from the checkbox must be set before
				// VerifyDeviceConfiguration, which performs the device configuration. Any
				// exception from it is reported as a failed enable.
				dev.bTakeOver = bTakeOver;
				dev.VerifyDeviceConfiguration(null);
				wf("<br/>Logging Enabled in device.<br/>");
			}
			catch (Exception ex)
			{
				wf ("<p>Enable logging failed: ");
				wError(ex.Message);
			}
		}

		private void ShowWebLinkToDevice(PSVPrinter p, PrinterDevice device)
		{
			// Web link
			w("<p>Please use " + StringName(4037) + " " + StringName(4038) + ": ");
			w(Printers.PrinterWebLink(p, UserIsAdmin() && HTTPUtil.IsFirefox()));
			p.GetPassword();
		}

		/// <summary>
		/// The mode list comes from the comma-separated sub-keys of dictionary key 4339. Each key
		/// is filtered by device type, model or customer setting before it is shown as an option.
		/// </summary>
		private DDK ShowConfigModeSelect(PrinterDevice device)
		{
			// Config mode
			string sCModeKeys = RequestStr("ConfigMode");
			w("<br>" + StringName(4339) + ": ");
			w("<select name='ConfigMode' onChange='document.configForm.submit();'>");
			string[] aiCModeKeys = this.DataDict.GetKey(4339).SubKeys.Split(',');
			int iCMode;
			foreach (string sCModeKey in aiCModeKeys)
			{
				// A sub-key that is not numeric is skipped rather than failing the page.
				if (!int.TryParse(sCModeKey, out iCMode))
				{
					continue;
				}

				// For one model only two modes remain. Each later check removes a single mode for
				// devices that lack it, and key 4505 is always left out of the list.
				if (device.Model == "B6300" && iCMode != 4644 && iCMode != 4053)
				{
					continue;
				}

				if (4666 == iCMode && device.Model != "B6500")
				{
					continue;
				}

				if (4053 == iCMode && !(device is IPasswordChangeableDevice && device.Model != "MC560"))
				{
					continue;
				}

				if (4321 == iCMode && !(device is OkiDevice && device.Model != "B6300" && device.Model != "MC560"))
				{
					continue;
				}

				if (2901 == iCMode && (device is TopAccessDevice || device.Model == "B6300"))
				{
					continue;
				}

				// These two modes are listed only under one customer configuration value.
				if (PsvConfig.Customer != "BRAVERIA" && (iCMode == 4489 || iCMode == 4490))
				{
					continue;
				}

				if (4505 == iCMode)
				{
					continue;
				}

				if (iCMode == 4644 && (device.Model != "C710" && device.Model != "B6300"))
				{
					continue;
				}

				if (4315 == iCMode && (device.Model == "C710" || device.Model == "MC560"))
				{
					continue;
				}

				// When nothing was posted, the first key that survives the filters becomes the
				// selection. For example, sub-keys "x,4053,4321" skip "x", and if 4053 is allowed
				// it becomes the default.
				if (string.IsNullOrEmpty(sCModeKeys))
				{
					sCModeKeys = sCModeKey;
				}

				wOption(sCModeKey, StringName(iCMode), sCModeKeys);
			}
			wf("</select><p>");
			// If no key survives and no mode was posted, sCModeKeys is still empty or null and
			// this parse throws.
			return (DDK)int.Parse(sCModeKeys);
		}

		private void ShowOnlineOffline(PSVPrinter p, PrinterDevice device)
		{
			// A posted online or offline button is applied before the state is read, so the
			// display shows the state after the change.
			bool bOnline = bq("cmdOnline");
			bool bOffline = bq("cmdOffline");

			if (bOnline || bOffline)
			{
				wf(StringName(DDK.Set_to) + ": " + StringName((DDK)(bOnline ? 4316 : 4317)) + " ... ");
				SnmpUtil.SetPrinterOnline(p, bOnline);
			}

			// Only "0" or "1" is understood; any other reply, including null, is shown as not
			// supported.
			string sVal = SnmpUtil.GetPrinterOnline(p);
			if (sVal != "0" && sVal != "1")
			{
				w(StringName(DDK.Not_supported));
				return;
			}

			// "0" is shown with key 4316, the label the set path uses for online. The button then
			// offers the opposite state: for "0" it is named cmdOffline, so pressing it calls
			// SetPrinterOnline with false.
			string sStat = StringName((DDK)(sVal == "0" ? 4316 : 4317));
			w("<p>" + StringName(DDK.PrinterOnlineStatus) + ": " + sStat);
			w("<p><input type=submit name=" + (sVal == "0" ? "cmdOffline" : "cmdOnline") + " value='" + StringName(DDK.Set_to) + " " + StringName((DDK)(sVal == "0" ? 4317 : 4316)) + "'>");
		}

		private void ShowWebPasswordForm(PSVPrinter p, PrinterDevice device)
		{
			// A posted apply changes the password first, and the empty form is then redrawn.
			if (RequestStr("cmdApply") != "")
			{
				SubmitWebPassword(p, device);
			}

			w("<table cellpadding=4>");
			w("" +
				"<tr class='opscolor'><td>" + StringName(3805) + ":</td>" +
				"<td><input type='text' name='NewPassword' />" +
				"</td></tr>");
			w("<tr class='opscolor'><td></td><td>");
			wSubmit("cmdApply", StringName(DDK.Change_Password));
			w("</td></tr></table>");
		}

		/// <summary>
		/// An empty password is rejected before any storage or device call.
		/// </summary>
		private void SubmitWebPassword(PSVPrinter p, PrinterDevice device)
		{
			string sPassword = RequestStr("NewPassword");
			if (!string.IsNullOrEmpty(sPassword))
			{
				try
				{
					wf("<p>" + StringName(4580) + "... ");
					// The value is saved under 9010 before the device change and under 9011 only
					// after ChangePassword returns, so a device failure leaves just the 9010
					// record.
					p.SaveEncVarVal(pdbx, 9010, sPassword, System.DateTime.Now);
					((IPasswordChangeableDevice)device).ChangePassword(sPassword);
					p.SaveEncVarVal(pdbx, 9011, sPassword, System.DateTime.Now);
					wf(StringName(787) + ".");
					wf("<p>" + StringName(4331));
				}
				catch (Exception e)
				{
					wError(e.Message);
					w("<p>" + StringName(4341));
				}
			}
			else
			{
				wError("New password cannot be empty.");
			}
		}

		/// <summary>
		/// Double quotes and control characters are removed so the text can't end the quoted PJL
		/// value or start a new command line. For example, "Hi\r\n\"X\"" becomes "HiX". Null or
		/// empty input is returned unchanged.
		/// </summary>
		private static string PjlDisplayText(string sMsg)
		{
			if (string.IsNullOrEmpty(sMsg))
			{
				return sMsg;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder(sMsg.Length);
			foreach (char c in sMsg)
			{
				if (c != '"' && !char.IsControl(c))
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private void SetControlPanelMsg(string sAddress, string sProtocol, string sMsg)
		{
			sMsg = PjlDisplayText(sMsg);
			// The cleaned message is echoed, and an empty one is shown as an italic marker, so the
			// user sees exactly what was sent.
			wf(StringName(2901) + ": " + (!string.IsNullOrEmpty(sMsg) ? sMsg : "<i>empty</i>") + "... ");
			try
			{
				// Send failures are written to the page and not rethrown.
				Port9100.SendPjlControlPanelMsg(sAddress, sProtocol, sMsg);
				wf(StringName(787) + ".");
			}
			catch (Exception e)
			{
				wError(e.Message);
			}
		}

		private string GetOID(int iKey)
		{
			// The dictionary string for the key at variant 3 is used as the SNMP OID text.
			return DataDict.GetString(iKey, 3).Name;
		}

		/// <summary>
		/// Reads with the printer's read community. On failure it writes an inline note and returns
		/// null, and callers treat null as unreadable.
		/// </summary>
		private string SnmpGet(SnmpUtil snmpu, PSVPrinter p, int iKey)
		{
			try
			{
				return snmpu.Get(p.Address, p.GetCommunity(), GetOID(iKey));
			}
			catch (Exception ex)
			{
				w("<br><span style='width: 500px;'>" + StringName(4041) + " " + StringName(iKey) + ": " + ex.Message + " &nbsp; " + StringName(4042) + "</span>");
				return null;
			}
		}

		/// <summary>
		/// Writes with the separate write community. A non-empty returned string is an error
		/// message and is shown, not thrown.
		/// </summary>
		private void SnmpSet(SnmpUtil snmpu, PSVPrinter p, int iKey, string sValue)
		{
			string sCommunity = p.GetSnmpWriteCommunity();
			string sErrMsg = snmpu.SetRequest(p.Address, sCommunity, GetOID(iKey), sValue);
			if (sErrMsg != "")
			{
				w("<p><b><span style='width: 500px;'>" + StringName(4043) + " " + StringName(iKey) + ": " + sErrMsg + "</span></b>");
			}
		}

		private void ShowControlPanelMessage(PSVPrinter p)
		{
			// A posted apply sends the message first, and the entry form is then redrawn.
			if (qs("cmdApply") != "")
			{
				SubmitControlPanelMessage(p);
			}

			w("<p><table cellpadding=4>");
			w("" +
			  "<tr class='opscolor'><td>" + StringName(2901) + " (" + StringName(4340) + "):</td>" +
			  "<td><input name='msg'></td></tr>");
			w("<tr class='opscolor'><td></td><td><input name=cmdApply type=submit class=menubutton value='" + StringName(832) + "'></td></tr>");
			w("</table>");
		}

		private void SubmitControlPanelMessage(PSVPrinter p)
		{
			SetControlPanelMsg(p.Address, p.Protocol, q("Msg"));
		}

		private void ShowSnmpSettings(PrinterDevice device)
		{
			// Settings are applied before they are read back, so the form reflects the device
			// after the change.
			if (qs("cmdApply") != "")
			{
				SubmitSnmpSettings(device);
			}
			try
			{
				bool bSupportsSnmpV3;
				// The as-cast yields null for a device that is not an OkiDevice, and the resulting
				// exception lands in the general catch below.
				SnmpSettings snmpSettings = (device as OkiDevice).GetSnmpSettings(out bSupportsSnmpV3);

				w("<table cellpadding=4>");
				w("<tr class='opscolor'><td>" + StringName(4320) + ":</td>" +
				  "<td><select name='SNMPMode' onchange='document.configForm.submit();'>");
				// The mode select auto-submits, and the posted mode wins over the device's current
				// mode. That way, switching the mode redraws the fields for the new mode before
				// anything is applied.
				string sSnmpMode = RequestStr("SNMPMode", snmpSettings.Mode.ToString());
				wOption(SnmpMode.SNMPv1.ToString(), "SNMPv1", sSnmpMode);
				if (bSupportsSnmpV3)
				{
					wOption(SnmpMode.SNMPv3.ToString(), "SNMPv3", sSnmpMode);
					wOption(SnmpMode.SNMPv1v3.ToString(), "SNMPv1 + SNMPv3", sSnmpMode);
				}
				wOption(SnmpMode.Disable.ToString(), "DISABLE", sSnmpMode);
				w("</select></td></tr>");

				// SNMPv3 and combined mode show the v3 user and crypto fields. The context name is
				// displayed only, not posted as an input.
				if (sSnmpMode == SnmpMode.SNMPv3.ToString() || sSnmpMode == SnmpMode.SNMPv1v3.ToString())
				{
					w("<tr class='opscolor'>");
					wTdInput(StringName(4337), "SNMPUserName", snmpSettings.UserName ?? "root");
					w("");
					w("<tr class='opscolor'><td>" + StringName(4338) + ":</td>" +
					  "<td>" + (snmpSettings.ContextName ?? "v3context") + "</td></tr>");
					w("<tr class='opscolor'>");
					wTdInput(StringName(4333), "SNMPAuthPassphrase", snmpSettings.AuthPassphrase);
					w("");
					w("<tr class='opscolor'><td>" + StringName(4334) + ":</td>" +
					  "<td><select name='SNMPAuthAlgorithm'>");
					foreach (string snmpAuthAlgorithm in Enum.GetNames(typeof(SnmpAuthAlgorithm)))
					{
						// The algorithm options are marked from the device's current algorithm,
						// not from a posted value.
						wOption(snmpAuthAlgorithm, snmpAuthAlgorithm, snmpSettings.AuthAlgorithm.ToString());
					}
					w("</select></td></tr>");
					w("<tr class='opscolor'>");
					wTdInput(StringName(4335), "SNMPPrivacyPassphrase", snmpSettings.PrivacyPassphrase);
					w("");
					w("<tr class='opscolor'><td>" + StringName(4336) + ":</td>" +
					  "<td><select name='SNMPPrivacyAlgorithm'>");
					foreach (string snmpPrivacyAlgorithm in Enum.GetNames(typeof(SnmpPrivacyAlgorithm)))
					{
						wOption(snmpPrivacyAlgorithm, snmpPrivacyAlgorithm, snmpSettings.PrivacyAlgorithm.ToString());
					}
					w("</select></td></tr>");
				}

				// A read community is shown for v1 and combined mode, but a write community only
				// for pure v1.
				if (sSnmpMode == SnmpMode.SNMPv1.ToString() || sSnmpMode == SnmpMode.SNMPv1v3.ToString())
				{
					w("<tr class='opscolor'>");
					wTdInput(StringName(4332), "SNMPReadCommunity", snmpSettings.ReadCommunity ?? PsvConfig.SnmpGetCommunity);
					w("");
				}

				if (sSnmpMode == SnmpMode.SNMPv1.ToString())
				{
					w("<tr class='opscolor'>");
					wTdInput(StringName(4319), "SNMPWriteCommunity", snmpSettings.WriteCommunity ?? PsvConfig.SnmpGetCommunity);
					w("");
				}

				w("<tr class='opscolor'><td></td><td>");
				wSubmit("cmdApply", StringName(DDK.Apply));
				w("</td></tr></table>");

				// A warning is shown for any mode other than pure v1.
				if (sSnmpMode != SnmpMode.SNMPv1.ToString())
				{
					wError(StringName(4324));
				}
			}
			catch (AccessViolationException e)
			{
				w("<p>Unable to load SNMP settings: " + e.Message + "</p>");
				w("<p>" + StringName(4341));
			}
			catch (Exception e)
			{
				w("<p>Unable to load SNMP settings: " + e.Message + "</p>");
			}
		}

		private void SubmitSnmpSettings(PrinterDevice device)
		{
			try
			{
				wf(StringName(4581) + "... ");
				using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					SnmpSettings snmpSettings = new SnmpSettings();
					// Enum.Parse throws on a missing or unknown mode or algorithm name. The catch
					// reports it before anything is logged.
					snmpSettings.Mode = (SnmpMode)Enum.Parse(typeof(SnmpMode), RequestStr("SNMPMode"));
					if (snmpSettings.Mode == SnmpMode.SNMPv3 || snmpSettings.Mode == SnmpMode.SNMPv1v3)
					{
						snmpSettings.UserName = RequestStr("SNMPUserName");
						snmpSettings.ContextName = RequestStr("SNMPContextName");
						snmpSettings.AuthPassphrase = RequestStr("SNMPAuthPassphrase");
						snmpSettings.AuthAlgorithm = (SnmpAuthAlgorithm)Enum.Parse(typeof(SnmpAuthAlgorithm), RequestStr("SNMPAuthAlgorithm"));
						snmpSettings.PrivacyPassphrase = RequestStr("SNMPPrivacyPassphrase");
						snmpSettings.PrivacyAlgorithm = (SnmpPrivacyAlgorithm)Enum.Parse(typeof(SnmpPrivacyAlgorithm), RequestStr("SNMPPrivacyAlgorithm"));
					}
					if (snmpSettings.Mode == SnmpMode.SNMPv1 || snmpSettings.Mode == SnmpMode.SNMPv1v3)
					{
						snmpSettings.ReadCommunity = RequestStr("SNMPReadCommunity");
					}
					if (snmpSettings.Mode == SnmpMode.SNMPv1)
					{
						snmpSettings.WriteCommunity = RequestStr("SNMPWriteCommunity");
					}
					(device as OkiDevice).SetSnmpSettings(snmpSettings);

					// The method pauses one second after sending before logging the new values.
					Thread.Sleep(1000);

					DateTime dt = DateTime.Now;

					if (snmpSettings.Mode == SnmpMode.SNMPv3 || snmpSettings.Mode == SnmpMode.SNMPv1v3)
					{
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4337, snmpSettings.UserName, dt));
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4333, snmpSettings.AuthPassphrase, dt));
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4334, snmpSettings.AuthAlgorithm.ToString(), dt));
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4335, snmpSettings.PrivacyPassphrase, dt));
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4336, snmpSettings.PrivacyAlgorithm.ToString(), dt));
					}

					if (snmpSettings.Mode == SnmpMode.SNMPv1 || snmpSettings.Mode == SnmpMode.SNMPv1v3)
					{
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4320, snmpSettings.Mode.ToString(), dt));
						// For v1 modes the printer row's Community column is replaced with the new
						// read community, alongside the logged mode.
						pdb.DotSql.Update.Tbl("Printer").Set.Fld("Community").EQ.Val(snmpSettings.ReadCommunity).Where.Fld("P_ID").EQ.Int(device.P_ID).Exec();
					}

					if (snmpSettings.Mode == SnmpMode.SNMPv1)
					{
						VarValLog.SaveVarVal(pdb, new VarValLog(device.P_ID, 4319, snmpSettings.WriteCommunity, dt));
					}
				}
				wf(StringName(787) + ". " + StringName(4582) + "... ");
			}
			catch (Exception e)
			{
				wError(e.Message);
			}
		}

		private void ShowPrinterProperties(PSVPrinter p, PrinterDevice device)
		{
			// The form stays editable unless an OkiDevice reports a mode other than SNMPv1. Read
			// errors are ignored and leave it editable, and after a submit no check is made.
			bool bEditable = true;
			if (qs("cmdApply") != "")
			{
				SubmitPrinterProperties(p, device);
			}
			else if (device is OkiDevice)
			{
				try
				{
					bool b;
					SnmpSettings snmpSettings = (device as OkiDevice).GetSnmpSettings(out b);
					if (snmpSettings.Mode != SnmpMode.SNMPv1)
					{
						bEditable = false;
					}
				}
				catch { }
			}

			w("<table cellpadding=4>");
			using (SnmpUtil snmpu = new SnmpUtil(4))
			{
				// For TopAccessDevice the name is shown read-only from SNMP, while location and
				// contact are edited through the device configuration object.
				if (device is TopAccessDevice)
				{
					w("<tr class='opscolor'><td>" + StringName(122) + ":</td>" +
						"<td>" + Server.HtmlEncode(SnmpGet(snmpu, p, 4426)) + "</td></tr>");
					w("<tr class='opscolor'><td>" + StringName(123) + ":</td>" +
						"<td><input type='text' name='" + "TopAccessLocation" + "' value='" + Server.HtmlEncode((device as TopAccessDevice).Configuration.Location) + "'/></td></tr>");
					w("<tr class='opscolor'><td>" + StringName(422) + ":</td>" +
						"<td><input type='text' name='" + "TopAccessContactInformation" + "' value='" + Server.HtmlEncode((device as TopAccessDevice).Configuration.ContactInformation) + "'></td></tr>");
					w("<tr class='opscolor'><td></td><td>");
					wSubmit("cmdApply", StringName(DDK.Apply));
					w("");
				}
				else
				{
					bool bIsRefreshNeeded = false;
					for (int i = 0; i < aiSetKeysName.Length; i++)
					{
						// Unreadable values are left out of the form and switch the button to
						// refresh. Inputs are named "key" plus the OID key, which is what
						// SubmitPrinterProperties reads back.
						string sVal = SnmpGet(snmpu, p, aiSetKeysSNMP[i]);
						if (sVal != null)
						{
							w("" +
							  "<tr class='opscolor'><td>" + StringName(aiSetKeysName[i]) + ":</td>" +
							  "<td><input name=\"key" + aiSetKeysSNMP[i] + "\" value=\"" + Server.HtmlEncode(sVal) + "\"></td></tr>");
						}
						else
						{
							bIsRefreshNeeded = true;
						}
					}
					if (bEditable)
					{
						w("<tr class='opscolor'><td></td><td><input type=submit class=menubutton name=");
						// The refresh button's name is not read by any handler here, so pressing
						// it just redraws this mode.
						w(bIsRefreshNeeded ? "cmdRefresh value='" + StringName(DDK.Refresh) : "cmdApply value='" + StringName(DDK.Apply));
						w("");
					}
				}
			}
			w("</table>");
			if (!bEditable)
			{
				w("<br /><font color='red'>" + StringName(4650) + "</font>");
			}
		}

		private void ShowNameLocationContact(PSVPrinter p)
		{
			string sIP = p.Address;
			string sPassword = p.GetPassword();

			// On apply, one model string selects B6300GeneralPrn2 and every other model uses
			// C710GeneralPrn2. Every field name is then filled from the posted values.
			if (bq("cmdApply"))
			{
				wf("<p>Setting " + p.Model + " at " + p.Address + " ");

				try
				{
					WebGetSet icd;

					if (p.Model == "B6300")
					{
						icd = new B6300GeneralPrn2(sIP, sPassword);
					}
					else
					{
						icd = new C710GeneralPrn2(sIP, sPassword);
					}
					icd.dName2Value = new System.Collections.Generic.Dictionary<string, string>();
					foreach (string skey in icd.FieldNames)
					{
						icd.dName2Value[skey] = q(skey);
					}

					// Values are logged only when SetVerify returns true, and only for titles
					// whose value is not null, each under the key mapped from its title.
					if (icd.SetVerify())
					{
						using (PsvDatabase psvDatabase = EditionOption.NewPsvDatabase())
						{
							foreach(System.Collections.Generic.KeyValuePair<string,int> pair in OBTAVEL.Common.OkiWebPage.WebGetSet.dTITLE2Key)
							{
								string sValue = icd.TITLE2Value(pair.Key);
								int iKey = pair.Value;
								if(sValue != null)
								{
                                    p.SaveVarVal(psvDatabase, iKey, sValue, DateTime.Now);
								}
							}
						}
					}
					// A three-second wait with progress dots follows the apply, before the values
					// are read back.
					for(int i = 0; i < 3; i++)
					{
						System.Threading.Thread.Sleep(1000);
						wf(". ");
					}
					wf("Done.</p>");
				}
				catch (Exception e)
				{
					wError(e);
				}
			}

			wf("<p>Getting web info from " + sIP + " ... ");

			try
			{
				if (p.Model == "B6300")
				{
					B6300GeneralPrn2 icd = new B6300GeneralPrn2(sIP, sPassword);
					icd.Get();
					w("Done.</p>");
					w("<table cellpadding=4>");
					// On this branch fields 0 and 1 are not written, 2 to 6 are editable, and 7
					// and up travel as hidden inputs. For example, with 9 fields, 2–6 show and 7–8
					// are hidden.
					for (int i = 2; i < icd.FieldNames.Length; i++)
					{
						string skey = icd.FieldNames[i];
						string sTitle = icd.FieldTitles[i];
						string sValue = icd.dName2Value[skey];
						if (i >= 7)
						{
							w("<input type=hidden name='" + skey + "' value='" + sValue + "'>");
						}
						else
						{
							w("<tr class='opscolor'><td>" + sTitle + "</td>" +
							  "<td><input name='" + skey + "' value='" + sValue + "'></td></tr>");
						}
					}
				}
				else
				{
					C710GeneralPrn2 icd = new C710GeneralPrn2(sIP, sPassword);
					icd.Get();
					w("Done.</p>");
					// On this branch the first three fields are hidden, and the table opens at
					// field 3 before the first visible row.
					for (int i = 0; i < icd.FieldNames.Length; i++)
					{
						string skey = icd.FieldNames[i];
						string sTitle = icd.FieldTitles[i];
						string sValue = icd.dName2Value[skey];
						if (i < 3)
						{
							w("<input type=hidden name=" + skey + " value='" + sValue + "'>");
						}
						else
						{
							if (i == 3)
							{
								w("<table cellpadding=4>");
							}
							w("<tr class='opscolor'><td>" + sTitle + "</td><td><input name=" + skey + " value='" + sValue + "'></td></tr>");
						}
					}
				}

				w("<tr><td></td><td><input type=submit class=menubutton name=cmdApply value='" + StringName(DDK.Apply) + "'></td></tr>");

				w("</table>");

			}
			catch (Exception ex)
			{
				wError(ex);
			}
		}

		private void SubmitPrinterProperties(PSVPrinter p, PrinterDevice device)
		{
			wf("Saving properties to device... ");
			try
			{
				string sName = null;
				string sLoc = null;
				string sCont = null;
				using (PsvDatabase pdbx = EditionOption.Current.GetPsvDatabase())
				{
					if (device is TopAccessDevice)
					{
						(device as TopAccessDevice).Configuration.Location = sLoc = Request["TopAccessLocation"];
						(device as TopAccessDevice).Configuration.ContactInformation = sCont = Request["TopAccessContactInformation"];
						(device as TopAccessDevice).Configuration.Save();
						VarValLog.SaveVarVal(pdbx, new VarValLog(p.P_ID, 123, sLoc, System.DateTime.Now));
						VarValLog.SaveVarVal(pdbx, new VarValLog(p.P_ID, 422, sCont, System.DateTime.Now));
						pdbx.Update("Printer", new object[] {
							"Location", sLoc,
							"Contact", sCont
						}).Where.Fld("P_ID").EQ.Int(p.P_ID).Exec();
						p.Location = sLoc;
						p.Contact = sCont;
					}
					else
					{
						using (SnmpUtil snmpu = new SnmpUtil(4))
						{
							foreach (int iKey in aiSetKeysSNMP)
							{
								// A null value means the input was not rendered, for example
								// because the value was unreadable. That key is neither set nor
								// logged.
								string sVal = Request["key" + iKey];
								if (sVal != null)
								{
									SnmpSet(snmpu, p, iKey, sVal);
									if (iKey == 4426)
									{
										sName = sVal;
									}
									else if (iKey == 4424)
									{
										sLoc = sVal;
									}
									else if (iKey == 4425)
									{
										sCont = sVal;
									}

									VarValLog.SaveVarVal(pdbx, new VarValLog(p.P_ID, iKey, sVal, System.DateTime.Now));
								}
							}
						}
						// Name, location and contact are written together; any of them that was
						// not posted is still null and is stored as null.
						pdbx.Update("Printer", new object[] {
							"Name", sName,
							"Location", sLoc,
							"Contact", sCont
						}).Where.Fld("P_ID").EQ.Int(p.P_ID).Exec();
						p.Name = sName;
						p.Location = sLoc;
						p.Contact = sCont;
					}
				}
				wf("Done.");
			}
			catch (Exception e)
			{
				wError(e.Message);
			}
		}

		/// <summary>
		/// PJL keywords used to build the reboot and offline-receive commands sent over port 9100.
		/// </summary>
		private static string pjlDINQUIRE = "DINQUIRE";
		private static string pjlDEFAULT = "DEFAULT";
		private static string pjlOfflineRcv = "OKIUSBOFFLINERCV";
		private static string pjlInfoId = "@PJL INFO ID";
		private static string pjlReboot = "@PJL OKISYSTEM REBOOT=NORMAL";
		private static string sPleaseWait = "Please Wait...";

		private void RebootPrinter(PSVPrinter p)
		{
			wf("<p>Restarting printer. " + sPleaseWait);
			// The info request is sent ahead of the reboot command in the same write.
			string sReboot = pjlInfoId + "\r\n" + pjlReboot;
			// Reboot
			Port9100.PJLWriteRead(p.Address, 9100, 10, sReboot, false, null);
			// The first six passes just wait 10 seconds each (one minute in total). Then up to six
			// info probes run, stopping at the first non-empty reply. Exceptions count as the
			// device still being down, and if no probe succeeds the loop ends without writing
			// Done.
			for (int i = 0; i < 12; i++)
			{
				wf(" " + i);
				if (i < 6)
				{
					System.Threading.Thread.Sleep(10 * 1000);
					continue;
				}

				try
				{
					// Info test
					string sInfoTest = Port9100.PJLWriteRead(p.Address, 9100, 10, pjlInfoId, true, pjlInfoId);
					if (!string.IsNullOrEmpty(sInfoTest))
					{
						w(" Done.");
						break;
					}
				}
				catch { }
			}
		}

		private void Return_Status_When_Offline(PSVPrinter p)
		{
			string sQuery = "@PJL " + pjlDINQUIRE + " " + pjlOfflineRcv;

			if (bq("cmdChange"))
			{
				// The hidden field carries the last value read, and the opposite is sent. For
				// example, "ENABLE" sends DISABLE, while any other value, including empty, sends
				// ENABLE.
				string sV = q("value");
				string sSet = "@PJL " + pjlDEFAULT + " " + pjlOfflineRcv + "=" + (sV == "ENABLE" ? "DISABLE" : "ENABLE");
				// The new default and a re-query go in one job, and the printer is rebooted only
				// when the device answered.
				string sToggle = pjlInfoId + "\r\n" + sSet + "\r\n" + sQuery;
				wf("<p>Changing: " + StringName(4489) + "; " + sPleaseWait);
				string sLoadTest = Port9100.PJLWriteRead(p.Address, 9100, 60, sToggle, true, sQuery);
				if (!string.IsNullOrEmpty(sLoadTest))
				{
					RebootPrinter(p);
				}
			}

			// Get value
			wf("<p>Getting: " + StringName(4489) + "; " + sPleaseWait);
			string sReqResp = pjlInfoId + "\r\n" + sQuery;
			string sGetTest = Port9100.PJLWriteRead(p.Address, 9100, 60, sReqResp, true, sQuery);
			if (!string.IsNullOrEmpty(sGetTest))
			{
				// The reply is parsed and the value is read under the same query text. It is then
				// stored in the hidden field for the next toggle.
				PJLParser.PjlDictionary d = PJLParser.ParseMultiplePJLCommands(sGetTest);
				string sVal = d.PjlValue(pjlDINQUIRE + " " + pjlOfflineRcv);

				w("<p>Value: " + sVal);
				w(" <input type=hidden name=value value='" + sVal + "'>");
				w(" <input type=submit name=cmdChange value='" + (sVal == "ENABLE" ? "Disable" : "Enable") + "'>");
			}
			else
			{
				w("?");
			}
		}

		private void RestartPrinter(PSVPrinter p)
		{
			// Restart takes two steps: the first request shows the button, and only its post
			// reboots the printer.
			if (bq("cmdRestart"))
			{
				RebootPrinter(p);
			}
			else
			{
				w("<p><input type=submit name=cmdRestart value='Restart'>");
			}
		}
	}
}
