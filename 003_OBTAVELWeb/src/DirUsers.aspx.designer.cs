namespace OBTAVEL.Web
{
    public partial class DirUsers
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form;
        protected global::System.Web.UI.WebControls.ObjectDataSource dsDirUsers;
        protected global::System.Web.UI.WebControls.Label lblSite;
        protected global::System.Web.UI.WebControls.DropDownList cboSites;
        protected global::System.Web.UI.WebControls.TextBox SearchTextBox;
        protected global::System.Web.UI.WebControls.Label StatusFilterLabel;
        protected global::System.Web.UI.WebControls.DropDownList StatusFilterComboBox;
        protected global::System.Web.UI.WebControls.Label lblActive;
        protected global::System.Web.UI.WebControls.CheckBox RecentActivityFilterCheckBox;
        protected global::System.Web.UI.WebControls.TextBox RecentActivityDaysTextBox;
        protected global::System.Web.UI.WebControls.CheckBox ShowMemberOfCheckBox;
        protected global::System.Web.UI.WebControls.CheckBox ShowEmailCheckBox;
        protected global::System.Web.UI.WebControls.CheckBox ShowQuotaCheckBox;
        protected global::System.Web.UI.WebControls.Label lblPageSize;
        protected global::System.Web.UI.WebControls.DropDownList cboPageSize;
        protected global::System.Web.UI.WebControls.Button btn_Apply;
        protected global::System.Web.UI.WebControls.GridView dgDirUsers;
        protected global::System.Web.UI.WebControls.Button AddUserButton;
    }
}
