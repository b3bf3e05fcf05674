/*
 * Imports printer addresses from a CSV file, then either starts an SNMP discovery on them at once
 * or saves the file path and options so a scheduled run can use them later. On first load it fills
 * the group tree, encoding and delimiter lists, and takes the mode from the "Mode" query value. On
 * postback the mode comes from the radio buttons, and a PrinterImportUtil is built from the
 * uploaded stream or from the server-side path. Preview parses the file and renders it as an HTML
 * table. Upload in interactive mode reads the content, which is cached in session, imports subnets
 * and runs discovery, writing progress to the page. In scheduled mode Upload validates the path
 * and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using OBTAVEL.Common;
using System.Data.OleDb;
using System.Data;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Reflection;
using PSVCommon = OBTAVEL.Common;
using System.Text.RegularExpressions;
using PSVCore;

namespace OBTAVEL.Web
{
    public partial class PrinterImport : PageBase4
    {
        /// <summary>
        /// Session key for the full name of the last chosen file. It is read back when a later
        /// postback carries no file name.
        /// </summary>
        private string strFileName = "ImportFileName";
        /// <summary>
        /// Session key for the last file content read. Repeated Preview or Upload clicks then reuse
        /// this content instead of reading the file again.
        /// </summary>
        private string sSessionName = "PrinterImport";
        private string sLocalOnly = "Error: The scheduled import's file is set on the server itself (localhost) only.";
        /// <summary>
        /// Page fields do not survive between requests, so the mode is set again on every request:
        /// from the query string on first load, from the radio button on postback.
        /// </summary>
        private PSVCommon.Mode eMode;

        /// <summary>
        /// Created again on every postback by InitializePrinterImportUtil in Page_Load.
        /// GetFileContents, Preview and Upload all use it after that point.
        /// </summary>
        private PrinterImportUtil m_objPrinterImportUtil;
        /// <summary>
        /// Set when discovery starts. ShowCounters measures elapsed time from this value.
        /// </summary>
        private DateTime dtStart;
        /// <summary>
        /// Group id passed to StartDiscovery. It is set only in Page_Load for an Upload postback
        /// without Preview, and stays 0 otherwise.
        /// </summary>
        private int iGroup;

        /// <summary>
        /// Created lazily by InitDiscovery, so its event handlers are attached only once per
        /// request.
        /// </summary>
        private PSVCommon.SNMPDiscovery snmpDisc;

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader((int)PSVCore.DDK.WebPrinterImport);
            w("<body bgcolor='white'>");
            createLineSpace(2);

            if (!IsPostBack)
            {
                eMode = PSVCommon.Mode.interactive;
                // Only the exact value "scheduled" switches the mode. Any other value, or no
                // value, keeps interactive.
                if (!string.IsNullOrEmpty(q("Mode")) && q("Mode") == "scheduled")
                {
                    eMode = PSVCommon.Mode.scheduled;
                }

                lblFilePath.Text = this.DataDict.GetString(3383, iLanguageId).Desc;
                MyFile.Accept = "Text (*.csv)";
                Label2.Text = StringName((int)PSVCore.DDK.LocalGroups) + " " + StringName((int)PSVCore.DDK.SearchCaptionAddressGroup) + ":";

                //load the Groups
                group.Items.Add(new ListItem("", "0"));
                PSVPrinter root = d.GetPrinter(0);
                // Only nodes with a positive id are listed, so the root itself never appears. Its
                // subgroups are walked depth first under the empty "0" entry added above.
                PrinterGroupOption(root, 0);

                foreach (string str in ExportImport.GetSortedEncodings())
                {
                    format.Items.Add(str);
                }

                format.SelectedValue = "utf-8";

                // The index of the chosen entry, not its text, is what InitializePrinterImportUtil
                // uses to look up arrcDelimiters and what the scheduled settings store. The order
                // of this list must therefore match that array.
                foreach (string strDelimiter in OBTAVEL.Common.PrinterImportUtil.arrstrDelimiters)
                {
                    cboDelimiter.Items.Add(strDelimiter);
                }

                string strAtributes = string.Empty, strHelpTextForAtributes = string.Empty;
                GetString((int)PSVCore.DDK.WebAttributes, ref strAtributes, ref strHelpTextForAtributes);
                strHelpTextForAtributes += "<p><a href=ExportData.aspx?action=exportCSV title='PrinterGroups.csv'>Export Printers Address, Name, Location, Contact, Group .CSV</a>";
                lblAttributes.Text = strAtributes;
                lblAttrExplanation.Text = strHelpTextForAtributes;

                string sTitle = strAtributes, sHelpText = strHelpTextForAtributes;
                GetString((int)PSVCore.DDK.Note, ref sTitle, ref sHelpText);
                lblNote.Text = sTitle;
                lblDesc.Text = sHelpText;

                lblFilePath1.Text = StringName((int)PSVCore.DDK.CSVFilePath) + ":";
                lnkScheduleDiscovery.Text = StringName((int)PSVCore.DDK.Interactive_Discovery_Scheduled_Discovery);

                if (eMode == PSVCommon.Mode.interactive)
                {
                    RadInteractive.Checked = true;
                }
                else
                {
                    RadScheduled.Checked = true;
                }

                RadInteractive.Text = s("Interactive_Import");
                RadScheduled.Text = s("Scheduled_Import");

                Label4.Text = SN((int)PSVCore.DDK.Scheduled_FieldDelimeter);
                Label3.Text = "Encoding";
                btnPreview.Value = s("Preview_");
                labelSkipKnownAddresses.Text = SN((int)PSVCore.DDK.ImportKnownDevicesIgnoredAddresses);
                labelConfigurePrintDevices.Text = SN((int)PSVCore.DDK.ImportPrintersConfigurePrintDevices);

                // Relies on eMode having been set just above to decide whether the upload control
                // or the server path box is shown.
                DisplayControls();
            }
            else
            {
                // The posted radio button is the only record of the mode on postback.
                eMode = RadInteractive.Checked ? OBTAVEL.Common.Mode.interactive : OBTAVEL.Common.Mode.scheduled;

                // Click handlers run after Page_Load in the page lifecycle, so the util must exist
                // before Preview or Upload handlers touch it.
                InitializePrinterImportUtil();

                // Upload pressed without Preview: the preview table is hidden and the posted group
                // id is kept for discovery.
                if (q("btnPreview") == null && q("btnUpload") != null)
                {
                    //you don't need to show the CSV table again
                    pnlTable.Attributes.Add("Style", "display:none;");

                    // A missing or non-numeric value leaves iGroup at 0.
                    int.TryParse(q("group"), out iGroup);
                }
            }
        }

        /// <summary>
        /// Adds each group to the dropdown as "Name; Location", indented by two spaces per level
        /// beyond the first, then recurses into its subgroups. For example, a child of the root
        /// (level 1) gets no indent and its own child (level 2) gets two spaces.
        /// </summary>
        private void PrinterGroupOption(PSVPrinter pGroup, int iLevel)
        {
            if (pGroup.P_ID > 0)
            {
                string indent = "";
                for (int i = 0; i < iLevel - 1; i++)
                {
                    indent += "  ";
                }
                indent = indent + pGroup.Name + "; " + pGroup.Location;

                group.Items.Add(new ListItem(indent, pGroup.P_ID.ToString()));
            }

            foreach (PSVPrinter pg in pGroup.SubGroups.Values)
            {
                PrinterGroupOption(pg, iLevel + 1);
            }

        }

        /// <summary>
        /// Shows the error, clears both session entries so the next click reads the file again, and
        /// empties the preview table. The return link is added only when the button pressed was not
        /// Preview.
        /// </summary>
        private void HandleInvalidFile(string strErrorMessage)
        {
            wError(strErrorMessage);
            this.Session[sSessionName] = string.Empty;
            this.Session[strFileName] = string.Empty;
            LiteralTable.Text = string.Empty;
            wbr(string.Empty);
            if (q("btnPreview") == null)
            {
                wButtonLink(StringName((int)PSVCore.DDK.PrinterImport), "PrinterImport.aspx");
            }
        }

        /// <summary>
        /// Returns the CSV text, or an empty string after an error has already been reported. When
        /// the upload control is visible (interactive mode) the name comes from the posted file.
        /// Otherwise it comes from the server path box, which requires a local request and an
        /// existing file.
        /// </summary>
        private string GetFileContents()
        {
            string strFile = string.Empty;

            if (MyFile.Visible)
                strFile = MyFile.PostedFile.FileName;
            else
            {
                strFile = txtFilePath.Value;
                if (!IsLocalhost())
                {
                    HandleInvalidFile(sLocalOnly);
                    return string.Empty;
                }
                if (!File.Exists(strFile)) //the user might have deleted this file in the meantime
                {
                    HandleInvalidFile(s("File_Does_Not_Exist"));
                    return string.Empty;
                }
            }

            //if the Upload or the Preview button was pressed more than 1 time we don't have to read the file again
            if (string.IsNullOrEmpty(strFile))
            {
                string strAlreadyReadContents = (string)this.Session[sSessionName];
                if (!string.IsNullOrEmpty(strAlreadyReadContents))
                {
                    m_objPrinterImportUtil.SetFileContent(strAlreadyReadContents);
                    return strAlreadyReadContents;
                }
            }

            // Stored before trimming to the bare name, because ProcessInput and Preview read it
            // back from here.
            this.Session[strFileName] = strFile;

            // Keeps the text after the last backslash, so "C:\data\printers.csv" becomes
            // "printers.csv". A name with no backslash stays whole, since LastIndexOf returns -1
            // and Substring starts at 0.
            strFile = strFile.Substring(strFile.LastIndexOf("\\") + 1);

            // The suffix test is case-insensitive and does not require the dot, so "list.CSV"
            // passes. An empty name, meaning no upload and no cached content, fails here.
            if (string.IsNullOrEmpty(strFile) || !strFile.EndsWith("csv", StringComparison.InvariantCultureIgnoreCase))
            {
                HandleInvalidFile(StringName((int)PSVCore.DDK.Invalid_File_Type));
                return string.Empty;
            }

            if (MyFile.Visible && MyFile.PostedFile.ContentLength == 0)
            {
                HandleInvalidFile("<b>" + StringName((int)PSVCore.DDK.No_Data_In_File) + "</b>");
                return string.Empty;
            }

            // Reads from the stream handed to the util in InitializePrinterImportUtil. The result
            // is cached so later clicks can reuse it.
            string strFileContent = m_objPrinterImportUtil.GetFileContent();
            this.Session[sSessionName] = strFileContent;
            return strFileContent;
        }

        private void InitializePrinterImportUtil()
        {
            // Uses the posted stream when the request carries one, otherwise opens the server path
            // for reading. If opening fails, the message is written in red and a null stream is
            // passed on.
            string strEncoding = format.SelectedItem.Text;
            Stream strmFile = null;
            if (MyFile.PostedFile != null)
                strmFile = MyFile.PostedFile.InputStream;
            else
            {
                try
                {
                    strmFile = new FileStream(txtFilePath.Value, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                }
                catch (Exception ex) { w("<font color='red'>" + ex.Message + "</font>"); }
            }

            m_objPrinterImportUtil = new PrinterImportUtil();
            // Routes the util's messages into this page's output.
            m_objPrinterImportUtil.wEvent += w;

            // This local value, not the iGroup field, carries the dropdown's group into the util.
            // It falls back to 0 if the selected value is not numeric.
            int iGroup = 0;
            int.TryParse(this.group.SelectedValue, out iGroup);

            m_objPrinterImportUtil.InitializeForInteractiveImport(strmFile, strEncoding, OBTAVEL.Common.PrinterImportUtil.arrcDelimiters[cboDelimiter.SelectedIndex], iGroup);
        }

        protected void Upload_ServerClick(object sender, EventArgs e)
        {
            if (eMode == OBTAVEL.Common.Mode.interactive)
            {
                string strFileContent = GetFileContents();
                if (string.IsNullOrEmpty(strFileContent))
                {
                    return;
                }

                ProcessInput(strFileContent);
            }
            else if (eMode == OBTAVEL.Common.Mode.scheduled)
            {
                ValidateAndSaveImportOptions();
            }
        }

        /// <summary>
        /// Checks, in order, that the request is local, the path is non-empty, the file exists, and
        /// the name ends in ".csv" after trimming and lower-casing. The first failure writes a red
        /// error and returns before anything is saved.
        /// </summary>
        private void ValidateAndSaveImportOptions()
        {
            if (!IsLocalhost())
            {
                w("<font color='red'> " + sLocalOnly + "</font>");
                return;
            }
            string strFileName = string.Empty;
            if (string.IsNullOrEmpty(strFileName))
            {
                strFileName = txtFilePath.Value;
            }

            if (string.IsNullOrEmpty(strFileName))
            {
                w("<font color='red'> Error: Import File Path Missing.</font>");
                return;
            }

            if (!File.Exists(strFileName))
            {
                w("<font color='red'> Error: File does not exist</font>");
                return;
            }

            if (!strFileName.Trim().ToLower().EndsWith(".csv"))
            {
                w("<font color='red'> Error: Invalid file type, expected csv</font>");
                return;
            }

            PsvConfig.Save((int)PSVCore.DDK.CSVFilePath, strFileName);
            // Stored as the list index. DisplayControls restores it by the same index.
            PsvConfig.Save((int)PSVCore.DDK.Scheduled_FieldDelimeter, cboDelimiter.SelectedIndex.ToString());
            PsvConfig.Save((int)PSVCore.DDK.Scheduled_Encoding, this.format.SelectedValue.ToString());
            PsvConfig.Save((int)PSVCore.DDK.m_iPrinterGroup, this.group.SelectedValue);
            PsvConfig.Save(PSVCore.DDK.ImportKnownDevicesIgnoredAddresses, this.chkSkipKnownAddresses.Checked);
            PsvConfig.Save(PSVCore.DDK.ImportPrintersConfigurePrintDevices, this.chkConfigurePrintDevices.Checked);

            SavePrinterInOnlyOneGroup();
            w(StringName((int)PSVCore.DDK.Success));
        }

        /// <summary>
        /// Called by Preview, interactive Upload and scheduled save, so the checkbox is stored
        /// whichever action is taken.
        /// </summary>
        private void SavePrinterInOnlyOneGroup()
        {
            PsvConfig.Save(PSVCore.DDK.FISCAL_IMPORT_SINGLE_GROUP, chkPrinterInOnlyOneGroup.Checked);
        }


        private void ProcessInput(string strFileContent)
        {
            // An empty posted name means the content came from the session cache, so the name
            // saved earlier in session is shown instead.
            string strFile = MyFile.PostedFile.FileName;
            if (string.IsNullOrEmpty(strFile))
            {
                strFile = (string)Session[strFileName];
            }
            strFile = strFile.Substring(strFile.LastIndexOf("\\") + 1);

            wf(StringName((int)PSVCore.DDK.ImportStarted) + "&nbsp;" + SN((int)PSVCore.DDK.FileParam) + " &nbsp; " + strFile);
            wf("");

            // Copied from the checkboxes onto the util before the import and discovery run.
            m_objPrinterImportUtil.skipKnownAddresses = chkSkipKnownAddresses.Checked;
            m_objPrinterImportUtil.configurePrintDevices = this.chkConfigurePrintDevices.Checked;

            SavePrinterInOnlyOneGroup();

            // Errors are listed, but discovery still runs on whatever addresses were prepared.
            List<string> lErrors = m_objPrinterImportUtil.ImportSubnetsAndPrepareAddressesForDiscovery();
            foreach (string errorMessage in lErrors)
            {
                w("<li>Error: " + errorMessage);
            }

            // Discovery is followed by ReloadPSVData.
            this.DoDiscovery();

            ReloadPSVData();

        }

        private void DoDiscovery()
        {
            // Discovery is skipped when the import produced no address-to-community entries.
            if (m_objPrinterImportUtil.dAddress2Community != null && m_objPrinterImportUtil.dAddress2Community.Count > 0)
            {
                DiscoveryPrinterFromList(m_objPrinterImportUtil.dAddress2Community);
            }
        }

        private void DiscoveryPrinterFromList(Dictionary<string, string> dAddresses)
        {
            // Handlers are attached before the start time is taken, so the first counter update
            // already has a valid dtStart.
            InitDiscovery();

            dtStart = DateTime.Now;

            snmpDisc.StartDiscovery(false, dAddresses, iGroup);

        }

        /// <summary>
        /// Wires discovery output to the page: flushing, response text, counter and subnet-progress
        /// scripts, and the util's UpdateAttributes as the custom step. The null check keeps the
        /// handlers from being added twice.
        /// </summary>
        private void InitDiscovery()
        {
            //snmp
            if (snmpDisc == null)
            {
                snmpDisc = new PSVCommon.SNMPDiscovery(d);
                snmpDisc.bDHTML = true;
                snmpDisc.IsClientConnectedEvent += new SNMPDiscovery.IsClientConnectedDelegate(IsClientConnected);
                snmpDisc.SNMPDiscoveryFlushEvent += new SNMPDiscovery.SNMPDiscoveryFlushDelegate(f);
                snmpDisc.SNMPDiscoveryResponseEvent += new SNMPDiscovery.SNMPDiscoveryDelegate(w);
                snmpDisc.SNMPDiscoveryShowCountersEvent += new SNMPDiscovery.SNMPDiscoveryShowCountersDelegate(ShowCounters);
                snmpDisc.SNMPDiscoveryShowSubnetDoneEvent += new SNMPDiscovery.SNMPDiscoveryShowSubnetDoneDelegate(ShowSubnetsDone);

                snmpDisc.CustomMethod += new SNMPDiscovery.CustomDelegate(m_objPrinterImportUtil.UpdateAttributes);

            }

        }

        private void ShowCounters(int iCountRequests, int iCountResponses, int iCountDone)
        {
            TimeSpan elapsed;
            DateTime now = DateTime.Now;
            elapsed = now.Subtract(dtStart);
            // Elapsed parts are not zero-padded, so 75 seconds after start prints '0:1:15'.
            // TimeSpan.Hours excludes whole days.
            wf("<script>Chart(" + iCountRequests + "," + iCountResponses + "," + iCountDone + ",'" + elapsed.Hours + ":" + elapsed.Minutes + ":" + elapsed.Seconds + "')</script>");
        }

        private void ShowSubnetsDone(int iSubentID, int iCountSubnets, int iTotalSubnets)
        {
            string subnetname = "";
            // The name stays empty when the subnet id is unknown or its name is blank.
            PSVSubnet subnet = d != null && d.dSubnets != null && d.dSubnets.ContainsKey(iSubentID) ? d.dSubnets[iSubentID] : null;
            if (subnet != null) subnetname = subnet.sName != null && subnet.sName.Trim() != "" ? subnet.sName : subnetname;
            // HTML-encoded and then JavaScript-encoded because it is placed inside a quoted string
            // in a script call. An example result is "3 of 10 completed: Office".
            wf("<script>Subnets('" + iCountSubnets + " of " + iTotalSubnets + " completed: " + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(subnetname)) + "');</script>");
        }

        protected void btnPreview_Click(object sender, EventArgs e)
        {
            string strFileContent = GetFileContents();
            if (string.IsNullOrEmpty(strFileContent))
            {
                return;
            }

            // Parsing fills m_lTable, which is rendered below with its first row as the header.
            m_objPrinterImportUtil.ParseImportFile();

            SavePrinterInOnlyOneGroup();

            FormatDataTable tData = new FormatDataTable();
            tData.llData = m_objPrinterImportUtil.m_lTable;
            tData.iCountHeader = 1;
            string strFile = (string)Session[strFileName];
            LiteralTable.Text = StringName((int)PSVCore.DDK.Attributes) + " " + StringName((int)PSVCore.DDK.FileParam) + " " + strFile + "<br>" + tData.SimpleHtmlTable(false);
        }

        private bool IsLocalhost()
        {
            IPAddress[] content = Dns.GetHostAddresses(System.Environment.MachineName);
            IPAddress HostAddress = IPAddress.Parse(Request.UserHostAddress);
            bool bIPMatched = false;

            if (Request.UserHostAddress == "127.0.0.1")
                bIPMatched = true;
            else
            {
                foreach (IPAddress content_ in content)
                {
                    if (content_.Equals(HostAddress))
                    {
                        bIPMatched = true;
                        break;
                    }
                }
            }

            return bIPMatched;
        }

        protected void RadScheduled_CheckedChanged(object sender, EventArgs e)
        {
            eMode = OBTAVEL.Common.Mode.scheduled;
            DisplayControls();
        }

        protected void RadInteractive_CheckedChanged(object sender, EventArgs e)
        {
            eMode = OBTAVEL.Common.Mode.interactive;
            DisplayControls();
        }

        /// <summary>
        /// Interactive mode shows the upload control and always unchecks skip-known-addresses.
        /// Scheduled mode reloads the saved path, encoding, delimiter index, checkboxes and group
        /// into the controls. It also warns when the request is not local, but still shows the
        /// form.
        /// </summary>
        public void DisplayControls()
        {
            if (eMode == PSVCommon.Mode.interactive)
            {
                txtFilePath.Visible = false;
                MyFile.Visible = true;
                btnUpload.Value = StringName((int)PSVCore.DDK.ImportStarted);
                lblExplanation.Text = StringName((int)PSVCore.DDK.ImportInteractiveNote);
                lnkScheduleDiscovery.Visible = false;

                chkSkipKnownAddresses.Checked = false;
                chkPrinterInOnlyOneGroup.Checked = PsvConfig.ReadBool(PSVCore.DDK.FISCAL_IMPORT_SINGLE_GROUP);
            }
            else if (eMode == OBTAVEL.Common.Mode.scheduled)
            {
                if (!IsLocalhost())
                    w("<font color='red'> " + sLocalOnly + "</font>");

                string strFilePath = PsvConfig.Read((int)PSVCore.DDK.CSVFilePath);
                txtFilePath.Value = strFilePath;

                string strFormat = PsvConfig.Read((int)PSVCore.DDK.Scheduled_Encoding);
                // An encoding value that is no longer in the list makes the setter throw. The
                // exception is swallowed, so the current selection is kept.
                try
                {
                    if (!string.IsNullOrEmpty(strFormat))
                        format.SelectedValue = strFormat;
                }
                catch { }

                string strDelimiter = PsvConfig.Read((int)PSVCore.DDK.Scheduled_FieldDelimeter);
                if (!string.IsNullOrEmpty(strDelimiter))
                {
                    int iDelimiter = 0;
                    // A non-numeric saved value selects index 0.
                    int.TryParse(strDelimiter, out iDelimiter);
                    cboDelimiter.SelectedIndex = iDelimiter;
                }

                chkSkipKnownAddresses.Checked = PsvConfig.ReadBool(PSVCore.DDK.ImportKnownDevicesIgnoredAddresses);
                chkPrinterInOnlyOneGroup.Checked = PsvConfig.ReadBool(PSVCore.DDK.FISCAL_IMPORT_SINGLE_GROUP);
                chkConfigurePrintDevices.Checked = PsvConfig.ReadBool(PSVCore.DDK.ImportPrintersConfigurePrintDevices);

                string sGroup = PsvConfig.Read((int)PSVCore.DDK.m_iPrinterGroup);
                if (!string.IsNullOrEmpty(sGroup))
                {
                    this.group.SelectedValue = sGroup;
                }

                txtFilePath.Visible = true;
                MyFile.Visible = false;
                btnUpload.Value = StringName((int)PSVCore.DDK.SaveSchedule);
                lblExplanation.Text = StringName((int)PSVCore.DDK.ImportScheduledNote);
                lnkScheduleDiscovery.Visible = true;
            }
        }
    }
}
