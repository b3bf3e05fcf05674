/*
 * Serves a web page that reads configuration values from networked print devices, shows them as
 * HTML tables, saves chosen values as stored attributes and writes edited values back to the
 * devices. Page_Load checks request names with q and bq (the same names the selection form gives
 * its submit buttons) and picks one handler. Get and Set load a model XML form and fetch current
 * values by HTTP GET plus HTML parsing, by PJL, or through an MJL book, then render them through
 * the nested WebFormLayout, which buffers HTML until GetText flushes it. Set compares new values
 * with those read back from the device and posts only the differences; address-book and group CSV
 * are converted between device record ids and UI ids by the static helpers. ShowSelectionForm must
 * run first because it fills inP_ID and the display flags that PrepareWebLayout copies into wfl,
 * and dbka only lives inside the using block in Page_Load.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Xml;
using nsoftware.IPWorks;
using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common;
using PSVCore.Util;
using System.Web;
using wDelegate = PSVCore.PsvCoreBase.wDelegate;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Page class for device configuration; the request helpers (q, bq, qiN), the output helpers
    /// (w, wf) and TryCatch it calls all come from PageBase4.
    /// </summary>
    public class ConfigureDevices : PageBase4
    {
        #region Variables

        /// <summary>
        /// The page's own URL, used as the form action and in the "show this form only" and "delete
        /// attribute" links, so it must match the page's file name.
        /// </summary>
        private const string aspx = "ConfigureDevices.aspx";
        /// <summary>
        /// Selected device id from the selection form: null means nothing was chosen, 0 means the
        /// "All compatible" option, any other value is one device's P_ID.
        /// </summary>
        private int? inP_ID = null;
        /// <summary>
        /// When true, EnumFilterPrinters passes devices through AsyncSNMP.FilterRespondingPrinters
        /// before Get or Set. ShowSelectionForm reassigns it only when a form file is given, so
        /// otherwise it keeps this default.
        /// </summary>
        private bool bSnmpTest = true;

        /// <summary>
        /// HTTP field names that UpdateSystemData watches: if any of them is among the posted
        /// values, the Printer table row and the cached PSVPrinter are updated as well.
        /// </summary>
        private const string hFldName = "NIC0x0001";
        private const string hFldLocation = "NIC0x0002";
        private const string hFldContact = "NIC0x0003";
        private const string hFldWebPassword = "WEBRETPASS";
        private const string hFldSnmpReadCommunity = "SNMPRETPASS";

        /// <summary>
        /// Column positions inside one UI CSV row for address rows and group rows.
        /// UI_GROUP_NAME_INDEX, whose value is 1, also serves as the first data row in the UiToMjl
        /// loops, which skips the header row 0.
        /// </summary>
        private const int UI_ADDRESS_ID_INDEX = 0; //Addresses
        private const int UI_ADDRESS_NAME_INDEX = 1;
        private const int UI_ADDRESS_EMAILADDRESS_INDEX = 2;
        private const int UI_GROUP_ID_INDEX = 0; //Groups
        private const int UI_GROUP_NAME_INDEX = 1;
        private const int UI_GROUP_MEMBER_INDEX = 2;

        /// <summary>
        /// Column positions in device-side CSV: column 0 holds the record id and column 1 the
        /// identifier; BuildIdDictionary keys its map by the identifier column.
        /// </summary>
        private const int RECORD_ID_INDEX = 0;
        private const int IDENTIFIER_INDEX = 1;

        /// <summary>
        /// UI ids for address entries start with "#"; UI_ID_LENGTH is the digit count that
        /// GetAndParseMjlData passes as uiIdLen.
        /// </summary>
        private const string UI_ID_PREFIX = "#"; //sfr497 for FX7 Models
        private const int UI_ID_LENGTH = 2;
        /// <summary>
        /// UI ids for groups start with "G"; UI_GROUP_LENGTH is the group digit count passed to
        /// GroupMjlToUi.
        /// </summary>
        private const string UI_GROUP_PREFIX = "G"; //sfr497 for FX7 Models
        private const int UI_GROUP_LENGTH = 2;

        /// <summary>
        /// Exclusive upper bounds for the free-slot search in GetRecordId: group record ids 0 to 18
        /// and address record ids 0 to 98 are tried.
        /// </summary>
        private const int MAX_ADDRESS_RECORD_ID = 99;
        private const int MAX_GROUP_RECORD_ID = 19;

        //#sfr497 for FX7 Models
        private const int MAX_ADDRESS_RECORD_ID_FX756 = 1000;
        /// <summary>
        /// Exclusive bounds for the _NotFixDigit and _plus lookups: address candidates 0 to 999 and
        /// group candidates 0 to 31.
        /// </summary>
        private const int MAX_GROUP_RECORD_ID_FX756 = 32;

        /// <summary>
        /// Form "key" values that NewBook compares against to open an email book or a fax book; any
        /// other key yields no book.
        /// </summary>
        private const string EMAIL_CONFIGURATION_KEY = "Scan_to_Email_Address_Book"; //sfr497 for FX7 Models
        private const string FAX_CONFIGURATION_KEY = "Fax_Phone_Book"; //sfr497 for FX7 Models

        /// <summary>
        /// Starting document for generated strings files: an XML declaration plus an empty html
        /// root to which p elements are appended.
        /// </summary>
        public const string xmlHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<html/>";

        /// <summary>
        /// When set, the page header is skipped and EnumCompatiblePrinters may load a device
        /// straight from the database if the in-memory lookup has none.
        /// </summary>
        private bool fromImport;
        /// <summary>
        /// Edit mode: clears the form cache, adds the HTTP name column, and lets ShowField create a
        /// missing key from the field title and save the form file.
        /// </summary>
        private bool editXml;
        /// <summary>
        /// Adds the stored attribute name and value columns to each field row.
        /// </summary>
        private bool showAttrs;
        /// <summary>
        /// True only for one real device and one form; ShowField then renders a "_attr_" checkbox
        /// per field so SaveAttributes can tell which fields to store.
        /// </summary>
        private bool showApplyButtons;

        /// <summary>
        /// True when the "_all_" form choice is active; unsupported-model notes are then hidden
        /// unless debugging.
        /// </summary>
        private bool showAllForms;

        /// <summary>
        /// While true, PrepareGetParseWebPageFromDevice pushes a progress line into the status div;
        /// SetValues turns it off so Set output is not overwritten.
        /// </summary>
        private bool showStatus = true;
        /// <summary>
        /// Element id of the status div created by ScriptUpdateHtmlDiv and targeted by
        /// ScriptUpdateHtml.
        /// </summary>
        private string statusLabelId = "lblStatus";

        /// <summary>
        /// Attribute key store, created and disposed by the using block in Page_Load; every method
        /// that reads it must run inside that block.
        /// </summary>
        private DbKeyAttr dbka;

        /// <summary>
        /// Layout helper built by PrepareWebLayout; its buffered HTML is written out with GetText
        /// after each render call.
        /// </summary>
        private WebFormLayout wfl;

        /// <summary>
        /// When checked with "_all_", all forms' changes are gathered into one dictionary and
        /// posted once instead of after each form.
        /// </summary>
        private bool bSetCombined = false;

        #endregion Variables

        #region Request

        /// <summary>
        /// Handle command from Browser, e.g. SHOW INTRO, GET STATUS, SET PRINTER, etc.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The whole request runs as a delegate handed to TryCatch.
            TryCatch(delegate
            {
                // Debug output is enabled only by the exact string "true".
                bDebug = q("debug") == "true";
                fromImport = bq("fromImport");
                if (!fromImport)
                {
                    ShowPageHeader(4813);
                }

                // Edit redirects before any form markup is written; the return leaves the delegate
                // so nothing else runs.
                if (bq("cmdEditPrinter"))
                {
                    Response.Redirect("PrinterEdit.aspx?P_ID=" + q("p_id"));
                    return;
                }
                // Delete and strings2xml run without DbKeyAttr and without the selection form;
                // every other request goes through the using block below.
                if (q("cmd") == "delete")
                {
                    DeleteAttribute();
                }
                else if (q("cmd") == "strings2xml")
                {
                    Translate_PrepareStringsXml();
                }
                else
                {

                    // The using statement sets dbka's lifetime for the rest of the request;
                    // ShowSelectionForm already needs it for SetMemoKeys.
                    using (dbka = new DbKeyAttr())
                    {
                        string modelx = q("modelx");

                        // Must come first: it sets inP_ID, editXml, showAttrs, showApplyButtons,
                        // bSnmpTest and bSetCombined, and opens the form tag closed after the
                        // handlers.
                        ShowSelectionForm(modelx);

                        if (bDebug)
                        {
                            w("<p>xmlfile: " + Server.HtmlEncode(modelx));
                        }

                        // Copies the flags just set into wfl; the handlers below render through
                        // wfl.
                        PrepareWebLayout();

                        // The order of these tests sets the precedence when several command names
                        // arrive together: Get wins over Set, Set over Save. cmdSetFromAttributes
                        // only shows a device checklist, whose button then arrives as
                        // cmdSetSelectedFromAttributes and runs SetValues with fromAttributes
                        // true.
                        if (bq("cmdGet"))
                        {
                            GetParseShowDataForms(modelx);
                        }
                        else if (bq("cmdSetFromAttributes"))
                        {
                            ShowPrintersSelection();
                        }
                        else if (bq("cmdSet") || bq("cmdSetSelectedFromAttributes"))
                        {
                            SetValues(modelx, bq("cmdSetSelectedFromAttributes"));
                        }
                        else if (bq("cmdSaveAttributes") || bq("cmdSaveCommon"))
                        {
                            SaveAttributes(modelx, bq("cmdSaveCommon"));
                        }
                        else
                        {
                            ShowIntro();
                        }

                        // Closes the form opened in ShowSelectionForm, so the Set and Save buttons
                        // and "_attr_" checkboxes written by the handlers are submitted together
                        // with the selection fields.
                        w("</form>");
                    }
                }


                return;
            });
        }

        private void DeleteAttribute()
        {
            // p_id 0 addresses a common attribute; ShowField builds delete links with 0 for common
            // values and the device id otherwise.
            int? p_id = qiN("p_id");
            int? key = qiN("key");
            // Both values are required; if either is missing, only "Wrong request" is written and
            // nothing is deleted.
            if (!p_id.HasValue || !key.HasValue)
            {
                w("Wrong request");
                return;
            }
            VarValLog.DeleteVarVal(p_id.Value, key.Value);
            w("<p>Deleted.");
        }

        /// <summary>
        /// Selection form
        /// </summary>
        private void ShowSelectionForm(string modelx)
        {
            // A null result means no device was selected, which IsPrinterSelected later reports.
            inP_ID = qiN("P_ID");
            editXml = q("editXml") == "true";
            showAttrs = bq("showAttrs");

            bool isModelSpecified = !string.IsNullOrEmpty(modelx);

            // bSnmpTest and bSetCombined are reassigned only when a form file is given; otherwise
            // they keep their field defaults, true and false.
            if (isModelSpecified)
            {
                bSnmpTest = bq("");
                bSetCombined = bq("bSetCombined");
            }

            showAllForms = modelx == "_all_";
            // Example: P_ID 0 or modelx "_all_" gives false, so no per-field save checkboxes or
            // Set/Save buttons are offered.
            showApplyButtons = inP_ID.HasValue && inP_ID.Value != 0 && !showAllForms;

            dbka.SetMemoKeys();

            w("<form action=" + aspx + " method=post>");

            if (bDebug)
            {
                w(" <input type=checkbox name=debug value=true checked>" + "Debug" + " ");
            }
            // Clearing the ModelxFiles cache in edit mode makes the next GetXml read the form
            // files again, so hand edits show up.
            if (editXml)
            {
                w(" <input type=checkbox name=editXml value=true checked>" + "Edit XML");
                ModelxFiles.ClearCache();
            }

            // An empty model means "All Models", which wSelectPrinters and Modelx_HtmlSelect treat
            // as no filter.
            string model = q("model", "");

            w("<p>Device Model: " + DeviceModel_HtmlSelect(model));
            wSubmit("cmdSelect", "Select");
 
            w("<p>" + s("Print_Device") + ": "); // Print Device
            // Lists compatible devices, narrowed to the chosen model when one is set.
            wSelectPrinters(model);
            wSubmit("cmdEditPrinter", SN(DDK.Edit) /* Edit */, "Edit properties of print device");
            // Form list for the chosen model, with the "_all_" entry enabled by showAll true.
            w("<p>" + s("Config_Form") + ": " + Modelx_HtmlSelect(modelx, true, null, model));
            string attrTitle = "Attributes are user edited named values stored in database.";
            w("<span title='" + attrTitle + "'>");
            w("<input type=checkbox name=showAttrs" + (showAttrs ? " checked" : "") + ">"
                + s("Show_Attributes_and_Common"));
            w("</span> ");

            wInputCheckbox("bSnmpTest", "SNMP test connection", bSnmpTest);
            w("<p>");
            wSubmit("cmdIntro", s("Introduction_"), s("ConfigDev_Intro_ToolTip"));
            wSubmit("cmdGet", s("Get_Values_from_Devices"));
            // The combined-set checkbox is offered only with "_all_", the one case
            // SetValuesOnePrinter reads bSetCombined.
            if (modelx == "_all_")
            {
                string toolTip = "Set values of all forms combined at once, instead of one form at a time";
                w(" <span title='" + toolTip + "'>");
                wInputCheckbox("bSetCombined", "Set Combined", bSetCombined);
                w("</span>");
            }
            wSubmit("cmdSetFromAttributes", s("Set_Devices_from_Attributes"),
                s("ConfigDev_Set_Dev_ToolTip"));
            w(" ");
            // Writes a link for key 4816 through wKeyLink; the number is passed as it stands.
            wKeyLink(4816);
            // Links to the common-attribute editor, which uses P_ID=0 for common values.
            w(" | "
                + "<a href=Attr.aspx?mode=edit&P_ID=0>Edit Common</a>");
        }

        public static string Modelx_HtmlSelect(string modelx, bool showAll, Dictionary<string, bool> dExclude, string model)
        {
            // Builds a select of the forms that ModelxFiles.Model2FormTitle2XmlFile returns for
            // the model, each item's key being the title and its value the XML file name. Files
            // listed in dExclude are skipped and the current modelx is marked selected.
            StringBuilder sb = new StringBuilder();
            sb.Append("<select name=modelx>");
            // The "_all_" choice is placed before the form list.
            if (showAll)
                sb.Append("<option value='_all_'>" + PSVCore.Apps.Strings.String("PSV", "All_Forms", PsvConfig.GetLanguageId()) + "</option>");
            const int maxLen = 60;
            foreach (var item in ModelxFiles.Model2FormTitle2XmlFile(model))
            {
                if (dExclude != null && dExclude.ContainsKey(item.Value))
                {
                    continue;
                }
                // Titles over 60 characters are cut: a 75-character title shows its first 60
                // characters plus "...", while the full title stays in the option's title
                // attribute as a tooltip.
                string cutTitle = item.Key.Length > maxLen ? item.Key.Left(maxLen) + "..." : item.Key;
                sb.Append("<option value='" + item.Value + "'"
                    + (string.IsNullOrEmpty(item.Key) ? null : " title='" + item.Key + "'")
                    + (item.Value == modelx ? " selected" : "") + ">"
                    + cutTitle
                    + "</option>");
            }
            sb.Append("</select>");
            return sb.ToString();
        }

        public static string DeviceModel_HtmlSelect(string selectedModel)
        {
            // Lists every model that has form files, from the keys of
            // ModelxFiles.DeviceModel2XmlFiles, with the current model marked selected.
            StringBuilder sb = new StringBuilder();
            sb.Append("<select name=model>");

            // The empty value means no model filter.
            sb.Append("<option value=''>All Models</option>");

            foreach (string model in ModelxFiles.DeviceModel2XmlFiles.Keys)
            {
                sb.Append("<option value='" + model + "'" + (model == selectedModel ? " selected" : "") + ">" + model + "</option>");
            }

            sb.Append("</select>");
            return sb.ToString();
        }

        /// <summary>
        /// Web Layout parameters.
        /// </summary>
        private void PrepareWebLayout()
        {
            // A new WebFormLayout is made per request, so its duplicate-name map and buffer start
            // empty; it must be built after ShowSelectionForm has set the flags and after dbka
            // exists.
            wfl = new WebFormLayout();
            wfl.editXml = editXml;
            wfl.showAttrs = showAttrs;
            wfl.showApplyButtons = showApplyButtons;
            wfl.Server = Server;
            wfl.dbka = dbka;
            wfl.debug = bDebug;
        }

        /// <summary>
        /// Check if printer was selected.
        /// </summary>
        private bool IsPrinterSelected()
        {
            // Any value counts as selected, including 0 for all compatible devices; only null
            // writes the red message and stops the handler.
            if (inP_ID.HasValue)
            {
                return true;
            }
            w("<p>" + "<font color=red>" + "Please select a print device." + "</font>");
            return false;
        }

        private void wSelectPrinters(string model)
        {
            // The blank option posts an empty P_ID, which reads back as null (nothing selected).
            w("<select name='P_ID'><option value=''></option>");
            // Option value 0 stands for all compatible devices and is reselected when inP_ID is 0.
            w("<option value='0'" + (inP_ID.HasValue && inP_ID.Value == 0 ? " selected" : "") + ">All compatible</option>");
            // With 0 this walks the cached address-sorted set, and entries whose Model differs
            // from the chosen model are skipped.
            foreach (PSVPrinter p in EnumCompatiblePrinters(0))
            {
                if (!string.IsNullOrEmpty(model) && p.Model != model)
                    continue;
                w("<option value='" + p.P_ID + "'" + (inP_ID.HasValue && p.P_ID == inP_ID.Value ? " selected" : "")
                    + ">" + p.Address + ", " + p.Model + ", " + p.Location + ", " + p.Name
                    + "</option>");
            }
            w("</select>");
        }

        private SortedDictionary<string, PSVPrinter> dSortedAddress2Printer;
        private SortedDictionary<string, PSVPrinter> SortedAddress2CompatiblePrinter()
        {
            // Built once per page instance and reused by later enumerations. It sorts what
            // d.GetPrinter(0) returns through ModelxFiles.SelectSortPrinters, keeping only devices
            // whose Model has an entry in DeviceModel2XmlFiles.
            if (dSortedAddress2Printer == null)
            {
                dSortedAddress2Printer = ModelxFiles.SelectSortPrinters(d.GetPrinter(0),
                    delegate(PSVPrinter p)
                    {
                        return ModelxFiles.DeviceModel2XmlFiles.ContainsKey(p.Model);
                    });

            }
            return dSortedAddress2Printer;
        }

        private IEnumerable<PSVPrinter> EnumCompatiblePrinters(int p_id)
        {
            // Iterator: the body runs only when enumeration starts, so the "not found" exception
            // is raised by the caller's foreach, not by this call. A nonzero id yields exactly one
            // device; 0 yields every compatible device in address order.
            if (p_id != 0)
            {
                PSVPrinter pp = d.GetPrinter(p_id);
                // In import mode a device missing from the in-memory lookup is loaded from the
                // database and its VarVal entries are loaded before use.
                if (fromImport && pp == null)
                {
                    TraceUtil.LogMessage("Loading printer from database " + p_id);
                    pp = d.GetPrinterFromDb(p_id, pdbx);
                    if (pp != null)
                    {
                        pp.LoadVarVal();
                    }
                }
                if (pp == null)
                {
                    throw new ApplicationException("Printer not found in database, P_ID=" + p_id);
                }
                yield return pp;
            }
            else
            {
                foreach (PSVPrinter p in SortedAddress2CompatiblePrinter().Values)
                {
                    yield return p;
                }
            }
        }

        private IEnumerable<PSVPrinter> EnumSelectedPrinters(int p_id)
        {
            // A nonzero id yields that one device; 0 yields the compatible devices whose "p" +
            // P_ID checkbox, as rendered by ShowPrintersSelection, is set in the request.
            if (p_id != 0)
            {
                yield return d.GetPrinter(p_id);
            }
            else
            {
                foreach (PSVPrinter p in SortedAddress2CompatiblePrinter().Values)
                {
                    if (bq("p" + p.P_ID))
                    {
                        yield return p;
                    }
                }
            }
        }

        private IEnumerable<PSVPrinter> EnumFilterPrinters(int p_id)
        {
            // With the SNMP test on, only devices that answer are passed on; with it off, every
            // compatible device is passed on, responding or not.
            if (bSnmpTest) return AsyncSNMP.FilterRespondingPrinters(EnumCompatiblePrinters(p_id));
            return EnumCompatiblePrinters(p_id);
        }

        private void UpdateStatus(string msg)
        {
            // Wraps the message in a script that sets the status div's innerHTML, so progress
            // appears while the page is still loading.
            wf(WebLayout.ScriptUpdateHtml(statusLabelId, msg));
        }

        #endregion Request

        /// <summary>
        /// Show printer configuration.
        /// </summary>
        private void GetParseShowDataForms(string xmlfile)
        {
            // Gets values for each target device into the tables in turn. Nothing runs without a
            // device choice.
            if (!IsPrinterSelected())
            {
                return;
            }
            DateTime startTime = DateTime.Now;
            // Creates the status div that UpdateStatus writes into during the loop.
            w(WebLayout.ScriptUpdateHtmlDiv(statusLabelId));
            // A null value marks a device that succeeded; RespondedStatus counts the non-null ones
            // as errors.
            Dictionary<int, Exception> dResponded = new Dictionary<int, Exception>(); // p_id => Exception

            foreach (PSVPrinter p in EnumFilterPrinters(inP_ID.Value))
            {
                // If the browser has gone, the loop stops and no summary is written.
                if (!IsClientConnected())
                {
                    return;
                }
                // Each device's exception is captured instead of thrown, so one failing device
                // does not stop the others.
                dResponded[p.P_ID] = GetParseShowDataForms(p, xmlfile);
            }
            string red_s = RespondedStatus(inP_ID.Value, dResponded);
            // The elapsed time is a TimeSpan printed through its ToString.
            UpdateStatus("Done. Total time: " + (DateTime.Now.Subtract(startTime)) + red_s);
        }

        private string RespondedStatus(int p_id, Dictionary<int, Exception> dResponded)
        {
            // Every entry counts as a device, and each non-null exception adds one error line.
            // Example: three devices with one failure gives "Total Print Devices: 3 Errors: 1"
            // followed by one list item for the failed device's address, model and message.
            StringBuilder sb = new StringBuilder();
            int cnt = 0;
            int cntErr = 0;
            foreach (KeyValuePair<int, Exception> item in dResponded)
            {
                cnt++;
                if (item.Value != null)
                {
                    PSVPrinter p = d.GetPrinter(item.Key);
                    Exception err = item.Value;
                    sb.Append("<li>Error: " + p.Address + " : " + p.Model + " : " + err.Message);
                    cntErr++;
                }
            }
            return "<p>Total Print Devices: " + cnt + " Errors: " + cntErr + sb.ToString();
        }

        private Exception GetParseShowDataForms(PSVPrinter p, string xmlfile)
        {
            // The value returned by TryCatch for this delegate is what the caller records as this
            // device's error.
            return TryCatch(delegate
            {
                // Header row of the value table; its column widths match the field rows from
                // ShowField, so headers line up.
                wfl.ShowConfigTable(true, "#f0f0f0", "Title", "Current Value", "Attribute Name", "Attribute Value", "HTTP Name");

                wf(wfl.GetText(true));

                if (xmlfile != "_all_")
                {
                    // One form is editable only when a specific device is chosen; with "All
                    // compatible" it is shown read-only.
                    GetParseShowDataForm(p, xmlfile,inP_ID.Value != 0);
                }
                else
                {
                    // Every known form is shown read-only; a browser disconnect throws so the
                    // remaining forms for this device are skipped and the exception is recorded
                    // for it.
                    foreach(var item in ModelxFiles.FormTitles2XmlFiles)
                    {
                        if (!IsClientConnected())
                        {
                            throw new ApplicationException("Browser Cancel");
                        }
                        GetParseShowDataForm(p, item.Value,false);
                    }
                }
            });
        }

        private void GetParseShowDataForm(PSVPrinter p, string xmlfile, bool editableForm)
        {
            // Renders one form for one device, then the Set/Save buttons when the form is editable
            // or a divider otherwise.
            TryCatch(delegate
            {
                XmlDocument xd = ModelxFiles.GetXml(xmlfile);

                // A form file that cannot be loaded produces no output.
                if (xd == null)
                {
                    return;
                }

                if (!ModelxFiles.IsModelSupported(xd, p.Model))
                {
                    // Unsupported-model notes are written for single-form requests and in debug,
                    // but suppressed when walking all forms.
                    if (!showAllForms || bDebug)
                    {
                        w("<p>" + "Config form: '" + ModelxFiles.GetForm(xd).GetAttribute("Title")
                            + "'" + " " + "does not support print device model"
                            + ": " + p.Model + "</p>");
                    }
                    return;
                }

                XmlElement xeWebPage = ModelxFiles.GetForm(xd);
                if (xeWebPage == null)
                {
                    return;
                }
                // Heading link that reloads the page with cmdGet for this device and form only.
                wf("<p>"
                    + "<a href='" + aspx + "?p_id=" + p.P_ID + "&modelx=" + xmlfile + "&showAttrs=" + (showAttrs)
                    + "&cmdGet=show1" + "'" + " title='" + "Show this form only" + "'>"
                    + "Config Form" + ": "
                    + "<b>" + xeWebPage.GetAttribute("Title") + "</b>"
                    + " | " + "Print Device" + ": <b>" + p.Address + "</b>, " + p.Model + ", "
                    + p.Location + ", " + p.Name
                    + "</a>"
                    );
                string language = xeWebPage.GetAttribute("language");
                string xmlMjlSupport = xeWebPage.GetAttribute("mjlsupport");
                // Source of the values: a PJL form on a model for which IsMjlModel is true, with
                // mjlsupport exactly "true", is read through an MJL book; any other PJL form by
                // PJL commands; every other language by GET and HTML parsing. In debug, wf is
                // passed in so the readers can echo raw traffic.
                Dictionary<string, string> dName2Value = language == "PJL"
                    ? ((OBTAVEL.Common.Models.IsMjlModel(p) && !string.IsNullOrEmpty(xmlMjlSupport) && xmlMjlSupport == "true")
                    ? GetAndParseMjlData(p, xeWebPage, xeWebPage.GetAttribute("key"), bDebug ? new wDelegate(wf) : null)
                    : GetAndParsePjlData(p, xeWebPage, bDebug ? new wDelegate(wf) : null))
                    : PrepareGetParseWebPageFromDevice(p, xmlfile, xd, xeWebPage);
                bool xmlChanged = false;

                w("<p>" + xeWebPage.GetAttribute("description"));
                // ShowField sets xmlChanged only in edit mode, when a field had no key and one was
                // created from its title.
                wfl.ShowConfigFormWithValues(p, xeWebPage, dName2Value, ref xmlChanged, editableForm);
                wf(wfl.GetText(true));

                // Saves the form XML with the generated keys so the next load finds them.
                if (xmlChanged)
                {
                    ModelxFiles.SaveXml(xd, xmlfile);
                }
                // The buttons are rendered inside the page form, so they submit the shown field
                // values under each field's key.
                if (editableForm)
                {
                    wfl.ShowConfigTable(true, null, null,
                    "<input type=submit name=cmdSet value='Set to Device'"
                    + " title='Apply values to selected print device'>",
                    "<input type=submit name=cmdSaveAttributes value='Save as Attributes'"
                    + " title='Save selected values as Attributes for this Print Device'>"
                    + "<p><input type=submit name=cmdSaveCommon value='Save as Common *'"
                    + " title='Save selected values as Common Attributes for all Print Devices'>"
                     ,
                    "", null);
                    wf(wfl.GetText(true));
                }
                else
                {
                    w("<hr size=1 color=silver>");
                }
            });
        }

        /// <summary>
        /// Display checkboxes to select printer(s) to which attributes will be applied.
        /// </summary>
        private void ShowPrintersSelection()
        {
            // Client-side helper that ticks a checkbox by id; the SNMP loop below calls it for
            // each device that answers.
            w("<script>"
            + "function CheckBox(x) {var cb=document.getElementById(x); cb.checked=true;}"
            + "</script>"
            );
            // The iterator is walked twice, once to list and once for SNMP, which runs its body
            // again each time; for 0 the second walk reuses the cached sorted set.
            IEnumerable<PSVPrinter> polled = EnumCompatiblePrinters(inP_ID.Value);
            foreach (PSVPrinter p in polled)
            {
                // Boxes start unchecked; ids "p" + P_ID match the names EnumSelectedPrinters tests
                // for.
                w("<br><input type=checkbox id=p" + p.P_ID + " name=p" + p.P_ID
                        + ">" + p.Address + ", " + p.Model + ", " + p.Location + ", " + p.Name);
            }
            wf("<p>" + "Checking status of print devices..."); // Checking status of print devices
            // Devices are ticked as answers arrive, so the list appears at once and fills in while
            // polling continues.
            foreach (PSVPrinter p in AsyncSNMP.FilterRespondingPrinters(polled))
            {
                wf("<script>CheckBox('p"+p.P_ID+"')</script>\r\n");
            }
            // Submits the ticked boxes as cmdSetSelectedFromAttributes, which Page_Load routes to
            // SetValues with fromAttributes true.
            w("<p><input type=submit name=cmdSetSelectedFromAttributes value='Set Selected Devices from Attributes'>");
        }

        /// <summary>
        /// Save attributes.
        /// </summary>
        private void SaveAttributes(string xmlfile, bool saveCommon)
        {
            // Common values are stored under p_id 0. A device choice of 0 (All compatible) also
            // passes 0 on the else branch.
            if (saveCommon)
            {
                SaveAttributes(0, xmlfile, saveCommon);
            }
            else if (inP_ID.HasValue)
            {
                SaveAttributes(inP_ID.Value, xmlfile, saveCommon);
            }
            else
            {
                w("<p>" + "Please select print device" + "!");
            }
        }

        private void SaveAttributes(int p_id, string xmlfile, bool saveCommon)
        {
            // Walks every Field in the document (the //Field path is not limited to this WebPage)
            // that has both Name and key. Only fields whose "_attr_" + key checkbox came with the
            // request are stored, under the attribute key that AttrName2KeyAddDb returns.
            XmlDocument xd = ModelxFiles.GetXml(xmlfile);
            XmlElement xeWebPage = (XmlElement)xd.SelectSingleNode("//WebPage");
            // One timestamp is shared by all fields saved in this request.
            DateTime now = DateTime.Now;
            foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
            {
                if (xeField.HasAttribute("Name") && xeField.HasAttribute("key"))
                {
                    string key = xeField.GetAttribute("key");
                    bool isChecked = bq("_attr_" + key); // check for checkbox
                    if (isChecked)
                    {
                        // The attribute key is obtained with AttrName2KeyAddDb before validation,
                        // so a checked field yields a key even when its value is then rejected.
                        int k = dbka.AttrName2KeyAddDb(key);
                        string value = q(key);
                        if (ValidateValueRegex(xeField, value))
                        {
                            string type = xeField.GetAttribute("Type");
                            // The display form is stored, so a select keeps its option title;
                            // SetValuesOnePrinterOneFormPrepare turns the title back into the
                            // option value with SelectOptionTitle2Value.
                            string displayValue = wfl.Value2DisplayValue(xeField, value);
                            if (bDebug)
                            {
                                wf("<p>" + "Saving Attribute: " + "p_id=" + p_id + " key=" + k + " name=" + key + " value=" + Server.HtmlEncode(value)
                                    + " displayValue=" + Server.HtmlEncode(displayValue));
                            }
                            VarValLog.SaveVarVal(dbka.pdb, new VarValLog(p_id, k, displayValue, now));
                            w("<li>" + (saveCommon ? "Common " : "") + "Attribute " + "Saved" + ": "
                            + key + " = " + Server.HtmlEncode(displayValue));
                        }
                    }
                }
            }
        }

        private Dictionary<string, string> PrepareGetParseWebPageFromDevice(PSVPrinter p, string xmlfile, XmlDocument xd,
            XmlElement xeWebPage)
        {
             // Fetches and parses the current values of one HTTP form from one device.
             string status;
            // Only while showStatus is on, which Get leaves set and SetValues turns off, is the
            // progress line pushed into the status div.
            if (showStatus)
            {
                string urlForStatusMessage = xmlfile.Replace(".xml", "").Replace("\\", "_");
                string url = "getting_" + p.P_ID + "_" + urlForStatusMessage;
                status = "<p>" + "Getting" + ": "
                    + "<b>" + xeWebPage.GetAttribute("Title") + "</b>"
                    + " " + "from" + ": "
                    + "<b>" + p.Address + "</b>"
                    + " ... ";
                UpdateStatus(status);
            }
            // The element list names each field to extract, adding an entry for AltName where
            // present, so HtmlParser can find either name.
            List<ElementType> lst = wfl.Xml2Elements(xeWebPage, p);
            string urlGet = xeWebPage.GetAttribute("Get");
            // The form's Get attribute is the page path on the device; the device password and
            // HTTPS flag come from the PSVPrinter.
            Dictionary<string, string> dName2Value = GetAndParseWebPage(p.Address, urlGet, p.GetPassword(), lst, p.useHTTPS);
            return dName2Value;
        }

        public Dictionary<string, string> GetAndParseWebPage(string address, string urlGet,
            string password, List<ElementType> lst, bool useHTTPS)
        {
            try
            {
                if (bDebug) wf("<li>Getting: " + address + "/" + urlGet);
                // Request and response logging happens only when the Config folder exists under
                // the tmp directory.
                if (TmpConfigFolderExists)
                    LogGet(address, urlGet);
                string page = null;
                try
                { // First Time we try with Digest Auth, because this is used by MFPs that do not have NTLM.
                    // The first attempt passes useDigest true.
                    page = HttpGet(address, urlGet, password, useHTTPS, true);
                }
                catch (Exception err)
                {
                    // The retry is chosen by a substring of the exception message: any message
                    // containing "Unauthorized" triggers a second GET with useDigest false, which
                    // InitAuth maps to basic authentication.
                    if (err.Message.ToString().Contains("Unauthorized"))
                    {    // This is used by LPs that do not have Digest.
                        page = HttpGet(address, urlGet, password, useHTTPS, false);
                        err = null;
                    }
                    else
                    {
                        if (TmpConfigFolderExists)
                            LogError(err);
                        // For other errors the page stays null and the exception is not rethrown
                        // here, so the empty-response check below raises instead.
                        wf("<p>" + "Error" + ": " + err.Message + " ... will retry in 30 seconds ... ");
                        System.Threading.Thread.Sleep(30);
                    }
                }

                // A null or empty page, including one left by a failed first attempt, is turned
                // into an "Empty response" exception.
                if (string.IsNullOrEmpty(page))
                {
                    throw new ApplicationException("Empty response");
                }
                if (bDebug)
                {
                    w("<pre>" + Server.HtmlEncode(page) + "</pre>");
                }
                HtmlParser htmlParser = new HtmlParser(page);
                // The result maps each element name to its parsed value; names not found on the
                // page may be absent or map to null.
                Dictionary<string, string> content = htmlParser.GetValuesForElements(lst);
                if (bDebug)
                {
                    // Debug listing distinguishes a name present with a null value ("{null}") from
                    // a name missing from the result ("{not found?}").
                    foreach (ElementType et in lst)
                    {
                        w("<li>" + et.name + " : " + et.type + " : " + (content.ContainsKey(et.name) ?
                            (content[et.name] == null ? "{null}" : content[et.name]) : "{not found?}")
                        );
                    }
                }
                if (TmpConfigFolderExists)
                    LogGetResponse(address, urlGet, page, content);
                return content;
            }
            catch (Exception err)
            {
                if (TmpConfigFolderExists)
                    LogError(err);
                // The bare throw keeps the original exception and stack after logging.
                throw;
            }
        }

        /// <summary>
        /// Set values.
        /// </summary>
        private void SetValues(string modelx, bool fromAttributes)
        {
            // Writes values to each target device, collects per-device errors and writes a
            // summary; nothing runs without a device choice.
            if (!IsPrinterSelected())
            {
                return;
            }
            DateTime startTime = DateTime.Now;
            // Status div updates are turned off for Set so the per-field listings are not
            // overwritten.
            showStatus = false;
            Dictionary<int, Exception> dResponded = new Dictionary<int, Exception>(); // p_id => Exception
            foreach (PSVPrinter p in EnumFilterPrinters(inP_ID.Value))
            {
                if (!IsClientConnected())
                {
                    return;
                }
                // The per-device outcome is also appended to the Set log file; TraceUtil.TryLog
                // wraps the write.
                Exception err = SetValuesOnePrinter(p, modelx, fromAttributes);
                dResponded[p.P_ID] = err;
                TraceUtil.TryLog(delegate
                {
                    LogSet(p, modelx, err);
                });
            }
            w(RespondedStatus(inP_ID.Value, dResponded));
            w("<p>Done. Total time: " + (DateTime.Now.Subtract(startTime)));
        }

        private Exception SetValuesOnePrinter(PSVPrinter p, string modelx, bool fromAttributes)
        {
            // Runs one device's Set through TryCatch and returns its result as that device's
            // error.
            return TryCatch(delegate
            {
                if (modelx == "_all_")
                {
                    // Combined posting goes to this fixed path on the device, and hidden fields
                    // are not added.
                    string urlSet = "printer/default.cgi";
                    bool postEach = !bSetCombined;
                    // IsXipModel devices always get a separate POST per form, even when combined
                    // posting was requested.
                    if (IsXipModel(p.Model))
                    {
                        postEach = true;
                    }
                    Dictionary<string, string> dName2ValueNew = new Dictionary<string, string>();
                    foreach (var item in ModelxFiles.FormTitles2XmlFiles)
                    {
                        // In combined mode the shared dictionary gathers every form's changes; a
                        // name set by two forms keeps the later form's value.
                        if (SetValuesOnePrinterOneForm(p, item.Value, fromAttributes, dName2ValueNew, postEach))
                        {
                            // A 3000 ms pause follows each form that actually wrote to the device,
                            // and none follows a form with no changes or an unsupported model.
                            System.Threading.Thread.Sleep(3000);
                        }
                    }
                    if (!postEach)
                    {
                        SetValuesPostData(p, urlSet, dName2ValueNew, null);
                    }
                }
                else
                {
                    // A single form always posts right away.
                    SetValuesOnePrinterOneForm(p, modelx, fromAttributes, null, true);
                }
            });
        }

        private bool SetValuesOnePrinterOneForm(PSVPrinter p, string modelx, bool fromAttributes,
            Dictionary<string, string> dName2ValueNew, bool postEach)
        {
            // Throwing here aborts the remaining forms for this device; the exception becomes its
            // recorded error.
            if (!IsClientConnected())
            {
                throw new ApplicationException("Browser Cancel");
            }

            if (postEach)
            {
                // A fresh dictionary replaces the argument, so a form posted on its own never adds
                // to the caller's combined set.
                dName2ValueNew = new Dictionary<string, string>();
            }

            XmlDocument xd = ModelxFiles.GetXml(modelx);
            // The form element is taken from the first WebPage in the document.
            XmlElement xeWebPage = (XmlElement)xd.SelectSingleNode("//WebPage");
            // Forms whose models do not include this device are skipped with false and no output.
            if (!ModelxFiles.IsModelSupported(xd, p.Model))
            {
                return false;
            }

            wf("<p>" + "Set " + p.Address + ", " + p.Model
                    + " Form" + (fromAttributes ? " From Attributes" : null)
                    + ": " + "<b>" + xeWebPage.GetAttribute("Title") + "</b>"
                );

            // PJL forms take a separate path and ignore postEach.
            if (xeWebPage.GetAttribute("language") == "PJL")
            {
                return SetValuesOnePrinterOneFormPJL(p, fromAttributes, xeWebPage);
            }
            string urlSet = xeWebPage.GetAttribute("Set");

            if (string.IsNullOrEmpty(urlSet))
                throw new ApplicationException("Format of XML file: '" + "Set" + "'" + " attribute missing");

            // Current device values are fetched first so only fields that differ are posted.
            Dictionary<string, string> dName2ValueOld = PrepareGetParseWebPageFromDevice(p, modelx, xd, xeWebPage);
            SetValuesOnePrinterOneFormPrepare(p, xeWebPage, fromAttributes, dName2ValueOld, dName2ValueNew);

            if (!postEach)
            {
                // In combined mode nothing is sent here, and false means no pause is needed.
                return false; // we will post at the end
            }
            // The form's PostHidden value, if any, is sent ahead of the field values.
            return SetValuesPostData(p, urlSet, dName2ValueNew, xeWebPage.GetAttribute("PostHidden"));
        }

        private void SetValuesOnePrinterOneFormPrepare(PSVPrinter p, XmlElement xeWebPage, bool fromAttributes,
            Dictionary<string, string> dName2ValueOld, Dictionary<string, string> dName2ValueNew)
        {
            // Fills dName2ValueNew with the fields to send and lists each one as checkbox, changed
            // or not changed; fields without Name or not supported for the device model are
            // skipped.
            w("<ul>");
            // IsXipModel devices get every valid field sent, changed or not.
            bool isXip = IsXipModel(p.Model);
            foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
            {
                if (!xeField.HasAttribute("Name"))
                {
                    continue;
                }
                if (!WebFormLayout.IsFieldModelSupported(p, xeField))
                {
                    continue;
                }
                string name = xeField.GetAttribute("Name");
                string key = xeField.GetAttribute("key");

                string type = xeField.GetAttribute("Type");

                string conditionKey = xeField.GetAttribute("conditionKey");
                string conditionValueEq = xeField.GetAttribute("conditionValueEq");
                string value = null;
                string oldDisplayValue = null;

                bool isCommon = false;
                // A field with both conditionKey and conditionValueEq is sent only when the field
                // whose key is conditionKey holds exactly that value.
                if (!string.IsNullOrEmpty(conditionKey) && !string.IsNullOrEmpty(conditionValueEq))
                {
                    // The XPath starts with //, so the condition field may sit anywhere in the
                    // document, not only in this WebPage.
                    XmlElement xeConditionField = (XmlElement)xeWebPage.SelectSingleNode("//Field" + "[@" + "key" + "='" + conditionKey+"']");
                    if (xeConditionField == null)
                    {
                        w("<p>Error in XML: can not find condition field with key=" + conditionKey);
                        continue;
                    }
                    string conditionName = xeConditionField.GetAttribute("Name");
                    // A value about to be sent wins over the device's current one, so a condition
                    // field changed earlier in this pass, or by an earlier form in combined mode,
                    // already counts. Example: conditionValueEq "1" with the condition field's new
                    // value "1" keeps the field; new value "0", or no value at all, skips it.
                    string conditionValue =  dName2ValueNew.ContainsKey(conditionName) ? dName2ValueNew[conditionName] :  (dName2ValueOld.ContainsKey(conditionName) ? dName2ValueOld[conditionName] : null);
                    if (string.IsNullOrEmpty(conditionValue) || conditionValue != conditionValueEq)
                    {
                        if (bDebug)
                        {
                            w("<br> Field: " + key  + " skipped for conditionKey: " + conditionKey + " expected: " + conditionValueEq + " actual: " + conditionValue);
                        }
                        continue;
                    }
                }

                if (fromAttributes)
                {
                    int? k = dbka.AttrName2KeyDb(key);
                    if (k.HasValue)
                    {
                        // Reads the device's own attribute, or the common one when the device has
                        // none; isCommon reports which, and a "*" marks common values in the
                        // listing.
                        oldDisplayValue = dbka.ReadAttributeOrCommonTrim(p.P_ID, k.Value, out isCommon);
                        string v = (type == "select") ?
                            wfl.SelectOptionTitle2Value(xeField, oldDisplayValue)
                            : oldDisplayValue;
                        // A select's stored title is mapped back to its option value; if no option
                        // title matches, the stored text is sent as it is.
                        value = v == null ? oldDisplayValue : v;
                    }
                }
                else
                {
                    // Otherwise the value comes from the form field named by the key, and its
                    // display form is used for the listing.
                    value = q(key);
                    oldDisplayValue = wfl.Value2DisplayValue(xeField, value);
                }
               

                // #sfr497 #SSD this is used to display the correct Name during the checkbox update condition.
                // e.g LDAP is changing between "LDAP_Allow_All" and "LDAP_Allow_Level1_and_Level2"
                // both sharing the same key but displaying differently. 
                string chkName;
                // The name the device page actually returned is preferred, falling back to
                // AltName, so the value is posted under the name the device is using now.
                if (dName2ValueOld.ContainsKey(name))
                {
                    chkName = name;
                }
                else // try if there is alternative name for checkbox
                {
                    if (xeField.HasAttribute("AltName"))
                        chkName = xeField.GetAttribute("AltName");
                    else
                        chkName = name;
                }

                // Fields with no value or failing their regexValidate pattern are left out.
                if (value == null || !ValidateValueRegex(xeField, value))
                {
                    continue;
                }

                string title = xeField.GetAttribute("Title");

                // Checkbox fields are sent on every pass regardless of the old value; the type is
                // matched case-insensitively here.
                if (string.Compare(type, "checkbox", true) == 0)
                {
               
                    dName2ValueNew[chkName] = value;
                    w("<li>" + "Checkbox" + ": " + title + " : " + Server.HtmlEncode(oldDisplayValue)
                        + ((isCommon) ? " *" : null));
                }
                else if (isXip ||
                   (!dName2ValueOld.ContainsKey(chkName))
                   || HttpUtility.HtmlDecode(dName2ValueOld[chkName]) != value)
                {
                    dName2ValueNew[chkName] = value;
                    w("<li>" + "Changed"
                        + ": " + title + ": " + Server.HtmlEncode(oldDisplayValue)
                        + (isCommon ? " *" : null));
                    if (bDebug)
                        w(" Name=" + chkName + " Value=" + Server.HtmlEncode(value) + " OldValue=" + dName2ValueOld[chkName]);
                }
                else
                {
                    w("<li>" + "Not changed" + ": " + title + ": " + Server.HtmlEncode(oldDisplayValue)
                        + ((isCommon) ? " *" : null));
                }
            }
            w("</ul>");
        }

        private bool ValidateValueRegex(XmlElement xeField, string value)
        {
            // A field with no pattern, or an empty value, passes. A value that fails the pattern
            // writes a red message with the field's Description and returns false. A pattern that
            // cannot be used is logged and the value is accepted.
            string regexValidate = xeField.GetAttribute("regexValidate");
            if (!string.IsNullOrEmpty(regexValidate) && !string.IsNullOrEmpty(value))
            {
                try
                {
                    // Example: pattern "^\d+$" with value "12a" fails, while "12" passes.
                    if (!Regex.IsMatch(value, regexValidate))
                    {
                        w("<li>" + "<font color=red>" + "Wrong value:" + " '" + Server.HtmlEncode(value) + "'" + " "
                            + "for field:" + " " + "'" + xeField.GetAttribute("Title") + "'"
                            + " required: " + "'" + xeField.GetAttribute("Description") + "'" + "</font>");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    w("<li>" + "<font color=red>" + "Error regexValidate" + ": " + "'" + regexValidate + "'" + " " + "for field:" + " " + "'" + xeField.GetAttribute("Title") + "</font>");
                }
            }
            return true;
        }

        private bool SetValuesPostData(PSVPrinter p, string urlSet, Dictionary<string, string> dName2ValueNew,
            string postHidden)
        {
            // Posts the gathered values and returns true only when a POST was sent.
            try
            {
                string address = p.Address + ", " + p.Model;
                // With nothing gathered, no request is made and false is returned.
                if (dName2ValueNew.Count > 0)
                {
                    string postData = VelrotroWeb.PackAttributesForPost(dName2ValueNew);
                    wf("<p>" + "Posting to" + ": " + address + "...");
                    if (!string.IsNullOrEmpty(postHidden))
                    {
                        // Hidden form fields go first, joined to the packed values with "&".
                        postData = postHidden + "&" + postData;
                    }

                    if (bDebug)
                    {
                        wf("<p>" + urlSet + "<br>" + postData + "<p>");
                    }

                    if (TmpConfigFolderExists)
                        LogPost(p.Address, urlSet, postData);
                    // The first attempt passes useDigest true; the catch below repeats the whole
                    // post with useDigest false.
                    string response = HttpPost(p.Address, p.GetPassword(), urlSet, postData, p.useHTTPS, true); //need to use digest
                    if (TmpConfigFolderExists)
                        LogPostResponse(p.Address, urlSet, response);
                    wf("<p>" + "Done" + ". " + address + " " + "Please wait device to restart (30+ seconds)...");
                    // After a successful post, names that mirror database columns are copied into
                    // the Printer row.
                    UpdateSystemData(p, dName2ValueNew);
                    return true;
                }
                else
                {
                    wf("<p>" + "No changes" + ". " + address);
                    return false;
                }
            }
            catch (Exception errDigest)
            {
                try
                {
                    string address = p.Address + ", " + p.Model;
                    // Only a message containing "Unauthorized" leads to the second attempt; for
                    // any other exception control falls past this block to the logging and rethrow
                    // below.
                    if (errDigest.Message.ToString().Contains("Unauthorized"))
                    {
                        errDigest = null;
                        if (dName2ValueNew.Count > 0)
                        {
                            string postData = VelrotroWeb.PackAttributesForPost(dName2ValueNew);
                            wf("<p>" + "Posting to" + ": " + address + "...");
                            if (!string.IsNullOrEmpty(postHidden))
                            {
                                postData = postHidden + "&" + postData;
                            }

                            if (bDebug)
                            {
                                wf("<p>" + urlSet + "<br>" + postData + "<p>");
                            }

                            if (TmpConfigFolderExists)
                                LogPost(p.Address, urlSet, postData);
                            // The second attempt passes useDigest false, which IpwHttp.InitAuth
                            // maps to basic authentication.
                            string response = HttpPost(p.Address, p.GetPassword(), urlSet, postData, p.useHTTPS, false);
                            if (TmpConfigFolderExists)
                                LogPostResponse(p.Address, urlSet, response);
                            wf("<p>" + "Done" + ". " + address + " " + "Please wait device to restart (30+ seconds)...");
                            UpdateSystemData(p, dName2ValueNew);
                            return true;
                        }
                        else
                        {
                            wf("<p>" + "No changes" + ". " + address);
                            return false;
                        }
                    }
                }
                catch (Exception err)
                {
                    TraceUtil.LogError(err);
                    if (TmpConfigFolderExists)
                        LogError(err);
                    // A failure of the second attempt is logged and rethrown as its own exception.
                    throw;
                }
                // Reached only when the first failure was not "Unauthorized"; the bare throw
                // rethrows that first exception.
                TraceUtil.LogError(errDigest);
                if (TmpConfigFolderExists)
                    LogError(errDigest);
                throw;
            }
        }

        /// <summary>
        /// True for five exact model strings; these devices get a separate POST per form and every
        /// valid field sent.
        /// </summary>
        private bool IsXipModel(string model)
        {
            // separate POST for every form
            return model == "B710n" || model == "B720n" || model == "B730n"
                || model == "B6500" || model == "B930";
        }

        private void UpdateSystemData(PSVPrinter p, Dictionary<string, string> dName2ValueNew)
        {
            // Runs only when at least one of the watched field names was posted.
            if (dName2ValueNew.ContainsKey(hFldName) ||
                dName2ValueNew.ContainsKey(hFldLocation) ||
                dName2ValueNew.ContainsKey(hFldContact) ||
                dName2ValueNew.ContainsKey(hFldWebPassword) ||
                dName2ValueNew.ContainsKey(hFldSnmpReadCommunity)
                )
            {
                w("<p>" + "System data changed. Updating database and cache.");
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    // One UPDATE on the Printer row for this P_ID; the in-memory PSVPrinter is
                    // changed too so cached lookups show the new values.
                    DotSqlBuilder o = db.DotSql.Update.Tbl("Printer");
                    if (dName2ValueNew.ContainsKey(hFldName))
                    {
                        p.Name = dName2ValueNew[hFldName];
                    }
                    // Name is always in the SET list, with the new value or the current one, so
                    // the optional fields are appended after it with CM.
                    o = o.Set.Fld("Name").EQ.Val(p.Name);
                    if (dName2ValueNew.ContainsKey(hFldLocation))
                    {
                        p.Location = dName2ValueNew[hFldLocation];
                        o = o.CM.Fld("Location").EQ.Val(p.Location);
                    }
                    if (dName2ValueNew.ContainsKey(hFldContact))
                    {
                        p.Contact = dName2ValueNew[hFldContact];
                        o = o.CM.Fld("Contact").EQ.Val(p.Contact);
                    }
                    if (dName2ValueNew.ContainsKey(hFldWebPassword))
                    {
                        // For a new web password the Pwd column is set to null and the value is
                        // stored separately, after the UPDATE, through SaveEncVarVal with key
                        // 9011.
                        o = o.CM.Fld("Pwd").EQ.Val(null);
                    }
                    if (dName2ValueNew.ContainsKey(hFldSnmpReadCommunity))
                    {
                        p.Community = dName2ValueNew[hFldSnmpReadCommunity];
                        o = o.CM.Fld("Community").EQ.Val(p.Community);
                    }
                    o = o.Where.Fld("P_ID").EQ.Int(p.P_ID);
                    o.Exec();
                    if (dName2ValueNew.ContainsKey(hFldWebPassword))
                    {
                        p.SaveEncVarVal(db, 9011, dName2ValueNew[hFldWebPassword], DateTime.Now);
                    }
                }
            }
        }

        /// <summary>
        /// Plain HTTP goes through the IPWorks component and HTTPS through VelrotroWeb.
        /// </summary>
        private bool useIpWorks(bool useHTTPS) { return !useHTTPS; }
        private string HttpPost(string address, string password, string urlSet, string postData,
            bool useHTTPS, bool useDigest)
        {
            if (useIpWorks(useHTTPS))
            {
                string urlPrefix = "http://";
                string url = urlPrefix + address + "/" + urlSet;
                TraceUtil.InstanceLogTrace("IPWorks Post: " + url);
                using (IpwHttp http = new IpwHttp(false))
                {
                    // A new component is made per request and disposed right after.
                    return http.Post(url, "root", password, postData, useDigest);
                }
            }
            else
            {
                return VelrotroWeb.Post(address, urlSet, postData, password, useHTTPS, useDigest);
            }
        }

        private string HttpGet(string address, string urlGet, string password, bool useHTTPS, bool useDigest)
        {
            if (useIpWorks(useHTTPS))
            {
                using (IpwHttp http = new IpwHttp(false))
                {
                    // Same URL rule as HttpPost: plain http, user "root".
                    return http.Get("http://" + address + "/" + urlGet, "root", password, useDigest);
                }
            }
            else
            {
                return VelrotroWeb.Get(address, urlGet, password, useHTTPS, useDigest);
            }
        }

        /// <summary>
        /// Wraps one IPWorks Http component: response text is collected from OnTransfer events into
        /// sb, and response headers are kept only when the constructor asked for them. sb is
        /// cleared at the start of each call, so one instance handles one request at a time.
        /// </summary>
        private class IpwHttp : IDisposable
        {

            public nsoftware.IPWorks.Http http1;

            public Dictionary<string, string> dHeaders;

            public StringBuilder sb = new StringBuilder();

            public IpwHttp(bool saveHeaders)
            {
                http1 = new nsoftware.IPWorks.Http();
                http1.OnTransfer += new nsoftware.IPWorks.Http.OnTransferHandler(http1_OnTransfer);
                if (saveHeaders)
                {
                    dHeaders = new Dictionary<string, string>();
                    http1.OnHeader += new nsoftware.IPWorks.Http.OnHeaderHandler(http1_OnHeader);
                }
            }

            public void Dispose()
            {
                if (http1 != null)
                {
                    http1.Dispose();
                }
            }

            void http1_OnTransfer(object sender, nsoftware.IPWorks.HttpTransferEventArgs e)
            {
                // Only incoming chunks are appended, so the request body itself never ends up in
                // the returned text.
                if (e.Direction == 1) // input from server
                {
                    sb.Append(e.Text);
                }
            }

            void http1_OnHeader(object sender, nsoftware.IPWorks.HttpHeaderEventArgs e)
            {
                // A repeated header name keeps its last value.
                dHeaders[e.Field] = e.Value;
            }

            public string Get(string url, string username, string password, bool useDigest)
            {
                InitAuth(username, password, useDigest);
                if (dHeaders != null)
                {
                    dHeaders.Clear();
                }
                sb.Length = 0;
                http1.Get(url);
                return sb.ToString();
            }

            private void InitAuth(string username, string password, bool useDigest)
            {
                // With a null password, User, Password and AuthScheme are not set on the
                // component. Otherwise digest or basic is chosen by the flag.
                if (password != null)
                {
                    http1.User = username;
                    http1.Password = password;
                    if (useDigest)
                        http1.AuthScheme = HttpAuthSchemes.authDigest;
                    else
                        http1.AuthScheme = HttpAuthSchemes.authBasic;
                }
                if (dHeaders != null)
                {
                    dHeaders.Clear();
                }
                // Clearing here also covers Post, which does not clear the buffer itself.
                sb.Length = 0;
            }

            public string Post(string url, string username, string password, string postData, bool useDigest)

            {
                InitAuth(username, password, useDigest);
                // PostData is set before Post so the component sends it as the body; the returned
                // text is what OnTransfer collected.
                http1.PostData = postData;
                http1.Post(url);
                return sb.ToString();
            }
        }

        #region Log

        private string _tmpConfigFolder;
        private string TmpConfigFolder
        {
            get
            {
                // Resolved once per page instance. A missing folder is cached as an empty string,
                // so TmpConfigFolderExists stays false without checking the disk again, and
                // creating the folder is what turns the request logs on.
                if (_tmpConfigFolder == null)
                {
                    _tmpConfigFolder = PsvConfig.TmpDirectory + "\\Config";
                    if (!System.IO.Directory.Exists(_tmpConfigFolder))
                    {
                        _tmpConfigFolder = ""; // short cut TmpConfigFolderExists
                    }
                }
                return _tmpConfigFolder;
            }
        }

        private bool TmpConfigFolderExists { get { return TmpConfigFolder != ""; } }

        private void AppendConfigLog(string msg)
        {
            // Every log line of this page goes to _ConfigLog.txt inside the Config folder.
            System.IO.File.AppendAllText(TmpConfigFolder + "\\_ConfigLog.txt", msg);
        }

        /// <summary>
        /// Appended after " | " in GET and POST log lines.
        /// </summary>
        private string logMsg;

        private void LogGet(string address, string urlGet)
        {
            // Writes run through TraceUtil.TryLog, one per event.
            TraceUtil.TryLog(delegate
            {
                AppendConfigLog("\r\n#GET# " + DateTimeUtil.NowDateTimeDecimals() + " "
                    + address + " " + urlGet + " | " + logMsg
                    + "\r\n");
            });
        }

        private void LogGetResponse(string address, string urlGet, string page, Dictionary<string, string> dName2Value)
        {
            TraceUtil.TryLog(delegate
            {
                // Logs each parsed name=value pair, then saves the whole page to its own file.
                // Example: urlGet "a/b.htm" gives a file name "Get_" + address + "_a-b_" +
                // timestamp + ".htm".
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> item in dName2Value)
                {
                    sb.AppendLine(item.Key + "=" + item.Value);
                }
                AppendConfigLog("#GET RESPONSE# len=" + page.Length + "\r\n"
                    + sb.ToString()
                    );
                System.IO.File.WriteAllText(TmpConfigFolder
                    + "\\Get_" + address + "_" + urlGet.Replace("/", "-").Replace(".htm", "") + "_" + DateTimeUtil.NowDateTimeName() + ".htm", page);
            });
        }

        private void LogPost(string address, string urlSet, string postData)
        {
            TraceUtil.TryLog(delegate
            {
                AppendConfigLog("\r\n#POST# " + DateTimeUtil.NowDateTimeDecimals() + " "
                    + address + " " + urlSet + " | " + logMsg
                    + "\r\n" + postData + "\r\n"
                    );
            });
        }

        private void LogPostResponse(string address, string urlSet, string response)
        {
            // Logs only the response length in the shared log; the body goes to a Post_ file named
            // like the Get_ files.
            TraceUtil.TryLog(delegate
            {
                AppendConfigLog("#POST RESPONSE# len: " + response.Length + "\r\n");
                System.IO.File.WriteAllText(TmpConfigFolder
                    + "\\Post_" + address + "_" + urlSet.Replace("/", "-").Replace(".htm", "") + "_" + DateTimeUtil.NowDateTimeName() + ".htm", response);
            });
        }

        private void LogError(Exception ex)
        {

            TraceUtil.TryLog(delegate
            {
                AppendConfigLog("#ERROR# " + ex.Message + "\r\n");
            });
        }

        #endregion Log

        /// <summary>
        /// Show how to use, with config web page links.
        /// </summary>
        private void ShowIntro()
        {
            // Clearing the cache makes the intro and the matrix reflect the current form files.
            ModelxFiles.ClearCache();
            w("<p>");
            ShowIntroFromFile();
            ShowModelsFormsMatrix2();
            // The per-form matrix and the field listing are shown only in debug.
            if (!bDebug)
            {
                return;
            }
            ShowModelsFormsMatrix();
            ShowFormsFields();

        }

        private void ShowIntroFromFile()
        {
            // Writes the intro HTML that ModelxFiles.GetAppFile returns for ConfigureDevices.
            w(ModelxFiles.GetAppFile("ConfigureDevices", "intro", "htm"));
        }

        //#sfr497 Adding for FX (SFR)
        #region Region

        public static string AddressMjlToUi_NotFixDigit(string csv, string idUiPrefix, int uiIdLen, MjlMfpBook mfpBook)
        {
            // Turns device address CSV into UI CSV without padding: row 0 copies the id column
            // header, each later row gets its id prefix swapped by TransformId_NotFixDigit, and
            // every row becomes "id,name,address". Rows are emitted in key order, the header being
            // keyed by five spaces; a repeated transformed id keeps only the later row.
            bool isIndexRow = true;
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            SortedDictionary<string, string> dSortedRows = new SortedDictionary<string, string>();
            foreach (List<string> parsedCsvRow in parsedCsv)
            {
                string transformedId = "     ";
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.ItemIdIndex]);
                    isIndexRow = false;
                }
                else
                {
                    // Example: with ItemIdPrefix "A", device id "A7" becomes "#7", and "A123"
                    // becomes "#123" since no length is forced.
                    transformedId = TransformId_NotFixDigit(parsedCsvRow[mfpBook.ItemIdIndex], mfpBook.ItemIdPrefix, idUiPrefix);
                    sb.Append(transformedId);
                }
                sb.AppendFormat(",{0},{1}\r\n", parsedCsvRow[mfpBook.ItemNameIndex], parsedCsvRow[mfpBook.ItemAddressIndex]);
                dSortedRows[transformedId] = sb.ToString();
                sb.Length = 0;
            }
            foreach (var item in dSortedRows.Values)
            {
                sb.Append(item);
            }
            // TrimEnd drops the final line break.
            return sb.ToString().TrimEnd();
        }

        public static string AddressMjlToUi(string csv, string idUiPrefix, int uiIdLen, MjlMfpBook mfpBook)
        {
            // Same conversion as AddressMjlToUi_NotFixDigit, except ids are forced to uiIdLen
            // digits by TransformId.
            bool isIndexRow = true;
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            //First extract all the entries into a temp list so that they can then be sorted alphabetically into a new STRING
            //also pad out the IDs to 3 significant digits on the way through

            SortedDictionary<string, string> dSortedRows = new SortedDictionary<string, string>();
            foreach (List<string> parsedCsvRow in parsedCsv)
            {
                string transformedId = "     ";
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.ItemIdIndex]);
                    isIndexRow = false;
                }
                else
                {
                    // Example: with uiIdLen 2, a stripped "7" becomes "#07" and "123" becomes
                    // "#23", because extra leading digits are cut.
                    transformedId = TransformId(parsedCsvRow[mfpBook.ItemIdIndex], mfpBook.ItemIdPrefix, idUiPrefix, uiIdLen);
                    //Special case of '100' => '000'  (REF sfr487 sfr604)
                    if (transformedId == "100") { transformedId = "000"; }

                    sb.Append(transformedId);
                }
                sb.AppendFormat(",{0},{1}\r\n", parsedCsvRow[mfpBook.ItemNameIndex], parsedCsvRow[mfpBook.ItemAddressIndex]);
                dSortedRows[transformedId] = sb.ToString();
                sb.Length = 0;
            }

            //Now copy all the entries saved in the temp list into the string (alphabetically sorted)
            foreach (var item in dSortedRows.Values)
            {
                sb.Append(item);
            }

            return sb.ToString().TrimEnd();
        }

        public static string AddressUiToMjl_NotFixDigit(string csv, string idUiPrefix,
            Dictionary<string, MJLRecordId> dIds, MjlMfpBook mfpBook)
        {
            // Turns UI address CSV back into device CSV: the book's own header comes first, then
            // rows from index 1, each as "recordId,identifier,name,,address" with an empty fourth
            // column.
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            sb.Append(mfpBook.BookHeader);
            for (int i = UI_GROUP_NAME_INDEX; i < parsedCsv.Count; i++)
            {
                // "#" is swapped for the device prefix without padding, e.g. "#12" with
                // ItemIdPrefix "A" gives "A12".
                string sid = TransformId_NotFixDigit(parsedCsv[i][0], UI_ID_PREFIX, mfpBook.ItemIdPrefix);
                // Existing identifiers keep their record id; new ones are given the first free
                // "#n" id and entered in dIds as FromProgram, which AddItems later picks up.
                string recordId = GetRecordId_NotFixDigit(sid, dIds, mfpBook.GroupIdLength, true);
                sb.AppendFormat("{0},{1},{2},,{3}\r\n", recordId, sid, parsedCsv[i][1],
                    parsedCsv[i][2]);
            }

            return sb.ToString().TrimEnd();
        }

        public static string AddressUiToMjl(string csv, string idUiPrefix,
            Dictionary<string, MJLRecordId> dIds, MjlMfpBook mfpBook)
        {
            // Fixed-length version of AddressUiToMjl_NotFixDigit: ids are forced to ItemIdLength
            // digits before lookup.
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            sb.Append(mfpBook.BookHeader);
            for (int i = UI_GROUP_NAME_INDEX; i < parsedCsv.Count; i++)
            {
                string sid = TransformId(parsedCsv[i][0], UI_ID_PREFIX, mfpBook.ItemIdPrefix,
                    mfpBook.ItemIdLength);

                //Special (reverse) case of '000' => '100'  (REF sfr487 sfr604)
                if (sid == "000") { sid = "100"; }

                // New identifiers get a free record id from GetRecordId and are added to dIds as
                // FromProgram; ones already on the device keep theirs.
                string recordId = GetRecordId(sid, dIds, mfpBook.GroupIdLength, true);
                sb.AppendFormat("{0},{1},{2},,{3}\r\n", recordId, sid, parsedCsv[i][1],
                    parsedCsv[i][2]);
            }

            return sb.ToString().TrimEnd();
        }

        public static string GroupMjlToUi(string csv, string idUiPrefix, int uiIdLen,
            string groupUiPrefix, int groupIdLen,
            Dictionary<string, MJLRecordId> dMostRecentAddressIds, MjlMfpBook mfpBook)
        {
            // Turns device group CSV into UI CSV: the group id gets the UI group prefix and
            // length, and each member is written as a UI address id. The header row copies the
            // three column headers, and rows come out sorted by the raw device group id, the
            // header keyed by five spaces.
            bool isIndexRow = true;
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            SortedDictionary<string, string> dSortedRows = new SortedDictionary<string, string>();
            foreach (List<string> parsedCsvRow in parsedCsv)
            {
                string transformedId = "     ";
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.GroupIdIndex]);
                }
                else
                {
                    transformedId = parsedCsvRow[mfpBook.GroupIdIndex];
                    //Special case of '20' => '00'  (REF sfr487  sfr604)
                    if (transformedId == "20") { transformedId = "00"; }

                    // Example: with groupIdLen 2 and an empty device prefix, group "5" becomes
                    // "G05".
                    sb.Append(TransformId(transformedId, mfpBook.GroupIdPrefix,
                        groupUiPrefix, groupIdLen));
                }
                sb.Append(",");
                sb.Append(parsedCsvRow[mfpBook.GroupNameIndex]);
                sb.Append(",");
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.GroupMemberIndex]);
                }
                else if (parsedCsvRow.Count >= mfpBook.GroupMemberIndex + 1)
                {
                    string[] groupMemberUiIds = parsedCsvRow[mfpBook.GroupMemberIndex].Split(';');
                    foreach (string id in groupMemberUiIds)
                    {
                        //Jump back to the Recipient MJL RecordId as a lookup in the Recipient Book
                        string keyFromIdDict = FindRecordKey(id, dMostRecentAddressIds);
                        // Member values are device record ids; FindRecordKey maps one to the
                        // address identifier holding it, and an unknown value is transformed as it
                        // stands.
                        sb.Append(TransformId(keyFromIdDict == null ? id : keyFromIdDict,
                            mfpBook.ItemIdPrefix, idUiPrefix, uiIdLen));
                        sb.Append(';');
                    }
                    // Split always returns at least one element, so this removes the ';' after the
                    // last member.
                    if (groupMemberUiIds.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                    }
                }
                sb.Append("\r\n");
                // Cleared only after the row is built, so the header branches above apply to row 0
                // alone.
                isIndexRow = false;
                dSortedRows[transformedId] = sb.ToString();
                sb.Length = 0;
            }

            foreach (var item in dSortedRows.Values)
            {
                sb.Append(item);
            }

            return sb.ToString().TrimEnd();
        }

        public static string GroupMjlToUi_NotFixDigit(string csv, string idUiPrefix, int uiIdLen,
            string groupUiPrefix, int groupIdLen,
            Dictionary<string, MJLRecordId> dMostRecentAddressIds, MjlMfpBook mfpBook)
        {
            // Unpadded version of GroupMjlToUi: prefixes are swapped without changing the digit
            // count, and the group id has no special case.
            bool isIndexRow = true;
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            SortedDictionary<string, string> dSortedRows = new SortedDictionary<string, string>();
            foreach (List<string> parsedCsvRow in parsedCsv)
            {
                string transformedId = "     ";
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.GroupIdIndex]);
                }
                else
                {
                    transformedId = parsedCsvRow[mfpBook.GroupIdIndex];
                    sb.Append(TransformId_NotFixDigit(transformedId, mfpBook.GroupIdPrefix, groupUiPrefix));
                }
                sb.Append(",");
                sb.Append(parsedCsvRow[mfpBook.GroupNameIndex]);
                sb.Append(",");
                if (isIndexRow)
                {
                    sb.Append(parsedCsvRow[mfpBook.GroupMemberIndex]);
                }
                else if (parsedCsvRow.Count >= mfpBook.GroupMemberIndex + 1)
                {
                    string[] groupMemberUiIds = parsedCsvRow[mfpBook.GroupMemberIndex].Split(';');
                    foreach (string id in groupMemberUiIds)
                    {
                        //Jump back to the Recipient MJL RecordId as a lookup in the Recipient Book
                        string keyFromIdDict = FindRecordKey(id, dMostRecentAddressIds);
                        // Members are mapped back from record id to address identifier the same
                        // way as in GroupMjlToUi, then prefix-swapped.
                        sb.Append(TransformId_NotFixDigit(keyFromIdDict == null ? id : keyFromIdDict,
                            mfpBook.ItemIdPrefix, idUiPrefix));
                        sb.Append(';');
                    }
                    if (groupMemberUiIds.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                    }
                }
                sb.Append("\r\n");
                isIndexRow = false;
                dSortedRows[transformedId] = sb.ToString();
                sb.Length = 0;
            }

            foreach (var item in dSortedRows.Values)
            {
                sb.Append(item);
            }

            return sb.ToString().TrimEnd();
        }

        public static string GroupUiToMjl(string csv, string idUiPrefix, string groupUiPrefix,
            Dictionary<string, MJLRecordId> dIds, Dictionary<string, MJLRecordId> dMostRecentAddressIds,
            MjlMfpBook mfpBook)
        {
            // Turns UI group CSV into device CSV: each row from index 1 gives
            // "recordId,groupId,name," followed by the members' record ids joined by ';'.
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            sb.Append(mfpBook.GroupHeader);
            for (int i = UI_GROUP_NAME_INDEX; i < parsedCsv.Count; i++)
            {
                string sid = TransformId(parsedCsv[i][0], UI_GROUP_PREFIX,
                    mfpBook.GroupIdPrefix, mfpBook.GroupIdLength);

                //Special (reverse) case of '00' => '20'  (REF sfr487)
                if (sid == "00") { sid = "20"; }

                // New groups get a free record id and are entered in dIds as FromProgram; when
                // none is free the result is null and the whole row is left out.
                string groupRecordId = GetRecordId(sid, dIds, mfpBook.GroupIdLength, true);
                if (groupRecordId != null)
                {
                    int actualCnt = 0;
                    sb.AppendFormat("{0},{1},{2},", groupRecordId, sid, parsedCsv[i][UI_GROUP_NAME_INDEX]);
                    string[] groupMemberUiIds = parsedCsv[i][UI_GROUP_MEMBER_INDEX].Split(new string[] { ";" },
                        StringSplitOptions.None);

                    foreach (string id in groupMemberUiIds)
                    {
                        if (id.Length > 0)
                        {
                            //Trim the prefix and pad to 3 digits before requesting sfr497
                            int zercnt = 4 - id.Length;
                            // Member ids four characters long are kept as they are; others lose
                            // their first character and are left-padded to three digits. Example:
                            // "#7" becomes "007", "#12" becomes "012", "#123" stays "#123", and
                            // "#1234" becomes "1234".
                            if (zercnt == 0)
                            { sid = id; }
                            else
                            {
                                var testid = id.Substring(1, id.Length - 1);
                                sid = testid.PadLeft(3, '0');
                            };

                            // With addIfNotFound false, a member not found among the device's
                            // address identifiers is dropped rather than given a new id.
                            string memberRecordId = GetRecordId(sid, dMostRecentAddressIds, mfpBook.GroupIdLength, false);
                            if (memberRecordId != null)
                            {
                                sb.Append(memberRecordId + ";");
                                actualCnt++;
                            }
                        }
                    }
                    // Removes the ';' after the last member written; a group with no known members
                    // ends right after the name's comma.
                    if (actualCnt > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                    }
                    sb.Append("\r\n");
                }
            }

            return sb.ToString().TrimEnd();
        }

        public static string GroupUiToMjl_NotFixDigit(string csv, string idUiPrefix, string groupUiPrefix,
            Dictionary<string, MJLRecordId> dIds, Dictionary<string, MJLRecordId> dMostRecentAddressIds,
            MjlMfpBook mfpBook)
        {
            // Unpadded version of GroupUiToMjl: the group id is prefix-swapped, its record id
            // comes from GetRecordId_plus, and members are looked up with GetRecordId_NotFixDigit.
            StringBuilder sb = new StringBuilder();
            List<List<string>> parsedCsv = PSVCore.ParseCSV.ParseText(csv);
            sb.Append(mfpBook.GroupHeader);
            for (int i = UI_GROUP_NAME_INDEX; i < parsedCsv.Count; i++)
            {
                string sid = TransformId_NotFixDigit(parsedCsv[i][0], UI_GROUP_PREFIX,
                    mfpBook.GroupIdPrefix);

                string groupRecordId = GetRecordId_plus(sid, dIds, mfpBook.GroupIdLength, true);

                int actualCnt = 0;
                // The row is written even when no record id was found; a null formats as an empty
                // field.
                sb.AppendFormat("{0},{1},{2},", groupRecordId, sid, parsedCsv[i][UI_GROUP_NAME_INDEX]);
                string[] groupMemberUiIds = parsedCsv[i][UI_GROUP_MEMBER_INDEX].Split(new string[] { ";" },
                            StringSplitOptions.None);

                foreach (string id in groupMemberUiIds)
                {
                    if (id.Length > 0)
                    {
                        // GetRecordId_NotFixDigit strips "#" from the member id before the lookup
                        // and does not create new ids here.
                        string memberRecordId = GetRecordId_NotFixDigit(id, dMostRecentAddressIds, mfpBook.GroupIdLength, false);
                        if (memberRecordId != null)
                        {
                            sb.Append(memberRecordId + ";");
                            actualCnt++;
                        }
                    }
                }
                if (actualCnt > 0)
                {
                    sb.Remove(sb.Length - 1, 1);
                }
                sb.Append("\r\n");
            }

            return sb.ToString().TrimEnd();

        }

        public static string TransformId(string sourceId, string sourcePrefix, string targetPrefix,
            int targetIdLen)
        {
            // Replace removes every occurrence of the source prefix, not only a leading one, and
            // an empty source prefix leaves the id unchanged.
            string stripped = sourcePrefix.Length > 0 ? sourceId.Replace(sourcePrefix, "") : sourceId;
            if (stripped.Length > targetIdLen)
            {
                //enough significant digits to satisfy the target mfp requirement?  strip off SigDig 
                //from the stripped parm not the original

                stripped = stripped.Remove(0, stripped.Length - targetIdLen);
            }
            else if (stripped.Length < targetIdLen)
            {
                //pad out!
                stripped = stripped.PadLeft(targetIdLen, '0');
            }
            // Examples with prefixes "A" to "G" and length 2: "A12" gives "G12", "A5" gives "G05",
            // "A123" gives "G23".
            return targetPrefix + stripped;
        }

        public static string TransformId_NotFixDigit(string sourceId, string sourcePrefix, string targetPrefix)
        {
            // Swaps the prefix and keeps every digit: "A123" with prefixes "A" to "#" gives
            // "#123".
            string stripped = sourcePrefix.Length > 0 ? sourceId.Replace(sourcePrefix, "") : sourceId;
            return targetPrefix + stripped;
        }
        #endregion Region

        #region SFR
        private static bool SetValuesOnePrinterOneFieldMJL(MjlMfpBook mfpBook, PSVPrinter p,
            string value, string key, string mjlUnitType,
            string description,
            wDelegate w)
        {
            // Writes one MJL book field to the device. Current device CSV is read and indexed as
            // FromDevice; the UI CSV is converted to device CSV, which adds new entries to that
            // index as FromProgram; then edit, add and delete requests are sent. If the device
            // book cannot be read, nothing is sent and true is returned.
            bool isSuccess = true;
            string csvDbContents,
                   csvMjlData = null;
            EditDelegate editFx = null;
            AddDelegate addFx = null;
            DeleteDelegate deleteFx = null;
            Dictionary<string, MJLRecordId> dIds = null;

            // Only "group", in any letter case, selects the group calls; every other unit type is
            // handled as address items.
            bool isGroupOperation = string.Compare(mjlUnitType, "group", true) == 0;

            if (isGroupOperation)
            {

                if (w != null) w("<p>Updating " + description + " " + p.Address + " ...");
                csvDbContents = mfpBook.GetGroups();
                editFx = mfpBook.EditGroups;
                addFx = mfpBook.AddGroups;
                deleteFx = mfpBook.DeleteGroups;


            }
            else
            {
                if (w != null) w("<p>Updating " + description + " " + p.Address + " ...");
                csvDbContents = mfpBook.GetBook();
                editFx = mfpBook.EditItems;
                addFx = mfpBook.AddItems;
                deleteFx = mfpBook.DeleteItems;
            }
            if (csvDbContents != null)
            {
                dIds = BuildIdDictionary(csvDbContents.TrimEnd(), MJLRecordId.MJLRecordSource.FromDevice);

                // Devices whose Model exactly equals one of these eight strings use the unpadded
                // _NotFixDigit conversions; all others use the fixed-length ones.
                List<string> x = new List<string>();
                x.Add("MC873");
                x.Add("ES8473");
                x.Add("MC883");
                x.Add("ES8483");
                x.Add("MC853");
                x.Add("ES8453");
                x.Add("MC863");
                x.Add("ES8463");
                bool isParseFXFlag = false;
                foreach (string s in x)
                {
                    if (p.Model == s)
                    {
                        isParseFXFlag = true;
                        break;
                    }
                }

                //sfr497 Start
                if (isGroupOperation)
                {
                    Dictionary<string, MJLRecordId> dAddressIds = null;
                    // Group members are written as address record ids, so the address book is read
                    // as well to map member UI ids to record ids.
                    csvDbContents = mfpBook.GetBook();
                    // If the address book cannot be read, no device CSV is built and nothing is
                    // sent for the groups.
                    if (csvDbContents != null)
                    {
                        dAddressIds = BuildIdDictionary(csvDbContents.TrimEnd(), MJLRecordId.MJLRecordSource.FromDevice);
                        if (isParseFXFlag)
                        {
                            csvMjlData = GroupUiToMjl_NotFixDigit(value, UI_ID_PREFIX, UI_GROUP_PREFIX, dIds, dAddressIds,
                                mfpBook);
                        }
                        else
                        {
                            csvMjlData = GroupUiToMjl(value, UI_ID_PREFIX, UI_GROUP_PREFIX, dIds,
                                dAddressIds, mfpBook);
                        }

                    }
                }
                else
                {//sfr487  and sfr497
                    if (isParseFXFlag)
                    {
                        csvMjlData = AddressUiToMjl_NotFixDigit(value.TrimEnd(), UI_ID_PREFIX, dIds, mfpBook);
                    }
                    else
                    {
                        csvMjlData = AddressUiToMjl(value.TrimEnd(), UI_ID_PREFIX, dIds, mfpBook);
                    }

                }

            }
            if (csvMjlData != null)
            {
                List<List<string>> parsedMjlData = PSVCore.ParseCSV.ParseText(csvMjlData);
                // The &= operator on bool evaluates its right side every time, so all three calls
                // run even after one fails. Delete must run last because DeleteItems removes
                // entries from dIds that Edit and Add still look up.
                isSuccess &= EditItems(parsedMjlData, dIds, editFx);
                isSuccess &= AddItems(parsedMjlData, dIds, addFx);
                isSuccess &= DeleteItems(parsedMjlData, dIds, deleteFx);

            }

            return isSuccess;
        }
        #endregion

        /// <summary>
        /// Signatures of the MjlMfpBook edit, add and delete methods that
        /// SetValuesOnePrinterOneFieldMJL assigns to these delegates.
        /// </summary>
        private delegate bool EditDelegate(string csvFieldNames, string[] arrCsvFieldValues);

        private delegate bool AddDelegate(string csvFieldNames, string[] arrCsvFieldValues);

        private delegate bool DeleteDelegate(string[] recordIDs);

        /// <summary>
        /// Gathers entries already present on the device and sends them to printer via an edit callback.
        /// </summary>
        private static bool EditItems(List<List<string>> parsedMjlData,
            Dictionary<string, MJLRecordId> dIds, EditDelegate fxDelegate)
        {
            // Row 0 of the new data is the field header. Rows whose identifier the device already
            // had (source FromDevice) are sent as edits; with none, no call is made and true is
            // returned.
            List<string> lstValues = new List<string>();
            string csvFields = ToCsvLine(parsedMjlData[0]);
            for (int i = 1; i < parsedMjlData.Count; i++)
            {
                List<string> lst = parsedMjlData[i];
                if (dIds.ContainsKey(lst[IDENTIFIER_INDEX]))
                {
                    if (dIds[lst[IDENTIFIER_INDEX]]._source == MJLRecordId.MJLRecordSource.FromDevice)
                    {
                        lstValues.Add(ToCsvLine(lst));
                    }
                }
            }
            return lstValues.Count == 0 ? true : fxDelegate(csvFields, lstValues.ToArray());
        }

        /// <summary>
        /// Gathers newly added entries to send to printer via an enable callback.
        /// </summary>
        private static bool AddItems(List<List<string>> parsedMjlData,
            Dictionary<string, MJLRecordId> dIds, AddDelegate fxDelegate)
        {
            // Sends the rows whose identifiers were given new record ids during conversion (source
            // FromProgram), with the same header and the same empty case as EditItems.
            List<string> lstValues = new List<string>();
            string csvFields = ToCsvLine(parsedMjlData[0]);
            for (int i = 1; i < parsedMjlData.Count; i++)
            {
                List<string> lst = parsedMjlData[i];
                if (dIds.ContainsKey(lst[IDENTIFIER_INDEX]))
                {
                    if (dIds[lst[IDENTIFIER_INDEX]]._source == MJLRecordId.MJLRecordSource.FromProgram)
                    {
                        lstValues.Add(ToCsvLine(lst));
                    }
                }
            }
            return lstValues.Count == 0 ? true : fxDelegate(csvFields, lstValues.ToArray());
        }

        /// <summary>
        /// Gathers list of RecordIDs (used internally) not matching with User Interface IDs and sends to printer via enable callback.
        /// </summary>
        private static bool DeleteItems(List<List<string>> parsedMjlData,
            Dictionary<string, MJLRecordId> dIds, DeleteDelegate fxDelegate)
        {
            // Removes from dIds every identifier present in the new data; the record ids still
            // left are device entries no longer wanted and are sent for deletion. Example: device
            // identifiers K1, K2 and K3 against new data with K1 and K3 deletes the record id of
            // K2. This changes dIds.
            List<string> lstValues = new List<string>();
            for (int i = 1; i < parsedMjlData.Count; i++)
            {
                List<string> lst = parsedMjlData[i];
                if (dIds.ContainsKey(lst[IDENTIFIER_INDEX]))
                {
                    dIds.Remove(lst[IDENTIFIER_INDEX]);
                }
            }
            foreach (KeyValuePair<string, MJLRecordId> kvp in dIds)
            {
                lstValues.Add(kvp.Value._recordId);
            }
            return lstValues.Count == 0 ? true : fxDelegate(lstValues.ToArray());
        }

        private static Dictionary<string, MJLRecordId> BuildIdDictionary(string csv, MJLRecordId.MJLRecordSource src)
        {
            // Skips the header row and maps column 1, the identifier, to column 0, the record id,
            // tagging each with src; a repeated identifier keeps the later row.
            Dictionary<string, MJLRecordId> dIds = new Dictionary<string, MJLRecordId>();
            List<List<string>> parsedMjlData = PSVCore.ParseCSV.ParseText(csv);
            for (int i = 1; i < parsedMjlData.Count; i++)
            {
                dIds[parsedMjlData[i][IDENTIFIER_INDEX]] = new MJLRecordId(parsedMjlData[i][RECORD_ID_INDEX], src);
            }
            return dIds;
        }

        private static string GetRecordId(string identifier, Dictionary<string, MJLRecordId> dIds,
            int groupIdLength, bool addIfNotFound)
        {
            // A null index gives null.
            string recordId = null;
            if (dIds != null)
            {
                // An identifier as long as groupIdLength is treated as a group, so the search
                // stops before MAX_GROUP_RECORD_ID; anything else uses MAX_ADDRESS_RECORD_ID.
                int maxRecordId = identifier.Length == groupIdLength ? MAX_GROUP_RECORD_ID : MAX_ADDRESS_RECORD_ID;

                if (dIds.ContainsKey(identifier))
                {
                    recordId = dIds[identifier]._recordId;
                }
                else if (addIfNotFound)
                {
                    for (int i = 0; recordId == null && i < maxRecordId; i++)
                    {
                        // Candidates are two-digit "00", "01" for groups and "#000", "#001" for
                        // addresses. The first one no entry uses is taken and registered as
                        // FromProgram, so later calls in the same conversion skip it. Example:
                        // groups using "00" and "01" get "02"; when every candidate is taken the
                        // result is null.
                        string ss1 = identifier.Length == groupIdLength ? string.Format("{0:D2}", i) : string.Format("#{0:D3}", i);
                        string testKey = FindRecordKey(ss1, dIds);
                        if (testKey == null)
                        {
                            //RecordId is available.
                            recordId = ss1;
                            dIds[identifier] = new MJLRecordId(recordId, MJLRecordId.MJLRecordSource.FromProgram);
                        }
                    }
                }
            }
            return recordId;
        }

        private static string GetRecordId_NotFixDigit(string identifier, Dictionary<string, MJLRecordId> dIds,
            int groupIdLength, bool addIfNotFound)
        {
            string recordId = null;
            if (dIds != null)
            {
                // Bounds come from the _FX756 constants.
                int maxRecordId = identifier.Length == groupIdLength ? MAX_GROUP_RECORD_ID_FX756 : MAX_ADDRESS_RECORD_ID_FX756;

                // A "#" in the identifier is removed before lookup, so "#12" is looked up as "12".
                if (identifier.Contains(UI_ID_PREFIX))
                {
                    identifier = identifier.Replace(UI_ID_PREFIX, "");
                }

                if (dIds.ContainsKey(identifier))
                {
                    recordId = dIds[identifier]._recordId;
                }
                else if (addIfNotFound)
                {
                    for (int i = 0; recordId == null && i < maxRecordId; i++)
                    {
                        // Candidates are unpadded: "#0", "#1", "#2" and so on.
                        string ss1 = string.Format("#{0:D}", i);

                        string testKey = FindRecordKey(ss1, dIds);
                        if (testKey == null)
                        {
                            //RecordId is available.
                            recordId = ss1;
                            dIds[identifier] = new MJLRecordId(recordId, MJLRecordId.MJLRecordSource.FromProgram);
                        }
                    }
                }
            }
            return recordId;
        }

        private static string GetRecordId_plus(string identifier, Dictionary<string, MJLRecordId> dIds,
            int groupIdLength, bool addIfNotFound)
        {
            string recordId = null;
            if (dIds != null)
            {
                // Bounds come from the _FX756 constants, as in GetRecordId_NotFixDigit.
                int maxRecordId = identifier.Length == groupIdLength ? MAX_GROUP_RECORD_ID_FX756 : MAX_ADDRESS_RECORD_ID_FX756;

                if (dIds.ContainsKey(identifier))
                {
                    // The stored record id, a string, is written after "#"; the D specifier has no
                    // effect on a string argument.
                    recordId = string.Format("#{0:D}", dIds[identifier]._recordId);
                }
                else if (addIfNotFound)
                {
                    // The search starts at the current entry count, so with three groups indexed
                    // the first candidate is "#3".
                    for (int i = dIds.Count; recordId == null && i < maxRecordId; i++)
                    {
                        string ss1 = string.Format("#{0:D}", i);

                        string testKey = FindRecordKey(ss1, dIds);
                        if (testKey == null)
                        {
                            //RecordId is available.
                            recordId = ss1;
                            dIds[identifier] = new MJLRecordId(recordId, MJLRecordId.MJLRecordSource.FromProgram);
                        }
                    }
                }
            }
            return recordId;
        }

        private static string FindRecordKey(string recordId, Dictionary<string, MJLRecordId> dIds)
        {
            // Reverse lookup by a linear scan: returns the identifier whose record id matches,
            // using culture-sensitive string comparison, or null when none matches or the index is
            // null.
            if (dIds != null)
            {
                foreach (KeyValuePair<string, MJLRecordId> kvp in dIds)
                {
                    if (string.Compare(recordId, kvp.Value._recordId) == 0)
                    {
                        return kvp.Key;
                    }
                }
            }
            return null;
        }

        private static string ToCsvLine(List<string> listValues)
        {
            // Joins values with commas and writes null or empty values as empty fields, e.g. "a",
            // null, "b" gives "a,,b".
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < listValues.Count; i++)
            {
                if (!string.IsNullOrEmpty(listValues[i]))
                {
                    sb.Append(listValues[i]);
                }
                if (i < listValues.Count - 1)
                {
                    sb.AppendFormat(",");
                }
            }
            return sb.ToString();
        }

        public static Dictionary<string, string> GetAndParseMjlData(PSVPrinter p, XmlElement xeWebPage, string configKey, wDelegate w)
        {
            // Reads every Field of an MJL form from one book opened once for the device: "group"
            // fields return group CSV converted to UI ids, "item" fields return address CSV
            // converted to UI ids, and any other unit type gives no value. Fields without a value
            // are left out of the result.
            using (MjlMfpBook book = NewBook(configKey, p.Address))
            {

                Dictionary<string, string> dName2Value = new Dictionary<string, string>();
                foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
                {
                    string name = xeField.GetAttribute("Name");
                    string key = xeField.GetAttribute("key");
                    string mjlunittype = xeField.GetAttribute("mjlunittype");
                    string value = null;
                    if (w != null) w("<hr>address: " + p.Address + ' ' + key + "\r\n<br>");

                    // Devices whose Model exactly equals one of these eight strings use the
                    // unpadded conversions.
                    List<string> x = new List<string>();
                    x.Add("MC873");
                    x.Add("ES8473 MFP");
                    x.Add("MC883");
                    x.Add("ES8483 MFP");
                    x.Add("MC853");
                    x.Add("ES8453 MFP");
                    x.Add("MC863");
                    x.Add("ES8463 MFP");

                    bool isParseFXFlag = false;
                    foreach (string s in x)
                    {
                        if (p.Model == s)
                        {
                            isParseFXFlag = true;
                            break;
                        }
                    }

                    if (mjlunittype == "group")
                    {
                        Dictionary<string, MJLRecordId> dAddressIds = null;
                        value = book.GetGroups();
                        string csvAddress = book.GetBook();
                        // Group members are stored as address record ids, so the address book is
                        // indexed to translate them.
                        if (csvAddress != null)
                        {
                            dAddressIds = BuildIdDictionary(csvAddress.TrimEnd(), MJLRecordId.MJLRecordSource.FromDevice);
                        }
                        // When the address book cannot be read, the group CSV is returned as the
                        // device gave it, without conversion.
                        if (value != null && dAddressIds != null)
                        {
                            if (isParseFXFlag)
                            {
                                value = GroupMjlToUi_NotFixDigit(value.TrimEnd(), UI_ID_PREFIX, UI_ID_LENGTH,
                                    UI_GROUP_PREFIX, UI_GROUP_LENGTH, dAddressIds, book);
                            }
                            else
                            {
                                value = GroupMjlToUi(value.TrimEnd(), UI_ID_PREFIX, UI_ID_LENGTH,
                                    UI_GROUP_PREFIX, UI_GROUP_LENGTH, dAddressIds, book);
                            }
                        }
                    }
                    else if (mjlunittype == "item")
                    {
                        value = book.GetBook();

                        //sfr487
                        //Check Printer Model to get a different encoding

                        if (value != null)
                        {
                            if (isParseFXFlag)
                            {
                                value = AddressMjlToUi_NotFixDigit(value.TrimEnd(), UI_ID_PREFIX, UI_ID_LENGTH, book);
                            }
                            else
                            {
                                value = AddressMjlToUi(value.TrimEnd(), UI_ID_PREFIX, UI_ID_LENGTH, book);
                            }
                        }
                    }
                    if (value != null)
                    {
                        dName2Value[name] = value;
                    }
                }
                return dName2Value;
            }
        }

        private static MjlMfpBook NewBook(string configurationKey, string address)
        {
            MjlMfpBook mfpBook = null;
            // Only these two configuration keys open a book; any other returns null.
            if (configurationKey == EMAIL_CONFIGURATION_KEY)
            {
                mfpBook = new MjlEmailBook(address);
            }
            else if (configurationKey == FAX_CONFIGURATION_KEY)
            {
                mfpBook = new MjlFaxBook(address);
            }
            return mfpBook;
        }

        private bool SetValuesOnePrinterOneFormPJL(PSVPrinter p, bool fromAttributes, XmlElement xeWebPage)
        {
            // Writes a PJL form: with mjlsupport "true" on a model for which IsMjlModel is true,
            // each field goes to the MJL book; otherwise each field is sent as a PJL command. The
            // book is opened once and disposed after all fields.
            bool changed = false;
            string xmlMjlSupport = xeWebPage.GetAttribute("mjlsupport");
            bool ismjl = xmlMjlSupport == "true" && OBTAVEL.Common.Models.IsMjlModel(p);
            using (MjlMfpBook mfpBook = ismjl ? NewBook(xeWebPage.GetAttribute("key"), p.Address) : null)
            {

                foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
                {
                    string key = xeField.GetAttribute("key");
                    if (!string.IsNullOrEmpty(key))
                    {
                        // AttrName2KeyAddDb is called for every keyed field, including when the
                        // value comes from the request.
                        int k = dbka.AttrName2KeyAddDb(key);
                        bool isCommon;

                        // Attributes give the device's value or the common one; otherwise the form
                        // field named by the key is used. A null value skips the field.
                        string value = fromAttributes ? dbka.ReadAttributeOrCommonTrim(p.P_ID, k, out isCommon) : q(key);
                        if (value != null)
                        {
                            // The |= operator runs every field and reports true if any field
                            // reported success.
                            changed |= ismjl ? SetValuesOnePrinterOneFieldMJL(mfpBook, p, value, key,
                                xeField.GetAttribute("mjlunittype"),
                                xeField.GetAttribute("Title"), bDebug ? new wDelegate(wf) : null) :
                                SetValuesOnePrinterOneFieldPJL(p, value, key, xeField);
                        }
                    }
                }
            }
            return changed;
        }

        private bool SetValuesOnePrinterOneFieldPJL(PSVPrinter p, string value, string key, XmlElement xeField)
        {
            try
            {
                w("<p>Setting " + key + " for " + p.Title + " ...");

                string name = xeField.GetAttribute("Name");
                string pjlset = xeField.GetAttribute("pjlset");
                // Fields lacking Name or pjlset send nothing and report false.
                if (value == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pjlset)
                    || string.IsNullOrEmpty(key))
                {
                    return false;
                }
                // Template markers in the value are replaced with data for this device before
                // sending.
                if (TemplateMarkers.HasMarkers(value))
                {
                    w("<p>Replacing {markers}<hr>" + "<pre>" + Server.HtmlEncode(value) + "</pre>" + "<hr>");
                    value = TemplateMarkers.ReplaceMarkers(p, value, dbka);
                }
                // Trailing CR, LF and spaces are removed so the SIZE count below covers exactly
                // the text sent.
                value = value.TrimEnd(new char[] { '\r', '\n', ' ' });
                if (bDebug)
                {
                    w("<li>PJL: " + name);
                }
                w("<pre>" + Server.HtmlEncode(value) + "</pre>");
                // SIZE counts the value plus the CRLF that follows it: value "ABC" gives SIZE=5.
                string pjlcmd = "@PJL " + pjlset + " " + name + " " + "SIZE=" + (value.Length + 2)
                        + "\r\n" + value + "\r\n";
                if (bDebug)
                {
                    wf("<p>PJL request: <pre>" + Server.HtmlEncode(pjlcmd) + "</pre>");
                }
                // The command is written to the device with PSVCore.Network.TCP9100.PJLWrite.
                PSVCore.Network.TCP9100.PJLWrite(p.Address, pjlcmd);
                return true;
            }
            catch (Exception err)
            {
                // Errors are written out and reported as false, so the next field is still tried.
                wError(err);
                return false;
            }
        }

        /// <summary>
        /// Get & Parse server response.
        /// </summary>
        public static Dictionary<string, string> GetAndParsePjlData(PSVPrinter p, XmlElement xeWebPage, wDelegate w)
        {
            // Sends every PJL query of the form in one write/read and parses the reply into a map
            // from command to parameter map.
            string pjlcmds = ModelxFiles.PjlGetCommands(xeWebPage);
            if (w != null) w("<hr>address: " + p.Address + " pjl request:\r\n" + pjlcmds.Replace("\r\n", "\r\n<br>"));
            string page = PSVCore.Network.TCP9100.PJLWriteRead(p.Address, pjlcmds);
            if (w != null) w("<pre>" + page + "</pre>");
            PSVCore.PJLParser.PjlDictionary dParsedCmds = PSVCore.PJLParser.ParseMultiplePJLCommands(page);
            if (w != null)
            {
                foreach (var cmd in dParsedCmds)
                {
                    w("<hr>" + cmd.Key);
                    foreach (var param in cmd.Value)
                    {
                        w("<li>" + param.Key + " : " + param.Value);
                    }
                }
            }
            Dictionary<string, string> dName2Value = new Dictionary<string, string>();
            foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
            {
                string pjlget = xeField.GetAttribute("pjlget");
                string name = xeField.GetAttribute("Name");
                // Lookup key is "pjlget Name", trimmed, e.g. "INFO X"; with no pjlget attribute it
                // is just the Name.
                string cmdParam = (pjlget + " " + name).Trim();
                if (string.IsNullOrEmpty(cmdParam) ||
                    !dParsedCmds.ContainsKey(cmdParam))
                {
                    continue;
                }
                Dictionary<String, String> cmdParams = dParsedCmds[cmdParam];
                // A value is taken only when the parameter map holds the same key as the command;
                // otherwise the field is left out.
                if (cmdParams.ContainsKey(cmdParam))
                {
                    dName2Value[name] = cmdParams[cmdParam].Replace("|", "\r\n"); // pjl array separator
                }
            }
            return dName2Value;
        }

        private void ShowModelsFormsMatrix()
        {
            // Debug table: one row per form and one column per model, with "+" where the model
            // name is listed in the form's root "models" attribute.
            w("<p>" + s("Currently_Supported_Printer_Models") + ": ");
            wTable();
            wtr("#f0f0f0");
            wth("Config Form");
            foreach (string model in ModelxFiles.DeviceModel2XmlFiles.Keys)
            {
                wth(model);
            }
            w("");
            foreach (KeyValuePair<string, string> formTitle2Xml in ModelxFiles.FormTitles2XmlFiles)
            {
                XmlDocument xd = ModelxFiles.GetXml(formTitle2Xml.Value);
                XmlElement xeForm = ModelxFiles.GetForm(xd);

                StringBuilder sbFields = new StringBuilder();
                foreach (XmlElement xeField in xeForm.SelectNodes("//Field"))
                {
                    if (sbFields.Length > 0)
                    {
                        sbFields.Append(", ");
                    }
                    sbFields.Append(xeField.GetAttribute("Title"));
                }
                wtrCenter();
                string formTitle = xeForm.GetAttribute("Title");
                // The tooltip lists the form title, all its field titles and its XML file.
                wtd("<span title='Form: \"" + formTitle + "\"" + "\r\n" + "Fields: " + sbFields.ToString() + "\r\n" + "XML: " + formTitle2Xml.Value + "'>"
                    + formTitle + "</span>");
                // The list is split on commas only, so a model counts only when it appears exactly
                // as written between commas.
                string[] supprotedModels = xd.DocumentElement.GetAttribute("models").Split(new char[] { ',' });
                
                foreach (string model in ModelxFiles.DeviceModel2XmlFiles.Keys)
                {
                    wtd(supprotedModels.Contains(model) ? "+" : "");
                }
                w("");
            }
            w("</table>");
        }

        private void ShowModelsFormsMatrix2()
        {
            // Compact matrix: models that support the same set of forms share one column, and each
            // row is a form title.
            w("<p>" + s("Currently_Supported_Printer_Models") + ": ");
           
            SortedDictionary<string, string> dModel2FormTitles = new SortedDictionary<string, string>();
            SortedDictionary<string, string> dFormTitle2Empty = new SortedDictionary<string, string>();
            foreach (KeyValuePair<string, string> formTitle2Xml in ModelxFiles.FormTitles2XmlFiles)
            {
                XmlDocument xd = ModelxFiles.GetXml(formTitle2Xml.Value);
                XmlElement xeForm = ModelxFiles.GetForm(xd);
                string formTitle = xeForm.GetAttribute("Title");
                dFormTitle2Empty[formTitle] = "";
                string[] supprotedModels = xd.DocumentElement.GetAttribute("models").Split(new char[] { ',' });
                foreach (string model in ModelxFiles.DeviceModel2XmlFiles.Keys)
                {
                    if (supprotedModels.Contains(model))
                    {
                        // First, each model gets the comma-joined titles of the forms it supports,
                        // in the order FormTitles2XmlFiles enumerates them.
                        dModel2FormTitles[model] = dModel2FormTitles.ContainsKey(model)
                        ? dModel2FormTitles[model] + "," + formTitle : formTitle;
                    }
                }
            }

            // swap title
            SortedDictionary<string, string> dFormTitles2ModelSorted = new SortedDictionary<string, string>();
            foreach (var item in dModel2FormTitles)
            {
                string model = item.Key;
                string formTitles = item.Value;
                // Then models are grouped by identical title lists. Example: models A and B both
                // supporting F1 and F2 end up under one key "F1,F2" with value "A,B".
                dFormTitles2ModelSorted[formTitles] = dFormTitles2ModelSorted.ContainsKey(formTitles)
                ? dFormTitles2ModelSorted[formTitles] + "," + model : model;
            }

            // swap model
            SortedDictionary<string, string> dModel2FormTitlesSorted = new SortedDictionary<string, string>();
            foreach (var item in dFormTitles2ModelSorted)
            {
                // Swapped back so each column header, a joined model list, maps to its joined
                // titles.
                dModel2FormTitlesSorted[item.Value] = item.Key;
            }

            // show matrix with max 20 forms in one table
            int cntTotal = 0;
            int cntTitles = 20;
            foreach (string formTitles in dFormTitle2Empty.Keys)
            {
                // A new table with its header row starts at rows 0, 20, 40 and so on, closing the
                // one before, so no table has more than 20 form rows.
                if (cntTotal % cntTitles == 0)
                {
                    if (cntTotal > 0)
                    {
                        wtable_();
                    }
                    wTable();
                    w("<tr align=center bgcolor=#f0f0f0>"); wth("Models" + "<br>" + "\\" + "<br>" + "Form");
                    foreach (string models in dModel2FormTitlesSorted.Keys)
                    {
                        // Each column header lists its models one per line.
                        wtd(models.Replace(",", "<br>"));
                    }
                    w("");
                }
                wtr(true); w("<td align=left>" + formTitles + "</td>");
                {
                    foreach (string models in dModel2FormTitlesSorted.Values)
                    {
                        // "+" is decided by a substring test on the column's joined titles.
                        wtd(models.Contains(formTitles) ? "+" : "");
                    }
                }
                wtr_();
                cntTotal++;
            }
            // Closes the last table; with no forms, no table was opened.
            if (cntTotal > 0)
            {
                wtable_();
            }
        }

        private void ShowFormsFields()
        {
            // Debug listing of every form's field keys and titles.
            wTag("h3", "Forms Fields");
            Dictionary<string, string> dKey2FormTitle = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> formTitle2Xml in ModelxFiles.FormTitles2XmlFiles)
            {
                XmlDocument xd = ModelxFiles.GetXml(formTitle2Xml.Value);
                XmlElement xeForm = ModelxFiles.GetForm(xd);
                string xml = formTitle2Xml.Value;
                w("<hr>" + xml + " : " + "<b>" + xeForm.GetAttribute("Title") + "</b>" + "<ul>");
                foreach (XmlElement xeField in xeForm.SelectNodes("//Field"))
                {
                    string key = xeField.GetAttribute("key");
                    w("<li>" + key + " : " + xeField.GetAttribute("Title"));

                    if (dKey2FormTitle.ContainsKey(key))
                    {
                        // A key already seen in another form is flagged with the first form's
                        // file.
                        w(" <b>==> Duplicate: " + dKey2FormTitle[key] + "</b>");
                    }
                    else
                    {
                        dKey2FormTitle[key] = xml;
                    }
                    // Keys without an underscore are flagged.
                    if (key.IndexOf("_") < 0)
                    {
                        w(" ==> Too Short Name???");
                    }

                }
                w("</ul>");
            }
        }

        /// <summary>
        /// Log file in the data directory that LogSet appends to.
        /// </summary>
        private string LogFilePath { get { return PsvConfig.DataDirectory + "\\ConfigureDevicesLog.txt"; } }

        private void LogSet(PSVPrinter p, string modelxForm, Exception ex)
        {
            // One line per device per Set request: time, P_ID, title, form and "OK" or the error
            // message.
            string line = "# " + DateTimeUtil.DateTimeStr(DateTime.Now) + " : "
                + p.P_ID + " : " + p.Title + " : " + modelxForm + " : "
                + (ex == null ? "OK" : "Error: " + ex.Message) + "\r\n";
            System.IO.File.AppendAllText(LogFilePath, line);
        }

        /// <summary>
        /// Renders config tables into WebLayout's buffer using the page flags copied in by
        /// PrepareWebLayout; callers write the buffer out with GetText after each render. The
        /// HTTP-name map lives as long as the instance, so duplicates are found across every form
        /// and device of the request.
        /// </summary>
        private class WebFormLayout : WebLayout
        {
            private Dictionary<string, string> dHttpName2AttributeKey;

            public bool showAttrs;

            public bool editXml;

            public bool showApplyButtons;

            /// <summary>
            /// Column widths shared by the header row and every field row, so the separate one-row
            /// tables line up.
            /// </summary>
            public const int widthTitle = 180;
            public const int widthValue = 270;
            public const int widthAttrName = 270;
            public const int widthAttrValue = 200;
            public const int widthHttpName = 100;

            public DbKeyAttr dbka;

            public void ShowConfigFormWithValues(PSVPrinter p, XmlElement xeForm,
                Dictionary<string, string> dName2Value, ref bool xmlChanged, bool editableForm)
            {
                // Only direct children are walked: a Group adds a heading and recurses into its
                // children, a Field is shown if its models allow this device, and other elements
                // are ignored.
                foreach (XmlNode xn in xeForm.ChildNodes)
                {
                    if (xn.NodeType == XmlNodeType.Element)
                    {
                        XmlElement xe = (XmlElement)xn;
                        if (xe.Name == "Group")
                        {
                            wb("<p><u><b>" + xe.GetAttribute("Name") + "</b></u>");
                            wb("<blockquote>");
                            ShowConfigFormWithValues(p, xe, dName2Value, ref xmlChanged, editableForm);
                            wb("</blockquote>");
                        }
                        else if (xe.Name == "Field")
                        {
                            bool isFieldModelSupported = IsFieldModelSupported(p, xe);
                            if (isFieldModelSupported)
                            {
                                ShowField(p, dName2Value, ref xmlChanged, xe, editableForm);
                            }
                        }
                    }
                }
            }

            public static bool IsFieldModelSupported(PSVPrinter p, XmlElement xeField)
            {
                // "models" is an allow list and "noModels" a deny list, both comma-separated and
                // case-insensitive; with neither set, the field is shown. Example: models "A,B",
                // noModels "B" and device model "b" gives false, because the deny list is applied
                // last.
                bool isModelSupported = true;
                string models = xeField.GetAttribute("models");
                string noModels = xeField.GetAttribute("noModels");
                if (!string.IsNullOrEmpty(models))
                {
                    string[] arrModels = models.Split(',');
                    if (!arrModels.Contains(p.Model, StringComparison.InvariantCultureIgnoreCase))
                    {
                        isModelSupported = false;
                    }
                }
                if (!string.IsNullOrEmpty(noModels))
                {
                    string[] arrModels = noModels.Split(',');
                    if (arrModels.Contains(p.Model, StringComparison.InvariantCultureIgnoreCase))
                    {
                        isModelSupported = false;
                    }
                }
                return isModelSupported;
            }

            public void ShowConfigTable(bool blockquote, string bgcolor, string title, string value,
                string attrName, string attrValue, string httpName)
            {
                // Each call writes one whole one-row table; the attribute columns appear only with
                // showAttrs and the HTTP name column only in edit mode.
                if (blockquote) wb("<blockquote>");
                wb("<table border=0 cellspacing=1 cellpadding=3>");
                wb("<tr valign=top " + (bgcolor != null ? " bgcolor=" + bgcolor : "") + ">");

                wbtd(title, widthTitle);
                wbtd(value, widthValue);
                if (showAttrs)
                {
                    wbtd(attrName, widthAttrName);
                    wbtd(attrValue, widthAttrValue);
                }
                if (editXml)
                {
                    wbtd(httpName, widthHttpName);
                }

                wb("</table>");
                if (blockquote) wb("</blockquote>");
            }

            public void ShowField(PSVPrinter p, Dictionary<string, string> dName2Value,
                ref bool xmlChanged, XmlElement xeField, bool editableForm)
            {
                string name = xeField.GetAttribute("Name");
                string title = xeField.GetAttribute("Title");
                string type = xeField.GetAttribute("Type");
                string description = xeField.GetAttribute("Description");

                // The device value is found by Name, and by AltName when Name gives none.
                bool existsInHash = dName2Value.ContainsKey(name);
                string strValue = existsInHash ? dName2Value[name] : null;
                if (strValue == null && xeField.HasAttribute("AltName"))
                {
                    name = xeField.GetAttribute("AltName");
                    existsInHash = dName2Value.ContainsKey(name);
                    strValue = existsInHash ? dName2Value[name] : null;
                }

                bool isReadonly = xeField.GetAttribute("readonly") == "true";
                string key = xeField.GetAttribute("key");
                // A missing key stops the page outside edit mode. In edit mode it is made from the
                // title, e.g. "Admin Password" becomes "Admin_Password", written into the XML and
                // flagged for saving.
                if (string.IsNullOrEmpty(key))
                {
                    if (!editXml)
                    {
                        throw new ApplicationException("Attribute " +
                            "'" + "key" + "'" + " missing for "
                            + name + " in config file");
                    }
                    key = title.Replace(" ", "_");
                    xeField.SetAttribute("key", key);
                    xmlChanged = true;
                }
                bool isDuplicate;
                bool sameDuplicate;
                // Done before the value cell so the HTTP-name column can mark reused names.
                CheckFieldDupliates(name, key, out isDuplicate, out sameDuplicate);

                string tooltip = string.IsNullOrEmpty(description)
                    ? null
                    : " " + "title" + "='" + description + "'";

                string formField = null;
                // The device value is HTML-decoded and then turned into its display text, an
                // option title for selects.
                string value = HttpUtility.HtmlDecode(strValue);
                string formFieldValue = Value2DisplayValue(xeField, value);
                // A name the device did not return gets "{missing?}" in debug and an empty cell
                // otherwise.
                if (!existsInHash)
                {
                    if (debug)
                    {
                        formField = "{missing?}";
                    }
                }
                else if (isReadonly || !editableForm)
                {
                    formField = (type == "textarea" && formFieldValue != null)
                        ? formFieldValue.Replace("\r\n", "<br>")
                        : formFieldValue;
                    // A read-only checkbox shows its value only when "<Name>:checked" is among the
                    // values, looked up by the Name attribute even after an AltName fallback.
                    if (type == "checkbox" && !dName2Value.ContainsKey(xeField.GetAttribute("Name") + ":checked"))
                    {
                        formField = ""; //IE works best with this approach: set checkbox if has attribute checked ie
                    }
                }
                else if ((type == "input"))
                {
                    // Editable inputs get the raw, not decoded, device value.
                    formField = HtmlInputField(xeField, strValue, isReadonly, key, tooltip, "text", false);
                }
                else if ((type == "checkbox"))
                {
                    formField = HtmlInputField(xeField, strValue, isReadonly, key, tooltip, type,
                        dName2Value.ContainsKey(xeField.GetAttribute("Name") + ":checked"));
                }
                else if ((type == "select"))
                {
                    formField = HtmlSelectField(xeField, strValue, key, tooltip);
                }
                else if ((type == "textarea"))
                {
                    formField = HtmlTextareaField(xeField, strValue, isReadonly, key, tooltip);
                }
                else if ((type == "radio"))
                {
                    formField = HtmlRadioField(xeField, strValue, key, tooltip);
                }

                string strAttrName = null;
                string strAttrValue = null;
                if (showAttrs)
                {
                    // The save checkbox "_attr_" + key is offered only with apply buttons and on
                    // fields that are not read-only; SaveAttributes reads it back.
                    strAttrName = showApplyButtons && !isReadonly
                        ? "<nobr><input type='checkbox' name='_attr_" + key + "'>" + key + "</nobr>"
                        : key;
                    int? k = dbka.AttrName2KeyDb(key);
                    if (k.HasValue)
                    {
                        bool isCommon;
                        string attrValue = dbka.ReadAttributeOrCommonTrim(p.P_ID, k.Value, out isCommon);
                        // Green means the stored value equals the shown value (case-insensitive
                        // for selects), red means it differs.
                        bool valuesAreSame = IsValueSameAsAttr(type, attrValue, formFieldValue);
                        strAttrValue = attrValue == null ? null
                            : "<font color=" + (valuesAreSame ? "green" : "red") + ">"
                             + HttpUtility.HtmlEncode(attrValue)
                            + "</font>"
                            + "<br>"
                            + "<a href='" + aspx + "?cmd=delete&p_id=" + (isCommon ? 0 : p.P_ID) + "&key=" + k + "'"
                            + "'>"
                            + "["
                            + "Delete "
                            + (isCommon ? "Common *" : "Attribute")
                            + "]"
                            + "</a>"
                            + (isCommon
                                ? " (Common Attribute for all devices)"
                                + "<br>"
                              : null)
                            ;
                    }
                }
                // In edit mode the HTTP name is shown, and a reused name gets "****" in green when
                // the earlier use had the same key and in red when it did not.
                string strHttpName = !editXml ? null
                            : name
                            + (!isDuplicate ? null :
                            " " + "<font color=" + (sameDuplicate ? "green" : "red") + ">"
                            + "****"
                            + "</font>"
                            );

                ShowConfigTable(false, null,
                    title + ":"
                    + ((editableForm && !string.IsNullOrEmpty(description))
                    ? "<br>" + "<font size=-1>"
                    + "<i>(" + description + ")</i></font>"
                    : null),

                    formField,
                    strAttrName,
                    strAttrValue,
                    strHttpName);
            }

            private string HtmlRadioField(XmlElement xeField, string value, string key, string tooltip)
            {
                string sb = "";
                // The radio group is named by the field's key attribute, matching what the Set
                // path reads back, and the option whose value matches through EqInv is checked.
                string name = xeField.GetA("key");
                foreach (HtmlOption htmlOption in this.HtmlOptions(xeField))
                {
                    sb += "<input type='radio' name='" + name + "' value='" + htmlOption.value + "'" + ((htmlOption.value != null && htmlOption.value.EqInv(value)) ? " checked" : null) + ">" + htmlOption.title + " \r\n";
                }

                return sb;
            }

            private static bool IsValueSameAsAttr(string type, string attrValue, string displayValue)
            {
                // Case is ignored only for selects; two nulls count as the same.
                return 0 == string.Compare(displayValue, attrValue, type == "select");
            }

            private string SelectOptionValue2Title(XmlElement xeField, string value)
            {
                // With an Options attribute, values double as titles, so the value is returned
                // unchanged.
                if (xeField.HasAttribute("Options"))
                {
                    return value;
                }
                foreach (XmlElement xeOption in xeField.SelectNodes("Option"))
                {
                    if (xeOption.GetAttribute("Value") == value)
                    {
                        return xeOption.GetAttribute("Title");
                    }
                }
                return null;
            }

            public string Value2DisplayValue(XmlElement xeField, string value)
            {
                // Example with an option Value "1" Title "On": "1" shows "On", "9" has no option
                // and shows "9", and non-select values pass through unchanged. A null value gives
                // null.
                if (value != null)
                {
                    if (xeField.GetAttribute("Type") == "select")
                    {
                        string title = SelectOptionValue2Title(xeField, value);
                        if (title == null)
                        {
                            return value;
                        }
                    }
                    else
                    {
                        return value;
                    }
                }
                return SelectOptionValue2Title(xeField, value);
            }

            public string SelectOptionTitle2Value(XmlElement xeField, string title)
            {
                // Reverse of SelectOptionValue2Title over Option children only, matching titles
                // case-insensitively; null when none matches.
                foreach (XmlElement xeOption in xeField.SelectNodes("Option"))
                {
                    if (string.Compare(xeOption.GetAttribute("Title"), title, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return xeOption.GetAttribute("Value");
                    }
                }
                return null;
            }

            private string HtmlInputField(XmlElement xeField, string value, bool isReadonly, string key, string tooltip, string type, bool isChecked)
            {
                string size = xeField.GetAttribute("size");
                string maxlength = xeField.GetAttribute("maxlength");
                // The value is placed inside double quotes as given, and checkboxes add "checked"
                // when isChecked is set.
                return "<input type='" + type + "'"
                    + " name='" + key + "'"
                    + " value=" + '\"' + value + '\"'
                    + (string.IsNullOrEmpty(size) ? null : " size='" + size + "'")
                    + (string.IsNullOrEmpty(maxlength) ? null : " maxlength='" + maxlength + "'")
                    + (isReadonly ? " readonly" : null)
                    + (isChecked ? " checked" : null)
                    + tooltip
                    + ">";
            }

            private string HtmlTextareaField(XmlElement xeField, string value, bool isReadonly, string key, string tooltip)
            {
                string rows = xeField.GetAttribute("rows");
                string cols = xeField.GetAttribute("cols");
                string maxlength = xeField.GetAttribute("maxlength");
                // rows, cols and maxlength are copied from the field only when present.
                return "<textarea name='" + key + "'"
                    + (string.IsNullOrEmpty(rows) ? null : " rows='" + rows + "'")
                    + (string.IsNullOrEmpty(cols) ? null : " cols='" + cols + "'")
                    + (string.IsNullOrEmpty(maxlength) ? null : " maxlength='" + maxlength + "'")
                    + (isReadonly ? " readonly" : null)
                    + tooltip + ">" + value + "</textarea>";
            }

            /// <summary>
            /// One choice for select and radio fields: the value sent and the text shown.
            /// </summary>
            private class HtmlOption
            {
                public string value;
                public string title;
            }

            private IEnumerable<HtmlOption> HtmlOptions(XmlElement xeField)
            {
                // An Options attribute gives a comma list where each entry is both value and
                // title; otherwise the Option children give separate Value and Title.
                if (xeField.HasAttribute("Options"))
                {
                    string[] options = xeField.GetAttribute("Options").Split(',');
                    foreach (string opt in options)
                    {
                        yield return new HtmlOption() { value = opt, title = opt };
                    }
                }
                else // standard select
                {
                    foreach (XmlElement xeOption in xeField.SelectNodes("Option"))
                    {
                        yield return new HtmlOption()
                        {
                            value = xeOption.GetAttribute("Value"),
                            title = xeOption.GetAttribute("Title")
                        };
                    }
                }
            }

            private string HtmlSelectField(XmlElement xeField, string value, string key, string tooltip)
            {
                string xhtml = "<select name='" + key + "'" + tooltip + ">";
                bool isFound = false;
                foreach (HtmlOption htmlOption in HtmlOptions(xeField))
                {
                    xhtml += "<option value='" + htmlOption.value + "'";
                    // Selected is set on an exact, case-sensitive value match.
                    if (htmlOption.value == value)
                    {
                        xhtml += " selected";
                        isFound = true;
                    }
                    xhtml += ">" + htmlOption.title + "</option>";
                }
                // When no option matches, the device value is added as an extra selected option so
                // it stays visible and is submitted unchanged.
                if (!isFound)
                {
                    xhtml += "<option value='" + value + "' selected>" + value + "</value>";
                }
                xhtml += "</select>";
                return xhtml;
            }

            /// <summary>
            /// Check for duplicate field HTTP names, besides only first is used.
            /// </summary>
            private void CheckFieldDupliates(string name, string key,
                out bool isDuplicate, out bool sameDuplicate)
            {
                // isDuplicate is true when this HTTP name was seen before, and sameDuplicate when
                // that earlier use had the same key; the latest key is then stored. Example: name
                // n with key a gives false/false, then n with a gives true/true, then n with b
                // gives true/false.
                if (dHttpName2AttributeKey == null)
                {
                    dHttpName2AttributeKey = new Dictionary<string, string>();
                }
                isDuplicate = dHttpName2AttributeKey.ContainsKey(name);
                sameDuplicate = isDuplicate ? dHttpName2AttributeKey[name] == key : false;
                dHttpName2AttributeKey[name] = key;
            }

            public List<ElementType> Xml2Elements(XmlElement xe0, PSVPrinter p)
            {
                List<ElementType> l = new List<ElementType>();
                string strRegexGetValue;
                // Covers every Field in the document (//Field) that has Name and Type and whose
                // models allow this device.
                foreach (XmlElement xeField in xe0.SelectNodes("//Field"))
                {
                    if (xeField.HasAttribute("Name")
                    && xeField.HasAttribute("Type")
                    && IsFieldModelSupported(p, xeField))
                    {
                        strRegexGetValue = xeField.HasAttribute("regexGetValue")
                            ? xeField.GetAttribute("regexGetValue") : null;
                        ElementType et = new ElementType();
                        et.name = xeField.GetAttribute("Name");
                        et.type = xeField.GetAttribute("Type");
                        et.regexGetValue = strRegexGetValue;
                        l.Add(et);
                        // AltName adds a second element with the same type and regexGetValue, so
                        // the parser looks for both names.
                        if (xeField.HasAttribute("AltName"))
                        {
                            ElementType et2 = new ElementType();
                            et2.name = xeField.GetAttribute("AltName");
                            et2.type = xeField.GetAttribute("Type");
                            et2.regexGetValue = strRegexGetValue;
                            l.Add(et2);
                        }
                    }
                }
                return l;
            }
        }

        /// <summary>
        /// Base buffer for layout output: sb is created on first use, and GetText returns its
        /// contents and empties it whatever argument is passed.
        /// </summary>
        private class WebLayout
        {
            public System.Web.HttpServerUtility Server;

            private StringBuilder _sb = null;

            protected StringBuilder sb
            {
                get
                {
                    if (_sb == null)
                    {
                        _sb = new StringBuilder();
                    }
                    return _sb;
                }
            }

            public bool debug;

            protected void wb(string s)
            {
                sb.Append(s);
            }

            public void wbClear()
            {
                sb.Length = 0;
            }
            protected void wbtd(string s, int width)
            {
                wb("<td width='" + width + "'>" + s + "</td>");
            }
            public string GetText(bool clear)
            {
                string s = sb.ToString();
                wbClear();
                return s;
            }

            public static string ScriptUpdateHtmlDiv(string id)
            {
                // Writes an empty div with the id plus a script that refers to it by that id.
                return "<div id='" + id + "'></div>" +
                    "<script>var" + id + "=document.getElementById(" + id + ");</script>"
                    ;
            }

            public static string ScriptUpdateHtml(string id, string msg)
            {
                // Sets the element's innerHTML through its id as a script global; the try/catch
                // hides script errors when the element is absent.
                return "<script>"
                + "try{" + id + ".innerHTML='" + msg + "';}catch(e){};"
                + "</script>";
            }
        }


        private void Strings11Xml_to_Strings_11Xml()
        {
            // Converts strings11.xml: each s element's "n" text becomes a p element with id k +
            // "n" and its "d" text one with id k + "d". The result goes to strings_11.xml and is
            // also echoed to the page.
            XmlDocument xd = new XmlDocument();
            xd.Load(PsvConfig.TargetDirectory + "\\data\\strings11.xml");
            XmlDocument xd_11 = new XmlDocument();
            xd_11.LoadXml(xmlHeader);
            DateTime t2001 = new DateTime(2000, 1, 1);

            foreach (XmlElement xe in xd.SelectNodes("//s"))
            {
                string k = xe.GetAttribute("k");
                string n = xe.GetAttribute("n");
                string d = xe.GetAttribute("d");
                string t = xe.GetAttribute("t");
                if (!string.IsNullOrEmpty(n))
                {
                    XmlElement xe2 = Translate_AddString(xd_11, k + "n", n);
                    if (!string.IsNullOrEmpty(t))
                    {
                        DateTime t11;
                        // A "t" value that parses as a date becomes seconds since the fixed
                        // reference DateTime t2001, e.g. 90 seconds later gives "90"; unparsable
                        // values are left out.
                        if (DateTime.TryParse(t, out t11))
                        {
                            TimeSpan diff = t11.Subtract(t2001);
                            xe2.SetAttribute("t", diff.TotalSeconds.ToString());
                        }
                    }
                }
                if (!string.IsNullOrEmpty(d))
                {
                    Translate_AddString(xd_11, k + "d", d);
                }
            }
            string fnam = PsvConfig.TargetDirectory + "\\data\\strings_11.xml";
            wXML(fnam, xd_11);
            xd_11.Save(fnam);
        }

        private static XmlElement Translate_AddString(XmlDocument xd_11, string id, string name)
        {
            // Appends a p element with the id and text, followed by a line break so the output
            // file has one entry per line.
            XmlElement xe2 = xd_11.CreateElement("p");
            xe2.SetAttribute("id", id);
            xe2.InnerText = name;
            xd_11.DocumentElement.AppendChild(xe2);
            xd_11.DocumentElement.AppendChild(xd_11.CreateWhitespace("\r\n"));
            return xe2;
        }

        private void Translate_PrepareStringsXml()
        {
            // Builds the strings file for every form's WebPage, Group, Field and Option elements:
            // each gets a key (the existing one or its title/Name with spaces as underscores)
            // mapped to its title, plus a description key. Forms that gained attributes are saved
            // back to the modelx folder.
            XmlDocument xdNew = new XmlDocument();
            Dictionary<string, string> dKey2Title = new Dictionary<string, string>();
            xdNew.LoadXml(xmlHeader);
            foreach (string formTitle in ModelxFiles.FormTitles2XmlFiles.Values)
            {
                XmlDocument xd = ModelxFiles.GetXml(formTitle);
                wXML(formTitle, xd);
                string[] elements = new string[] { "WebPage", "Group", "Field", "Option" };
                bool changed = false;
                foreach (string el in elements)
                {
                    foreach (XmlElement xe in xd.SelectNodes("//" + el))
                    {
                        // title
                        string key = xe.GetAttribute("key");
                        string title = xe.GetAttribute("Title");
                        if (string.IsNullOrEmpty(title))
                        {
                            title = xe.GetAttribute("Name");
                        }
                        if (string.IsNullOrEmpty(key))
                        {
                            // Example: title "Print Speed" with no key gets key "Print_Speed",
                            // written into the form.
                            key = title.Replace(" ", "_");
                            xe.SetAttribute("key", key);
                            changed = true;
                        }
                        // When the key already holds a different title, the title-based key is
                        // used instead and recorded in a "keyt" attribute; if that key also
                        // conflicts, only the conflict message is written.
                        if (!AddToStringsXml(xdNew, dKey2Title, key, title))
                        {
                            string key2 = title.Replace(" ", "_");
                            AddToStringsXml(xdNew, dKey2Title, key2, title);
                            xe.SetAttribute("keyt", key2);
                            changed = true;
                        }

                        // description
                        string description = xe.GetAttribute("Description");
                        if (!string.IsNullOrEmpty(description))
                        {
                            // Description keys are the description with spaces as underscores,
                            // stored in "keyd"; any element with a description marks its form as
                            // changed.
                            string dkey = description.Replace(" ", "_");
                            AddToStringsXml(xdNew, dKey2Title, dkey, description);
                            xe.SetAttribute("keyd", dkey);
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    string fnam = ModelxFiles.modelxFolder + formTitle;
                    w("#### Save Modified: " + fnam);
                    wXML(formTitle, xd);
                    xd.Save(fnam);
                }
            }
            wXML("strings_11.xml", xdNew);
            // The combined strings file is saved under modelx\apps\ConfigureDevices in the target
            // directory.
            string fnam2 = PsvConfig.TargetDirectory + "\\modelx\\apps\\ConfigureDevices\\strings_11.xml";
            xdNew.Save(fnam2);
            w("<p>Saved to: " + fnam2);
        }

        private bool AddToStringsXml(XmlDocument xd, Dictionary<string, string> dKey2Title, string key, string title)
        {
            // Returns false only when the key already holds a different title, writing both
            // titles; a repeat of the same title returns true without adding anything.
            if (dKey2Title.ContainsKey(key))
            {
                if (title != dKey2Title[key])
                {
                    w("<li>!!!!!! " + key + "<br>" + dKey2Title[key] + "<br>" + title);
                    return false;
                }
            }
            else
            {
                XmlElement xe = xd.CreateElement("p");
                xd.DocumentElement.AppendChild(xe);
                xe.SetAttribute("id", key);
                xe.InnerText = title;
                dKey2Title[key] = title;
                xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
            }
            return true;
        }

        private void wXML(string name, XmlDocument xd)
        {
            // Echoes the XML, HTML-encoded, under a heading with the given name.
            w("<hr>" + name + "<pre>" + Server.HtmlEncode(xd.OuterXml) + "</pre>");
        }


    }
}
