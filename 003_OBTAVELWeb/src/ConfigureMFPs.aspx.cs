/*
 * Renders a web page that reads, edits and pushes scan profiles on supported multifunction
 * printers, and stores per-device or per-group profile templates in the database. Each request
 * runs Page_Load, which calls ProcessActions. ProcessActions reads the posted buttons and the
 * view, source and record fields, gets profile data, runs at most one action, and then renders a
 * list or an edit form. Profile data is held as MJLdata records keyed by a zero-based two-digit
 * id. It comes from a device as CSV, is cached in session per printer id, or is merged from
 * database templates found by walking from a printer up through its parent groups. The field
 * layout, defaults, conditional fields and supported models all come from one XML form file,
 * loaded once and cached statically by ModelxMFP.
 */
namespace OBTAVEL.Web {
using OBTAVEL.Common;
using OBTAVEL.Common.Data;
using PSVCore;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;

    public partial class ConfigureMFPs : PageBase4 {
        /// <summary>
        /// Target of the page's own form post and links, so every action comes back to this page.
        /// </summary>
        const string aspx = "ConfigureMFPs.aspx";
        /// <summary>
        /// Used as the name of the XML form file, the session key of the device cache and the
        /// variable-key group that holds templates.
        /// </summary>
        const string appName = "ScanProfiles";

        /// <summary>
        /// The Edit Attributes button redirects before any header is written, so the redirect
        /// happens before the page writes any output of its own.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e) {
            TryCatch(delegate {
                if (bq("actionEditAttributes")) {
                    Response.Redirect("Attr.aspx?mode=edit&p_id=" + q("p_id"));
                    return;
                }
                ShowPageHeader(AppFunctions.ConfigureMfps);
                ProcessActions();
            });
        }

        void ProcessActions() {
            // The view defaults to views[0], "Simple"; the Advanced view shows every field of the
            // form.
            string view = q("view", views[0]);
            // The form posts the record id either as RecordID, which is already zero-based (edit
            // links), or as _RecordID, the one-based id shown in the form, which is converted
            // back; "05" becomes "04".
            string recordId = q("RecordID");
            if (string.IsNullOrEmpty(recordId)) {
                recordId = Id2RecordId(q("_RecordID"));
            }

            string action = ReadAction();

            XmlDocument xdForm = ModelxMFP.GetXml(appName);
            List<XmlElement> lxe = ModelxMFP.Form.GetViewFields(xdForm, view);

            // The source decides where md is read from: "device" reads the session cache and
            // "template" reads merged database templates. The Show Templates and Get buttons
            // override the posted hidden value.
            string source = q("source", "device");
            if (bq("actionShowTemplates"))
                source = "template";
            else if (bq("actionGet")) source = "device";

            bDebug = q("debug") == "true";

            w("<form action='" + aspx + "' method='post'>");
            w("<p><font size=+1>Manage: Scan Profiles</font>");

            wSubmit("actionIntro", "Intro", "Instructions for using this tool");
            w("<p>");
            if (bDebug)
                w("<input type=hidden name=debug value=true>");
            w("<input type=hidden name=source value='" + HttpUtility.HtmlAttributeEncode(source) + "'>");
            w("Device: ");
            // The printer picker only offers groups and devices whose model appears in the form's
            // Models list. It returns null when nothing is selected, which leads to the intro.
            OBTAVELPrinter pg = Wutil.wSelectPrinter(d, "p_id", delegate(OBTAVELPrinter p) {
                return IsSupported(p);
            });

            wSubmit("actionGet", "Get from Device(s)", "Get current Scan Profiles from selected devices");
            wSubmit("actionShowTemplates", "Show Templates", "View matching templates from database for selected devices");
            wSubmit("actionSetFromTemplates", "Set with Templates", "Apply matching templates from database to selected devices");
            wSubmit("actionEditAttributes", "Edit Attributes", "Edit Attributes in database for selected device");
            wSubmit("actionShowState", "Show State", "Result of latest [Set with Templates] for selected devices");
            wSubmit("actionShowLog", "Show Log", "Log of [Set with Templates] for selected devices");
            

            if (pg != null) {
                w("<p>View: ");
                wSelect("view", view, views);
                wSubmit("actionAdd", "Add");

                if (pg.IsDevice) {
                    wSubmit("actionList", "List");
                    // Edit is only offered once a record is chosen or an add is under way.
                    if (!string.IsNullOrEmpty(recordId) || action == "add")
                        wSubmit("actionEdit", "Edit");
                }

                // Only a single device can have cached device data. A group with source "device",
                // or any other source value, leaves md null until an action fills it.
                MJLdata md =
                    source == "device" && pg.IsDevice ? GetSessionCache(pg.P_ID) :
                    source == "template" ? ReadAllTemplatesFromDb(xdForm, pg) : null;


                // For a group, Get does not fill md. Instead it lists each compatible, responding
                // member device in turn.
                if (pg != null && action == "get")
                    if (pg.IsDevice) {
                        md = GetDataFromDevice(pg);
                        if (md != null)
                            action = "list";
                    } else {
                        ShowDevicesInGroup(pg, lxe, view);
                    }
                else if (action == "delete") {
                    // A numeric id is rewritten without leading zeros before the lookup, so "05"
                    // becomes "5".
                    int iTest = 0;
                    if (int.TryParse(recordId, out iTest))
                        recordId = iTest.ToString();

                    DeleteRecord(md, pg, recordId);
                    // After any change to the device, its profiles are read again. This refreshes
                    // the session cache, and the page then shows the list.
                    md = GetDataFromDevice(pg);
                    action = "list";
                } else if (bq("actionSaveToDevice")) {
                    SetDevice(xdForm, pg, md, action, recordId);
                    md = GetDataFromDevice(pg);
                    action = "list";
                } else if (bq("actionShowTemplates")) {
                    ShowTemplates(xdForm, lxe, pg, view);
                } else if (bq("actionSaveTemplate")) {
                    SaveTemplate(xdForm, pg, recordId);
                } else if (bq("actionDeleteTemplate")) {
                    DeleteTemplate(pg, recordId);
                } else if (bq("actionSetFromTemplates")) {
                    SetDevicesWithTemplates(xdForm, pg, lxe, view);
                } else if (bq("actionShowLog")) {
                    ShowLog(pg);
                } else if (bq("actionShowState")) {
                    ShowState(pg);
                } else if (bq("actionIntro")) {
                    ShowIntro();
                }

                // The action may have been changed above, for example from "get" to "list", so
                // this render step sees the result of the action branch.
                if (action == "list") {
                    wTag("h3", "Scan Profiles from Device " + pg.Title);
                    wList(lxe, md, pg, view, source);
                } else if (action == "edit" || action == "add") {
                    wForm(pg, lxe, md, action, recordId, source);
                }

            } else {
                ShowIntro();

            }
            w("</form>");
        }

