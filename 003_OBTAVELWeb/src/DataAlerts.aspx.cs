/*
 * Serves a page that either runs SNMP data collection and alert processing or shows the form that
 * asks for it. A request carrying cmd, which the form's submit button supplies, passes the status,
 * data, alerts, ShowDetails and debug flags to SNMPDataCollect.CollectDataAndProcessAlerts and
 * writes any message it returns. Any other request renders the form with the current flags
 * pre-checked, and a client-side Validate script guards its submit.
 */
namespace OBTAVEL.Web {
    using System;
    using PSVCore;
    using OBTAVEL.Common;

    public class DataAlerts : PageBase4 {
        private bool bShowDetails = false;
        private bool bShow = false;

        /// <summary>
        /// The header is flushed before the collection work starts. Checkbox flags count as set for
        /// any non-empty value, because a checked box posts a value and an unchecked one posts
        /// nothing; debug and show must instead equal the literal true. Errors are only logged, and
        /// ReloadPSVData runs in finally on every path, including after a failure.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e) {
            try {
                ShowPageHeader(2950);
                Response.Flush();  // tell IIS to send the response now
                bool bStatus = RequestStr("status") != "";
                bool bData = RequestStr("data") != "";
                bool bAlerts = RequestStr("alerts") != "";
                bShowDetails = RequestStr("ShowDetails") != "";
                bDebug = RequestStr("debug") == "true";
                bShow = RequestStr("show") == "true";
                if (RequestStr("cmd") != "") {
                    string Message = SNMPDataCollect.CollectDataAndProcessAlerts(bStatus, bData, bAlerts, bDebug
                        , bShowDetails, false, wf, f);
                    if (!string.IsNullOrEmpty(Message))
                        w("<br />" + Message + "<br />");
                } else {
                    w("<form action='DataAlerts.aspx' name='DataAlertsForm' onSubmit='return Validate();'>");
                    ValidateUserSelection();
                    // Hidden fields carry debug and show into the submitted request, since the
                    // form posts only its own fields.
                    if (bDebug)
                        w("<input type=hidden name=debug value=true><br>debug=true");
                    if (bShow)
                        w("<input type=hidden name=show value=true><br>show=true");
                    w("<p><input type=checkbox name=status " + (bStatus ? "checked" : "") + ">" + StringName(3033));
                    w("<p><input type=checkbox name=data " + (bData ? "checked" : "") + ">" + StringName(3034));
                    w("<p><input type=checkbox name=alerts " + (bAlerts ? "checked" : "") + ">" + StringName(3035));
                    w("<p><input type=checkbox name=ShowDetails " + (bShowDetails ? "checked" : "") + ">" + StringName(DDK.Show_Details));
                    w("<p><input type=submit name=cmd value='" + StringName(1227) + "'></form>");
                }
            } catch (Exception ex) {
                Engine.LogError(ex);
            } finally {
                ReloadPSVData();
            }
        }

		/// <summary>
		/// Writes the Validate function that the form's onSubmit calls; any checked box counts as a
		/// valid selection, ShowDetails alone included.
		/// </summary>
		private void ValidateUserSelection() {
			// if user has deselected all check boxes block the submit.
			String sScript = "<script language='javascript'>"  +Environment.NewLine+
				"function Validate() {" + Environment.NewLine +
				"  var i,bValidSelection;" + Environment.NewLine +
				"  bValidSelection = false;" + Environment.NewLine +
				"  for (i=0; i < document.DataAlertsForm.elements.length; i++){" + Environment.NewLine +
				"    if(document.DataAlertsForm.elements[i].type == 'checkbox' && document.DataAlertsForm.elements[i].checked)" + Environment.NewLine +
				"      {bValidSelection = true; break;} " + Environment.NewLine +
				"  }" + Environment.NewLine +
				"  if (!bValidSelection) {alert('"+StringName(3570)+"');}" + Environment.NewLine +
				"  return bValidSelection;" + Environment.NewLine +
				"}" + Environment.NewLine +
				"</script>" + Environment.NewLine;
			w(sScript);
			return ;
		}

    }
}
