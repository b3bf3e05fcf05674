/*
 * Declares an internal documents class that holds no members.
 */
using PSVCore;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using OBTAVEL.Common;

namespace OBTAVEL.Common.Documents
{
    class DocumentumUtil
    {
    }
}
