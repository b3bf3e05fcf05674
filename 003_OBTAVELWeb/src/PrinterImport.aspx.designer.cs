namespace OBTAVEL.Web
{
    public partial class PrinterImport
    {
        protected global::System.Web.UI.WebControls.Panel pnlTable;
        protected global::System.Web.UI.HtmlControls.HtmlForm frmPrinterImport;
        protected global::System.Web.UI.WebControls.Label lblAttributes;
        protected global::System.Web.UI.WebControls.Label lblAttrExplanation;
        protected global::System.Web.UI.WebControls.Label lblFilePath;
        protected global::System.Web.UI.WebControls.Label lblActive;
        protected global::System.Web.UI.WebControls.Label lblActiveExpl;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.Label lblNote;
        protected global::System.Web.UI.WebControls.Label lblDesc;
        protected global::System.Web.UI.WebControls.RadioButton RadInteractive;
        protected global::System.Web.UI.WebControls.RadioButton RadScheduled;
        protected global::System.Web.UI.WebControls.Label lblFilePath1;
        protected global::System.Web.UI.HtmlControls.HtmlInputText txtFilePath;
        protected global::System.Web.UI.HtmlControls.HtmlInputFile MyFile;
        protected global::System.Web.UI.WebControls.Label lblExplanation;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.DropDownList group;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.DropDownList cboDelimiter;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.DropDownList format;
        protected global::System.Web.UI.WebControls.CheckBox chkSkipKnownAddresses;
        protected global::System.Web.UI.WebControls.Label labelSkipKnownAddresses;
        protected global::System.Web.UI.WebControls.CheckBox chkPrinterInOnlyOneGroup;
        protected global::System.Web.UI.WebControls.Label label8;
        protected global::System.Web.UI.WebControls.CheckBox chkConfigurePrintDevices;
        protected global::System.Web.UI.WebControls.Label labelConfigurePrintDevices;
        protected global::System.Web.UI.HtmlControls.HtmlInputSubmit btnPreview;
        protected global::System.Web.UI.HtmlControls.HtmlInputSubmit btnUpload;
        protected global::System.Web.UI.WebControls.LinkButton lnkScheduleDiscovery;
        protected global::System.Web.UI.WebControls.Literal LiteralTable;
    }
}
