/*
 * Uploads a single image into the site's maps folder. The first GET writes the page head. On
 * submit, a missing file name redirects to UploadSave.aspx with count=0, and an empty file or a
 * non-image extension pops an error. Otherwise the file is saved under its own name and the page
 * redirects with the count of posted files. Each redirect carries the current query string
 * forward.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

using PSVCore;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for UploadForm.
	/// </summary>
	public class UploadForm : PageBase4
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.HtmlControls.HtmlInputFile MyFile;
		protected System.Web.UI.HtmlControls.HtmlInputSubmit Upload;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divbody;    
	
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{

			// The head is written only on first load; a postback goes through the click handler,
			// which either redirects or pops an error.
			if (!this.IsPostBack)
			{

				this.w("<HTML>" + Environment.NewLine);
				this.PrintTextHead();
				this.w("<body bgcolor='white'>" + Environment.NewLine);

				this.ShowPageHeader(2112);
			}
		}
		
		protected void Upload_ServerClick(object sender, System.EventArgs e)
		{
			string strFilename = null;

			// A null file name is treated as empty.
			strFilename = MyFile.PostedFile.FileName ?? "";


			if (strFilename == "") {
                Response.Redirect("UploadSave.aspx?count=0&" + Request.QueryString.ToString());
				return;
			}


			FileInfo fileinfo = new FileInfo(strFilename);
			// The extension is lowercased, so ".JPG" passes the image check.
			string ext = fileinfo.Extension.ToLower();


			if (MyFile.PostedFile.ContentLength == 0) {
				this.PopError("<b>" + this.StringName(3532) + "</b>", false);
				return;
			}


			if (ext == ".jpg" || ext == ".bmp" || ext == ".gif" || ext == ".png") {

				// Keeps only the text after the last backslash or slash, so "C:\pics\floor.png"
				// becomes "floor.png".
				strFilename = strFilename.Substring(strFilename.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

				MyFile.PostedFile.SaveAs(Server.MapPath("maps") + "\\" + strFilename);
					
				int intUploadedFileCount = 0;
				// Request.Files.Count counts every file input in the post.
				intUploadedFileCount = Request.Files.Count;

				this.Response.Redirect("UploadSave.aspx?count=" + intUploadedFileCount + "&" + Request.QueryString.ToString());

			} else {
                PopError("<b>" + this.StringName(DDK.C1149) + ": " + StringName(DDK.C4162) + " " + StringName(DDK.C4163) + "</b>", false);
			}
		}
	}
}
