<%@ Page Language="C#" Inherits="OBTAVEL.Web.DevJobLogs" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="JobLogsDS" runat="server" />
<asp:ObjectDataSource ID="JobLogsSummaryByUserDS" runat="server" />
<asp:ObjectDataSource ID="JobLogsSummaryByPrinterDS" runat="server" />
<asp:Button ID="btnStatus" runat="server" OnClick="btnStatus_Click" />
<asp:Panel ID="pnlConfigure" runat="server" />
<asp:Label ID="labelGroupToMonitor" runat="server" />
<asp:DropDownList ID="selectGroupToMonitor" runat="server" />
<asp:Label ID="lblPrinter" runat="server" />
<asp:CheckBox ID="chkB6300JobLogs" runat="server" />
<asp:CheckBox ID="chkB6500JobLogs" runat="server" />
<asp:CheckBox ID="chkMB780JobLogs" runat="server" />
<asp:CheckBox ID="chk1145JobLogs" runat="server" />
<asp:CheckBox ID="chkCX4545JobLogs" runat="server" />
<asp:Label ID="lblJobLogsNotes" runat="server" />
<asp:Label ID="lblMaxThreads" runat="server" />
<asp:TextBox ID="txtMaxThreads" runat="server" />
<asp:Label ID="lblCost" runat="server" />
<asp:Label ID="lblPerPage" runat="server" />
<asp:TextBox ID="txtPerPage" runat="server" />
<asp:Label ID="lblPerSheet" runat="server" />
<asp:TextBox ID="txtPerSheet" runat="server" />
<asp:Button ID="Button1" runat="server" />
<asp:Label ID="lblSite" runat="server" />
<asp:DropDownList ID="rs_id" runat="server" OnSelectedIndexChanged="rs_id_SelectedIndexChanged" />
<asp:Label ID="lblPrinterDropDown" runat="server" />
<asp:DropDownList ID="cboPrinterList" runat="server" />
<asp:Label ID="lblUser" runat="server" />
<asp:DropDownList ID="cboUsers" runat="server" />
<asp:Label ID="lblView" runat="server" />
<asp:DropDownList ID="cboReportViews" runat="server" OnSelectedIndexChanged="cboReportViews_SelectedIndexChanged" />
<asp:Label ID="lblDate" runat="server" />
<asp:DropDownList ID="cboTimeRange" runat="server" OnSelectedIndexChanged="cboTimeRange_SelectedIndexChanged" />
<asp:Label ID="lblFromDate" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" />
<asp:Label ID="lblToDate" runat="server" />
<asp:TextBox ID="txtToDate" runat="server" />
<asp:Label ID="lblFormat" runat="server" />
<asp:RadioButton ID="optWeb" runat="server" />
<asp:RadioButton ID="optCSV" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" />
<asp:Label ID="lblMaxItems" runat="server" />
<asp:TextBox ID="txtMaxItems" runat="server" />
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:GridView ID="dgJobLogs" runat="server" OnDataBound="dgJobLogs_DataBound" OnPreRender="dgJobLogs_PreRender">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:GridView ID="dgJobLogsSummary" runat="server" OnDataBound="dgJobLogsSummary_DataBound" OnPreRender="dgJobLogsSummary_PreRender">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:GridView ID="dgJobLogsSummaryByPrinter" runat="server" OnDataBound="dgJobLogsSummaryByPrinter_DataBound">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Label ID="lblMsg" runat="server" />
</form>
