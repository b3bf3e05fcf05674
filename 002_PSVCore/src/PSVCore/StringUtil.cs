/*
 * Offers small string helpers: a split that drops empty pieces, and a fixed sortable date-time
 * format.
 */
using System;

namespace PSVCore
{
    public class StringUtil
    {
        /// <summary>
        /// Null or empty input gives an empty array, and "a,,b" split on ',' gives a and b.
        /// </summary>
        public static string[] Split(string s, char delimiter)
        {
            if (!string.IsNullOrEmpty(s))
                return s.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            else
                return new string[0];
        }

        public static string FormatDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss"); 
        }
    }
}
