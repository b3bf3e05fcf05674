<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrintQueue" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsPrintQueue" runat="server" />
<asp:Label ID="lblSite" runat="server" />
<asp:DropDownList ID="cboSites" runat="server" OnSelectedIndexChanged="cboSites_SelectedIndexChanged" />
<asp:Label ID="lblAgentSiteID" runat="server" />
<asp:DropDownList ID="cboAgentSite" runat="server" />
<asp:Label ID="lblStatus" runat="server" />
<asp:CheckBox ID="chkActiveOnly" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Literal ID="lblStatusMsg" runat="server" />
<asp:GridView ID="dgPrintQueue" runat="server" OnDataBound="dgPrintQueue_DataBound">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Literal ID="lblSummary" runat="server" />
</form>
