/*
 * Maps CSV column names to their positions so a row's fields can be read by header name. Both
 * constructors go through Init, which fills the lookup, and GetValue uses GetIndex, returning null
 * when the name is unknown or the row is too short.
 */
using System;
using System.Collections.Generic;

using System.Linq;


namespace OBTAVEL.Web
{
    public class CsvHeader
    {
        public string[] names;
        /// <summary>
        /// Keys compare case-insensitively under the invariant culture, so "Zip" and "ZIP" find the
        /// same column.
        /// </summary>
        SortedDictionary<string, int> sd = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        public CsvHeader(string[] names)
        {
            Init(names);
           
        }

        public CsvHeader(List<string> lnames)
        {
            Init(lnames.ToArray());
        }

        void Init(string[] names)
        {
            this.names = names;
            for (int i = 0; i < names.Length; i++)
            {
                // A repeated name keeps the index of its last occurrence.
                sd[names[i]] = i;
            }
        }

        /// <summary>
        /// returns index of named column
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int GetIndex(string name)
        {
            if (!sd.ContainsKey(name))return -1;
            return sd[name];
        }

        /// <summary>
        /// Returns string value of named column
        /// </summary>
        /// <param name="values"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetValue(string[] values, string name)
        {
            int i = GetIndex(name);
            if (i >= 0 && i < values.Length)return values[i];
            return null;
        }
    }
}
