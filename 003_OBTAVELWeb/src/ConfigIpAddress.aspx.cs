/*
 * Runs a printer IP configuration page by writing the header and form, then acting on the
 * request's command flags. The two database commands close the form and return early. Subnet scan,
 * configuration display, static change and dynamic change are separate checks, so more than one
 * can run in a single request before the form is closed.
 */
using System;

using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Web;

namespace OBTAVEL.Web
{
	public class ConfigIpAddress : ConfigIPBase
	{		
		protected void Page_Load(object sender, System.EventArgs e) 
		{
			TryCatch(delegate()
			{
				ShowPageHeader(4691); 
				ShowForm(false, "ConfigIpAddress.aspx");
		
				if (bq("cmdShowPrintersFromDb"))
				{
					ShowPrintersFromDB();
					w("</form>");
					return;
				}
				if (bq("cmdConfigureFromDB"))
				{
					ConfigurePrinters(q("PA_Config"));
					w("</form>");
					return;
				}
				if (bq("cmdStart"))
				{
					string errMsg = ProcessSubnet();
					if (!string.IsNullOrEmpty(errMsg))
						wColor(errMsg, "red");
				
				}
				if( bq("cmdGetConfig"))
					DisplayCurrentConfig(q("cboPrinters"), q("k" + 437), true);
				if (bq("cmdUpdateAddr"))
					ChangeToStaticAddress(q("Address"), q("Model"), q("StaticIP"), q("Password"));
				if (bq("cmdDynamicIP"))
					ChangeToDynamicAddress(q("Address"), q("Model"), q("Password"));

				w("</form>");
				return;
			});
		}
		/// <summary>
		/// Asks the printer to switch to a dynamic address, then blocks for thirty one-second
		/// sleeps, about thirty seconds, before rescanning the subnet. Any exception is shown as a
		/// generic message and its text is logged.
		/// </summary>
		public void ChangeToDynamicAddress(string strAddress, string strModel, string strPassword)
		{
			try
			{
				VelrotroWebStaticIP webStaticIP = new VelrotroWebStaticIP(strAddress, strPassword, strModel);
				webStaticIP.ChangeToDynamicIP();
				wf("<br/>Waiting for Printer to change to Dynamic IP...");
				for(int i = 0; i < 30; i++)
					System.Threading.Thread.Sleep(1000);
				ProcessSubnet();
			}
			catch(Exception e)
			{
				w("Error in changing configuration to dynamic address");
				TraceUtil.LogMessage(e.Message);
			}
		}
	}

}
