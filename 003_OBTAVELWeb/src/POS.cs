/*
 * A page whose load handler calls TestSNMP inside the base class's TryCatch wrapper.
 */
using System;
using PSVCore;
using PSVCore.Util;

namespace OBTAVEL.Web
{
    public class POS : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                TestSNMP();
            });
        }

        private void Test9100()
        {
        }

        void TestSNMP()
        {
        }

    }
}
