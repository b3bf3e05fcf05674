<%@ Page Language="C#" Inherits="OBTAVEL.Web.ImagePipe1" %>
<form id="ImagePipe" runat="server">
</form>
