<%@ Page Language="C#" Inherits="OBTAVEL.Web.DevJobLogs" %>
<%-- by hand (build/gen-markup.py keeps it): the three grids with their data sources (JobLogsDS:
     the list, the totals by user, by printer) and the columns whose places the code counts on
     (the site first, the cost 13th in the list and 9th in the totals); the settings' button runs
     SaveButton_Click --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="JobLogsDS" runat="server" TypeName="OBTAVEL.Web.JobLogsDS" SelectMethod="GetJobLogs" EnableCaching="true" CacheKeyDependency="JobLogsDSKey">
<SelectParameters>
<asp:ControlParameter Name="iP_ID" ControlID="cboPrinterList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strdtFrom" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strdtTo" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iJobLogUserID" ControlID="cboUsers" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strMaxItems" ControlID="txtMaxItems" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strCostPerPage" ControlID="txtPerPage" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strCostPerSheet" ControlID="txtPerSheet" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iRS_ID" ControlID="rs_id" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:ObjectDataSource ID="JobLogsSummaryByUserDS" runat="server" TypeName="OBTAVEL.Web.JobLogsDS" SelectMethod="GetJobLogsSummaryByUser" EnableCaching="true" CacheKeyDependency="JobLogsSummaryByUserDSKey">
<SelectParameters>
<asp:ControlParameter Name="iP_ID" ControlID="cboPrinterList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strdtFrom" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strdtTo" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iJobLogUserID" ControlID="cboUsers" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strCostPerPage" ControlID="txtPerPage" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strCostPerSheet" ControlID="txtPerSheet" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iRS_ID" ControlID="rs_id" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:ObjectDataSource ID="JobLogsSummaryByPrinterDS" runat="server" TypeName="OBTAVEL.Web.JobLogsDS" SelectMethod="GetJobLogsSummaryByPrinter" EnableCaching="true" CacheKeyDependency="JobLogsSummaryByPrinterDSKey">
<SelectParameters>
<asp:ControlParameter Name="iP_ID" ControlID="cboPrinterList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strdtFrom" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strdtTo" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iJobLogUserID" ControlID="cboUsers" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strCostPerPage" ControlID="txtPerPage" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strCostPerSheet" ControlID="txtPerSheet" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iRS_ID" ControlID="rs_id" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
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
<asp:Button ID="Button1" runat="server" Text="Save" OnClick="SaveButton_Click" />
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
<asp:GridView ID="dgJobLogs" runat="server" OnDataBound="dgJobLogs_DataBound" OnPreRender="dgJobLogs_PreRender" DataSourceID="JobLogsDS" AutoGenerateColumns="false" AllowPaging="true" ShowFooter="true">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
<Columns>
<asp:BoundField DataField="Name" HeaderText="Site" />
<asp:BoundField DataField="Address" HeaderText="Address" />
<asp:BoundField DataField="Model" HeaderText="Model" />
<asp:BoundField DataField="Username" HeaderText="User" />
<asp:BoundField DataField="JobName" HeaderText="Job" />
<asp:BoundField DataField="Sheets" HeaderText="Sheets" />
<asp:BoundField DataField="Pages" HeaderText="Pages" />
<asp:BoundField DataField="Simplex" HeaderText="Simplex" />
<asp:BoundField DataField="Duplex" HeaderText="Duplex" />
<asp:BoundField DataField="Color" HeaderText="Color" />
<asp:BoundField DataField="Mono" HeaderText="Mono" />
<asp:BoundField DataField="Retrieved" HeaderText="Retrieved" />
<asp:BoundField DataField="Cost" HeaderText="Cost" />
</Columns>
</asp:GridView>
<asp:GridView ID="dgJobLogsSummary" runat="server" OnDataBound="dgJobLogsSummary_DataBound" OnPreRender="dgJobLogsSummary_PreRender" DataSourceID="JobLogsSummaryByUserDS" AutoGenerateColumns="false" AllowPaging="true" ShowFooter="true">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
<Columns>
<asp:BoundField DataField="Name" HeaderText="Site" />
<asp:BoundField DataField="Username" HeaderText="User" />
<asp:BoundField DataField="Pages" HeaderText="Pages" />
<asp:BoundField DataField="Sheets" HeaderText="Sheets" />
<asp:BoundField DataField="Simplex" HeaderText="Simplex" />
<asp:BoundField DataField="Duplex" HeaderText="Duplex" />
<asp:BoundField DataField="Color" HeaderText="Color" />
<asp:BoundField DataField="Mono" HeaderText="Mono" />
<asp:BoundField DataField="Cost" HeaderText="Cost" />
</Columns>
</asp:GridView>
<asp:GridView ID="dgJobLogsSummaryByPrinter" runat="server" OnDataBound="dgJobLogsSummaryByPrinter_DataBound" DataSourceID="JobLogsSummaryByPrinterDS" AutoGenerateColumns="false" AllowPaging="true" ShowFooter="true">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
<Columns>
<asp:BoundField DataField="Site Name" HeaderText="Site" />
<asp:BoundField DataField="Address" HeaderText="Address" />
<asp:BoundField DataField="Pages" HeaderText="Pages" />
<asp:BoundField DataField="Sheets" HeaderText="Sheets" />
<asp:BoundField DataField="Simplex" HeaderText="Simplex" />
<asp:BoundField DataField="Duplex" HeaderText="Duplex" />
<asp:BoundField DataField="Color" HeaderText="Color" />
<asp:BoundField DataField="Mono" HeaderText="Mono" />
<asp:BoundField DataField="Cost" HeaderText="Cost" />
</Columns>
</asp:GridView>
<asp:Label ID="lblMsg" runat="server" />
</form>
