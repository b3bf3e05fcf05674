/*
 * Serves a calendar image upload form and saves the chosen picture into the site's calimg folder.
 * The first request labels the button and writes the page header. The button's postback checks
 * access, keeps only .jpg, .bmp, .gif or .png files, strips the client path and saves the file. It
 * then redirects to the calendar form, unless the extension was rejected, in which case the error
 * is shown instead.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.VisualBasic;
using OBTAVEL.Common;
using System.Data.OleDb;
using OBTAVEL.DataDict;
using PSVCore;
using PSVCore.Web;
namespace OBTAVEL.Web
{
	///<summary>
	///Calendar Upload
	///</summary>
	public class CalendarUpload : PageBase
	{

		#region HTML Elements
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.HtmlControls.HtmlInputFile File1;
		protected System.Web.UI.HtmlControls.HtmlInputButton Button1;
		#endregion


		#region Web Form Designer generated code
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
		}
		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			base.OnInit(e);
			InitializeComponent();
		}
		#endregion
		protected void Page_Load(object sender, EventArgs e)
		{
			// Postbacks skip this, so the label and header are written only on the first request.
			if (!IsPostBack)
			{
				Button1.Value = StringName(StringCode.eIDS_UPLOAD);
				Hx.w("<HTML>" + System.Environment.NewLine);

				ShowPageHeader1(PAGENAME_ID.eCALENDAR, PAGENAME_ID.eUPLOAD);
			}
		}

		///<summary>
		///Submission of file
		///</summary>
		protected void Button1_ServerClick(object sender, System.EventArgs e)
		{
			// if there's a file name in the html control, try to copy file
			string strFileNamePath = null;
			string fFolder= null;
			string ext = null;
			bool returnstmt = true;
			int pos = 0;

			// Returning here also skips the redirect.
			if (NoAccess())
			{
				return;
			}

			fFolder = Server.MapPath("calimg");

			strFileNamePath = File1.PostedFile.FileName ?? "";

			if ((strFileNamePath  != ""))
			{
				// For "C:\pics\Photo.JPG" pos is 14, the one-based index of the last dot, so Mid
				// yields ".JPG", which is lowercased to ".jpg".
				pos = Strings.InStrRev(strFileNamePath, ".", -1, CompareMethod.Text);

				ext = Strings.Replace(Strings.Mid(strFileNamePath, pos), " ", " ", 1, -1, CompareMethod.Text);

				ext = ext.ToLower();

				if (ext == ".jpg" || ext == ".bmp" || ext == ".gif" || ext == ".png")
				{
					// Browsers may send a full client path; with no separator, LastIndexOfAny
					// gives -1, so the whole name is kept.
					strFileNamePath = strFileNamePath.Substring(strFileNamePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

					File1.PostedFile.SaveAs(fFolder + @"\" + strFileNamePath);
				}
				else
				{
					PopError("<b>" + StringName(StringCode.eIDS_INVALID_IMAGE_FORMAT) + "</b>", false);
					returnstmt = false;
				}
			}
			// This is also true when no file was chosen, so an empty submit still redirects.
			if (returnstmt)
			{
				Response.Redirect("CalendarForm.aspx");
			}
		}

	}
}
