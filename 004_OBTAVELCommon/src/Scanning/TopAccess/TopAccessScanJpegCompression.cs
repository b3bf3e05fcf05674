/*
 * JPEG compression levels coded 1 to 3, from Low to High.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanJpegCompression
    {
        Low = 1,
        Middle = 2,
        High = 3
    }
}
