/*
 * An empty page base class that derives from PageBase4; MFPConfig derives from it.
 */
using System.Web.UI;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using PSVCore;
using PSVCore.Util;
using PSVCore.Web;

namespace OBTAVEL.Web
{
    public class ModelX : PageBase4
    {
        public ModelX() { }
    }
}
