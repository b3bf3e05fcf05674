<%@ Page Language="C#" Inherits="OBTAVEL.Web.AccessDenied" %>
<form id="form1" runat="server">
</form>