        void ShowIntro() {
            w(ModelxFiles.GetAppFile("ConfigureMFPs", appName, "htm"));
            var scSupportedModels = ModelxMFP.GetModelX(appName).sdSupportedModels.Keys;
            w("<hr>Supported Models: " + scSupportedModels.Join(", "));
        }

        string[] views = new string[] { "Simple", "Advanced" };


        /// <summary>
        /// Buttons are checked in a fixed order: Edit, Get, List, Add, Delete. If none is pressed,
        /// the action query value is used; the edit links in the list carry action=edit.
        /// </summary>
        String ReadAction() {
            return bq("actionEdit") ? "edit" : bq("actionGet") ? "get" : bq("actionList") ? "list" : bq("actionAdd") ? "add" : bq("actionDelete") ? "delete" : q("action");
        }

        /// <summary>
        /// Each device is fetched inside its own TryCatch, so one failing device does not stop the
        /// loop. A client disconnect throws out of the whole loop.
        /// </summary>
        void ShowDevicesInGroup(OBTAVELPrinter pg, List<XmlElement> lxe, string view) {
            DateTime dt = DateTime.Now;
            int count = 0;
            int countResponded = 0;
            ObtavelCoreBase.NoArgDelegate testShowStatus = null;
            foreach (OBTAVELPrinter p in EnumCompatibleRespondingDevices(pg)) {
                if (!Response.IsClientConnected)
                    throw new ApplicationException("Client disconnected");

                wTag("h3", "Scan Profiles in Device " + p.Title);
                count++;

                testShowStatus = delegate() {
                    MJLdata md = GetDataFromDevice(p);
                    if (md != null) {
                        wList(lxe, md, p, view, "device");
                        countResponded++;
                    }
                };

                TryCatch(testShowStatus);
            }
            w("<hr>Done. Total Devices: " + count + " Time: " + DateTimeUtil.ElapesedTime(dt));
        }
        /// <summary>
        /// Writes a plain select whose option values are the option texts, and marks the one equal
        /// to value as selected.
        /// </summary>
        void wSelect(string name, string value, string[] options) {
            w("<select name=" + name + ">");
            foreach (string v in options)
                w("<option value='" + v + "'" + (value == v ? " selected" : "") + ">" + v + "</option>");
            w("</select>");
        }

        /// <summary>
        /// Groups always pass so that they can be browsed. Devices pass only if their model is a
        /// key of the supported-model set loaded from the form file.
        /// </summary>
        bool IsSupported(OBTAVELPrinter p) {
            return p.IsGroup || ModelxMFP.GetModelX(appName).sdSupportedModels.ContainsKey(p.Model);
        }

        /// <summary>
        /// Converts a zero-based stored id to the one-based id shown to users: "04" gives "05".
        /// Null or empty is returned unchanged, and anything outside 0 to 98 throws.
        /// </summary>
        string RecordId2Id(string sRecordId) {
            if (string.IsNullOrEmpty(sRecordId))
                return sRecordId;

            int i;
            if (!int.TryParse(sRecordId, out i) || i < 0 || i > 98)
                throw new ApplicationException("Number expected 00-98");

            return (i + 1).ToString("D2");
        }

        /// <summary>
        /// Inverse of RecordId2Id: the one-based "05" gives the zero-based "04". It accepts 1 to
        /// 99, returns null or empty unchanged, and throws on anything else.
        /// </summary>
        string Id2RecordId(string sId) {
            if (string.IsNullOrEmpty(sId))
                return sId;

            int i;
            if (!int.TryParse(sId, out i) || i < 1 || i > 99)
                throw new ApplicationException("Number expected 01-99");

            return (i - 1).ToString("D2");
        }

