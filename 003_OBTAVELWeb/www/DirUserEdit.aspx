<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirUserEdit" %>
<%-- by hand (build/gen-markup.py keeps it): the user's printers (PrinterDirUser.LoadPrinters, DataKeys the
     printer ID, the Remove command with the row index) and the printers to add (PrinterDevice.Load);
     the PIN's validator takes digits (the code saves the PIN as a number, ParseIntStr) --%>
<script runat="server">
// Mono's data source passes the status text as it stands (a PrinterDirUserStatus? is asked for)
void UserPrinterDataSource_Selecting(object sender, ObjectDataSourceSelectingEventArgs e)
{
    e.InputParameters["statusFilter"] = (OBTAVEL.Common.Accounting.PrinterDirUserStatus?)OBTAVEL.Common.Accounting.PrinterDirUserStatus.Active;
}
</script>
<form id="form1" runat="server">
<asp:HiddenField ID="UserID" runat="server" />
<asp:ObjectDataSource ID="UserPrinterDataSource" runat="server" TypeName="OBTAVEL.Common.Accounting.PrinterDirUser" SelectMethod="LoadPrinters" OnSelecting="UserPrinterDataSource_Selecting">
<SelectParameters>
<asp:ControlParameter Name="dirUserId" ControlID="UserID" PropertyName="Value" Type="Int32" DefaultValue="0" />
<asp:Parameter Name="statusFilter" DefaultValue="Active" />
<asp:Parameter Name="managedOnly" Type="Boolean" DefaultValue="false" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:ObjectDataSource ID="PrinterDataSource" runat="server" TypeName="OBTAVEL.Common.PrinterDevice" SelectMethod="Load">
<SelectParameters>
<asp:Parameter Name="managedOnly" Type="Boolean" DefaultValue="false" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:Button ID="DirUsersButton" runat="server" OnClick="DirUsersButton_Click" />
<asp:Button ID="WindowsJobLogsButton" runat="server" OnClick="WindowsJobLogsButton_Click" />
<asp:Button ID="DeviceJobLogsButton" runat="server" OnClick="DeviceJobLogsButton_Click" />
<asp:Label ID="StatusLabel" runat="server" />
<asp:Label ID="SiteID" runat="server" />
<asp:TextBox ID="txtSiteID" runat="server" />
<asp:Label ID="lblSiteIDDescr" runat="server" />
<asp:Label ID="UserNameLabel" runat="server" />
<asp:TextBox ID="UserNameTextBox" runat="server" />
<asp:RequiredFieldValidator ID="UserNameRequiredFieldValidator" runat="server" ControlToValidate="UserNameTextBox" />
<asp:Label ID="UserDescriptionLabel" runat="server" />
<asp:Label ID="NTDomainNameLabel" runat="server" />
<asp:TextBox ID="NTDomainNameTextBox" runat="server" />
<asp:Label ID="NTDomainDescriptionLabel" runat="server" />
<asp:Label ID="FQDomainNameLabel" runat="server" />
<asp:TextBox ID="FQDomainNameTextBox" runat="server" />
<asp:Label ID="FQDomainDescriptionLabel" runat="server" />
<asp:Label ID="NameLabel" runat="server" />
<asp:TextBox ID="NameTextBox" runat="server" />
<asp:Label ID="NameDescriptionLabel" runat="server" />
<asp:Label ID="UserGroupsLabel" runat="server" />
<asp:TextBox ID="UserGroupsTextBox" runat="server" />
<asp:Label ID="UserGroupsDescriptionLabel" runat="server" />
<asp:Label ID="EmailLabel" runat="server" />
<asp:TextBox ID="EmailTextBox" runat="server" />
<asp:RegularExpressionValidator ID="EmailRegularExpressionValidator" runat="server" ControlToValidate="EmailTextBox" OnInit="EmailRegularExpressionValidator_Init" />
<asp:Label ID="EmailDescriptionLabel" runat="server" />
<asp:Label ID="QuotaColorLabel" runat="server" />
<asp:TextBox ID="QuotaColorTextBox" runat="server" />
<asp:RangeValidator ID="RangeValidator1" runat="server" ControlToValidate="QuotaColorTextBox" />
<asp:Label ID="QuotaColorDescriptionLabel" runat="server" />
<asp:Label ID="QuotaMonoLabel" runat="server" />
<asp:TextBox ID="QuotaMonoTextBox" runat="server" />
<asp:Label ID="QuotaMonoDescriptionLabel" runat="server" />
<asp:Label ID="QuotaScanLabel" runat="server" />
<asp:TextBox ID="QuotaScanTextBox" runat="server" />
<asp:Label ID="QuotaScanDescriptionLabel" runat="server" />
<asp:Label ID="UserStatusLabel" runat="server" />
<asp:RadioButton ID="Status_Active" runat="server" />
<asp:RadioButton ID="Status_Inactive" runat="server" />
<asp:Label ID="UserStatusDescriptionLabel" runat="server" />
<asp:Label ID="AccountTypeLabel" runat="server" />
<asp:Label ID="AccountTypeDisplayLabel" runat="server" />
<asp:Label ID="AccountTypeDescriptionLabel" runat="server" />
<asp:Label ID="AccountNumLabel" runat="server" />
<asp:TextBox ID="AccountNumTextBox" runat="server" />
<asp:Label ID="AccountNumDescriptionLabel" runat="server" />
<asp:Label ID="PINLabel" runat="server" />
<asp:TextBox ID="PINTextBox" runat="server" />
<asp:RegularExpressionValidator ID="PINRegularExpressionValidator" runat="server" ControlToValidate="PINTextBox" ValidationExpression="\d*" />
<asp:Label ID="PINDescriptionLabel" runat="server" />
<asp:Label ID="CardIDLabel" runat="server" />
<asp:TextBox ID="CardIDTextBox" runat="server" />
<asp:Label ID="CardIDDescriptionLabel" runat="server" />
<asp:Label ID="AccessRightsLabel" runat="server" />
<asp:CheckBox ID="chkPrintAccess" runat="server" />
<asp:CheckBox ID="chkColorAccess" runat="server" />
<asp:CheckBox ID="chkScanToEmailAccess" runat="server" />
<asp:CheckBox ID="chkScanToServerAccess" runat="server" />
<asp:CheckBox ID="chkScanToUSBMemoryAccess" runat="server" />
<asp:CheckBox ID="chkFaxAccess" runat="server" />
<asp:Label ID="AccessRightsDescription" runat="server" />
<asp:Label ID="LastPrintingLabel" runat="server" />
<asp:Label ID="LastPrintingDisplayLabel" runat="server" />
<asp:Label ID="LastPrintingDescriptionLabel" runat="server" />
<asp:Label ID="LastEditLabel" runat="server" />
<asp:Label ID="LastEditDisplayLabel" runat="server" />
<asp:Label ID="LastEditDescriptionLabel" runat="server" />
<asp:Label ID="LastSyncLabel" runat="server" />
<asp:Label ID="LastSyncDisplayLabel" runat="server" />
<asp:Label ID="LastSyncDescriptionLabel" runat="server" />
<asp:Label ID="UsageLabel" runat="server" />
<asp:Label ID="UsageDisplayLabel" runat="server" />
<asp:Label ID="UsageDescriptionLabel" runat="server" />
<asp:Label ID="Remainingabel" runat="server" />
<asp:Label ID="RemainingDisplayLabel" runat="server" />
<asp:Label ID="RemainingDescriptionLabel" runat="server" />
<asp:Button ID="SaveButton" runat="server" OnClick="SaveButton_Click" />
<asp:Label ID="PrinterLabel" runat="server" />
<asp:GridView ID="UserPrinterGrid" runat="server" OnRowCommand="UserPrinterGrid_RowCommand" DataSourceID="UserPrinterDataSource" DataKeyNames="P_ID" AutoGenerateColumns="false">
<Columns>
<asp:BoundField DataField="Description" />
<asp:ButtonField CommandName="Remove" Text="Remove" />
</Columns>
</asp:GridView>
<asp:Label ID="AddPrinterLabel" runat="server" />
<asp:DropDownList ID="AddPrinterList" runat="server" OnSelectedIndexChanged="AddPrinterList_SelectedIndexChanged" AutoPostBack="true" DataSourceID="PrinterDataSource" DataTextField="Description" DataValueField="P_ID" AppendDataBoundItems="true">
<asp:ListItem Value="" Text="" />
</asp:DropDownList>
</form>
