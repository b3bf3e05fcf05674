<%@ Page Language="C#" Inherits="OBTAVEL.Web.EmailConfig" %>
<form id="frmEmailConfig" runat="server">
<asp:Panel ID="pnlTable" runat="server" />
<asp:Label ID="Label1" runat="server" />
<asp:TextBox ID="txtMailServer" runat="server" />
<asp:Label ID="Label5" runat="server" />
<asp:Label ID="Label2" runat="server" />
<asp:TextBox ID="txtEmail" runat="server" />
<asp:Label ID="Label6" runat="server" />
<asp:Label ID="Label3" runat="server" />
<asp:TextBox ID="txtFrom" runat="server" />
<asp:Label ID="Label7" runat="server" />
<asp:Label ID="LabelMailMethod" runat="server" />
<asp:DropDownList ID="cboMailMethod" runat="server" />
<asp:Label ID="Label13" runat="server" />
<asp:Label ID="lblUsername1" runat="server" />
<asp:TextBox ID="txtUserName" runat="server" />
<asp:Label ID="lblUsername2" runat="server" />
<asp:Label ID="lblPassword1" runat="server" />
<asp:TextBox ID="txtPassword" runat="server" />
<asp:Label ID="lblPassword2" runat="server" />
<asp:Label ID="lblPort1" runat="server" />
<asp:TextBox ID="txtPort" runat="server" />
<asp:Label ID="lblPort2" runat="server" />
<asp:Label ID="lblSSL1" runat="server" />
<asp:CheckBox ID="chkSSL" runat="server" />
<asp:Label ID="lblSSL2" runat="server" />
<asp:Label ID="Label4" runat="server" />
<asp:TextBox ID="txtSubject" runat="server" />
<asp:Label ID="Label8" runat="server" />
<asp:Label ID="Label10" runat="server" />
<asp:TextBox ID="txtRetry" runat="server" />
<asp:Label ID="Label11" runat="server" />
<asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
<asp:Button ID="btnSendEmail" runat="server" OnClick="btnSendEmail_Click" />
<asp:TextBox ID="lblHidden1" runat="server" />
<asp:Label ID="Label9" runat="server" />
</form>
