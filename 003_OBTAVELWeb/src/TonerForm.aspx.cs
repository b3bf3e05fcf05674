/*
 * Builds the supplies usage report options form, which posts to Reports.aspx with mode=usage. The
 * page also writes client script, an admin-only data collection button, and an iframe named
 * iframe1 that receives CSV and XML results. ShowForm fills its controls from the query string, so
 * a "customize" reload keeps earlier choices. With blnForSchedule set, it drops the
 * target-switching handlers and the submit area, so the same fields can be embedded elsewhere. The
 * remote site list, the printer drop-down and the site-change script share one database wrapper.
 * The whole form is written in one piece at the end.
 */
using System;
using System.Web;
using Microsoft.VisualBasic;
using PSVCore ;
using System.Text;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class TonerForm : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Any exception thrown while rendering, including a non-numeric rs_id in ShowForm, is
			// reported through wError instead of propagating.
			try {

			ShowPageHeader(1735);
			wScript();

			string target = null;
			// The form target depends on the requested format. excel opens a new window, xml and
			// CSV go into iframe1, and anything else (htmlchart, htmltable or empty) replaces the
			// page. These comparisons are case-sensitive, so format=csv gets no target.
			target = this.RequestStr("format");
			if (target == "excel")
				target = " target='_blank' ";
			else if (target == "xml" || target=="CSV")
				target = " target='iframe1' ";
			else
				target = "";

            // Validate() in the emitted script cancels submission unless at least one supply type
            // is checked.
            w("<br><FORM action='Reports.aspx' id=form1 name=form1" + target + " onSubmit='return Validate();' >");
            w("<input type=hidden name=\"mode\" value=\"usage\">");
			ShowForm(false);
			w("</form>");
			ShowCollectDataButton();
			ShowIframe();

			w("</body></html>");
			
				}
				catch (Exception ex) {
					wError(ex);
				}
		}
		private void ShowCollectDataButton() {
			  
			string s;
			// Only admins on a writable install see this button; it posts data=on to
			// DataAlerts.aspx in a new window.
			if (UserIsAdmin() && !IsReadOnly())
			{
				w("<form action=DataAlerts.aspx method=post target=_blank>");
				w("<input type=hidden name=data value=on>");

				// Collect Data
				w("<div id='CollectData'>");
				s = StringName(1473);
				w("<input type=submit name=cmd value='" + s + "' class=menubutton>");
				w("</div>");
				w("</form>");
			}
		}

		private void wScript()
		{
			w("<script language=\"javascript\">" + Environment.NewLine);
			
			// The script's loops assume exactly four format radios and four supplytype checkboxes,
			// named as ShowForm writes them, so adding a box means changing the bounds.
			// showCustomize reloads this page with customize=true and the current selections
			// joined by commas, which ShowForm reads back. Comparing checked to "1" works because
			// JavaScript's loose equality turns true into 1.
			w(@"function setTarget(strTarget) {
    document.form1.target= strTarget;
}
function showCustomize() {
  var formatvalue;
  var supplytypes = """";
  for (var i = 0; i < 4; i++) {
     if (document.form1.format[i].checked==""1"") { 
       formatvalue=document.form1.format[i].value;
       break; 
     }
  }
  for (var i = 0; i < 4; i++) {
     if (document.form1.supplytype[i].checked==""1"") 
       if (supplytypes == """") supplytypes = document.form1.supplytype[i].value;
       else supplytypes += "","" + document.form1.supplytype[i].value;
  }
  link = 'TonerForm.aspx?customize=true&P_ID=' + document.form1.P_ID.value + '&format=' + formatvalue + '&supplytype=' + supplytypes + '&optimizeperformance=true&ordersupplies=true';
  if (document.form1.rs_id) link += '&rs_id=' + document.form1.rs_id.value;
  window.location.href = link;
}
function Validate(){
   for (var i = 0; i < 4; i++) {
          if (document.form1.supplytype[i].checked==""1"") 
             return true;
   }
   alert('" + StringName(3533) + @"')
   return false;
}"
				);

			w(Environment.NewLine + "</script>");

		}

		// Build the supplies report options form
		public void ShowForm(bool blnForSchedule)
		{
			// Collects the whole form in one StringBuilder and writes it once at the end. In
			// schedule mode the Show, Customize and schedule buttons and the hidden options layer
			// are left out, leaving a plain table.
			int intPID = 0;
			int rs_id = 0;
			string sChecked = null;
			string target1 = null;
			string target2 = null;
			string strChecked = null;
			string supplytype = null;
			string printeroptions = null;
			string format = null;
			string options = null;
			string showredpercent = null;
			string showreddays = null;
			string dataolderdays = null;
			bool blnCustomize = false;
			string scheduleText;
            StringBuilder output = new StringBuilder("", 2000);

			// Conversion.Val reads the leading number, so "12abc" gives 12, and empty or
			// non-numeric input gives 0, meaning no printer selected.
			intPID = Convert.ToInt32(Conversion.Val(RequestStr("P_ID")));

			if (RequestStr("customize") != "")
				blnCustomize = true;

			supplytype = RequestStr("supplytype");
			printeroptions = RequestStr("printeroptions");
			format = RequestStr("format");
			options = RequestStr("options");
			// These are the defaults when the fields are absent: a red threshold of 10 percent and
			// 30 days, and data older than 30 days.
			showredpercent = RequestStr("showredpercent", "10");
			showreddays = RequestStr("showreddays", "30");
			dataolderdays = RequestStr("dataolderdays", "30");
			// In schedule mode the format radios carry no onClick. Otherwise the HTML formats call
			// setTarget('_self') and CSV/XML call setTarget('iframe1'), matching the target chosen
			// in Page_Load.
			if (blnForSchedule)
			{
				target1 = "";
				target2 = "";
			}
			else
			{
				target1 = "onClick=\"setTarget('_self');\"";
				target2 = "onClick=\"setTarget('iframe1');\"";
			}

			// Schedule
			output.Append(this.GetScheduleTable());

			using (PSVDB psvdb = this.NewPSVDB()) {


				// An explicit rs_id wins. Otherwise the remote site is read from the selected
				// printer's row. rs_id stays 0 when neither is given, when no row matches, or when
				// the column is NULL.
				if (this.RequestStr("rs_id") != "") {
					rs_id = Convert.ToInt32(this.RequestStr("rs_id"));
				} else if (intPID != 0) {
					string query = "SELECT RS_ID FROM [Printer] WHERE P_ID = " + intPID + Engine.STATUS_CONDITION;
					psvdb.db.GetReader(query);
					if (psvdb.db.Read()) {
						if (!Convert.IsDBNull(psvdb.db.ReadStrN("RS_ID"))) {
							rs_id = psvdb.db.ReadInt0("RS_ID");
						}
					}
					psvdb.db.CloseReader();
				}

				// The site selector returned here may be empty, and that emptiness later decides
				// whether the site-change script is appended.
				scheduleText = CounterListForm.GetRemoteSiteList(rs_id, psvdb, this.StringName(1882), this.StringName(1881));
				output.Append(scheduleText);

				output.Append(this.GetScheduleTableRow() + "<TD>" + this.StringName(717) + ":</TD><TD class=textPlain>");
				// The printer drop-down is built for the chosen remote site and preselects intPID.
				output.Append(this.PrintPrinterDropDown(rs_id, "P_ID", true, true, true, intPID));
				output.Append("</TD></TR>");


				output.Append(this.GetScheduleTableRow() + "<td>" + this.StringName(1584) + ":</td><td>");
				
				// IsChecked treats an empty supplytype as a match, so on first load all four
				// supply type boxes are ticked.
				strChecked = IsChecked(supplytype, "toner");
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"supplytype\" VALUE=\"toner\"" + strChecked + ">" + this.StringName(258) + " &nbsp;");
				
				strChecked = IsChecked(supplytype, "drum");
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"supplytype\" VALUE=\"drum\"" + strChecked + ">" + this.StringName(265) + " &nbsp;");

				strChecked = IsChecked(supplytype, "belt");
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"supplytype\" VALUE=\"belt\"" + strChecked + ">" + this.StringName(1469) + " &nbsp;");

				strChecked = IsChecked(supplytype, "fuser");
				output.Append ("<INPUT TYPE=\"checkbox\" NAME=\"supplytype\" VALUE=\"fuser\"" + strChecked + ">" + this.StringName(1470) + " &nbsp;");
				output.Append("</td></tr>");

				
				output.Append(this.GetScheduleTableRow() + "<td>" + this.StringName(1189) + ":</td><td>");
				// htmlchart is checked when no format is given. CSV and xml go through Checked,
				// which compares case-insensitively.
				sChecked = (format == "" | format == "htmlchart" ? " CHECKED " : "");
				output.Append("<INPUT TYPE=\"radio\" NAME=\"format\" VALUE=\"htmlchart\" " + target1 + sChecked + ">" + this.StringName(1190) + " "
					+ this.StringName(1197) + " &nbsp;");

				sChecked = (format == "htmltable" ? " CHECKED " : "");
				output.Append("<INPUT TYPE=\"radio\" NAME=\"format\" VALUE=\"htmltable\" " + target1 + sChecked + ">" + this.StringName(1190) + " "
					+ this.StringName(1587) + " &nbsp;");

				output.Append("<INPUT TYPE=\"radio\" NAME=\"format\" VALUE=\"CSV\" " + target2 + Checked(format, "CSV") + ">CSV + Forecast &nbsp;");
				output.Append("<INPUT TYPE=\"radio\" NAME=\"format\" VALUE=\"xml\" " + target2 + Checked(format, "xml") + ">" + this.StringName(1194) + " &nbsp;");
				output.Append("</td></tr>");

				// Normal page only. It adds the Show button and, unless features are "easy", the
				// Customize and schedule buttons. It then closes the table and opens a hidden DIV,
				// so the detailed options below are still posted with the form but not shown.
				if (!(blnCustomize | blnForSchedule))
				{
					output.Append(this.GetScheduleTableRow() + "<td width=\"75\">&nbsp;</td><td><input name='showreport' type='submit' class='menubutton' value='  " + this.StringName(720) + "  '>");
					if (sFeatures != "easy")
					{
						output.Append("&nbsp;&nbsp;&nbsp;<input type='button' class='menubutton' value='" + this.StringName(477) + " &gt;&gt;' onClick=\"showCustomize()\">");
					}
					output.Append("</td></tr></TABLE>");
					if (sFeatures != "easy")
					{
						output.Append("<br>");
						AddScheduleButtons(output);
					}
					output.Append("<DIV ID=\"optionslayer\" STYLE=\"position:absolute; visibility:hidden\"><TABLE border='0' cellspacing='10'>");
				}

				// Selected options....
				output.Append(this.GetScheduleTableRow() + "<td>" + this.StringName(720) + ":</td><td>" + this.StringName(717) + ": ");
				// Address, model and name are checked by default when nothing was posted, while
				// location is checked only when named. Each test is a substring search in the
				// comma-joined value.
				if (printeroptions == "" | printeroptions.IndexOf("printeraddress") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"printeroptions\" VALUE=\"printeraddress\"" + sChecked + ">" + this.StringName(715) + " &nbsp;");
				if (printeroptions == "" | printeroptions.IndexOf("printermodel") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"printeroptions\" VALUE=\"printermodel\"" + sChecked + ">" + this.StringName(126) + " &nbsp;");

				if (printeroptions == "" | printeroptions.IndexOf("printername") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"printeroptions\" VALUE=\"printername\"" + sChecked + ">" + this.StringName(424) + " &nbsp;");

				if (printeroptions.IndexOf("printerlocation") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"printeroptions\" VALUE=\"printerlocation\"" + sChecked + ">" + this.StringName(123) + " &nbsp;");
				output.Append("</td></tr>");

				// The same rule applies to report columns: percentleft, changebydate and daysleft
				// are on by default, and startdate, startvalue, currentvalue and maximumvalue only
				// when listed in options.
				if (options == "" | options.IndexOf("percentleft") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append(this.GetScheduleTableRow() + "<td>&nbsp;</td><td><INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"percentleft\"" + sChecked + ">" + this.StringName(1588) + " &nbsp;");

				if (options.IndexOf("percentused") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"percentused\"" + sChecked + ">" + this.StringName(1589) + " &nbsp;");

				if (options == "" | options.IndexOf("changebydate") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append(" <INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"changebydate\"" + sChecked + ">" + this.StringName(1590) + " &nbsp;");


				if (options == "" | options.IndexOf("daysleft") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"daysleft\"" + sChecked + ">" + this.StringName(1591) + " &nbsp;");

				output.Append("</td></tr>");
				
				if (options.IndexOf("startdate") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append(this.GetScheduleTableRow() + "<td>&nbsp;</td><td><INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"startdate\"" + sChecked + ">" + this.StringName(1198) + " &nbsp;");

				if (options.IndexOf("startvalue") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"startvalue\"" + sChecked + ">" + this.StringName(1592) + " &nbsp;");

				if (options.IndexOf("currentvalue") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append(" <INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"currentvalue\"" + sChecked + ">" + this.StringName(1593) + " &nbsp;");

				if (options.IndexOf("maximumvalue") >= 0)
					sChecked = " CHECKED ";
				else
					sChecked = "";
				output.Append("<INPUT TYPE=\"checkbox\" NAME=\"options\" VALUE=\"maximumvalue\"" + sChecked + ">" + this.StringName(1594) + " &nbsp;");
				output.Append("</td></tr>");

				output.Append(this.GetScheduleTableRow() + "<td>&nbsp;</td><td>");

				// Posted values are written back HTML-encoded, so a customize reload shows what
				// was entered.
				output.Append(this.StringName(1604) + ": <INPUT TYPE=\"text\" NAME=\"dataolderdays\" VALUE=\"" + HttpUtility.HtmlEncode(dataolderdays) + "\" size=\"2\" maxlength=\"4\"> "
					+ this.StringName(1220).ToLower());

				// minDaysForForecast defaults to 7 when absent.
				string strMinDays = this.q("minDaysForForecast", "7");
				output.Append(" | Min. days for Forecast: <input name=minDaysForForecast size=1 value='" + HttpUtility.HtmlEncode(strMinDays) + "'>");

				output.Append("</td></tr>");


				string s1 = null , s2 = null;
				// GetString yields two strings here: the label before the percent field and the
				// label before the days field.
				this.GetString(1597, ref s1, ref s2);
				output.Append(this.GetScheduleTableRow() + "<td>&nbsp;</td><td>");
				output.Append(s1 + ": <INPUT TYPE=\"text\" NAME=\"showredpercent\" VALUE=\"" + HttpUtility.HtmlEncode(showredpercent) + "\" size=\"3\" maxlength=\"3\"> %");
				output.Append("&nbsp;&nbsp;" + s2 + "&nbsp;&nbsp;<INPUT TYPE=\"text\" NAME=\"showreddays\" VALUE=\"" + HttpUtility.HtmlEncode(showreddays) + "\" size=\"3\" maxlength=\"5\"> "
					+ this.StringName(1220).ToLower());
				output.Append("</td></tr>");

				// How the form closes depends on the mode. Schedule mode closes only the table,
				// and the normal page closes the table and the hidden DIV. Customize mode gets its
				// own Show and schedule buttons here, since the earlier button row was skipped.
				if (blnForSchedule)
				{
					output.Append("</table>");
				}
				else if (!(blnCustomize))
					output.Append("</table></DIV>");
				else {
					output.Append(this.GetScheduleTableRow() + "<td width=\"75\">&nbsp;</td><td><input type='submit' class='menubutton' value='  " + this.StringName(720) + "  '>");
					output.Append("</td></tr></table><br>");
					this.AddScheduleButtons(output);
				}


				// The site-change script is added only when a site selector was rendered.
				if (scheduleText != "") {
					output.Append(CounterListForm.GetJSforRemoteSiteChange(psvdb, "P_ID", intPID, this.StringName(833), this.StringName(473)));
				}



			} // psvdb's using
			
			W3.w(output.ToString());
		}


		/// <summary>
		/// Clear Cache always appears and loads Reports.aspx?action=ClearCache into iframe1.
		/// Read-only installs stop there; others also get the Schedule (type=5) and logs
		/// (actiontype=5) buttons.
		/// </summary>
		private void AddScheduleButtons(StringBuilder sb) {
			sb.Append("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"cmdClearCache\" VALUE=\"  Clear Cache\" onClick='iframe1.location.href=\"Reports.aspx?action=ClearCache\"'>");

			if (IsReadOnly())
				return;


			sb.Append("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;"
				+ this.StringName(1478) + "\" onClick='window.location.href=\"Schedule.aspx?type=5\"'>");

			sb.Append("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  "
				+ this.StringName(1791) + "\" onClick='window.location.href=\"Distrib.aspx?mode=logs&actiontype=5\"'>");
		}

		/// <summary>
		/// An empty value counts as a match, so defaults are all-checked. Otherwise this is a
		/// case-sensitive substring test, so "toner,drum" matches "drum".
		/// </summary>
		private static string IsChecked(string value, string contains) {
			if (value == "" | value.IndexOf(contains) >= 0)
				return " CHECKED ";
			else
				return "";
		}

		/// <summary>
		/// iframe1 is the target for CSV and XML output and for Clear Cache.
		/// </summary>
		private void ShowIframe()
		{
			w("<p><iframe frameborder='0' name='iframe1' width=970 height=300></iframe>");
		}

		/// <summary>
		/// This is a case-insensitive whole-string comparison, so "csv" checks the CSV radio, and
		/// an empty selection never matches.
		/// </summary>
		private static string Checked(string selectedValue, string value)
		{
			if (String.Compare(selectedValue, value, true) == 0)
				return " CHECKED ";
			else
				return "";
		}

	}
}
