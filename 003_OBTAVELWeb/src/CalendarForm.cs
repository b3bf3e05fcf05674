/*
 * Renders a page that lists the image files in the calimg folder and collects options for a
 * calendar report, which the form submits to Calendar.aspx. Page_Load first handles an admin
 * delete request (mode=deletefile), so the listing built afterwards no longer shows the removed
 * file. Images are chosen by extension against the ImageFileExtensions app setting and shown as
 * radio choices with size and creation time. Admins also get upload and per-file delete links. The
 * form ends with a date range, defaulting to today through two months ahead, and option
 * checkboxes; the maintenance checkbox is left out in the ez edition.
 */
namespace OBTAVEL.Web {
    using System;
    using System.Web.UI;
	using System.Collections.Generic;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using System.Web.SessionState;
    using System.Web.Configuration;
    using System.Data.SqlClient;
    using System.Data.OleDb;
	using System.Data.Odbc;
	using System.ComponentModel;
	using System.Drawing.Drawing2D;
	using System.IO;
	using nsoftware.IPWorks;
	using System.Resources;
	using System.Globalization;
	using PSVCore;
	using OBTAVEL.Common;
	using OBTAVEL.DataDict;
    
    
	public class CalendarForm : PageBase4
	{
		//==============================
		// Methods
		//==============================
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			//
			// CODEGEN: Prevents the designer from the generated InitializeComponent call
			//
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{    
		}
		#endregion

