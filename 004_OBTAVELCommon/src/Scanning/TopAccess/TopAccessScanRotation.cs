/*
 * Rotations in quarter-turn steps, coded 0 to 3 in turning order.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanRotation
    {
        Rotate0 = 0,
        Rotate90 = 1,
        Rotate180 = 2,
        Rotate270 = 3
    }
}
