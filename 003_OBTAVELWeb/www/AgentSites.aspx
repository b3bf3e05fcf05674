<%@ Page Language="C#" Inherits="OBTAVEL.Web.AgentSites" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsAgentSites" runat="server" />
<asp:Label ID="LblSite" runat="server" />
<asp:DropDownList ID="cboSites" runat="server" />
<asp:Label ID="lblSearch" runat="server" />
<asp:TextBox ID="txtSearch" runat="server" />
<asp:Label ID="SearchFields" runat="server" />
<asp:Label ID="lblActive" runat="server" />
<asp:Label ID="lblLessThan" runat="server" />
<asp:TextBox ID="txtDays" runat="server" />
<asp:Label ID="lblDays" runat="server" />
<asp:DropDownList ID="cboActivityFilter" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:Literal ID="lblStatusMsg" runat="server" />
<asp:GridView ID="dgAgentSites" runat="server" OnDataBound="dgAgentSites_DataBound">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Literal ID="lblSummary" runat="server" />
</form>
