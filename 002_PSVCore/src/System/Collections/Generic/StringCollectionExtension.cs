/*
 * Adds string lookup and removal extensions that scan the sequence in order and stop at the first
 * match. The two-argument Contains delegates to the overload with an explicit comparison, using
 * ordinal comparison.
 */
namespace System.Collections.Generic
{
    public static class StringCollectionExtension
    {
        public static bool Contains(this IEnumerable<string> list, string value)
        {
            return list.Contains(value, StringComparison.Ordinal);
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
            // Returns straight after removing, so the loop never goes on over the changed list,
            // and at most one value is removed.
            foreach (string s in list)
                if (string.Equals(s, value, comparisonType))
                {
                    list.Remove(s);
                    return;
                }
        }
    }
}
