/*
 * Finds the deepest key whose condition p accepts, searching subkeys depth-first in list order.
 */
using OBTAVEL.DataDict;
using PSVCore;
using System.Collections.Generic;

namespace OBTAVEL.Common
{
  public class DataDictUtil
  {
    public static KeyElement StrictConditionMatch_SubkeyPrior(KeyElement root, OBTAVELPrinter p)
    {
      int iCond = root.iCondition;
      // A condition of zero counts as no match, so that key and its whole subtree are skipped.
      if (iCond == 0)
        return null;
      if (!p.CheckCond(iCond, false))
        return null;

      List<KeyElement> als = root.alSubkeys;
      bool subkeys = als != null && als.Count > 0;
      if(subkeys)
      {
        foreach (KeyElement ke in root.alSubkeys)
        {
          KeyElement k = StrictConditionMatch_SubkeyPrior(ke, p);
          if (k != null)
            return k;
        }
      }
      // Reached when no subkey matched, or when there are none.
      return root;
    }
  }
}
