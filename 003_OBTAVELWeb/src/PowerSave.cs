/*
 * A page class deriving from PageBase4 with an empty load handler.
 */
using System;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Web
{
    public class PowerSave : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
