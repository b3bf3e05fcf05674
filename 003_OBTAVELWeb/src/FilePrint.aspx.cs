/*
 * Uploads one file chosen in the page's file input into the printing subfolder of the data
 * directory and writes its progress as HTML. A click on Upload runs ProcessUploadFiles, which must
 * set sFolderPath before ProcessUploadFile builds paths from it, and then prints a completion line
 * and a link back to DPrint.aspx. ProcessUploadFile turns each failure it meets into an error line
 * and a false result, so only exceptions escaping ProcessUploadFiles reach the click handler.
 */
using System;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web {
	public class FilePrint : PageBase4 {
		private string sFolderPath;
		// The data directory, whose printing folder takes the uploaded files.
		private string adsPath = PsvConfig.DataDirectory;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.HtmlControls.HtmlInputFile File1;
		protected System.Web.UI.HtmlControls.HtmlInputSubmit Upload;

		protected void Page_Load(object sender, System.EventArgs e) {
			ShowHeaderNomenu("File Printing","icons/uploadpf.gif",null);
		}

		protected void Upload_ServerClick(object sender, System.EventArgs e) {
			try {
				ProcessUploadFiles();
			} catch(Exception ex) {
				w(StringName(DDK.SU_FAILED)+": "+ex.Message + "<p>" + ex.StackTrace);
			}
		}

		void ProcessUploadFiles() {
			sFolderPath = adsPath+"\\printing";

			wf("<p>");
			bool success = true;

			success &= ProcessUploadFile(File1);

			// When no file was chosen, ProcessUploadFile returns true, so an empty submit still
			// reports plain completion without errors.
			wf("<p>Completed " + (success ? "" : " with errors."));
			wf("<p>&gt;&gt;<b><a href='DPrint.aspx'>" + StringName(DDK.TR_GO_BACK) + "</a></b>");
		}

		bool ProcessUploadFile(System.Web.UI.HtmlControls.HtmlInputFile file) {
			try {
				System.Web.UI.HtmlControls.HtmlInputFile hif = file;
				string filename=hif.PostedFile.FileName;
				if (string.IsNullOrEmpty(filename))
					return true;
				w("Uploaed file name: "+System.Web.HttpUtility.HtmlEncode(filename));
				// Strips any client-side path: for "C:\docs\a.txt" the cut after the last
				// backslash and GetFileName both leave "a.txt".
				int iFileName = filename.LastIndexOf("\\");
				string shortName=System.IO.Path.GetFileName(filename.Substring(iFileName+1));
				wf("<li><b>"+System.Web.HttpUtility.HtmlEncode(shortName)+"</b> ... ");

				#region check file extension

				string fileExtension = System.IO.Path.GetExtension(filename).ToLower();

				#endregion

				#region calculations
				string sPath=sFolderPath+"\\"+shortName;
				string fullFolder = System.IO.Path.GetFullPath(sFolderPath).TrimEnd('\\', '/');
				string fullDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(sPath));
				// The target must resolve to a file directly inside the printing folder, compared
				// case-insensitively after trimming trailing separators, so "..", "." and names
				// that resolve elsewhere are refused before anything is written.
				if (string.IsNullOrEmpty(shortName) || shortName == "." || shortName == ".."
					|| fullDir == null
					|| !string.Equals(fullDir.TrimEnd('\\', '/'), fullFolder, StringComparison.OrdinalIgnoreCase)) {
					throw new Exception("Invalid file name");
				}
				#endregion

				#region Contentlength checking
				// A zero-length upload is treated as no file and reported as an error, not saved.
				if(@file.PostedFile.ContentLength==0) {
					throw new Exception(StringName(DDK.IMPORT_ERR_NOFILE));
				}
				#endregion

				@file.PostedFile.SaveAs(sPath);
				wf(StringName(DDK.OK));

				return true;
			} catch(Exception e) {
				wf("Error: "+e.Message);
				return false;
			}
		}
	}
}
