/*
 * Builds a report of print-device supplies (toner, drum, belt, fuser) whose level is at or below a
 * percent threshold, and finds from logged history when each one first went low. Page_Load picks
 * one path from the request: cache maintenance, a scheduled or template run, the low-levels
 * editor, or the interactive form, whose settings HForm reads. EnumSupplies yields a header row
 * and then one row per qualifying device and supply, and the HTML, CSV, XML and email writers
 * consume those rows. History comes from the VarLog table, the VLI table or the process-wide
 * VarLogCache, is cleaned by FilterVarLog and is then walked newest-first by GetVarLogLow. For one
 * configured customer, emails also carry a gzip-compressed, tab-separated dump of printer, group,
 * key, value and log tables.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Xml;

using OBTAVEL.Common;
using OBTAVEL.Common.Database;
using PSVCore;
using OBTAVEL.DataDict;

using PSVCore.Web;
using DD = PSVCore.DDK;
using SameOidKeys = OBTAVEL.Common.Database.SameOidKeys;

namespace OBTAVEL.Web
{
    /// <summary>
    /// ASP.NET page whose per-request state is the HForm settings plus the request start time; the
    /// store-to-zip table and VarLogCache are shared across requests.
    /// </summary>
    public class SuppliesLevels : PageBase4
    {
        /// <summary>
        /// Report settings, read either from the posted form (ReadRequest) or from a saved schedule
        /// (ReadScheduleData), and the HTML form that edits them; the names of the posted fields
        /// must match the names read back.
        /// </summary>
        public class HForm : Hx
        {
            public string format;
            public string deviceSearch;
            public string emailTo;
            public string description;
            /// <summary>
            /// Each threshold is a percent; null means that supply family is left out of the report
            /// entirely, because GetSelectedKeys adds keys only for non-null thresholds.
            /// </summary>
            public int? lowToner;
            public int? lowDrum;
            public int? lowBelt;
            public int? lowFuser;
            /// <summary>
            /// Window in which the moment a supply went low must fall for the supply to be listed;
            /// EnumSupplies applies both bounds.
            /// </summary>
            public DateTime? detectedLowFrom;
            public DateTime? detectedLowTo;
            public bool showCurrentDetected, showCurrentDays, showSKU, showName, showLocation, showCapacity, showSize, showProperties;
            public bool blackOnly;
            public bool excludeData;
            public bool saveLogFile;
            public bool validateZeroStatus;
            public bool skipCache;
            /// <summary>
            /// Printer-group id used to filter devices; ReadScheduleData turns a missing value into
            /// 0.
            /// </summary>
            public int groupP_ID;

            /// <summary>
            /// Language context used for localized labels in the form and for the printer-group
            /// list.
            /// </summary>
            public PsvContext pc;

            /// <summary>
            /// True only when the Show Low Values button was posted and the request was read
            /// without error; it controls both the default thresholds and whether a report is
            /// produced.
            /// </summary>
            public bool bShow;
            /// <summary>
            /// Schedule settings read by ReadRequest_Schedule within the bounds passed to qiN.
            /// </summary>
            public int scheduleInterval;
            public int scheduleDayOfMonth;
            public int scheduleWeekDay;
            public int scheduleHour;
            public int scheduleMinute;

            public HForm(int lang)
            {
                pc = new PsvContext { lang = lang };
            }

            public void ReadFormat()
            {
                format = q("format", "web");
            }
            /// <summary>
            /// Reads all report settings from the request; the defaults depend on whether the Show
            /// button was pressed, so the first view of the page is prefilled while a submitted
            /// empty field stays null.
            /// </summary>
            public void ReadRequest()
            {
                try
                {
                    bShow = bq("btnShow");
                    format = q("format", "web");
                    deviceSearch = q("deviceSearch");
                    groupP_ID = qi0("groupP_ID");
                    // On the first view the thresholds default to 30, 10, 1 and 1; after Show is
                    // pressed an empty box gives null, which drops that supply family from the
                    // report.
                    lowToner = qiN("lowToner", 0, 100, bShow ? null : (int?)30);
                    lowDrum = qiN("lowDrum", 0, 100, bShow ? null : (int?)10);
                    lowBelt = qiN("lowBelt", 0, 100, bShow ? null : (int?)1);
                    lowFuser = qiN("lowFuser", 0, 100, bShow ? null : (int?)1);

                    DateTime now = DateTime.Now;
                    // The default start of the window is midnight seven days ago; for example, a
                    // request at 15:20 on a Friday defaults to 00:00 on the previous Friday.
                    DateTime def = now.Date.AddDays(-7);

                    detectedLowFrom = qdtN("detectedLowFrom", def);
                    // The upper bound is not read from the form; it is always the moment the
                    // request is processed.
                    detectedLowTo = now;

                    showCurrentDetected = bq("showCurrentDetected");
                    showCurrentDays = bq("showCurrentDays");
                    // Replacement SKU is ticked by default on the first view only; after submit it
                    // follows the checkbox.
                    showSKU = bShow ? bq("showSKU") : true;
                    showName = bq("showName");
                    showLocation = bq("showLocation");
                    showCapacity = bq("showCapacity");
                    showSize = bq("showSize");
                    showProperties = bq("showProperties");
                    blackOnly = bq("blackOnly");
                    validateZeroStatus = bq("validateZeroStatus");
                    excludeData = bq("excludeData");
                    saveLogFile = bq("saveLogFile");
                    skipCache = bq("skipCache");
                }
                catch (Exception ex)
                {
                    // Any parse failure is shown on the page, and clearing bShow stops Page_Load
                    // from running a report with partial settings.
                    wError(ex);
                    bShow = false;
                }
            }
            void ReadRequest_Schedule()
            {
                scheduleInterval = qiN("scheduleInterval", -1, 4, 2).Value;
                scheduleWeekDay = qiN("scheduleWeekDay", 1, 7, 1).Value;
                scheduleDayOfMonth = qiN("scheduleDayOfMonth", 1, 30, 1).Value;
                scheduleHour = qiN("scheduleHour", 0, 23, 1).Value;
                scheduleMinute = qiN("scheduleMinute", 0, 59, 0).Value;
            }

            /// <summary>
            /// Writes the settings table; interactive=true is the page's own form, while false
            /// leaves out the date row and the submit buttons, offers CSV only, and adds the
            /// save-log and customer-specific checkboxes used by schedules.
            /// </summary>
            public void wFormFieldsTable(bool interactive)
            {
                w(HtmlUtil.InputCheckbox("skipCache", skipCache, "Skip Optimization"));

                w("<table border=0 cellpadding=5 cellspacing=2>");
                if (interactive)
                {
                    w("<tr bgcolor='ivory'>");
                    wtd("Detected Low<br>Since");
                    wtd(HtmlUtil.InputDtn("detectedLowFrom", detectedLowFrom));
                    wtd("Include supply in report only when 'low' is Detected after selected date/time.");
                    w("");
                }
                // Localized labels listing the device properties that the search box is matched
                // against.
                string lookingFor = pc.SN(715) + ", " + pc.SN(194) + ", " + pc.SN(427) + ", " + pc.SN(423);
                w("<tr class='opscolor'>");
                wtd("Device Search");
                wtd("<input type=text size=40 name=deviceSearch value='" + System.Web.HttpUtility.HtmlEncode(deviceSearch) + "'>");
                wtd("Include only devices that match: " + lookingFor);
                w("");
                w("<tr class='opscolor'>");
                wtd("Printer Group");
                w("<td>");
                wSelectPrinterGroup("groupP_ID", groupP_ID);
                w("");
                wtd("Include only print devices from selected group");
                w("");
                w("<tr class='opscolor'>");
                wtd("Low if Value <=");
                wtd("Toner:<input style='width:25px' size=2 name=lowToner value='" + lowToner + "'>% Drum:<input style='width:25px' size=2 name=lowDrum value='" + lowDrum + "'>% Belt:<input style='width:25px' size=2 name=lowBelt value='" + lowBelt + "'>% Fuser:<input style='width:25px' size=2 name=lowFuser value='" + lowFuser + "'>% ");
                wtd("Consider supply value to be 'low' when less or equal to this %");
                w("");
                w("<tr class='opscolor'>");
                wtd("Show ");
                // The replacement SKU and capacity boxes appear only when a supplies catalogue id
                // is configured (not "0"), and the exclude-data box appears only for one customer
                // setting in the non-interactive form.
                wtd("<div id=fields>" +
                    HtmlUtil.InputCheckbox("showName", showName, "Device Name") +
                    HtmlUtil.InputCheckbox("showLocation", showLocation, "Device Location") +
                    "<br>" +
                    HtmlUtil.InputCheckbox("showCapacity", showCapacity, "Current Capacity") +
                    HtmlUtil.InputCheckbox("showCurrentDetected", showCurrentDetected, "Current Detected") +
                    HtmlUtil.InputCheckbox("showCurrentDays", showCurrentDays, "Current Days") +
                    "<br>" +
                    HtmlUtil.InputCheckbox("showProperties", showProperties, "Properties") +
                    (PsvConfig.SuppliesID != "0" ? (
                        HtmlUtil.InputCheckbox("showSKU", showSKU, "Replace SKU") +
                        HtmlUtil.InputCheckbox("showSize", showSize, "Replace Capacity")) : null) +
                    "<br>" +
                    HtmlUtil.InputCheckbox("blackOnly", blackOnly, "Black Only") +
                    (PsvConfig.Customer == "BRAVERIA" && !interactive ? HtmlUtil.InputCheckbox("excludeData", excludeData, "Exclude .data") : null) +
                    (!interactive ? HtmlUtil.InputCheckbox("saveLogFile", saveLogFile, "Save log file") : null) +
                    "</div>");
                wtd("Optional fields to be included in the report");
                w("");
                w("<tr class='opscolor'>");
                wtd(pc.s("Format_only"));
                // Each format radio also sets the form target through the setTarget script added
                // by wForm, so HTML renders in place and CSV or XML opens a new window.
                if (interactive)
                {
                    wtd("<input type=radio name=format value=web" + (format == "web" ? " checked" : "") + " onClick=\"setTarget('_self');\">HTML (" +
                        pc.SN(4131) + ") " +
                        "<input type=radio name=format value=csv" + (format == "csv" ? " checked" : "") + " onClick=\"setTarget('_blank');\">CSV (Excel) " +
                        "<input type=radio name=format value=xml" + (format == "xml" ? " checked" : "") + " onClick=\"setTarget('_blank');\">XML");
                }
                else
                {
                    wtd("<input type=radio name=format value=csv checked>CSV (Excel)");
                }
                wtd("Format of the report");
                w("");
                if (interactive)
                {
                    w("<tr class='opscolor'>");
                    w("");
                    w("<input type=submit class=menubutton name=btnShow value='Show Low Values'>");
                    w(" &nbsp; &nbsp; <input type=submit class=menubutton name='" + btnShowAllValues + "' value='Show All Values'>");
                    w("");
                    w("");
                }
                w("</table>");
            }
            /// <summary>
            /// Writes a select list of the sorted active printer groups, marking the one whose P_ID
            /// equals groupP_ID and appending the location when there is one.
            /// </summary>
            void wSelectPrinterGroup(string name, int? groupP_ID)
            {
                w("<select name=" + name + ">");
                foreach (PSVPrinter pg in pc.d.SortedActivePrinterGroups)
                {
                    w("<option value=" + pg.P_ID + (groupP_ID == pg.P_ID ? " selected" : "") + ">" + pg.Name +
                        (String.IsNullOrEmpty(pg.Location) ? null : ", " + pg.Location) +
                        "</option>");
                }
                w("</select>");
            }


            /// <summary>
            /// Serializes the settings for a saved schedule: format, the four thresholds (an empty
            /// value when null), every name in fields taken from the current request, and the
            /// group.
            /// </summary>
            public string MakeQueryStringForSchedule()
            {
                StringBuilder sb = new StringBuilder(
                    "format=" + format +
                    "&lowToner=" + lowToner +
                    "&lowDrum=" + lowDrum +
                    "&lowBelt=" + lowBelt +
                    "&lowFuser=" + lowFuser);
                // The values come from q(field) on the current request rather than from this
                // object's fields, so a caller must invoke this while the posted form is
                // available.
                foreach (string field in fields)
                {
                    sb.Append(EncodeNameValue(field, q(field)));
                }
                sb.Append("&groupP_ID=" + groupP_ID);
                return sb.ToString();
            }
            /// <summary>
            /// Loads the settings from a saved schedule record so that a scheduled or template run
            /// can produce the same report as the form.
            /// </summary>
            public void ReadScheduleData(OBTAVEL.Common.Database.Schedule.Data sd)
            {
                deviceSearch = sd.qs("deviceSearch");
                groupP_ID = sd.iqs("groupP_ID") ?? 0;
                format = sd.qs("format");
                lowToner = sd.iqs("lowToner");
                lowDrum = sd.iqs("lowDrum");
                lowBelt = sd.iqs("lowBelt");
                lowFuser = sd.iqs("lowFuser");
                showCurrentDetected = sd.bqs("showCurrentDetected");
                showCurrentDays = sd.bqs("showCurrentDays");
                showSKU = sd.bqs("showSKU");
                showName = sd.bqs("showName");
                showLocation = sd.bqs("showLocation");
                showCapacity = sd.bqs("showCapacity");
                showSize = sd.bqs("showSize");
                showProperties = sd.bqs("showProperties");
                blackOnly = sd.bqs("blackOnly");
                validateZeroStatus = sd.bqs("validateZeroStatus");
                excludeData = sd.bqs("excludeData");
                saveLogFile = sd.bqs("saveLogFile");
                skipCache = sd.bqs("skipCache");
                description = sd.description;

                // The window starts where the last completed run ended, or at the last processing
                // time if no run has completed; ProcessScheduled then stores detectedLowTo as the
                // new completed time, so consecutive runs cover consecutive intervals.
                detectedLowFrom = sd.completedTo != null ? sd.completedTo : sd.lastProcessingFinished;
                detectedLowTo = DateTime.Now;
            }
        }

        public class FieldName
        {
            public const string showProperties = "showProperties";
            public const string skipCache = "skipCache";
            public const string blackOnly = "blackOnly";
            public const string includeData = "includeData";
            public const string excludeData = "excludeData";
            public const string saveLogFile = "saveLogFile";
            public const string validateZeroStatus = "validateZeroStatus";

        }

        /// <summary>
        /// One supply to check: the key holding its level, the key holding its capacity, whether
        /// the level is already a percent (toner), the threshold in percent, and its color type
        /// used for override matching.
        /// </summary>
        public class SupplyKeys
        {
            public int keyLevel, keyMax;
            public bool isToner;
            public int maxLowValue;
            public string supplyType;
        }
        /// <summary>
        /// A value read for a device, with its time and the key that actually supplied it;
        /// GetCurrentValue fills keyUsed and the history lookup then queries that key.
        /// </summary>
        public class DtValKey
        {
            public DateTime dt;
            public int value;
            public int keyUsed;
        }
        /// <summary>
        /// A reading time with its level expressed as a percent.
        /// </summary>
        public class DtVal100
        {
            public DateTime dt;
            public int val100;
        }
        /// <summary>
        /// A single raw history reading with its time.
        /// </summary>
        public class DtVal
        {
            public DateTime dt;
            public int value;
        }

        private const int keyTonerLow = 4950;
        public const int keyEmailTo = 4948;
        public const int keyLastEmailIntevalTo = 4949;
        private HForm hf;
        private bool testExport;
        /// <summary>
        /// Lazily resolved attribute key; int.MinValue marks it as not yet looked up, and 0 means
        /// the attribute does not exist.
        /// </summary>
        private int _keyZipCode = int.MinValue;

        /// <summary>
        /// Time the page object was created; it is the upper bound for direct VarLog reads and the
        /// start point for the timing messages.
        /// </summary>
        private DateTime dtStart = DateTime.Now;
        /// <summary>
        /// In GetVarLogLow, a newer toner reading above this percent ends the backward walk, since
        /// the history before it belongs to an earlier cartridge.
        /// </summary>
        private int minTonerChanged = 70;

        /// <summary>
        /// Setting names copied into a schedule query string by MakeQueryStringForSchedule.
        /// </summary>
        private static string[] fields = new string[] { "showCurrentDetected", "showCurrentDays", "showSKU", "showName", "showProperties", "blackOnly", "showLocation", "showCapacity", "showSize", "emailTo", "deviceSearch", "excludeData", "saveLogFile" };

        /// <summary>
        /// Looks the attribute up once per page instance and logs the result; later reads return
        /// the cached value.
        /// </summary>
        private int keyZipCode
        {
            get
            {
                if (_keyZipCode == int.MinValue)
                {
                    _keyZipCode = PSVVarKey.GetKeyByAttrName("Zip Code")?.key ?? 0;
                    TraceUtil.LogMessage("LowSupplies 'Zip Code' Attribute key=" + _keyZipCode);
                }
                return _keyZipCode;
            }
        }

        /// <summary>
        /// A generated attachment: file name, MIME type and payload bytes.
        /// </summary>
        class ReportData
        {
            public string filename;
            public string mime_type;
            public byte[] content;

        }

        /// <summary>
        /// Static store-to-zip table shared by all requests; it is loaded on first use and stays
        /// empty, not null, when the file is missing or malformed, so the load is not repeated.
        /// </summary>
        static SortedDictionary<string, string> sdStore2Zip = null;
        /// <summary>
        /// Returns the zip recorded for a store id, or null when the id is empty or unknown; only
        /// the first five characters are looked up, so "abcdefg" is matched as "abcde".
        /// </summary>
        string DmZipCode(string storeId)
        {
            if (sdStore2Zip == null)
            {
                LoadStore2Zip();
            }
            if (String.IsNullOrEmpty(storeId))
            {
                return null;
            }
            if (storeId.Length > 5)
            {
                storeId = storeId.Substring(0, 5);
            }
            if (!sdStore2Zip.ContainsKey(storeId))
            {
                return null;
            }
            return sdStore2Zip[storeId];
        }
        /// <summary>
        /// Fills sdStore2Zip from a CSV in the data directory, matching the Computer_Name and Zip
        /// columns by header name, ignoring case; if either column is missing, the table stays
        /// empty.
        /// </summary>
        void LoadStore2Zip()
        {
            sdStore2Zip = new SortedDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            string fileUrl = Path.Combine(PsvConfig.DataDirectory, "Locations_DM.csv");
            if (!File.Exists(fileUrl))
            {
                return;
            }
            List<List<string>> data = ParseCSV.ParseFile(fileUrl);
            if (data.Count == 0)
            {
                return;
            }
            List<string> header = data[0];
            int keyComputer_Name = int.MinValue;
            int keyZip = int.MinValue;
            for (int i = 0; i < header.Count; i++)
            {
                if (String.Compare("Computer_Name", header[i], true) == 0)
                {
                    keyComputer_Name = i;
                }
                else if (String.Compare("Zip", header[i], true) == 0)
                {
                    keyZip = i;
                }
            }
            if (keyComputer_Name == int.MinValue || keyZip == int.MinValue)
            {
                return;
            }
            for (int row = 1; row < data.Count; row++)
            {
                List<string> values = data[row];
                // Rows too short to hold both columns are skipped; a repeated computer name keeps
                // the zip from its last row.
                if (values.Count <= keyComputer_Name || values.Count <= keyZip)
                {
                    continue;
                }
                string Computer_Name = values[keyComputer_Name];
                string Zip = values[keyZip];
                sdStore2Zip[Computer_Name] = Zip;
            }
        }

        /// <summary>
        /// Returns true when the zip found for the address starts with a letter A to Z after
        /// upper-casing, so purely numeric or unknown zips give false.
        /// </summary>
        bool IsDmCanadaStore(string address)
        {
            string zip = DmZipCode(address);
            if (String.IsNullOrEmpty(zip))
            {
                return false;
            }
            char ch1 = zip.ToUpper()[0];
            return ch1 >= 'A' && ch1 <= 'Z';
        }
        
        


        /// <summary>
        /// Dispatches the request: maintenance actions and scheduled or template runs return early,
        /// and otherwise the settings are read and the form and report are rendered.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate ()
            {
                // Maintenance actions need no form state, so they are handled before HForm is
                // created.
                string action = qs("action").ToLower();
                if (action == "clearcache")
                {
                    Supplies.ClearCache();
                    w("<p>Supplies Cache Cleared.");
                    VarLogCache.ClearCache();
                    w("<p>VarLog Cache Cleared");
                    return;
                }
                else if (action == "cacheinfo")
                {
                    wCacheInfo();
                    return;
                }
                else if (action == "testdata")
                {
                    TestData();
                    return;
                }

                hf = new HForm(iLanguageId);

                // A scheduled or template id means an automated caller; each of these runs its own
                // flow and writes no page chrome.
                int? scheduledSc_ID = qiN("scheduled");
                if (scheduledSc_ID != null)
                {
                    ProcessScheduled(scheduledSc_ID.Value);
                    return;
                }
                int? templateSc_ID = qiN("template");
                if (templateSc_ID != null)
                {
                    ProcessTemplate(templateSc_ID.Value);
                    return;
                }

                // Only the format is read first, so the page header is written only for HTML and
                // not into CSV or XML downloads.
                hf.ReadFormat();
                if (hf.format == "web")
                {
                    ShowPageHeader(4731);
                }

                // The low-levels editor returns false when Back is pressed, which lets the normal
                // form render instead.
                if (action == "supplieslow" && wSuppliesLow())
                {
                    return;
                }

                hf.ReadRequest();
                if (bq(btnShowAllValues))
                {
                    ShowCurrentValues();
                    return;
                }
                // The cache is preloaded only when a report was requested and skipCache is off,
                // with progress output only for HTML; CSV and XML are streamed alone and return
                // before any form markup.
                if (hf.bShow)
                {
                    if (!hf.skipCache)
                    {
                        LoadCache(hf.format == "web");
                    }
                    if (hf.format != "web")
                    {
                        ShowReport();
                        return;
                    }
                }

                try
                {
                    wForm();
                    wScheduleButton();
                    wDistance();
                    wInfo();
                    wDistance();
                    wLogsButton();
                    wDistance();
                    wButtonProperties();
                    wDistance();
                    wButtonCustomizeLow();
                    // The report goes below the form and buttons so that the settings stay
                    // editable above the results.
                    if (hf.bShow)
                    {
                        ShowReport();
                    }
                    else if (bq("btnSendEmail"))
                    {
                        SendReportByEmail(true);
                    }
                }
                catch (Exception ex)
                {
                    wError(ex);
                }
            });
        }

        /// <summary>
        /// Diagnostic that prints the zip lookup and the letter-prefix result for the address given
        /// in the query string.
        /// </summary>
        void TestDmCanada()
        {
            string address = q("address");
            string zip = DmZipCode(address);
            w("address: " + address + " zip: " + zip + " canada: " + IsDmCanadaStore(address));
        }
        void wInfo()
        {
            w(JavaScriptUtil.ShowHideButtonText("Info", "info", ModelxFiles.GetAppFile("LowSupplies", "info", "htm")));
        }
        /// <summary>
        /// Posts back to this page; the setTarget script decides whether the result opens in a new
        /// window.
        /// </summary>
        void wForm()
        {
            w(JavaScriptUtil.Script(JavaScriptUtil.SetTarget()));
            w("<p><form name=form1 action=SuppliesLevels.aspx method=post>");
            hf.wFormFieldsTable(true);
            w("</form>");
        }
        void wButtonLink2(string url, string name)
        {
            w("<input type=button class=menubutton onclick=\"document.location='" + url + "'\" value='" + name + "'>");
        }
        void wScheduleButton()
        {
            wButtonLink2("Schedule.aspx?type=" + 4731, SN(DD.Scheduling_CMD_AddItem));
        }
        void wLogsButton()
        {
            wButtonLink2("SuppliesLogs.aspx", SN(9018));
        }
        void wButtonProperties()
        {
            wButtonLink2("PViews.aspx?View=3384", SN(3384));
        }
        void wButtonCustomizeLow()
        {
            wButtonLink2("SuppliesLevels.aspx?action=supplieslow", "Customize Supplies Low Levels");
        }
        void wButtonShowCurrent()
        {
            wButtonLink2("SuppliesLevels.aspx?action=showcurrent", "Show Current Values");
        }

        void wValidation(string msg)
        {
            w("<p><font color=red>" + msg + "</font>");
        }
        /// <summary>
        /// Reads a device's current value for key through VarValQCE, which also reports the key
        /// actually used and the age of the value; it returns null when the value is empty or not
        /// an integer.
        /// </summary>
        public static DtValKey GetCurrentValue(PSVPrinter p, int key)
        {
            int age;
            int useKey;
            string valueStr = p.VarValQCE(key, false, out useKey, out age);
            // The raw string is passed through ChangeNegativeNumber for this key before parsing;
            // any value that is still negative is skipped by EnumSupplies.
            valueStr = PSVPrinter.ChangeNegativeNumber(key, valueStr);
            int value;
            if (String.IsNullOrEmpty(valueStr) || !Int32.TryParse(valueStr, out value))
            {
                return null;
            }


            return new DtValKey
            {
                dt = PSVPrinter.Age2DateTime(age),
                value = value,
                keyUsed = useKey
            };
        }


        /// <summary>
        /// Walks the filtered history newest-first to find when the current low stretch began; it
        /// returns true with dvLowDetected set, and dvLastDetected is then also set because both
        /// come from the same loop. dvChanged receives the reading at which the walk hit a supply
        /// change, if it did.
        /// </summary>
        bool GetVarLogLow(PsvDatabase pdb, PSVPrinter p, int key, int maxValueLow,
            out DtVal100 dvLastDetected, out DtVal100 dvLowDetected,
            DtValKey dvkCurrent, DtValKey dvkMax, SupplyKeys sk, out DtVal dvChanged)
        {
            int id = p.P_ID;
            // Devices supported by PrinterMib take the toner path, which treats stored values as
            // percents, matching GetCurrentVal100.
            bool isToner = sk.isToner || PrinterMib.IsSupported(p);

            dvLastDetected = dvLowDetected = null;
            DtVal dvPrev = null;
            dvChanged = null;
            foreach (var dv in FilterVarLog(ReadVarValLog(pdb, id, key, dvkCurrent), isToner, null))
            {
                // The newest reading becomes dvLastDetected; for non-toner supplies it is
                // converted to a percent of the current capacity.
                if (dvLastDetected == null)
                {
                    dvLastDetected = new DtVal100
                    {
                        dt = dv.dt,
                        val100 = isToner ? dv.value : PSVPrinter.ValAndMaxToPercent(dv.value, dvkMax.value)
                    };
                }
                if (dvPrev != null)
                {
                    if (isToner)
                    {
                        // For toner, an older reading lower than the newer one, or a newer reading
                        // above minTonerChanged, marks a cartridge change, so the walk stops
                        // there.
                        if (dv.value < dvPrev.value || dvPrev.value > minTonerChanged)
                        {
                            dvChanged = dvPrev;
                            break;
                        }

                        // Still at or below the threshold: keep walking back, since the low
                        // stretch began earlier.
                        if (dv.value <= maxValueLow)
                        {
                            dvPrev = dv;
                            continue;
                        }
                        // The older reading is above the threshold, so the low stretch began at
                        // the newer one. For example, with a threshold of 30 and readings 10, 20,
                        // 25, 40 (newest first), low is detected at the 25 reading.
                        dvLowDetected = new DtVal100
                        {
                            dt = dvPrev.dt,
                            val100 = dvPrev.value
                        };
                        break;

                    }
                    // For non-toner supplies the comparison is reversed: an older raw value
                    // greater than the newer one counts as a change.
                    if (dv.value > dvPrev.value)
                    {
                        dvChanged = dvPrev;
                        break;
                    }
                    int val100Prev = PSVPrinter.ValAndMaxToPercent(dvPrev.value, dvkMax.value);
                    int val100 = PSVPrinter.ValAndMaxToPercent(dv.value, dvkMax.value);
                    // Low begins at the newer reading when its percent is at or below the
                    // threshold and the older reading's percent is above it.
                    if (val100 > maxValueLow && val100Prev <= maxValueLow)
                    {
                        dvLowDetected = new DtVal100
                        {
                            dt = dvPrev.dt,
                            val100 = val100Prev
                        };
                        break;
                    }

                }
                dvPrev = dv;
            }
            // No transition was found: if the oldest reading reached (or the reading where a
            // change stopped the walk) is itself low, the low stretch is dated from it, which
            // covers a history that is low throughout.
            if (dvLowDetected == null && dvPrev != null)
            {
                int val100Prev = isToner ? dvPrev.value : PSVPrinter.ValAndMaxToPercent(dvPrev.value, dvkMax.value);
                if (val100Prev <= maxValueLow)
                {
                    dvLowDetected = new DtVal100
                    { dt = dvPrev.dt, val100 = isToner ? dvPrev.value : val100Prev };
                }
            }

            return dvLowDetected != null;
        }
        delegate void FiltredDelegate(DtVal dv);


        /// <summary>
        /// Removes out-of-trend readings from a newest-first series: each reading is checked
        /// against its newer neighbour dvPrev and its older neighbour dv and dropped when it breaks
        /// the trend; fd, when given, receives every dropped reading.
        /// </summary>
        static IEnumerable<DtVal> FilterVarLog(IEnumerable<DtVal> data, bool isToner, FiltredDelegate fd)
        {
            DtVal dvRead = null;
            DtVal dvPrev = null;
            foreach (DtVal dv in data)
            {
                // Negative readings are ignored completely and never act as neighbours.
                if (dv.value < 0)
                {
                    continue;
                }
                if (dvRead != null && dvPrev != null)
                {
                    // For toner, drops a dip below both neighbours, a spike above both, or a
                    // middle value when the readings fall going back in time; non-toner uses the
                    // mirror comparisons. For example, toner readings 20, 5, 25 (newest first)
                    // drop the 5.
                    if (
                        (isToner && ((dvRead.value < dvPrev.value && dvPrev.value <= dv.value) ||
                                     (dvPrev.value <= dv.value && dv.value < dvRead.value) ||
                                     (dv.value < dvRead.value && dvRead.value < dvPrev.value))) ||
                        (!isToner && ((dvRead.value > dvPrev.value && dvPrev.value >= dv.value) ||
                                      (dvPrev.value >= dv.value && dv.value > dvRead.value) ||
                                      (dv.value > dvRead.value && dvRead.value > dvPrev.value)))
                       )
                    {
                        if (fd != null)
                        {
                            fd(dvRead);
                        }
                        // The dropped reading is replaced by the older one while dvPrev stays put,
                        // so the next test again uses the last kept newer reading.
                        dvRead = dv;
                        continue;
                    }
                    yield return dvRead;
                }
                dvPrev = dvRead;
                dvRead = dv;

            }
            if (dvRead != null)
            {
                yield return dvRead;
            }
        }

        /// <summary>
        /// Yields the supply's history newest-first from the configured source; when dvkEnd is
        /// given and the first history row is not from the same minute, the current value is
        /// emitted first so the walk starts at the present level.
        /// </summary>
        IEnumerable<DtVal> ReadVarValLog(PsvDatabase pdb, int p_id, int key, DtValKey dvkEnd)
        {
            bool filterZeros = dvkEnd != null;
            // The source is chosen in order: VLI when useVLI is set, otherwise the shared cache
            // unless skipCache is on, and otherwise a direct VarLog query.
            foreach (var dv in (useVLI ? ReadVLI(pdb, p_id, key) : (!hf.skipCache ? ReadVarLogCache(pdb, p_id, key) : ReadVarLog(pdb, p_id, key))))
            {
                if (filterZeros)
                {
                    if (dv.dt.Subtract(PSVPrinter.dt0).TotalMinutes != dvkEnd.dt.Subtract(PSVPrinter.dt0).TotalMinutes)
                    {
                        yield return new DtVal { dt = dvkEnd.dt, value = dvkEnd.value };
                    }
                    filterZeros = false;
                }
                yield return dv;
            }
        }

        static bool useVLI = false;
        /// <summary>
        /// Queries VarLog for all keys sharing the OID of key on this device, newest first,
        /// skipping rows that do not parse as integers and rows equal to the last yielded value.
        /// </summary>
        IEnumerable<DtVal> ReadVarLog(PsvDatabase pdb, int p_id, int key)
        {
            var sql = pdb.DotSql.Select.All.From.Tbl("VarLog")
                .Where.Fld("Key").In.LP.AddSql(SameOidKeys.Key2SameOidKeys(key)).RP
                .And.Fld("Printer").EQ.Val(p_id);

            // When a window start is set, only rows from nine months before it are read, enough
            // history to find an earlier low transition without scanning the whole table.
            if (hf != null && hf.detectedLowFrom != null)
            {
                DateTime preInterval = hf.detectedLowFrom.Value.AddMonths(-9);
                sql = sql.And.Fld("DateTime").GE.Val(preInterval);
            }
            // Rows newer than the page start are excluded, so the history matches the moment the
            // report began.
            sql = sql.And.Fld("DateTime").LE.Val(dtStart);
            sql.OrderBy.Fld("DateTime").Desc.GetReader();
            DtVal dPrev = null;
            while (pdb.Read())
            {
                string strLog = pdb.ReadStrN("Value");
                int valLog;
                if (string.IsNullOrEmpty(strLog) || !Int32.TryParse(strLog, out valLog))
                {
                    continue;
                }
                // Only consecutive repeats are skipped, keeping the newest time of each run; for
                // example, 50, 50, 40 becomes 50, 40.
                if (dPrev != null && dPrev.value == valLog)
                {
                    continue;
                }

                var dv = new DtVal
                {
                    value = valLog,
                    dt = pdb.ReadDt("DateTime")
                };
                yield return dPrev = dv;
            }
        }

        static int countDbRead = 0;
        /// <summary>
        /// Reads the history for one device and key from VarLogCache, loading the default range
        /// first if the cache is empty, and skips consecutive repeated values.
        /// </summary>
        IEnumerable<DtVal> ReadVarLogCache(PsvDatabase pdb, int p_id, int key)
        {
            if (VarLogCache.IsEmpty)
            {
                LoadCache(false);
            }
            var t50 = VarLogCache.GetListTV(p_id, key);
            if (t50 == null)
            {
                yield break;
            }
            DtVal dPrev = null;
            foreach (var tv in t50.GetSortedItems())
            {
                if (dPrev != null && dPrev.value == tv.v)
                {
                    continue;
                }

                var dv = new DtVal
                {
                    value = tv.v,
                    dt = PSVCore.DateTimeUtil.Secs2DT(tv.t)
                };
                yield return dPrev = dv;
            }
        }
        /// <summary>
        /// Reads history from the VLI table, where times are TS values converted by DT_TS.ts2dt;
        /// null values and consecutive repeats are skipped, and every row read increments
        /// countDbRead.
        /// </summary>
        static IEnumerable<DtVal> ReadVLI(PsvDatabase pdb, int p_id, int key)
        {
            pdb.DotSql.Select.All.From.Tbl("VLI")
                .Where.Fld("Key").In.LP.AddSql(SameOidKeys.Key2SameOidKeys(key)).RP.And.Fld("ID").EQ.Val(p_id)
                .OrderBy.Fld("TS").Desc.GetReader();
            DtVal dPrev = null;
            while (pdb.Read())
            {
                countDbRead++;
                int? intVal = pdb.ReadIntN("Val");
                if (intVal == null)
                {
                    continue;
                }
                int valLog = intVal.Value;
                if (dPrev != null && dPrev.value == valLog)
                {
                    continue;
                }
                int ts = pdb.ReadInt0("TS");

                var dv = new DtVal
                {
                    value = valLog,
                    dt = DT_TS.ts2dt(ts)
                };
                yield return dPrev = dv;
            }
        }

        /// <summary>
        /// Builds the CSV low-supplies report and mails it to hf.emailTo; a missing address list is
        /// reported as a validation message and any error is written to the page.
        /// </summary>
        void SendReportByEmail(bool flush)
        {
            try
            {
                if (string.IsNullOrEmpty(hf.emailTo))
                {
                    wValidation("Please enter 'Email To' addresses");
                    return;
                }
                // CR-LF pairs are removed so that addresses typed on separate lines reach the
                // mailer as one string.
                string emails = hf.emailTo.Replace("\r\n", "");
                // Clearing the cache makes ReadVarLogCache reload it during EnumSupplies (unless
                // skipCache is on), so the emailed report uses fresh history.
                VarLogCache.ClearCache();
                string csv = MakeCSVReport(EnumSupplies(false));
                w("<hr>Sending email to: " + emails + " ... ");
                // Interactive callers flush the progress text before the possibly slow send;
                // scheduled runs pass false.
                if (flush)
                {
                    f();
                }
                SendEmail(emails, csv);
                w("Sent.");
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Returns the non-empty addresses that pass NetUtil.ValidateEmail after trimming, writes a
        /// message for each failure and sets allEmailsValid to false if any fails; accepted
        /// addresses are kept untrimmed.
        /// </summary>
        List<string> ValidateEmails(List<string> emails, out bool allEmailsValid)
        {
            allEmailsValid = true;
            var emailList = new List<string>();
            foreach (string email in emails)
            {
                if (String.IsNullOrEmpty(email))
                {
                    continue;
                }
                if (!NetUtil.ValidateEmail(email.Trim()))
                {
                    wValidation("Invalid email address: " + email + "\r\n");
                    allEmailsValid = false;
                }
                else
                {
                    emailList.Add(email);
                }
            }
            return emailList;
        }
        /// <summary>
        /// Composes the email: the subject and body restate the thresholds, window, group,
        /// description and version, and the CSV is attached under a name built from the window
        /// bounds.
        /// </summary>
        void SendEmail(string emailAddresses, string csv)
        {
            string subj = "Low Supplies " + hf.description + " detected from:" + hf.detectedLowFrom + " to:" + hf.detectedLowTo;

            string groupName = d.GetPrinter(hf.groupP_ID).Name;
            string msg =
                "Attached file contains list of supplies that are detected to be 'low':\r\n" +
                (hf.lowToner == null ? null : "Toner <= " + hf.lowToner + "%\r\n") +
                (hf.lowDrum == null ? null : "Drum <= " + hf.lowDrum + "%\r\n") +
                (hf.lowBelt == null ? null : "Belt <= " + hf.lowBelt + "%\r\n") +
                (hf.lowFuser == null ? null : "Fuser <= " + hf.lowFuser + "%\r\n") +
                "Detected From: " + hf.detectedLowFrom + " To: " + hf.detectedLowTo + "\r\n" +
                "Group: " + groupName + "\r\n" +
                (String.IsNullOrEmpty(hf.description) ? null : "Description: " + hf.description + "\r\n") +
                "Program Version: " + PsvConfig.Version + "\r\n" +
                "\r\n";

            var em = new Email(emailAddresses, subj, msg, Email.MailType.Custom);
            // For example, a window from one date to another gives
            // "LowSupplies_From-<from>_To-<to>.csv", with each part formatted by
            // DateTimeUtil.DateTimeName; a null bound leaves its part out.
            string filename = "LowSupplies" +
                    (hf.detectedLowFrom == null ? null : "_From-" + DateTimeUtil.DateTimeName(hf.detectedLowFrom.Value)) +
                    (hf.detectedLowTo == null ? null : "_To-" + DateTimeUtil.DateTimeName(hf.detectedLowTo.Value)) +
                    ".csv";
            em.AddAttachment(filename, csv, "text/csv");

            // For one customer setting, a gzip data dump covering the window (or the last seven
            // days when no start is set) is also attached, unless excludeData is on; it is built
            // inside TryCatch.
            if (PsvConfig.Customer == "BRAVERIA" && !hf.excludeData)
            {
                TryCatch(delegate ()
                {
                    DateTime dtFrom = hf.detectedLowFrom == null ? DateTime.Now.AddDays(-7) : hf.detectedLowFrom.Value;
                    ReportData rd = ExportReportData(dtFrom);
                    em.AddBinaryAttachment(rd.filename, rd.content, rd.mime_type);
                });
            }
            // Keeps a copy of the CSV under the supplies-log folder, creating the folder on first
            // use, under the same name as the attachment.
            if (hf.saveLogFile)
            {
                TryCatch(delegate ()
                {
                    string folder = SuppliesLogs.FolderPath;
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.WriteAllText(folder + "\\" + filename, csv);
                });
            }
            em.SendEmail();
        }

        string GetExportFilename(string type)
        {
            return "PrintersData_" + DateTimeUtil.NowDateTimeName() + "." + type;
        }

        /// <summary>
        /// Builds a CSV with one row per active print device: the fixed identity columns, then the
        /// value of each key in keys.
        /// </summary>
        string ExportPrintersCsv(List<int> keys)
        {

            var sb = new StringBuilder();
            int i = 0;
            foreach (string name in GetExportPrintersHeaderNames(keys))
            {
                if (i++ > 0)
                {
                    sb.Append(',');
                }
                sb.Append(name);
            }
            sb.AppendLine();

            foreach (var values in ExportPrintersData(keys))
            {
                for (int col = 0; col < values.Count; col++)
                {
                    if (col > 0)
                    {
                        sb.Append(',');
                    }
                    string s = values[col];
                    if (!String.IsNullOrEmpty(s))
                    {
                        // Line breaks are turned into literal \r and \n so that each device stays
                        // on one CSV line, and values containing commas are wrapped in double
                        // quotes.
                        s = s.Replace("\r", @"\r").Replace("\n", @"\n");
                        if (s.IndexOf(',') >= 0)
                        {
                            s = "\"" + s + "\"";
                        }
                        sb.Append(s);
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes at most 20 device rows as HTML, starting a new table with a repeated header every
        /// 10 rows, then prints the count and the elapsed time.
        /// </summary>
        void ExportHtmlTable(List<int> keys)
        {
            DateTime dtStart = DateTime.Now;
            int i = 0;
            foreach (var values in ExportPrintersData(keys))
            {
                // With i at 0 the first header is written; at 10 the first table is closed and a
                // second opened; the loop stops when i reaches 20.
                if (i % 10 == 0)
                {
                    if (i > 0)
                    {
                        wtable_();
                    }
                    WHtmlTableHeader(keys);
                }
                wtr();
                for (int col = 0; col < values.Count; col++)
                {
                    wtd(values[col]);
                }
                wtr_();
                i++;
                if (i >= 20) break;
            }
            if (i > 0)
            {
                wtable_();
            }
            w("<p>Total Count: " + i + " Time: " + DateTime.Now.Subtract(dtStart));
        }
        void WHtmlTableHeader(List<int> keys)
        {
            wTable();
            wtr("#f0f0f0");
            foreach (string val in GetExportPrintersHeaderNames(keys))
            {
                wth(val);
            }
            wtr_();
        }

        /// <summary>
        /// Export keys are the subkeys of a fixed data-dictionary key, filtered by AddSubkeys.
        /// </summary>
        List<int> GetExportKeys()
        {
            List<int> lKeys = new List<int>();
            var key = this.DataDict.GetKey(756);
            AddSubkeys(lKeys, key);
            return lKeys;
        }
        /// <summary>
        /// Header names come in the same order as the values from ExportPrintersData: four fixed
        /// columns, then one localized name per key.
        /// </summary>
        IEnumerable<string> GetExportPrintersHeaderNames(IEnumerable<int> keys)
        {
            yield return "P_ID";
            yield return "Values Updated";
            yield return "Status Updated";
            yield return "Address";
            foreach (int key in keys)
            {
                yield return SN(key);
            }
        }
        /// <summary>
        /// Yields one list per active print device, with the values formatted by VarValQC100E, in
        /// the column order of GetExportPrintersHeaderNames.
        /// </summary>
        IEnumerable<List<string>> ExportPrintersData(IEnumerable<int> keys)
        {

            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                var values = new List<string>();
                values.Add(p.P_ID.ToString());
                values.Add(p.ValuesLastUpdatedStr());
                values.Add(p.dtStatusUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
                values.Add(p.Address);
                foreach (int key in keys)
                {
                    string val = p.VarValQC100E(key, false);
                    values.Add(val);
                }
                yield return values;
            }
        }
        /// <summary>
        /// Adds only the direct subkeys whose iType is 3 or 7, without duplicates.
        /// </summary>
        void AddSubkeys(List<int> lSelectedProperties, KeyElement ke)
        {
            foreach (KeyElement ke2 in ke.alSubkeys)
            {
                if (ke2.iType == 3 || ke2.iType == 7)
                {
                    AddProperty(lSelectedProperties, ke2.iKey);
                }
            }
        }
        void AddProperty(List<int> lSelectedProperties, int iKey)
        {
            if (!lSelectedProperties.Contains(iKey))
            {
                lSelectedProperties.Add(iKey);
            }
        }


        string GetDataFilename()
        {
            return "PSV_" + DateTimeUtil.NowDateTimeName() + ".data";
        }
        /// <summary>
        /// Builds the tab-separated data dump in a fixed section order: Printer, PrinterGroup,
        /// VarKey, VarVal, VarLog; each section begins with a line starting "===". The group and
        /// key sections run inside TryCatch.
        /// </summary>
        string ExportDataTsv(DateTime dtFrom)
        {
            // The builder starts with room for five million characters, since the dump holds whole
            // tables.
            StringBuilder sb = new StringBuilder(5000000);
            ExportPrintersTsv(sb, dtFrom);
            if (testExport)
            {
                wTestLog("Printers");
            }
            TryCatch(delegate ()
            {
                ExportPrinterGroupTsv(sb, dtFrom);
            });
            if (testExport)
            {
                wTestLog("Groups");
            }
            TryCatch(delegate ()
            {
                ExportVarKeyTsv(sb, dtFrom);
            });
            if (testExport)
            {
                wTestLog("VarKeys");
            }
            ExportVarValTsv(sb, dtFrom);
            if (testExport)
            {
                wTestLog("VarVal");
            }
            ExportVarLogTsv(sb, dtFrom);
            if (testExport)
            {
                wTestLog("VarLog");
            }
            if (testExport)
            {
                wf("<p>Total Length: " + sb.Length);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes a timing line for the test export and throws when the client has gone, which
        /// aborts the remaining sections.
        /// </summary>
        private void wTestLog(string name)
        {
            if (!Response.IsClientConnected)
            {
                throw new ApplicationException("Disconnected");
            }
            wf("<li>Exported " + name + " time: " + DateTime.Now.Subtract(dtStart));

        }
        /// <summary>
        /// Wraps the dump as a gzip-compressed attachment named with the current time and a .data
        /// extension.
        /// </summary>
        ReportData ExportReportData(DateTime dtFrom)
        {
            string contents = ExportDataTsv(dtFrom);
            return new ReportData
            {
                filename = GetDataFilename(),
                mime_type = "application/octet-stream",
                content = ZipUtil.GzCompress(contents)
            };
        }

        /// <summary>
        /// Dumps the whole Printer table; the column names follow "Fields:" on the same line,
        /// because ExportTsvFromDatabase writes its header without a leading line break.
        /// </summary>
        void ExportPrintersTsv(StringBuilder sb, DateTime dtFrom)
        {
            pdbx.DotSql.Select.All.From.Tbl("Printer").GetReader();
            sb.Append("===Printer");
            sb.Append(";From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append(";Fields:");
            ExportTsvFromDatabase(pdbx, sb);
        }
        /// <summary>
        /// Writes the rows of the open reader as tab-separated lines, with a header of column names
        /// before the first row, so an empty result writes nothing.
        /// </summary>
        void ExportTsvFromDatabase(PsvDatabase pdb, StringBuilder sb)
        {
            int rows = 0;
            DbDataReader rdr = pdb.Reader;
            while (pdb.Read())
            {
                if (rows == 0)
                {
                    // header
                    for (int i = 0; i < pdb.Reader.FieldCount; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append('\t');
                        }
                        sb.Append(pdb.Reader.GetName(i));
                    }
                    sb.AppendLine();
                }
                rows++;
                                
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    if (i > 0)
                    {
                        sb.Append('\t');
                    }
                    if (!rdr.IsDBNull(i))
                    {
                        var objValue = rdr.GetValue(i);
                        if (objValue.GetType() != typeof(System.DBNull))
                        {
                            Type type = rdr.GetFieldType(i);
                            if (type == typeof(string))
                            {
                                string val = (string)objValue;
                                // Escaping applies only to strings that contain a tab; in that
                                // case backslashes are doubled first, so the escape sequences
                                // added afterwards stay unambiguous.
                                if (val.IndexOf('\t') >= 0)
                                {
                                    val = val.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
                                }
                                sb.Append(val);
                            }
                            else if (type == typeof(DateTime))
                            {
                                DateTime dt = (DateTime)objValue;
                                sb.Append(DateTimeUtil.DateTimeStr(dt));

                            }
                            else
                            {
                                sb.Append(objValue.ToString());
                            }
                        }
                    }

                }
                sb.AppendLine();
            }
        }
        /// <summary>
        /// Dumps VarVal rows from dtFrom onward, ordered by time and then device, with times in the
        /// units of DateTimeUtil.DT2Secs10; rows whose value is null are skipped.
        /// </summary>
        void ExportVarValTsv(StringBuilder sb, DateTime dtFrom)
        {

            sb.AppendLine("===VarVal:T10,P,K,V;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            int printer, key;

            int lastTime = 0, lastVP = 0;
            pdbx.DotSql.Select.All.From.Tbl("VarVal")
                .Where.Fld("DT").GE.Val(dtFrom)
                .OrderBy.Fld("DT").CM.Fld("P_ID").GetReader();
            while (pdbx.Read())
            {
                string val = pdbx.ReadStrN("Value");
                if (val == null)
                {
                    continue;
                }
                printer = pdbx.ReadInt("P_ID");
                key = pdbx.ReadInt("Key");
                DateTime dt = pdbx.ReadDt("DT");
                int t10 = DateTimeUtil.DT2Secs10(dt);
                if (!String.IsNullOrEmpty(val))
                {
                    val = FormatUtil.EncodeSpecialChars(val.Trim());
                }
                // The time and device columns are written only when they change from the previous
                // row and are otherwise left blank; for example, rows (100,5), (100,5), (100,7)
                // give "100\t5", "\t" and "\t7" before the key and value.
                if (lastTime != t10)
                {
                    sb.Append(t10.ToString());
                    lastTime = t10;
                }
                sb.Append('\t');
                if (lastVP != printer)
                {
                    sb.Append(printer.ToString());
                    lastVP = printer;
                }
                sb.Append('\t');
                sb.Append(key.ToString());
                sb.Append('\t');
                sb.AppendLine(val);
            }
        }
        /// <summary>
        /// Dumps group membership ordered by parent, writing the parent id only on the first row of
        /// each parent.
        /// </summary>
        void ExportPrinterGroupTsv(StringBuilder sb, DateTime dtFrom)
        {
            sb.AppendLine("===PrinterGroup:ParentP_ID,P_ID,LastUpdate,Status;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            int pgrp, printer;
            // Starting at int.MaxValue makes the first parent id differ from last, so it is always
            // written.
            int last = int.MaxValue;

            pdbx.DotSql.Select.All.From.Tbl("PrinterGroup")
                .OrderBy.Fld("ParentP_ID").CM.Fld("P_ID").GetReader();
            while (pdbx.Read())
            {
                pgrp = pdbx.ReadInt("ParentP_ID");
                printer = pdbx.ReadInt("P_ID");
                DateTime dt = pdbx.ReadDt("LastUpdate");
                int? val = pdbx.ReadIntN("Status");
                int t10 = DateTimeUtil.DT2Secs10(dt);
                if (last != pgrp)
                {
                    sb.Append(pgrp);
                    last = pgrp;
                }
                sb.Append('\t');
                sb.Append(printer.ToString());
                sb.Append('\t');
                sb.Append(t10.ToString());
                sb.Append('\t');
                sb.AppendLine(val == null ? null : val.ToString());
            }
        }
        /// <summary>
        /// Dumps only the VarKey rows with negative keys, as key and name.
        /// </summary>
        void ExportVarKeyTsv(StringBuilder sb, DateTime dtFrom)
        {
            sb.AppendLine("===VarKey:Key,Name");
            pdbx.DotSql.Select.All.From.Tbl("VarKey")
                .Where.Fld("Key").LT.Int(0)
                .OrderBy.Fld("Key").GetReader();
            while (pdbx.Read())
            {
                int key = pdbx.ReadInt("Key");
                string name = pdbx.ReadStrN("Name");
                sb.Append(key.ToString());
                sb.Append('\t');
                sb.AppendLine(name);
            }
        }

        /// <summary>
        /// Dumps VarLog rows from dtFrom onward; the query reads the whole table and the date
        /// filter is applied in code.
        /// </summary>
        void ExportVarLogTsv(StringBuilder sb, DateTime dtFrom)
        {
            sb.AppendLine("===VarLog:P,K,T10,V;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            int printer, key, t10;
            int lastK = 0, lastP = 0, lastT10 = 0;
            DateTime dt;
            string val;
            int failCount = 0;
            DotSqlBuilder sql = pdbx.DotSql.Select.All.From.Tbl("VarLog");
            sql.GetReader();

            while (pdbx.Read())
            {
                dt = pdbx.ReadDt("DateTime");
                if (dt < dtFrom)
                {
                    continue;
                }
                printer = pdbx.ReadInt("Printer");
                key = pdbx.ReadInt("Key");
                val = pdbx.ReadStrN("Value");
                t10 = DateTimeUtil.DT2Secs10(dt);
                if (!String.IsNullOrEmpty(val))
                {
                    val = FormatUtil.EncodeSpecialChars(val.Trim());
                }
                // lastK tracks the device and lastP the key; each of the device, key and time
                // columns is written only when it differs from the previous row.
                if (lastK != printer)
                {
                    sb.Append(printer.ToString());
                    lastK = printer;
                }
                sb.Append('\t');
                if (lastP != key)
                {
                    sb.Append(key.ToString());
                    lastP = key;
                }
                sb.Append('\t');
                if (lastT10 != t10)
                {
                    sb.Append(t10.ToString());
                    lastT10 = t10;
                }
                sb.Append('\t');
                sb.AppendLine(val);


                // Every 1000 rows (failCount counts every row written) the connection is checked,
                // so a long dump stops once the client leaves.
                if (failCount % 1000 == 0)
                {
                    if (testExport)
                    {
                        wf("<li>VarLog " + failCount + " : " + DateTime.Now.Subtract(dtStart) + " len: " + sb.Length);
                    }
                    if (!Response.IsClientConnected)
                    {
                        throw new ApplicationException("Disconnected");
                    }
                }
                failCount++;
            }
        }
        /// <summary>
        /// Decompresses a .data dump from the data directory, saves it beside the original with a
        /// .txt extension and shows it on the page.
        /// </summary>
        void TestData()
        {
            TryCatch(delegate ()
            {
                string fileName = q("filepath");
                wf(fileName + "<hr>");
                // Only the file-name part of the parameter is used, so the file is always looked
                // up in the data directory.
                fileName = Path.Combine(PsvConfig.DataDirectory, Path.GetFileName(fileName));
                var bytes = File.ReadAllBytes(fileName);
                string content = ZipUtil.GzDecompress(bytes);
                File.WriteAllText(fileName.Replace(".data", ".txt"), content);
                wTag("pre", content);
            });
        }
        /// <summary>
        /// Produces the low-supplies report in the chosen format; with all four thresholds null
        /// there are no keys to check, so nothing is written.
        /// </summary>
        void ShowReport()
        {
            if (hf.lowToner == null && hf.lowDrum == null && hf.lowBelt == null && hf.lowFuser == null)
            {
                return;
            }
            if (hf.format == "web")
            {
                // HTML rows carry markup (bar images and log links) only when the edition setting
                // equals "ent".
                ShowHtmlTable(EnumSupplies(PsvConfig.Edition == "ent"), false, 10);
                w(" Time: " + DateTime.Now.Subtract(dtStart));
                return;
            }
            if (hf.format == "csv")
            {
                ShowCSVReport(EnumSupplies(false), "LowSupplies");
            }
            else if (hf.format == "xml")
            {
                ShowXmlReport(EnumSupplies(false), "LowSupplies");
            }
        }

        /// <summary>
        /// Streams rows as CSV straight to the response as they are enumerated, quoting fields that
        /// contain commas.
        /// </summary>
        void ShowCSVReport(IEnumerable<List<string>> iEnumerable, string filename)
        {
            Response.ContentType = "application/vnd.ms-excel";
            Response.AddHeader("Content-Disposition", "filename=" + filename + "_" + DateTimeUtil.NowDateTimeName() + ".csv");
            foreach (List<string> values in iEnumerable)
            {
                int i = 0;
                foreach (string s in values)
                {
                    if (i > 0) w(",");
                    w((!String.IsNullOrEmpty(s) && s.IndexOf(',') >= 0) ? "\"" + s + "\"" : s);
                    i++;
                }
                w("\r\n");
            }
        }
        /// <summary>
        /// Builds an XML document with one Supply element per data row; the first row supplies the
        /// attribute names.
        /// </summary>
        void ShowXmlReport(IEnumerable<List<string>> iEnumerable, string filename)
        {
            Response.ContentType = "application/xml";
            Response.AddHeader("Content-Disposition", "filename=" + filename + "_" + DateTimeUtil.NowDateTimeName() + ".xml");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<LowSupplies/>");
            List<string> xhead = null;
            foreach (List<string> values in iEnumerable)
            {
                if (xhead == null)
                {
                    xhead = new List<string>();
                    foreach (string name in values)
                    {
                        // Characters not allowed in attribute names are replaced, so "Replace SKU"
                        // becomes "Replace_SKU" and "P_ID" stays as it is.
                        xhead.Add(name.Replace(" ", "_").Replace("(", "_").Replace(")", "_").Replace("#", "_"));
                    }
                    continue;
                }
                var xSupply = doc.CreateElement("Supply");
                doc.DocumentElement.AppendChild(xSupply);
                for (int i = 0; i < xhead.Count; i++)
                {
                    // Null values are left out as attributes rather than written as empty strings.
                    if (values[i] != null)
                    {
                        xSupply.SetAttribute(xhead[i], values[i]);
                    }
                }
            }
            w(doc.OuterXml);
        }
        /// <summary>
        /// Joins the rows as CSV for email and template output; every value, the last one included,
        /// is followed by a comma, and no quoting is done.
        /// </summary>
        string MakeCSVReport(IEnumerable<List<string>> iEnumerable)
        {
            StringBuilder sb = new StringBuilder();

            foreach (List<string> values in iEnumerable)
            {
                foreach (string s in values)
                {
                    sb.Append(s + ",");
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Yields the header row and then one row per device and supply that is at or below its
        /// threshold now and went low within the window; the row columns must stay in step with
        /// GetHeader.
        /// </summary>
        public IEnumerable<List<string>> EnumSupplies(bool bHtml)
        {
            DateTime now = DateTime.Now;
            yield return GetHeader(bHtml);

            countDbRead = 0;
            List<SupplyKeys> lSupplyKeys = GetSelectedKeys();
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                foreach (PSVPrinter p in GetSelectedDevices())
                {
                    bool isBRAVERIA = PsvConfig.Customer == "BRAVERIA";
                    foreach (SupplyKeys sk in lSupplyKeys)
                    {
                        // Checked for every device and supply pair, so a closed browser stops the
                        // scan by throwing.
                        if (!Hx.IsClientConnected)
                        {
                            throw new ApplicationException("Canceled by user");
                        }
                        DtValKey dvkCurrent = GetCurrentValue(p, sk.keyLevel);
                        // A missing or negative current level means the device does not report
                        // this supply.
                        if (dvkCurrent == null || dvkCurrent.value < 0)
                        {
                            continue;
                        }
                        DtValKey dvkMax = GetCurrentValue(p, sk.keyMax);
                        // Raw non-toner levels can be turned into percents only with a positive
                        // capacity, so such supplies are skipped without one; this also guarantees
                        // GetCurrentVal100 a non-null maximum.
                        if (!sk.isToner && !PrinterMib.IsSupported(p) && (dvkMax == null || dvkMax.value <= 0))
                        {
                            continue;
                        }
                        DtVal100 dvCurrent = GetCurrentVal100(p, sk, dvkCurrent, dvkMax);
                        int maxLowValue = GetMaxLowValue(p, sk, dvkMax);
                        DtVal100 dvLastDetected, dvLowDetected;
                        DtVal dvChanged;
                        // The cheap test on the current percent runs first, so history is read
                        // only for supplies that are low now; for example, with a threshold of 30,
                        // a current 45% is skipped at once.
                        if (dvCurrent.val100 > maxLowValue ||
                            !GetVarLogLow(pdb, p, dvkCurrent.keyUsed, maxLowValue, out dvLastDetected, out dvLowDetected, dvkCurrent, dvkMax, sk, out dvChanged))
                        {
                            continue;
                        }
                        // The low start must lie within the window; for example, with the default
                        // start seven days back, a supply that went low ten days ago is left out.
                        if (hf.detectedLowFrom != null && dvLowDetected.dt < hf.detectedLowFrom)
                        {
                            continue;
                        }
                        if (hf.detectedLowTo != null && hf.detectedLowTo < dvLowDetected.dt)
                        {
                            continue;
                        }

                        // For one customer setting the address is lowercased and a fixed domain
                        // suffix is removed.
                        string address = isBRAVERIA ? p.Address.ToLower().Replace(".corp.example", "") : p.Address;
                        var values = new List<string>
                        {
                            address,
                            p.Model
                        };
                        if (hf.showName)
                        {
                            values.Add(p.Name);
                        }
                        if (hf.showLocation)
                        {
                            values.Add(p.Location);
                        }
                        values.Add(StringName(sk.keyLevel));
                        if (hf.showCapacity)
                        {
                            values.Add(dvkMax == null ? "" : CapacityK(dvkMax.value) + " K");
                        }
                        values.Add(BarChart(bHtml, dvCurrent.val100, sk.keyLevel));
                        values.Add(dvCurrent.dt.ToString());
                        if (hf.showCurrentDetected)
                        {
                            values.Add(dvLastDetected.dt.ToString());
                        }
                        if (hf.showCurrentDays)
                        {
                            values.Add(((int)now.Subtract(dvLastDetected.dt).TotalDays).ToString());
                        }
                        values.Add(dvLowDetected.val100 + "%");
                        values.Add(dvLowDetected.dt.ToString());

                        // The catalogue is matched by model and level key only when the SKU or
                        // size column is shown.
                        Supplies.Item item = hf.showSKU || hf.showSize ? Supplies.MatchSupplyItem(p.Model, sk.keyLevel) : null;
                        if (hf.showSKU)
                        {
                            values.Add(item == null ? null : item.Code);
                        }
                        if (hf.showSize)
                        {
                            values.Add(item == null || item.SizeK == null ? null : item.SizeK + " K");
                        }
                        // In HTML, a link opens the device log from the last reading's date to the
                        // day after the current reading.
                        if (bHtml)
                        {
                            values.Add("<a href='PrintersLog.aspx?mode=single&P_ID=" + p.P_ID +
                                "&View=Oki+Toners&fromdate=" + dvLastDetected.dt.ToString("yyyy-MM-dd") +
                                "&todate=" + dvkCurrent.dt.AddDays(1).ToString("yyyy-MM-dd") +
                                "' target='_blank' >Printer Log</a>");
                        }
                        // The property columns, P_ID and the key used must match the order of the
                        // header built in GetHeader.
                        if (hf.showProperties)
                        {
                            foreach (int key in PsvConfig.ReportProperties)
                            {
                                values.Add(p.VarValQCE(key, false));
                            }
                            values.Add(p.P_ID.ToString());
                            values.Add(dvkCurrent.keyUsed.ToString());
                        }
                        yield return values;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the CSV named after the "file:" prefix of the search text and returns its
        /// addresses as a case-insensitive set; a missing file leaves the set empty, so no device
        /// is selected.
        /// </summary>
        SortedDictionary<string, bool> LoadFilterAddresses(string fileUrl)
        {
            var sdAddress = new SortedDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            TryCatch(delegate ()
            {
                // Only the file-name part is kept and combined with the data directory.
                string filename = hf.deviceSearch.Substring(fileUrl.Length);
                filename = Path.Combine(PsvConfig.DataDirectory, Path.GetFileName(filename));
                if (File.Exists(filename))
                {
                    List<List<string>> lData = ParseCSV.ParseFile(filename);
                    CsvHeader csvh = new CsvHeader(lData[0].ToArray());
                    for (int i = 1; i < lData.Count; i++)
                    {
                        string[] values = lData[i].ToArray();
                        string baddr = csvh.GetValue(values, "Address");
                        string baddrLocation = csvh.GetValue(values, "Location");
                        string baddrContactPerson = csvh.GetValue(values, "Contact Person");
                        if (!String.IsNullOrEmpty(baddr))
                        {
                            sdAddress[baddr] = true;
                            // augment printer properties by adress name
                            var p = d.GetPrinterByAddress(baddr);
                            // Rows matching a known device overwrite that printer object's
                            // Location and Name with the file's Location and Contact Person
                            // values.
                            if (p != null)
                            {
                                p.Location = baddrLocation;
                                p.Name = baddrContactPerson;
                            }
                        }
                    }
                }
                else
                {
                    w("File not found: " + filename);
                }
            });
            return sdAddress;
        }
        /// <summary>
        /// Devices from the group and text filter, keyed by address so that the result is sorted by
        /// address.
        /// </summary>
        IEnumerable<PSVPrinter> GetSelectedDevices_old()
        {
            var sd = new SortedDictionary<string, PSVPrinter>();
            foreach (PSVPrinter p in d.FilterActivePrinters(hf.groupP_ID, hf.deviceSearch))
            {
                sd[p.Address] = p;
            }
            return sd.Values;
        }

        /// <summary>
        /// Selects the devices to report: a search text starting with "file:" (any case) switches
        /// from text matching to the address list in that file, and devices flagged as duplicates
        /// by PrintersSnInfo are skipped.
        /// </summary>
        IEnumerable<PSVPrinter> GetSelectedDevices()
        {
            string fileUrl = "file:";
            bool filterByStatus =
                !string.IsNullOrEmpty(hf.deviceSearch) && hf.deviceSearch.StartsWith(fileUrl, StringComparison.InvariantCultureIgnoreCase);

            string deviceSearch = filterByStatus ? null : hf.deviceSearch;
            var sdAddress = filterByStatus ? LoadFilterAddresses(fileUrl) : null;

            var sd = new SortedDictionary<string, PSVPrinter>();
            bool isBRAVERIA = PsvConfig.Customer == "BRAVERIA";
            var psi = new PrintersSnInfo(d);

            foreach (PSVPrinter p in d.FilterActivePrinters(hf.groupP_ID, deviceSearch))
            {
                if (psi.IsDuplicate(p.P_ID))
                {
                    continue;
                }
                if (filterByStatus && !sdAddress.ContainsKey(p.Address))
                {
                    continue;
                }

                // Keying by address sorts the result and keeps only the last device seen for any
                // address.
                sd[p.Address] = p;
                // For one customer setting with the search text ".st.", the Location is rebuilt
                // from the address.
                if (isBRAVERIA && hf.deviceSearch == ".st.")
                {
                    AdjustBraveriaStoreLocation(p);
                }
            }
            return sd.Values;
        }

        /// <summary>
        /// Sets Location to the text between ".st" and the next dot in the address; for example,
        /// "a.st123.b" gives "123", and the method returns unchanged when ".st" is missing, at
        /// position 0, or has no following dot.
        /// </summary>
        private static void AdjustBraveriaStoreLocation(PSVPrinter p)
        {
            int ifst = p.Address.IndexOf(".st");
            if (ifst <= 0) return;
            ifst += 3;
            int ifend = p.Address.IndexOf(".", ifst);
            if (ifend <= ifst)
            {
                return;
            }
            p.Location = p.Address.Substring(ifst, ifend - ifst);
        }


        /// <summary>
        /// Turns the non-null thresholds into supply keys; the black-only option narrows toner and
        /// drum only, while belt and fuser always use all their keys.
        /// </summary>
        List<SupplyKeys> GetSelectedKeys()
        {
            var keys = new List<SupplyKeys>();
            if (hf.lowToner != null)
            {
                AddKeys(keys, PSVPrinter.arrKeyToner, PSVPrinter.arrTonerSize, true, hf.lowToner.Value, hf.blackOnly);
            }
            if (hf.lowDrum != null)
            {
                AddKeys(keys, PSVPrinter.arrKeyDrum, PSVPrinter.arrDrumLimits, false, hf.lowDrum.Value, hf.blackOnly);
            }
            if (hf.lowBelt != null)
            {
                AddKeys(keys, PSVPrinter.arrKeyBelt, PSVPrinter.arrBeltLimits, false, hf.lowBelt.Value, false);
            }
            if (hf.lowFuser != null)
            {
                AddKeys(keys, PSVPrinter.arrKeyFuser, PSVPrinter.arrFuserLimits, false, hf.lowFuser.Value, false);
            }
            return keys;
        }

        /// <summary>
        /// Same key selection with a threshold of 100, so every reading counts as low for the
        /// chosen families.
        /// </summary>
        public static List<SupplyKeys> GetKeys(bool toner, bool drum, bool belt, bool fuser)
        {
            var keys = new List<SupplyKeys>();
            if (toner)
            {
                AddKeys(keys, PSVPrinter.arrKeyToner, PSVPrinter.arrTonerSize, true, 100, false);
            }
            if (drum)
            {
                AddKeys(keys, PSVPrinter.arrKeyDrum, PSVPrinter.arrDrumLimits, false, 100, false);
            }
            if (belt)
            {
                AddKeys(keys, PSVPrinter.arrKeyBelt, PSVPrinter.arrBeltLimits, false, 100, false);
            }
            if (fuser)
            {
                AddKeys(keys, PSVPrinter.arrKeyFuser, PSVPrinter.arrFuserLimits, false, 100, false);
            }
            return keys;
        }

        /// <summary>
        /// Adds one SupplyKeys per entry of the parallel keysLevel and keysMax arrays, or just the
        /// entry at index 3 when blackOnly is set; keysMax must be at least as long as keysLevel.
        /// </summary>
        private static void AddKeys(List<SupplyKeys> keys, int[] keysLevel, int[] keysMax, bool isToner, int maxLowValue, bool blackOnly)
        {
            if (blackOnly)
            {
                keys.Add(new SupplyKeys
                {
                    keyLevel = keysLevel[3],
                    keyMax = keysMax[3],
                    isToner = isToner,
                    maxLowValue = maxLowValue,
                    supplyType = PSVPrinter.SupplyColorType(keysLevel[3])
                });
                return;
            }
            for (int i = 0; i < keysLevel.Length; i++)
            {
                keys.Add(new SupplyKeys
                {
                    keyLevel = keysLevel[i],
                    keyMax = keysMax[i],
                    isToner = isToner,
                    maxLowValue = maxLowValue,
                    supplyType = PSVPrinter.SupplyColorType(keysLevel[i])
                });
            }
        }

        /// <summary>
        /// Column names for EnumSupplies, in the same order and with the same conditions as its
        /// rows.
        /// </summary>
        List<string> GetHeader(bool bHtml)
        {
            List<string> values = new List<string>
            {
                "Device Address",
                "Model Name"
            };
            if (hf.showName)
            {
                values.Add("Device Name");
            }
            if (hf.showLocation)
            {
                values.Add("Device Location");
            }
            values.Add("Supply Type");
            if (hf.showCapacity)
            {
                values.Add("Current Capacity");
            }
            values.Add("Current Value");
            values.Add("Current Recorded");

            if (hf.showCurrentDetected)
            {
                values.Add("Current Detected");
            }
            if (hf.showCurrentDays)
            {
                values.Add("Current Days");
            }
            values.Add("Low Value");
            values.Add("Low Detected");
            if (hf.showSKU)
            {
                values.Add("Replace SKU");
            }
            if (hf.showSize)
            {
                values.Add("Replace Capacity");
            }
            if (bHtml)
            {
                values.Add("Log");
            }
            if (hf.showProperties)
            {
                foreach (int key in PsvConfig.ReportProperties)
                {
                    string name = StringName(key);
                    values.Add(name);
                }
                values.Add("P_ID");
                values.Add("Key");
            }
            // In HTML, spaces become line breaks so that long names stack in narrow columns, for
            // example "Low Detected" becomes two lines.
            if (bHtml)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    values[i] = values[i].Replace(" ", "<br>");
                }
            }
            return values;
        }

        /// <summary>
        /// In HTML the percent is followed by a bar whose width in pixels equals the percent, so 35
        /// gives a 35-pixel image colored for the key.
        /// </summary>
        string BarChart(bool bHtml, int value, int key)
        {
            if (!bHtml)
            {
                return value + "%";
            }
            string pic = "<img src='img/dot_" + PSVPrinter.SupplyColor(key) + ".gif' width='" + value + "' height='10'>";
            return value + "% " + pic;
        }
        /// <summary>
        /// Chooses the threshold for one device and supply: an entry in the supplies-low list that
        /// matches address, model, type and capacity wins, then a fixed 30 for toner at letter-zip
        /// stores under one customer setting, and otherwise the form's value.
        /// </summary>
        int GetMaxLowValue(PSVPrinter p, SupplyKeys sk, DtValKey dvkMax)
        {
            if (dvkMax == null)
            {
                return sk.maxLowValue;
            }
            // Without a capacity there is nothing to match the list against, which is why a null
            // maximum returns the form threshold earlier.
            var item = SuppliesLow.GetMatch(p.Address, p.Model, sk.supplyType, dvkMax.value);
            if (item != null)
            {
                TraceUtil.InstanceLogTrace("LowSupplies Starter Toner: " + p.Address + " | " + p.Model + " | " + sk.supplyType + " | " + dvkMax.value + " | " + item.percentLow);
                return item.percentLow;
            }

            if (PsvConfig.Customer == "DM" && sk.isToner)
            {
                if (IsDmCanadaStore(p.Address))
                {
                    TraceUtil.InstanceLogTrace("LowSupplies Canada Store: " + p.Address + " | " + p.Model);
                    return 30;
                }
            }
            return sk.maxLowValue;
        }
        /// <summary>
        /// Runs a saved schedule: loads and type-checks it, resolves the recipients' addresses,
        /// emails the report, then stores the window end as the schedule's completed time.
        /// </summary>
        private void ProcessScheduled(int sc_id)
        {
            TraceUtil.LogMessage("Processing Scheduled SuppliesLevels Report, SC_ID=" + sc_id);

            var sd = OBTAVEL.Common.Database.Schedule.ReadById(pdbx, sc_id);
            if (sd == null)
            {
                w("Error: Schedule not found.");
                return;
            }
            if (sd.type != 4731)
            {
                w("Error: Wrong schedule type.");
                return;
            }
            // Sets the window from the previous completed time up to now.
            hf.ReadScheduleData(sd);

            if (sd.emailTo == null)
            {
                w("Error: users not selected for sending emails");
                return;
            }
            var emails = Email.GetEmailsOfUsers(sd.emailTo.Value, pdbx);
            if (emails == null || emails.Count == 0)
            {
                w("Error: emails of users are missing");
                return;
            }
            bool allEmailsValid;
            var emailList = ValidateEmails(emails, out allEmailsValid);

            if (!allEmailsValid)
            {
                w("Warning: not all email addresses are valid.\r\n");
            }
            // Only the addresses that passed validation are joined as recipients.
            hf.emailTo = String.Join(",", emailList);

            wTag("p", "Scheduled report for interval From: " + hf.detectedLowFrom + " To: " + hf.detectedLowTo);
            SendReportByEmail(false);

            // Saving detectedLowTo makes the next run start exactly where this one ended.
            OBTAVEL.Common.Database.Schedule.Update_CompletedTo(pdbx, sc_id, hf.detectedLowTo.Value);


            TraceUtil.LogMessage("Completed Scheduled SuppliesLevels Report, SC_ID=" + sc_id);
            wTag("p", "Done.");
        }
        /// <summary>
        /// Returns a CSV download for a saved schedule's settings with a start given in dtFrom, and
        /// keeps a copy in the supplies-log folder, replacing any earlier file of the same name.
        /// </summary>
        private void ProcessTemplate(int sc_id)
        {
            var sd = OBTAVEL.Common.Database.Schedule.ReadById(pdbx, sc_id);
            if (sd == null)
            {
                w("Error: Template not found.");
                return;
            }
            if (sd.type != 4731)
            {
                w("Error: Wrong schedule type.");
                return;
            }
            hf.ReadScheduleData(sd);

            string dtFrom = q("dtFrom");
            DateTime dt;
            if (String.IsNullOrEmpty(dtFrom) || !DateTime.TryParse(dtFrom, out dt))
            {
                w("<p>Error DateTime From");
                return;
            }
            hf.detectedLowFrom = dt;
            string csv = MakeCSVReport(EnumSupplies(false));
            Response.ContentType = "text/csv";
            // Asterisks are removed and spaces and slashes replaced so that the description is
            // usable in a file name.
            string description = sd.description.Replace("*", "").Replace(" ", "_").Replace("/", "_").Replace("\\", "_");
            string filename = PsvConfig.Customer + "_" + description +
                    "Supplies_" + dt.ToString("yyyy-MM-dd") + "-to-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
            Response.AddHeader("Content-Disposition", "attachment; filename=" + filename);
            Response.Write(csv);

            string logFile = SuppliesLogs.FolderPath + "\\" + filename;
            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }
            File.WriteAllText(logFile, csv);
        }
        /// <summary>
        /// How far the requested end may be past the cache's end, in minutes, before the cache is
        /// reloaded.
        /// </summary>
        private static int minutesReloadCache = 60;
        /// <summary>
        /// Makes sure the shared cache covers the requested range, by default the last year up to
        /// now, waiting first if another request is loading it.
        /// </summary>
        private void LoadCache(bool showProgress)
        {
            if (VarLogCache.isLoading)
            {
                WaitCacheLoading(showProgress);
            }

            string cacheFromDateStr = q("cacheFromDate");
            string cacheToDateStr = q("cacheToDate");

            DateTime dtFrom = !String.IsNullOrEmpty(cacheFromDateStr) ? DateTime.Parse(cacheFromDateStr) : DateTime.Now.AddYears(-1);
            DateTime dtTo = !String.IsNullOrEmpty(cacheToDateStr) ? DateTime.Parse(cacheToDateStr) : DateTime.Now;
            // The cache is reused when it is not empty, starts no later than requested, and ends
            // at most 60 minutes before the requested end; for example, with a cache ending at
            // 10:00, a request at 10:45 reuses it and one at 11:30 reloads it.
            if (!VarLogCache.IsEmpty && dtFrom >= VarLogCache.dtFrom && dtTo.Subtract(VarLogCache.dtTo).TotalMinutes <= minutesReloadCache)
            {
                return;
            }
            VarLogCache.ClearCache();
            if (showProgress) wf("<p>Loading supplies logs to cache, from: " + dtFrom);
            LoadVarLogToCache(dtFrom, dtTo, showProgress);
        }

        /// <summary>
        /// Polls once a second for up to 600 seconds while another load runs, and throws if the
        /// client leaves or the load is still running at the end.
        /// </summary>
        void WaitCacheLoading(bool showProgress)
        {
            for (int i = 0; VarLogCache.isLoading && i < 600; i++)
            {
                Thread.Sleep(1000);
                if (showProgress) wf(".");
                if (!Response.IsClientConnected)
                {
                    throw new ApplicationException("client disconnected");
                }
            }
            if (VarLogCache.isLoading)
            {
                throw new ApplicationException("cache is being loaded in other window");
            }
        }

        /// <summary>
        /// Loads every supply-related VarLog row in the range into the shared cache with the page's
        /// database connection; on any error the cache is cleared and the error is rethrown, and
        /// the loading flag is always reset.
        /// </summary>
        void LoadVarLogToCache(DateTime dtFrom, DateTime dtTo, bool bwProgress)
        {
            try
            {
                VarLogCache.isLoading = true;
                var dtStart = DateTime.Now;
                string sqlKeys = null;
                // The keys are joined into a comma list for the IN clause, including each level
                // and capacity key with its data-dictionary sub-variables.
                foreach (int key in GetSuppliesKeysAndSubkeys())
                {
                    sqlKeys = sqlKeys + (sqlKeys == null ? null : ",") + key;
                }


                int count = 0, countInt = 0;
                bool logTrue = true;

                long memStart = GC.GetTotalMemory(true);

                pdbx.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Key").In.LP.AddSql(sqlKeys).RP.And.Fld("DateTime").GE.Val(dtFrom).And.Fld("DateTime").LT.Val(dtTo).GetReader();

                if (VarLogCache.isLoading)
                {
                    VarLogCache.InitCache();
                }
                while (pdbx.Read())
                {
                    count++;
                    string val = pdbx.ReadStrN("Value");
                    int p = pdbx.ReadInt0("Printer");
                    int k = pdbx.ReadInt0("Key");
                    // Times are stored as seconds from DateTimeUtil.DT2Secs, and ReadVarLogCache
                    // converts them back with Secs2DT.
                    int t = DateTimeUtil.DT2Secs(pdbx.ReadDt("DateTime"));
                    int valInt;
                    if (logTrue && !String.IsNullOrEmpty(val) && Int32.TryParse(val, out valInt))
                    {
                        VarLogCache.AddToCache(p, k, t, valInt);
                        countInt++;
                    }
                    // Every 100,000 rows the connection is checked and progress is optionally
                    // written.
                    if (count % 100000 == 0)
                    {
                        if (!Response.IsClientConnected)
                        {
                            throw new ApplicationException("client disconnected");
                        }
                        if (bwProgress) wfCountTime(dtStart, memStart, count, countInt);

                    }
                }
                if (bwProgress)
                {
                    w("<hr>Done.");
                    wfCountTime(dtStart, memStart, count, countInt);
                }

                // The range is recorded only after a complete load, so LoadCache never treats a
                // partial cache as covering it.
                VarLogCache.dtFrom = dtFrom;
                VarLogCache.dtTo = dtTo;

            }
            catch
            {
                VarLogCache.ClearCache();
                throw;
            }
            finally
            {
                VarLogCache.isLoading = false;
            }

        }

        /// <summary>
        /// Starts a background load of the cache from a fixed start to now, unless a load is
        /// already running.
        /// </summary>
        void StartLoadingCache()
        {
            if (VarLogCache.isLoading)
            {
                w("Already Loading.");
                return;
            }

            VarLogCache.dtFrom = new DateTime(2013, 6, 1);
            VarLogCache.dtTo = DateTime.Now;
            var bg = new Thread(LoadCacheThread);
            bg.IsBackground = true;
            bg.Start();

        }
        /// <summary>
        /// Starts a background load when the cache is empty and reports its state; the progress
        /// percent compares the rows loaded so far with the row count of the last full load.
        /// </summary>
        void GetCacheInfo()
        {
            if (VarLogCache.IsEmpty)
            {
                StartLoadingCache();
            }

            // For example, 50,000 rows loaded against a last count of 200,000 shows "Completed:
            // 25%".
            w(VarLogCache.IsEmpty ? "Cache is empty."
                : (VarLogCache.isLoading
                ? "Cache is loading. " + (VarLogCache.lastCount == 0 ? null : "Completed: " + (100 * VarLogCache.countAll / VarLogCache.lastCount) + "% ")
                    + " Records: " + VarLogCache.countAll + " Time: " + TimeSpanString(DateTime.Now.Subtract(VarLogCache.dtStart))
                : "Cache is ready."));
        }

        /// <summary>
        /// Uses total hours so that spans over a day keep counting; 26 hours 5 minutes gives
        /// "26:05:00".
        /// </summary>
        string TimeSpanString(TimeSpan ts)
        {
            return String.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }
        /// <summary>
        /// Background version of the cache load; it opens its own database connection because it
        /// runs apart from the request, and it logs errors and clears the cache instead of
        /// throwing.
        /// </summary>
        void LoadCacheThread()
        {
            try
            {
                VarLogCache.isLoading = true;
                VarLogCache.dtStart = DateTime.Now;
                string sqlKeys = null;
                foreach (int key in GetSuppliesKeysAndSubkeys())
                {
                    sqlKeys = sqlKeys + (sqlKeys == null ? null : ",") + key;
                }
                bool logTrue = true;
                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    pdb.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Key").In.LP.AddSql(sqlKeys).RP.And.Fld("DateTime").GE.Val(VarLogCache.dtFrom).And.Fld("DateTime").LT.Val(VarLogCache.dtTo).GetReader();

                    if (VarLogCache.isLoading)
                    {
                        VarLogCache.InitCache();
                    }
                    while (pdb.Read())
                    {
                        VarLogCache.countAll++;
                        string val = pdb.ReadStrN("Value");
                        int p = pdb.ReadInt0("Printer");
                        int k = pdb.ReadInt0("Key");
                        int t = DateTimeUtil.DT2Secs(pdb.ReadDt("DateTime"));
                        int valInt;
                        if (logTrue && !String.IsNullOrEmpty(val) && Int32.TryParse(val, out valInt))
                        {
                            VarLogCache.AddToCache(p, k, t, valInt);
                            VarLogCache.countInt++;
                        }
                    }
                }
                // Records the number of rows for the progress percent of the next load.
                VarLogCache.SetLastCount();
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                VarLogCache.ClearCache();
            }
            finally
            {
                VarLogCache.isLoading = false;
            }
        }

        /// <summary>
        /// Every supply family with a threshold of 100; used to decide which keys the cache holds.
        /// </summary>
        public static List<SupplyKeys> GetSuppliesKeys()
        {
            var keys = new List<SupplyKeys>();
            AddKeys(keys, PSVPrinter.arrKeyToner, PSVPrinter.arrTonerSize, true, 100, false);
            AddKeys(keys, PSVPrinter.arrKeyDrum, PSVPrinter.arrDrumLimits, false, 100, false);
            AddKeys(keys, PSVPrinter.arrKeyBelt, PSVPrinter.arrBeltLimits, false, 100, false);
            AddKeys(keys, PSVPrinter.arrKeyFuser, PSVPrinter.arrFuserLimits, false, 100, false);

            return keys;
        }
        private List<int> GetSuppliesKeysAndSubkeys()
        {
            var keys = new List<int>();
            foreach (var supplyKeys in GetSuppliesKeys())
            {
                AddKeySubkeys(keys, supplyKeys.keyLevel);
                AddKeySubkeys(keys, supplyKeys.keyMax);
            }
            return keys;
        }

        /// <summary>
        /// Adds the key followed by any sub-variables listed for it in the data dictionary;
        /// duplicates are not removed.
        /// </summary>
        private static void AddKeySubkeys(List<int> lKeys, int key)
        {
            lKeys.Add(key);
            var ke = PsvConfig.datadict.GetKey(key);
            if (ke != null && ke.alSubVars != null)
            {
                foreach (KeyElement kySub in ke.alSubVars)
                {
                    lKeys.Add(kySub.iKey);
                }
            }
        }


        /// <summary>
        /// Prints the row count, elapsed time and memory growth since memStart;
        /// GetTotalMemory(true) forces a collection first, so the figure reflects live objects.
        /// </summary>
        void wfCountTime(DateTime dtStart, long memStart, int countAll, int countInt)
        {
            long memNow = GC.GetTotalMemory(true);
            wf("<li>count: " + countAll + " time: " + DateTime.Now.Subtract(dtStart) + " mem: " + (memNow - memStart));
        }
        void wCacheInfo()
        {
            w("<p>VarLogCache " + (VarLogCache.IsEmpty ? " is empty " : " from: " + VarLogCache.dtFrom + " to: " + VarLogCache.dtTo +
                " countPK: " + VarLogCache.countPK +
                " countTV: " + VarLogCache.countTV));
        }

        /// <summary>
        /// Shows and saves the editable supplies-low list that GetMaxLowValue consults; it returns
        /// true when it has rendered the editor, so Page_Load stops there.
        /// </summary>
        bool wSuppliesLow()
        {
            string csv = null;
            if (bq("cmdBack"))
            {
                return false;
            }
            if (bq("cmdSave"))
            {
                csv = q("csvText");
                try
                {
                    // The text is parsed before saving, so a parse error leaves the stored list
                    // unchanged and shows the message, while the text area keeps the submitted
                    // text for correction.
                    SuppliesLow.ParseCsvToItems(csv);
                    SuppliesLow.SaveCsv(csv);
                    w("<p>Saved. " + DateTime.Now + "</p>");
                }
                catch (System.Exception ex)
                {
                    w("<p style='color:red'>Error: " + ex.Message + "</p>");
                }
            }
            else
            {

                csv = SuppliesLow.ReadCsv();
            }

            w("<h3>Supplies Low Levels</h3>");
            w("<form action='SuppliesLevels.aspx' method='post'>");
            w("<input type='hidden' name='action' value='supplieslow'>");
            w("<textarea name='csvText' cols='80' rows='10'>" + csv + "</textarea>");
            w("<p><input type='submit' name='cmdBack' value='Back'>");
            w(" &nbsp; &nbsp; <input type='submit' name='cmdSave' value='Save'>");
            w("</form>");
            return true;
        }
        static string btnShowAllValues = "btnShowAllValues";

        /// <summary>
        /// Lists current levels for every selected device and supply, low or not, in the chosen
        /// format.
        /// </summary>
        void ShowCurrentValues()
        {
            if (hf.format == "csv")
            {
                ShowCSVReport(EnumCurrentValues(), "AllSupplies");
                return;
            }
            if (hf.format == "xml")
            {
                ShowXmlReport(EnumCurrentValues(), "AllSupplies");
                return;
            }
            wTag("h3", "All Current Supplies Values: " + DateTimeUtil.DateTimeStr(DateTime.Now));
            ShowHtmlTable(EnumCurrentValues(), true, 30);
        }
        /// <summary>
        /// Yields a header and one row per device and selected supply with a readable level;
        /// without a capacity the percent column shows the raw level and the size and pages columns
        /// are null.
        /// </summary>
        public IEnumerable<List<string>> EnumCurrentValues()
        {
            var lSupplyKeys = GetSelectedKeys();
            List<string> xnames = new List<string>();

            xnames.Add("Address");
            xnames.Add("Model");
            xnames.Add("Supply Type");
            xnames.Add("Supply Size");
            xnames.Add("Percent Left");
            xnames.Add("Pages Left");

            yield return xnames;
            foreach (PSVPrinter p in GetSelectedDevices())
            {
                foreach (SupplyKeys sk in lSupplyKeys)
                {
                    DtValKey dvkLevel = GetCurrentValue(p, sk.keyLevel);
                    if (dvkLevel == null)
                    {
                        continue;
                    }
                    DtValKey dvkMax = GetCurrentValue(p, sk.keyMax);
                    DtVal100 dv100 = dvkMax == null ? null : GetCurrentVal100(p, sk, dvkLevel, dvkMax);

                    List<string> values = new List<string>();
                    values.Add(p.Address);
                    values.Add(p.Model);
                    values.Add(sk.supplyType);
                    values.Add(dvkMax == null ? null : dvkMax.value.ToString());
                    values.Add(dv100 == null ? dvkLevel.value.ToString() : dv100.val100.ToString());
                    // Pages left is the capacity times the percent divided by 100 in integer
                    // arithmetic; for example, a capacity of 10000 at 35% gives 3500.
                    values.Add(dv100 == null || dvkMax == null ? null : (dvkMax.value * dv100.val100 / 100).ToString());
                    yield return values;
                }
            }
        }
        /// <summary>
        /// Toner keys and devices supported by PrinterMib already report percents; other supplies
        /// are converted from value and capacity, so dvkMax must not be null in that case.
        /// </summary>
        public static DtVal100 GetCurrentVal100(PSVPrinter p, SupplyKeys sk, DtValKey dvkCurrent, DtValKey dvkMax)
        {
            return new DtVal100
            {
                dt = dvkCurrent.dt,
                val100 = sk.isToner || PrinterMib.IsSupported(p) ? dvkCurrent.value : PSVPrinter.ValAndMaxToPercent(dvkCurrent.value, dvkMax.value)
            };

        }

        /// <summary>
        /// Rounds a capacity to hundreds and shows it in thousands with one decimal: 12345 gives
        /// 12.3 and 2951 gives 3.0, since 49 is added before the integer division.
        /// </summary>
        private float CapacityK(int value)
        {
            return ((value + 49) / 100 / 10f);
        }
    }
}
