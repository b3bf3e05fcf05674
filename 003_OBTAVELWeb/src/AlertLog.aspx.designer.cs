namespace OBTAVEL.Web
{
    public partial class AlertLog
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.ObjectDataSource dsAlertEvent;
        protected global::System.Web.UI.WebControls.Label lblPrinter;
        protected global::System.Web.UI.WebControls.DropDownList cboPrinterList;
        protected global::System.Web.UI.WebControls.Label lblAlertID;
        protected global::System.Web.UI.WebControls.DropDownList cboAlertList;
        protected global::System.Web.UI.WebControls.Label lblDate;
        protected global::System.Web.UI.WebControls.Label lblFromDate;
        protected global::System.Web.UI.WebControls.TextBox txtFromDate;
        protected global::System.Web.UI.WebControls.Label lblToDate;
        protected global::System.Web.UI.WebControls.TextBox txtToDate;
        protected global::System.Web.UI.WebControls.Button btn_Apply;
        protected global::System.Web.UI.WebControls.Label lblActiveAlerts;
        protected global::System.Web.UI.WebControls.CheckBox chkShowActiveAlerts;
        protected global::System.Web.UI.WebControls.CheckBox chkShowClearedAlerts;
        protected global::System.Web.UI.WebControls.CheckBox chkShowDeletedAlerts;
        protected global::System.Web.UI.WebControls.CheckBox chkShowUpdateTime;
        protected global::System.Web.UI.WebControls.CheckBox chkWorkingHours;
        protected global::System.Web.UI.WebControls.Literal lnkWorkingHours;
        protected global::System.Web.UI.WebControls.CheckBox chkWorkingTime;
        protected global::System.Web.UI.WebControls.Label lblPageSize;
        protected global::System.Web.UI.WebControls.DropDownList cboPageSize;
        protected global::System.Web.UI.WebControls.Literal lblStatusMsg;
        protected global::System.Web.UI.WebControls.Literal lblCurrentPageHeader;
        protected global::System.Web.UI.WebControls.Button btnDeleteAlerts;
        protected global::System.Web.UI.WebControls.Button btnSelectAll;
        protected global::System.Web.UI.WebControls.GridView dgAlertEvent;
        protected global::System.Web.UI.WebControls.Literal lblCurrentPageFooter;
        protected global::System.Web.UI.WebControls.Literal lblSummary;
    }
}
