/*
 * Settings page for one configuration key, the custom web service URL. It handles the Save and
 * Test buttons first, so their messages appear above the form. It then renders the key's label, a
 * text box preset with the stored value and the key's description, plus a link to the service
 * description page in a new window and an inline frame showing it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using DDK = PSVCore.DDK;

using OBTAVEL.Common;
using OBTAVEL.DataDict;

namespace OBTAVEL.Web
{
public class CustomWS : PageBase4
{
    /// <summary>
    /// Configuration key number shown and saved by this page; the text box is named Key followed by
    /// this number.
    /// </summary>
    int iKey = 3367;

    protected void Page_Load(object sender, EventArgs e)
    {
        PsvPage((int)DDK.CustomWebService, delegate(PSVDB db)
        {
            if (q("btnSave") != null)
            {
                SaveConfig();
            }
            else if (q("btnTestWS") != null)
            {
                TestWebServiceConnection();
            }

            wFormTable("CustomWS.aspx");
            wTable();
            string key = "";
            string desc = "";
            GetString(iKey, ref key, ref desc);
            wtr();
            w("<td>"+key+"</td>");
            w("<td>");
            w("<input name='Key" + iKey + "' size=40 value='" + PsvConfig.Read(iKey) + "'>");
            w("");
            w("<td>"+desc+"</td></tr>");
            wtr();
            w("<td></td><td colspan=2>");
            wSubmit("btnSave", StringName((int)DDK.Save));
            wSubmit("btnTestWS", StringName((int)DDK.TestWebService));
            w("</td></tr></table></form>");
            w("<p><b><a href='CustomWS.asmx' target='_blank'>" + StringName(DDK.WebServiceInstructions) + "</a></b>");
            w("<iframe width=97% height=300 src=CustomWS.asmx></iframe>");
        });
    }


    /// <summary>
    /// Saves the request value found under the URL string name plus the key number, then confirms;
    /// any exception writes the failure text instead.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            string skey = RequestStr(StringName((int)DDK.CustomWebUrl) + iKey);
            PsvConfig.Save(iKey, skey);
            w("<br><b>" + StringName((int)DDK.SaveComplete) + "</b>");
        }
        catch
        {
            w(StringName((int)DDK.FailedToSaveKey) + StringName((int)DDK.CustomWebUrl) + iKey);
            return;
        }
    }

    /// <summary>
    /// Prints the target being called, then calls Version on the service; an exception is rendered
    /// through wError rather than thrown.
    /// </summary>
    private void TestWebServiceConnection()
    {
        w("<p>" + StringName((int)DDK.ConnectingTo) + ": " + PsvConfig.VELSAREXServiceUrl + StringName(2213) + ":" + StringName(2242) + "()");
        try
        {
            string s = PSVCustomCall.Version();
            wbr("<p>" + StringName((int)DDK.Success) + "! " + StringName(2242) + ": " + s);
        }
        catch (Exception x)
        {
            wError(x);
        }
    }
}
}
