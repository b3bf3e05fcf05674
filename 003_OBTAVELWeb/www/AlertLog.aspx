<%@ Page Language="C#" Inherits="OBTAVEL.Web.AlertLog" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsAlertEvent" runat="server" />
<asp:Label ID="lblPrinter" runat="server" />
<asp:DropDownList ID="cboPrinterList" runat="server" />
<asp:Label ID="lblAlertID" runat="server" />
<asp:DropDownList ID="cboAlertList" runat="server" />
<asp:Label ID="lblDate" runat="server" />
<asp:Label ID="lblFromDate" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" OnTextChanged="txtFromDate_TextChanged" />
<asp:Label ID="lblToDate" runat="server" />
<asp:TextBox ID="txtToDate" runat="server" OnTextChanged="txtToDate_TextChanged" />
<asp:Button ID="btn_Apply" runat="server" />
<asp:Label ID="lblActiveAlerts" runat="server" />
<asp:CheckBox ID="chkShowActiveAlerts" runat="server" />
<asp:CheckBox ID="chkShowClearedAlerts" runat="server" />
<asp:CheckBox ID="chkShowDeletedAlerts" runat="server" />
<asp:CheckBox ID="chkShowUpdateTime" runat="server" />
<asp:CheckBox ID="chkWorkingHours" runat="server" />
<asp:Literal ID="lnkWorkingHours" runat="server" />
<asp:CheckBox ID="chkWorkingTime" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Literal ID="lblStatusMsg" runat="server" />
<asp:Literal ID="lblCurrentPageHeader" runat="server" />
<asp:Button ID="btnDeleteAlerts" runat="server" OnClick="btnDeleteAlerts_Click" />
<asp:Button ID="btnSelectAll" runat="server" OnClick="btnSelectAll_Click" />
<asp:GridView ID="dgAlertEvent" runat="server" />
<asp:Literal ID="lblCurrentPageFooter" runat="server" />
<asp:Literal ID="lblSummary" runat="server" />
</form>