        /// <summary>
        /// The header writes one cell per field except Password. Rows write the id link first and
        /// then skip RecordID and Password, so a RecordID header cell sits above the link column.
        /// </summary>
        void wList(List<XmlElement> lxe, MJLdata md, OBTAVELPrinter p, string view, string source) {
            wTable();
            wtr("#f0f0f0");
            if (source == "template")
                wtd("Template From");
            foreach (XmlElement xe in lxe) {
                string name = xe.GetA("Title");
                if (string.IsNullOrEmpty(name))
                    name = xe.GetA("Name");
                if (name != "Password")
                    wtd(name);
            }

            foreach (KeyValuePair<string, MJLdata.Record> pair in md.id2record) {
                string id = pair.Key;
                // Records with an empty id are skipped; the device CSV can yield such rows.
                if (string.IsNullOrEmpty(id))
                    continue;

                MJLdata.Record r = pair.Value;
                Dictionary<string, string> nv = r.name2value;

                // Labels a record's origin: "Device" when it was read from hardware, "This Device"
                // for a template stored on the same device, or otherwise the title of the group it
                // came from.
                string sFrom = r.pFrom == null ? "Device" : r.pFrom.P_ID == p.P_ID && r.pFrom.IsDevice ? "This Device" : r.pFrom.Title;
                // The edit link uses the printer that holds the template, so editing a group's
                // template opens that group.
                int pid = r.pFrom != null ? r.pFrom.P_ID : p.P_ID;
                wtr();
                if (source == "template")
                    wtd(sFrom);
                wtd("<a title='Edit' href='" + aspx + "?action=edit&RecordID=" + HttpUtility.UrlEncode(id) + "&p_id=" + pid + "&view=" + HttpUtility.UrlEncode(view) + "&source=" + HttpUtility.UrlEncode(source) + "'>" + RecordId2Id(id) + "</a>");
                foreach (XmlElement xe in lxe) {
                    string xname = xe.GetA("Name");
                    if (xname == "RecordID" || xname == "Password")
                        continue;

                    string v = nv.GetN(xname);
                    wtd(HttpUtility.HtmlEncode(v));
                }
                wtr_();
            }
            wtable_();
        }

        void wForm(OBTAVELPrinter p, List<XmlElement> lxe, MJLdata md, string action, string recordId, string source) {
            // Add ignores any posted id and uses one past the highest existing numeric id.
            if (action == "add")
                recordId = FindNextRecordId(md);

            if (string.IsNullOrEmpty(recordId)) {
                wbr();
                wf("Please selete the Id.");
                return;
            }

            // For add, or when md is null, no existing values are found, so the fields fall back
            // to posted values and defaults.
            Dictionary<string, string> foundValues = md != null && md.id2record.ContainsKey(recordId) ? md.id2record[recordId].name2value : null;
            Dictionary<string, string> fieldValues = GetFieldValues(lxe, foundValues, recordId);
            w("<table>");
            w("<tr><td>Source</td><td>" + HttpUtility.HtmlEncode(source) + "</td></tr>");
            foreach (XmlElement xe in lxe) {
                // Fields that depend on another field's value are hidden unless that value
                // matches, judged on the values gathered just above.
                if (!ModelxMFP.Form.CheckIfField(xe, fieldValues))
                    continue;

                string name = xe.GetA("Name");
                string title = xe.GetA("Title");
                string type = xe.GetA("Type");
                string info = xe.GetA("Info");
                if (string.IsNullOrEmpty(title))
                    title = name;
                string value = fieldValues[name];

                w("<tr><td>" + title + "</td><td>");
                if (type == "Select")
                    wSelectField(name, title, value, info, xe, fieldValues);
                else if (name == "RecordID")
                    wInputField("_RecordID", title, RecordId2Id(value), info, xe);
                else
                    wInputField(name, title, value, info, xe);
                w("");
            }
            w("");
            // Device buttons appear only for a single device, while templates can be saved on a
            // device or on a group.
            if (p.IsDevice) {
                wSubmit("actionSaveToDevice", "Apply To Device");
                if (action == "edit") wSubmit("actionDelete", "Delete From Device", 10);
            }
            wSubmit("actionSaveTemplate", "Save Database Template", 10);
            if (action == "edit") wSubmit("actionDeleteTemplate", "Delete Database Template", 10);
            w("");
            w("</table>");
        }

        void wInputField(string name, string title, string value, string info, XmlElement xeField) {
            // The Size attribute sets the input width, and MaxLen is used when Size is absent.
            string size = xeField.GetA("Size");
            if (string.IsNullOrEmpty(size))
                size = xeField.GetA("MaxLen");
            string encodedValue = HttpUtility.HtmlAttributeEncode(value);
            if (name == "Password")
                w("<input type='password' name='" + name + "' value='" + encodedValue + "'" + (string.IsNullOrEmpty(size) ? null : " size='" + size + "'") + ">" + info);
            else
                w("<input name='" + name + "' value='" + encodedValue + "'" + (string.IsNullOrEmpty(size) ? null : " size='" + size + "'") + ">" + info);
        }

