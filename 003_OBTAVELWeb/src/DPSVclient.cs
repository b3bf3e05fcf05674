/*
 * Renders a diagnostic page for the DPSV client: it writes a heading, then acts on the mode
 * request value. An empty mode shows a radio-button form with SiteID, username and password
 * fields. GetData and SendData call DPSVUtility.InvokeWebService for the requested site and print
 * whatever string it returns. A PSVDB connection is opened for the whole switch and handed to
 * those calls.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class DPSVclient : PageBase4
	{
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{    

		}
		#endregion
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Page_Load - Init
			string sCmd = null;
			int iSiteID = 0;
			string sResult = null;
			DPSVUtility c = new DPSVUtility(); 
			PSVDB pdb = null;

			sCmd = Request["mode"];
			// Convert.ToInt32 turns a missing siteid (null) into 0 and throws FormatException on
			// non-numeric text.
			iSiteID = Convert.ToInt32(Request["siteid"]);
        
			// The opening form tag is written before the switch, so every branch's output lands
			// inside it.
			w("<h3>" + StringName(DDK.LicenseUsage_aspx_View_DPSV_Client_Diagnostic_tool) + "</h3><form>");
			// The connection is disposed when the switch ends, after any web service call has used
			// it.
			using (pdb = NewPSVDB())
			{
				switch (sCmd)
				{
					case "":
						w("<br><input type='radio' name='mode' value='LocalData'>" + StringName(DDK.LicenseUsage_aspx_Get_Local_Data));
						w("<br><input type='radio' name='mode' value='LoginTest'>" + StringName(DDK.LicenseUsage_aspx_Login_Test));
						w("<br><input type='radio' name='mode' value='GetPrinters'>" + StringName(DDK.LicenseUsage_aspx_Send_Printer_List_from_DPSV_printer_table));
						w("<br><input type='radio' name='mode' value='SendPrinters'>" + StringName(DDK.LicenseUsage_aspx_DPSV_printer_table));
						w("<p>" + StringName(DDK.LicenseUsage_aspx_SiteID) + ":<input name='SiteID' size='2'>");
						w("<p>" + StringName(DDK.LicenseUsage_aspx_Username) + ": <input name='Username' size='15'>");
						w("<p>" + StringName(DDK.LicenseUsage_aspx_Password) + ": <input name='Password' size='15'>");
						w("<p><input type='submit' value='Submit'></form>");

						break;

					case "GetData" :
						w(StringName(DDK.LicenseUsage_aspx_LocalData) + "<hr>");
						sResult = c.InvokeWebService(iSiteID, PSVWebServiceType.GetData, pdb, 0);
						w(sResult);
						break;

					case "SendData":
						w(StringName(DDK.LicenseUsage_aspx_SendPrinters) + "<hr>");
						sResult = c.InvokeWebService(iSiteID, PSVWebServiceType.SendData, pdb, 0);
						w(sResult);
						break;
					// Any other mode writes nothing after the heading.
					default:
						break;
				}
			}
		}
	}
}
