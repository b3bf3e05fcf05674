/*
 * Declares an internal subclass of CommonBase holding one private string-taking method.
 */
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    class DistributedServices : CommonBase
    {
        private void w(string s)
        {
        }
    }
}
