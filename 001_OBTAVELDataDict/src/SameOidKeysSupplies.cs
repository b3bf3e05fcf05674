/*
 * Groups supply keys under one base key per toner colour and converts between member keys, base
 * keys and a second set of parent ids. BaseKeyWithSameOid and KeysWithSameOidCsv hold the same
 * four colour groups in both directions. GetEqKey adds ids 466 to 469, and Key2ParentKey maps the
 * four colour base keys back to those ids. The remaining methods build CSV key lists and an HTML
 * colour bar. All state is static, and the parent map is built on first use.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.DataDict
{
    public class SameOidKeysSupplies
    {
        private static SortedDictionary<int, int> dKey2ParentKey = null;
        public const int keyBlackToner = 329;
        public const int keyCyanToner = 326;
        public const int keyMagentaToner = 327;
        public const int keyYellowToner = 328;
        public const int keyWhiteToner = 5264;
        public const int keyClearToner = 5265;

        public const int keyVelrotroTotalPageCount = 844;
     
        /// <summary>
        /// Returns the colour base key for any group member; for example, 2260 gives 326 and 2864
        /// gives 329. White and clear map to themselves, and any other key gives 0.
        /// </summary>
        public static int BaseKeyWithSameOid(int iKey)
        {
            if( iKey == 2354 || 
                iKey == 264 ||
                iKey == 3474 ||
                iKey == 2289 || 
                iKey == 2267 || 
                iKey == keyBlackToner || 
                iKey == 2864 || 
                iKey == 2263
                )
            {
                iKey = keyBlackToner;
            } 
            else if ( iKey == 261 || 
                      iKey == keyCyanToner || 
                      iKey == 2260 || 
                      iKey == 2286 || 
                      iKey == 2861 || 
                      iKey == 4617 
                    )
            {
                iKey = keyCyanToner;
            }
            else if ( iKey == 262 || 
                      iKey == keyMagentaToner || 
                      iKey == 2261 || 
                      iKey == 2287 || 
                      iKey == 2862 
                    )
            {
                iKey = keyMagentaToner;
            }
            else if ( iKey == 263 || 
                      iKey == keyYellowToner || 
                      iKey == 2262 || 
                      iKey == 2288 || 
                      iKey == 2863 
                    )
            {
                iKey = keyYellowToner;
            }
            else if ( iKey == keyWhiteToner)
            {
                iKey = keyWhiteToner;
            }
            else if ( iKey == keyClearToner)
            {
                iKey = keyClearToner;
            }
            else
            {
                iKey = 0;
            }
            return iKey;
        }

        /// <summary>
        /// 466, 467, 468 and 469 map to the cyan, magenta, yellow and black base keys. Other keys
        /// go through BaseKeyWithSameOid, so unknown keys give 0.
        /// </summary>
        public static int GetEqKey(int key)
        {
            int k;
            switch (key)
            {
                case 466:
                    k = keyCyanToner;
                    break;
                case 467:
                    k = keyMagentaToner;
                    break;
                case 468:
                    k = keyYellowToner;
                    break;
                case 469:
                    k = keyBlackToner;
                    break;
                default:
                    k = BaseKeyWithSameOid(key);
                    break;
            }
            return k;
        }

        /// <summary>
        /// Inverse of the four explicit cases in GetEqKey, so 326 gives 466. Only base keys are in
        /// the map, so a member such as 2260, or any unknown key, comes back unchanged.
        /// </summary>
        public static int Key2ParentKey(int iKey)
        {
            if (dKey2ParentKey == null)
            {
                SortedDictionary<int, int> dictIkey2IparentKey = new SortedDictionary<int, int>();
                dictIkey2IparentKey.Add(keyBlackToner, 469);
                dictIkey2IparentKey.Add(keyCyanToner, 466);
                dictIkey2IparentKey.Add(keyMagentaToner, 467);
                dictIkey2IparentKey.Add(keyYellowToner, 468);
                dKey2ParentKey = dictIkey2IparentKey;
            }
            if (!dKey2ParentKey.ContainsKey(iKey))
            {
                return iKey; 
            }
            return dKey2ParentKey[iKey]; 
        }

        /// <summary>
        /// Lists the members that BaseKeyWithSameOid maps to each of the four colour bases. For any
        /// other key, white and clear included, the list is just that key.
        /// </summary>
        public static string KeysWithSameOidCsv(int iKey)
        {
            string keys;
            if (iKey == keyCyanToner)
            {
                keys = "261,326,2260,2286,2861,4617";
            }
            else if (iKey == keyMagentaToner)
            {
                keys = "262,327,2261,2287,2862";
            }
            else if (iKey == keyYellowToner)
            {
                keys = "263,328,2262,2288,2863";
            }
            else if (iKey == keyBlackToner)
            {
                keys = "2354,264,3474,2289,2267,329,2864,2263";
            }
            else
            {
                keys = iKey.ToString();
            }
            return keys;
        }

        /// <summary>
        /// The four colour groups joined by commas, followed by four fixed extra keys.
        /// </summary>
        public static string VelrotroTonerKeys()
        {
            return SameOidKeysSupplies.KeysWithSameOidCsv(SameOidKeysSupplies.keyCyanToner) + "," +
                SameOidKeysSupplies.KeysWithSameOidCsv(SameOidKeysSupplies.keyMagentaToner) + "," +
                SameOidKeysSupplies.KeysWithSameOidCsv(SameOidKeysSupplies.keyYellowToner) + "," +
                SameOidKeysSupplies.KeysWithSameOidCsv(SameOidKeysSupplies.keyBlackToner)+
                ",3391,3392,3393,3394" // PSV_KEY_MCS_*
                ;
        }

        /// <summary>
        /// The page-count key comes first, followed by ", " with a space, then the toner list.
        /// </summary>
        public static string VelrotroTonersAndCountsKeys()
        {
            return SameOidKeysSupplies.keyVelrotroTotalPageCount + ", " + SameOidKeysSupplies.VelrotroTonerKeys();
        }

        /// <summary>
        /// Builds an HTML image fragment whose width is sValue. For example, ("40", 327) gives " %
        /// &lt;img src='img/dot_magenta.gif' width='40' height='10'&gt;". An unknown base key or an
        /// empty value yields an empty string.
        /// </summary>
        public static string BaseKey2ColorBar(string sValue, int baseKey)
        {
            string sColor = null;
            if (baseKey == SameOidKeysSupplies.keyBlackToner || baseKey == SameOidKeysSupplies.keyBlackToner)
            {
                sColor = "black";
            }
            else if (baseKey == SameOidKeysSupplies.keyCyanToner)
            {
                sColor = "cyan";
            }
            else if (baseKey == SameOidKeysSupplies.keyMagentaToner)
            {
                sColor = "magenta";
            }
            else if (baseKey == SameOidKeysSupplies.keyYellowToner)
            {
                sColor = "yellow";
            }
            else if (baseKey == SameOidKeysSupplies.keyWhiteToner)
            {
                sColor = "white";
            }
            else if (baseKey == SameOidKeysSupplies.keyClearToner)
            {
                sColor = "clear";
            }
            if (sColor != null && !String.IsNullOrEmpty(sValue))
            {
                return " % <img src='img/dot_" + sColor + ".gif' width='" + sValue + "' height='10'>";
            }
            return "";
        }

    }
}
