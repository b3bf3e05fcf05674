/*
 * Declares an empty WinPrintQueue class with no members or behavior.
 */
namespace PSVCore.Windows
{
    class WinPrintQueue
    {
    }
}
