/*
 * Renders a form for applying one configuration template to many printers at once. Each postback
 * first renders the template picker, then the chosen template's own form. If that form fails
 * validation, the page stops there. Otherwise a group picker follows, and once a group is chosen,
 * a list of its printers. When btnApply is posted with printer IDs, Apply2Printers walks each ID
 * and runs the template-specific write, such as an HTTP post, an SNMP set or a device password
 * change, and updates the database. Fields such as sTemplate, sNewPass, includeConfigured and
 * bApplied carry state from the form methods to the apply step within one request. The finally
 * block in Page_Load closes the table and form on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using PSVCore;

namespace OBTAVEL.Web {
	///	<summary>
	///		GroupConfig.
	///	</summary>
	public class GroupConfig : PageBase4 {
		/// <summary>
		/// SNMP OID objects.
		/// </summary>
		const string oidName = "1.3.6.1.2.1.1.5.0";
		/// <summary>
		/// These are the standard MIB-II system objects for name, location and contact. SNMP writes
		/// them only when the HTTP post to the device fails.
		/// </summary>
		const string oidLocation = "1.3.6.1.2.1.1.6.0";
		const string oidContact = "1.3.6.1.2.1.1.4.0";

		private string sScriptName = "GroupConfig.aspx";
		public class Template {
			public const string B6300_PowerSave = "B6300_PowerSave";
			public const string Web_Password_Change = "Web_Password_Change";
		}

		string sTemplate;
		string sNewPass;
		/// <summary>
		/// Passed to the SnmpUtil constructor when the SNMP helper is first created.
		/// </summary>
		int iTimeOut = 7;
		bool bApplied;
		SnmpUtil snmpu;
		bool includeConfigured;

		/// <summary>
		/// The form writers must run before the apply step, because they fill sTemplate, sNewPass
		/// and includeConfigured.
		/// </summary>
		public void Page_Load(object sender, System.EventArgs e) {
			ShowPageHeader((int)DDK.GroupConfig);
			try {
				w("<br><form name='groupConfigForm' action='" + sScriptName + "' method='post'>");
				w("<table cellspacing=2 cellpadding=5>");
				w("<tr class='opscolor' valign='top'><td align=right>" + StringName(DDK.Templates) + ":</td><td>");

				wSelectTemplate();
				// With no template chosen, only the picker is shown. The finally block still
				// closes the markup.
				if (sTemplate == "")
					return;

				bool bClicked = ("" != RequestStr("btnApply"));
				if (sTemplate == "Oki_SNMP_Settings") {
					if (! wSnmpConfigForm())
						return;
				}
				else if (sTemplate == "Web_Password_Change") {
					w("");
					if (! wWebPasswordForm())
						return;
				}
				else if (sTemplate == "B6300_pass") {
					// A true return here means the password pair is mismatched, empty or not yet
					// entered, so the group and printer selection is not rendered.
					if (wB6300_Pass_Form())
						return;
				}
				else if (sTemplate == "B6300_PowerSave") {
					// A true return means the power save values failed to parse and the errors are
					// already printed. The user gets a Continue button instead of the printer
					// list.
					if (wB6300_PowerSave_Form()) {
						wp();
						wSubmit(Name.cmdPowerSaveContinue, "Continue");
						return;
					}
				}

				w("");
				// Echoes the chosen group back as hidden fields so that the memory-setting
				// postback keeps the group selection.
				if (sTemplate == "B6300_memsetting" && RequestStr("GroupP_ID").Length > 0) {
					w("<input type='hidden' name='GroupP_ID' value='" + Server.HtmlEncode(RequestStr("GroupP_ID")) + "' >");
					w("<input type='hidden' name='btnSelectGroup' value='" + Server.HtmlEncode(RequestStr("btnSelectGroup")) + "' >");
				}

				// Apply runs only when the post carries a non-empty P_ID list. An apply click with
				// no printers selected falls through and redraws the selection.
				if (bClicked) {
					string sP_IDs = RequestStr("P_ID");
					if ("" != sP_IDs) {
						w("</table>");
						Apply2Printers(sP_IDs);
						w("<p><b>" + StringName(DDK.Done) + "</b>");
						if (sTemplate == "B6300_memsetting") {
							// bApplied is set only when a memory-settings write reported that the
							// printer needs a restart. In that case the page blocks for about 45
							// seconds before offering Verify.
							if (bApplied)
								WaitForPrintersRestart();
							wSubmit("btnVerify", StringName(DDK.Verify));
						}
						else if (sTemplate == "Web_Password_Change") {
							w("<p><b>" + StringName(DDK.Printer_Restart_Key) + "</b></p>");
						}

						ReloadPSVData();
						return;
					}
				}

				string sCloneFromPrinterID = Request["sCloneFromPrinterID"];
				if (sTemplate == "Oki_Paper_Source") {
					w("<tr class='opscolor' valign='top'><td align=right>" + StringName(DDK.CloneFromPrinter) + ":</td>");
					w("<td id='tdCloneFrom'>");
					// Once a clone source has been posted, the dropdown is omitted. Later,
					// wPrintersInGroup fills this cell through script with the clone's address,
					// model and name.
					if (sCloneFromPrinterID == null)
						w(PrintPrinterDropDown(0, "sCloneFromPrinterID", false, false, true, 0, 0, true));
					w("");
				}

				w("<tr class='opscolor' valign='top'><td align=right>" + (sTemplate == "Oki_Paper_Source" ? StringName(DDK.Printers_to_Group) : StringName((int)DDK.Printers)) + ":</td><td>");
				wPrinterGroupsAndPrinters(sCloneFromPrinterID);
				w("");
			}
			finally {
				w("</td></tr></table>");
				w("</form>");
			}
		}

		/// <summary>
		/// Print Group Selections and Printers in Selected Group.
		/// </summary>
		private void wPrinterGroupsAndPrinters(string sCloneFromPrinterID) {
			// A group is loaded only when btnSelectGroup was posted with an integer GroupP_ID.
			// Otherwise only the group picker and the Select button are drawn.
			PSVPrinter pGroup = null;
			if ("" != RequestStr("btnSelectGroup")) {
				string sG = RequestStr("GroupP_ID");
				int g;
				if (sG != "" && int.TryParse(sG, out g)) {
					pGroup = d.GetPrinter(g);
				}
			}
			wPrinterGroupSelect("GroupP_ID");
			w("<br>");
			wSubmit("btnSelectGroup", StringName(DDK.Select_Printers));
			if (pGroup != null) {
				// Closes the outer table before the printer list is written. The list then renders
				// outside the template table.
				w("</td></tr></table>");
				wPrintersInGroup(sCloneFromPrinterID, pGroup);
			}
		}

		/// <summary>
		/// Flushes a dot each second for 45 seconds. If the browser disconnects, it throws instead
		/// of waiting, and Page_Load's finally block still closes the form.
		/// </summary>
		private void WaitForPrintersRestart() {
			wf("<p>" + StringName(DDK.Printers_Restarting));
			for (int i = 0; i < 45; i ++) {
				if (! Response.IsClientConnected) {
					throw new ApplicationException("Canceled");
				}
				Thread.Sleep(1000);
				wf(".");
			}
		}

		/// <summary>
		/// Print B6300_Pass_Form.
		/// </summary>
		/// <returns>
		/// true if display continues.
		/// </returns>
		private bool wB6300_Pass_Form() {
			w("</tr><tr class='opscolor' valign='top'><td></td><td>");
			sNewPass = wInput(StringName(DDK.New_Password), "NewPass");
			w("<br>");
			string sVerPass = wInput(StringName(DDK.Verify_Password), "VerPass");
			wSubmit("btnContinue", StringName(DDK.Continue));
			// The mismatch check runs before the empty check, so a blank new password with a
			// filled verify field reports a mismatch.
			if (sNewPass != sVerPass) {
				wError(StringName(DDK.Password_Mismatch));
				return true;
			}
			// The "required" error appears only after Continue was pressed, so the first visit
			// shows the fields without an error but still returns true.
			if (qs("btnContinue") != "" && string.IsNullOrEmpty(sNewPass) && string.IsNullOrEmpty(sVerPass)) {
				wError(StringName(DDK.New_Password_Required));
				return true;
			}
			if (sNewPass == "")
				return true;
			return false;
		}

		class PowerSaveValues {
			public string sLowPowerEnable;
			public string sLowPowerTimeout;
			public string sSleepEnable;
			public string sSleepTimeout;
			public bool includeConfigured;
		}

		/// <summary>
		/// Reads the power save fields from the request with the fallbacks given here: on, 5, on
		/// and 10.
		/// </summary>
		PowerSaveValues ReadPowerSaveValues() {
			return new PowerSaveValues() {
				sLowPowerEnable = q(Name.lowPowerEnable, "on"),
				sLowPowerTimeout = q(Name.lowPowerTimeout, "5"),
				sSleepEnable = q(Name.sleepEnable, "on"),
				sSleepTimeout = q(Name.sleepTimeout, "10"),
				includeConfigured = bq(Name.includeConfigured),
			};
		}

		/// <summary>
		/// Returns null when Parse reports any error, after printing each error as a red list item.
		/// Both the form and Apply2Printers use the null result to stop.
		/// </summary>
		B6300Util.PowerSaveOptions ParsePowerSaveOptions(PowerSaveValues v) {
			B6300Util.PowerSaveOptions options = new B6300Util.PowerSaveOptions();
			List<string> errors = options.Parse(v.sLowPowerEnable, v.sLowPowerTimeout, v.sSleepEnable, v.sSleepTimeout);
			if (errors.Count == 0)
				return options;
			w("<font color=red>");
			foreach (string er in errors)
				w("<li>" + er);
			w("</font>");
			return null;
		}

		/// <summary>
		/// Redraws the controls from the posted values and validates them in the same pass. The
		/// return value is true when validation failed.
		/// </summary>
		bool wB6300_PowerSave_Form() {
			PowerSaveValues v = ReadPowerSaveValues();
			w("</tr><tr class='opscolor' valign='top'><td></td><td>");
			w("Low Power Save ");
			wqSelect2(Name.lowPowerEnable, "on", Name.enableValues);
			wInput("Timeout", Name.lowPowerTimeout, v.sLowPowerTimeout, 2);
			w(" Minutes (1 - 60)");
			w("<br>Sleep ");
			wqSelect2(Name.sleepEnable, "on", Name.enableValues);
			wInput("Timeout", Name.sleepTimeout, v.sSleepTimeout, 2);
			w(" Minutes (5 - 60)");
			w("<br>");
			wCheckbox(Name.includeConfigured, "Include Already Configured", v.includeConfigured);

			B6300Util.PowerSaveOptions options = ParsePowerSaveOptions(v);
			return options == null;
		}

		/// <summary>
		/// Print the select template form.
		/// Sets member sTemplate
		/// </summary>
		void wSelectTemplate() {
			w("<select name='template' onchange='document.groupConfigForm.submit();'>");
			sTemplate = RequestStr("template");
			wOption("", "", sTemplate);
			wOption("Oki_Paper_Source", StringName(DDK.Paper_Source), sTemplate);
			wOption("Oki_SNMP_Settings", StringName(DDK.Oki_SNMP_Settings), sTemplate);
			wOption(Template.Web_Password_Change, StringName(DDK.Web_Password_Change), sTemplate);
			wOption(Template.B6300_PowerSave, "B6300 Power Save", sTemplate);
			// The custom and memory-setting templates are offered only when the custom template
			// XML file exists on the server.
			if (System.IO.File.Exists(Server.MapPath("Templates/Alrarel_custom.xml"))) {
				wOption("B6300_custom", StringName(DDK.B6300_custom), sTemplate);
				wOption("B6300_memsetting", StringName(DDK.B6300_memsetting), sTemplate);
			}
			w("</select>");
			wSubmit("cmdSelect", "Select");
		}

		/// <summary>
		/// Print the SNMP v1/v3 configuration form.
		/// </summary>
		private bool wSnmpConfigForm() {
			w("</tr><tr class='opscolor' valign='top'><td></td><td>");
			w(StringName(DDK.Supported_Models) + @":<br /><select multiple name='SelectModels' size=6>");
			// The multi-select posts its selections as a comma-separated value. The parsed list
			// keeps each chosen model selected when the page is redrawn.
			string[] sModelLines = RequestStr("SelectModels").Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
			foreach (string sModelLine in Models.OkiModels) {
				wOption(sModelLine, sModelLine, sModelLines.Contains(sModelLine) ? sModelLine : "");
			}
			w("</select><br />");
			w(StringName(DDK.SNMP_Mode) + ":&nbsp;");
			w("SNMPv1");
			// The mode is fixed at V1, so the V3 branches below are not reached with this value.
			string sSnmpMode = "V1";
			w("");
			string sSNMPReadCommunity = wInput(StringName(DDK.SNMP_Read_Community), "SNMPReadCommunity", PsvConfig.SnmpGetCommunity);
			w("");
			// Both community fields default to the configured read community.
			string sSNMPWriteCommunity = wInput(StringName(DDK.SNMP_Write_Community), "SNMPWriteCommunity", PsvConfig.SnmpGetCommunity);

			bool bSubmitOk = true;
			bool bSubmitShown = false;
			// The Continue button is written at most once, whichever check fails first. Errors are
			// printed only after one of the buttons was pressed.
			if (sModelLines.Length == 0) {
				if (! bSubmitShown) {
					wSubmit("btnContinue", StringName(DDK.Continue));
					bSubmitShown = true;
				}
				if (qs("btnContinue") != "" || qs("btnApply") != "" || qs("btnSelectGroup") != "")
					wError("Please select one or more models.");
				bSubmitOk = false;
			}
			if (sSnmpMode == "V1" || sSnmpMode == "V3V1") {
				if (string.IsNullOrEmpty(sSNMPReadCommunity)) {
					if (! bSubmitShown) {
						wSubmit("btnContinue", StringName(DDK.Continue));
						bSubmitShown = true;
					}
					if (qs("btnContinue") != "" || qs("btnApply") != "" || qs("btnSelectGroup") != "")
						wError(StringName(DDK.V2c_Read_Community_Required));
					bSubmitOk = false;
				}
			}
			if (sSnmpMode == "V1" && string.IsNullOrEmpty(sSNMPWriteCommunity)) {
				if (! bSubmitShown) {
					wSubmit("btnContinue", StringName(DDK.Continue));
					bSubmitShown = true;
				}
				if (qs("btnContinue") != "" || qs("btnApply") != "" || qs("btnSelectGroup") != "")
					wError(StringName(DDK.V2c_Write_Community_Required));
				bSubmitOk = false;
			}
			if (sSnmpMode != "V1") {
				wError(StringName(DDK.V3_Not_Supported));
			}
			// The hint is shown when neither a group nor printers are chosen yet, or when
			// validation failed.
			if ((RequestStr("GroupP_ID") == "" && RequestStr("P_ID") == "") || ! bSubmitOk) {
				w(@"<br /><i>" + StringName(DDK.Select_Printer_Or_Group_Key) + "</i>");
			}
			return bSubmitOk;
		}

		void wPrintersInGroup(string sCloneFromPrinterID, PSVPrinter pGroup) {
			// The web password template lists printers of all compatible models, and its
			// preselection also depends on includeConfigured.
			bool AllCompatible = (sTemplate == Template.Web_Password_Change);
			if (sTemplate == "Oki_Paper_Source") {
				ShowSelectPrinters(pGroup, "", sTemplate);
				w("<p>");
				ConfigX.PaperSource ps = new ConfigX.PaperSource();
				ps.SetEnvir(Request, Response, DataDict);
				int cloneID;
				// A positive clone ID copies that printer's paper-source values into the form
				// through SNMP2Selected. Every field is HTML-encoded and then JavaScript-encoded
				// before it goes into the script string.
				if (int.TryParse(sCloneFromPrinterID, out cloneID) && cloneID > 0) {
					PSVPrinter pClone = d.GetPrinter(cloneID);
					wf("<script>");
					string sName = "'" + StringName(DDK.Address) + ": " + System.Web.HttpUtility.JavaScriptStringEncode(Server.HtmlEncode(pClone.Address)) + "; " + StringName(DDK.Model) + ": " + System.Web.HttpUtility.JavaScriptStringEncode(Server.HtmlEncode(pClone.Model)) + "; " + StringName(DDK.Name) + ": " + System.Web.HttpUtility.JavaScriptStringEncode(Server.HtmlEncode(pClone.Name)) + "';";
					wf("document.getElementById('tdCloneFrom').innerHTML = " + sName);
					wf("</script>");
					ps.SNMP2Selected(pClone);
				}
				ps.wPaperSourceForm();
			}
			else if (sTemplate == "Oki_SNMP_Settings" || AllCompatible) {
				// includeConfigured is set here only for the web password template, so it is false
				// for SNMP settings.
				includeConfigured = AllCompatible && bq("includeConfigured");
				if (! AllCompatible) {
					sNewPass = q("NewPassword");
				}
				ShowSelectPrinters(pGroup, GetSelectedModels(), sTemplate, IsPrinterSelected, AllCompatible);
			}
			else {
				// Every remaining template lists B6300 printers only.
				ShowSelectPrinters(pGroup, "B6300", sTemplate);
			}
			w("<br>");
			wSubmit("btnApply", "   " + StringName(DDK.Apply_Changes) + "   ");
		}

		/// <summary>
		/// Lazily builds one case-insensitive sorted set of model names. The set combines the fixed
		/// list with the password-changeable models from PrinterDevice and the XIP models from
		/// OkiDevice. Duplicates simply overwrite the same key.
		/// </summary>
		public class PasswordSupportedModels {
			private static SortedDictionary<string, bool> _sd;
			private PasswordSupportedModels() { }
			static SortedDictionary<string, bool> sd {
				get {
					if (_sd == null) {
						_sd = new SortedDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
						var models = new[] {
							"B430", "B431", "MB480", "B420", "C3600", "C531", "C610",
							"C6100", "C6150", "C710", "C711", "C830", "C8800", "MB491",
							"MC361", "MC561", "B721", "B731", "C530",
							"B6300"
						};
						foreach (string s in models) {
							_sd[s] = true;
						}
						foreach (string s in PrinterDevice.PasswordChangeableModels) { _sd[s] = true; }
						foreach (string s in OkiDevice.XIP_Models) { _sd[s] = true; }
					}
					return _sd;
				}
			}

			public static IEnumerable<string> EnumSupported() {
				foreach (var kv in sd) {
					if (kv.Value) {
						yield return kv.Key;
					}
				}
			}

			/// <summary>
			/// An exact key match returns at once. Otherwise the first key in sorted order that is
			/// a prefix of the model decides the result, which is then cached under the full model
			/// name. For example, "C711dn" matches "C711" and is stored as true, while an unmatched
			/// model is stored as false.
			/// </summary>
			public static bool IsSupported(string model) {
				if (sd.ContainsKey(model)) {
					return sd[model];
				}

				bool bkv = false;
				foreach (var kv in sd) {
					// Unlike the dictionary lookup, this StartsWith comparison is case-sensitive.
					if (model.StartsWith(kv.Key)) {
						bkv = kv.Value;
						break;
					}
				}
				sd[model] = bkv;
				return bkv;
			}
		}

		/// <summary> Settings go to active printers only. </summary>
		private static bool IsCompatibleStatus(int status) {
			return status == PSVPrinter.iStatusActive;
		}

		private bool IsPrinterSelected(PSVPrinter p) {
			// Preselects printers whose status is 0 and whose stored password differs from the new
			// one. Ticking includeConfigured also preselects printers that already use it.
			return p.Status == 0 && (includeConfigured || p.GetPassword() != sNewPass);
		}

		private string[] GetSelectedModels() {
			string skey = "SelectModels";
			string sModels = RequestStr(skey);
			// A posted model list is split on commas as given. With no list, every
			// password-supported model counts.
			if (! string.IsNullOrEmpty(sModels)) {
				return sModels.Split(new char[] {','});
			}
			List<string> supported = new List<string>();
			foreach (string model in PasswordSupportedModels.EnumSupported()) {
				supported.Add(model);
			}
			return supported.ToArray();
		}

		/// <summary>
		/// Print the Web Password form.
		/// </summary>
		private bool wWebPasswordForm() {
			w("<tr class='opscolor' valign='top'><td></td><td>");
			w(StringName(DDK.Supported_Models) + @":<br /><select name='SelectModels'><option value=''>All Compatible</option>");
			string[] sModelLines = RequestStr("SelectModels").Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
			foreach (string sModelLine in PasswordSupportedModels.EnumSupported()) {
				wOption(sModelLine, sModelLine, sModelLines.Contains(sModelLine) ? sModelLine : "");
			}
			w("</select><br />");
			string sDefaultPassword = GetDefaultPassword();
			// With pwd=default, the monitor record's stored web password is used for both fields
			// and shown in plain text. A hidden field keeps this mode across postbacks.
			bool bDefaultPassword = q("pwd") == "default";
			string sNewPassword;
			string sVerPassword;
			if (bDefaultPassword) {
				w("Default Password: " + sDefaultPassword);
				wInputHidden("pwd", "default");
				sVerPassword = sNewPassword = sDefaultPassword;
			}
			else {
				sNewPassword = wInput(StringName(DDK.New_Password), "NewPassword", sDefaultPassword);
				wbr();
				sVerPassword = wInput(StringName(DDK.Verify_Password), "VerifyPassword", sDefaultPassword);
			}
			// Stored for IsPrinterSelected, which compares each printer's password against it.
			sNewPass = sNewPassword;
			includeConfigured = bq("includeConfigured");
			string sIncludeConfigured = "Include already configured (would take longer time)";
			// After a group is selected, the checkbox is replaced by plain text when it was
			// ticked.
			if (! bq("btnSelectGroup")) {
				wbr();
				wCheckbox("includeConfigured", sIncludeConfigured, includeConfigured);
				wbr();
			}
			else if (includeConfigured) {
				w("<br>" + sIncludeConfigured);
			}
			bool bSubmitOk = true;
			bool bSubmitShown = false;
			if (sNewPassword != sVerPassword) {
				if (! bSubmitShown) {
					wSubmit("btnContinue", StringName(DDK.Continue));
					bSubmitShown = true;
				}
				wError(StringName(DDK.Password_Mismatch));
				bSubmitOk = false;
			}
			else if (string.IsNullOrEmpty(sNewPassword) && string.IsNullOrEmpty(sVerPassword)) {
				if (! bSubmitShown) {
					wSubmit("btnContinue", StringName(DDK.Continue));
					bSubmitShown = true;
				}
				if (qs("btnContinue") != "" || qs("btnApply") != "" || qs("btnSelectGroup") != "")
					wError(StringName(DDK.New_Password_Required));
				bSubmitOk = false;
			}
			if ((RequestStr("GroupP_ID") == "" && RequestStr("P_ID") == "") || ! bSubmitOk) {
				w(@"<br /><i>" + StringName(DDK.Select_Printer_Or_Group_Key) + "</i>");
			}
			return bSubmitOk;
		}

		string GetDefaultPassword() {
			// Printer ID 0 holds monitor-wide settings, including the default web password.
			PSVPrinter monitor = d.GetPrinter(0);
			return monitor.GetEncVarValValue((int)DDK.Monitor_Printer_Web_Password);
		}

		/// <summary>
		/// Apply printer group changes to printers.
		/// </summary>
		/// <param name="sP_IDs">Comma separated list of Printer IDs.</param>
		void Apply2Printers(string sP_IDs) {
			int id;
			B6300Util b6300 = new B6300Util();
			b6300.ResponseWrite += wf;
			// A single-element array is reused for every printer. Its address, ID and community
			// are overwritten before each B6300Util call.
			PSVPrinter[] apPrinters = new PSVPrinter[1];
			apPrinters[0] = new PSVPrinter(0);
			ConfigX.PaperSource ConfigXPaperSource = null;
			if (sTemplate == "Oki_Paper_Source") {
				ConfigXPaperSource = new ConfigX.PaperSource();
				ConfigXPaperSource.SetEnvir(Request, Response, DataDict);
				ConfigXPaperSource.Request2Selected();
			}
			List<PSVPrinter> apToVerify = new List<PSVPrinter>();
			DateTime dtStart = DateTime.Now;
			// Computed once, before the loop, so every printer and the later verification use the
			// same password.
			string newPassword = q("pwd") == "default" ? GetDefaultPassword() : q("NewPassword");
			int countTotal = 0;
			B6300Util.PowerSaveOptions pso = null;
			// Invalid power save values abort before any printer is contacted. The errors are
			// already printed.
			if (sTemplate == Template.B6300_PowerSave) {
				PowerSaveValues v = ReadPowerSaveValues();
				pso = ParsePowerSaveOptions(v);
				if (pso == null)
					return;
			}
			using (PSVDB pdb = NewPSVDB()) {
				// IDs may be separated by commas or line breaks. Empty entries, non-numeric IDs,
				// unknown printers and printers that are not active are all skipped silently.
				foreach (string P_ID in sP_IDs.Split(new char[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
					// A disconnected browser ends the run. Printers already processed keep their
					// changes, and password verification is skipped.
					if (! Response.IsClientConnected) {
						return;
					}
					if (int.TryParse(P_ID, out id)) {
						PSVPrinter p = d.GetPrinter(id);
						if (p != null && IsCompatibleStatus(p.Status)) {
							w("\r\n<br><a title='" + StringName(DDK.For_Further_Information) + "' href='Printer1.aspx?P_ID=" + p.P_ID + "' target='_blank'><img align='left' src='icons/netprinter.gif' border='0'></a>&nbsp;");
							wf("<a title='" + StringName(DDK.For_Further_Information) + "' href='http://" + p.Address + "' target='_blank' >" + p.Address + "</a> " + p.Model + "; " + p.Name + "; " + p.Location);
							// Only printers with a known IP address are counted in countTotal and
							// configured. The link and description above are written even without
							// one.
							if (p.IPaddress != null) {
								apPrinters[0].Address = p.IPaddress;
								countTotal++;
								apPrinters[0].P_ID = p.P_ID;
								apPrinters[0].Community = p.GetCommunity();
								if (sTemplate == "B6300_pass") {
									b6300.ChangePassword(pdb, apPrinters, sNewPass, true);
								}
								else if (sTemplate == "B6300_custom") {
									w("<blockquote>");
									SetNameLocationContact(pdb, p);
									b6300.B6300GroupConfig(pdb, apPrinters);
									w("</blockquote>");
								}
								else if (sTemplate == "Oki_Paper_Source") {
									ConfigXPaperSource.ApplySelected(p);
								}
								else if (sTemplate == "Oki_SNMP_Settings") {
									w("<blockquote>");
									SetSNMPSettings(pdb, p);
									w("</blockquote>");
								}
								else if (sTemplate == Template.Web_Password_Change) {
									var e = OkiDevice.ApplyNewPasswordAndSave(p, newPassword, pdb.db);
									if (e == null)
										apToVerify.Add(p);
									w("<blockquote>Apply " + (e == null ? "Success" : "Error: " + e.Message) + "</blockquote>");
								}
								else if (sTemplate == Template.B6300_PowerSave) {
									try {
										wf("<li>Set B6300 Power Save, address=" + p.Address + " ... ");
										b6300.PostPowerSaveSettings(p, pso);
										wf("Done.");
									}
									catch (Exception ex) {
										wError(ex);
									}
								}
								else {
									w("<blockquote>");
									bool bNeedRestart = false;
									b6300.PostMemorySettings(p, out bNeedRestart);
									w("</blockquote>");
									// A later printer that needs no restart does not clear an
									// earlier true, because the flag is assigned only when a
									// restart is needed.
									if (bNeedRestart)
										bApplied = bNeedRestart;
								}
							}
						}
					}
				}
				if (Template.Web_Password_Change == sTemplate) {
					VerifyPasswords(apToVerify, dtStart, newPassword, countTotal, pdb);
				}
			}
		}

		private void VerifyPasswords(List<PSVPrinter> apToVerify, DateTime dtStart, string newPassword, int countTotal, PSVDB pdb) {
			int countVerify = 0;
			int countVerified = 0;
			if (apToVerify.Count > 0) {
				wf("<h3>Verifying Passwords. Please wait...</h3>");
				// Verification starts at least 30 seconds after the apply began, which gives the
				// devices time to take the new password.
				WaitAsNeeded(dtStart, 30);
				foreach (var p in apToVerify) {
					if (! Response.IsClientConnected)
						return;
					countVerify++;
					wf("<p><li>Verify Password " + p.Title + " ... ");
					var e = OkiDevice.VerifyPasswordLog(p, newPassword, pdb.db);
					w(e == null ? "Success" : "Error: " + e.Message);
					if (e == null) {
						countVerified++;
					}
				}
			}
			// Verified counts the printers checked, and Valid counts the checks that succeeded.
			// Both stay 0 when nothing was queued.
			w("<hr><p>Applied Passwords: " + countTotal
				+ "<p>Verified Passwords: " + countVerify
				+ "<p>Valid Passwords: " + countVerified
				+ "<p>Elapsed Time: " + System.DateTime.Now.Subtract(dtStart)
				);
		}

		private static void WaitAsNeeded(DateTime dtStart, int minWaitSeconds) {
			// Truncated to whole seconds. When less than the minimum has elapsed, the loop sleeps
			// minWaitSeconds + 1 times, for example 31 seconds for 30, whatever time has already
			// passed.
			int sworked = (int) System.DateTime.Now.Subtract(dtStart).TotalSeconds;
			if (sworked < minWaitSeconds) {
				for (int sl = minWaitSeconds; sl >= 0; sl--) {
					System.Threading.Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Set printer Name, Location, Contact values using subnet group or printer group values.
		/// </summary>
		bool SetNameLocationContact(PSVDB pdb, PSVPrinter p) {
			try {
				PSVPrinter pGroup = null;
				// For a printer in a known subnet, values come only from the subnet's group
				// printer. Printers outside known subnets use their own group.
				if (d.dSubnets.ContainsKey(p.SubnetID)) {
					PSVSubnet subnet = d.dSubnets[p.SubnetID];
					if (subnet.iGroupID > 0 && d.HasPrinter(subnet.iGroupID)) {
						pGroup = d.GetPrinter(subnet.iGroupID);
					}
				}
				else {
					pGroup = p.pGroup;
				}
				if (pGroup == null) { return false; }
				string sC = p.GetCommunity();
				// A "branch:" prefix is replaced with the printer ID, so the group name
				// "branch:North" for P_ID 12 becomes "12 loc North".
				string sName = pGroup.Name.Replace("branch:", p.P_ID + @" loc ");
				// HTTP is tried first. SNMP runs only when the post fails, and an SNMP error
				// returns false before the database is touched.
				if (! B6300SetNameLocationContact(p.IPaddress, sName, pGroup.Location, pGroup.Contact, p.GetPassword())) {
					string[] oids = new string[] { oidName, oidLocation, oidContact };
					string[] vals = new string[] { sName, pGroup.Location, pGroup.Contact };
					InitSnmpU();
					wf(@" " + StringName(DDK.SNMP) + @"... ");
					string sMsg = snmpu.SetRequest(p.IPaddress, sC, oids, vals);
					if (sMsg == "") {
						wf(@" " + StringName(DDK.Done) + ".");
					}
					else {
						wf(@" Error: " + sMsg);
						return false;
					}
				}
				PSVCore.ObtavelDatabase.SqlParams pset = new PSVCore.ObtavelDatabase.SqlParams("Printer");
				pset.SetEq("Name", sName, DType.s);
				pset.SetEq("Location", pGroup.Location, DType.s);
				pset.SetEq("Contact", pGroup.Contact, DType.s);
				pset.SetEq("LastUpdate", DateTime.Now, DType.DATETIME);
				pset.WhereEq("P_ID", p.P_ID, DType.i);
				// A zero row count means the printer row was not found or not updated. The
				// in-memory printer is then left unchanged.
				if (pdb.db.ExecSqlUpdateParams(pset) == 0) {
					w("<br>Error updating database.");
					return false;
				}
				p.Name = sName;
				p.Location = pGroup.Location;
				p.Contact = pGroup.Contact;
				return true;
			}
			catch (Exception ex) {
				w("<br>Error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Set Oki SNMP Settings.
		/// </summary>
		bool SetSNMPSettings(PSVDB pdb, PSVPrinter p) {
			try {
				PrinterDevice device = PrinterDevice.Load(p.P_ID);
				OkiDevice okker = device as OkiDevice;
				if (okker != null) {
					bool bExists;
					SnmpSettings old = okker.GetSnmpSettings(out bExists);
					SnmpMode snmpMode = SnmpMode.None;
					// Because snmpMode is None, this branch is taken for every Oki device. It
					// writes the posted communities and logs the mode and write community.
					if (bExists || snmpMode == SnmpMode.None || snmpMode == SnmpMode.ReadOnly) {
						old.Mode = snmpMode;
						old.ReadCommunity = RequestStr("SNMPReadCommunity");
						old.WriteCommunity = RequestStr("SNMPWriteCommunity");
						okker.SetSnmpSettings(old);
						DateTime dtNow = DateTime.Now;
						VarValLog.SaveVarVal(pdb.db, new VarValLog(p.P_ID, (int)DDK.SNMP_Mode, snmpMode.ToString(), dtNow));
						// The printer record's Community column takes the new read community so
						// that later SNMP calls use it.
						pdb.db.DotSql.Update.Tbl("Printer")
							.Set.Fld("Community").EQ.Val(old.ReadCommunity)
							.Where.Fld("P_ID").EQ.Int(p.P_ID)
							.Exec();
						VarValLog.SaveVarVal(pdb.db, new VarValLog(p.P_ID, (int)DDK.SNMP_Write_Community, old.WriteCommunity, dtNow));
						return true;
					}
					else {
						wError(@"Device does not support SNMPv3.");
						return false;
					}
				}
				else {
					wError(@"Error: Device not supported.");
					return false;
				}
			}
			catch (Exception ex) {
				wError(@"Error: " + ex.Message);
				return false;
			}
		}

		bool SetDevicePassword(PSVDB pdb, PSVPrinter p, string newPassword) {
			try {
				// Only devices that implement IPasswordChangeableDevice are changed. On success,
				// the password status is recorded as Valid together with the new password.
				PrinterDevice device = PrinterDevice.Load(p.P_ID);
				var pcInterface = device as IPasswordChangeableDevice;
				if (pcInterface != null) {
					pcInterface.ChangePassword(newPassword);
					p.SavePasswordStatus(pdb.db, PSVPrinter.PasswordStatuses.Valid, newPassword);
					return true;
				}
				else {
					wError(@"Error: Device not supported.");
					return false;
				}
			}
			catch (Exception ex) {
				wError(@"Error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Initialize SNMP Utility.
		/// Sets member snmpu.
		/// </summary>
		void InitSnmpU() {
			// Created once per page instance and shared by all later SNMP set requests in the same
			// apply run.
			if (snmpu == null) {
				snmpu = new SnmpUtil(iTimeOut);
			}
		}

		/// <summary>
		/// Set B6300 Name, Location and Contact.
		/// </summary>
		/// <param name="sAddress">Destination address.</param>
		/// <param name="sName">Printer name.</param>
		/// <param name="sLocation">Location.</param>
		/// <param name="sContact">Contact.</param>
		/// <param name="sPWD">Password.</param>
		bool B6300SetNameLocationContact(string sAddress, string sName, string sLocation, string sContact, string sPWD) {
			wf(StringName(DDK.HTTP_POST) + @"... ");
			string sHost = @"http://" + sAddress + @"/DEVINFO.cmd";
			string sRef = @"http://" + sAddress + @"/prdsc.htm";
			// Each value is URL-encoded. The admin, mail and note fields are always posted empty.
			string sPost = @"NAME=" + Server.UrlEncode(sName) + @"&LOC=" + Server.UrlEncode(sLocation) + @"&CON=" + Server.UrlEncode(sContact) + "&ADMIN=&MAIL=&NOTE=";
			try {
				// The request authenticates as root with the printer's stored password and sends
				// the device page as referer. Any exception returns false, so the caller falls
				// back to SNMP.
				PSVIP.PostData(sHost, sPost, "root", sPWD, sRef, "POST");
				wf(StringName(DDK.Done));
				return true;
			}
			catch (Exception ex) {
				w("<font color='Red'>Error: " + ex.Message + "</font><br>");
				return false;
			}
		}

		/// <summary>
		/// Request field names shared by the form writers and the request readers. Both sides must
		/// use the same strings.
		/// </summary>
		public class Name {
			public const string includeConfigured = "includeConfigured";
			public const string NewPassword = "NewPassword";
			public const string VerifyPassword = "VerifyPassword";
			public const string lowPowerEnable = "lowPowerEnable";
			public const string lowPowerTimeout = "lowPowerTimeout";
			public const string sleepEnable = "sleepEnable";
			public const string sleepTimeout = "sleepTimeout";
			public const string cmdPowerSaveContinue = "Continue";

			public static string[] enableValues = new string[] {"on", "Enable", "off", "Disable"};
		}
	}
}
