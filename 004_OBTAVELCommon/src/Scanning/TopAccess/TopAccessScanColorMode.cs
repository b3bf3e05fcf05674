/*
 * Color modes; BlackAndWhite is an alias that shares Black's value 0.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanColorMode
    {
        Black = 0,
        BlackAndWhite = Black,
        Gray = 1,
        FullColor = 5,
        AutoColor = 9
    }
}
