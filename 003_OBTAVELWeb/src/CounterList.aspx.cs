/*
 * Renders a page-counter report form and builds the report it submits. CounterListForm writes a
 * selection form (remote site, printer, dates, pages-per unit, output format and which sections to
 * show) straight into the response. It also writes client script that enables or checks boxes by
 * format and refills the printer list when the site changes. The form's action is
 * CounterList.aspx, and CounterList reads the same request field names. It sums each printer's
 * logged counter increases over the period into a summary table and a per-unit table, then writes
 * them as HTML with an optional bar chart, or as text, CSV, XML or Excel. The client script finds
 * the form as document.forms[1] and the format radios by index, so the order in which they are
 * emitted matters.
 */
namespace OBTAVEL.Web {
    using System;
    using System.Data;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using OBTAVEL.Common;
    using OBTAVEL;
    using Infragistics.WebUI.UltraWebChart;
    using System.Collections.Generic;
    using System.Xml;
    using Microsoft.VisualBasic;
    using System.Text;
    using PSVCore.FormatExcel;
    using PSVCore;

	#region Form Class
	/// <summary>
	/// Counter List Form
	/// </summary>
	public class CounterListForm : PageBase4 {
        #region  Web Form Designer generated code 
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent() {   
        }
		/// <summary>
		/// Calls the base OnInit first, then the designer hook, which does nothing here.
		/// </summary>
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			base.OnInit(e);
			InitializeComponent();
		}
        #endregion				
		#region Page_Load/ShowForm

		/// <summary>
		/// Load Event
		/// </summary>
		/// <param name="sender">Sender Object</param>
		/// <param name="e">Event Arguments</param>
		protected void Page_Load(object sender, EventArgs e) {
			// Any exception raised while writing the page is shown to the user through PopError
			// instead of propagating.
			try {
				ShowPageHeader(2175);
                string T = string.Empty;
                string S = string.Empty;
                int Printer;
                // Convert.ToInt32 throws on a non-numeric Printer value, and the catch below turns
                // that into PopError.
                if (RequestStr("Printer") != "") Printer = Convert.ToInt32(Request["Printer"]);

                // The calendar script is written ahead of the form that later holds the DateFrom
                // and DateTo calendar fields.
                PrintCalendarJS();

				// GetString fills both T and S by reference; only S is used here, as an
				// introductory paragraph.
				GetString(1188, ref T, ref S);
				w("<p>" + S + "</p>");
				// The submit is cancelled when setTarget returns false, so the browser posts only
				// when the checks below pass.
				w("<FORM action='CounterList.aspx' id=form1 name=form1 onSubmit='return setTarget();'>");
				w("<script language='JavaScript'><!--" + Environment.NewLine);
                w("    function setTarget(){" + Environment.NewLine);
				// At least one of the data, data-by-date or chart boxes must be ticked; chkAverage
				// is a hidden input and is not part of this check.
				w("        if (!(document.form1.chkDataByDate.checked || document.form1.chkData.checked || document.form1.chkChart.checked)) {" + Environment.NewLine);
				w("            alert('" + StringName(3522) + "'); return false;" + Environment.NewLine);
				w("        }" + Environment.NewLine);
				// radFormat[0] is the HTML radio because it is emitted first, so HTML stays in the
				// same window and every other format opens in a new one.
				w("        if (! document.form1.radFormat[0].checked)"); 
				w("            document.form1.target='_blank';" + Environment.NewLine);
				w("        else" + Environment.NewLine);
				w("            document.form1.target='_self';" + Environment.NewLine);
				w("        return true;"+ Environment.NewLine);
				w("    }" + Environment.NewLine);
				w("    -->" + Environment.NewLine);
				w("</script>" + Environment.NewLine);

				// CreateSelectionForm writes every row and closes its table, so only the form,
				// body and html tags are left to close here.
				CreateSelectionForm();
				w("</form></body></html>");
				return;
			} catch (Exception E) {
				PopError(E.Message);
			}
		}
		/// <summary>
		/// Create Selection Form
		/// </summary>
		public void CreateSelectionForm() {
            // The interactive page uses false, which gives a submit button plus schedule and log
            // buttons instead of the schedule-only date fields.
            CreateSelectionForm(false);
        }

