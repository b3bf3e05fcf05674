/*
 * Page sizes with explicit integer codes. Names that begin with an underscore keep labels that
 * start with a digit valid as C# identifiers.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanPageSize
    {
        Auto = 901,
        MixedOriginalSizes = 900,
        A3 = 31,
        A4  = 40,
        LD = 211,
        LT = 200,
        A4R = 41,
        A5R = 51,
        LTR = 201,
        LG = 221,
        B4 = 141,
        B5 = 150,
        STR = 231,
        COMP = 241,
        B5R = 151,
        Folio = 251,
        Legal_13in = 261,
        _8_5SQ = 271,
        _8K = 401,
        _16K = 410,
        _16KR = 411,
        A6R = 61
    }
}
