<%@ Page Language="C#" Inherits="OBTAVEL.Web.JobLog" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsJobLog" runat="server" />
<asp:Label ID="lblSite" runat="server" />
<asp:DropDownList ID="cboSites" runat="server" OnSelectedIndexChanged="cboSites_SelectedIndexChanged" />
<asp:Label ID="lblAgentSiteID" runat="server" />
<asp:DropDownList ID="cboAgentSite" runat="server" />
<asp:Label ID="lblDate" runat="server" />
<asp:Label ID="lblFromDate" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" />
<asp:Label ID="lblToDate" runat="server" />
<asp:TextBox ID="txtToDate" runat="server" />
<asp:Label ID="lblSearch" runat="server" />
<asp:TextBox ID="txtSearch" runat="server" />
<asp:Label ID="SearchFields" runat="server" />
<asp:Label ID="lblShow" runat="server" />
<asp:CheckBox ID="chkShowColor" runat="server" />
<asp:CheckBox ID="chkShowMono" runat="server" />
<asp:CheckBox ID="chkShowOthers" runat="server" />
<asp:CheckBox ID="chkShowOtherPort" runat="server" />
<asp:LinkButton ID="lblPrinterConfiguration" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:Literal ID="lblStatusMsg" runat="server" />
<asp:GridView ID="dgJobLog" runat="server" OnDataBound="dgJobLog_DataBound">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Literal ID="lblSummary" runat="server" />
</form>
