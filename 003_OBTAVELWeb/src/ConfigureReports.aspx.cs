/*
 * Renders a posted form of checkboxes for report property keys, ticking those already listed in
 * ObtavelConfig.ReportProperties, and saves the submitted selection. Each row pairs a subkey of
 * key 756 with the next subkey of key 3251 and, once those run out, with the next user attribute.
 * Page_Load always renders the form before checking for CmdSave, so on save the form is written
 * and then the response redirects.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL;
using System.Collections .Generic ;
using OBTAVEL.Common;
namespace OBTAVEL.Web
{
    public class ConfigureReports : PageBase4
    {
        /// <summary>
        /// Keys currently selected; null until LoadProperties runs, so ShowProperties loads it
        /// before any Contains check.
        /// </summary>
        List<int> dProperties ;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.ShowPageHeader(3384 ) ;

            this.ShowProperties();
            if (qs("CmdSave") != "")
            {
                SaveProperties() ;
            }
        }
        void LoadProperties()
        {
           dProperties = ObtavelConfig.ReportProperties ;
        }
        void ShowProperties ()
        {
            this.LoadProperties() ;
            DataDict.KeyElement kConfigure = DataDict.GetKey(756) ;
            DataDict.KeyElement kReports = DataDict.GetKey(3251) ;
            w("<form method='post' action='ConfigureReports.aspx'>");
            w("<table  width='800' border='0'>");
            // The foreach steps along the selectable fields.
            // The rest of the code tries to keep it in step with the varKey selectable fields
            bool bFirst = true;
            bool bFirstK = true;

            // Both enumerators advance at most one step per row; eVars moves only after eSubKeys
            // is exhausted, so user attributes fill the rows left after the report subkeys.
            System.Collections.IEnumerator eSubKeys = kReports.alSubkeys.GetEnumerator();
            System.Collections.IEnumerator eVars = OBTAVELVarKey.GetUserAttributes().GetEnumerator();
            foreach (DataDict.KeyElement k in kConfigure.alSubkeys)
            {
                if (k.iKey == 715) continue;    // ignore Reports - we only want Report Attributes key 3251
                wtra();
                // The heading row is written once, before the first checkbox.
                if (bFirst)
                {
                    w("<td>");
                    wDistance() ;
                    w("<b>" + SN(1073 ) + "</b>") ;
                    w("") ;
                    wDistance() ;
                    w("<b>" + SN(3251) + "</b>") ;
                    w("") ;
                    wtra() ;
                    bFirst = false;
                }
                // Every checkbox uses the name 'key', so all ticked values arrive under the one
                // field that SaveProperties reads.
                w("<td>&nbsp;&nbsp;<input type='checkbox' name='key' value='" + k.iKey + "'");
                if (dProperties.Contains(k.iKey)) w(" checked");
                w("> " + StringName(k.iKey));
                if (bDebug) w(" (" + k.iKey + ")");
                w("");
                if (eSubKeys.MoveNext())
                {
                    DataDict.KeyElement kr = (DataDict.KeyElement)eSubKeys.Current;
                    // A report subkey of any other iType still uses up its row but shows no
                    // checkbox.
                    if (kr.iType == 7) // -7 decimal
                    {
                        
                        w ( "&nbsp;&nbsp;&nbsp;&nbsp;<input type='checkbox' name='key' value='" + kr.iKey + "'");
                        if (dProperties.Contains(kr.iKey)) w(" checked");
                        w("> " + StringName(kr.iKey));
                        if (bDebug) w(" (" + kr.iKey + ")");
                    }
                }
                else
                {
                    if (eVars.MoveNext())
                    {
                        // On the first advance of eVars only the user attribute heading is
                        // written.
                        if (bFirstK)
                        { // Header for user attributes - see OBTAVELVarKey.GetUserAttributes .
                            wDistance();
                            w("<b>" + StringName(3617) + "</b>");
                            bFirstK = false;
                        }
                        else
                        {
                            KeyValuePair<int, string> kvp = (KeyValuePair<int, string>)eVars.Current;
                            w("&nbsp;&nbsp;&nbsp;&nbsp;<input type='checkbox' onClick='javascript: document.all.chkAll.checked=false'  name='key' value='" + kvp.Key + "'");
                            if (dProperties.Contains(kvp.Key)) w(" checked");
                            w(" title='Key " + kvp.Key + "'> " + kvp.Value);
                        }
                    }
                }
                w("");
            }           
            w("");
            w("<input type='hidden' name='mode' value='properties'>");
            w("<input type='hidden' name='menu' value='reports'>");
            w("<br><p>&nbsp;&nbsp;<input type='submit' class='menubutton' name='cmdSave' value='  " + StringName(PSVCore.DDK.Save) + "  '>");
            // _back is attribute-encoded so the return address survives the post and reaches
            // SaveProperties.
            w("<input type='hidden' name='_back' value='" + HttpUtility.HtmlAttributeEncode(q("_back")) + "'>");

            w("</td><td/></tr></table></form>");
        }
        void SaveProperties()
        {
            ObtavelConfig .SetReportProperties  = qs("key");
            string sBack = q("_back") ;
            // Falls back to Intro.aspx when _back is empty or not relative.
            Response.Redirect ( !IsLocalUrl ( sBack)  ? "Intro.aspx?menu=reports" : sBack );
        }
        private static bool IsLocalUrl(string sUrl)
        {
            if (string.IsNullOrEmpty(sUrl)) return false;
            string s = sUrl.Trim().Replace('\\', '/');
            if (s.StartsWith("//")) return false;
            Uri u;
            return Uri.TryCreate(s, UriKind.Relative, out u);
        }
    }
}
