/*
 * Quality levels cast from the fourth AddAdvImgSettings argument in XeroxTemplate.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanQuality
    {
        Normal = 1,
        High = 2,
        Highest = 3
    }
}
