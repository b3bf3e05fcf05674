<%@ Page Language="C#" Inherits="OBTAVEL.Web.AccountingSync" %>
<form id="form1" runat="server">
<asp:Label ID="Label1" runat="server" />
<asp:TextBox ID="SyncTimeTextBox" runat="server" />
<asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="SyncTimeTextBox" ValidationExpression="([01]?\d|2[0-3]):[0-5]?\d" ErrorMessage="HH:MM" />
<asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="SyncTimeTextBox" />
<asp:Label ID="Label2" runat="server" />
<asp:Label ID="Label15" runat="server" />
<asp:TextBox ID="txtDataSyncInterval" runat="server" />
<asp:Label ID="lblHours" runat="server" />
<asp:Panel ID="pnlADSync" runat="server" />
<asp:CheckBox ID="chkSyncAD" runat="server" />
<asp:Literal ID="lblSyncAD" runat="server" />
<asp:Label ID="Label3" runat="server" />
<asp:Label ID="Label4" runat="server" />
<asp:Label ID="Label5" runat="server" />
<asp:Label ID="Label6" runat="server" />
<asp:Label ID="Label7" runat="server" />
<asp:Label ID="Label8" runat="server" />
<asp:Label ID="Label11" runat="server" />
<asp:Label ID="Label12" runat="server" />
<asp:Label ID="Label13" runat="server" />
<asp:Label ID="Label14" runat="server" />
<asp:Label ID="Label19" runat="server" />
<asp:TextBox ID="CustomPropertyFieldTextBox" runat="server" />
<asp:RegularExpressionValidator ID="RegularExpressionValidator2" runat="server" ControlToValidate="CustomPropertyFieldTextBox" ValidationExpression="[A-Za-z][A-Za-z0-9-]*" ErrorMessage="A-Z, 0-9, -" />
<asp:Label ID="Label20" runat="server" />
<asp:Label ID="Label21" runat="server" />
<asp:CheckBox ID="ValidateCustomPropertyFieldCheckBox" runat="server" />
<asp:Label ID="Label22" runat="server" />
<asp:Label ID="Label23" runat="server" />
<asp:CheckBox ID="OverrideManuallyEditedUsersCheckBox" runat="server" />
<asp:Label ID="Label24" runat="server" />
<asp:Label ID="StatusLabel" runat="server" />
<asp:HyperLink ID="DirUsersHyperLink" runat="server" />
<asp:HyperLink ID="ScheduleLogsHyperLink" runat="server" />
<asp:LinkButton ID="TestADButton" runat="server" OnClick="TestADButton_Click" />
<asp:LinkButton ID="SyncADButton" runat="server" OnClick="SyncADButton_Click" />
<asp:LinkButton ID="SyncADAndDevicesButton" runat="server" OnClick="SyncADAndDevicesButton_Click" />
<asp:Panel ID="SyncDevicesPanel" runat="server" />
<asp:CheckBox ID="chkSyncDevices" runat="server" />
<asp:Literal ID="lblSyncDevices" runat="server" />
<asp:HyperLink ID="lnkManagedDevices" runat="server" />
<asp:Panel ID="ReceiveDataPanel" runat="server" />
<asp:Label ID="lblAcceptRemoteSiteData" runat="server" />
<asp:CheckBox ID="chkAcceptRemoteSite" runat="server" />
<asp:Literal ID="Literal1" runat="server" />
<asp:Label ID="lblSiteName" runat="server" />
<asp:TextBox ID="txtSiteName" runat="server" />
<asp:Label ID="Label10" runat="server" />
<asp:Label ID="ForwardToUrlLabel" runat="server" />
<asp:TextBox ID="ForwardToUrl" runat="server" />
<asp:Button ID="btnTest" runat="server" OnClick="btnTest_Click" />
<asp:Label ID="lblProxy" runat="server" />
<asp:Label ID="lblProxyConfig" runat="server" />
<asp:Label ID="lblProxyDesc" runat="server" />
<asp:Label ID="lblIncludeStatus" runat="server" />
<asp:CheckBox ID="chkIncludeStatus" runat="server" />
<asp:Label ID="lblIncludeAddresses" runat="server" />
<asp:CheckBox ID="chkIncludeAddresses" runat="server" />
<asp:Label ID="lblClearSavepoint" runat="server" />
<asp:CheckBox ID="chkClear" runat="server" />
<asp:Button ID="btnSendData" runat="server" OnClick="btnSendData_Click" />
<asp:HyperLink ID="lnkScheduleLogs" runat="server" />
<asp:Label ID="lblStatus" runat="server" />
<asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
</form>
