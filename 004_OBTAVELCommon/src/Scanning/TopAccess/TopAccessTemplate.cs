/*
 * Reads, writes and resets scan templates on a device's TopAccess web interface, scraping HTML
 * pages and posting form bodies within one login session per operation. Every public operation
 * logs in, selects a template group and then a template with GET requests, and logs out in a
 * finally block. Load turns the group's template list into definitions and then reads the panel,
 * file and scan pages for each one. Save and Delete select the group and template the same way and
 * then post. The scan getters adjust stored values to ScanColorMode, so Save posts those adjusted
 * values rather than the raw ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using PSVCore.Web;
using OBTAVEL.Common.Accounting.TopAccess;

namespace OBTAVEL.Common.Scanning.TopAccess
{
	public class TopAccessTemplate
	{
		/// <summary>
		/// One entry of the group's template list, taken from fields 0, 3 and 5 of a parsed record;
		/// only entries whose field 5 is not "0" are created.
		/// </summary>
		private class TemplateDefinition
		{
			public int Id { get; set; }
			public string UserName { get; set; }
			public TopAccessTemplateAgent Agent { get; set; }
		}

		public int Id
		{
			get { return _Id; }
			set
			{
				// Same 1 to 60 range that Load checks for id; requests write the id as three
				// digits, so 7 becomes "007".
				if (value < 1 || value > 60)
					throw new ArgumentOutOfRangeException("value", "Id must be between 1 and 60.");
				_Id = value;
			}
		}
		int _Id = 1;
		public string UserName { get; set; }
		public TopAccessTemplateAgent? Agent { get; set; }
		public string Caption1 { get; set; }
		public string Caption2 { get; set; }
		public bool AutomaticStart { get; set; }
		public bool NotifyOnError { get; set; }
		public bool NotifyOnJobCompleted { get; set; }
		public string NotifyEmail { get; set; }

		public TopAccessFileFormat FileFormat { get; set; }
		public bool FileEncryptionEnabled { get; set; }
		bool _FileUseLocalFolder;
		public bool FileUseLocalFolder
		{
			get { return _FileUseLocalFolder; }
			// At most two of the three destinations can be on: setting one to true stores false
			// while the other two are both on. LoadDetails sets local, then remote 1, then remote
			// 2, so if the device reports all three checked, remote 2 ends up false.
			set { _FileUseLocalFolder = value && !(FileUseRemoteLocation1 && FileUseRemoteLocation2); }
		}
		bool _FileUseRemoteLocation1;
		public bool FileUseRemoteLocation1
		{
			get { return _FileUseRemoteLocation1; }
			set { _FileUseRemoteLocation1 = value && !(FileUseLocalFolder && FileUseRemoteLocation2); }
		}
		bool _FileUseRemoteLocation2;
		public bool FileUseRemoteLocation2
		{
			get { return _FileUseRemoteLocation2; }
			set { _FileUseRemoteLocation2 = value && !(FileUseLocalFolder && FileUseRemoteLocation1); }
		}
		public string FileDocName { get; set; }
		public bool FileDocAddDateTime { get; set; }

		public TopAccessScanPageMode ScanPageMode { get; set; }
		public TopAccessScanRotation ScanRotation { get; set; }
		public TopAccessScanColorMode ScanColorMode { get; set; }
		TopAccessScanDocType _ScanDocType;
		public TopAccessScanDocType ScanDocType
		{
			// Gray mode reads as Text but keeps the stored value, so switching to another color
			// mode brings the stored value back.
			get { return ScanColorMode == TopAccessScanColorMode.Gray ? TopAccessScanDocType.Text : _ScanDocType; }
			set { _ScanDocType = value; }
		}
		TopAccessScanResolution _ScanResolution;
		public TopAccessScanResolution ScanResolution
		{
			get
			{
				// Resolution is adjusted per color mode on read: black and white turns 100 into
				// 200 dpi, gray turns 600 into 400, and full or auto color turn 400 or 600 into
				// 300. For example, FullColor with a stored 600 dpi reads as, and is saved as, 300
				// dpi.
				if (ScanColorMode == TopAccessScanColorMode.BlackAndWhite && _ScanResolution == TopAccessScanResolution._100dpi)
					return TopAccessScanResolution._200dpi;
				if (ScanColorMode == TopAccessScanColorMode.Gray && _ScanResolution == TopAccessScanResolution._600dpi)
					return TopAccessScanResolution._400dpi;
				if ((ScanColorMode == TopAccessScanColorMode.FullColor || ScanColorMode == TopAccessScanColorMode.AutoColor)
					&& (_ScanResolution == TopAccessScanResolution._400dpi || _ScanResolution == TopAccessScanResolution._600dpi))
					return TopAccessScanResolution._300dpi;
				return _ScanResolution;
			}
			set { _ScanResolution = value; }
		}
		int? _ScanExposure;
		public int? ScanExposure
		{
			// Exposure only counts in black and white; other modes read 0. Null means automatic
			// and Save posts it as "Auto". Values outside -5 to 5 are stored as 0.
			get { return ScanColorMode == TopAccessScanColorMode.BlackAndWhite ? _ScanExposure : 0; }
			set { _ScanExposure = value == null || (value.Value >= -5 && value.Value <= 5) ? value : 0; }
		}
		int _ScanBackgroundDarkness;
		public int ScanBackgroundDarkness
		{
			// This is the reverse of exposure: it reads 0 in black and white mode. Values outside
			// -2 to 2 are stored as 0.
			get { return ScanColorMode == TopAccessScanColorMode.BlackAndWhite ? 0 : _ScanBackgroundDarkness; }
			set { _ScanBackgroundDarkness = value >= -2 && value <= 2 ? value : 0; }
		}
		public TopAccessScanPageSize ScanPageSize { get; set; }
		TopAccessScanJpegCompression _ScanJpegCompression;
		public TopAccessScanJpegCompression ScanJpegCompression
		{
			// Gray mode always reads Middle compression; the stored value is kept for the other
			// modes.
			get { return ScanColorMode == TopAccessScanColorMode.Gray ? TopAccessScanJpegCompression.Middle : _ScanJpegCompression; }
			set { _ScanJpegCompression = value; }
		}

		/// <summary>
		/// Because this is an iterator, nothing runs at the call, not even the range check or the
		/// login, until enumeration starts. Logout runs when enumeration finishes or the enumerator
		/// is disposed. Null slots for empty templates are skipped.
		/// </summary>
		public static IEnumerable<TopAccessTemplate> Load(int templateGroupId, PrinterDevice device)
		{
			if (templateGroupId < 1 || templateGroupId > 200)
				throw new ArgumentOutOfRangeException("templateGroupId", "Template Group Id must be between 1 and 200.");

			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				var templates = GetTemplateDefinitions(templateGroupId, device, cookies);
				for (var i = 0; i < templates.Length; i++)
					if (templates[i] != null)
						yield return LoadDetails(templates[i], device, cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}

		public static TopAccessTemplate Load(int templateGroupId, int id, PrinterDevice device)
		{
			if (templateGroupId < 1 || templateGroupId > 200)
				throw new ArgumentOutOfRangeException("templateGroupId", "Template Group Id must be between 1 and 200.");
			if (id < 1 || id > 60)
				throw new ArgumentOutOfRangeException("id", "Id must be between 1 and 60.");

			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				// The list is indexed by position, so id 5 reads index 4. An empty slot gives a
				// null definition, and LoadDetails then returns null. An id past the end of the
				// list throws.
				return LoadDetails(GetTemplateDefinitions(templateGroupId, device, cookies)[id - 1], device, cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}

		private static TopAccessTemplate LoadDetails(TemplateDefinition templateDefinition, PrinterDevice device, CookieList cookies)
		{
			if (templateDefinition == null)
				return null;
			// The response is discarded. The pages read after it carry no template id, so this
			// request must come first.
			TopAccessWeb.Get(device.Address, "{0}?ID={1:000}".Fill("REGIST/TEMP/TempProp", templateDefinition.Id), cookies);
			var panelSet = new HtmlParser(TopAccessWeb.Get(device.Address, "TopAccess/Registration/Template/Config/File/PanelSet.htm", cookies));
			// "&#38;" in captions is turned back into "&". The two notification flags are found as
			// JavaScript literals in the page, not as form fields.
			var result = new TopAccessTemplate
			{
				Id = templateDefinition.Id,
				UserName = templateDefinition.UserName,
				Agent = templateDefinition.Agent,
				Caption1 = panelSet.FindTextBox("CAP1")["VALUE"].Replace("&#38;", "&"),
				Caption2 = panelSet.FindTextBox("CAP2")["VALUE"].Replace("&#38;", "&"),
				AutomaticStart = panelSet.GetListBoxSelectedValue("TEMPAUTOSTART") == "1",
				NotifyOnError = panelSet.FindText("var lbErrNotifiChecked = 1;") != -1,
				NotifyOnJobCompleted = panelSet.FindText("var lbCompNotifiChecked = 1;") != -1,
				NotifyEmail = panelSet.FindTextBox("NOTIFI")["VALUE"]
			};
			// Only Scan to File templates load file and scan settings; the other agents keep
			// default values.
			if (result.Agent == TopAccessTemplateAgent.ScanToFile)
			{
				var fileSet = new HtmlParser(TopAccessWeb.Get(device.Address, "TopAccess/Registration/Template/Config/File/FileSet.htm", cookies));
				result.FileEncryptionEnabled = fileSet.FindText("var EncCheck\t=\"1\";") != -1;
				// The FORMAT list is looked up from the position where its SELECT tag text is
				// found.
				result.FileFormat = (TopAccessFileFormat)int.Parse(fileSet.GetListBoxSelectedValue("FORMAT", fileSet.FindText("<SELECT NAME = 'FORMAT' ONCHANGE")));
				result.FileUseLocalFolder = fileSet.FindCheckBox("DESTFOLDERCHEK", "1").ContainsKey("CHECKED");
				result.FileUseRemoteLocation1 = fileSet.FindCheckBox("DESTFOLDERCHEK", "2").ContainsKey("CHECKED");
				result.FileUseRemoteLocation2 = fileSet.FindCheckBox("DESTFOLDERCHEK", "3").ContainsKey("CHECKED");
				// FileDocName stays null unless the page's default document flag is "1"; Save then
				// posts DOCUMDEFAULT=0.
				if (fileSet.FindText("var gbDocDefaultChecked = \"1\";", 0, StringComparison.CurrentCulture) != -1)
					result.FileDocName = fileSet.FindTextBox("DOCNAME")["VALUE"];
				result.FileDocAddDateTime = fileSet.FindCheckBox("NAMETIME", "1").ContainsKey("CHECKED");

				var scanSet = new HtmlParser(TopAccessWeb.Get(device.Address, "TopAccess/Registration/Template/Config/File/ScanSet.htm", cookies));
				result.ScanPageMode = (TopAccessScanPageMode)int.Parse(scanSet.GetListBoxSelectedValue("DOUBLESCAN"));
				// Rotation comes from a JavaScript variable declaration matched by regular
				// expression, using its "var" group.
				result.ScanRotation = (TopAccessScanRotation)int.Parse(scanSet.Find(TopAccessWeb.RegEx.JavaScriptVarDeclaration("liRotationRdoSelected")).Groups["var"].Value);
				result.ScanColorMode = (TopAccessScanColorMode)int.Parse(scanSet.GetListBoxSelectedValue("COLOR"));
				result.ScanDocType = (TopAccessScanDocType)int.Parse(scanSet.GetListBoxSelectedValue("DOCTYPE"));
				result.ScanResolution = (TopAccessScanResolution)int.Parse(scanSet.GetListBoxSelectedValue("RESOL"));

				int temp;
				// Only one of exposure or background darkness is read, chosen by color mode. If
				// the value does not parse, the field keeps its default, which is null for
				// exposure and so is saved as "Auto".
				if (result.ScanColorMode == TopAccessScanColorMode.BlackAndWhite && int.TryParse(scanSet.Find(TopAccessWeb.RegEx.JavaScriptVarDeclaration("liExposureRdoSelected")).Groups["var"].Value, out temp))
					result.ScanExposure = temp;
				else if (result.ScanColorMode != TopAccessScanColorMode.BlackAndWhite && int.TryParse(scanSet.Find(TopAccessWeb.RegEx.JavaScriptVarDeclaration("liBkAdjRdoSelected")).Groups["var"].Value, out temp))
					result.ScanBackgroundDarkness = temp;

				result.ScanPageSize = (TopAccessScanPageSize)int.Parse(scanSet.GetListBoxSelectedValue("ORIGNSIZE"));
				result.ScanJpegCompression = (TopAccessScanJpegCompression)int.Parse(scanSet.GetListBoxSelectedValue("JPEGCOMP"));
			}
			return result;
		}

		/// <summary>
		/// Selects the group with a three-digit id (12 becomes "012") and reads its template list
		/// page. The text after `lsTempData = new String("` is taken up to the next quote, dropping
		/// the last character before it. Outer braces are stripped, and the text is split on "},{"
		/// into records and each record on commas into fields. Array positions are kept: records
		/// "1,x,x,bob,x,2" and "2,x,x,,x,0" give a definition for Id 1 owned by bob, followed by
		/// null.
		/// </summary>
		private static TemplateDefinition[] GetTemplateDefinitions(int templateGroupId, PrinterDevice device, CookieList cookies)
		{
			TopAccessWeb.Get(device.Address, "{0}?GROUP={1:000}".Fill("REGIST/TEMP/TempGrp", templateGroupId), cookies);
			var response = TopAccessWeb.Get(device.Address, "TopAccess/Registration/Template/TempList.htm", cookies);
			// A busy device returns this message instead of the list; it is raised as
			// InvalidOperationException before any parsing.
			if (response.IndexOf("Maximum allowed connections reached. Please try again") != -1)
				throw new InvalidOperationException("Maximum number of connections reached.");
			var index = 0;
			response.FindEndOf("lsTempData = new String(\"", ref index);
			var end = response.IndexOf("\"", index);
			var items = Regex.Split(response.Substring(index, end - index - 1).RemoveLeading("{").RemoveTrailing("}"), @"\},\{");
			var result = new TemplateDefinition[items.Length];
			for (var i = 0; i < result.Length; i++)
			{
				var properties = items[i].Split(',');
				if (properties[5] != "0")
					result[i] = new TemplateDefinition
					{
						Id = int.Parse(properties[0]),
						UserName = properties[3],
						Agent = (TopAccessTemplateAgent)int.Parse(properties[5])
					};
			}
			return result;
		}

		/// <summary>
		/// Only Scan to File templates can be saved, and both agent checks run before any request.
		/// The three form bodies are built before logging in. The group and template are selected,
		/// CHKTEMP is called with AGENT=FILE, and the panel, file and scan sections are posted. An
		/// empty TempPropSave post comes last.
		/// </summary>
		public void Save(int templateGroupId, PrinterDevice device)
		{
			if (!Agent.HasValue)
				throw new InvalidOperationException("Cannot save template because no template agent was specified.");
			if (Agent != TopAccessTemplateAgent.ScanToFile)
				throw new NotSupportedException("Saving is currently only supported for \"Scan to File\" templates.");

			var panelSetPostData = new StringBuilder();
			panelSetPostData.Append("CAP1=");
			panelSetPostData.Append(HttpUtility.UrlEncode(Caption1));
			panelSetPostData.Append("&CAP2=");
			panelSetPostData.Append(HttpUtility.UrlEncode(Caption2));
			panelSetPostData.Append("&OWNER=");
			panelSetPostData.Append(HttpUtility.UrlEncode(UserName));
			panelSetPostData.Append("&TEMPAUTOSTART="); panelSetPostData.Append(AutomaticStart ? '1' : '0');
			panelSetPostData.Append("&ERRNOTIFI="); panelSetPostData.Append(NotifyOnError ? '1' : '0');
			panelSetPostData.Append("&COMPNOTIFI="); panelSetPostData.Append(NotifyOnJobCompleted ? '1' : '0');
			// NotifyDefault is 1 exactly when an email address is set.
			panelSetPostData.Append("&NotifyDefault="); panelSetPostData.Append(!string.IsNullOrEmpty(NotifyEmail) ? '1' : '0');
			panelSetPostData.Append("&NOTIFI="); panelSetPostData.Append(HttpUtility.UrlEncode(NotifyEmail));

			var fileSetPostData = new StringBuilder();
			fileSetPostData.Append("FORMAT=");
			fileSetPostData.Append((int)FileFormat);
			fileSetPostData.Append("&ENCRYPTMODE=");
			fileSetPostData.Append(FileEncryptionEnabled ? '1' : '0');
			// Each enabled destination adds its own pair, so the key can repeat; local plus remote
			// 2 gives "&DESTFOLDERCHEK=1&DESTFOLDERCHEK=3".
			if (FileUseLocalFolder)
				fileSetPostData.Append("&DESTFOLDERCHEK=1");
			if (FileUseRemoteLocation1)
				fileSetPostData.Append("&DESTFOLDERCHEK=2");
			if (FileUseRemoteLocation2)
				fileSetPostData.Append("&DESTFOLDERCHEK=3");
			// Both destination types are always posted as 1, whatever the destination flags are.
			fileSetPostData.Append("&DEST1STTYPE=1&DEST2NDTYPE=1");
			fileSetPostData.Append("&DOCUMDEFAULT=");
			fileSetPostData.Append(!string.IsNullOrEmpty(FileDocName) ? '1' : '0');
			fileSetPostData.Append("&DOCNAME="); fileSetPostData.Append(HttpUtility.UrlEncode(FileDocName));
			fileSetPostData.Append("&NAMETIME="); fileSetPostData.Append(FileDocAddDateTime ? '1' : '0');

			// The values below go through the adjusting getters; in Gray mode, for example,
			// DOCTYPE is posted as Text and JPEGCOMP as Middle.
			var scanSetPostData = new StringBuilder();
			scanSetPostData.Append("DOUBLESCAN=");
			scanSetPostData.Append((int)ScanPageMode);
			scanSetPostData.Append("&ROTATION=");
			scanSetPostData.Append((int)ScanRotation);
			scanSetPostData.Append("&COLOR=");
			scanSetPostData.Append((int)ScanColorMode);
			scanSetPostData.Append("&DOCTYPE=");
			scanSetPostData.Append((int)ScanDocType);
			scanSetPostData.Append("&RESOL=");
			scanSetPostData.Append((int)ScanResolution);
			scanSetPostData.Append("&EXPOSURE=");
			scanSetPostData.Append(ScanExposure.HasValue ? ScanExposure.Value.ToString() : "Auto");
			scanSetPostData.Append("&BACKADJUST=");
			scanSetPostData.Append(ScanBackgroundDarkness);
			scanSetPostData.Append("&ORIGNSIZE=");
			scanSetPostData.Append((int)ScanPageSize);
			scanSetPostData.Append("&JPEGCOMP=");
			scanSetPostData.Append((int)ScanJpegCompression);

			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				TopAccessWeb.Get(device.Address, "{0}?GROUP={1:000}".Fill("REGIST/TEMP/TempGrp", templateGroupId), cookies);
				TopAccessWeb.Get(device.Address, "{0}?ID={1:000}".Fill("REGIST/TEMP/TempProp", Id), cookies);
				TopAccessWeb.Get(device.Address, "REGIST/TEMP/CHKTEMP?AGENT=FILE", cookies);
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/PanelSave", panelSetPostData.ToString(), cookies);
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/FileSave", fileSetPostData.ToString(), cookies);
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/ScanSave", scanSetPostData.ToString(), cookies);
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/TempPropSave", string.Empty, cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}

		/// <summary>
		/// Only Id is used from this object. The group id is not range checked here; the empty
		/// TempReset post applies to the template selected by the two GETs before it.
		/// </summary>
		public void Delete(int templateGroupId, PrinterDevice device)
		{
			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				TopAccessWeb.Get(device.Address, "{0}?GROUP={1:000}".Fill("REGIST/TEMP/TempGrp", templateGroupId), cookies);
				TopAccessWeb.Get(device.Address, "{0}?ID={1:000}".Fill("REGIST/TEMP/TempProp", Id), cookies);
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/TempReset", string.Empty, cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}
	}
}
