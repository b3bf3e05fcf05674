<%@ Page Language="C#" Inherits="OBTAVEL.Web.DataCollect" %>
<form id="Form1" runat="server">
<asp:Label ID="Label9" runat="server" />
<asp:Panel ID="pnlTable" runat="server" />
<asp:Label ID="Label6" runat="server" />
<asp:TextBox ID="txtInterval" runat="server" />
<asp:Label ID="Label11" runat="server" />
<asp:Label ID="Label7" runat="server" />
<asp:TextBox ID="txtAlertInterval" runat="server" />
<asp:Label ID="Label12" runat="server" />
<asp:Label ID="labelPingName" runat="server" />
<asp:TextBox ID="txtPingModels" runat="server" />
<asp:Label ID="labelPingDesc" runat="server" />
<asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
<asp:Literal ID="Label8" runat="server" />
<input type="checkbox" id="chkStatusAlerts" runat="server" />
<asp:Label ID="Label3" runat="server" />
<asp:Button ID="btnCollect" runat="server" OnClick="btnCollect_Click" />
<asp:Button ID="btnEngineTest" runat="server" OnClick="btnEngineTest_Click" />
<asp:Button ID="btnEngineDataCollect" runat="server" OnClick="btnEngineDataCollect_Click" />
<asp:Button ID="btnPingingStatus" runat="server" OnClick="btnPingingStatus_Click" />
<asp:Panel ID="pnlStatus" runat="server" />
<asp:Label ID="Label1" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" />
<asp:Button ID="btnShowLogs" runat="server" OnClick="btnShowLogs_Click" OnLoad="btnShowLogs_Load" />
<asp:Label ID="lblLogs" runat="server" />
</form>
