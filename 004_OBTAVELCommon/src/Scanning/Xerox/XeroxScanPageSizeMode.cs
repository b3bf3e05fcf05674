/*
 * Page size modes cast from the first AddOriginalInput argument in XeroxTemplate.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanPageSizeMode
    {
        Auto = 1,
        Manual = 2,
        Custom = 3
    }
}
