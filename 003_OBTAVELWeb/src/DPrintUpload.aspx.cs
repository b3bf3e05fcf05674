/*
 * Accepts up to five uploaded files, saves each into the application's "upload" folder and, when
 * the page's option is ticked, turns uploaded PDFs into printer files through PRNHeaders.
 * Page_Load writes the start of the page and, on postback, copies the conversion, duplex and tray
 * choices into fields. ASP.NET runs Load before postback events, so those fields are set before
 * Upload_ServerClick reads them. The click handler requires a user id and then calls
 * ProcessUploadFiles. That method resolves the folder, creates the PRNHeaders helper if conversion
 * was requested, and passes each file input to ProcessUploadFile, which writes its own progress
 * line.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Web;

using OBTAVEL.Common;

/// <summary>
/// Summary description for DPrintUpload.
/// </summary>
public class DPrintUpload : OBTAVEL.Web.PageBase
{
    protected HtmlGenericControl divbody;
    protected HtmlForm Form1;
    protected HtmlGenericControl PDF2PRNdiv;
    protected HtmlInputCheckBox PDF2PRN;
    protected HtmlInputCheckBox PrintDuplex;
    protected HtmlSelect PrintTray;
    protected HtmlInputFile File1;
    protected HtmlInputFile File2;
    protected HtmlInputFile File3;
    protected HtmlInputFile File4;
    protected HtmlInputFile File5;
    protected HtmlInputSubmit Upload;

    /// <summary>
    /// When true, only the extensions .txt, .prn, .pdf and .pjl are accepted; any other file is
    /// reported as an error for that slot.
    /// </summary>
    public bool bFilterFileType = true;
    private string sFolderPath;  //upload folder
    private string sTray = "";
    /// <summary>
    /// Both flags stay false on a first GET, so conversion only happens on a postback that had the
    /// checkbox ticked.
    /// </summary>
    private bool bPDF2PRN, bDuplex;
    /// <summary>
    /// Only created when bPDF2PRN is set; if its constructor throws, it stays null and the PDF
    /// branch of ProcessUploadFile then fails per file into its own catch.
    /// </summary>
    private OBTAVEL.Common.PRNHeaders ph;

    #region Web Form Designer generated code
    [System.Diagnostics.DebuggerStepThrough]
    private void InitializeComponent()
    {
    }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
    }
    #endregion

    /// <summary>
    /// Wraps the text in a font tag of the given colour; the text is written as given, so callers
    /// pass already-encoded or fixed text.
    /// </summary>
    private void wfc(String s, String sColor)
    {
        wf("<font color=" + sColor + ">" + s + "</font>");
    }

    /// <include file='doc\dprintupload.uex' path='doc/page_load/*' />
    protected void Page_Load(System.Object sender, System.EventArgs e)
    {
        try
        {
            w("<HTML>" + Environment.NewLine);
            PrintTextHead();
            w("<body bgcolor='white'>" + Environment.NewLine);
            ShowPageHeader1(1879, 1701);

	        Upload.Value = StringName(1868);
            // The conversion option is only shown when PRNHeaders.PrinterHeadersExists returns
            // true.
            PDF2PRNdiv.Visible = OBTAVEL.Common.PRNHeaders.PrinterHeadersExists();
            if (IsPostBack)
            {
                bPDF2PRN = PDF2PRN.Checked;
                bDuplex = PrintDuplex.Checked;
                sTray = PrintTray.Value;
            }
        }
        catch (Exception e1)
        {
            w(StringName(1149) + ": " + e1.Message + "<p>" + e1.StackTrace);	// Error
        }
    }

    /// <include file='doc\dprintupload.uex' path='doc/Upload_ServerClick/*' />
    protected void Upload_ServerClick(System.Object sender, System.EventArgs e)
    {
        try
        {
            // With no user id, nothing is saved and a login message is written instead.
            if (String.IsNullOrEmpty(iU_ID))
            {
                w(StringName(1859));	//"No user defined. Please login again.<br>&gt;&gt;<b><a href='LoginForm.aspx'>Login Page</a></b>"
                return;
            }
            ProcessUploadFiles();
        }
        catch (Exception e1)
        {
            w(StringName(1149) + ": " + e1.Message + "<p>" + e1.StackTrace);	// Error
        }
    }

    /// <summary>
    /// handle upload Files
    /// </summary>
    private void ProcessUploadFiles()
    {
        //get the application's full physical path
        sFolderPath = HttpContext.Current.Server.MapPath("upload");
        if (bPDF2PRN)
        {
            try
            {
                ph = new OBTAVEL.Common.PRNHeaders();
            }
            catch (Exception e1)
            {
                // A failure here is reported in red, but the files are still uploaded.
                wfc(StringName(3743) + ": " + e1.Message, "red");
            }
        }
        wf("<p>");
        // &= on bool evaluates its right side every time, so every input is processed even after
        // an earlier one failed.
        bool bPrintOK = true;
        //obtain handle to input File
        bPrintOK &= ProcessUploadFile(File1);
        bPrintOK &= ProcessUploadFile(File2);
        bPrintOK &= ProcessUploadFile(File3);
        bPrintOK &= ProcessUploadFile(File4);
        bPrintOK &= ProcessUploadFile(File5);
        wf("<p>Completed " + (bPrintOK ? "" : " with errors."));
        wf("<p>&gt;&gt;<b><a href='DPrint.aspx'>" + StringName(1723) + "</a></b>");	// Print
    }

    /// <summary>
    /// Returns true for an empty slot or a fully handled file, and false for any exception, whose
    /// message is shown in red.
    /// </summary>
    private bool ProcessUploadFile(HtmlInputFile file)
    {
        try
        {
            string sFilenameO = file.PostedFile.FileName;
            if (String.IsNullOrEmpty(sFilenameO)) return true;
            // Keeps only the part after the last \ or /, e.g. "C:\docs\a.pdf" gives "a.pdf"; with
            // no separator, -1 + 1 = 0 keeps the whole name.
            string sFilename = sFilenameO.Substring(sFilenameO.LastIndexOfAny(new char[] { '\\', '/' }) + 1); // remove path

            wf("<li><b>" + HttpUtility.HtmlEncode(sFilename) + "</b> ... ");

            //retrieve the file extension
            string sExtension = Path.GetExtension(sFilenameO).ToLower();
            if (bFilterFileType)
                if (sExtension != ".txt" && sExtension != ".prn" && sExtension != ".pdf" && sExtension != ".pjl")
                    throw (new Exception(StringName(3413)));
            string filePathName = Path.Combine(sFolderPath, sFilename);   // as DPrint.aspx lists the folder
            // Empty uploads are rejected before anything is written to disk.
            if (file.PostedFile.ContentLength == 0)
                throw (new Exception(StringName(3532)));
            file.PostedFile.SaveAs(filePathName);	// save the file on the server
            // When logging is on, a non-numeric iU_ID parses to 0, and a result of -1 from the
            // lookup turns the upload into an error after the file is already saved.
            if (PsvConfig.DPrintLogEnabled)
            {
                int iUID = 0;
                int.TryParse(iU_ID, out iUID);
                if (OBTAVEL.Common.Database.Tables.DPrintFile.GetFileIDFromDB(iUID, filePathName) == -1)
                    throw (new Exception("Database entry error"));
            }
            wfc(StringName(PSVCore.DDK.DPRINT_UPLOAD_OK), "green");

            //convert PDF to PRN
            if (bPDF2PRN && sExtension == ".pdf")
            {
                // Drops the 4 characters of ".pdf" and appends the options; "a.pdf" with duplex
                // and tray "2" gives "a-duplex-2.prn" in the same folder.
                string sPDF = sFilename.Substring(0, sFilename.Length - 4);
                if (bDuplex) sPDF += "-duplex";
                if (!String.IsNullOrEmpty(sTray)) sPDF += "-" + sTray;
                sPDF += ".prn";
                string sFolderPathOutputFile = Path.Combine(sFolderPath, sPDF);
                wf(" " + StringName(PSVCore.DDK.DPRINT_OPTION) + ": <b>" + HttpUtility.HtmlEncode(sPDF) + "</b> ");
                ph.AddOptionsHeader(sFilename, filePathName, sFolderPathOutputFile, bDuplex, sTray);
                wf(" " + StringName(PSVCore.DDK.DPRINT_OPTION_OK));
            }

            return true;
        }
        catch (Exception exc)
        {
            wfc("Error: " + exc.Message, "red");  
            return false;
        }
    }

}
