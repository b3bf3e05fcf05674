<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirUsers" %>
<form id="form" runat="server">
<asp:ObjectDataSource ID="dsDirUsers" runat="server" />
<asp:Label ID="lblSite" runat="server" />
<asp:DropDownList ID="cboSites" runat="server" />
<asp:TextBox ID="SearchTextBox" runat="server" />
<asp:Label ID="StatusFilterLabel" runat="server" />
<asp:DropDownList ID="StatusFilterComboBox" runat="server" />
<asp:Label ID="lblActive" runat="server" />
<asp:CheckBox ID="RecentActivityFilterCheckBox" runat="server" />
<asp:TextBox ID="RecentActivityDaysTextBox" runat="server" />
<asp:CheckBox ID="ShowMemberOfCheckBox" runat="server" />
<asp:CheckBox ID="ShowEmailCheckBox" runat="server" />
<asp:CheckBox ID="ShowQuotaCheckBox" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:GridView ID="dgDirUsers" runat="server" OnDataBound="dgDirUsers_DataBound">
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Button ID="AddUserButton" runat="server" OnClick="AddUserButton_Click" />
</form>
