/*
 * Page modes cast from the first AddScanSettings argument in XeroxTemplate.
 */
using System;

using PSVCore.Web;

namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanPageMode
    {
        Single = 1,
        DuplexBook = 2,
        DuplexTablet = 3
    }
}