        /// <summary>
        /// Option elements can carry the same IfField and IfValue condition as fields, so the
        /// options offered depend on the other field values.
        /// </summary>
        void wSelectField(string name, string title, string value, string info, XmlElement xeField, Dictionary<string, string> name2value) {
            w("<select name='" + name + "'>");
            foreach (XmlElement xeOption in xeField.SelectNodes("Option")) {
                if (!ModelxMFP.Form.CheckIfField(xeOption, name2value))
                    continue;
                string ov = xeOption.GetA("Value");
                string ot = xeOption.GetA("Title");
                if (string.IsNullOrEmpty(ot))
                    ot = ov;
                w("<option value='" + ov + "'" + (value == ov ? " selected" : "") + ">" + ot + "</option>");
            }
            w("</select>" + info);
        }

        /// <summary>
        /// Shows the merged set from the device and all its parent groups, not only templates
        /// stored directly on p.
        /// </summary>
        void ShowTemplates(XmlDocument xdForm, List<XmlElement> lxe, OBTAVELPrinter p, string view) {
            wTag("h3", "Scan Templates for " + p.Title);
            MJLdata md = ReadAllTemplatesFromDb(xdForm, p);
            wList(lxe, md, p, view, "template");
        }

        /// <summary>
        /// Reads the status value that SetDevicesWithTemplates saves per device. "OK" is shown
        /// green, any other message red, and a device never set shows orange "Not Set".
        /// </summary>
        void ShowState(OBTAVELPrinter pg) {
            wf("<h3>State of 'Set with Templates' for: " + pg.Title + "</h3>");
            SortedDictionary<string, OBTAVELPrinter> name2printer = pg.GetSortedFilderDevices(IsSupported);
            int logKey = GetStatusLogKey();
            wTable();
            foreach (OBTAVELPrinter p in name2printer.Values) {
                OBTAVELPrinter.DtValue v = p.ReadDtValue(pdbx, logKey);
                wtr();
                wtd(LinkTo(p));
                wtd(v == null ? FontColor("orange", "Not Set") : ColorValue(v.value));
                wtd(v == null ? "&nbsp" : v.dt.ToString());
            }
            wtable_();
        }
        static string LinkTo(OBTAVELPrinter p) {
            return "<a href='" + aspx + "?P_ID=" + p.P_ID + "'>" + p.Title + "</a>";
        }
        string ColorValue(string value) {
            return FontColor(value == "OK" ? "green" : "red", value);
        }
        string FontColor(string color, string text) {
            return "<font color='" + color + "'>" + text + "</font>";
        }

        /// <summary>
        /// Entries are read for all supported devices under pg. A new table starts whenever the day
        /// of the month changes between consecutive entries.
        /// </summary>
        void ShowLog(OBTAVELPrinter pg) {
            w("<h3>Log of 'Set with Templates' for: " + pg.Title + "</h3>");
            int logDay = -1;
            ObtavelDatabase db = pdbx;
            string sPrinterKeys = pg.EnumFilterDevices(IsSupported).ToCsv();
            foreach (VarLog v in VarLog.Read(db, sPrinterKeys, GetStatusLogKey().ToString())) {
                if (!Response.IsClientConnected)
                    throw new ApplicationException("Client Disconnected");

                OBTAVELPrinter pPrinter = d.GetPrinter(v.printer);
                if (logDay != v.datetime.Day) {
                    wtable_();
                    wTable();
                    logDay = v.datetime.Day;
                }
                wtr();
                wtd(v.datetime.ToString());
                wtd(LinkTo(pPrinter));
                wtd(ColorValue(v.value));
                wtr_();
            }
            wtable_();
        }

        /// <summary>
        /// An empty reply means the device did not respond, and null is returned without touching
        /// the cache. A successful read replaces the session cache entry for the printer.
        /// </summary>
        MJLdata GetDataFromDevice(OBTAVELPrinter p) {
            wf("<p>Getting data from " + p.Title + " ...");
            string r = MJL.GetScanProfiles(p.IPaddress);
            if (string.IsNullOrEmpty(r)) {
                w("<p>Not responding.");
                return null;
            }

            if (bDebug) wTag("pre", r);
            List<List<string>> lls = ParseCSV.ParseText(r);
            MJLdata md = LL2MJLdata(lls);

            SetSessionCache(p.P_ID, md);
            return md;
        }

        /// <summary>
        /// One dictionary per session, stored under appName and created on first use, maps printer
        /// id to the last data read from that device.
        /// </summary>
        Dictionary<int, MJLdata> GetSessionCache() {
            Dictionary<int, MJLdata> cache = (Dictionary<int, MJLdata>)Session[appName];
            if (cache == null) {
                cache = new Dictionary<int, MJLdata>();
                Session[appName] = cache;
            }
            return cache;
        }

        MJLdata GetSessionCache(int p_id) {
            Dictionary<int, MJLdata> cache = GetSessionCache();
            MJLdata md;
            if (!cache.TryGetValue(p_id, out md))
                return null;
            else
                return md;
        }

        /// <summary>
        /// Takes the highest key that parses as an integer and adds one. Keys "00" and "03" give
        /// "04"; no data or no keys give "00"; non-numeric keys are ignored.
        /// </summary>
        static string FindNextRecordId(MJLdata md) {
            int iNextId = -1;
            if (md != null) {
                int i;
                foreach (string s in md.id2record.Keys)
                    if (int.TryParse(s, out i) && i > iNextId)
                        iNextId = i;
            }
            iNextId++;

            return iNextId.ToString("D2");
        }

