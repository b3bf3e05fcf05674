namespace System.Collections.Generic
{
    public static class StringCollectionExtension
    {
        /// <summary> Whether the list holds value (ordinal comparison). </summary>
        public static bool Contains(this IEnumerable<string> list, string value)
        {
            return Contains(list, value, StringComparison.Ordinal);
        }

        public static bool Contains(this IEnumerable<string> list, string value, StringComparison comparisonType)
        {
            foreach (string s in list)
                if (string.Equals(s, value, comparisonType))
                    return true;
            return false;
        }

        /// <summary>
        /// Removes the first value equal to value under comparisonType.
        /// </summary>
        public static void Remove(this UniqueValueList<string> list, string value, StringComparison comparisonType)
        {
            foreach (string s in list)
                if (string.Equals(s, value, comparisonType))
                {
                    list.Remove(s);
                    return;
                }
        }
    }
}
