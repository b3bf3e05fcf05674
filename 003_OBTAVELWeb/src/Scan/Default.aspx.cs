/*
 * Declares an empty page class; all its behaviour comes from PageBase4.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using OBTAVEL.Common;
using OBTAVEL.Web;
using System.Net.Mail;


namespace OBTAVEL.Web.Scan
{
    public class _default : PageBase4
    {

    }
}
