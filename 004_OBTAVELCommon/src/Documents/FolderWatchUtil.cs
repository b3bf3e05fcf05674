/*
 * Declares an internal documents class that holds no members.
 */
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Common.Documents
{
    class FolderWatchUtil
    {
    }
}
