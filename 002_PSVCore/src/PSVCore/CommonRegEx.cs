/*
 * Holds a shared regex pattern that matches dotted IPv4 addresses whose four parts each lie
 * between 0 and 255.
 */
namespace PSVCore
{
    public static class CommonRegEx
    {
        public const string IPAddress = @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";
    }
}
