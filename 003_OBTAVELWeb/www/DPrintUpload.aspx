<%@ Page Language="C#" Inherits="DPrintUpload" %>
<form id="Form1" runat="server">
<span id="divbody" runat="server"></span>
<span id="PDF2PRNdiv" runat="server"></span>
<input type="checkbox" id="PDF2PRN" runat="server" />
<input type="checkbox" id="PrintDuplex" runat="server" />
<select id="PrintTray" runat="server"></select>
<input type="file" id="File1" runat="server" />
<input type="file" id="File2" runat="server" />
<input type="file" id="File3" runat="server" />
<input type="file" id="File4" runat="server" />
<input type="file" id="File5" runat="server" />
<input type="submit" id="Upload" runat="server" OnServerClick="Upload_ServerClick" />
</form>