        void SetSessionCache(int p_id, MJLdata md) {
            Dictionary<int, MJLdata> cache = GetSessionCache();
            cache[p_id] = md;
        }

        MJLdata LL2MJLdata(List<List<string>> lls) {
            MJLdata md = new MJLdata();
            // Row 0 is the header of column names, so data starts at row 1. Each data row becomes
            // a record keyed by its first cell, and a repeated id keeps the later row.
            for (int rowNum = 1; rowNum < lls.Count; rowNum++) {
                string recordId = lls[rowNum][0];
                if (string.IsNullOrEmpty(recordId))
                    continue;

                Dictionary<string, string> name2value = new Dictionary<string, string>();
                // Each cell is stored under the header name of the same column.
                for (int colNum = 0; colNum < lls[rowNum].Count; colNum++)
                    name2value[lls[0][colNum]] = lls[rowNum][colNum];

                md.id2record[recordId] = new MJLdata.Record { name2value = name2value };
            }
            return md;
        }

        void SetDevice(XmlDocument xd, OBTAVELPrinter p, MJLdata md, string action, string recordId) {
            wf("<p>Setting Device ...");
            int iTest = 0;
            // Numeric ids lose their leading zeros, "05" becomes "5", before the existence check
            // decides between edit and add.
            if (int.TryParse(recordId, out iTest))
                recordId = iTest.ToString();

            if (string.IsNullOrEmpty(recordId))
                throw new ApplicationException("missing RecordID");

            bool existing = md.id2record.ContainsKey(recordId);
            // Stored device values are used as fallbacks only when the action is "save" and the
            // record exists. Otherwise, unposted fields get their defaults.
            Dictionary<string, string> foundValues =
                action == "save" && existing ? md.id2record[recordId].name2value :
                new Dictionary<string, string>();
            List<string> names;
            List<string> values;
            GetUiNameValues(xd, foundValues, out names, out values);

            if (bDebug) w("<hr>" + HttpUtility.HtmlEncode(names.Join(",")) + "<br>" + HttpUtility.HtmlEncode(values.Join(",")));

            string sNames = names.Join(",");
            // Everything is sent as one record: a comma-joined name list and a single comma-joined
            // value line in the same order.
            string[] aValues = new string[] { values.Join(",") };


            // The existence of the id in the device data chooses between updating a profile and
            // adding a new one.
            if (existing) {
                wf("<p>Updating profile in device " + p.Title + "...");
                bool success = MJL.EditScanProfiles(p.IPaddress, sNames, aValues);
                wf("<p>Done. Success: " + success);
            } else {
                wf("<p>Adding profile to device " + p.Title + "...");
                bool success = MJL.AddScanProfiles(p.IPaddress, sNames, aValues);
                wf("<p>Done. Success: " + success);
            }
        }

        /// <summary>
        /// Walks every Field of the form in document order, not just the current view. The order of
        /// names and values is therefore the order that ConvertCsv2Dict and ListFieldNames expect.
        /// </summary>
        void GetUiNameValues(XmlDocument xd, Dictionary<string, string> name2value, out List<string> names, out List<string> values) {
            names = new List<string>();
            values = new List<string>();

            foreach (XmlElement xe in xd.SelectNodes("//Field")) {
                string name = xe.GetA("Name");
                string v = q(name);

                // The RecordID value is taken from the one-based _RecordID input when RecordID
                // itself was not posted.
                if (v == null && name == "RecordID")
                    v = Id2RecordId(q("_RecordID"));
                if (v == null && name2value != null)
                    v = name2value.GetN(name);

                // A value is chosen from the first source that gives one: the posted value, then
                // the stored value, then a default. The default may depend on fields already
                // resolved earlier in the loop.
                if (v == null) v = ModelxMFP.Form.GetDefaultValue(xe, name2value);
                // A select value that is missing or not offered under the current conditions is
                // replaced by the first allowed option.
                if (xe.GetA("Type") == "Select")
                    v = ModelxMFP.Form.GetAcceptableOption(name2value, xe, v);
                // Writing the resolved value back means later fields' IfField conditions and
                // defaults see it. The dictionary must therefore not be null.
                name2value[name] = v;

                if (bDebug)
                    w("<li>" + HttpUtility.HtmlEncode(name) + "=" + HttpUtility.HtmlEncode(v));

                names.Add(name);
                values.Add(v);
            }
        }

        /// <summary>
        /// Breadth-first walk from p through its parent groups. The done map stops a group that is
        /// reached twice from being read twice.
        /// </summary>
        MJLdata ReadAllTemplatesFromDb(XmlDocument xdForm, OBTAVELPrinter p) {
            SortedDictionary<string, OBTAVELVarKey.VarKey> name2varKey = OBTAVELVarKey.GetVarKeys(appName);
            MJLdata md = new MJLdata();

            Queue<OBTAVELPrinter> queue = new Queue<OBTAVELPrinter>();
            queue.Enqueue(p);
            Dictionary<int, bool> done = new Dictionary<int, bool>();
            done[p.P_ID] = true;
            while (queue.Count > 0) {
                OBTAVELPrinter p1 = queue.Dequeue();
                ReadTemplatesFromDb(xdForm, p1, name2varKey, md);
                if (p1.listParentGroups != null)
                    foreach (OBTAVELPrinter p2 in p1.listParentGroups) {
                        // Printer id 0 is kept out of the walk and read once at the end instead.
                        if (p2.P_ID != 0 && !done.ContainsKey(p2.P_ID)) {
                            queue.Enqueue(p2);
                            done[p2.P_ID] = true;
                        }
                    }
            }
            // Records are stored by name with plain assignment, so when two levels hold the same
            // template name, the one read last is kept; printer 0 is read last of all.
            ReadTemplatesFromDb(xdForm, d.GetPrinter(0), name2varKey, md);
            return md;
        }

