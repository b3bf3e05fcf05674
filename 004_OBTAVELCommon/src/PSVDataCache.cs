/*
 * Keeps one lazily created, process-wide instance that maps each RS_ID to its PSVData. Each entry
 * is built through PSVData.NewOBTAVELData on its first request, and later requests get the same
 * object back. Clear sets an entry's state to Old before dropping it, so code still holding that
 * object can see it has been replaced. The next Get then rebuilds the entry.
 */
global using OBTAVELDataCache = OBTAVEL.Common.PSVDataCache;
using System.Collections.Generic;
using System.Data.SqlTypes;
using OBTAVEL.DataDict;
using PSVCore;

namespace OBTAVEL.Common
{
    public class PSVDataCache
    {
        private static PSVDataCache _cache = null;
        private static object _lock = new object();

        SortedDictionary<int, PSVData> dRS_ID2PSVData = new SortedDictionary<int, PSVData>();

        private PSVDataCache() { }

        public static PSVData Get()
        {
            return Get(0, null);
        }

        /// <summary>
        /// Checks first without the lock and again inside it, so a miss creates the singleton and
        /// the entry only once. pdb is used only when an entry is built; on a hit it is ignored.
        /// </summary>
        public static PSVData Get(int RS_ID, PsvDatabase pdb)
        {
            if (_cache == null || !_cache.dRS_ID2PSVData.ContainsKey(RS_ID))
            {
                lock (_lock)
                {
                    if (_cache == null)
                    {
                        _cache = new PSVDataCache();
                    }
                    if (!_cache.dRS_ID2PSVData.ContainsKey(RS_ID))
                    {
                        _cache.dRS_ID2PSVData[RS_ID] = PSVData.NewOBTAVELData(RS_ID, pdb);
                    }
                }
            }
            return _cache.dRS_ID2PSVData[RS_ID];
        }
        /// <summary> As Get(): the local site's entry (RS_ID 0). </summary>
        public static void Clear()
        {
            Clear(0);
        }

        public static void Clear(int RS_ID)
        {
            if (_cache != null && _cache.dRS_ID2PSVData.ContainsKey(RS_ID))
            {
                lock (_lock)
                {
                    if (_cache != null && _cache.dRS_ID2PSVData.ContainsKey(RS_ID))
                    {
                        _cache.dRS_ID2PSVData[RS_ID].state = PSVData.States.Old;
                    }
                    _cache.dRS_ID2PSVData.Remove(RS_ID);
                }
            }
        }
    }
}
