/*
 * Declares an internal class that has no members.
 */
using PSVCore;
using System.Web.Services.Protocols;

namespace OBTAVEL.Common.Documents
{
    class SharePointUtil
    {
    }
}
