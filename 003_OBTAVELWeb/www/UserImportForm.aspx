<%@ Page Language="C#" Inherits="OBTAVEL.Web.UserImportForm" %>
<form id="Form1" runat="server">
<span id="divbody" runat="server"></span>
<asp:Label ID="Label1" runat="server" />
<input type="file" id="MyFile" runat="server" />
<input type="submit" id="Upload" runat="server" OnServerClick="Upload_ServerClick" />
</form>
