/*
 * Declares the display contract for job log output, with a header, items, a footer and totals by
 * user and by printer. It also declares fixed integer keys for named counters.
 */
using System.Collections.Generic;
using OBTAVEL.Common;
using PSV.Core;

namespace OBTAVEL.Web
{
    public interface IDisplay 
    {
        void DisplayWinJobLogItem(WinJobLogData objItem);
        void DisplayWinJobLogHeader();
        void DisplayWinJobLogFooter();
        /// <summary>
        /// Receives page totals keyed by user name, sorted by that name.
        /// </summary>
        void DisplayLogsByUser(SortedDictionary<string, int> dUser2Pages);
        void DisplayLogsByPrinter(SortedDictionary<string, SumByPrinterData> dSumByPrinter);
    }

    public enum PSVKeys : int
    {
        PageCount = 342,
        FuserCount = 465,
        ColorPageCount = 1693,
        MonoPageCount = 1694
    }
}
