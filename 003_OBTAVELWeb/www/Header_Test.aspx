<%@ Page Language="C#" Inherits="OBTAVEL.Web.Header_Test" %>
<form id="Form1" runat="server">
<asp:TextBox ID="TextBox1" runat="server" />
<asp:Button ID="Button1" runat="server" OnClick="Button1_Click" />
<asp:Label ID="Label1" runat="server" />
</form>
