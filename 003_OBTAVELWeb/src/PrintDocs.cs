/*
 * A plain class, not derived from PageBase4, that only declares a protected HtmlForm field.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public class PrintDocs
    {
        protected HtmlForm form1;
    }
}
