<%@ Page Language="C#" Inherits="OBTAVEL.Web.FilePrint" %>
<form id="Form1" runat="server">
<input type="file" id="File1" runat="server" />
<input type="submit" id="Upload" runat="server" OnServerClick="Upload_ServerClick" />
</form>
