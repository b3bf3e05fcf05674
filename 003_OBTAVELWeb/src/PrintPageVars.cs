using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The data dictionary's string columns (languages) that the pages read names from: the
    /// alert event log names its event types in English (Language.English).
    /// </summary>
    public static class PrintPageVars
    {
        public enum SID
        {
            Enterprise = Language.English
        }
    }
}
