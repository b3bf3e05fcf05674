/*
 * Moves printer configuration between uploaded or downloaded CSV/XML files, the attribute database
 * and the devices themselves, driven by a mode picked in the page form. Exports build CSV text
 * from database attributes or from device queries and keep it in session, so a later request
 * carrying cmdExportCSV can return it as a download. Imports take two requests: the upload
 * previews the file and stores its text and name in session, and cmdImport then parses and saves
 * it. Address-book and scan-profile imports merge rows addressed to '*' into every compatible
 * printer, while directory users are inserted or updated by user name and domain.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Collections.Generic;
using OBTAVEL.Common;
using PSVCore;
using OBTAVEL.Common.Accounting;
using System.Collections;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Per request, the state lives in the mode and printer-id fields and in the session keys
	/// Import:FileText, Import:FileName and ExportCSV, which carry data between the upload, import
	/// and download requests.
	/// </summary>
	public class ExportImport : PageBase4
	{
		/// <summary>
		/// Mode values are posted by the 'mode' select and compared against the posted value in
		/// wForm, xModel and the import code, so renaming one changes what old links and forms
		/// select.
		/// </summary>
		private const string modeIntro = "Intro";
		private const string modeImportAttributes = "ImportAttributes";
		private const string modeExportAttributes = "ExportAttributes";
		private const string modeImportEmailAddressBooks = "ImportEmailAddressBooks";
		private const string modeExportEmailAddressBooks = "ExportEmailAddressBooks";
		private const string modeImportFaxPhoneBooks = "ImportFaxPhoneBooks";
		private const string modeExportFaxPhoneBooks = "ExportFaxPhoneBooks";
		private const string modeImportDirUsers = "ImportDirUsers";
		private const string modeExportDirUsers = "ExportDirUsers";
		private const string modeImportScanProfiles = "ImportScanProfiles";
		private const string modeExportScanProfiles = "ExportScanProfiles";
		/// <summary>
		/// Relative folder prefix used when loading sample CSV files for display.
		/// </summary>
		private const string appFolder = @"ExportImport\";

		/// <summary>
		/// Printer or group chosen for a scan-profile export; it is set only when
		/// wSelectPrinterOrGroup runs and otherwise keeps its default of zero.
		/// </summary>
		int iSelectP_ID;
		/// <summary>
		/// Current mode; it must be set in wForm before xModel, CompatibleModels or any import or
		/// export branch is used, because they all branch on it.
		/// </summary>
		string mode;

		/// <summary>
		/// Writes a printer/group select named p_id, reading the posted p_id first so the previous
		/// choice is re-selected and kept in iSelectP_ID for ExportWeb in the same request.
		/// </summary>
		void wSelectPrinterOrGroup()
		{
			const string aName = "p_id";
			iSelectP_ID = qi0(aName);

			// Printers are filtered to the models listed in the current model XML and come back
			// keyed and sorted, so the option order follows that key; active groups are listed
			// before them.
			SortedDictionary<string, PSVPrinter> dPrinters = ModelxFiles.SelectSortPrinters(d.GetPrinter(0), p => CompatibleModels.Contains(p.Model));

			w("<p>Printer or Group: <select name='" + aName + "'>");
			foreach (PSVPrinter p in d.ActivePrinterGroups) {
				w("<option value='" + p.P_ID + "'" + (p.P_ID == iSelectP_ID ? " selected" : "") + ">" + p.Title + "</option>");
			}
			foreach (PSVPrinter p in dPrinters.Values) {
				w("<option value='" + p.P_ID + "'" + (p.P_ID == iSelectP_ID ? " selected" : "") + ">" + p.Title + "</option>");
			}
			w("</select>");
		}


		/// <summary>
		/// Appends one device's scan profiles to the export CSV, prefixing each data line with the
		/// printer address so rows from several devices can share one file.
		/// </summary>
		void ExportScanProfileCsvOneDevice(StringBuilder sb, PSVPrinter p, Dictionary<string, string> dPjlName2Value, string pjl, string columns)
		{
			// The caller checks that the key is present, so this lookup does not fail for a
			// missing key.
			string data = dPjlName2Value[pjl];
			if (string.IsNullOrEmpty(data)) {
				return;
			}

			// Lines are split on CRLF only; the first line is the device's own CSV header and is
			// not copied.
			string[] lines = System.Text.RegularExpressions.Regex.Split(data, "\r\n");
			if (lines.Length == 0) {
				return;
			}
			// A header mismatch only produces a warning; the data lines are still exported under
			// the expected header.
			if (lines[0] != columns) {
				w("<p>Warning: CSV header not matching from: " + p.Title + "</p>Expected: " + HttpUtility.HtmlEncode(columns) + "<br>Found: " + HttpUtility.HtmlEncode(lines[0]));
			}

			// For address A1 and line "01,Scan,x" the exported row is "A1,01,Scan,x".
			for (int i = 1; i < lines.Length; i++) {
				sb.AppendLine(p.Address + "," + lines[i]);
			}
		}



		/// <summary>
		/// Returns the columns attribute of the form's Scan_Profiles field, or null when the form
		/// has no such field, in which case headers built from it have nothing after the leading
		/// part.
		/// </summary>
		protected static string GetScanProfilesColumns(XmlElement xeForm)
		{
			var xeColumns = (XmlElement)xeForm.SelectSingleNode("Field[@key='Scan_Profiles']");
			
			if (xeColumns != null) {
				return xeColumns.GetAttribute("columns");
			}
			return null;
		}


		/// <summary>
		/// Shows the scan-profile help page and the exact header an uploaded file is expected to
		/// have, including the leading Address column.
		/// </summary>
		void wImportScanProfilesIntro()
		{
			w(ModelxFiles.GetAppFile("ExportImport", "ScanProfiles_Intro", "htm"));

			XmlElement xeForm = ModelxFiles.GetForm(xModel);
			string columns = GetScanProfilesColumns(xeForm);
			w("<p>Scan Profiles CSV header:<p>Address," + columns);
		}


		/// <summary>
		/// Collects imported scan-profile rows per address and later produces the merged CSV text
		/// to save for each printer.
		/// </summary>
		public class ScanProfilesData
		{
			/// <summary>
			/// One address's rows, keyed by the entry value in column two, each holding the rest of
			/// the row re-joined as a CSV line.
			/// </summary>
			private class ScanProfiles
			{
				public int p_id;
				public string address;
				public SortedDictionary<string, string> dNN2CSV = new SortedDictionary<string, string>();
			}

			private string csvHeader;
			SortedDictionary<string, ScanProfiles> dAddress2ScanProfiles = new SortedDictionary<string, ScanProfiles>();
			/// <summary>
			/// Shared buffer reused by Add and GetScanProfile; it is cleared at the start of each,
			/// so neither call's result depends on the previous one.
			/// </summary>
			StringBuilder sb = new StringBuilder();


			public ScanProfilesData(XmlElement xeForm)
			{
				csvHeader = GetScanProfilesColumns(xeForm);
			}


			/// <summary>
			/// values[0] is the address and values[1] the entry key; a later row with the same
			/// address and entry replaces the earlier one.
			/// </summary>
			public void Add(int p_id, string[] values)
			{
				string address = values[0];
				string nnEntry = values[1];

				// The row is re-joined from column one onward, so ["A1","01","Scan","x"] stores
				// "01,Scan,x" under entry "01" for A1.
				sb.Length = 0;
				for (int i = 1; i < values.Length; i++) {
					if (i > 1) {
						sb.Append(",");
					}
					sb.Append(values[i]);
				}
				
				// The printer id stored is the one from the first row seen for that address.
				if (!dAddress2ScanProfiles.ContainsKey(address)) {
					dAddress2ScanProfiles[address] = new ScanProfiles() {
						p_id = p_id,
						address = address
					};
				}
				dAddress2ScanProfiles[address].dNN2CSV[nnEntry] = sb.ToString();
			}


			/// <summary>
			/// Builds the profile text for one printer: its own entries first, then any '*' entries
			/// whose key it lacks, with template markers in the '*' data filled in for this
			/// printer. It returns null when neither the printer's address nor '*' has rows, and
			/// the caller then skips that printer.
			/// </summary>
			public string GetScanProfile(PSVPrinter p, DbKeyAttr dbka) 
			{
				string pAddress = p.Address;

				ScanProfiles spAll = dAddress2ScanProfiles.ContainsKey("*") ? dAddress2ScanProfiles["*"] : null;
				ScanProfiles sp = null;

				if (dAddress2ScanProfiles.ContainsKey(pAddress)) {
					sp = dAddress2ScanProfiles[pAddress];
				} else {
					if (spAll == null) {
						return null;
					} 
					// A printer without its own rows starts from an empty set, so it receives only
					// the '*' entries.
					sp = new ScanProfiles();
				}

				// Per-printer entries win: a '*' entry is added only when the printer has no entry
				// with the same key.
				if (spAll != null) {
					foreach (var kv in spAll.dNN2CSV) {
						if (!sp.dNN2CSV.ContainsKey(kv.Key)) {
							string data = kv.Value;
							if (TemplateMarkers.HasMarkers(data)) {
								data = TemplateMarkers.ReplaceMarkers(p, data, dbka);
							}
							sp.dNN2CSV[kv.Key] = data;
						}
					}
				}

				// Output is the expected header followed by one line per entry in sorted key
				// order, joined with CRLF to match the line format the export path splits on.
				sb.Length = 0;
				sb.Append(csvHeader);
				foreach (string data in sp.dNN2CSV.Values) {
					sb.Append("\r\n" + data);
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Download requests are answered before the page header is written: cmdExportCSV returns
		/// CSV stored in session by an earlier export, and non-HTML directory-user exports are
		/// written straight out.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			TryCatch(() => {
				string format = q("format") ?? "html";
				if (bq("cmdExportCSV")) {
					ResponseCsvFromSession();
					return;
				}
				if (bq("cmdExportDirUsers") && format != "html") {
					ExportDirUsers(format);
					return;
				}
				ShowPageHeader(4816);
				wForm(format);
			});
		}

		/// <summary>
		/// The form posts as multipart so the file input in wImportFields can upload; the page is
		/// rebuilt on every post and the branch is chosen from the mode and the submit button
		/// pressed.
		/// </summary>
		void wForm(string format)
		{
			w("<p><form action=ExportImport.aspx method=post enctype='multipart/form-data'>");

			// The default "intro" matches none of the branches below, so a first visit shows only
			// the mode selector.
			mode = q("mode") ?? "intro";
			wSelectMode();
			w(" <input type='submit' name='cmdShow' value='" + SN(831) + "'> | ");
			wKeyLink(4813);

			w("<p>");

			// Import is three-step across requests: the field form, then cmdUpload (preview and
			// keep in session), then cmdImport (read the session and save).
			if (mode == modeImportAttributes || mode == modeImportEmailAddressBooks || mode == modeImportFaxPhoneBooks || mode == modeImportDirUsers || mode == modeImportScanProfiles) {
				if (bq("cmdImport")) {
					string text = (string)Session["Import:FileText"];
					string fileName = (string)Session["Import:FileName"];
					if (mode == modeImportDirUsers) {
						ImportDirUsersFromTextFile(text, fileName);
					} else {
						ImportFromSession(text);
						// After attribute-style imports the cache is cleared so later reads see
						// the newly saved values.
						PSVDataCache.Clear();
					}
				} else if (bq("cmdUpload")) {
					if (ReceiveImportFiles()) {
						w("<p><input type='submit' name='cmdImport' value='" + SN(4474) + "'>");
					}
				} else {
					wImportFields();
				}
			} else if (mode == modeExportAttributes) {
				ExportAttributes();

			} else if (mode == modeExportDirUsers) {
				ExportDirUsersForm(format);

			} else if (mode == modeExportEmailAddressBooks || mode == modeExportFaxPhoneBooks || mode == modeExportScanProfiles) {
				// The export fields are written before ExportWeb runs because, in scan-profile
				// mode, they set iSelectP_ID, which ExportWeb uses to pick the printer or group.
				wExportFields();
				if (bq("cmdExportWeb")) {
					ExportWeb();
				}
			}

			w("</form>");
		}



		 
		/// <summary>
		/// The empty first option lets the select show no choice; each option's label joins an
		/// export or import caption with the data kind.
		/// </summary>
		void wSelectMode()
		{
			w("<select name='mode'>");
			wOption("", "", mode);
			wOption(modeExportAttributes, SN(838) + " " + SN(3251), mode);
			wOption(modeImportAttributes, SN(4474) + " " + SN(3251), mode);
			wOption(modeExportDirUsers, SN(838) + " " + SN(4104), mode);
			wOption(modeImportDirUsers, SN(4474) + " " + SN(4104), mode);
			wOption(modeExportEmailAddressBooks, SN(838) + " " + s("Scan_to_Email_Address"), mode);
			wOption(modeImportEmailAddressBooks, SN(4474) + " " + s("Scan_to_Email_Address"), mode);
			wOption(modeExportFaxPhoneBooks, SN(838) + " " + s("Fax_Phone_Books"), mode);
			wOption(modeImportFaxPhoneBooks, SN(4474) + " " + s("Fax_Phone_Books"), mode);
			wOption(modeExportScanProfiles, SN(838) + " " + SN(4503), mode);
			wOption(modeImportScanProfiles, SN(4474) + " " + SN(4503), mode);
			w("</select>");

		}

		/// <summary>
		/// Offers the data source (database or devices) and, for scan profiles only, the printer or
		/// group, keeping posted choices selected.
		/// </summary>
		void wExportFields()
		{
			w("<p>Supported Print Device Models: " + CompatibleModels.Join(", "));

			string exportFrom = q("exportFrom");
			w("<p>Export " + (
				mode == modeExportEmailAddressBooks ? "'" + s("Scan_to_Email_Address") + "'" :
				mode == modeExportFaxPhoneBooks ? "'" + s("Fax_Phone_Books") + "'" :
				mode == modeExportScanProfiles? "'Scan Profiles'" :
				""
			));
			w(" From: <select name=exportFrom>");
			wOption("database", s("Database_Attributes"), exportFrom);
			wOption("devices", s("Devices_Properties"), exportFrom);
			w("</select>");
			
			// In the other export modes iSelectP_ID stays zero, so ExportWeb exports for the
			// printer with id zero.
			if (mode == modeExportScanProfiles) {
				wSelectPrinterOrGroup();
			}

			w(" <input type='submit' name='cmdExportWeb' value='" + SN(838) + "' >");
		}

		/// <summary>
		/// Shows the sample or help text for the chosen import type, then the encoding choice and
		/// upload field; directory users accept XML as well as CSV.
		/// </summary>
		void wImportFields()
		{
			if (mode == modeImportEmailAddressBooks) {
				wSampleFile("EmailAddressBooks_Sample.csv");
			} else if (mode == modeImportFaxPhoneBooks) {
				wSampleFile("FaxPhoneBooks_Sample.csv");
			} else if (mode == modeImportScanProfiles) {
				wImportScanProfilesIntro();
			} else if (mode != modeImportDirUsers) {
				wImportAttributesIntro();
			}
			wSelectEncoding();
			w("<p>CSV");
			if (mode == modeImportDirUsers) {
				w(" or XML");
			}
			w(" File:");
			w(" <input type='file' name='csvfile' >");
			w("<input type='submit' name='cmdUpload' value='" + SN(1868) + "' >");
		}

		void wImportAttributesIntro()
		{
			w(ModelxFiles.GetAppFile("ExportImport", "ImportAttributes_Intro", "htm"));
			w("<p>Sample CSV file:<pre>" + ModelxFiles.GetAppFile(appFolder + "ImportAttributes_Sample.csv") + "</pre>");
		}

		/// <summary>
		/// Only a non-empty file posted as csvfile is taken; its decoded text and file name are
		/// kept in session for the following cmdImport request, and true makes the caller offer the
		/// import button.
		/// </summary>
		bool ReceiveImportFiles()
		{
			foreach (string name in Request.Files) {
				if (name == "csvfile") {
					HttpPostedFile file = Request.Files[name];
					if (file.ContentLength != 0) {

						w("<p>Received file: " + HttpUtility.HtmlEncode(file.FileName) + " size: " + file.ContentLength);

						string encoding = q("encoding");
						w("<p>Encoding: " + HttpUtility.HtmlEncode(encoding));
						// The posted encoding name decides how the bytes are decoded; an unknown
						// name makes Encoding.GetEncoding throw.
						string text = GetFileContent(encoding, file.InputStream);
						ShowUploadedFile(text, file.FileName);
						Session["Import:FileText"] = text;
						Session["Import:FileName"] = file.FileName;
						return true;
					}
				}
			}
			return false;
		}
		
		void wSelectEncoding()
		{
			// utf-8 is selected when no encoding was posted.
			string selectedEncoding = q("encoding", "utf-8");
			IEnumerable<string> encodings = GetSortedEncodings();
			w("<p>Encoding: <select name=encoding>");
			foreach (string encoding in encodings) {
				w("<option" + (encoding == selectedEncoding ? " selected" : null) + ">" + encoding + "</option>");
			}
			w("</select>");
		}


		/// <summary>
		/// Lists the names of the encodings known to .NET, sorted case-insensitively; names that
		/// differ only by case appear once.
		/// </summary>
		public static IEnumerable<string> GetSortedEncodings()
		{
			var dEncodings = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
			foreach (System.Text.EncodingInfo encInfo in System.Text.Encoding.GetEncodings()) {
				dEncodings[encInfo.Name] = encInfo.CodePage;
			}
			return dEncodings.Keys;
		}


		/// <summary>
		/// Disposing the StreamReader also closes the uploaded input stream, so it can be read only
		/// once.
		/// </summary>
		public string GetFileContent(string encoding, Stream inputStream)
		{
			Encoding enc = Encoding.GetEncoding(encoding);
			using (StreamReader r = new StreamReader(inputStream, enc)) {
				return r.ReadToEnd();
			}
		}






		/// <summary>
		/// Loads the model XML that matches the mode's data kind (email address book, fax phone
		/// book or scan profiles); it is rebuilt each time it is read.
		/// </summary>
		private XmlDocument xModel {
			get {
				return ModelxFiles.GetXml(@"\MB4x0\" +
					(mode == modeExportEmailAddressBooks || mode == modeImportEmailAddressBooks ? "Email_Address_Book.xml" : 
						(mode == modeExportFaxPhoneBooks || mode == modeImportFaxPhoneBooks ? "Fax_Phone_Book.xml" : 
							(mode == modeExportScanProfiles || mode == modeImportScanProfiles ? "Scan_Profiles.xml" : null
							))
				));
			}
		}

		/// <summary>
		/// The model names come from the root's models attribute split on commas with no trimming,
		/// so printers match only when their model text equals a piece exactly.
		/// </summary>
		private string[] CompatibleModels {
			get {
				return xModel.DocumentElement.GetAttribute("models").Split(',');
			}
		}



		/// <summary>
		/// Builds the export CSV for the chosen printer or group, reading either live devices or
		/// stored attributes, shows each printer's data and keeps the CSV in session for the
		/// download button.
		/// </summary>
		void ExportWeb()
		{		
			string exportFrom = q("exportFrom");
			wf("<p>Export from " + HttpUtility.HtmlEncode(exportFrom));

			XmlElement xeForm = ModelxFiles.GetForm(xModel);

			StringBuilder sbCSV = new StringBuilder();
			// Address-book exports use fixed headers where items fill the third column and groups
			// the fourth, which ShowDataFromOneDevice follows when it writes rows.
			string columns = 
				mode == modeExportEmailAddressBooks ? "EntryNumber,Name,EmailAddress,Members" :
				mode == modeExportFaxPhoneBooks ? "EntryNumber,Name,FaxNumber,Members" :
				mode == modeExportScanProfiles ? GetScanProfilesColumns(xeForm) : "";

			sbCSV.AppendLine("Address," + columns);

			PSVPrinter pr = d.GetPrinter(iSelectP_ID);
			// A group expands to its compatible printers; a single printer is exported alone,
			// keyed by its address.
			SortedDictionary<string, PSVPrinter> dPrinters = pr.IsGroup ? ModelxFiles.SelectSortPrinters(pr, p => CompatibleModels.Contains(p.Model)) : 
				new SortedDictionary<string, PSVPrinter> { { pr.Address, pr } };
			
			if (exportFrom == "devices") {
				// Only printers passed through FilterRespondingPrinters are queried.
				foreach (PSVPrinter p in AsyncSNMP.FilterRespondingPrinters(dPrinters.Values)) { 
					wf("<hr size=1>" + p.Address + ", " + p.Model + " from device...");

					string mjlSupport = xeForm.GetAttribute("mjlsupport");
					// MJL retrieval is used only when the printer is an MJL model and the form's
					// mjlsupport attribute is exactly "true"; otherwise PJL data is requested.
					if (Models.IsMjlModel(p) && !string.IsNullOrEmpty(mjlSupport) && mjlSupport == "true") {
						var dPjlName2Value = ConfigureDevices.GetAndParseMjlData(p, xeForm, xeForm.GetAttribute("key"), bDebug ? new PsvCoreBase.wDelegate(wf) : null);
						ShowDataFromOneDevice(sbCSV, p, dPjlName2Value, columns);
					
					} else {
						var dPjlName2Value = ConfigureDevices.GetAndParsePjlData(p, xeForm, bDebug ? new PsvCoreBase.wDelegate(wf) : null);
						ShowDataFromOneDevice(sbCSV, p, dPjlName2Value, columns);
					}
				}

			} else {
				using (DbKeyAttr dbka = new DbKeyAttr()) {
					// The name-to-key map is built once and reused for every printer in the loop.
					Dictionary<string, int> dPjlName2Key = GetPjlName2Key(xeForm, dbka);

					foreach (PSVPrinter p in dPrinters.Values) {
						wf("<hr size=1>" + p.Address + ", " + p.Model + " from database");
						var dPjlName2Value = GetPjlName2Value(dbka, dPjlName2Key, p);
						ShowDataFromOneDevice(sbCSV, p, dPjlName2Value, columns);
					}
				}

			}

			string csv = sbCSV.ToString();
			Session["ExportCSV"] = csv;

			w("<p><input type='submit' name='cmdExportCSV' value='Export CSV'>");
		}

		/// <summary>
		/// Maps each field's Name attribute to the numeric key of its key attribute, skipping
		/// fields that lack either. The "//Field" path searches the whole document that contains
		/// the form, not only the form's children.
		/// </summary>
		private static Dictionary<string, int> GetPjlName2Key(XmlElement xeForm, DbKeyAttr dbka)
		{
			var dPjlName2Key = new Dictionary<string, int>();
			foreach (XmlElement xeField in xeForm.SelectNodes("//Field")) {
				string pjlName = xeField.GetAttribute("Name");
				string strKey = xeField.GetAttribute("key");
				if (!string.IsNullOrEmpty(pjlName) && !string.IsNullOrEmpty(strKey)) {
					dPjlName2Key[pjlName] = dbka.AttrName2KeyAddDb(strKey);
				}
			}
			return dPjlName2Key;
		}

		/// <summary>
		/// Reads the stored value of every mapped field for one printer, giving the same
		/// name-to-value shape as the device queries so both paths share ShowDataFromOneDevice.
		/// </summary>
		private static Dictionary<string, string> GetPjlName2Value(DbKeyAttr dbka, Dictionary<string, int> dPjlName2Key, PSVPrinter p)
		{
			var dPjlName2Value = new Dictionary<string, string>();
			foreach (var pair in dPjlName2Key) {
				dPjlName2Value[pair.Key] = dbka.ReadAttribute(p.P_ID, pair.Value);
			}
			return dPjlName2Value;
		}

		/// <summary>
		/// Shows every retrieved value as a table, then appends CSV rows for each model field whose
		/// Name was retrieved.
		/// </summary>
		private void ShowDataFromOneDevice(StringBuilder sb, PSVPrinter p, Dictionary<string, string> dPjlName2Value, string columns)
		{
			foreach (var pair in dPjlName2Value) {
				if (bDebug) {
					w("<li>" + HttpUtility.HtmlEncode(pair.Key) + " : <pre>" + HttpUtility.HtmlEncode(pair.Value) + "</pre>");
				}
				CsvText2HtmlTable(pair.Value);
			}

			foreach (XmlElement xeField in xModel.SelectNodes("//Field")) {
				string pjlName = xeField.GetAttribute("Name");
				string strKey = xeField.GetAttribute("key");
				if (dPjlName2Value.ContainsKey(pjlName)) {
					if (strKey == "Scan_Profiles") {
						ExportScanProfileCsvOneDevice(sb, p, dPjlName2Value, pjlName, columns);
					} else {
						// The first line of each value is its header and is skipped; for group
						// keys an extra empty column is inserted so members land in the Members
						// column, e.g. "G01,Team,M" becomes "A1,G01,Team,,M".
						foreach (string[] values in dPjlName2Value[pjlName].ParseCsvLines_SkipFirst()) {
							sb.AppendLine(p.Address + "," + values[0] + "," + values[1] + "," + (strKey.Contains("Groups") ? "," : "") + values[2]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Exports every field of the chosen config form as one CSV column, one row for '*'
		/// (printer id 0) and one per printer, then shows it and stores it in session for download.
		/// </summary>
		void ExportAttributes()
		{		
			bDebug = true;

			w("<p>Export 'Attributes' to a CSV File");
			
			string modelx = q("modelx");
			w("<p>Config Form: " + ConfigureDevices.Modelx_HtmlSelect(modelx, false,
				new Dictionary<string, bool> { { @"\MB4x0\Email_Address_Book.xml", false } }  ,""
			));
			w(" <input type=submit name=exportAttributes value='Export'><p>");

			
			XmlDocument xModel = ModelxFiles.GetXml(modelx);
			if (xModel == null) {
				return;
			}

			StringBuilder sb = new StringBuilder();

			using (DbKeyAttr dka = new DbKeyAttr())
			{
				List<int?> keys = new List<int?>();

				sb.Append("Address");
				foreach (XmlElement xeField in xModel.SelectNodes("//Field")) {
					string strKey = xeField.GetAttribute("key");
					sb.Append("," + strKey);
					// A field whose name has no key adds a null entry, which keeps the column in
					// place but always leaves it empty.
					int? key = dka.AttrName2Key(strKey);
					keys.Add(key);
				}
				sb.Append("\r\n");
				AppendCsvLine(sb, dka, keys, "*", 0);

				foreach (PSVPrinter p in d.GetPrinter(0).Printers.Values) {
					int p_id = p.P_ID;
					AppendCsvLine(sb, dka, keys, p.Address, p_id);
				}
			}
			
			string csv = sb.ToString();
			Session["ExportCSV"] = csv;
			CsvText2HtmlTable(csv);
			w("<p><input type='submit' name='cmdExportCSV' value='Export CSV'>");

		}

		/// <summary>
		/// Appends one CSV row; a value containing a comma, CR or LF is quoted with inner quotes
		/// doubled, e.g. a,"b becomes "a,""b".
		/// </summary>
		static void AppendCsvLine(StringBuilder sb, DbKeyAttr dka, List<int?> keys, string address, int p_id)
		{
			bool blankVal = false;
			string lin = "";
			foreach (var key in keys) {
				string val = key == null ? null : dka.ReadAttribute(p_id, key.Value);
				if (val != null) {
					if (val.IndexOf(',') >= 0 || val.IndexOf('\r') >= 0 || val.IndexOf('\n') >= 0) {
						val = "\"" + val.Replace("\"", "\"\"") + "\"";
					}
					blankVal = true;
				}
				lin += "," + val;
			}
			// The row is written only when at least one column has a stored value, so printers
			// with nothing set are left out of the export.
			if (blankVal) {
				sb.Append(address + lin + "\r\n");
			}
		}



		/// <summary>
		/// Parses the session CSV, maps each row's address to a printer ('*' to printer 0), and
		/// saves per mode; attribute rows are saved at once, while address books and scan profiles
		/// are gathered first and saved after all rows are read.
		/// </summary>
		void ImportFromSession(string txtImport)
		{
			wf("<p>Importing: " + HttpUtility.HtmlEncode(mode) + " ...");

			// Matching addresses to printers
			SortedDictionary<string, PSVPrinter> dAddress2Printer = new SortedDictionary<string, PSVPrinter>();
			dAddress2Printer["*"] = d.GetPrinter(0);
			foreach (PSVPrinter p2 in d.GetPrinter(0).Printers.Values) {
				dAddress2Printer[p2.Address] = p2;
			}

			using (DbKeyAttr dka = new DbKeyAttr())
			{
				DateTime dtNow = DateTime.Now;
				int recordCount = 0;
				string[] headerRow = null;
				// Only one of these collectors is created, matching the mode; the other stays null
				// and is never used in that mode.
				AddressBook Ab = mode == modeImportEmailAddressBooks || mode == modeImportFaxPhoneBooks ? new AddressBook(dka, mode == modeImportEmailAddressBooks ? AddressBook.ConfigMode.EmailAddresses : AddressBook.ConfigMode.FaxPhones) : null;
				ScanProfilesData scanProfiles = mode == modeImportScanProfiles ? new ScanProfilesData(ModelxFiles.GetForm(xModel)) : null;
				string previousImportAddress = null;

				string address = null;
				foreach (string[] row in txtImport.ParseCsvTextToEnumArrays())
				{
					try
					{
						if (bDebug) {
							w("<li>" + HttpUtility.HtmlEncode(row.Join(", ")));
						}
						// The first row is always taken as the header, and the attribute import
						// uses it to name columns.
						if (recordCount == 0) {
							// header line
							headerRow = row;

						} else {
							address = row[0].Trim();
							if (address == "") {
								// Blank-address rows are skipped.
								continue;
							}
							if (!dAddress2Printer.ContainsKey(address)) {
								// An unknown address raises an error for this row only; the catch
								// below reports it and the loop continues with the next row.
								throw new ApplicationException("Address not found in database: " + address);
							}
							PSVPrinter p = dAddress2Printer[address];
							if (address != previousImportAddress) {
								if (bDebug && p != null) {
									w("<p>" + p.Title + "</p>");
								}
								previousImportAddress = address;
							}

							if (mode == modeImportAttributes) {
								SaveAttributes(dka, dtNow, headerRow, row, p);

							} else if (mode == modeImportEmailAddressBooks || mode == modeImportFaxPhoneBooks) {
								Ab.ProcessItem(row, p);

							} else if (mode == modeImportScanProfiles) {
								scanProfiles.Add(p.P_ID, row);
							}

						}
					} catch (Exception ex) {
						wError(ex);
					}
					recordCount++;
				}

				if (mode == modeImportEmailAddressBooks || mode == modeImportFaxPhoneBooks) {
					// When '*' entries exist, every compatible printer gets at least an empty
					// entry set so EnumVarVals produces a value for it with the global entries
					// merged in.
					if (Ab.dP_ID2Key2Entry2Line.ContainsKey(0)) {
						foreach (PSVPrinter pc in ModelxFiles.SelectSortPrinters(d.GetPrinter(0), x => CompatibleModels.Contains(x.Model)).Values) {
							if (!Ab.dP_ID2Key2Entry2Line.ContainsKey(pc.P_ID)) {
								Ab.dP_ID2Key2Entry2Line[pc.P_ID] = new SortedDictionary<int, SortedDictionary<string, string>>();
							}
						}
					}
					foreach (var vvl in Ab.EnumVarVals()) {
						PSVPrinter p = d.GetPrinter(vvl.iP_ID);
						string attr = Ab.Key2AttrName(vvl.iKey);
						w("<p>Save: " + p.Address + ", " + p.Model + ", " + p.Location + ", " + p.Name + " Attribute: " + attr);
						if (bDebug) {
							w(" P_ID=" + vvl.iP_ID + " Key=" + vvl.iKey);
						}
						w("<pre>" + HttpUtility.HtmlEncode(vvl.sValue) + "</pre>");
						VarValLog.SaveVarVal(dka.pdb, vvl);
					}
				} else if (mode == modeImportScanProfiles) {
					SaveImportedScanProfiles(dka, scanProfiles);
				}

				w("<hr size=1>Done.");
			}
		}

		/// <summary>
		/// Saves each non-empty cell under the attribute key named by the header cell of the same
		/// column, all stamped with one import time.
		/// </summary>
		void SaveAttributes(DbKeyAttr dka, DateTime dtNow, string[] headerRow, string[] row, PSVPrinter p)
		{
			w("<ul>");
			for (int i = 1; i < row.Length; i++) {
				if (i >= row.Length) {
					break;
				}

				string headerCell = headerRow[i].Trim();
				string dataCell = row[i];
				if (headerCell == "" || dataCell == "") {
					continue;
				}

				// Column zero is the address, so saving starts at column one; empty header or data
				// cells are skipped.
				int key = dka.AttrName2KeyAddDb(headerCell);
				w("<li>Save: " + HttpUtility.HtmlEncode(headerRow[i]) + "=" + HttpUtility.HtmlEncode(row[i]));
				if (bDebug) {
					w(" (key=" + key + ")");
				}
				VarValLog.SaveVarVal(dka.pdb, new VarValLog(p.P_ID, key, dataCell, dtNow));
			}
			w("</ul>");
		}


		/// <summary>
		/// Collects imported email or fax book rows per printer and attribute key, then turns them
		/// into one CSV value per printer and key.
		/// </summary>
		class AddressBook
		{
			private const string attrEmailItems = "Scan_to_Email_Addresses";
			private const string attrEmailGroups = "Scan_to_Email_Groups";
			private const string attrFaxItems = "Fax_Phone_Numbers";
			private const string attrFaxGroups = "Fax_Phone_Groups";

			public const string headerEmails = "EntryNumber,Name,EmailAddress";
			public const string headerGroups = "EntryNumber,Name,Members";
			public const string inputFileHeader = "Address,EntryNumber,Name,EmailAddress,Members";

			public const string headerFax = "EntryNumber,Name,FaxNumber";

			private DbKeyAttr dka;
			private string attrNameItems, attrNameGroups;

			/// <summary>
			/// Numeric attribute keys for the item and group lists, looked up from the mode's
			/// attribute names when the book is created.
			/// </summary>
			public int keyItems;
			public int keyGroups;
			public ConfigMode confMode;

			public enum ConfigMode
			{
				EmailAddresses,
				FaxPhones
			}

			public AddressBook(DbKeyAttr dka, ConfigMode confMode)
			{
				this.dka = dka;
				this.confMode = confMode;
				attrNameItems = confMode == ConfigMode.EmailAddresses ? attrEmailItems : attrFaxItems;
				attrNameGroups = confMode == ConfigMode.EmailAddresses ? attrEmailGroups : attrFaxGroups;

				keyItems = dka.AttrName2KeyAddDb(attrNameItems);
				keyGroups = dka.AttrName2KeyAddDb(attrNameGroups);
			}


			/// <summary>
			/// Maps a key back to its attribute name for display; any other key gives null.
			/// </summary>
			public string Key2AttrName(int key)
			{
				if (key == keyItems) {
					return attrNameItems;
				}
				if (key == keyGroups) {
					return attrNameGroups;
				}
				return null;
			}

			/// <summary>
			/// printer id, then attribute key, then EntryNumber, then the CSV line saved for that
			/// entry; printer id 0 holds the '*' rows.
			/// </summary>
			public SortedDictionary<int, SortedDictionary<int, SortedDictionary<string, string>>> dP_ID2Key2Entry2Line = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<string, string>>>();

			/// <summary>
			/// Validates EntryNumber and files the row: "#nn" entries are items and keep columns
			/// 1–3, "Gnn" entries are groups and keep columns 1, 2 and 4 (Members).
			/// </summary>
			public void ProcessItem(string[] row, PSVPrinter p)
			{
				// row: Address,EntryNumber,Name,FaxNumber,Members

				if (row.Length < 4) {
					throw new ApplicationException("Incomplete row");
				}

				string entry = row[1];
				if (entry.Length != 3) {
					throw new ApplicationException("Invalid lenth of EntryNumber: " + entry);
				}

				int nn;
				// The last two characters must parse as a number from 0 to 99, e.g. "#05" gives 5.
				if (!int.TryParse(entry.Substring(1, 2), out nn) || nn < 0 || nn > 99) {
					throw new ApplicationException("Invalid number of EntryNumber: " + entry);
				}

				string firstChar = entry.Left(1);

				if (firstChar == "#") {
					AddEntry2Line(p.P_ID, keyItems, entry, row[1] + "," + row[2] + "," + row[3]);

				} else if (firstChar == "G") {
					AddEntry2Line(p.P_ID, keyGroups, entry, row[1] + "," + row[2] + "," + row[4]);

				} else {
					throw new ApplicationException("Invalid fist character of EntryNumber: " + entry);
				}
			}

			/// <summary>
			/// Creates the nested maps on first use; a repeated EntryNumber for the same printer
			/// and key replaces the earlier line.
			/// </summary>
			void AddEntry2Line(int p_id, int key, string entry, string line)
			{
				if (!dP_ID2Key2Entry2Line.ContainsKey(p_id)) {
					dP_ID2Key2Entry2Line[p_id] = new SortedDictionary<int, SortedDictionary<string, string>>();
				}
				var dKey2Entry = dP_ID2Key2Entry2Line[p_id];
				if (!dKey2Entry.ContainsKey(key)) {
					dKey2Entry[key] = new SortedDictionary<string, string>();
				}
				var dEntry2Line = dKey2Entry[key];

				dEntry2Line[entry] = line;
			}


			/// <summary>
			/// Produces one value per real printer and key, even when it has no entries, in which
			/// case the value is only the header line.
			/// </summary>
			public IEnumerable<VarValLog> EnumVarVals()
			{
				var liKeys = new List<int> { keyItems, keyGroups };
				var dtNow = DateTime.Now;

				// foreach the Key2Entry2Line items, create VarVal Logs with headerRow and data rows ordered by EntryNumber
				foreach (int printerP_ID in dP_ID2Key2Entry2Line.Keys) {
					if (printerP_ID == 0) {
						// these records come from the global config, and will be coalasced into the true printers in the section below
						continue;
					}
					
					foreach (int key in liKeys) {

						var dEntry2Line = dP_ID2Key2Entry2Line[printerP_ID].ContainsKey(key) ? dP_ID2Key2Entry2Line[printerP_ID][key] : new SortedDictionary<string, string>();

						if (dP_ID2Key2Entry2Line.ContainsKey(0) && dP_ID2Key2Entry2Line[0].ContainsKey(key)) {
							// found global settings, copy entries that are not already present in specific printer
							foreach (var pair in dP_ID2Key2Entry2Line[0][key]) {
								if (!dEntry2Line.ContainsKey(pair.Key)) {
									dEntry2Line[pair.Key] = pair.Value;
								}
							}
						}

						// convert dictionary into sequence of string representing CSV
						string vData = key == keyItems ? (confMode == ConfigMode.EmailAddresses ? headerEmails : headerFax) : headerGroups;
						foreach (string line in dEntry2Line.Values) {
							vData = vData + "\r\n" + line;
						}

						var vvl = new VarValLog(printerP_ID, key, vData, dtNow);
						yield return vvl;
					}
				}

				yield break;
			}
		}


		/// <summary>
		/// Clears the value stored on the printer with id 0, then saves each compatible printer's
		/// merged profile; printers with no rows and no '*' rows keep their current value.
		/// </summary>
		void SaveImportedScanProfiles(DbKeyAttr dbka, ScanProfilesData spd)
		{
			PSVVarKey.VarKey vvlk = PSVVarKey.GetKeyByAttrName("Scan_Profiles");
			
			// prepare "*" Global printer
			PSVPrinter pGlobal = d.GetPrinter(0);
			pGlobal.SaveVarVal(dbka.pdb, vvlk.key, "", DateTime.Now);

			var dPrinters = ModelxFiles.SelectSortPrinters(pGlobal, p => CompatibleModels.Contains(p.Model));
			foreach (PSVPrinter p in dPrinters.Values) {
				// A failure for one printer is reported and the loop moves on to the next printer.
				try {
					string data = spd.GetScanProfile(p, dbka);
					if (data == null) {
						continue;
					}
					w("<hr>" + p.Title + "<pre>" + HttpUtility.HtmlEncode(data) + "</pre>");
					p.SaveVarVal(dbka.pdb, vvlk.key, data, DateTime.Now);
				} catch (Exception ex) {
					wError(ex);
				}
			}
		}




		void wSampleFile(string filename)
		{
			w("<p>Sample CSV file:<pre>");
			w(ModelxFiles.GetAppFile(appFolder + filename));
			w("</pre>");
		}





		/// <summary>
		/// The HTML format is rendered inside the page; CSV and XML come back from Page_Load as a
		/// separate download response.
		/// </summary>
		void ExportDirUsersForm(string format)
		{
			w("Format: ");
			wSelectFormat(format, true);
			wSubmit("cmdExportDirUsers", "Export");
			if (format == "html") {
				ExportDirUsers(format);
			}
		}

		void wSelectFormat(string format, bool showHtml)
		{
			w("<select name=format>");
			if (showHtml) {
				wOption("html", "HTML (Web)", format);
			}
			wOption("csv", "CSV (Excel)", format);
			wOption("xml", "XML", format);
			w("</select>");
		}


		/// <summary>
		/// Formats the same header-plus-rows table three ways; any other format value writes
		/// nothing.
		/// </summary>
		void ExportDirUsers(string format)
		{
			IEnumerable<IEnumerable<string>> rows = EnumDirUsersAsTableWithHeader();
			if (format == "html") {
				w("<p>");
				wHtmlTable(rows);
			} else if (format == "csv") {
				ResponseCsvHeader();
				w(FormatCSV(rows));
			} else if (format == "xml") {
				ResponseXmlHeader();
				w(FormatXML(rows, "DirUser").OuterXml);
			}
		}


		/// <summary>
		/// Yields the header first and then one row per user with RS_ID 0 or null, ordered by user
		/// name and domain. Being an iterator, it runs the query when enumeration starts and keeps
		/// the database open until enumeration ends.
		/// </summary>
		IEnumerable<IEnumerable<string>> EnumDirUsersAsTableWithHeader()
		{
			using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
			{
				pdb.DotSql.Select.All.From.Tbl("DirUser").Where.Fld("RS_ID").EQ.Int(0).Or.Fld("RS_ID").Is.Null.OrderBy.Fld("Username").CM.Fld("NTDomainName").GetReader();
				DbTable dbt = DirUser.GetDbTable(PSVDBType.MSSQL);

				var lstHeader = new List<string>();
				foreach (DbField dbf in dbt.Fields) {
					if (IncludeDirUserField(dbf.name)) {
						lstHeader.Add(dbf.name);
					}
				}
				yield return lstHeader;

				while (pdb.Read())
				{
					string username = pdb.ReadStrN("UserName");
					// Rows with an empty user name are skipped.
					if (!string.IsNullOrEmpty(username)) {
						if (bDebug) {
							w("<hr>");
						}
						var lstRow = new List<string>();
						foreach (DbField dbf in dbt.Fields) {
							string val = pdb.ReadStrN(dbf.name);
							if (bDebug) {
								w("<li>" + dbf.name + " : " + HttpUtility.HtmlEncode(val));
							}
							// Every field is read (and shown in debug), but only included fields
							// are added, so each row lines up with the header.
							if (IncludeDirUserField(dbf.name)) {
								lstRow.Add(val);
							}
						}
						yield return lstRow;
					}
				}
			}
		}

		/// <summary>
		/// The ID, RS_ID and R_ID columns are left out of exports.
		/// </summary>
		private bool IncludeDirUserField(string name)
		{
			return name != "ID" && name != "RS_ID" && name != "R_ID";
		}

		/// <summary>
		/// Rows come as name-to-value dictionaries from CSV or XML, and each is saved in its own
		/// TryCatch so one bad row does not stop the rest.
		/// </summary>
		void ImportDirUsersFromTextFile(string text, string fileName)
		{
			if (bDebug) {
				wTag("pre", text);
			}
			w("Importing... Date/Time fields are not being saved.");
			DbTable dbt = DirUser.GetDbTable(PSVDBType.MSSQL);
			var rows = ParseTextFile(text, fileName);
			using (PsvDatabase pdb = EditionOption.NewPsvDatabase()) {
				foreach (var dName2Value in rows) {
					TryCatch(() => SaveDirUser(pdb, dbt, dName2Value));
				}
			}
		}

		/// <summary>
		/// Upserts one directory user identified by UserName plus NTDomainName, inserting with a
		/// new ID when the pair is not found and otherwise updating the existing ID.
		/// </summary>
		private void SaveDirUser(PsvDatabase pdb, DbTable dbt, Dictionary<string, string> dName2Value)
		{
			List<object> colVal = PrepareDirUserValues(dbt, dName2Value);

			string userName = dName2Value.GetN("UserName");
			string ntDomainName = dName2Value.GetN("NTDomainName");
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(ntDomainName)) {
				wError("UserName and NTDomainName must have values");
				return;
			}

			int? recordId = SelectDirUserId(pdb, userName, ntDomainName);
			if (recordId == null) {
				wc("<p>Insert: ", "green");
				// The insert list adds the new ID and the two key fields, which
				// PrepareDirUserValues leaves out.
				colVal.Add("ID");
				colVal.Add(pdb.GetNextID("DirUser", "ID"));
				colVal.Add("UserName");
				colVal.Add(userName);
				colVal.Add("NTDomainName");
				colVal.Add(ntDomainName);
				w(pdb.Insert("DirUser", colVal.ToArray()).Exec().ToString());
			} else {
				wc("<p>Update: ", "blue");
				w(pdb.Update("DirUser", colVal.ToArray()).Where.Fld("ID").EQ.Int(recordId.Value).Exec().ToString());
			}
			w("</font>");
		}


		/// <summary>
		/// Builds an alternating name, value list of the columns present in the input, leaving out
		/// ID columns, timestamps, the two key fields and Int fields whose text does not parse
		/// (e.g. "abc").
		/// </summary>
		private List<object> PrepareDirUserValues(DbTable dbt, Dictionary<string, string> dName2Value)
		{
			var colVal = new List<object>();

			w("<hr>");
			foreach (DbField dbf in dbt.Fields) {
				if (
					dName2Value.ContainsKey(dbf.name) &&
					dbf.name != "ID" && dbf.name != "RS_ID" && dbf.name != "R_ID" &&
					dbf.type != DType.TimeStamp
					) {
					string val = dName2Value[dbf.name];
					w("<li>" + dbf.name + " = " + HttpUtility.HtmlEncode(val));
					if (dbf.name == "UserName" || dbf.name == "NTDomainName") {
						// key fields will be saved in the WHERE section, not in the fields to save
						continue;
					}
					if (dbf.type == DType.Int) {
						int i;
						if (!int.TryParse(val, out i)) {
							continue;
						}
					}
					colVal.Add(dbf.name);
					colVal.Add(val);
				}
			}
			// LastEdit is always set to the current time.
			colVal.Add("LastEdit");
			colVal.Add(DateTime.Now);
			return colVal;
		}


		/// <summary>
		/// Returns the ID of the first user matching name and domain, or null when none matches.
		/// </summary>
		private static int? SelectDirUserId(PsvDatabase pdb, string userName, string ntDomainName)
		{
			pdb.DotSql.Select.Fld("ID").From.Tbl("DirUser").Where.Fld("UserName").EQ.Val(userName).And.Fld("NTDomainName").EQ.Val(ntDomainName).GetReader();
			if (!pdb.Read()) {
				return null;
			} else {
				return pdb.ReadIntN("ID");
			}
		}


		/// <summary>
		/// Answers the download button with the CSV kept by the last export in this session.
		/// </summary>
		void ResponseCsvFromSession()
		{
			ResponseCsvHeader();
			w((string)Session["ExportCSV"]);
		}

		void ResponseCsvHeader()
		{
			Response.ContentType = "application/vnd.ms-excel";
			Response.AddHeader("Content-Disposition", "filename=Export-" + TimeSignNow() + ".csv");
		}


		void ResponseXmlHeader()
		{
			Response.ContentType = "text/xml";
			Response.AddHeader("Content-Disposition", "filename=Export-" + TimeSignNow() + ".xml");
		}


		/// <summary>
		/// File-name stamp of the date and a 12-hour clock time to the second.
		/// </summary>
		string TimeSignNow()
		{
			return DateTime.Now.ToString("yyyyMMdd-hhmmss");
		}


		/// <summary>
		/// XML uploads are shown raw, with a break after each '&gt;', and then as a table of
		/// element attributes; any other file is shown raw and as a CSV table.
		/// </summary>
		private void ShowUploadedFile(string text, string filename)
		{
			if (filename.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase)) {
				w("<hr size=1>");
				wTag("pre", text.Replace(">", ">\r\n"));
				w("<hr size=1>");
				var xd = new XmlDocument();
				// With no resolver set, external references in the uploaded XML are not fetched.
				xd.XmlResolver = null;
				xd.LoadXml(text);
				IEnumerable<IEnumerable<string>> rows = Xml2EnumEnumStr(xd);
				wHtmlTable(rows);
				return;
			}
			wTag("pre", text);
			CsvText2HtmlTable(text);
		}


		/// <summary>
		/// The file extension decides the parser: .xml (any case) reads elements as rows, anything
		/// else is read as CSV with its header giving the names.
		/// </summary>
		private IEnumerable<Dictionary<string, string>> ParseTextFile(string text, string fileName)
		{
			if (fileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase)) {
				var xd = new XmlDocument();
				xd.XmlResolver = null;
				xd.LoadXml(text);
				return Xml2EnumDicts(xd);

			} else {
				return text.ParseCsvTextToEnumDicts();
			}
		}


		/// <summary>
		/// Turns the root's child elements into a table whose header is the union of their
		/// attribute names; a missing attribute gives null.
		/// </summary>
		IEnumerable<IEnumerable<string>> Xml2EnumEnumStr(XmlDocument xd)
		{
			List<string> lAttrNames = XmlAttributeNames(xd);
			yield return lAttrNames;
			foreach (XmlElement xe in EnumXmlDocElements(xd)) {
				var lAttrValues = new List<string>();
				foreach (string attrName in lAttrNames) {
					lAttrValues.Add(xe.HasAttribute(attrName) ? xe.GetAttribute(attrName) : null);
				}
				yield return lAttrValues;
			}
		}

		/// <summary>
		/// Attribute names are collected in first-seen order across all elements; the dictionary
		/// only prevents duplicates.
		/// </summary>
		private List<string> XmlAttributeNames(XmlDocument xd)
		{
			var lAttrNames = new List<string>();
			var dAttrPos = new Dictionary<string, int>();

			foreach (XmlElement xe in EnumXmlDocElements(xd)) {
				foreach (XmlAttribute xa in xe.Attributes) {
					if (!dAttrPos.ContainsKey(xa.Name)) {
						lAttrNames.Add(xa.Name);
						dAttrPos.Add(xa.Name, lAttrNames.Count);
					}
				}
			}
			return lAttrNames;
		}

		/// <summary>
		/// Only the root's direct child elements are rows; text, comments and deeper elements are
		/// ignored.
		/// </summary>
		private IEnumerable<XmlElement> EnumXmlDocElements(XmlDocument xd)
		{
			foreach (XmlNode xn in xd.DocumentElement.ChildNodes) {
				if (xn.NodeType == XmlNodeType.Element) {
					yield return (XmlElement)xn;
				}
			}
		}

		/// <summary>
		/// Each element becomes one dictionary of attribute name to value.
		/// </summary>
		IEnumerable<Dictionary<string, string>> Xml2EnumDicts(XmlDocument xd)
		{
			// return rows as dictionary of name-value pair
			foreach (XmlElement xe in EnumXmlDocElements(xd)) {
				var dName2Value = new Dictionary<string, string>();
				foreach (XmlAttribute xa in xe.Attributes) {
					dName2Value[xa.Name] = xa.Value;
				}
				yield return dName2Value;
			}
		}



		private void CsvText2HtmlTable(string text)
		{
			var rows = text.ParseCsvTextToEnumArrays();
			IEnumerable<IEnumerable<string>> rows2 = EnumCsvArrays(rows);
			wHtmlTable(rows2);
		}

		/// <summary>
		/// Adapts string arrays to the sequence-of-sequences type the table writer takes.
		/// </summary>
		IEnumerable<IEnumerable<string>> EnumCsvArrays(IEnumerable<string[]> rows)
		{
			foreach (string[] row in rows) {
				yield return row;
			}
		}


		/// <summary>
		/// Writes CRLF-ended CSV lines; a value with a comma is wrapped in quotes and null becomes
		/// an empty cell.
		/// </summary>
		string FormatCSV(IEnumerable<IEnumerable<string>> rows)
		{
			var sb = new StringBuilder();
			foreach (IEnumerable<string> row in rows) {
				int i = 0;
				foreach (string col in row) {
					if (i > 0) {
						sb.Append(',');
					}
					sb.Append(col != null && col.IndexOf(',') >= 0 ? '"' + col + '"' : col);
					i++;
				}
				sb.Append("\r\n");
			}
			return sb.ToString();
		}


		/// <summary>
		/// The first row names the attributes; each later row becomes one element, with null values
		/// left out, so a header of UserName,Email and a row of "u1",null gives an element with
		/// only UserName="u1".
		/// </summary>
		XmlDocument FormatXML(IEnumerable<IEnumerable<string>> rows, string elementName)
		{
			var xd = new XmlDocument();
			xd.LoadXml("<data/>");
			AddNewLineToXml(xd);
			int rowCount = 0;
			var colNames = new List<string>();

			foreach (IEnumerable<string> row in rows) {
				if (rowCount == 0) {
					// row #1 is assumed to be header. extract column names from header
					foreach (string val in row) {
						colNames.Add(val);
					}
					rowCount++;
					continue;
				}

				var xe = xd.CreateElement(elementName);
				xd.DocumentElement.AppendChild(xe);
				AddNewLineToXml(xd);

				int i = 0;
				foreach (string val in row) {
					if (val != null) {
						xe.SetAttribute(colNames[i], val);
					}
					i++;
				}
				rowCount++;
			}
			return xd;
		}

		/// <summary>
		/// Newline whitespace nodes are added after the root start and after each element so the
		/// output has one element per line.
		/// </summary>
		static void AddNewLineToXml(XmlDocument xd)
		{
			xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
		}
	}
}
