/*
 * Document types, each with an explicit, non-sequential integer code.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessScanDocType
    {
        Text = 2,
        Photo = 3,
        PrintedImage = 6
    }
}
