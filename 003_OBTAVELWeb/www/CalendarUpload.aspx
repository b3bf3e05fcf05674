<%@ Page Language="C#" Inherits="OBTAVEL.Web.CalendarUpload" %>
<form id="Form1" runat="server">
<input type="file" id="File1" runat="server" />
<input type="button" id="Button1" runat="server" OnServerClick="Button1_ServerClick" />
</form>
