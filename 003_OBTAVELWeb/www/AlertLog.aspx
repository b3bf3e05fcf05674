<%@ Page Language="C#" Inherits="OBTAVEL.Web.AlertLog" %>
<%-- by hand (build/gen-markup.py keeps it): the grid's columns in the order of AlertLog.DataGridColumnIndices,
     the data source AlertEventLogDS.GetAlertEventLogDS with the page's filters, the row selector cbAlertSelector --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsAlertEvent" runat="server" TypeName="OBTAVEL.Web.AlertEventLogDS" SelectMethod="GetAlertEventLogDS" EnableCaching="true" CacheKeyDependency="AlertLogEvents">
<SelectParameters>
<asp:ControlParameter Name="iA_ID" ControlID="cboAlertList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="bShowActiveAlerts" ControlID="chkShowActiveAlerts" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="strdtFromTime" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strdtToTime" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iP_ID" ControlID="cboPrinterList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="bShowClearedAlerts" ControlID="chkShowClearedAlerts" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowDeletedAlerts" ControlID="chkShowDeletedAlerts" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowUpdateTime" ControlID="chkShowUpdateTime" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowWorkingHours" ControlID="chkWorkingHours" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowWorkingTime" ControlID="chkWorkingTime" PropertyName="Checked" Type="Boolean" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:Label ID="lblPrinter" runat="server" />
<asp:DropDownList ID="cboPrinterList" runat="server" />
<asp:Label ID="lblAlertID" runat="server" />
<asp:DropDownList ID="cboAlertList" runat="server" />
<asp:Label ID="lblDate" runat="server" />
<asp:Label ID="lblFromDate" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" OnTextChanged="txtFromDate_TextChanged" />
<asp:Label ID="lblToDate" runat="server" />
<asp:TextBox ID="txtToDate" runat="server" OnTextChanged="txtToDate_TextChanged" />
<asp:Button ID="btn_Apply" runat="server" />
<asp:Label ID="lblActiveAlerts" runat="server" />
<asp:CheckBox ID="chkShowActiveAlerts" runat="server" />
<asp:CheckBox ID="chkShowClearedAlerts" runat="server" />
<asp:CheckBox ID="chkShowDeletedAlerts" runat="server" />
<asp:CheckBox ID="chkShowUpdateTime" runat="server" />
<asp:CheckBox ID="chkWorkingHours" runat="server" />
<asp:Literal ID="lnkWorkingHours" runat="server" />
<asp:CheckBox ID="chkWorkingTime" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Literal ID="lblStatusMsg" runat="server" />
<asp:Literal ID="lblCurrentPageHeader" runat="server" />
<asp:Button ID="btnDeleteAlerts" runat="server" OnClick="btnDeleteAlerts_Click" />
<asp:Button ID="btnSelectAll" runat="server" OnClick="btnSelectAll_Click" />
<asp:GridView ID="dgAlertEvent" runat="server" DataSourceID="dsAlertEvent" AutoGenerateColumns="false" AllowPaging="true">
<Columns>
<asp:BoundField DataField="ID" />
<asp:BoundField DataField="A_ID" />
<asp:BoundField DataField="IP Address" />
<asp:BoundField DataField="Model" />
<asp:BoundField DataField="Detected" />
<asp:BoundField DataField="Updated" />
<asp:BoundField DataField="Event Type" />
<asp:BoundField DataField="Value" />
<asp:BoundField DataField="AStatus" />
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="cbAlertSelector" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="PageCount" />
<asp:BoundField DataField="Update Time" />
<asp:BoundField DataField="Working Hours" />
<asp:BoundField DataField="Working Time" />
<asp:BoundField DataField="PrinterStatus" />
</Columns>
</asp:GridView>
<asp:Literal ID="lblCurrentPageFooter" runat="server" />
<asp:Literal ID="lblSummary" runat="server" />
</form>
