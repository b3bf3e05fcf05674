<%@ Page Language="C#" Inherits="OBTAVEL.Web.TestHeader" %>
<form id="Form1" runat="server">
</form>
