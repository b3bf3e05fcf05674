<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterDirUserLogs" %>
<%-- by hand (build/gen-markup.py keeps it): the logs of the user (DirUserId) on the printer (P_ID) that the
     page names, from PrinterDirUserLogs.Load --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="UserLogsDataSource" runat="server" TypeName="OBTAVEL.Common.Accounting.PrinterDirUserLogs" SelectMethod="Load">
<SelectParameters>
<asp:QueryStringParameter Name="p_id" QueryStringField="P_ID" Type="Int32" />
<asp:QueryStringParameter Name="dirUserId" QueryStringField="DirUserId" Type="Int32" />
<asp:Parameter Name="from" Type="DateTime" />
<asp:Parameter Name="to" Type="DateTime" />
<asp:Parameter Name="descendingOrder" Type="Boolean" DefaultValue="true" />
<asp:Parameter Name="loadNestedObjects" Type="Boolean" DefaultValue="false" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:Label ID="DirUserLabel" runat="server" />
<asp:Label ID="DirUserDisplayLabel" runat="server" />
<asp:Label ID="PrinterLabel" runat="server" />
<asp:Label ID="PrinterDisplayLabel" runat="server" />
<asp:GridView ID="UserLogsGrid" runat="server" DataSourceID="UserLogsDataSource" AutoGenerateColumns="false">
<Columns>
<asp:BoundField DataField="Received" HeaderText="Received" />
<asp:BoundField DataField="ColorCount" HeaderText="ColorCount" />
<asp:BoundField DataField="MonoCount" HeaderText="MonoCount" />
<asp:BoundField DataField="ScanCount" HeaderText="ScanCount" />
</Columns>
</asp:GridView>
</form>
