/*
 * Clears the cached web and PSV configuration, or reloads the PSV data instead when the
 * ClearPSVDataForRefresh request value is non-empty.
 */
using System;

using OBTAVEL.Common;
using OBTAVEL.Common.Web;
using PSVCore;

namespace OBTAVEL.Web
{
	public class ClearCache : PageBase4
	{		
		protected void Page_Load(object sender, EventArgs e) 
		{
			if (!string.IsNullOrEmpty(RequestStr("ClearPSVDataForRefresh")))
				ReloadPSVData();
			else
			{	
				WebConfig.ClearCache();
				PsvConfig.ClearCache();
			}
		}
	}
}
