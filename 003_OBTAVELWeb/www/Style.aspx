<%@ Page Language="C#" Inherits="OBTAVEL.Web.Style" %>
<form id="form1" runat="server">
<asp:RadioButton ID="RadioButton1" runat="server" />
<asp:RadioButton ID="RadioButton2" runat="server" />
<asp:Button ID="Button1" runat="server" OnClick="Button1_Click" />
</form>
