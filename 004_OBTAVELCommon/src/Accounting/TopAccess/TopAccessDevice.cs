/*
 * Manages a printer through its TopAccess web pages: it reads and writes administrator settings,
 * collects total and per-user counters into the database, and turns directory users into device
 * user records with quotas. Settings are read by scanning the returned form HTML for named
 * controls, and written back as URL-encoded form posts, each inside a single login session. Total
 * counters are stored as one brace-delimited string under variable 4260, and GetTotalCounters
 * later splits that string back into four tables. User counters come from a CSV export whose
 * header row must be parsed first, because that pass fills the column index lists that every later
 * data row is summed from.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.TopAccess {
	/// <summary>
	/// Device class implementing the accounting and password-change interfaces; the configuration
	/// and department list are cached per instance and loaded on first access.
	/// </summary>
	public class TopAccessDevice : PrinterDevice, IAccountingDevice, IPasswordChangeableDevice {
		/// <summary>
		/// Snapshot of two admin pages, created only through Load because the constructor is
		/// private; Save writes every property back, so any value not changed keeps what was read.
		/// </summary>
		public sealed class TopAccessConfiguration {
			private TopAccessDevice _Device;
			private TopAccessConfiguration(TopAccessDevice device) {
				_Device = device;
			}

			public bool DepartmentCodeEnabled { get; set; }
			public DepartmentCodeEnforcement DepartmentCodeEnforcement { get; set; }
			public bool EFilingEnabled { get; set; }
			public bool DataCloningEnabled { get; set; }

			public string Location { get; set; }
			public string ContactInformation { get; set; }
			public string ServicePhoneNumber { get; set; }
			public string AdministrativeMessage { get; set; }

			/// <summary>
			/// Read from the STRADMINPASSDUMMY box and posted back as STRADMINPASS, with null sent
			/// as an empty string.
			/// </summary>
			internal string Password { get; set; }

			public AutoClear AutoClear { get; set; }
			public AutoPowerSave AutoPowerSave { get; set; }
			public AutoShutOff AutoShutOff { get; set; }

			public DateTime DateTime { get; set; }
			public int TimeZone { get; set; }
			public DateFormat DateFormat { get; set; }
			public bool DSTEnabled { get; set; }
			public DSTOffset DSTOffset { get; set; }
			public int DSTStartMonth { get; set; }
			public DSTWeek DSTStartWeek { get; set; }
			public DayOfWeek DSTStartDayOfWeek { get; set; }
			public int DSTStartHour { get; set; }
			public int DSTStartMinute { get; set; }
			public int DSTEndMonth { get; set; }
			public DSTWeek DSTEndWeek { get; set; }
			public DayOfWeek DSTEndDayOfWeek { get; set; }
			public int DSTEndHour { get; set; }
			public int DSTEndMinute { get; set; }

			public WebLanguage WebLanguage { get; set; }
			public int SessionTimeoutMinutes { get; set; }

			public UserAuthType UserAuthType { get; set; }
			public UserAuthEnforcement UserAuthEnforcement { get; set; }
			public bool AutoCreateUsers { get; set; }
			public bool EnableGuestUser { get; set; }

			/// <summary>
			/// Both page reads share one login session, and the device's stored Address and
			/// Password are used for it.
			/// </summary>
			public static TopAccessConfiguration Load(TopAccessDevice device) {
				var ret = new TopAccessConfiguration(device);
				var cookies = TopAccessWeb.Login(device.Address, device.Password);
				ret.LoadAdminSetup(cookies);
				ret.LoadAuthSettings(cookies);
				TopAccessWeb.Logout(device.Address, cookies);
				return ret;
			}
			/// <summary>
			/// Posts admin setup before auth settings in one session that logs in with the device's
			/// current Password property.
			/// </summary>
			public void Save() {
				var cookies = TopAccessWeb.Login(_Device.Address, _Device.Password);
				SaveAdminSetup(cookies);
				SaveAuthSettings(cookies);
				TopAccessWeb.Logout(_Device.Address, cookies);
			}
			/// <summary>
			/// startIndex is a shared cursor: each helper moves it past the control it read, so
			/// calls must follow the controls' order on the page, or later controls are searched
			/// for after the point where they appear. A control that is not found yields null,
			/// int.Parse then throws, and Load fails.
			/// </summary>
			private void LoadAdminSetup(CookieList cookies) {
				var response = TopAccessWeb.Get(_Device.Address, "TopAccess/Administrator/Setup/General/List.htm", cookies);
				int startIndex = 0;

				DepartmentCodeEnabled = int.Parse(GetListSelectedValue("SELDEPTCODE", response, ref startIndex)) == 1;
				DepartmentCodeEnforcement = (DepartmentCodeEnforcement)int.Parse(GetListSelectedValue("SELDEPTENFORCE", response, ref startIndex));
				// Inverted mapping: the selected value 0 means enabled, and SaveAdminSetup writes
				// it back the same way.
				EFilingEnabled = int.Parse(GetListSelectedValue("SELEFILING", response, ref startIndex)) == 0;
				DataCloningEnabled = int.Parse(GetListSelectedValue("SELCLONINGTOOL", response, ref startIndex)) == 0;

				Location = GetTextBoxValue("STRLOCATION", response, ref startIndex);
				ContactInformation = GetTextBoxValue("STRCONTINFO", response, ref startIndex);
				ServicePhoneNumber = GetTextBoxValue("STRSERVICEPHONE", response, ref startIndex);
				AdministrativeMessage = GetTextBoxValue("STRADMINMESS", response, ref startIndex);
				Password = GetTextBoxValue("STRADMINPASSDUMMY", response, ref startIndex);

				AutoClear = (AutoClear)int.Parse(GetListSelectedValue("SELENERGYCLEAR", response, ref startIndex));
				AutoPowerSave = (AutoPowerSave)int.Parse(GetListSelectedValue("SELENERAGYPOWERSAVE", response, ref startIndex));
				AutoShutOff = (AutoShutOff)int.Parse(GetListSelectedValue("SELENAGYPOWEROFF", response, ref startIndex));

				// The month list is zero-based, so a selected value of 2 becomes March (3);
				// seconds are always set to 0, and the day is read with the text box reader.
				DateTime = new DateTime(int.Parse(GetListSelectedValue("SELDATEYEAR", response, ref startIndex)), int.Parse(GetListSelectedValue("SELDATEMONTH", response, ref startIndex)) + 1, int.Parse(GetTextBoxValue("SELDATEDAYS", response, ref startIndex)), int.Parse(GetTextBoxValue("STRTIMEHOUR", response, ref startIndex)), int.Parse(GetTextBoxValue("STRTIMEMINUTE", response, ref startIndex)), 0);
				TimeZone = int.Parse(GetListSelectedValue("SELTIMEZONE", response, ref startIndex));
				DateFormat = (DateFormat)int.Parse(GetListSelectedValue("SELDATEFORMAT", response, ref startIndex));
				DSTEnabled = int.Parse(GetListSelectedValue("SELDAYLIGHT", response, ref startIndex)) == 1;
				DSTOffset = (DSTOffset)int.Parse(GetListSelectedValue("SELDAYLIGHTOFFSET", response, ref startIndex));
				DSTStartMonth = int.Parse(GetListSelectedValue("SELDAYLIGHTSTMONTH", response, ref startIndex));
				DSTStartWeek = (DSTWeek)int.Parse(GetListSelectedValue("SELDAYLIGHTSTWEEK", response, ref startIndex));
				DSTStartDayOfWeek = (DayOfWeek)int.Parse(GetListSelectedValue("SELDAYLIGHTSTDAYOFWEEK", response, ref startIndex));
				DSTStartHour = int.Parse(GetTextBoxValue("STRDAYLIGHTSTHOUR", response, ref startIndex));
				DSTStartMinute = int.Parse(GetTextBoxValue("STRDAYLIGHTSTMINITE", response, ref startIndex));
				DSTEndMonth = int.Parse(GetListSelectedValue("SELDAYLIGHTENDMONTH", response, ref startIndex));
				DSTEndWeek = (DSTWeek)int.Parse(GetListSelectedValue("SELDAYLIGHTENDWEEK", response, ref startIndex));
				DSTEndDayOfWeek = (DayOfWeek)int.Parse(GetListSelectedValue("SELDAYLIGHTENDDAYOFWEEK", response, ref startIndex));
				DSTEndHour = int.Parse(GetTextBoxValue("STRDAYLIGHTENDHOUR", response, ref startIndex));
				DSTEndMinute = int.Parse(GetTextBoxValue("STRDAYLIGHTENDMINITE", response, ref startIndex));

				WebLanguage = (WebLanguage)int.Parse(GetListSelectedValue("SELWEBLANGUAGE", response, ref startIndex));
				SessionTimeoutMinutes = int.Parse(GetTextBoxValue("STRSESSIONTIME", response, ref startIndex));
			}
			/// <summary>
			/// Reads a separate page with a fresh cursor; a checkbox not found in its exact checked
			/// form reads as false.
			/// </summary>
			private void LoadAuthSettings(CookieList cookies) {
				var response = TopAccessWeb.Get(_Device.Address, "TopAccess/UserManagement/Authentication/UserAuthentication/SetUserAuthMethod.htm", cookies);
				int startIndex = 0;

				UserAuthType = (UserAuthType)int.Parse(GetListSelectedValue("USEAUTHMETH", response, ref startIndex));
				UserAuthEnforcement = (UserAuthEnforcement)int.Parse(GetListSelectedValue("USEENFORCE", response, ref startIndex));
				AutoCreateUsers = IsCheckBoxChecked("USERINFOCREATE1", response, ref startIndex);
				EnableGuestUser = IsCheckBoxChecked("USERGUESTINFO1", response, ref startIndex);
			}

			/// <summary>
			/// Builds a URL-encoded body in which free-text values go through Uri.EscapeDataString
			/// and null becomes empty; every numeric mapping mirrors LoadAdminSetup.
			/// </summary>
			private void SaveAdminSetup(CookieList cookies) {
				var html = new StringBuilder("MODE=General&EDTCHK=");

				html.Append("&STRADMINPASS=");
				html.Append(Uri.EscapeDataString(Password ?? ""));
				// The current hour and minute are sent both here and again as STRTIMEHOUR and
				// STRTIMEMINUTE below.
				html.Append("&CURHOUR=");
				html.Append(DateTime.Hour);
				html.Append("&CURMINUTE=");
				html.Append(DateTime.Minute);

				html.Append("&SELDEPTCODE=");
				html.Append(DepartmentCodeEnabled ? 1 : 0);
				html.Append("&SELDEPTENFORCE=");
				html.Append((int)DepartmentCodeEnforcement);
				html.Append("&SELEFILING=");
				html.Append(EFilingEnabled ? 0 : 1);
				html.Append("&SELCLONINGTOOL=");
				html.Append(DataCloningEnabled ? 0 : 1);

				html.Append("&STRLOCATION=");
				html.Append(Uri.EscapeDataString(Location ?? ""));
				html.Append("&STRCONTINFO=");
				html.Append(Uri.EscapeDataString(ContactInformation ?? ""));
				html.Append("&STRSERVICEPHONE=");
				html.Append(Uri.EscapeDataString(ServicePhoneNumber ?? ""));
				html.Append("&STRADMINMESS=");
				html.Append(Uri.EscapeDataString(AdministrativeMessage ?? ""));

				html.Append("&SELENERGYCLEAR=");
				html.Append((int)AutoClear);
				html.Append("&SELENERAGYPOWERSAVE=");
				html.Append((int)AutoPowerSave);
				html.Append("&SELENAGYPOWEROFF=");
				html.Append((int)AutoShutOff);

				html.Append("&SELDATEYEAR=");
				html.Append(DateTime.Year);
				html.Append("&SELDATEMONTH=");
				// This converts back to the page's zero-based month: for example, March (3) is
				// posted as 2, matching the +1 applied in LoadAdminSetup.
				html.Append(DateTime.Month - 1);
				html.Append("&SELDATEDAYS=");
				html.Append(DateTime.Day);
				html.Append("&STRTIMEHOUR=");
				html.Append(DateTime.Hour);
				html.Append("&STRTIMEMINUTE=");
				html.Append(DateTime.Minute);
				html.Append("&SELTIMEZONE=");
				html.Append(TimeZone);
				html.Append("&SELDATEFORMAT=");
				html.Append((int)DateFormat);
				html.Append("&SELDAYLIGHT=");
				html.Append(DSTEnabled ? 1 : 0);
				html.Append("&SELDAYLIGHTOFFSET=");
				html.Append((int)DSTOffset);
				html.Append("&SELDAYLIGHTSTMONTH=");
				html.Append(DSTStartMonth);
				html.Append("&SELDAYLIGHTSTWEEK=");
				html.Append((int)DSTStartWeek);
				html.Append("&SELDAYLIGHTSTDAYOFWEEK=");
				html.Append((int)DSTStartDayOfWeek);
				html.Append("&STRDAYLIGHTSTHOUR=");
				html.Append(DSTStartHour);
				html.Append("&STRDAYLIGHTSTMINITE=");
				html.Append(DSTStartMinute);
				html.Append("&SELDAYLIGHTENDMONTH=");
				html.Append(DSTEndMonth);
				html.Append("&SELDAYLIGHTENDWEEK=");
				html.Append((int)DSTEndWeek);
				html.Append("&SELDAYLIGHTENDDAYOFWEEK=");
				html.Append((int)DSTEndDayOfWeek);
				html.Append("&STRDAYLIGHTENDHOUR=");
				html.Append(DSTEndHour);
				html.Append("&STRDAYLIGHTENDMINITE=");
				html.Append(DSTEndMinute);

				html.Append("&SELWEBLANGUAGE=");
				html.Append((int)WebLanguage);
				html.Append("&STRSESSIONTIME=");
				html.Append(SessionTimeoutMinutes);

				TopAccessWeb.Post(_Device.Address, "ADMIN/SETUP/Save", html.ToString(), cookies);
			}
			/// <summary>
			/// When the auth type is Disabled, only USEAUTHMETH is posted. For Local,
			/// AutoCreateUsers is forced to false on this object and USERINFOCREATE is left out.
			/// </summary>
			private void SaveAuthSettings(CookieList cookies) {
				var html = new StringBuilder();
				html.Append("USEAUTHMETH=");
				html.Append((int)UserAuthType);

				if (UserAuthType != UserAuthType.Disabled) {
					html.Append("&USEENFORCE=");
					html.Append((int)UserAuthEnforcement);

					if (UserAuthType != UserAuthType.Local) {
						html.Append("&USERINFOCREATE=");
						html.Append(AutoCreateUsers ? "1" : "0");
					} else
						AutoCreateUsers = false;
					html.Append("&USERGUESTINFO=");
					html.Append(EnableGuestUser ? "1" : "0");

					// The checkbox-style fields are sent in addition to the 0/1 values, and only
					// when the flag is set, matching how an HTML form omits unchecked boxes.
					if (AutoCreateUsers) html.Append("&USERINFOCREATE1=1");
					if (EnableGuestUser) html.Append("&USERGUESTINFO1=on");
				}


				TopAccessWeb.Post(_Device.Address, "ADMIN/UserManagement/UserManageMethod", html.ToString(), cookies);
				// This post runs on every Save and turns off every guest permission, whatever
				// EnableGuestUser holds.
				TopAccessWeb.Post(_Device.Address, "ADMIN/UserManagement/GuestUserSetting", "ENBCOPY=0&ENBEMAIL=0&ENBFILESHARE=0&ENBIFAX=0&ENBPRINT=0&ENBEFILING=0&ENBFAX=0&ENBCOLORPNT=0", cookies);
			}

			/// <summary>
			/// Finds the named SELECT case-insensitively from the cursor and returns the value of
			/// the option marked Selected, or null. For example, &lt;option value="2" Selected&gt;
			/// yields "2". The cursor moves past &lt;/SELECT&gt; (nine characters) only when both
			/// tags are found. The value may hold word characters only.
			/// </summary>
			private static string GetListSelectedValue(string listName, string html, ref int startIndex) {
				int selStart = html.IndexOf("<SELECT NAME=\"" + listName + "\"", startIndex, StringComparison.InvariantCultureIgnoreCase);
				if (selStart == -1) return null;
				int selEnd = html.IndexOf("</SELECT>", selStart, StringComparison.InvariantCultureIgnoreCase);
				if (selEnd == -1) return null;
				startIndex = selEnd + 9;
				string ret = null;
				// This search is case-sensitive, so options written in upper case are not matched
				// and the method returns null.
				selStart = html.IndexOf("<option value=", selStart);
				if (selStart != -1) {
					var match = Regex.Match(html.Substring(selStart, selEnd - selStart + 1), @"\<option\svalue\s*=\s*[\""]?(?<value>\w*)[\""]?\s*Selected", RegexOptions.IgnoreCase);
					if (match.Success)
						ret = match.Groups["value"].Value;
				}
				return ret;
			}
			/// <summary>
			/// Tries four tag spellings in turn: double-quoted text, password, single-quoted
			/// name-first, and unquoted type. The first spelling found anywhere after the cursor
			/// wins, even if a later spelling appears sooner on the page. The cursor moves past the
			/// tag's first '&gt;'. For example, &lt;INPUT TYPE="TEXT" NAME="STRSESSIONTIME"
			/// VALUE="30"&gt; yields "30".
			/// </summary>
			private static string GetTextBoxValue(string textBoxName, string html, ref int startIndex) {
				int boxStart = html.IndexOf("<INPUT TYPE=\"TEXT\" NAME=\"" + textBoxName + "\"", startIndex, StringComparison.InvariantCultureIgnoreCase);
				if (boxStart == -1) {
					boxStart = html.IndexOf("<INPUT TYPE=\"password\" NAME=\"" + textBoxName + "\"", startIndex, StringComparison.InvariantCultureIgnoreCase);
					if (boxStart == -1) {
						boxStart = html.IndexOf("<INPUT NAME='" + textBoxName + "' TYPE='TEXT' ", startIndex, StringComparison.InvariantCultureIgnoreCase);
						if (boxStart == -1) {
							boxStart = html.IndexOf("<INPUT TYPE=TEXT NAME=\"" + textBoxName + "\"", startIndex, StringComparison.InvariantCultureIgnoreCase);
							if (boxStart == -1)
								return null;
						}
					}
				}
				int boxEnd = html.IndexOf(">", boxStart, StringComparison.InvariantCultureIgnoreCase);
				if (boxEnd == -1) return null;
				startIndex = boxEnd + 1;
				// A quoted value is read up to its closing quote; an unquoted value is read up to
				// the next space or the end of the tag; HTML entities in it are decoded.
				var match = Regex.Match(html.Substring(boxStart, boxEnd - boxStart + 1), @"\s+VALUE\s*=\s*(?:\""(?<value>[^\""]*)\""|'(?<value>[^']*)'|(?<value>[^\s>]*))(\s+|\>)", RegexOptions.IgnoreCase);
				if (match.Success)
					return System.Net.WebUtility.HtmlDecode(match.Groups["value"].Value);
				return null;
			}
			/// <summary>
			/// Matches only the exact single-quoted tag with CHECKED just before '&gt;'; any other
			/// spacing or attribute order reads as unchecked. The cursor moves only on a match.
			/// </summary>
			private static bool IsCheckBoxChecked(string checkBoxName, string html, ref int startIndex) {
				int boxStart = html.IndexOf("<INPUT TYPE='checkbox' NAME='" + checkBoxName + "' CHECKED>", startIndex, StringComparison.InvariantCultureIgnoreCase);
				if (boxStart != -1)
					startIndex = html.IndexOf(">", boxStart) + 1;
				return boxStart != -1;
			}
		}

		/// <summary>
		/// Cached on first access through the Configuration property; nothing shown here clears it.
		/// </summary>
		private TopAccessConfiguration _Configuration;
		private List<TopAccessDepartment> _Departments;
		/// <summary>
		/// These three lists are filled by LoadCountFieldIndexes from the export header and stay
		/// null until the first SaveData call.
		/// </summary>
		private List<int> _ColorColumnIndexes;
		private List<int> _MonoColumnIndexes;
		private List<int> _ScanColumnIndexes;
		/// <summary>
		/// Assigned by VerifyDeviceConfiguration in software-solution mode.
		/// </summary>
		private TopAccessDepartment _DefaultDepartment;

		internal TopAccessDevice(int p_id, string model, string address, string macAddress)
			: base(p_id, model, address, macAddress) { }

		/// <summary>
		/// Used by VerifyPassword when it is given an empty password.
		/// </summary>
		public override string DefaultPassword { get { return "123456"; } }

		/// <summary>
		/// The first access logs in and reads two pages; later accesses return the same object,
		/// including any changes made to it.
		/// </summary>
		public TopAccessConfiguration Configuration {
			get {
				if (_Configuration == null)
					_Configuration = TopAccessConfiguration.Load(this);
				return _Configuration;
			}
		}

		/// <summary>
		/// Loaded on first access; RefreshDepartments clears the list so the next access reloads it
		/// from the device.
		/// </summary>
		public List<TopAccessDepartment> Departments {
			get {
				if (_Departments == null)
					_Departments = new List<TopAccessDepartment>(TopAccessDepartment.Load(this));
				return _Departments;
			}
		}
		public void RefreshDepartments() {
			_Departments = null;
		}
		/// <summary>
		/// Linear search by code that returns -1 when no department matches; the first call may
		/// trigger loading the list.
		/// </summary>
		public int GetDepartmentIndex(int departmentCode) {
			for (int i = 0; i < Departments.Count; i++) {
				if (Departments[i].Code == departmentCode)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Fetches the counter page without cookies, requires exactly four szTableData strings
		/// (otherwise it throws), wraps each one in braces and joins them with commas. A new row is
		/// written under variable 4260 only when the string differs from the stored one, and the
		/// method returns whether it changed.
		/// </summary>
		private bool CollectTotalCounters() {
			string newTotalCounts = null;
			string oldTotalCounts;

			using (var pdb = EditionOption.Current.GetPsvDatabase()) {
				var varVal = VarValLog.GetVarVal(pdb, P_ID, 4260);
				oldTotalCounts = varVal == null ? null : varVal.sValue;

				string response = TopAccessWeb.Get(Address, "TopAccess/Counter/TotalCount/List.htm", null);
				MatchCollection ms = Regex.Matches(response, @"szTableData\s*=\s*new\s*String\(\""(?<json>.*)\""");
				if (ms.Count != 4) throw new ApplicationException("Failed to load total counts.");
				var sb = new StringBuilder();
				for (int i = 0; i < 4; i++) {
					sb.Append("{");
					// The row labels are stripped so that only numbers remain;
					// CreatePrintTotalCountersTable adds them back from
					// _TotalCountersRowDescriptions in the same order.
					sb.Append(ms[i].Groups["json"].Value.Replace("Full Color,", "").Replace("Twin Color,", "").Replace("Black,", ""));
					sb.Append("}");
					if (i < 3) sb.Append(",");
				}

				newTotalCounts = sb.ToString();
				if (newTotalCounts != oldTotalCounts)
					VarValLog.SaveVarVal(pdb, new VarValLog(P_ID, 4260, newTotalCounts, DateTime.Now));
			}
			return newTotalCounts != oldTotalCounts;
		}
		static string[] _TotalCountersRowDescriptions = new string[] { "Full Color", "Twin Color", "Black" };
		/// <summary>
		/// Strips one outer brace at each end, splits on "},{" and reads three rows of five values
		/// each. '-' becomes '0', so the row "12,-,3,0,15" gives Copy 12, Fax 0, Printer 3, List 0,
		/// Total 15. Fewer rows or values throws.
		/// </summary>
		private System.Data.DataTable CreatePrintTotalCountersTable(string tableName, string json) {
			var ret = new System.Data.DataTable(tableName);
			ret.Columns.Add("Description", typeof(string));
			ret.Columns.Add("Copy", typeof(int));
			ret.Columns.Add("Fax", typeof(int));
			ret.Columns.Add("Printer", typeof(int));
			ret.Columns.Add("List", typeof(int));
			ret.Columns.Add("Total", typeof(int));
			var rows = Regex.Split(json.RemoveLeading('{').RemoveTrailing('}'), @"\},\{");
			for (int i = 0; i < 3; i++) {
				var vals = rows[i].Split(',');
				ret.Rows.Add(
					_TotalCountersRowDescriptions[i],
					int.Parse(vals[0].Replace('-', '0')),
					int.Parse(vals[1].Replace('-', '0')),
					int.Parse(vals[2].Replace('-', '0')),
					int.Parse(vals[3].Replace('-', '0')),
					int.Parse(vals[4].Replace('-', '0'))
				);
			}
			return ret;
		}
		/// <summary>
		/// Same parsing as the print table, but with four numeric columns per row.
		/// </summary>
		private System.Data.DataTable CreateScanTotalCountersTable(string tableName, string json) {
			var ret = new System.Data.DataTable(tableName);
			ret.Columns.Add("Description", typeof(string));
			ret.Columns.Add("Copy", typeof(int));
			ret.Columns.Add("Network", typeof(int));
			ret.Columns.Add("Fax", typeof(int));
			ret.Columns.Add("Total", typeof(int));
			var rows = Regex.Split(json.RemoveLeading('{').RemoveTrailing('}'), @"\},\{");
			for (int i = 0; i < 3; i++) {
				var vals = rows[i].Split(',');
				ret.Rows.Add(
					_TotalCountersRowDescriptions[i],
					int.Parse(vals[0].Replace('-', '0')),
					int.Parse(vals[1].Replace('-', '0')),
					int.Parse(vals[2].Replace('-', '0')),
					int.Parse(vals[3].Replace('-', '0'))
				);
			}
			return ret;
		}

		/// <summary>
		/// Returns null when nothing is stored. For a stored value such as
		/// {{A},{B},{C}},{{D},{E},{F}},..., stripping "{{" and "}}" and splitting on "}},{{" gives
		/// "A},{B},{C" and so on. Re-wrapping each part in one brace lets the table helpers split
		/// it into rows.
		/// </summary>
		public System.Data.DataSet GetTotalCounters() {
			string json;
			using (var pdb = EditionOption.Current.GetPsvDatabase()) {
				var varVal = VarValLog.GetVarVal(pdb, P_ID, 4260);
				json = varVal == null ? null : varVal.sValue;
			}

			if (string.IsNullOrEmpty(json)) return null;

			var jsons = Regex.Split(json.RemoveLeading("{{").RemoveTrailing("}}"), @"\}\},\{\{");
			var dataSet = new System.Data.DataSet() {
				Tables = {
					CreatePrintTotalCountersTable("Print", "{" + jsons[0] + "}"),
					CreatePrintTotalCountersTable("Print (Small)", "{" + jsons[1] + "}"),
					CreatePrintTotalCountersTable("Print (Large)", "{" + jsons[2] + "}"),
					CreateScanTotalCountersTable("Scan", "{" + jsons[3] + "}")
				}
			};
			return dataSet;
		}

		private void SaveData(string data) {
			string[] rows = Regex.Split(data, "\r\n|\n");
			if (rows.Length < 3) return;

			// This must run before the rows are saved, because SaveUserData sums the columns these
			// lists name.
			LoadCountFieldIndexes(rows[1].Split(','));

			var pdb = EditionOption.Current.GetPsvDatabase();
			try {
				for (int i = 2; i < rows.Length; i++) {
					SaveUserData(pdb, DateTime.Now, rows[i]);
				}
			} finally {
				if (pdb != null) pdb.Dispose();
			}
		}
		/// <summary>
		/// Classifies header columns by substring, with mono checked first, then color or twin,
		/// then scan; a column matching none is ignored. For example, "Color Printer Large" counts
		/// as color and "Scan Network" counts as scan.
		/// </summary>
		private void LoadCountFieldIndexes(string[] fieldNames) {
			_ColorColumnIndexes = new List<int>();
			_MonoColumnIndexes = new List<int>();
			_ScanColumnIndexes = new List<int>();
			for (int i = 0; i < fieldNames.Length; i++) {
				var fieldName = fieldNames[i];
				if (fieldName.IndexOf("Black Copier ", StringComparison.InvariantCultureIgnoreCase) >= 0 || fieldName.IndexOf("Black Printer ", StringComparison.InvariantCultureIgnoreCase) >= 0) {
					_MonoColumnIndexes.Add(i);
					continue;
				}
				if (fieldName.IndexOf("Color Copier ", StringComparison.InvariantCultureIgnoreCase) >= 0 || fieldName.IndexOf("Color Printer ", StringComparison.InvariantCultureIgnoreCase) >= 0
					|| fieldName.IndexOf("Twin Copier ", StringComparison.InvariantCultureIgnoreCase) >= 0 || fieldName.IndexOf("Twin Printer ", StringComparison.InvariantCultureIgnoreCase) >= 0) {
					_ColorColumnIndexes.Add(i);
					continue;
				}
				if (fieldName.IndexOf("Scan", StringComparison.InvariantCultureIgnoreCase) >= 0) {
					_ScanColumnIndexes.Add(i);
					continue;
				}
			}
		}

		/// <summary>
		/// Column 0 equal to "10001" marks a User, anything else a Guest. An empty domain means the
		/// default domain, and rows for other domains or with no user name are skipped. Non-numeric
		/// or missing cells are ignored: mono cells "120" and "30" give monoCount 150.
		/// </summary>
		private void SaveUserData(ObtavelDatabase pdb, DateTime dtReceived, string userData) {
			var parts = userData.Split(',');
			if (parts.Length < 2) return;
			string userName = parts[1].RemoveLeadingAndTrailing('"').Trim();
			DirUser.UserAccountType userType = (parts[0].RemoveLeadingAndTrailing('"') == "10001" ? DirUser.UserAccountType.User : DirUser.UserAccountType.Guest);
			string domainName = parts[3].RemoveLeadingAndTrailing('"').Trim();
			if (string.IsNullOrEmpty(domainName)) domainName = ObtavelConfig.DefaultDomain;
			if (string.IsNullOrEmpty(userName) || string.Compare(domainName, ObtavelConfig.DefaultDomain, true) != 0) return;

			int colorCount = 0, monoCount = 0, scanCount = 0;
			int n;
			foreach (int i in _MonoColumnIndexes) {
				if (i < parts.Length && int.TryParse(parts[i].RemoveLeading('"').RemoveTrailing('"'), out n))
					monoCount += n;
			}
			foreach (int i in _ColorColumnIndexes) {
				if (i < parts.Length && int.TryParse(parts[i].RemoveLeading('"').RemoveTrailing('"'), out n))
					colorCount += n;
			}
			foreach (int i in _ScanColumnIndexes) {
				if (i < parts.Length && int.TryParse(parts[i].RemoveLeading('"').RemoveTrailing('"'), out n))
					scanCount += n;
			}
			PrinterDirUser.Save(pdb, P_ID, userName, userType, null, dtReceived, colorCount, monoCount, scanCount, userData);
		}

		/// <summary>
		/// Exports user data with a five-minute timeout, saves the parsed rows, and returns the raw
		/// text.
		/// </summary>
		private string CollectUserCounters(CookieList cookies) {
			var rawData = TopAccessUser.CreateExport(UserExport.UserManage, this, cookies, TimeSpan.FromMinutes(5));
			SaveData(rawData);
			return rawData;
		}

		#region IAccountingDevice Members

		/// <summary>
		/// In software-solution mode it requires local auth, Delete enforcement, no guest user, and
		/// department codes enabled and enforced; otherwise it requires auth disabled and
		/// department codes off. Save is called only when a setting differs.
		/// </summary>
		public void VerifyDeviceConfiguration(object deviceParams) {
			if (ManagingType == ManagingType.SoftwareSolution) {
				_DefaultDepartment = TopAccessDepartment.Load("Default", 10000, true, this);
				if (Configuration.UserAuthType != UserAuthType.Local || Configuration.UserAuthEnforcement != UserAuthEnforcement.Delete || Configuration.EnableGuestUser || !Configuration.DepartmentCodeEnabled || Configuration.DepartmentCodeEnforcement != DepartmentCodeEnforcement.ON) {
					Configuration.UserAuthType = UserAuthType.Local;
					Configuration.UserAuthEnforcement = UserAuthEnforcement.Delete;
					Configuration.EnableGuestUser = false;
					Configuration.DepartmentCodeEnabled = true;
					Configuration.DepartmentCodeEnforcement = DepartmentCodeEnforcement.ON;
					Configuration.Save();
				}
			} else if (Configuration.UserAuthType != OBTAVEL.Common.Accounting.TopAccess.UserAuthType.Disabled || Configuration.DepartmentCodeEnabled) {
				Configuration.UserAuthType = OBTAVEL.Common.Accounting.TopAccess.UserAuthType.Disabled;
				Configuration.DepartmentCodeEnabled = false;
				Configuration.Save();
			}
		}

		/// <summary>
		/// Opens one session with the device's stored password, passes its cookies to the
		/// synchronizer, and then logs out.
		/// </summary>
		public void Synchronize(AccountingSyncStep? syncStep, ObtavelCoreBase.wDelegate wEvent, bool bTakeOver) {
			var cookies = TopAccessWeb.Login(Address, Password);
			PrinterDirUserSync.Synchronize(this, cookies, wEvent);
			TopAccessWeb.Logout(Address, cookies);
		}

		/// <summary>
		/// deviceParams must be a CookieList. Names are compared case-insensitively, and for
		/// duplicate names the last user loaded wins.
		/// </summary>
		public Dictionary<string, IPrinterDeviceUser> CollectDeviceUsers(object deviceParams) {
			var devUsers = new Dictionary<string, IPrinterDeviceUser>(StringComparer.InvariantCultureIgnoreCase);
			var users = TopAccessUser.Load(this, (CookieList)deviceParams);
			foreach (var devUser in users) {
				devUsers[devUser.UserName] = devUser;
			}
			return devUsers;
		}

		/// <summary>
		/// Matches the user-name keys used by CollectDeviceUsers.
		/// </summary>
		public string GetDeviceUserKey(DirUser user) {
			return user.UserName;
		}

		/// <summary>
		/// The password comes from AccountNum. ActiveMono status enforces a color quota of 0, which
		/// blocks color use. A new device user has no device count, so 0 is passed to
		/// CalculateDeviceQuota.
		/// </summary>
		public IPrinterDeviceUser CreateUserObject(PrinterDirUser user) {
			var tupUser = new TopAccessUser(user.DirUser.UserName, "", this);
			tupUser.Password = user.DirUser.AccountNum;
			tupUser.QuotaColorEnforced = user.DirUser.QuotaColor.HasValue || user.Status == PrinterDirUserStatus.ActiveMono;
			if (tupUser.QuotaColorEnforced.Value) {
				tupUser.QuotaColor = user.Status == PrinterDirUserStatus.ActiveMono ? 0 : CalculateDeviceQuota(user.DirUser.QuotaColor.Value, user.DirUser.UsageColor, 0);
			}
			tupUser.QuotaMonoEnforced = user.DirUser.QuotaMono.HasValue;
			if (tupUser.QuotaMonoEnforced.Value) {
				tupUser.QuotaMono = CalculateDeviceQuota(user.DirUser.QuotaMono.Value, user.DirUser.UsageMono, 0);
			}
			return tupUser;
		}

		public void UpdateUserObject(PrinterDirUser user, IPrinterDeviceUser deviceUser) {
			var tupUser = (TopAccessUser)deviceUser;
			tupUser.Password = user.DirUser.AccountNum;
			tupUser.QuotaColorEnforced = user.DirUser.QuotaColor.HasValue || user.Status == PrinterDirUserStatus.ActiveMono;
			if (tupUser.QuotaColorEnforced.Value) {
				// Adds back the count already on the device: quota 100, usage 40 and device count
				// 10 give 70; a null count is treated as 0.
				tupUser.QuotaColor = user.Status == PrinterDirUserStatus.ActiveMono ? 0 : CalculateDeviceQuota(user.DirUser.QuotaColor.Value, user.DirUser.UsageColor, user.ColorCount ?? 0);
			}
			tupUser.QuotaMonoEnforced = user.DirUser.QuotaMono.HasValue;
			if (tupUser.QuotaMonoEnforced.Value) {
				tupUser.QuotaMono = CalculateDeviceQuota(user.DirUser.QuotaMono.Value, user.DirUser.UsageMono, user.MonoCount ?? 0);
			}
		}

		/// <summary>
		/// Total counters are collected first, and their changed flag is discarded; the result is
		/// the raw user export.
		/// </summary>
		public string CollectCounters(object deviceParams) {
			var cookies = (CookieList)deviceParams;
			CollectTotalCounters();
			return CollectUserCounters(cookies);
		}

		/// <summary>
		/// The body is empty, so calling this has no effect.
		/// </summary>
		public void CommitChanges(object deviceParams) {
		}

		#endregion

		#region IPasswordChangeableDevice Members

		/// <summary>
		/// The trimmed password is posted through Configuration.Save, which logs in with the
		/// device's Password property, and only afterwards passed to SavePassword. A null password
		/// throws at Trim.
		/// </summary>
		public void ChangePassword(string password) {
			Configuration.Password = password.Trim();
			Configuration.Save();
			SavePassword(password.Trim());
		}

		/// <summary>
		/// A null or empty password falls back to DefaultPassword. Only AccessViolationException
		/// means failure; any other exception propagates to the caller.
		/// </summary>
		public override bool VerifyPassword(string password) {
			try {
				var cookies = TopAccessWeb.Login(Address, !string.IsNullOrEmpty(password) ? password : DefaultPassword);
				TopAccessWeb.Logout(Address, cookies);
				return true;
			} catch (AccessViolationException) {
				return false;
			}
		}

		#endregion

		/// <summary>
		/// Usage at or above the quota gives 0. Otherwise the result is the remainder plus the
		/// device usage: quota 500, usage 200 and device usage 30 give 330.
		/// </summary>
		protected int CalculateDeviceQuota(int userQuota, int userUsage, int deviceUsage) {
			if (userUsage >= userQuota)
				return 0;

			return userQuota - userUsage + deviceUsage;
		}
	}
}
