/*
 * Preset page sizes, cast from the code parsed in XeroxTemplate.LoadScanOptions.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanPageSize
    {
        A4 = 4,
        A5 = 5,
        JIS_B5 = 6,
        _7_25_X_10_5 = 7,
        _5_5_X_8_5 = 1,
        _8_5_X_11 = 2,
        _8_5_X_14 = 3,
        _8_5_X_13 = 8,
        Oficio = 9
    }
}
