/*
 * Shows a one-field form for the scan folder setting; when actionSave is posted, it first stores
 * the submitted scanfolder value through PsvConfig and writes a confirmation.
 */
using System;
using System.Web;

using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Scanning;

namespace OBTAVEL.Web
{
	public class ScanDocs : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader((int)DDK.ScanDocs);

			if (bq( "actionSave" ))
			{
				PsvConfig.Save( DDK.ScanFolder, q( "scanfolder" ) );
				w ( SN(DDK.Saved) );
			}

			// Runs after the save, so the field shows the value just written.
			wForm();
		}

		void wForm()
		{
			string scanFolder = PsvConfig.Read(DDK.ScanFolder);

			w ( "<p><form action=ScanDocs.aspx method=post>" );
			w ( SN(DDK.ScanFolder) + ": <input name=scanfolder value='" + HttpUtility.HtmlEncode( scanFolder ) + "'>" );
			w ( " <input type=submit name=actionSave value='" + SN (DDK.Save) + "'>" );
			w ( "</form>" );
		}
	}
}