		//==============================
		// Event implementations
		//==============================
        protected void Page_Load(object sender, System.EventArgs e)
        {
            ShowPageHeader(1732);
            
            String sText = null;
            String sText2 = null;
            String [] vPics;
            List<string> lPics = new List<String>();  
            FileInfo fileInfo = null;
            string tmpStr;
            
            
            // Physical path of the calimg folder under the application; both the delete check and
            // the file listing below work from it.
            string imgdir = Server.MapPath("calimg");
            bool bAdmin = UserIsAdmin();
            PrintCalendarJS();
            w(StringName(1911) + "<P>"); 

            // Deletion needs both admin rights and mode=deletefile. The filename normally comes
            // from the delete links written for admins further down, which carry the bare,
            // URL-encoded file name.
            if (bAdmin && Convert.ToString(RequestStr("mode")).Trim() == "deletefile")
            {
                tmpStr = Convert.ToString(RequestStr("filename")).Trim();
                if (tmpStr != "") 
                {
                    try
                    { 			
                        // The trailing separator matters for the prefix test below: without it, a
                        // path in a sibling folder such as calimg2 would also start with the
                        // calimg path.
                        string baseDir = Path.GetFullPath(imgdir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // Combining and then normalizing resolves any .. segments, so a name like
                        // ..\web.config ends up outside baseDir and fails the StartsWith test. A
                        // rooted name replaces baseDir in Path.Combine and fails it too. In both
                        // cases nothing is deleted and no message is shown.
                        tmpStr = Path.GetFullPath(Path.Combine(baseDir, tmpStr.Trim()));
                        if (tmpStr.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(tmpStr);
                        }
                    }
                    catch (Exception ex) 
                    { 
                        // Any exception from resolving or deleting is reported inline with its
                        // message, and the page goes on rendering the listing.
                        w("<P><FONT size='2' color='red'>" + StringName(1918) + "</FONT><BR><FONT color='red'>" + StringName(1848) + ": " + ex.Message + "</FONT></P>"); 
                    }
                }
            }
            w("<FORM action='Calendar.aspx' name=form1 >");

            // Find all image files
            vPics = Directory.GetFiles(imgdir);
            // Extensions are compared exactly, so the setting must list them in lower case,
            // without dots or spaces, for example jpg,gif,png.
            List<string> imageTypes = new List<string>(WebConfigurationManager.AppSettings["ImageFileExtensions"].Split(','));
            for (int i = 0; i < vPics.Length; i++)
            {
                // The extension is the text after the last dot of the full path: ...\Photo.JPG
                // gives JPG, which is lowered to jpg. A file with no dot in its name yields a
                // trailing piece of the path instead of an extension.
                string[] parts = vPics[i].Split(new char[]{'.'});

                string ext = parts[parts.Length - 1].ToLower(System.Globalization.CultureInfo.InvariantCulture);
                if (imageTypes.Contains(ext))
                    lPics.Add(vPics[i]);
            }

            w("<TABLE border='0' cellspacing='10'>");
            w("<tr><td COLSPAN=\"2\">");
            if (bAdmin)
            { 
                w("&gt;&gt; <a href='CalendarUpload.aspx'><b>" + StringName(1864) + "</b></a>");
            }
            // With no images, GetString supplies two texts; the second is shown only to admins.
            if (lPics.Count == 0)
            {
				    GetString(1866, ref sText, ref sText2);
				    w("<P>" + sText);
				    if (bAdmin) { w(" " + sText2); } 
            }
            else
            {
                w("<P>" + StringName(1865) + ":" + 
                  "<table bgcolor='gray' cellspacing='1' cellpadding='2'>");
                w("<tr bgcolor='#e0e0e0'><th align='center'>" + StringName(831) + "</th>"); 
                w("<th>" + StringName(1702) + "</th><th>" + StringName(1703) + "</th><th>" + StringName(1704) + "</th>");
                if (bAdmin) { w("<th>" + StringName(1705) + "</th>"); }
                w("");
                foreach (string tmp in lPics)
                {
                    fileInfo = new FileInfo(tmp);
                    // For the Velrotro brand, okicar.jpg is never offered as a row. It still
                    // counts in lPics, so the table header is drawn even when it is the only
                    // image.
                    if (Brand == (int)PsvConfig.PrintBrand.Velrotro && fileInfo.Name == "okicar.jpg") continue;
                    // The radio value is the bare file name, HTML-attribute encoded; Calendar.aspx
                    // receives it as calimage.
                    w("<tr bgcolor='white'><td align='center'><input type='radio' name='calimage' value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(fileInfo.Name) + "\"></td>");
                    w("<td align='center'><b>" +
                      "<img src='calimg/" + System.Web.HttpUtility.HtmlAttributeEncode(fileInfo.Name) + "' title='" + System.Web.HttpUtility.HtmlAttributeEncode(fileInfo.Name) + "' height='80'></b></td>" +
                      "<td align='right'>" + fileInfo.Length + " B</td>"
                      + "<td>" + fileInfo.CreationTime + "</td>");
                    if (bAdmin)
                    {
                        // The delete link points back to this page with the URL-encoded name,
                        // which the block at the top resolves against calimg before deleting.
                        w("<td align='center'><a href=\"CalendarForm.aspx?mode=deletefile&filename=" + System.Web.HttpUtility.UrlEncode(fileInfo.Name) + "\" title='" + StringName(1706) + "'><img src='icons/trashcan.gif' border='0'></a></td>");
                    }
                    w("");
                }
					 // An extra radio with an empty value gives a choice of no image; none of the
					 // radios is checked by default.
					 w("<tr bgcolor='white'><td align='center'><input type='radio' name='calimage' value=\"\"></td>"+
						  "<td align='left' colspan=\"4\"><b>" + StringName(1916) + "</b></td>");
					 w("</table>");
					 // imgwidth defaults to 80% and is submitted as typed.
					 w("<br>" + StringName(1917) + ": <input name='imgwidth' value='80%' size='3'>");
            }
            w("</TD></TR>");
            // Input date fields
				GetString(1777, ref sText, ref sText2);
				w("<TR><TD>");
                // The label shows the current culture's short date pattern, the same format
                // ToShortDateString uses for the default values below.
                w(sText + "(" + CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):");
				w("</TD><TD>");
				PrintCalendarField("DateFrom", DateTime.Now.ToShortDateString());
				w("&nbsp; " + sText2 + " ");
				// AddMonths clamps to the last day of the target month when that month is shorter,
				// so a start on a 31st can yield an end on the 30th or earlier.
				PrintCalendarField("DateTo", DateTime.Now.AddMonths(2).ToShortDateString());
				w("</TD></TR>");
				
				// remove empty records check box
				w("<tr><td COLSPAN=\"2\">");
				w("<input type='Checkbox' name='suppempty'> " + StringName(1862)+""); 
				w("</TD></TR>");
				
            // The maintenance checkbox is omitted in the ez edition, so the form then never
            // submits maint.
            if (Edition != "ez")
            {
				    w("<tr><td COLSPAN=\"2\">");
				    // do stuff while printers offline
				    w("<input type='Checkbox' name='maint'> " + StringName(1863)+""); 
				    w("</TD></TR>");
            }
			
            // Submit button
				w("<tr><td COLSPAN=\"2\">");
            w("<input type='submit' class='menubutton' value='  " + StringName(1867) + "  '>");
				w("</TD></TR>");
				w("</table></form></body></html>");
        }
	}
}
