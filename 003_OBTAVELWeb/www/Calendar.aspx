<%@ Page Language="C#" Inherits="OBTAVEL.Web.Calendar" %>
<form id="Form1" runat="server">
<asp:PlaceHolder ID="PlaceHolder1" runat="server" />
<asp:PlaceHolder ID="PlaceHolder2" runat="server" />
</form>
