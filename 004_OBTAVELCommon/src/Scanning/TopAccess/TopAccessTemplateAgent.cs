/*
 * Template agent kinds with explicit codes; no member has 9, so the numbering jumps from 8 to 10.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessTemplateAgent
    {
        CopyMode = 1,
        CopyToFile = 2,
        CopyToEFiling = 3,
        FaxMode = 4,
        FaxToFile = 5,
        ScanToFile = 6,
        ScanToEmail = 7,
        ScanToEFiling = 8,
        ScanToEmailAndFile = 10,
        ScanToFileAndEFiling = 11,
       ScanToEmailAndEFiling = 12
    }
}
