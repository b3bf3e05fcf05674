/*
 * Resolution settings whose integer codes do not rise with the dpi.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanResolution 
    { 
        _100dpi = 12,
        _150dpi = 10,
        _200dpi = 11,
        _300dpi = 1,
        _400dpi = 2,
        _600dpi = 3,
    }
}
