<%@ Page Language="C#" Inherits="OBTAVEL.Web.DPrintLog" %>
<%-- by hand (build/gen-markup.py keeps it): the data source DPrintLogDS.GetPrintLog with the page's filters --%>
<form id="form1" runat="server">
<asp:ObjectDataSource ID="dsDPrintFileLog" runat="server" TypeName="OBTAVEL.Web.DPrintLogDS" SelectMethod="GetPrintLog" EnableCaching="true" CacheKeyDependency="DPrintLog">
<SelectParameters>
<asp:ControlParameter Name="iFileID" ControlID="cboFileList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="iPID" ControlID="cboPrinterList" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
<asp:ControlParameter Name="strFromTime" ControlID="txtFromDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="strToTime" ControlID="txtToDate" PropertyName="Text" Type="String" />
<asp:ControlParameter Name="bSuccess" ControlID="chkSuccess" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bFailure" ControlID="chkFailure" PropertyName="Checked" Type="Boolean" />
<asp:ControlParameter Name="bShowLogsForDeletedFiles" ControlID="chkDisplayDeletedFileLogs" PropertyName="Checked" Type="Boolean" />
</SelectParameters>
</asp:ObjectDataSource>
<asp:Label ID="lblPrinter" runat="server" />
<asp:DropDownList ID="cboPrinterList" runat="server" />
<asp:Label ID="lblFileNemes" runat="server" />
<asp:DropDownList ID="cboFileList" runat="server" />
<asp:Label ID="lblDate" runat="server" />
<asp:Label ID="lblFromDate" runat="server" />
<asp:TextBox ID="txtFromDate" runat="server" OnTextChanged="txtFromDate_TextChanged" />
<asp:Label ID="lblToDate" runat="server" />
<asp:TextBox ID="txtToDate" runat="server" OnTextChanged="txtToDate_TextChanged" />
<asp:Button ID="btn_Apply" runat="server" OnClick="btn_Apply_Click" />
<asp:Label ID="lblStatus" runat="server" />
<asp:CheckBox ID="chkSuccess" runat="server" />
<asp:CheckBox ID="chkFailure" runat="server" />
<asp:CheckBox ID="chkDisplayDeletedFileLogs" runat="server" />
<asp:Label ID="lblPageSize" runat="server" />
<asp:DropDownList ID="cboPageSize" runat="server" OnSelectedIndexChanged="cboPageSize_SelectedIndexChanged" />
<asp:GridView ID="dgDPrintFileLog" runat="server" DataSourceID="dsDPrintFileLog" />
<asp:Label ID="lblStatusMsg" runat="server" />
</form>
