<%@ Page Language="C#" Inherits="OBTAVEL.Web.AgentSites" %>
<%-- by hand (build/gen-markup.py keeps it): the data source AgentSitesDS.GetAgentSites with the page's filters,
     the grid's eight columns in the order of AgentSites.AssignHeaderTextToColumns (those without a field of
     GetAgentSites' table stay empty) --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsAgentSites" runat="server" TypeName="OBTAVEL.Web.AgentSitesDS" SelectMethod="GetAgentSites" EnableCaching="true" CacheKeyDependency="AgentSites">
<SelectParameters>
<asp:ControlParameter Name="strSearch" ControlID="txtSearch" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iDaysForActivityCriteria" ControlID="txtDays" PropertyName="Text" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="iActivityOptionSelected" ControlID="cboActivityFilter" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="iSite" ControlID="cboSites" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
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
<asp:GridView ID="dgAgentSites" runat="server" OnDataBound="dgAgentSites_DataBound" DataSourceID="dsAgentSites" AutoGenerateColumns="false">
<Columns>
<asp:BoundField DataField="ComputerName" />
<asp:BoundField DataField="LatestDataPosted" />
<asp:TemplateField />
<asp:TemplateField />
<asp:BoundField DataField="Days Since" />
<asp:BoundField DataField="Active" />
<asp:BoundField DataField="Version" />
<asp:TemplateField />
</Columns>
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Literal ID="lblSummary" runat="server" />
</form>
