/*
 * Serves a web page that shows, edits, lists and imports per-device attribute values. Page_Load
 * reads the mode, format and admin flag into fields, then dispatches: admins with mode=import go
 * to ImportAttributes, mode=listall goes to ListAll, a request whose P_ID resolves to a printer
 * goes to PrinterAttr, and anything else goes to Select, which posts back with mode=listall. The
 * attribute keys are the subkeys of data dictionary key 3251 with iType 7, plus the user-defined
 * keys enumerated by PSVVarKey. PrinterAttr and ListAll read values from the VarVal storage, while
 * PrinterAttr and ImportAttributes also write values and the change log. With format=excel the
 * page header is skipped and the response is typed as a spreadsheet.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Web;

using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class Attr : PageBase4
    {
        /// <summary>
        /// Request "mode" value. Page_Load uses it to dispatch, PrinterAttr uses it to choose
        /// between save, edit and log, and ImportAttributes echoes it back into its form.
        /// </summary>
        string sMode;
        string sFormat;
        /// <summary>
        /// Gates import, saving, the edit button and the edit links in ListAll.
        /// </summary>
        bool bAdmin;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Runs before any other PSVVarKey call in this request, so the EnumAttr and
                // GetUserAttrKeys calls below all follow the clearing.
                PSVVarKey.ClearUserAttrCache();

                sMode = RequestStr("mode");
                sFormat = RequestStr("format");
                bAdmin = UserIsAdmin();

                int P_ID = 0;
                PSVPrinter p = null;
                string query_key = null, cat = null;
                // GetString fills query_key and cat for key 3251. query_title then starts as
                // query_key and gets a breadcrumb suffix below.
                GetString(3251, ref query_key, ref cat);
                string query_title = query_key;
                
                if ("import" == sMode)
                {
                    query_title += " &gt; " + StringName(2006);
                }
                else
                {
                    string sP_ID = RequestStr("P_ID").Trim();
                    // An empty or non-numeric P_ID leaves P_ID at 0 and p at null. The request
                    // then goes to ListAll or Select, never to PrinterAttr.
                    if ("" != sP_ID && int.TryParse(sP_ID, out P_ID))
                    {
                        p = d.GetPrinter(P_ID);
                        if (null != p)
                        {
                            // "&gt;" is the HTML-escaped separator, giving for example "title &gt;
                            // Model @ Address".
                            query_title += " &gt; " + p.Model + " @ " + p.Address;
                        }
                    }
                }
                
                // Any format other than "excel", including an empty one, gets the normal page
                // header.
                if (sFormat != "excel")
                {
                    ShowPageHeader(3251);
                }
                else
                {
                    Response.ContentType = "application/vnd.ms-excel";
                    Response.AddHeader("Content-Disposition", "PSVattr.xls");
                }

                // Import is checked first and needs admin. A non-admin with mode=import never had
                // p looked up and does not match listall, so that request falls through to Select.
                if (bAdmin && "import" == sMode)
                {
                    ImportAttributes();
                }
                else if ("listall" == sMode)
                {
                    ListAll();
                }
                else if (null != p)
                {
                    PrinterAttr(p);
                }
                else
                {
                    Select();
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        // Ask the format when listing all attributes
        private void Select()
        {
            // target='_blank' opens the listing in a new window. The hidden mode=listall routes
            // the post to ListAll, carrying the chosen format.
            w("<form action=attr.aspx method=post target='_blank'>");
            wInputHidden("mode", "listall");
            w(StringName(PSVCore.DDK.Format) + ": <input type=radio name=format value=web checked>Web ");
            w("<input type=radio name=format value=excel>Excel ");
            wSubmit("cmdList", " List ");
            w("</b></form>");
        }

        /// <summary>
        /// Joins the iKey of every subkey of key 3251 with iType 7 into a comma list, for example
        /// "101,102". The result is an empty string when no such subkey exists. The list is pasted
        /// into SQL IN clauses by ListAll and the change log.
        /// </summary>
        string AttrKeysCSV()
        {
            OBTAVEL.DataDict.KeyElement key = DataDict.GetKey(3251);

            StringBuilder sb = new StringBuilder();
            foreach (OBTAVEL.DataDict.KeyElement subkey in key.alSubkeys)
            {
                if (7 == subkey.iType)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(subkey.iKey);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same comma-list form for the user-defined attribute keys. It returns an empty string
        /// when there are none, which the change-log code checks before appending it.
        /// </summary>
        string UserAttrKeysCSV()
        {
            StringBuilder sb = new StringBuilder();
            foreach (int key in PSVVarKey.GetUserAttrKeys())
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(key);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs an optional save first, then renders in order: device facts, fixed attributes,
        /// optional static-IP config attributes, user attributes, the add row, the buttons and the
        /// change log. Everything uses one database connection.
        /// </summary>
        void PrinterAttr(PSVPrinter p)
        {
            OBTAVEL.DataDict.KeyElement key = DataDict.GetKey(3251);
            Dictionary<int, string> alVarValQE = new Dictionary<int, string>();

            using (PSVDB psv = NewPSVDB())
            {
                // Save?
                if (bAdmin && "save" == sMode)
                {
                    // Saving happens before any rendering, so the tables below read back the
                    // values just written. A failure is logged and reported without stopping the
                    // page from rendering.
                    try
                    {
                        // Register Variable Time
                        Dictionary<int, string> pairs = new Dictionary<int, string>();
                        StringBuilder sbKeys = new StringBuilder();

                        // Save Attributes
                        if (null != key.alSubkeys)
                        {
                            foreach (OBTAVEL.DataDict.KeyElement subkey in key.alSubkeys)
                            {
                                if (7 == subkey.iType)
                                {
                                    // Form fields are named "k" + key, matching the inputs
                                    // rendered in edit mode. A field left blank is stored as an
                                    // empty string.
                                    pairs[subkey.iKey] = RequestStr("k" + subkey.iKey).Trim();
                                    
                                    // Keys
                                    if (sbKeys.Length > 0)
                                    {
                                        sbKeys.Append(',');
                                    }
                                    sbKeys.Append(subkey.iKey);
                                }
                            }
                        }

                        // Save User Defined Attributes
                        // Add new User Defined Attribute
                        string AddUserAttrName = RequestStr("AddUserAttrName");
                        AddUserAttrName = null == AddUserAttrName ? null : AddUserAttrName.Trim();
                        string AddUserAttrVal = RequestStr("AddUserAttrVal").Trim();
                        // A new attribute is added only when both the name and the value are
                        // non-empty. Otherwise newKey stays 0, which matches no key in the loop
                        // below.
                        AddUserAttrVal = null == AddUserAttrVal ? null : AddUserAttrVal.Trim();
                        // Update the database
                        int newKey = !string.IsNullOrEmpty(AddUserAttrName)
                            && !string.IsNullOrEmpty(AddUserAttrVal)
                            ? PSVVarKey.GetOrAddKeyByAttrName(psv, AddUserAttrName)
                            : 0;

                        // Update the UI
                        foreach (PSVVarKey.VarKey userAttr in PSVVarKey.EnumAttr())
                        {
                            // When a new attribute was added, its key takes the typed
                            // AddUserAttrVal instead of a k-field, since the form had no field for
                            // it yet. Every other user attribute takes its own k-field value.
                            int key1 = userAttr.key;

                            // the new attribute
                            pairs[key1] = newKey != 0 && key1 == newKey //equals "update"
                                ? AddUserAttrVal : RequestStr("k" + key1).Trim();
                                    
                            // keys
                            if (sbKeys.Length > 0)
                            {
                                sbKeys.Append(',');
                            }
                            sbKeys.Append(key1);
                        }

                        // One timestamp is shared by every value written in this save.
                        DateTime now = DateTime.Now;
                        bool ok = true;
                        // pairs is keyed by attribute key, so a key that appears in both the fixed
                        // and the user lists is written once, with the user-attribute value
                        // assigned last. Each value goes to VarValLog.SaveVarVal and to p.SetVarV.
                        foreach (KeyValuePair<int, string> pair in pairs)
                        {
                            // PSVC3
                            VarValLog vvl = new VarValLog(p.P_ID, pair.Key, pair.Value, now);
                            VarValLog.SaveVarVal(psv.db, vvl);
                            // PSV CRT
                            p.SetVarV(pair.Key, pair.Value, now);
                        }
                        w("<br><b>" + (ok ? StringName(3595) : StringName(2350)) + "</b>");
                    }
                    catch (Exception ex)
                    {
                        // Reports string 2350 followed by the exception message; completion
                        // without an exception reports string 3595 instead.
                        PSVCore.TraceUtil.LogError(ex);
                        w("<br>" + StringName(2350) + ex.Message);
                    }
                }

                // Editing needs both admin rights and mode=edit. After a save the mode is "save",
                // so the page comes back read-only with an Edit button.
                bool bEdit = bAdmin && "edit" == sMode;
                w("<form action='attr.aspx' method='post'>");
                wTable1();

                // Type 0 links to Printer1.aspx with the Printer label, and any other type links
                // to Printers.aspx with the Devices label. Only type 0 also gets the IP address
                // and model rows.
                w(
                    "<tr bgcolor=white><td colspan=2 align=center bgcolor=#f0f0f0><a href='"
                    + (p.Type == 0 ? "Printer1.aspx?P_ID=" + p.P_ID + "'>" + StringName(PSVCore.DDK.Printer) : "Printers.aspx?P_ID=" + p.P_ID + "'>" + StringName(PSVCore.DDK.Devices))
                    + "</a></td></tr>"
                    );
                w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.PrinterID) + "</td><td>" + p.P_ID + "</td></tr>");
                if (p.Type == 0)
                {
                    w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.IPAddress) + "</td><td>" + HttpUtility.HtmlEncode(p.Address) + "</td></tr>");
                    w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.DeviceModel) + "</td><td>" + HttpUtility.HtmlEncode(p.Model) + "</td></tr>");
                }
                w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.DeviceAlias) + "</td><td>" + HttpUtility.HtmlEncode(p.Name) + "</td></tr>");
                w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.DeviceLocation) + "<td>" + HttpUtility.HtmlEncode(p.Location) + "</td></tr>");
                w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.DeviceContact) + "<td>" + HttpUtility.HtmlEncode(p.Contact) + "</td></tr>");
                // The row for key 1351 appears only when VarValQE returns a non-empty string.
                string country = VarValQE(p, 1351);
                if (country != "")
                {
                    w("<tr bgcolor=white><td>" + StringName(PSVCore.DDK.CountryCode) + "<td>" + HttpUtility.HtmlEncode(country) + "</td></tr>");
                }
                w("<tr bgcolor=white><td colspan=2 align=center bgcolor=#f0f0f0>Attributes</td></tr>");
                foreach (OBTAVEL.DataDict.KeyElement subKey in key.alSubkeys)
                {
                    if (7 == subKey.iType)
                    {
                        // PSV.PrinterAttributes
                        int key1 = subKey.iKey;
                        string name = StringName(key1);
                        // A missing log entry leaves val null. That row is hidden in view mode but
                        // still gets an empty input in edit mode.
                        VarValLog vvl = VarValLog.GetVarVal(psv.db, p.P_ID, key1);
                        string val = null == vvl ? null : vvl.sValue;

                        // if editing display all attributes even ones with blank values
                        // else only ones with values
                        if (bEdit || !string.IsNullOrEmpty(val))
                        {
                            w("<tr bgcolor=white><td>" + name + "</td><td>");
                            if (bEdit)
                            {
                                wInput("k" + key1, val, 100);
                            }
                            else
                            {
                                // Encodes first, then keeps line breaks visible, so "a\r\nb" is
                                // written as "a\r\n<br>b".
                                w(HttpUtility.HtmlEncode(val).Replace("\r\n", "\r\n<br>"));
                            }
                            w("</td></tr>");
                        }
                    }
                }

                // User defined attributes
                wbr();
                w("<tr bgcolor=white><td colspan=2 align=center bgcolor=#f0f0f0>" + StringName(PSVCore.DDK.UserDefinedAttributes) + "</td></tr>");

                // X1 configuration UI: add X1 configuration static IP attributes if needed
                alVarValQE.Clear();
                // For an admin request carrying AddConfigIPAttr, every name in
                // GroupAttrForConfigStaticIP gets a key. Any of those without a stored value is
                // saved as an empty string, which makes it appear in view mode, because the test
                // below is null != val.
                if (bAdmin && !string.IsNullOrEmpty(RequestStr("AddConfigIPAttr")))
                {
                    foreach (string attrName in PSVVarKey.GroupAttrForConfigStaticIP)
                    {
                        int key1 = PSVVarKey.GetOrAddKeyByAttrName(psv, attrName);
                        if (VarValLog.GetVarValue(psv.db, p.P_ID, key1) == null)
                            p.SaveVarVal(psv.db, key1, string.Empty, System.DateTime.Now);
                    }
                }

                // X1 configuration UI: order by X1 configuration group attributes first
                foreach (PSVVarKey.VarKey userAttr in PSVVarKey.EnumAttr()) // all user defined attributes
                {
                    int key1 = userAttr.key;
                    // User attributes appear in view mode whenever a value exists, even an empty
                    // one. Fixed attributes above need a non-empty value.
                    string val = VarValLog.GetVarValue(psv.db, p.P_ID, key1);
                    if (bEdit || null != val)
                    {
                        string name = userAttr.name;
                        // These three names get a 7-row textarea in edit mode. Every other user
                        // attribute gets a single-line input.
                        bool longVal = "Scan_to_Email_Groups" == name
                            || "Scan_to_Email_Addresses" == name
                            || "Scan_Profiles" == name;

                        w("<tr bgcolor=white><td>" + HttpUtility.HtmlEncode(name) + "</td><td>");
                        if (bEdit)
                        {
                            if (longVal)
                            {
                                w("<textarea name=k" + key1 + " rows=7 cols=70>" + HttpUtility.HtmlEncode(val) + "</textarea>");
                            }
                            else
                            {
                                wInput("k" + key1, val, 100);
                            }
                        }
                        else
                        {
                            w(HttpUtility.HtmlEncode(val).Replace("\r\n", "\r\n<br>"));
                        }
                        w("</td></tr>");
                    }
                }

                // Blank row for adding an attribute, read back by the save branch as
                // AddUserAttrName and AddUserAttrVal.
                if (bEdit)
                {
                    w("<tr bgcolor=white><td>");
                    wInput("AddUserAttrName", string.Empty, 20);
                    w("</td><td>");
                    wInput("AddUserAttrVal", string.Empty, 100);
                    w("</td></tr>");
                }
                w("</table><p>");

                // P_ID brings the post back to this device, and the hidden mode decides the next
                // step: edit mode posts "save", an admin in view mode posts "edit", and a
                // non-admin form carries no mode.
                wInputHidden("P_ID", p.P_ID.ToString());
                if (bEdit)
                {
                    wInputHidden("mode", "save");
                    wSubmit("cmdSave", StringName(809)); // Save
                }
                else if (bAdmin)
                {
                    wInputHidden("mode", "edit");
                    wSubmit("cmdEdit", StringName(713)); // Edit
                }

                // Log of changes
                if ("log" == sMode)
                {
                    w("<p><b>Changes Log:</b>");
                    // Fixed and user keys are combined, and the comma is added only when user keys
                    // exist.
                    string psvAttrKeys = AttrKeysCSV();
                    string userAttrKeys = UserAttrKeysCSV();
                    if (!string.IsNullOrEmpty(userAttrKeys))
                    {
                        psvAttrKeys += "," + userAttrKeys;
                    }
                    // Lists every VarLog row for this device and these keys, newest first. Each
                    // entry shows the time, the key's display name and the encoded value.
                    psv.db.GetReader("select * from [VarLog] where [Printer]=" + p.P_ID + " AND [Key] in (" + psvAttrKeys + ") order by [DateTime] desc");
                    while (psv.db.Read())
                    {
                        int key1 = psv.db.ReadInt0("Key");
                        w(
                            "<li>" + psv.db.ReadDt("DateTime") + " : "
                            + StringName(key1) + " : "
                            + HttpUtility.HtmlEncode(psv.db.ReadStrE("Value"))
                            );
                    }
                }
                else
                {
                    // Reopens this page in log mode for the same device.
                    w("<p><a href='attr.aspx?mode=log&P_ID=" + p.P_ID + "'>Changes Log</a>");
                }

                w("</form>");
            }
        }

        /// <summary>
        /// Opens a post form to this page without a target window; ImportAttributes uses it.
        /// </summary>
        void wForm()
        {
            w("<form action=attr.aspx method=post>");
        }

        /// <summary>
        /// Runs two queries. The first finds which fixed attribute keys have any stored value, and
        /// those become the columns. The second reads all values for those keys plus the keys
        /// equivalent to 1351, ordered by P_ID, and a control-break loop groups them into one table
        /// row per device.
        /// </summary>
        void ListAll()
        {
            Dictionary<int, string> alVarValQE = null;
            OBTAVEL.DataDict.KeyElement keyAttr = DataDict.GetKey(3251);            
            int? P_ID_prev = null, P_ID = null;

            using (PSVDB psv = NewPSVDB())
            {
                StringBuilder sb = new StringBuilder();

                // Limits the columns to attributes that have at least one stored value for some
                // device.
                Dictionary<int, bool> usedKeys = new Dictionary<int, bool>();
                psv.db.GetReader("select distinct [key] from [VarVal] where [Key] IN(" + AttrKeysCSV() + ")");
                int key1;
                while (psv.db.Read())
                {
                    if (sb.Length != 0)
                    {
                        sb.Append(',');
                    }
                    key1 = psv.db.ReadInt0("Key");
                    sb.Append(key1);
                    usedKeys[key1] = true;
                }
                // When no attribute has a value anywhere, a message is shown and no table is
                // written.
                if (sb.Length == 0)
                {
                    w("<p><b>" + StringName(PSVCore.DDK.NoAttributeVal) + "</b>");
                    return;
                }

                wTable();
                wtr("#e0e0e0");
                wth(StringName(PSVCore.DDK.PrinterID)); // PrinterID
                wth(StringName(PSVCore.DDK.DeviceModel)); // Model
                wth(StringName(PSVCore.DDK.IPAddress)); // IP address
                wth(StringName(PSVCore.DDK.DeviceAlias)); // alias
                wth(StringName(PSVCore.DDK.DeviceLocation)); // Location
                wth(StringName(PSVCore.DDK.DeviceContact)); // Contact
                wth(StringName(1351)); // Region/Country

                // Kept in header order, so each device's cells line up under the matching header.
                List<OBTAVEL.DataDict.KeyElement> alOtherKeys = new List<OBTAVEL.DataDict.KeyElement>();
                foreach (OBTAVEL.DataDict.KeyElement subKey in keyAttr.alSubkeys)
                {
                    if (7 == subKey.iType && usedKeys.ContainsKey(subKey.iKey))
                    {
                        wth("<nobr>" + StringName(subKey.iKey));
                        alOtherKeys.Add(subKey);
                    }
                }
                w("</tr>");

                OBTAVEL.DataDict.KeyElement keyVarValQE = DataDict.GetKey(1351);
                // The keys equivalent to 1351 come first, followed by the used attribute keys.
                string ps = keyVarValQE.EqKeysCSV + "," + sb.ToString();
                psv.db.GetReader("select * from [VarVal] where [Key] IN(" + ps + ") order by [P_ID]");

                string clr = "#f6f6f6";
                // Each row either joins the current device group or closes it. Rows with P_ID 5,
                // 5, 8 work like this: the first row starts group 5 and prints nothing because
                // P_ID_prev is null, the second adds to group 5, the third prints 5 and starts 8.
                // The failed final Read prints 8 and ends the loop.
                while (true)
                {
                    bool b = psv.db.Read();
                    if (b)
                    {
                        P_ID = psv.db.ReadInt0("P_ID");
                    }
                    // After the last row, b is false and this takes the else branch, which prints
                    // the final group.
                    if (b && P_ID_prev == P_ID)
                    {
                        key1 = psv.db.ReadInt0("Key");
                        alVarValQE[key1] = psv.db.ReadStrN("Value");
                    }
                    else
                    {
                        if (P_ID_prev != null)
                        {
                            // A P_ID for which GetPrinter returns null is left out of the table.
                            PSVPrinter p = d.GetPrinter((int)P_ID_prev);
                            if (p != null)
                            {
                                wtrCenter();
                                if (bAdmin)
                                {
                                    wtd("<a target='_blank' title='Edit' href='attr.aspx?mode=edit&P_ID=" + P_ID_prev + "'>" + P_ID_prev + "</a>", clr);
                                }
                                else
                                {
                                    wtd("" + P_ID_prev, clr);
                                }
                                wtd(HttpUtility.HtmlEncode(p.Model), clr);
                                wtd(HttpUtility.HtmlEncode(p.Address), clr);
                                wtd(HttpUtility.HtmlEncode(p.Name), clr);
                                wtd(HttpUtility.HtmlEncode(p.Location), clr);
                                wtd(HttpUtility.HtmlEncode(p.Contact), clr);
                                string country = "&nbsp;";
                                // The value stored under 1351 itself wins. Otherwise the first key
                                // in alSubVars with a value is used, and &nbsp; keeps the cell
                                // non-empty when neither exists.
                                if (alVarValQE.ContainsKey(1351))
                                {
                                    country = HttpUtility.HtmlEncode(alVarValQE[1351]);
                                }
                                else
                                {
                                    foreach (OBTAVEL.DataDict.KeyElement item in keyVarValQE.alSubVars)
                                    {
                                        if (alVarValQE.ContainsKey(item.iKey))
                                        {
                                            country = HttpUtility.HtmlEncode(alVarValQE[item.iKey]);
                                            break;
                                        }
                                    }
                                }
                                wtd(country, clr);
                                foreach (OBTAVEL.DataDict.KeyElement item in alOtherKeys)
                                {
                                    wtd(alVarValQE.ContainsKey(item.iKey) ? HttpUtility.HtmlEncode(alVarValQE[item.iKey]) : "&nbsp;");
                                }
                                w("</tr>");
                            }
                        }

                        if (!b)
                        {
                            break;
                        }

                        // A new dictionary per device, so one device's values never show in the
                        // next device's row.
                        alVarValQE = new Dictionary<int, string>();
                        P_ID_prev = P_ID;

                        key1 = psv.db.ReadInt0("Key");
                        alVarValQE[key1] = psv.db.ReadStrN("Value");
                    }
                }
                w("</table>");
            }
        }

        /// <summary>
        /// Works in two steps keyed on the cmd parameter. Without it, a form asks for the path of a
        /// CSV file. With it, the file is read: column headers are matched to attribute names, each
        /// row's serial is matched to a device, and the matched values are saved and logged.
        /// </summary>
        void ImportAttributes()
        {
            if ("" == RequestStr("cmd"))
            {
                wForm();
                w("<p>" + StringName(3604) + ":"); // Press import to update the database with attributes from this CSV file
                string run = "";
                if (!string.IsNullOrEmpty(run) && !File.Exists(run))
                {
                    run = "";
                }
                w("<p><input name=file size=100 value='" + run + "'>");
                // Echoing the mode sends the post back to this method, and the submit button
                // supplies cmd=Import.
                w("<input type=hidden name=mode value=" + sMode + ">");
                w("<p><input class=menubutton type=submit name=cmd value=Import>");
                w("</form>");
            }
            else
            {
                OBTAVEL.DataDict.KeyElement key = DataDict.GetKey(3251);

                Dictionary<string, int> attrName2Key = new Dictionary<string, int>();

                foreach (OBTAVEL.DataDict.KeyElement subKey in key.alSubkeys)
                {
                    if (7 == subKey.iType)
                    {
                        // The names returned by GetStringName with argument 11 are what CSV
                        // headers must equal exactly, after trimming, to be imported. Keys without
                        // such a name are skipped.
                        string name = DataDict.GetStringName(subKey.iKey, 11);
                        if (null != name)
                        {
                            w("<li>" + subKey.iKey + " : " + name);
                            attrName2Key[name] = subKey.iKey;
                        }
                    }
                }

                string fileName = RequestStr("file");
                // A missing file prints string 3532 and stops before any database work.
                if (!File.Exists(fileName))
                {
                    w(StringName(3532));
                    return;
                }

                wf("<p>" + StringName(3605) + "...");

                using (PSVDB psv = NewPSVDB())
                {
                    // Maps each non-blank stored value of the keys equivalent to 1351 to its P_ID.
                    // The map key is the value as stored, untrimmed. When the same value appears
                    // twice, the later row's P_ID wins.
                    Dictionary<string, int> hsSN2P_ID = new Dictionary<string, int>();
                    OBTAVEL.DataDict.KeyElement serialKey = DataDict.GetKey(1351);
                    psv.db.GetReader("select [P_ID],[Value] from [VarVal] where [Key] in (" + serialKey.EqKeysCSV + ")");
                    while (psv.db.Read())
                    {
                        int p_id = psv.db.ReadInt0("P_ID");
                        string sn = psv.db.ReadStrN("Value");
                        if (null != sn && "" != sn.Trim())
                        {
                            hsSN2P_ID[sn] = p_id;
                        }
                    }
                                    
                    int line = 0;
                    int found = 0;
                    DateTime now = DateTime.Now;

                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        string[] columnNames = null;
                        string cl;
                        while ((cl = sr.ReadLine()) != null)
                        {
                            // The first line is the header. Headers and values are split on every
                            // comma, so a quoted field containing a comma shifts the columns after
                            // it.
                            if (0 == line)
                            {
                                columnNames = cl.Split(new char[] { ',' });
                                w("<p>" + HttpUtility.HtmlEncode(cl));
                            }
                            else
                            {
                                wf("<hr>");
                                string[] columnVals = cl.Split(new char[] { ',' });

                                string sSerial = null;
                                Dictionary<int, string> keyVal = new Dictionary<int, string>();
                                // Stops at the shorter of the header and the row, so missing or
                                // extra values are ignored.
                                for (int i = 0; i < columnNames.Length; i++)
                                {
                                    if (i >= columnVals.Length)
                                    {
                                        break;
                                    }
                                    string columnName = columnNames[i].Trim();
                                    string columnVal = columnVals[i].Trim();
                                    // Short zip codes are left-padded with zeros, so "123" becomes
                                    // "00123".
                                    if ("Zip Code" == columnName && columnVal.Length < 5)
                                    {
                                        for (int k = columnVal.Length; k < 5; k++)
                                        {
                                            columnVal = "0" + columnVal;
                                        }
                                    }
                                    else if ("Full Serial Number" == columnName)
                                    {
                                        sSerial = columnVal;
                                    }
                                    w("<li>" + HttpUtility.HtmlEncode(columnName) + " = " + HttpUtility.HtmlEncode(columnVal));
                                    if (attrName2Key.ContainsKey(columnName))
                                    {
                                        int key1 = attrName2Key[columnName];
                                        w(" : " + key1);
                                        keyVal[key1] = columnVal;
                                    }
                                }
                                // Only the last six characters of "Full Serial Number" are
                                // matched, so "ABC123456" looks up "123456". A row without that
                                // column, or with a shorter serial, saves nothing.
                                if (sSerial != null && sSerial.Length >= 6)
                                {
                                    string psSerial = sSerial.Substring(sSerial.Length - 6);
                                    w("<p>" + StringName(3606) + ": " + HttpUtility.HtmlEncode(psSerial));
                                    if (hsSN2P_ID.ContainsKey(psSerial))
                                    {
                                        int p_id = hsSN2P_ID[psSerial];
                                        w(" P_ID=" + p_id);
                                        found++;
                                        foreach (KeyValuePair<int, string> pair in keyVal)
                                        {
                                            w("<br> " + StringName(809) + pair.Key + " = " + HttpUtility.HtmlEncode(pair.Value)); // Save
                                            // The log entry is inserted only when SaveVarVal
                                            // reports success.
                                            if (psv.SaveVarVal(p_id, pair.Key, pair.Value, now))
                                            {
                                                psv.InsertVarLog(p_id, pair.Key, pair.Value, now);
                                                w(StringName(787)); // success
                                            }
                                            else
                                            {
                                                w(StringName(2350)); // failed
                                            }
                                        }
                                    }
                                }
                            }
                            // The header line is counted too, which is why the summary reports
                            // line - 1 data rows.
                            line++;
                        }

                        // Reports how many stored serial values were known, how many data rows
                        // were read, and how many rows matched a device.
                        w("<hr>" + StringName(3607) + ": " + hsSN2P_ID.Count);
                        w("<br>" + StringName(3608) + ": " + (line - 1) + StringName(3609) + ": " + found);
                    }
                }
            }
        }
    }
}
