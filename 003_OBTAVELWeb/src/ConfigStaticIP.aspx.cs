/*
 * Serves a static-IP printer setup page that writes only an empty string unless setting 4792 reads
 * "true", ignoring case. Otherwise it refreshes the PSV data at most every few minutes per
 * session, writes the form, and runs whichever of subnet scan, configuration display or static
 * address change comes first in the else-if chain.
 */
using System;

using OBTAVEL.Common.Web;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class ConfigStaticIP : ConfigIPBase
	{
		const int maxCacheTimeMinutes = 3;

		protected void Page_Load(object sender, EventArgs e) 
		{
			if (string.Compare(PsvConfig.DbRead(4792), "true", StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				w("");
				return;
			}

			ShowHeaderNomenu(4792);
			ReloadCache();
			ShowForm(true, "ConfigStaticIPAddress.aspx");
			
			if (bq("cmdStart"))
			{
				string errMsg = ProcessSubnet();
				if (!string.IsNullOrEmpty(errMsg))
					wColor(errMsg, "red");
			}
			else if( bq("cmdGetConfig"))
				DisplayCurrentConfig(q("cboPrinters"), q("k" + 437), false);
			else if (bq("cmdUpdateAddr"))
				ChangeToStaticAddress(q("Address"), q("Model"), q("StaticIP"), q("Password"));

			w("</form>");
		}

		// reload the cached data if it was last loaded more than a set time ago
		void ReloadCache()
		{
			string sessCacheName = "dtSessionStart";
			// get session time info
			DateTime? dtSessionStart = Session[sessCacheName] as DateTime?;
			// Reloads when d is null, when no start time is stored yet, or when more than three
			// minutes have passed. For example, a stamp at 10:00 checked at 10:04 gives 4 > 3, so
			// the data is reloaded and the session is restamped.
			if(d == null || ! dtSessionStart.HasValue || DateTime.Now.Subtract(dtSessionStart.Value).TotalMinutes > maxCacheTimeMinutes)
			{
				ReloadPSVData();
				Session[sessCacheName] = DateTime.Now;
			}

		}
	}
}
