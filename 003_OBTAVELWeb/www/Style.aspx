<%@ Page Language="C#" Inherits="OBTAVEL.Web.Style" %>
<%-- by hand (build/gen-markup.py keeps it): the two header styles are one choice (GroupName), each with its
     label; Style.Button1_Click saves "Okips" (the default) or "Classic" into the COOKIEHEADER cookie --%>
<form id="form1" runat="server">
<asp:RadioButton ID="RadioButton1" runat="server" GroupName="header" Text="Default" />
<asp:RadioButton ID="RadioButton2" runat="server" GroupName="header" Text="Classic" />
<asp:Button ID="Button1" runat="server" OnClick="Button1_Click" Text="Save" />
</form>
