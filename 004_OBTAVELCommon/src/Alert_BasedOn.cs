/*
 * Integer codes 0 and 1, named for what an alert is based on.
 */
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;

namespace OBTAVEL.Common
{
    public class Alert_BasedOn
    {
        public const int Status_0 = 0;
        public const int Usage_1 = 1;
    }
}
