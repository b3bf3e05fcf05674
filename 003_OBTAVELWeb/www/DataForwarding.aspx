<%@ Page Language="C#" Inherits="OBTAVEL.Web.DataForwarding" %>
<form id="form1" runat="server">
<asp:Label ID="lblAcceptRemoteSiteData" runat="server" />
<asp:CheckBox ID="chkAcceptRemoteSite" runat="server" />
<asp:Label ID="lblSiteName" runat="server" />
<asp:TextBox ID="txtSiteName" runat="server" />
<asp:Label ID="ForwardToUrlLabel" runat="server" />
<asp:TextBox ID="ForwardToUrl" runat="server" />
<asp:Button ID="btnTest" runat="server" OnClick="btnTest_Click" />
<asp:Label ID="Label1" runat="server" />
<asp:TextBox ID="txtScheduleTime" runat="server" />
<asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="txtScheduleTime" />
<asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="txtScheduleTime" />
<asp:Label ID="Label2" runat="server" />
<asp:Button ID="SaveButton" runat="server" OnClick="SaveButton_Click" />
<asp:Button ID="btnSendData" runat="server" OnClick="btnSendData_Click" />
<asp:HyperLink ID="lnkScheduleLogs" runat="server" />
<asp:Label ID="lblStatus" runat="server" />
</form>
