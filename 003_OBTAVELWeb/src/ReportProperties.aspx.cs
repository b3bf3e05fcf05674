/*
 * Lazily yields, for each key in ObtavelConfig.ReportProperties, the user attribute name paired
 * with the VarValQ value for iP_ID; the configuration is read only when enumeration begins.
 */
using System.Collections;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using System.Collections .Generic ;
namespace OBTAVEL.Web
{
    public class ReportProperties : PageBase4 
    {
        public IEnumerator<KeyValuePair<string, string>> GetProperties(int iP_ID)
        { 
            foreach ( int ikey in ObtavelConfig.ReportProperties)
            {
                KeyValuePair<string,string> kvp = new KeyValuePair<string,string> 
                    ( OBTAVELVarKey.UserAttributeName ( ikey ) , VarValQ (iP_ID , ikey ))  ;
                yield return kvp;                
            }
        }
    }

}