		/// <summary>
		/// Create Selection Form
		/// </summary>
        public void CreateSelectionForm(bool blnForSchedule) {
		    //Print Selection form for printers
		    //and setup internal arrays.
			string T = null;
			string S= null;
			string sS = null;
			string DateFrom = null;
			string DateTo = null;
			string sFormat = null;
			string sGraph = null;
		    string sAverage = null;
            string sPagesPer = null;
			int iPagesPer;
		    int P_ID;
            int RS_ID = 0;
            StringBuilder sb = new StringBuilder("", 500);
            string sDateRange = null, sPeriod = null, sNoOfUnits = null;
            string sData = null;
            string sRemoteSiteList = string.Empty;
            // When false, the schedule rows are written without the divinterval and divfixed
            // wrappers that ShowHide toggles.
            bool bShowDHTMLForm = OBTAVEL.Common.Engine.IsDHTMLCompatible();

            // VB Val reads the leading number and gives 0 for an empty or non-numeric value, so
            // "12abc" becomes 12 and a missing Printer becomes 0. Value 0 is also the value of the
            // all-printers option.
            P_ID = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(HttpContext.Current.Request["Printer"] ?? ""));
            DateFrom = HttpContext.Current.Request["DateFrom"] ?? "";
            DateTo = HttpContext.Current.Request["DateTo"] ?? "";
            sFormat = HttpContext.Current.Request["radFormat"] ?? "" ;
            sGraph = HttpContext.Current.Request["chkChart"] ?? "";
            sAverage = HttpContext.Current.Request["chkAverage"] ?? "";
            sDateRange = HttpContext.Current.Request["daterange"] ?? "";
            sPeriod = HttpContext.Current.Request["period"] ?? "";
            sNoOfUnits = HttpContext.Current.Request["noofunits"] ?? "";
            sData = HttpContext.Current.Request["chkData"] ?? "";
            sPagesPer = HttpContext.Current.Request["pagesper"] ?? "";
            // A missing pagesper value gives 0 here, which preselects option 0 in the pages-per
            // list below.
            iPagesPer = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(sPagesPer));
            

            // These helpers are called by the format radios and their labels. setDisabled also
            // always clears chkDataByDate, so switching format never keeps that box ticked.
            sb.Append("<script language='JavaScript'><!--" + Environment.NewLine);
            sb.Append("    function setDisabled(bAverage, bChart, bData, bDataByDate){" + Environment.NewLine);
			sb.Append("        document.forms[1].chkAverage.disabled = bAverage;" + Environment.NewLine);
			sb.Append("        document.forms[1].chkChart.disabled = bChart;" + Environment.NewLine);
            sb.Append("        document.forms[1].chkData.disabled = bData;" + Environment.NewLine);
			sb.Append("        document.forms[1].chkDataByDate.disabled = bDataByDate;" + Environment.NewLine);
				
			sb.Append("        document.forms[1].chkDataByDate.checked = false;" + Environment.NewLine);
			sb.Append("    }" + Environment.NewLine);


			// setChecked takes three arguments but only sets chkAverage and chkChart, so the third
			// argument passed by the format radios has no effect.
			sb.Append("    function setChecked(bAverage, bChart, bData){" + Environment.NewLine);
			sb.Append("        document.forms[1].chkAverage.checked = bAverage;" + Environment.NewLine);
			sb.Append("        document.forms[1].chkChart.checked   = bChart;" + Environment.NewLine);
			sb.Append("    }" + Environment.NewLine);
			sb.Append("    -->" + Environment.NewLine);
			sb.Append("</script>" + Environment.NewLine);

            // The connection is disposed when this block ends; the remote-site list and the
            // site-change script both run on it.
            using (PSVDB pdb = NewPSVDB()) {
                // Looks up the chosen printer's remote site so that the site list and the printer
                // dropdown open on that site. RS_ID stays 0 when no printer is chosen, no row is
                // found or the column is null.
                if (P_ID != 0) {
                    string sql = "SELECT RS_ID FROM [Printer] WHERE P_ID = " + P_ID + OBTAVEL.Common.Engine.STATUS_CONDITION;
                    pdb.db.GetReader(sql);
			        if (pdb.db.Read() && !Convert.IsDBNull(pdb.db.ReadStrN("RS_ID"))) {
				        RS_ID = Convert.ToInt32(pdb.db.ReadStrN("RS_ID"));
                    }
                    // The reader is closed before pdb is used again by the calls below.
                    pdb.db.CloseReader();
                }

                // GetScheduleTable opens the table that each GetScheduleTableRow row goes into;
                // the table is closed further down in either branch of blnForSchedule.
                sb.Append(GetScheduleTable());
                // The site select is given sitechanged(this.value) as its handler. That function
                // is emitted at the end only when this list is non-empty.
                sRemoteSiteList = GetRemoteSiteList(RS_ID, pdb, StringName(1882), StringName(1881), "120");
                sb.Append(sRemoteSiteList);
                sb.Append(GetScheduleTableRow()); 
                sb.Append("<TD WIDTH=\"120\">" + StringName(717) + ":</TD>");

                sb.Append("<TD class=textPlain>" );
                // The field name "Printer" must match the name passed to GetJSforRemoteSiteChange,
                // whose sitechanged function rewrites this select's options.
                sb.Append(PrintPrinterDropDown(RS_ID, "Printer", true, true, true, P_ID));
                sb.Append("</TD></TR>");

                // These rows appear only in the schedule form: a fixed-or-interval choice, a unit
                // count and a days, weeks or months period.
                if (blnForSchedule) {
                    sb.Append(GetScheduleTableRow()); 
                    sb.Append("<TD WIDTH=\"120\">" + StringName(2569) + ":</TD>");
                    sb.Append("<TD>");
                    // Interval is checked when daterange is empty, so a new schedule form starts
                    // in interval mode.
                    if (sDateRange == "" || sDateRange == "interval") sS = " CHECKED ";
                    else sS = "";
                    sb.Append("<INPUT TYPE=\"RADIO\" NAME=\"daterange\" VALUE=\"interval\" onClick=\"javascript:ShowHide();\"" + sS+ "> " + StringName(1204) + "&nbsp;&nbsp;");
                    if (sDateRange == "fixed") sS = " CHECKED ";
                    else sS = "";
                    sb.Append("<INPUT TYPE=\"RADIO\" NAME=\"daterange\" VALUE=\"fixed\" onClick=\"javascript:ShowHide();\"" + sS + "> " + StringName(2570));
                    sb.Append("</TD></TR>");
                    sb.Append(GetScheduleTableRow()); 
                    sb.Append("<TD WIDTH=\"120\">");
                    // divinterval1 and divinterval2 are shown by ShowHide when the first daterange
                    // radio, interval, is checked.
                    if (bShowDHTMLForm) sb.Append("<div id='divinterval1' style='display:inline'>");
                    sb.Append(StringName(2571) + ":");
                    if (bShowDHTMLForm) sb.Append("</div>");
                    sb.Append("</TD><TD>");
                    if (bShowDHTMLForm) sb.Append("<div id='divinterval2' style='display:inline'>");
                    // The echoed unit count is HTML-encoded because it comes straight from the
                    // request.
                    sb.Append("<INPUT TYPE=\"TEXT\" NAME=\"noofunits\" SIZE=\"2\" MAXLENGTH=\"2\" VALUE=\"" + HttpUtility.HtmlEncode(sNoOfUnits) + "\">&nbsp;&nbsp;");
                    // Days is the default period when none was posted.
                    if (sPeriod == "" || sPeriod == "days") sS = " CHECKED ";
                    else sS = "";
                    sb.Append("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"days\"" + sS + "> " + StringName(2572) + "&nbsp;&nbsp;");
                    if (sPeriod == "weeks") sS = " CHECKED ";
                    else sS = "";
                    sb.Append("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"weeks\"" + sS + "> " + StringName(2573) + "&nbsp;&nbsp;");
                    if (sPeriod == "months") sS = " CHECKED ";
                    else sS = "";
                    sb.Append("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"months\"" + sS + "> " + StringName(2574) + "&nbsp;&nbsp;");
                    if (bShowDHTMLForm) sb.Append("</div>");
                    sb.Append("</TD></TR>");
                }

                // T is the date label and S is the text written between the two calendar fields.
                GetString(1777, ref T, ref S);
                sb.Append(GetScheduleTableRow()); 
                sb.Append("<TD WIDTH=\"120\">");
                // In the schedule form the fixed-date fields start hidden; ShowHide at page load
                // shows them if fixed is the checked range.
                if (blnForSchedule && bShowDHTMLForm) sb.Append("<div id='divfixed1' style='display:none'>");
                sb.Append(T + "<BR>(" + PageBase.GetDateFormat() + "):");
                if (blnForSchedule && bShowDHTMLForm) sb.Append("</div>");
                sb.Append("</TD><TD>");
                if (blnForSchedule && bShowDHTMLForm) sb.Append("<div id='divfixed2' style='display:none'>");

                // The buffer is written out here because PrintCalendarField writes to the response
                // directly. Without this flush the calendar fields would appear before the rows
                // above them.
                PSVCore.Web.Hx.w(sb.ToString());
                PrintCalendarField("DateFrom", DateFrom);
                PSVCore.Web.Hx.w("&nbsp; " + S + " ");
                PrintCalendarField("DateTo", DateTo);

                if (blnForSchedule && bShowDHTMLForm) PSVCore.Web.Hx.w("</div>");
                PSVCore.Web.Hx.w("</TD></TR>");

                // A new buffer starts for the rest of the form, which is flushed at the end of the
                // method.
                sb = new StringBuilder("", 500);
                // Holds the four labels for option values -1 to 2, read as arrPagesPer[i + 1].
                // Those values are what CounterList's Unit and Units switch on.
                string[] arrPagesPer = { DataDict.GetString(1221, iLanguageId).Desc, StringName(2190), StringName(2191), StringName(2192) };
                int i = 0;
                string sSelected= null;

                sb.Append(GetScheduleTableRow());
                sb.Append("<td WIDTH=\"120\">" + StringName(2189) + ":</td><td>");
                sb.Append("<SELECT NAME=\"pagesper\">");

                // Emits options -1, 0, 1 and 2; for example, with iPagesPer 1 the third option
                // (value 1) is marked SELECTED. A posted value outside -1..2 marks none.
                for (i = -1; i <= 2; i++) {
                    if (i == iPagesPer) sSelected = " SELECTED";
                    else sSelected = "";
                    sb.Append("<OPTION VALUE=\"" + i + "\"" + sSelected + ">" + arrPagesPer[i + 1] + "</OPTION>");
                }
                sb.Append("</SELECT></td></tr>");

                sb.Append(GetScheduleTableRow());
                sb.Append("<td WIDTH=\"120\">" + StringName(1189) + ":</td><td>");

                // HTML is checked by default when no format was posted.
                if (sFormat == "" || sFormat == "fHTML") sS=" CHECKED ";
                else sS="";
                // Clicking the label checks radio 0 by index, then enables every box. The label
                // and the input call the same helpers so that either click gives the same state.
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[0].checked=true; setDisabled(false, false, false, false); setChecked(true, true,false);'><input onClick='JavaScript: setDisabled(false, false, false, false); setChecked(true, true, true);' type=radio name=radFormat value='fHTML'" + sS + "> " + StringName(1190) + "</label> " + Environment.NewLine);
                if (sFormat=="fCSV") sS=" CHECKED ";
                else sS="";
                // CSV disables the chart and data-by-date boxes and leaves average and data
                // enabled.
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[1].checked=true; setDisabled(false,  true, false, true); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false,  true, false, true); setChecked(true,false, true);' type=radio name=radFormat value='fCSV'" + sS + "> " + StringName(1191) + "</label> " + Environment.NewLine);
                if (sFormat=="fExcel") sS=" CHECKED ";
                else sS="";
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[2].checked=true; setDisabled(false, true, false, true); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false, true, false, true); setChecked(true,false, true);' type=radio name=radFormat value='fExcel'" + sS + "> " + StringName(3497) + "</label> " + Environment.NewLine);
                
                if (sFormat=="fExcelXML") sS=" CHECKED ";
                else sS="";
                // The Excel XML radio exists only when ExcelXML.bShowExcelXML is set; unlike the
                // other file formats, it leaves data-by-date enabled.
                if(ExcelXML.bShowExcelXML == true)
                {
                    sb.Append("<label onClick='javascript: document.forms[1].radFormat[3].checked=true; setDisabled(false, true, false, false); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false,  true, false, false); setChecked(true,false, true);' type=radio name=radFormat value='fExcelXML'" + sS + "> " + StringName(3493) + "</label> " + Environment.NewLine);
                }
                // The radios after Excel shift by one index when the Excel XML radio is present:
                // text is radFormat[4] with it and radFormat[3] without it.
                int iFmtOff = (ExcelXML.bShowExcelXML == true) ? 1 : 0;
                if (sFormat=="fTEXT") sS = " CHECKED ";
                else sS = "";
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[" + (3 + iFmtOff) + "].checked=true; setDisabled(false,  true, false, true); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false, true, false, true); setChecked(true,false, true);' type=radio name=radFormat value='fTEXT'" + sS + "> " + StringName(1193) + "</label> " + Environment.NewLine);
                if (sFormat=="fXML") sS=" CHECKED ";
                else sS="";
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[" + (4 + iFmtOff) + "].checked=true; setDisabled(false,  true, false, true); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false,  true, false, true); setChecked(true,false, true);' type=radio name=radFormat value='fXML'" + sS + "> " + StringName(1194) + "</label> " + Environment.NewLine);
                if (sFormat=="fXML2") sS=" CHECKED ";
                else sS="";
                sb.Append("<label onClick='javascript: document.forms[1].radFormat[" + (5 + iFmtOff) + "].checked=true; setDisabled(false,  true, false, true); setChecked(true,false,false);'><input onClick='JavaScript: setDisabled(false,  true, false, true); setChecked(true,false, true);' type=radio name=radFormat value='fXML2'" + sS + "> " + StringName(3498) + "</label> " + Environment.NewLine);
                sb.Append("</td></tr>");

                // On first load (no format posted) all three boxes start checked; after a post
                // each one reflects whether its field came back non-empty.
                if (sFormat=="" || sAverage!="") sS=" CHECKED ";
                else sS="";
                sb.Append(GetScheduleTableRow());
                sb.Append("<td WIDTH=\"120\">" + StringName(720) + ":</td>");
                sb.Append("<td><input type='hidden' name='chkAverage'" + sS + ">");
                if (sFormat=="" || sGraph!="") sS=" CHECKED ";
                else sS="";
                sb.Append(" <input type='Checkbox' name='chkChart'" + sS + "> " + StringName(1197));

                if (sFormat=="" || sData!="") sS=" CHECKED ";
                else sS="";
                sb.Append(" <input type='Checkbox' name='chkData'" + sS + "> " + StringName(3495));

                // Data-by-date always starts unchecked, whatever was posted.
                sS="";
                sb.Append(" <input type='Checkbox' name='chkDataByDate'" + sS + "> " + StringName(3496));
                sb.Append(" </td></tr>");

                // The interactive form gets a submit button and closes the table here; the
                // schedule and log buttons are added unless sFeatures is "easy".
                if (!blnForSchedule) {
                    sb.Append(GetScheduleTableRow());
                    sb.Append("<td WIDTH=\"120\"></td><td>");
                    sb.Append("<input type='submit' class='menubutton' value='  " + StringName(720) + "  '>");
                    sb.Append("</td></tr>");
                    sb.Append("</table><br>");
                    if (sFeatures != "easy") {
                        sb.Append("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"  " + StringName(1478) + "\" onClick=\'window.location.href=\"Schedule.aspx?type=4\"\'>");
                        sb.Append("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + StringName(1791) + "\" onClick=\'window.location.href=\"Distrib.aspx?mode=logs&actiontype=4\"\'>");
                    }

                } else {
                    sb.Append("</table>");
                }

				// Java script to show/hide controls
                if (blnForSchedule) {
                    // ShowHideLayer finds the element through document.all where that exists,
                    // otherwise through getElementById, then sets display to '' to show it or
                    // 'none' to hide it.
                    sb.Append("<script language='JavaScript'><!--" + Environment.NewLine);
                    sb.Append("function ShowHideLayer(layername, showhide) {" + Environment.NewLine +
                        "var theObj;" + Environment.NewLine +
                        "if (document.all) { //IE4+" + Environment.NewLine +
                        "   theObj = document.all(layername).style;" + Environment.NewLine +
                        "}" + Environment.NewLine +
                        "else if (document.getElementById) { //NS6, IE5+" + Environment.NewLine +
                        "   theObj = document.getElementById(layername).style;" + Environment.NewLine +
                        "}" + Environment.NewLine +
                        "if (showhide == 'show') {" + Environment.NewLine +
                        "   theObj.display = '';" + Environment.NewLine +
                        "} else {" + Environment.NewLine +
                        "   theObj.display = 'none';" + Environment.NewLine +
                        "}" + Environment.NewLine +
                        "}" + Environment.NewLine);
                    // daterange[0] is the interval radio emitted first above, so checking it shows
                    // the interval fields and hides the fixed dates; the reverse applies
                    // otherwise.
                    sb.Append("function ShowHide() {" + Environment.NewLine);
                    sb.Append("    if ( document.forms[1].daterange[0].checked)" + Environment.NewLine);
                    sb.Append("    {ShowHideLayer('divinterval1', 'show'); ShowHideLayer('divinterval2', 'show'); ShowHideLayer('divfixed1', 'hide'); ShowHideLayer('divfixed2', 'hide');}" + Environment.NewLine);
                    sb.Append("    else {ShowHideLayer('divinterval1', 'hide'); ShowHideLayer('divinterval2', 'hide'); ShowHideLayer('divfixed1', 'show'); ShowHideLayer('divfixed2', 'show');}" + Environment.NewLine);
                    sb.Append("}" + Environment.NewLine);

                    // Runs once at page load: the chart box is disabled unless HTML is checked,
                    // and chkAverage is disabled unless one of the first five format radios is
                    // checked.
                    sb.Append("    if (! document.forms[1].radFormat[0].checked)" + Environment.NewLine);
                    sb.Append("        document.forms[1].chkChart.disabled = true;" + Environment.NewLine);
                    sb.Append("    if (! (document.forms[1].radFormat[0].checked || document.forms[1].radFormat[1].checked || document.forms[1].radFormat[2].checked || document.forms[1].radFormat[3].checked || document.forms[1].radFormat[4].checked))" + Environment.NewLine);
                    sb.Append("        document.forms[1].chkAverage.disabled = true;" + Environment.NewLine);
                    // ShowHide is called once at load so that the visible date fields match the
                    // initially checked range.
                    sb.Append("    ShowHide();" + Environment.NewLine);
                    sb.Append("    -->" + Environment.NewLine);
                    sb.Append("</script>" + Environment.NewLine);
                }

                // The site-change script is added only when a site list was rendered, because only
                // that list calls sitechanged.
                if (sRemoteSiteList != "") {
                    sb.Append(GetJSforRemoteSiteChange(pdb, "Printer", P_ID, StringName(833), StringName(473)));
                }
            } // using end

            // Writes the second half of the form after the calendar fields that were written
            // directly.
            PSVCore.Web.Hx.w(sb.ToString());
        }
		#endregion

		#region Localization
        /// <summary>
        /// Wraps WebSelectRemoteSite with the field name rs_id, left alignment and the sitechanged
        /// handler; this overload passes the given width.
        /// </summary>
        public static string GetRemoteSiteList(int intRS_ID, PSVDB pdb, string strName, string strLocal, string strWidth) {
            return WebSelectRemoteSite.ShowRemoteSiteList(intRS_ID, pdb.db, "rs_id", string.Empty, strName, strLocal, strWidth, "left", false, "sitechanged(this.value)");
        }

        /// <summary>
        /// Same as the overload above, but passes an empty width.
        /// </summary>
        public static string GetRemoteSiteList(int intRS_ID, PSVDB pdb, string strName, string strLocal) {
            return WebSelectRemoteSite.ShowRemoteSiteList(intRS_ID, pdb.db, "rs_id", string.Empty, strName, strLocal, string.Empty, "left", false, "sitechanged(this.value)");
        }

        /// <summary>
        /// Defaults to showing groups.
        /// </summary>
        public static string GetJSforRemoteSiteChange(PSVDB pdb, string strFieldName, int SelectP_ID, string strGroupString, string strAllPrintersString, bool blnShowAllPrinters) {
            return GetJSforRemoteSiteChange(pdb, strFieldName, SelectP_ID, strGroupString, strAllPrintersString, blnShowAllPrinters, true);
        }
        /// <summary>
        /// Defaults to showing both the all-printers option and groups.
        /// </summary>
        public static string GetJSforRemoteSiteChange(PSVDB pdb, string strFieldName, int SelectP_ID, string strGroupString, string strAllPrintersString) {
            return GetJSforRemoteSiteChange(pdb, strFieldName, SelectP_ID, strGroupString, strAllPrintersString, true, true);
        }

        /// <summary>
        /// Emits a global arrSite array of Option lists keyed by remote-site id, then a sitechanged
        /// function. That function empties the named select, refills it from arrSite for the chosen
        /// site, selects the first option and hides the CollectData element for any site other than
        /// 0.
        /// </summary>
        public static string GetJSforRemoteSiteChange(PSVDB pdb, string strFieldName, int SelectP_ID, string strGroupString, string strAllPrintersString, bool blnShowAllPrinters, bool blnShowGroups) {
            StringBuilder sb = new StringBuilder("", 1000);
			int RS_ID = 0;

            sb.Append("<script language='JavaScript'><!--" + Environment.NewLine);
            sb.Append("arrSite = new Array();" + Environment.NewLine);
            // Site 0 is filled first, before any row from the RemoteSite table.
            sb.Append(GetOptionsForSite(0, SelectP_ID, strGroupString, strAllPrintersString, blnShowAllPrinters, blnShowGroups));

            string sSql = "SELECT * FROM [RemoteSite] ORDER BY Name";
            pdb.db.GetReader(sSql);
            while (pdb.db.Read()) {
                // GetOptionsForSite opens its own connection, so this reader stays open on pdb
                // while each site's options are built.
                RS_ID = pdb.db.ReadInt0("RS_ID");
                sb.Append(GetOptionsForSite(RS_ID, SelectP_ID, strGroupString, strAllPrintersString, blnShowAllPrinters, blnShowGroups));
            }
            pdb.db.CloseReader();
            sb.Append("    -->" + Environment.NewLine);
            sb.Append("</script>" + Environment.NewLine);

            sb.Append("<script language='JavaScript'><!--" + Environment.NewLine);
            sb.Append("function sitechanged(rs_id) {" + Environment.NewLine);
            sb.Append("   var intLength = document.forms[1]." + strFieldName + ".options.length;" + Environment.NewLine);
            sb.Append("   for (var i=0; i < intLength; i++) {" + Environment.NewLine);
            // Removing options[0] intLength times empties the list, because each removal shifts
            // the remaining options down.
            sb.Append("      document.forms[1]." + strFieldName + ".options[0] = null;" + Environment.NewLine);
            sb.Append("   }" + Environment.NewLine);
            // arrSite is indexed by the site id itself, so the select value passed in must be an
            // id for which an entry was emitted above.
            sb.Append("   for (var i=0; i < arrSite[rs_id].length; i++) {" + Environment.NewLine);
            sb.Append("      document.forms[1]." + strFieldName + ".options[i] = arrSite[rs_id][i];" + Environment.NewLine);
            // The first rebuilt option is selected, which is the all-printers option when that was
            // emitted.
            sb.Append("      if (i == 0) document.forms[1]." + strFieldName + ".options[i].selected = true;" + Environment.NewLine);
            sb.Append("   }" + Environment.NewLine);
            sb.Append("   " + Environment.NewLine);
            sb.Append("   var objCollectData = document.getElementById('CollectData'); " + Environment.NewLine);
            sb.Append("   if (objCollectData != null){ " + Environment.NewLine);
            sb.Append("     if (rs_id != 0) " + Environment.NewLine);
            sb.Append("        objCollectData.style.display = 'none'; " + Environment.NewLine);
            sb.Append("     else " + Environment.NewLine);
            sb.Append("        objCollectData.style.display = 'block'; " + Environment.NewLine);
	        sb.Append("   }" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            sb.Append("    -->" + Environment.NewLine);
            sb.Append("</script>" + Environment.NewLine);

            return sb.ToString();
        }
        /// <summary>
        /// Emits script lines that fill arrSite[intRS_ID] in order: the all-printers option, group
        /// options, then device printers. i counts the position, so with all-printers, one group
        /// and two printers the indexes are 0, 1, 2 and 3. Each option is marked selected when its
        /// value equals SelectP_ID.
        /// </summary>
        public static string GetOptionsForSite(int intRS_ID, int SelectP_ID, string strGroupString, string strAllPrintersString, bool blnShowAllPrinters, bool blnShowGroups) {
            StringBuilder sb = new StringBuilder("", 500);
            string sSql = null, sName = null;
            string sValue = null;
            string sSel = "";
            string sLocation = null, sAddress = null, sModel = null, sText = null;
            string sResult = "";
            int i = 0;
            XmlNodeType nType;

            sb.Append("arrSite[" + intRS_ID + "] = new Array();" + Environment.NewLine);
            if (blnShowAllPrinters) {
                //First option is always "All printers"
                if (SelectP_ID == 0) sSel = "true";
                else sSel = "false";
                // The all-printers option always has value "0" and is selected when no printer is
                // chosen.
                sb.Append("arrSite[" + intRS_ID + "][" + i + "] = new Option(\"" + strAllPrintersString + "\", \"0\", false, " + sSel + ");" + Environment.NewLine);
                i++;
            }

            string sConnect = null;
            PSVDBType DBVendor = default(PSVDBType);
            // Without a connection string the method returns "", dropping even the array creation
            // line already in sb.
            if (! OBTAVEL.Common.Engine.GetConnectionString(out sConnect, out DBVendor)) return "";
            using (PSVDB pdb = new PSVDB(sConnect, DBVendor)) {
                if (blnShowGroups) {
                    // Groups arrive as an XML string of elements, each carrying a value attribute
                    // and its label as text.
                    sResult = OBTAVEL.Common.Engine.GetGroupsForDropDown(pdb, intRS_ID, strGroupString, SelectP_ID);

                    if (sResult != "") {
                        //Create a reader based on the string
                        XmlTextReader xmlR = new XmlTextReader(sResult, XmlNodeType.Element, null);
                        xmlR.XmlResolver = null;

                        try {
                            while (xmlR.Read()) {
                                nType = xmlR.NodeType;
                                switch (nType) {
                                    case XmlNodeType.Element: // The node is an element.

                                        // sValue and sSel are set when the element opens and used
                                        // when its text node follows.
                                        sValue = xmlR["value"];

                                        if (Convert.ToInt32(Conversion.Val(sValue)) == SelectP_ID) sSel = "true";
                                        else sSel = "false";
                                        break;
                                    case XmlNodeType.Text:
                                        // Each text node produces one option with the label
                                        // escaped for a JavaScript string and the value of the
                                        // element read before it.
                                        sb.Append("arrSite[" + intRS_ID + "][" + i + "] = new Option(\"" + JsEscape(xmlR.Value) + "\", \"" + sValue + "\", false, " + sSel + ");" + Environment.NewLine);
                                        i++;
                                        break;
                                }
                            }
                        } catch (Exception ex) {
                            // A parse error is logged, options already added stay in place and the
                            // printer options are still built.
                            OBTAVEL.Common.Engine.LogError(ex);
                        }
                    }
                }

                // A positive site id limits the query to that site's printers; otherwise the
                // RSIDCONDITION fragment is added. Both queries keep only Type 0 and order by
                // address descending.
                if (intRS_ID > 0) {
                    sSql = "SELECT P_ID, Address, Name, Model, Location FROM [Printer] WHERE Type = 0 AND " +
                        "RS_ID = " + intRS_ID + OBTAVEL.Common.Engine.STATUS_CONDITION + " ORDER BY Address Desc";
				} else {
                    sSql = "SELECT P_ID, Address, Name, Model, Location FROM [Printer] WHERE Type = 0 " + OBTAVEL.Common.Engine.RSIDCONDITION + OBTAVEL.Common.Engine.STATUS_CONDITION +
						" ORDER BY Address Desc";
				}

				pdb.db.GetReader(sSql);
				while(pdb.db.Read()) {

				    sAddress = pdb.db.ReadStrE("Address");
				    sName = pdb.db.ReadStrE("Name");
				    sModel = pdb.db.ReadStrE("Model");
				    sLocation = pdb.db.ReadStrE("Location");
			        sValue = pdb.db.ReadStrE("P_ID");
                    // Selection compares the integer P_ID, while the option value is written from
                    // the string read of the same column.
                    if (pdb.db.ReadInt0("P_ID") == SelectP_ID)
                        sSel = "true";
			        else sSel = "false";
			        // The option text is built from address, name, model and location by
			        // GetPrinterString.
			        sText = OBTAVEL.Common.Engine.GetPrinterString(sAddress, sName, sModel, sLocation, 60);
			        sb.Append("arrSite[" + intRS_ID + "][" + i + "] = new Option(\"" + JsEscape(sText) + "\", \"" + sValue + "\", false, " + sSel + ");" + Environment.NewLine);
			        i++;
		        }
		    } // pdb using end

            return sb.ToString();
        }

        private static string JsEscape(string s) {
            if (s == null) return "";
            StringBuilder r = new StringBuilder(s.Length);
            foreach (char c in s) {
                if (c == '\\' || c == '"' || c == '\'' || c == '<' || c == '>' || c == '&' || c < ' ')
                    r.Append("\\u" + ((int)c).ToString("x4"));
                else r.Append(c);
            }
            return r.ToString();
        }
		#endregion
	}
	#endregion

	#region Report Class
	/// <summary>
	/// The counter report that CounterListForm's form posts to (CounterList.aspx): the total page
	/// counter (key 342, or the equivalent key that the printer reports) of the chosen printer, group
	/// or all printers over a period, read from VarLog. chkData gives each printer's first and last
	/// reading, the pages in between and their average per unit of pagesper (-1 hour, 0 day, 1 week,
	/// 2 month); chkDataByDate the pages per unit; chkChart a bar of each printer's pages (HTML only).
	/// radFormat names the format, written as ExportData writes its table. A scheduled run
	/// (daterange=interval) takes the last noofunits days, weeks or months.
	/// </summary>
	public class CounterList : PageBase4 {
		/// <summary>
		/// Used as the counter key whenever the printer's GetKeyUsed returns 0.
		/// </summary>
		const int keyTotalPages = 342;

		/// <summary>
		/// Any exception while building the report is shown through PopError.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e) {
			try {
				ShowReport();
			} catch (Exception E) {
				PopError(E.Message);
			}
		}

		/// <summary>
		/// Reads the same request fields as the selection form and works out the period and the
		/// printers. It then fills the summary table and per-unit totals in one pass over each
		/// printer's readings, and writes the result in the requested format.
		/// </summary>
		private void ShowReport() {
			string sFormat = RequestStr("radFormat");
			bool bHtml = sFormat == "" || sFormat == "fHTML";
			int P_ID = Convert.ToInt32(Conversion.Val(RequestStr("Printer")));
			int iPagesPer = Convert.ToInt32(Conversion.Val(RequestStr("pagesper")));
			DateTime? dtFrom = null, dtTo = null;   // dtTo: the day after the last one
			if (RequestStr("daterange") == "interval") {
				// The unit count is at least 1. For example, noofunits=3 with period=weeks gives
				// dtFrom 21 days before today and dtTo tomorrow, so today is included.
				int n = Math.Max(1, Convert.ToInt32(Conversion.Val(RequestStr("noofunits"))));
				string sPeriod = RequestStr("period");
				dtTo = DateTime.Today.AddDays(1);
				// Only "months" and "weeks" are recognised; any other period, including an empty
				// one, counts days.
				dtFrom = sPeriod == "months" ? DateTime.Today.AddMonths(-n) : DateTime.Today.AddDays(sPeriod == "weeks" ? -7 * n : -n);
			} else {
				string sFrom = RequestStr("DateFrom"), sTo = RequestStr("DateTo");
				// A validation message stops the report before any query runs.
				string sError = OBTAVEL.Common.Engine.ValidateFromAndToDates(iLanguageId, sFrom, sTo);
				if (sError != "") {
					PopError(sError);
					return;
				}
				// An empty date leaves that end null, and null is passed unchanged to ReadInts.
				// The end date is moved one day forward so that its whole last day falls inside
				// the range.
				if (sFrom != "") dtFrom = OBTAVEL.Common.Engine.DateTimeParse(sFrom).Date;
				if (sTo != "") dtTo = OBTAVEL.Common.Engine.DateTimeParse(sTo).Date.AddDays(1);
			}
			// P_ID 0 also goes through GetPrinter, and a null result stops the report here.
			PSVPrinter pSelected = d.GetPrinter(P_ID);
			if (pSelected == null) {
				PopError(StringName(1230));    //Not found
				return;
			}
			// P_ID 0 takes every active device, a group takes all printers in the group, and any
			// other printer is reported alone.
			IEnumerable<PSVPrinter> printers = P_ID == 0 ? d.ActivePrintDevices :
				pSelected.IsGroup ? (IEnumerable<PSVPrinter>)d.GetAllPrintersInGroupDict(P_ID, pdbx).Values : new PSVPrinter[] { pSelected };

			// pagesper is clamped to -1..2 and shifted by one to pick the label; for example, 1
			// selects "Week" and -5 selects "Hour".
			string sUnit = new string[] { "Hour", "Day", "Week", "Month" }[Math.Max(-1, Math.Min(2, iPagesPer)) + 1];
			FormatDataTable data = new FormatDataTable();
			// One header row, which the table writers treat as a heading.
			data.iCountHeader = 1;
			data.AddRow();
			foreach (string s in new string[] { StringName(715), StringName(126), StringName(122), "Start Date", "Start Counter", "End Date", "End Counter", "Pages", "Pages per " + sUnit })
				data.AddCell(s);
			List<PSVPrinter> lCounted = new List<PSVPrinter>();
			// Maps the start of each unit to per-printer page counts; because it is a
			// SortedDictionary, the per-unit rows come out in date order. dP_ID2Pages keeps each
			// printer's total for the chart.
			SortedDictionary<DateTime, Dictionary<int, int>> dUnit2Pages = new SortedDictionary<DateTime, Dictionary<int, int>>();
			Dictionary<int, int> dP_ID2Pages = new Dictionary<int, int>();

			foreach (PSVPrinter p in printers) {
				// Entries that are not devices, such as groups, are skipped.
				if (!p.IsDevice)
					continue;
				int key = p.GetKeyUsed(keyTotalPages);
				OBTAVEL.Common.Data.VarLog.ValIntDt first = null, last = null;
				int pages = 0;
				// The first reading is only the baseline. Each later reading above the previous
				// one adds the difference to the unit of the later reading. For readings 100, 150,
				// 140 and 190 this adds 50, nothing, then 50, so pages is 100. last moves on every
				// reading, so the count resumes from 140.
				foreach (OBTAVEL.Common.Data.VarLog.ValIntDt v in OBTAVEL.Common.Data.VarLog.ReadInts(pdbx, p.P_ID, key == 0 ? keyTotalPages : key, dtFrom, dtTo, false)) {
					if (first == null)
						first = v;
					else if (v.value > last.value) {   // a counter that went back (a new board) adds nothing
						DateTime unit = Unit(v.dt, iPagesPer);
						if (!dUnit2Pages.ContainsKey(unit)) dUnit2Pages[unit] = new Dictionary<int, int>();
						dUnit2Pages[unit][p.P_ID] = (dUnit2Pages[unit].ContainsKey(p.P_ID) ? dUnit2Pages[unit][p.P_ID] : 0) + v.value - last.value;
						pages += v.value - last.value;
					}
					last = v;
				}
				// Printers with no readings in the period are left out of both tables and the
				// chart.
				if (first == null)
					continue;
				lCounted.Add(p);
				dP_ID2Pages[p.P_ID] = pages;
				// The span is counted as at least one unit. For example, 300 pages over 2.5 days
				// gives 120 per day, while 300 pages over 6 hours counts as one day and gives 300.
				double units = Math.Max(1.0, Units(first.dt, last.dt, iPagesPer));
				data.AddRow();
				foreach (string s in new string[] { p.Address, p.Model, p.Name, first.dt.ToString("yyyy-MM-dd HH:mm"), first.value.ToString(),
					last.dt.ToString("yyyy-MM-dd HH:mm"), last.value.ToString(), pages.ToString(), Math.Round(pages / units, 1).ToString() })
					data.AddCell(s);
			}

			// One row per unit, with a column for each counted printer in the same order as the
			// summary, plus a total column.
			FormatDataTable byDate = new FormatDataTable();
			byDate.iCountHeader = 1;
			byDate.AddRow();
			byDate.AddCell(sUnit);
			foreach (PSVPrinter p in lCounted)
				byDate.AddCell(p.Address);
			byDate.AddCell(StringName(DDK.Total));
			foreach (KeyValuePair<DateTime, Dictionary<int, int>> kv in dUnit2Pages) {
				byDate.AddRow();
				// Hourly rows show the hour, monthly rows show year and month, and daily and
				// weekly rows show the date of the unit start.
				byDate.AddCell(iPagesPer < 0 ? kv.Key.ToString("yyyy-MM-dd HH:00") : iPagesPer == 2 ? kv.Key.ToString("yyyy-MM") : kv.Key.ToString("yyyy-MM-dd"));
				int total = 0;
				foreach (PSVPrinter p in lCounted) {
					// A printer with no increase in that unit shows 0.
					int n = kv.Value.ContainsKey(p.P_ID) ? kv.Value[p.P_ID] : 0;
					byDate.AddCell(n.ToString());
					total += n;
				}
				byDate.AddCell(total.ToString());
			}

			// A box counts as ticked when its field was posted with any non-empty value.
			bool bData = RequestStr("chkData") != "", bByDate = RequestStr("chkDataByDate") != "", bChart = RequestStr("chkChart") != "";
			// hh is the 12-hour clock, so morning and evening exports on the same day can share a
			// name.
			string filename = "filename=PSVCounters_" + DateTime.Now.ToString("yyyyMMdd-hhmm");
			switch (sFormat) {
				// The default case covers "", "fHTML" and any unrecognised format. The dates shown
				// are dtFrom and the day before dtTo, which is the last day included.
				default:
					ShowPageHeader(2175);
					w("<p>" + (dtFrom.HasValue ? dtFrom.Value.ToString("yyyy-MM-dd") : "") + " - " + (dtTo.HasValue ? dtTo.Value.AddDays(-1).ToString("yyyy-MM-dd") : "") + "</p>");
					if (lCounted.Count == 0) {
						w("<p><b>" + StringName(DDK.NoDataAvailable) + ".</b></p>");
						break;
					}
					if (bChart) {
						// max starts at 1 so that the division below never divides by zero. Each
						// bar is scaled to 400 px at the largest total; for example, 250 pages
						// against a max of 1000 gives 100 px.
						int max = 1;
						foreach (int n in dP_ID2Pages.Values) max = Math.Max(max, n);
						w("<p><table border=0 cellspacing=2>");
						foreach (PSVPrinter p in lCounted)
							w("<tr><td>" + HttpUtility.HtmlEncode(p.Address) + "</td><td><div style='background-color:#3366cc; height:15px; width:" + (400 * dP_ID2Pages[p.P_ID] / max) + "px'></div></td><td>" + dP_ID2Pages[p.P_ID] + "</td></tr>");
						w("</table>");
					}
					// Only the sections whose boxes were ticked are written, below the chart.
					if (bData) w("<p>" + data.HtmlTable(true, false));
					if (bByDate) w("<p>" + byDate.HtmlTable(true, true));
					w("</body></html>");
					break;

				case "fTEXT":
					// The text, CSV, XML and old Excel formats export only the summary table; the
					// per-unit table appears only in HTML and Excel XML.
					Response.ContentType = "text/plain";
					Response.AddHeader("Content-Disposition", filename + ".txt");
					// Text and XML pass the table through InvertTable before writing; CSV and old
					// Excel write it as built.
					data.llData = FormatDataTable.InvertTable(data.llData);
					w(data.GetText());
					break;

				case "fCSV":
					Response.ContentType = "text/csv";
					Response.AddHeader("Content-Disposition", filename + ".csv");
					w(data.GetCSV());
					break;

				case "fXML":
				case "fXML2":
					Response.ContentType = "text/xml";
					Response.AddHeader("Content-Disposition", filename + ".xml");
					// The XML writers get the table with no header rows counted.
					data.iCountHeader = 0;
					data.llData = FormatDataTable.InvertTable(data.llData);
					w(sFormat == "fXML" ? data.GetXML(null) : data.GetXML2(null));
					break;

				case "fExcel":
					Response.ContentType = "application/vnd.ms-excel";
					Response.AddHeader("Content-Disposition", filename + ".xls");
					w(data.SimpleHtmlTable(true));
					break;

				case "fExcelXML":
					Response.ContentType = "application/vnd.ms-excel";
					Response.AddHeader("Content-Disposition", filename + ".xml");
					ExcelXML excelxml = new ExcelXML();
					// The summary sheet is added when data was ticked or when by-date was not, so
					// the workbook always has at least one sheet.
					if (bData || !bByDate) excelxml.AddWorksheet(StringName(2175), data.llData);
					// The per-unit sheet is named after the unit label.
					if (bByDate) excelxml.AddWorksheet(sUnit, byDate.llData);
					w(excelxml.GetXmlString());
					break;
			}
		}

		/// <summary>The start of the hour, day, week or month (pagesper -1, 0, 1, 2) that dt falls in.</summary>
		private static DateTime Unit(DateTime dt, int iPagesPer) {
			// Hourly units drop minutes, so 14:35 becomes 14:00. DayOfWeek counts Sunday as 0, so
			// weeks start on Sunday and a Wednesday goes back three days. Every value other than
			// -1, 1 and 2 falls to whole days.
			switch (iPagesPer) {
				case -1: return dt.Date.AddHours(dt.Hour);
				case 1: return dt.Date.AddDays(-(int)dt.DayOfWeek);
				case 2: return new DateTime(dt.Year, dt.Month, 1);
				default: return dt.Date;
			}
		}

		/// <summary>The hours, days, weeks or months (pagesper -1, 0, 1, 2) from dt0 to dt1.</summary>
		private static double Units(DateTime dt0, DateTime dt1, int iPagesPer) {
			// Months are approximated as 365.25/12 days, so a 61-day span gives about 2.0 months;
			// weeks are days divided by 7, and any other value counts days.
			TimeSpan span = dt1 - dt0;
			switch (iPagesPer) {
				case -1: return span.TotalHours;
				case 1: return span.TotalDays / 7;
				case 2: return span.TotalDays * 12 / 365.25;
				default: return span.TotalDays;
			}
		}
	}
	#endregion
}
