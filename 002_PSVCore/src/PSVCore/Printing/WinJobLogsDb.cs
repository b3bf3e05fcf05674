/*
 * Declares an internal class with no members in the printing namespace.
 */
using PSVCore.PSVAgent;
using PSVCore.PJLJobLog;


namespace PSVCore.Printing
{
    class WinJobLogsDb
    {
    }
}
