/*
 * Names of custom Active Directory attributes, kept as string constants, that hold a user's color,
 * mono and scan quotas, print, account and card IDs, and status.
 */
using System.Runtime.CompilerServices;

namespace OBTAVEL.Common.ActiveDirectory
{
    public static class ADCustomProperty
    {
        public const string QUOTA_COLOR = "OBTAVEL_Quota_Color";
        public const string QUOTA_MONO = "OBTAVEL_Quota_Mono";
        public const string QUOTA_SCAN = "OBTAVEL_Quota_Scan";
        public const string PRINT_ID = "OBTAVEL_PrintID";
        public const string ACCOUNT_ID = "OBTAVEL_AccountID";
        public const string CARD_ID = "OBTAVEL_CardID";
        public const string STATUS = "OBTAVEL_Status";
    }

}
