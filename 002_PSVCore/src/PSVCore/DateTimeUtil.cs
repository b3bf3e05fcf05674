using System;
using System.Globalization;

namespace PSVCore
{
    /// <summary>
    /// Date and time helpers: the texts the logs, file names and pages show, and the whole
    /// numbers (seconds, minutes, days since 2000-01-01, the project's epoch) the tables store.
    /// </summary>
    public static class DateTimeUtil
    {
        static DateTime dt0 = new DateTime(2000, 1, 1);

        public static string DateTimeStr(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string DateTimeStrN(DateTime? dt)
        {
            return dt.HasValue ? DateTimeStr(dt.Value) : "";
        }

        public static string DateTimeStrT(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string DateTimeMinutes(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public static string DateStr(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string DateStrN(DateTime? dt)
        {
            return dt.HasValue ? DateStr(dt.Value) : "";
        }

        public static string DateString(DateTime? dt)
        {
            return DateStrN(dt);
        }

        /// <summary>
        /// A date and time usable in a file name, e.g. 2026-12-13_10-34-04.
        /// </summary>
        public static string DateTimeName(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        public static string NowDateTime()
        {
            return DateTimeStr(DateTime.Now);
        }

        public static string UtcNowDateTime()
        {
            return DateTimeStr(DateTime.UtcNow);
        }

        public static string NowDateTimeDecimals()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static string NowDateName()
        {
            return DateStr(DateTime.Now);
        }

        public static string NowDateTimeName()
        {
            return DateTimeName(DateTime.Now);
        }

        /// <summary>
        /// Hours, minutes and seconds of a time span, e.g. 01:02:03.
        /// </summary>
        public static string HMSstr(TimeSpan ts)
        {
            return ((int)ts.TotalHours).ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
        }

        /// <summary>
        /// The time passed since dtStart, as HMSstr shows it.
        /// </summary>
        public static string ElapesedTime(DateTime dtStart)
        {
            return HMSstr(DateTime.Now.Subtract(dtStart));
        }

        /// <summary>
        /// The time from dtStart to dtEnd, as HMSstr shows it.
        /// </summary>
        public static string ElapesedTime(DateTime dtStart, DateTime dtEnd)
        {
            return HMSstr(dtEnd.Subtract(dtStart));
        }

        public static DateTime StartTomorrow()
        {
            return DateTime.Today.AddDays(1);
        }

        public static DateTime GetStartOfThisMonth()
        {
            DateTime today = DateTime.Today;
            return new DateTime(today.Year, today.Month, 1);
        }

        /// <summary>
        /// The start of the interval ("Weekly" (from Monday), "Monthly" or "Yearly")
        /// that holds dt; any other interval gives dt's day.
        /// </summary>
        public static DateTime StartOfInterval(string interval, DateTime dt)
        {
            DateTime day = dt.Date;
            switch ((interval ?? "").ToLowerInvariant())
            {
                case "weekly":
                    return day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                case "monthly":
                    return new DateTime(day.Year, day.Month, 1);
                case "yearly":
                    return new DateTime(day.Year, 1, 1);
            }
            return day;
        }

        /// <summary>
        /// Whole seconds since 2000-01-01.
        /// </summary>
        public static int DT2Secs(DateTime dt)
        {
            return (int)dt.Subtract(dt0).TotalSeconds;
        }

        /// <summary>
        /// Tens of seconds since 2000-01-01.
        /// </summary>
        public static int DT2Secs10(DateTime dt)
        {
            return DT2Secs(dt) / 10;
        }

        public static DateTime Secs2DT(int secs)
        {
            return dt0.AddSeconds(secs);
        }

        public static DateTime Mins2DT(int mins)
        {
            return dt0.AddMinutes(mins);
        }

        /// <summary>
        /// Whole days since 2000-01-01.
        /// </summary>
        public static int DT2Days(DateTime dt)
        {
            return (int)dt.Subtract(dt0).TotalDays;
        }

        public static int Secs2Days(int secs)
        {
            return secs / 86400;
        }

        /// <summary>
        /// The day of dt as the number yyMMdd00, e.g. 26121300.
        /// </summary>
        public static int DT2YYMMDD00(DateTime dt)
        {
            return ((dt.Year % 100) * 10000 + dt.Month * 100 + dt.Day) * 100;
        }

        public static DateTime YYMMDDHH2DT(int yymmddhh)
        {
            return new DateTime(2000 + yymmddhh / 1000000, yymmddhh / 10000 % 100, yymmddhh / 100 % 100, yymmddhh % 100, 0, 0);
        }
    }
}
