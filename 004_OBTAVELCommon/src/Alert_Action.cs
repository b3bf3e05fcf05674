/*
 * Integer codes 0, 1 and 2, named for the actions an alert can take.
 */
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;

namespace OBTAVEL.Common
{
    public class Alert_Action
    {
        public const int SendEmail_0 = 0;
        public const int RunProgram_1 = 1;
        public const int LogOnly_2 = 2;
    }
}
