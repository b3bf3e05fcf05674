<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirUsers" %>
<%-- by hand (build/gen-markup.py keeps it): the data source DirUsersDS.GetDirUsers with the page's filters,
     the grid's columns (those that DirUsers.ShowHideColumns finds by SortExpression), the filters' lists --%>
<form id="form" runat="server">
<asp:ObjectDataSource ID="dsDirUsers" runat="server" TypeName="OBTAVEL.Web.DirUsersDS" SelectMethod="GetDirUsers" EnableCaching="true" CacheKeyDependency="DirUsers">
<SelectParameters>
<asp:ControlParameter Name="searchText" ControlID="SearchTextBox" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="iStatusOptionSelected" ControlID="StatusFilterComboBox" PropertyName="SelectedValue" Type="Int32" DefaultValue="-1" />
<asp:ControlParameter Name="filterOnRecentActivity" ControlID="RecentActivityFilterCheckBox" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="recentActivityDays" ControlID="RecentActivityDaysTextBox" PropertyName="Text" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="iRS_ID" ControlID="cboSites" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:Label ID="lblSite" runat="server" />
<asp:DropDownList ID="cboSites" runat="server" />
<asp:TextBox ID="SearchTextBox" runat="server" />
<asp:Label ID="StatusFilterLabel" runat="server" />
<asp:DropDownList ID="StatusFilterComboBox" runat="server">
<asp:ListItem Value="-1" Text="All" />
<asp:ListItem Value="0" Text="enabled" />
<asp:ListItem Value="1" Text="disabled" />
</asp:DropDownList>
<asp:Label ID="lblActive" runat="server" />
<asp:CheckBox ID="RecentActivityFilterCheckBox" runat="server" />
<asp:TextBox ID="RecentActivityDaysTextBox" runat="server" />
<asp:CheckBox ID="ShowMemberOfCheckBox" runat="server" />
<asp:CheckBox ID="ShowEmailCheckBox" runat="server" />
<asp:CheckBox ID="ShowQuotaCheckBox" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged">
<asp:ListItem Value="10" Text="10" />
<asp:ListItem Value="20" Text="20" />
<asp:ListItem Value="0" Text="All" />
</asp:DropDownList>
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:GridView ID="dgDirUsers" runat="server" OnDataBound="dgDirUsers_DataBound" DataSourceID="dsDirUsers" DataKeyNames="ID" AutoGenerateColumns="false">
<Columns>
<asp:HyperLinkField DataTextField="UserName" DataNavigateUrlFields="ID" DataNavigateUrlFormatString="DirUserEdit.aspx?ID={0}" HeaderText="UserName" SortExpression="UserName" />
<asp:BoundField DataField="NTDomainName" HeaderText="NTDomainName" SortExpression="NTDomainName" />
<asp:BoundField DataField="Name" HeaderText="Name" SortExpression="Name" />
<asp:BoundField DataField="StatusText" HeaderText="Status" SortExpression="StatusText" />
<asp:BoundField DataField="UserGroups" HeaderText="UserGroups" SortExpression="UserGroups" />
<asp:BoundField DataField="Email" HeaderText="Email" SortExpression="Email" />
<asp:BoundField DataField="QuotaMono" HeaderText="QuotaMono" SortExpression="QuotaMono" />
<asp:BoundField DataField="QuotaColor" HeaderText="QuotaColor" SortExpression="QuotaColor" />
<asp:BoundField DataField="QuotaScan" HeaderText="QuotaScan" SortExpression="QuotaScan" />
<asp:BoundField DataField="ConfiguredText" HeaderText="Configured" SortExpression="ConfiguredText" />
<asp:BoundField DataField="Recent Activity" HeaderText="Recent Activity" SortExpression="Recent Activity" />
</Columns>
<PagerSettings Position="TopAndBottom" />
<PagerTemplate><asp:Label ID="lblMessage" runat="server" /> <asp:LinkButton ID="btnFirst" runat="server" CommandName="Page" CommandArgument="First" Text="First" /> <asp:LinkButton ID="btnPrev" runat="server" CommandName="Page" CommandArgument="Prev" Text="Prev" /> <asp:LinkButton ID="btnNext" runat="server" CommandName="Page" CommandArgument="Next" Text="Next" /> <asp:LinkButton ID="btnLast" runat="server" CommandName="Page" CommandArgument="Last" Text="Last" /></PagerTemplate>
</asp:GridView>
<asp:Button ID="AddUserButton" runat="server" OnClick="AddUserButton_Click" />
</form>
