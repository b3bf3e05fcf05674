/*
 * Declares PrintDevices, a class with no members.
 */
namespace PSVCore.Printing
{
    public class PrintDevices
    {
    }
}
