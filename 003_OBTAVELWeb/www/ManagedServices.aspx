<%@ Page Language="C#" Inherits="OBTAVEL.Web.ManagedServices" %>
<form id="Form1" runat="server">
</form>
