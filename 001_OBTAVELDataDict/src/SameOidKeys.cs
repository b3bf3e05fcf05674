/*
 * Groups integer keys into four toner-colour families, each led by a base key. BaseKeyWithSameOid
 * folds any family member to its base key. KeysWithSameOidCsv expands a base key back into its
 * comma-separated family. Key2ParentKey maps a base key to a parent key. BaseKey2ColorBar turns a
 * base key and a value into an HTML bar.
 */
using System.Collections.Generic;

namespace OBTAVEL.DataDict
{
  public class SameOidKeys
  {
    public const int keyBlackToner = 329; // from 2354, 264..
    public const int keyCyanToner = 326;  // from 261..
    public const int keyMagentaToner = 327;  // from 262..
    public const int keyYellowToner = 328;   // from 263..
    public const int keyOkiTotalPageCount = 844;

    /// <summary>
    /// Returns 0 for keys in no family, so 2260 gives 326 while 500 gives 0.
    /// </summary>
    public static int BaseKeyWithSameOid(int iKey)
    {
      if (iKey==2354 || iKey==264 || iKey==3474 || iKey==2289 || iKey==2267 || iKey==keyBlackToner  || iKey==2864 || iKey==2263 )
        iKey = keyBlackToner;
      else if (iKey == 261 || iKey == keyCyanToner  || iKey==2260 || iKey==2286 || iKey==2861 || iKey==4617 )
        iKey = keyCyanToner;
      else if (iKey == 262 || iKey == keyMagentaToner || iKey==2261 || iKey==2287 || iKey==2862 )
        iKey = keyMagentaToner;
      else if (iKey == 263 || iKey == keyYellowToner || iKey==2262 || iKey==2288 || iKey==2863 )
        iKey = keyYellowToner;
      else
        iKey = 0;
      return iKey;
    }


    /// <summary>
    /// Filled on the first Key2ParentKey call and shared by all later calls.
    /// </summary>
    static SortedDictionary<int, int> dKey2ParentKey = null;
    public static int Key2ParentKey(int iKey)
    {
      if (dKey2ParentKey == null)
      {
        dKey2ParentKey = new SortedDictionary<int, int> { 
          { keyBlackToner, 469 },
          { keyCyanToner, 466 },
          { keyMagentaToner, 467 },
          { keyYellowToner, 468 }
        };
      }

      // Keys without an entry come back unchanged, so 844 returns 844 while 326 returns 466.
      if (!dKey2ParentKey.ContainsKey(iKey))
        return iKey;
      else
        return dKey2ParentKey[iKey];
    }




    /// <summary>
    /// Only base keys expand, so 326 yields six keys while a member such as 2260 yields just
    /// "2260".
    /// </summary>
    public static string KeysWithSameOidCsv(int iKey)
    {
      string sKeysCsv;
      if (iKey == keyCyanToner)
        sKeysCsv = "261,326,2260,2286,2861,4617";
      else if (iKey == keyMagentaToner)
        sKeysCsv = "262,327,2261,2287,2862";
      else if (iKey == keyYellowToner)
        sKeysCsv = "263,328,2262,2288,2863";
      else if (iKey == keyBlackToner)
        sKeysCsv = "2354,264,3474,2289,2267,329,2864,2263";
      else
        sKeysCsv = iKey.ToString();
      return sKeysCsv;
    }

    public static string OkiTonerKeys()
    {
      // The four families are followed by four more keys that belong to no family.
      return KeysWithSameOidCsv(SameOidKeys.keyCyanToner) + ","
        + KeysWithSameOidCsv(SameOidKeys.keyMagentaToner) + ","
        + KeysWithSameOidCsv(SameOidKeys.keyYellowToner) + ","
        + KeysWithSameOidCsv(SameOidKeys.keyBlackToner)
        + ",3391,3392,3393,3394";
    }

    public static string OkiTonersAndCountsKeys()
    {
      // Unlike the other lists, this one uses ", " with a space after the first key.
      return keyOkiTotalPageCount + ", " + OkiTonerKeys();
    }

    public static string BaseKey2ColorBar(string sValue, int baseKey)
    {
      string color=null;
      if (baseKey == keyBlackToner)
        color = "black";
      else if (baseKey == keyCyanToner)
        color = "cyan";
      else if (baseKey == keyMagentaToner)
        color = "magenta";
      else if (baseKey == keyYellowToner)
        color = "yellow";
      // sValue becomes the pixel width, so "45" with 326 gives a cyan image 45 wide; an unknown
      // key or empty value gives null.
      if (color != null && !string.IsNullOrEmpty(sValue))
        return "% <img src='img/dot_" + color + ".gif' width='" + sValue + "' height='10'>"; ;
      return null;
    }

  }
}
