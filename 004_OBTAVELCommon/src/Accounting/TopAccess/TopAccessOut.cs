/*
 * Enumerations of setting values: daylight saving, date format, enforcement modes, authentication
 * type, user export, web language and energy saver timers.
 */
namespace OBTAVEL.Common.Accounting.TopAccess
{
    public enum DSTOffset
    {
        /// <summary>
        /// Values step down half an hour each from +2 hours with no zero member, so 3 is +0.5 h and
        /// 4 is -0.5 h.
        /// </summary>
        PlusTwoHours = 0,
        PlusOneAndAHalfHours = 1,
        PlusOneHour = 2,
        PlusOneHalfHour = 3,
        MinusOneHalfHour = 4,
        MinusOneHours = 5,
        MinusOneAndAHalfHours = 6,
        MinusTwoHours = 7
    }

    public enum DSTWeek
    {
        First = 1,
        Second,
        Third,
        Fourth,
        Last
    }

    public enum DateFormat
    {
        YYMMDD,
        DDMMYY,
        MMDDYY
    }

    public enum DepartmentCodeEnforcement
    {
        /// <summary>
        /// Numbering starts at 3 (Print 4, Delete 5), while UserAuthEnforcement uses Print 0, ON 1,
        /// Delete 2, so don't cast one into the other.
        /// </summary>
        ON = 3,
        Print,
        Delete
    }

    public enum UserAuthEnforcement
    {
        Print,
        ON,
        Delete
    }

    public enum UserAuthType
    {
        Local,
        LDAP,
        Windows,
        Disabled
    }

    public enum UserExport
    {
        UserCounter = 0,
        UserInfo = 1,
        UserManage = 2
    }

    public enum WebLanguage
    {
        English = 1,
        German = 2,
        French = 3,
        Spanish = 4,
        Italian = 5,
    }

    /// <summary>
    /// The energy saver timers of the admin setup page (SELENERGYCLEAR, SELENERAGYPOWERSAVE,
    /// SELENAGYPOWEROFF): each holds the number the page's list selects and posts back.
    /// </summary>
    public enum AutoClear
    {
    }

    public enum AutoPowerSave
    {
    }

    public enum AutoShutOff
    {
    }
}
