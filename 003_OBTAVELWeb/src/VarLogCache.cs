/*
 * Holds in static fields an in-memory cache of integer time/value samples, first by printer id and
 * then by key. InitCache must create the outer map before AddToCache or GetListTV is used, because
 * both dereference it without a null check. ClearCache drops the map and resets the date range and
 * counters. Samples are appended unsorted and are merged into newest-first order only when a list
 * is read.
 */
using PSVCore;
using OBTAVEL.Common;
using System.Collections.Generic;
using System;
namespace OBTAVEL.Web
{
    public class VarLogCache
    {
        public static DateTime dtStart;
        public static void ClearCache()
        {
            sdP2K2L = null;
            dtFrom = DateTime.MaxValue;
            dtTo = DateTime.MinValue;
            countAll = countInt = countTV = countPK = 0;
        }

        /// <summary>
        /// Loads the count stored by SetLastCount, with 0 passed as the fallback.
        /// </summary>
        private static void GetLastCount()
        {
            lastCount = ConfigXml.GetAttrInt("VarLogCacheLastCount", 0);
        }
        internal static void SetLastCount()
        {
            ConfigXml.SetAttr("VarLogCacheLastCount", countAll);
        }

        public static void InitCache()
        {
            sdP2K2L = new SortedDictionary<int, SortedDictionary<int, ListTV>>();
            GetLastCount();
        }

        public static bool IsEmpty { get { return sdP2K2L == null; } }

        public static void AddToCache(int p_id, int key, int t, int iValue)
        {
            // Keys go through SameOidKey both here and in GetListTV, so equivalent keys share one
            // list.
            key = OBTAVEL.Common.Database.SameOidKeys.SameOidKey(key);

            if (!sdP2K2L.ContainsKey(p_id))
            {
                sdP2K2L[p_id] = new SortedDictionary<int, ListTV>();
            }
            SortedDictionary<int, ListTV> sdK2L = sdP2K2L[p_id];

            if (!sdK2L.ContainsKey(key))
            {
                sdK2L[key] = new ListTV();
                // countPK counts distinct printer/key lists, while countTV counts every sample
                // added.
                countPK++;
            }
            ListTV l = sdK2L[key];
            l.AddItem(new TV { t = t, v = iValue });
            countTV++;
        }

        /// <summary>
        /// Returns null when the printer or key has no samples, not an empty list.
        /// </summary>
        public static ListTV GetListTV(int p_id, int key)
        {
            key = OBTAVEL.Common.Database.SameOidKeys.SameOidKey(key);
            if (!sdP2K2L.ContainsKey(p_id))
            {
                return null;
            }
            SortedDictionary<int, ListTV> sdK2L = sdP2K2L[p_id];
            if (!sdK2L.ContainsKey(key))
            {
                return null;
            }
            return sdK2L[key];
        }

        public static DateTime dtFrom = DateTime.MaxValue;
        public static DateTime dtTo = DateTime.MinValue;
        public static SortedDictionary<int, SortedDictionary<int, ListTV>> sdP2K2L = null;
        public static bool isLoading = false;
        public static int countTV = 0;
        public static int countPK = 0;
        public static int countAll = 0;
        public static int countInt = 0;
        public static int lastCount = 0;

        /// <summary>
        /// Keeps sorted samples apart from newly added ones, so adding costs no sort until the next
        /// read.
        /// </summary>
        public class ListTV
        {
            List<TV> sortedItems;
            List<TV> newItems;

            /// <summary>
            /// New items are sorted newest first and the older sorted items are appended after
            /// them. The merged list stays in order only when every new t is at least the largest t
            /// already sorted.
            /// </summary>
            public IEnumerable<TV> GetSortedItems()
            {
                if (newItems != null)
                {
                    newItems.Sort();
                    if (sortedItems != null)
                    {
                        newItems.AddRange(sortedItems);
                    }
                    sortedItems = newItems;
                    newItems = null;
                }
                if (sortedItems == null)
                {
                    return new List<TV>();
                }
                return sortedItems;
            }

            public void AddItem(TV item)
            {
                if (newItems == null)
                {
                    newItems = new List<TV>();
                }
                newItems.Add(item);
            }
        }
        public class TV : IComparable
        {
            public int t;
            public int v;
            public int CompareTo(object obj)
            {
                TV t2 = (TV)obj;
                // Orders by t descending, so a larger t, meaning later, sorts first.
                return (this.t < t2.t) ? 1 : (this.t > t2.t) ? -1 : 0;
            }
        }
    }
}
