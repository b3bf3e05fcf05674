<%@ Page Language="C#" Inherits="OBTAVEL.Web.PageBase" %>
<%@ Import Namespace="OBTAVEL.DataDict" %>
<script runat="server">
// intro.aspx: where the login and every header tab land (PageBase.DisplayHeader links
// intro.aspx?menu=printers|services|reports|accounting|tools|config|help, ShowHelpIcon
// intro.aspx?menu=intro, LoginForm and default.aspx intro.aspx). No class of the code holds it.
// It shows the tab's page header (with the header and its menus) and the entries of the tab's
// menu as the drop-down menus take them (PageBase.CreateDropDownMenusForFrames): the tab key's
// sub-keys with GUI 16, language 1 the address; without a tab, the menus of key 843.
static readonly string[] Menus = { "printers", "100", "services", "2894", "reports", "104",
    "accounting", "4103", "tools", "1386", "config", "103", "help", "107" };

void Page_Load(object sender, EventArgs e)
{
    int iKey = 843;
    int i = Array.IndexOf(Menus, RequestStr("menu"));
    if (i >= 0 && i % 2 == 0)
        iKey = SafeCInt(Menus[i + 1]);
    ShowPageHeader(iKey);
    w("<ul>");
    foreach (KeyElement k in DataDict.GetKey(iKey).alSubkeys)
    {
        if (k.GUI == "16" && CheckAccessCondition(k.iKey))
        {
            string sURL = DataDict.GetString1(k.iKey, 1).Name;
            w("<li><a href='" + sURL + "'>" + StringName(k.iKey) + "</a> " + StringDesc(k.iKey) + "</li>");
        }
    }
    w("</ul></body></html>");
}
</script>