        void ReadTemplatesFromDb(XmlDocument xdForm, OBTAVELPrinter p, SortedDictionary<string, OBTAVELVarKey.VarKey> name2varKey, MJLdata md) {
            if (bDebug)
                wTag("p", "Templates from: " + p.Title);

            // Each variable key of the app group is a possible template. Keys with no value on
            // this printer are skipped.
            foreach (OBTAVELVarKey.VarKey vk in name2varKey.Values) {
                string v = p.GetVarValValue(vk.key);
                if (string.IsNullOrEmpty(v))
                    continue;
                if (bDebug) w("<li>Key:" + vk.key + " Id:" + vk.name + " Values:" + v);
                // The record remembers the printer it came from, which wList uses to label and
                // link it.
                md.id2record[vk.name] = new MJLdata.Record { name2value = ConvertCsv2Dict(xdForm, v), pFrom = p };
            }
        }

        IEnumerable<OBTAVELPrinter> EnumCompatibleRespondingDevices(OBTAVELPrinter p) {
            // Filters to supported devices first and then to those that respond, so unreachable
            // devices are left out of counts and status writes.
            return AsyncSNMP.FilterRespondingPrinters(p.EnumFilterDevices(IsSupported));
        }


        /// <summary>
        /// Gets the key of the "_Config_Status" variable in the app group, creating it if needed;
        /// ShowState, ShowLog and SetDevicesWithTemplates all use this key.
        /// </summary>
        int GetStatusLogKey() {
            int key = OBTAVELVarKey.GetOrAddVarKey(pdbx, "_Config_Status", appName);
            TraceUtil.InstanceLogTrace("ConfigureMFPs StatusLog Key=" + key);
            return key;
        }


        void DeleteRecord(MJLdata md, OBTAVELPrinter p, string recordId) {
            // The id must match a key of the device data exactly, after the leading-zero stripping
            // done by the caller.
            if (!md.id2record.ContainsKey(recordId))
                throw new ApplicationException("wrong ID");

            wf(" Deleting " + RecordId2Id(recordId) + " from " + p.Title + " ...");
            MJL.DeleteScanProfile(p.IPaddress, recordId);
        }

        /// <summary>
        /// Applies ReplaceAttr1 until the text stops changing, since each pass replaces only the
        /// first placeholder. "{Name}-{Location}" takes two replacing passes and one final pass
        /// that changes nothing.
        /// </summary>
        string ReplaceAttr(OBTAVELPrinter p, string value) {
            if (!string.IsNullOrEmpty(value)) {
                string valueOld;
                do {
                    valueOld = value;
                    value = ReplaceAttr1(p, value);
                } while (value != valueOld);
            }

            return value;
        }

        string ReplaceAttr1(OBTAVELPrinter p, string value) {
            if (string.IsNullOrEmpty(value))
                return value;

            // Uses the first "{" and the first "}". If "}" is missing or comes before "{", the
            // text is returned unchanged.
            int start = value.IndexOf("{");
            int end = value.IndexOf("}");
            if (start < 0 || end <= start)
                return value;

            string ka = value.Substring(start + 1, end - start - 1);
            string replacement;
            // Address, Name and Location come from the printer itself. Any other name is looked up
            // as a stored attribute.
            if (ka == "Address")
                replacement = p.Address;
            else if (ka == "Name")
                replacement = p.Name;
            else if (ka == "Location")
                replacement = p.Location;
            else {
                OBTAVELVarKey.VarKey vk = OBTAVELVarKey.GetKeyByAttrName(ka);
                if (vk == null)
                    throw new ApplicationException("Attribute '" + ka + "' is not defined");
                replacement = p.GetVarValValue(vk.key);
            }
            // An attribute that is known but empty on this printer throws, and
            // SetDevicesWithTemplates records the message as the device's status.
            if (string.IsNullOrEmpty(replacement))
                throw new ApplicationException("Attribute '" + ka + "' is missing");

            // With value "scan_{Name}" and a printer Name of "P1", the result is "scan_P1".
            value = value.Substring(0, start) + replacement + value.Substring(end + 1);

            return value;
        }

        /// <summary>
        /// Values are matched to fields by position, in Field document order, the same order used
        /// when the template was saved.
        /// </summary>
        static Dictionary<string, string> ConvertCsv2Dict(XmlDocument xdForm, string csvValues) {
            Dictionary<string, string> d = new Dictionary<string, string>();
            string[] vals = csvValues.Split(',');
            int i = 0;
            foreach (XmlElement xe in xdForm.SelectNodes("//Field")) {
                string k = xe.GetA("Name");
                // A template with fewer values than the form has fields throws. Extra trailing
                // values are ignored.
                if (i >= vals.Length)
                    throw new ApplicationException("Incomplete data in template");
                string v = vals[i];
                d[k] = v;
                i++;
            }

            return d;
        }

