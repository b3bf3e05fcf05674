namespace OBTAVEL.Web
{
    public partial class DPrintLog
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.ObjectDataSource dsDPrintFileLog;
        protected global::System.Web.UI.WebControls.Label lblPrinter;
        protected global::System.Web.UI.WebControls.DropDownList cboPrinterList;
        protected global::System.Web.UI.WebControls.Label lblFileNemes;
        protected global::System.Web.UI.WebControls.DropDownList cboFileList;
        protected global::System.Web.UI.WebControls.Label lblDate;
        protected global::System.Web.UI.WebControls.Label lblFromDate;
        protected global::System.Web.UI.WebControls.TextBox txtFromDate;
        protected global::System.Web.UI.WebControls.Label lblToDate;
        protected global::System.Web.UI.WebControls.TextBox txtToDate;
        protected global::System.Web.UI.WebControls.Button btn_Apply;
        protected global::System.Web.UI.WebControls.Label lblStatus;
        protected global::System.Web.UI.WebControls.CheckBox chkSuccess;
        protected global::System.Web.UI.WebControls.CheckBox chkFailure;
        protected global::System.Web.UI.WebControls.CheckBox chkDisplayDeletedFileLogs;
        protected global::System.Web.UI.WebControls.Label lblPageSize;
        protected global::System.Web.UI.WebControls.DropDownList cboPageSize;
        protected global::System.Web.UI.WebControls.GridView dgDPrintFileLog;
        protected global::System.Web.UI.WebControls.Label lblStatusMsg;
    }
}
