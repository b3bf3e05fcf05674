/*
 * Resolutions cast from the third AddAdvImgSettings argument, coded 1 to 6.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanResolution
    {
        _72dpi = 1,
        _100dpi = 2,
        _200dpi = 3,
        _300dpi = 4,
        _400dpi = 5,
        _600dpi = 6
    }
}