        /// <summary>
        /// Like GetUiNameValues, but it covers only the view's fields, takes RecordID from the
        /// given id, and does not constrain select values. It is used only to render the form.
        /// </summary>
        Dictionary<string, string> GetFieldValues(List<XmlElement> lxe, Dictionary<string, string> deviceName2Value, string recordId) {
            var name2value = new Dictionary<string, string>();
            foreach (XmlElement xe in lxe) {
                string name = xe.GetA("Name");
                string v = q(name);
                if (name == "RecordID" && v == null)
                    v = recordId;

                if (v == null && deviceName2Value != null)
                    v = deviceName2Value.GetN(name);
                if (v == null) v = ModelxMFP.Form.GetDefaultValue(xe, name2value);
                name2value[name] = v;
            }
            return name2value;
        }

        /// <summary>
        /// Starts from an empty dictionary, so the template holds only posted values and defaults,
        /// not values read from a device.
        /// </summary>
        void SaveTemplate(XmlDocument xd, OBTAVELPrinter p, string recordId) {
            var name2value = new Dictionary<string, string>();
            List<string> names;
            List<string> values;
            GetUiNameValues(xd, name2value, out names, out values);

            string ovalues = values.Join(",");
            if (bDebug) w("<hr>" + HttpUtility.HtmlEncode(ovalues));

            // The template is stored on p under a variable key named by the zero-based record id,
            // creating the key if needed.
            int key = OBTAVELVarKey.GetOrAddVarKey(pdbx, appName, recordId);
            p.SaveVarVal(pdbx, key, ovalues, DateTime.Now);
            if (bDebug) w("<p>Key: " + key);
            w("<p>Saved Template " + HttpUtility.HtmlEncode(recordId) + " to Database " + p.Title);
        }

        void DeleteTemplate(OBTAVELPrinter p, string recordId) {
            int key = OBTAVELVarKey.GetOrAddVarKey(pdbx, appName, recordId);
            // Deleting saves a null value under the same key as the template.
            p.SaveVarVal(pdbx, key, null, DateTime.Now);
            w("<p>Deleted Template " + HttpUtility.HtmlEncode(recordId) + " from Database " + p.Title);
        }

        void SetDevicesWithTemplates(XmlDocument xdForm, OBTAVELPrinter p, List<XmlElement> lxe, string view) {
            int statusKey = GetStatusLogKey();

            int count = 0;
            int countErr = 0;

            DateTime dt = DateTime.Now;

            foreach (OBTAVELPrinter pg in EnumCompatibleRespondingDevices(p)) {
                if (!Response.IsClientConnected)
                    throw new ApplicationException("Client disconnected");

                // The exception returned by TryCatch is used to count errors. Either way, the loop
                // moves on to the next device.
                Exception x = TryCatch(delegate() {
                    SetOneDeviceWithTemplates(xdForm, pg, lxe, view);
                });
                count++;
                if (x != null)
                    countErr++;
                // The latest status is "OK" or the error message, with the current time, under the
                // status key that ShowState and ShowLog read.
                pg.SaveVarVal(pdbx, statusKey, x == null ? "OK" : x.Message, DateTime.Now, true);
            }
            w("<hr>Total devices: " + count + " errors: " + countErr + " time: " + DateTimeUtil.ElapesedTime(dt));
        }

        void SetOneDeviceWithTemplates(XmlDocument xdForm, OBTAVELPrinter p, List<XmlElement> lxe, string view) {
            wf("<h3>Set with Templates: " + LinkTo(p) + " ...</h3>");

            MJLdata md = ReadAllTemplatesFromDb(xdForm, p);
            // Names come in Field document order, matching the positions stored in templates.
            string[] names = ModelxMFP.Form.ListFieldNames(xdForm);
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, MJLdata.Record> pair in md.id2record) {
                MJLdata.Record r = pair.Value;
                List<string> l = new List<string>();
                foreach (string name in names) {
                    string v = r.name2value.GetN(name);
                    // Placeholders are replaced with this device's own attributes, so a group
                    // template can give different values per device.
                    v = ReplaceAttr(p, v);
                    l.Add(v);
                }
                values.Add(l.Join(","));
            }

