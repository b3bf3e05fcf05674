<%@ Page Language="C#" Inherits="OBTAVEL.Web.UploadForm" %>
<form id="Form1" runat="server">
<input type="file" id="MyFile" runat="server" />
<input type="submit" id="Upload" runat="server" OnServerClick="Upload_ServerClick" />
<span id="divbody" runat="server"></span>
</form>
