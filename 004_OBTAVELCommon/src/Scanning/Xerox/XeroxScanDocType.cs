/*
 * Document types cast from the second AddScanSettings argument in XeroxTemplate.
 */
namespace OBTAVEL.Common.Scanning.Xerox
{
    public enum XeroxScanDocType
    {
        PhotoAndText = 1,
        Photo = 3,
        Text = 2
    }
}
