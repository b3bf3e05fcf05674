namespace PSVCore
{
    /// <summary> Formatting of values written into tab-separated lines. </summary>
    public static class FormatUtil
    {
        /// <summary>
        /// Escapes what would break a tab-separated line: a backslash becomes "\\", a tab "\t", a
        /// carriage return "\r" and a line feed "\n".
        /// </summary>
        public static string EncodeSpecialChars(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
