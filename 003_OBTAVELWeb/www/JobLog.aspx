<%@ Page Language="C#" Inherits="OBTAVEL.Web.JobLog" %>
<%-- by hand (build/gen-markup.py keeps it): the data source JobLogDS.GetJobLogDS with the page's filters (the page
     adds strPrintQueues itself), the grid's columns in the order of JobLog.AssignHeaderTextToColumns --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsJobLog" runat="server" TypeName="OBTAVEL.Web.JobLogDS" SelectMethod="GetJobLogDS" EnableCaching="true" CacheKeyDependency="JobLog">
<SelectParameters>
<asp:ControlParameter Name="strFromTime" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strToTime" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iAgentSite" ControlID="cboAgentSite" PropertyName="SelectedValue" Type="Int32" DefaultValue="-1" />
<asp:ControlParameter Name="strSearch" ControlID="txtSearch" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="bShowColor" ControlID="chkShowColor" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowMono" ControlID="chkShowMono" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowOtherDriver" ControlID="chkShowOthers" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowOtherPorts" ControlID="chkShowOtherPort" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="iRS_ID" ControlID="cboSites" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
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
<asp:GridView ID="dgJobLog" runat="server" OnDataBound="dgJobLog_DataBound" DataSourceID="dsJobLog" AutoGenerateColumns="false">
<Columns>
<asp:BoundField DataField="ComputerName" />
<asp:BoundField DataField="DateTime" />
<asp:BoundField DataField="UserName" />
<asp:BoundField DataField="Num" />
<asp:BoundField DataField="Document" />
<asp:BoundField DataField="Owner" />
<asp:BoundField DataField="Name" />
<asp:BoundField DataField="IP_Address" />
<asp:BoundField DataField="Printer_Driver" />
<asp:BoundField DataField="Port" />
<asp:BoundField DataField="Size" />
<asp:BoundField DataField="Pages" />
</Columns>
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Literal ID="lblSummary" runat="server" />
</form>
