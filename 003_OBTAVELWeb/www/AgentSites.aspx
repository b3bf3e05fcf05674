<%@ Page Language="C#" Inherits="OBTAVEL.Web.AgentSites" %>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsAgentSites" runat="server" />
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
<asp:GridView ID="dgAgentSites" runat="server" OnDataBound="dgAgentSites_DataBound" />
<asp:Literal ID="lblSummary" runat="server" />
</form>
