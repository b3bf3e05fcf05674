/*
 * File format choices with explicit codes; JPEG is listed last but has value 4.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessFileFormat
    {
        TIFF_Multi = 1,
        TIFF_Single = 2,
        PDF_Multi = 3,
        PDF_Single = 6,
        XPS_Multi = 9,
        XPS_Single = 10,
        JPEG = 4
    }
}
