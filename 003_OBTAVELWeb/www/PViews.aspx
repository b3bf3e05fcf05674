<%@ Page Language="C#" Inherits="OBTAVEL.Web.PViews" %>
<form id="pgform" runat="server">
<asp:Literal ID="lnkPrinter" runat="server" />
<asp:Literal ID="literalEdit" runat="server" />
<select id="selTemplate" runat="server"></select>
<asp:Button ID="btnLoadTemplate" runat="server" />
<asp:Label ID="lblAllProperties" runat="server" />
<select id="AllPro" runat="server"></select>
<input type="button" id="btnAdd" runat="server" />
<input type="button" id="btnRemove" runat="server" />
<asp:Label ID="lblSelectedProperties" runat="server" />
<select id="SelPro" runat="server"></select>
<input type="button" id="btnUp" runat="server" />
<input type="button" id="btnDown" runat="server" />
<input type="button" id="btnSave" runat="server" />
</form>
