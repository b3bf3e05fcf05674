using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>The header keys of the pages that name theirs by function (ShowPageHeader): each is the DDK key of that name.</summary>
    public static class AppFunctions
    {
        public const int ConfigureMfps = (int)DDK.ConfigureMfps;
    }
}
