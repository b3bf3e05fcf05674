<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirPrinterEdit" %>
<form id="form1" runat="server">
</form>
