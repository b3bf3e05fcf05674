/*
 * Page modes Single, DuplexBook and DuplexTablet, coded 1 to 3.
 */
using System;

using PSVCore.Web;

namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanPageMode
    {
        Single = 1,
        DuplexBook = 2,
        DuplexTablet = 3
    }
}
