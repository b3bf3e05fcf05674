using DataAccess;
using Mars.Shared;
using OBTAVEL.Common.Routing;
using OBTAVEL.Common.TicketHelper;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    /// <summary>
    /// No access modifier, so this class is visible only inside its own assembly.
    /// </summary>
    class DistributedServices : CommonBase
    {
        private void w(string s)
        {
        }
    }
}
