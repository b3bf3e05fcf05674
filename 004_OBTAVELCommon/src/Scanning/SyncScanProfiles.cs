/*
 * Opens a database through the current edition option, writes the printer's scan profiles to the
 * device through PrinterScanProfiles, disposes the database, and always returns null.
 */
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Scanning
{
    public class SyncScanProfiles
    {
        public static List<string> SyncNow(PSVPrinter p)
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                new PrinterScanProfiles(p, pdb).SetDeviceProfiles(pdb);
            }
            return null;
        }

    }
}