            string sNames = names.Join(",");
            if (values.Count > 0) {
                if (bDebug) {
                    wf("<p>Setting records...<p>" + sNames + "<br>" + values.Join("<br>\r\n"));
                }
                // All merged records are sent in one call. A false result throws, so the caller
                // records a failure status.
                bool success = MJL.EditScanProfiles(p.IPaddress, sNames, values.ToArray());
                if (!success)
                    throw new ApplicationException("Failed setting MFP");
                w("<p>Success: " + success);
            } else {
                w("<p>No templates defined for this device.</p>");
            }
        }

        /// <summary>
        /// Per-app form definition: the parsed XML and the set of supported model names from the
        /// Form element's Models attribute.
        /// </summary>
        class ModelxMFP {

            #region Cache of all instances of this class in memory

            /// <summary>
            /// Static, so it is shared by all requests. It is filled on first use per app name and
            /// emptied by ClearCache.
            /// </summary>
            static SortedDictionary<string, ModelxMFP> app2mx;

            static string folder {
                get {
                    // The file read is this folder plus the app name plus ".xml".
                    return ObtavelConfig.TargetDirectory + "\\ModelX\\Apps\\ConfigureMFPs\\";
                }
            }

            public static ModelxMFP GetModelX(string appName) {
                if (app2mx == null) app2mx = new SortedDictionary<string, ModelxMFP>();
                if (!app2mx.ContainsKey(appName))
                    app2mx[appName] = Load(appName);
                return app2mx[appName];
            }

            static private ModelxMFP Load(string appName) {
                ModelxMFP bxe = new ModelxMFP();
                bxe.xdForm = XmlUtil.LoadXmlDocument(folder + appName + ".xml");
                XmlElement xeForm = (XmlElement)bxe.xdForm.SelectSingleNode("//Form");
                string modelsCsv = xeForm.GetA("Models");
                {
                    // Each comma-separated model name becomes a key; IsSupported matches device
                    // models against these keys exactly.
                    foreach (string m in modelsCsv.Split(','))
                        bxe.sdSupportedModels[m] = true;

                    return bxe;
                }
            }

            /// <summary>
            /// Dropping the whole cache makes the next GetModelX reload the file from disk.
            /// </summary>
            public static void ClearCache() {
                app2mx = null;
            }

            public static XmlDocument GetXml(string appName) {
                return GetModelX(appName).xdForm;
            }

            #endregion

            public SortedDictionary<string, bool> sdSupportedModels = new SortedDictionary<string, bool>();

            public XmlDocument xdForm;


            public class Form {

                /// <summary>
                /// "Advanced" returns every Field. Any other view name needs a View element whose
                /// Fields list picks fields by name; names with no matching Field are skipped.
                /// </summary>
                public static List<XmlElement> GetViewFields(XmlDocument xd, string viewName) {
                    List<XmlElement> l = new List<XmlElement>();
                    if (viewName == "Advanced") {
                        foreach (XmlElement xe in xd.SelectNodes("//Field"))
                            l.Add(xe);
                    } else {
                        XmlElement xeView = (XmlElement)xd.SelectSingleNode("//View[@Name='" + viewName + "']");
                        if (xeView == null)
                            throw new ApplicationException("View '" + viewName + "' is missing");
                        string fields = xeView.GetA("Fields");
                        string[] fieldName = fields.Split(',');
                        foreach (string s in fieldName) {
                            XmlElement xe = (XmlElement)xd.SelectSingleNode("//Field[@Name='" + s + "']");
                            if (xe != null)
                                l.Add(xe);
                        }
                    }

                    return l;
                }

                /// <summary>
                /// A Default attribute wins. Otherwise, the first Default child whose IfField
                /// condition matches gives the value; with no match, null is returned.
                /// </summary>
                public static string GetDefaultValue(XmlElement xeField, Dictionary<string, string> name2value) {
                    string gv = xeField.GetA("Default");
                    string f = xeField.GetA("Name");
                    if (!string.IsNullOrEmpty(gv))
                        return gv;

                    foreach (XmlElement xe in xeField.SelectNodes("Default")) {
                        if (CheckIfField(xe, name2value))
                            return xe.GetA("Value");
                    }

                    return null;
                }

                /// <summary>
                /// A null value takes the first allowed option, and a value that is allowed is
                /// kept. Any other value falls back to the first allowed option: with options A and
                /// B allowed, "C" gives "A". If no option is allowed, null is returned.
                /// </summary>
                public static string GetAcceptableOption(Dictionary<string, string> name2value, XmlElement xeField, string value) {
                    string first = null;

                    foreach (XmlElement xe in xeField.SelectNodes("Option")) {
                        if (!CheckIfField(xe, name2value))
                            continue;
                        string v = xe.GetA("Value");
                        if (value == null || value == v)
                            return v;
                        if (first == null)
                            first = v;
                    }

                    return first;
                }

                /// <summary>
                /// Returns every field name in document order. This is the column order sent to
                /// devices and stored in templates.
                /// </summary>
                public static string[] ListFieldNames(XmlDocument xdForm) {
                    List<string> names = new List<string>();
                    foreach (XmlElement xe in xdForm.SelectNodes("//Field"))
                        names.Add(xe.GetA("Name"));

                    return names.ToArray();
                }

                /// <summary>
                /// An element is unconditional unless both IfField and IfValue are set. Then it
                /// applies only when the named field's current value equals IfValue exactly.
                /// </summary>
                public static bool CheckIfField(XmlElement xe, Dictionary<string, string> name2value) {
                    string OnName = xe.GetA("IfField");
                    string OnValue = xe.GetA("IfValue");
                    if (string.IsNullOrEmpty(OnName) || string.IsNullOrEmpty(OnValue))
                        return true;
                    string value = name2value.GetN(OnName);
                    return (OnValue == value);
                }
            }
        }

        class MJLdata {
            /// <summary>
            /// Sorted by id string, so two-digit ids such as "00" to "98" list in numeric order.
            /// </summary>
            public SortedDictionary<string, Record> id2record = new SortedDictionary<string, Record>();

            public class Record {
                /// <summary>
                /// Null for records read from a device. For templates, it is the device or group
                /// that stores the template.
                /// </summary>
                public OBTAVELPrinter pFrom;
                public Dictionary<string, string> name2value = new Dictionary<string, string>();
            }
        }
    }
}
