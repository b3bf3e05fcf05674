<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirPrinterUsers" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="PrinterDirUserDataSource" runat="server" />
<asp:ObjectDataSource ID="DirUserDataSource" runat="server" />
<asp:Label ID="DirPrinterLabel" runat="server" />
<asp:Label ID="DirPrinterDisplayLabel" runat="server" />
<asp:Label ID="StatusFilterLabel" runat="server" />
<asp:DropDownList ID="StatusFilterList" runat="server" />
<asp:GridView ID="PrinterDirUserGrid" runat="server" />
</form>
