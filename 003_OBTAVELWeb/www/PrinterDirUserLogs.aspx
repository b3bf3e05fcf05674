<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterDirUserLogs" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="UserLogsDataSource" runat="server" />
<asp:Label ID="DirUserLabel" runat="server" />
<asp:Label ID="DirUserDisplayLabel" runat="server" />
<asp:Label ID="PrinterLabel" runat="server" />
<asp:Label ID="PrinterDisplayLabel" runat="server" />
<asp:GridView ID="UserLogsGrid" runat="server" />
</form>
