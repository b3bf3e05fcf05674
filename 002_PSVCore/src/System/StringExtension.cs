/*
 * Provides string extension methods. They strip one leading or trailing character or substring
 * after trimming whitespace, take left or right portions, and split at uppercase letters. They
 * also search and compare case-insensitively in the invariant culture, and run cursor-style
 * searches that advance a ref index.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace System
{
    public static class StringExtension
    {
        #region Remove...
        /// <summary>
        /// Trims leading whitespace and drops one matching first character, e.g. "  /a" with '/'
        /// gives "a"; when nothing matches, the original, untrimmed string is returned.
        /// </summary>
        public static string RemoveLeading(this string str, char value)
        {
            if (!string.IsNullOrEmpty(str))
            {
                string s = str.TrimStart();
                if (s.Length > 0 && s[0] == value)
                    str = s.Substring(1, s.Length - 1);
            }
            return str;
        }

        /// <summary>
        /// Uses Trim, so a match also strips leading whitespace: " a/ " with '/' gives "a". Only
        /// one character is removed, and a string with no match is returned unchanged.
        /// </summary>
        public static string RemoveTrailing(this string str, char value)
        {
            if (!string.IsNullOrEmpty(str))
            {
                string s = str.Trim();
                if (s.Length > 0 && s[s.Length - 1] == value)
                    str = s.Substring(0, s.Length - 1);
            }
            return str;
        }

        /// <summary>
        /// Removes at most one occurrence at each end.
        /// </summary>
        public static string RemoveLeadingAndTrailing(this string str, char value)
        {
            return str.RemoveLeading(value).RemoveTrailing(value);
        }

        /// <summary>
        /// After trimming leading whitespace, removes value once from the start; an empty str or
        /// value returns str as is.
        /// </summary>
        public static string RemoveLeading(this string str, string value)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(value))
            {
                string s = str.TrimStart();
                if (s.IndexOf(value) == 0)
                    str = s.Substring(value.Length, s.Length - value.Length);
            }
            return str;
        }

        /// <summary>
        /// Matches value against the end of the right-trimmed string: "path// " with "/" gives
        /// "path/".
        /// </summary>
        public static string RemoveTrailing(this string str, string value)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(value))
            {
                string s = str.TrimEnd();
                if (s.Length >= value.Length && s.LastIndexOf(value) == s.Length - value.Length)
                    str = s.Substring(0, s.Length - value.Length);
            }
            return str;
        }

        public static string RemoveLeadingAndTrailing(this string str, string value)
        {
            return str.RemoveLeading(value).RemoveTrailing(value);
        }
        #endregion

        #region Right/Left/Trim
        [Obsolete("Use the Left method instead.")]
        public static string TrimLength(this string str, int maxLength)
        {
            if (str.Length > maxLength)
                return str.Substring(0, maxLength);
            return str;
        }

        /// <summary>
        /// Returns the first length characters, or the whole string when it is shorter; TrimLength
        /// does the same.
        /// </summary>
        public static string Left(this string str, int length)
        {
            if (str.Length > length)
                return str.Substring(0, length);
            return str;
        }

        /// <summary>
        /// "abcdef".Right(2) gives "ef"; shorter strings are returned whole.
        /// </summary>
        public static string Right(this string str, int length)
        {
            if (str.Length > length)
                return str.Substring(str.Length - length, length);
            return str;
        }
        #endregion

        /// <summary>
        /// Starts a new word at each character that differs from its lowercase form, and the first
        /// character never splits. "HelloWorldX" gives Hello, World and X, and "ABc" gives A and
        /// Bc. An empty string gives an empty array.
        /// </summary>
        public static string[] SplitOnUpper(this string str)
        {
            if (str.Length == 0)
                return new string[0];
            List<string> words = new List<string>();

            int lastIndex = 0;
            for (int i = 1; i < str.Length; i++)
            {
                char c = str[i];
                if (c.ToString().ToLower() != str[i].ToString())
                {
                    words.Add(str.Substring(lastIndex, i - lastIndex));
                    lastIndex = i;
                }
            }
            words.Add(str.Substring(lastIndex, str.Length - lastIndex));

            return words.ToArray();
        }

        public static int IndexOfInv(this string str, string substring)
        {
            return str.IndexOf(substring, 0, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns false, instead of throwing, when either string is null or empty.
        /// </summary>
        public static bool ContainsInv(this string str, string substring)
        {
            return !string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(substring) &&
                str.IndexOf(substring, 0, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true at the first non-empty entry found in str; a null str or a null array gives
        /// false.
        /// </summary>
        public static bool ContainsInv(this string str, string[] substrings)
        {
            if (!string.IsNullOrEmpty(str) && substrings != null)
                foreach(string substring in substrings)
                    if (!string.IsNullOrEmpty(substring) && 
                        str.IndexOf(substring, 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        return true;
            return false;
        }

        /// <summary>
        /// Two nulls compare equal; null and a non-null string do not.
        /// </summary>
        public static bool EqInv(this string str1, string str2)
        {
            return string.Compare(str1, str2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Searches from index; on success it moves index to the start of the match, otherwise
        /// index is left unchanged, so callers can chain searches through a string.
        /// </summary>
        public static bool Find(this string str, string value, ref int index)
        {
            int i = str.IndexOf(value, index);
            if (i != -1)
            {
                index = i;
                return true;
            }
            return false;
        }

        public static bool Find(this string str, string value, ref int index, StringComparison comparisonType)
        {
            int i = str.IndexOf(value, index, comparisonType);
            if (i != -1)
            {
                index = i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like Find, but moves index past the match: in "a=b", finding "=" from 0 sets index to 2.
        /// </summary>
        public static bool FindEndOf(this string str, string value, ref int index)
        {
            int i = str.IndexOf(value, index);
            if (i != -1)
            {
                index = i + value.Length;
                return true;
            }
            return false;
        }

        public static bool FindEndOf(this string str, string value, ref int index,
            StringComparison comparisonType)
        {
            int i = str.IndexOf(value, index, comparisonType);
            if (i != -1)
            {
                index = i + value.Length;
                return true;
            }
            return false;
        }

       
    }
}
