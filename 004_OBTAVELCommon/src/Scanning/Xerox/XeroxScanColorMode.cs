/*
 * Color modes cast from the third AddScanSettings argument in XeroxTemplate.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanColorMode
    {
        BlackAndWhite = 2,
        Gray = 3,
        FullColor = 1
    }
}
