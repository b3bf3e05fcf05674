<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterImport" %>
<%-- by hand (build/gen-markup.py keeps it): btnUpload runs Upload_ServerClick, a handler named apart from its button;
     Interactive and Scheduled are one choice (GroupName) that shows its fields when made --%>
<form id="frmPrinterImport" runat="server">
<asp:Panel ID="pnlTable" runat="server" />
<asp:Label ID="lblAttributes" runat="server" />
<asp:Label ID="lblAttrExplanation" runat="server" />
<asp:Label ID="lblFilePath" runat="server" />
<asp:Label ID="lblActive" runat="server" />
<asp:Label ID="lblActiveExpl" runat="server" />
<asp:Label ID="Label1" runat="server" />
<asp:Label ID="Label5" runat="server" />
<asp:Label ID="Label6" runat="server" />
<asp:Label ID="Label7" runat="server" />
<asp:Label ID="lblNote" runat="server" />
<asp:Label ID="lblDesc" runat="server" />
<asp:RadioButton ID="RadInteractive" runat="server" GroupName="ImportMode" AutoPostBack="true" OnCheckedChanged="RadInteractive_CheckedChanged" />
<asp:RadioButton ID="RadScheduled" runat="server" GroupName="ImportMode" AutoPostBack="true" OnCheckedChanged="RadScheduled_CheckedChanged" />
<asp:Label ID="lblFilePath1" runat="server" />
<input type="text" id="txtFilePath" runat="server" />
<input type="file" id="MyFile" runat="server" />
<asp:Label ID="lblExplanation" runat="server" />
<asp:Label ID="Label2" runat="server" />
<asp:DropDownList ID="group" runat="server" />
<asp:Label ID="Label4" runat="server" />
<asp:DropDownList ID="cboDelimiter" runat="server" />
<asp:Label ID="Label3" runat="server" />
<asp:DropDownList ID="format" runat="server" />
<asp:CheckBox ID="chkSkipKnownAddresses" runat="server" />
<asp:Label ID="labelSkipKnownAddresses" runat="server" />
<asp:CheckBox ID="chkPrinterInOnlyOneGroup" runat="server" />
<asp:Label ID="label8" runat="server" />
<asp:CheckBox ID="chkConfigurePrintDevices" runat="server" />
<asp:Label ID="labelConfigurePrintDevices" runat="server" />
<input type="submit" id="btnPreview" runat="server" OnServerClick="btnPreview_Click" />
<input type="submit" id="btnUpload" runat="server" OnServerClick="Upload_ServerClick" />
<asp:LinkButton ID="lnkScheduleDiscovery" runat="server" />
<asp:Literal ID="LiteralTable" runat="server" />
</form>
