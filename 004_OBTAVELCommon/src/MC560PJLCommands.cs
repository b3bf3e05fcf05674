/*
 * Builds, once per instance, a block of PJL inquiry lines for a set of property keys and a map
 * from each command's text back to the key it was issued for. GetPJLCommandsForMC560 walks the key
 * list in order, resolves each key to its parent through the data dictionary, filters by the
 * optional selection, and calls AddPJLCommand to append each line. The command text, the map and
 * the last command issued are then read through the properties.
 */
using System;
using System.Collections.Generic;
using System.Text;

using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Common
{
    public class MC560PJLCommands
    {
        /// <summary>
        /// Rebuilt each time GetPJLCommandsForMC560 runs; a later key that yields the same map text
        /// overwrites the earlier entry.
        /// </summary>
        Dictionary<string, int> dPJL2Key;
        string strPJLCommands;  // don't want to create a new list by "GetPJLCommandsForMC560" per each client for scale.
        /// <summary>
        /// Last non-empty command from the main key loop; lines added for capability max keys never
        /// set it.
        /// </summary>
        string strPJLLastCommand;

        public MC560PJLCommands(List<int> lstAllMC560Keys, List<int> lstSelectedProperties)
        {
            strPJLCommands = GetPJLCommandsForMC560(lstAllMC560Keys, lstSelectedProperties);
        }

        public Dictionary<string, int> PJL2Key
        {
            get { return dPJL2Key; }
        }

        public string PJLCommands
        {
            get { return strPJLCommands; }
        }

        public string LastPJLCommand
        {
            get { return strPJLLastCommand; }
        }

        string GetPJLCommandsForMC560(List<int> lstAllMC560Keys, List<int> lSelectedProperties)
        {
            Dictionary<int, int> d = PsvConfig.datadict.Key2ParentKey;

            string lastPJL = string.Empty;
            StringBuilder sb = new StringBuilder();
            dPJL2Key = new Dictionary<string, int>();

            foreach (int key in lstAllMC560Keys)
            {
                int parentKey = 0;
                // The model key is its own parent; any other key without an entry in Key2ParentKey
                // is skipped entirely.
                if (key == Engine.KEY_MODEL)
                    parentKey = Engine.KEY_MODEL;
                else
                {
                    if (!d.ContainsKey(key)) continue;
                    parentKey = d[key];
                }

                // if selected properties defined
                // AND contained in selection 
                if (lSelectedProperties == null ||
                    lSelectedProperties.Contains(parentKey))
                {
                    // Code reaches this point when the selection is null, which takes every key,
                    // or when it contains the parent key, not the key itself. If the parent has a
                    // capability max key, that line comes just before the key's own line, with the
                    // max key passed as its own parent.
                    if (PSVPrinter.CapabilityKey2MaxKey.ContainsKey(parentKey))
                    {
                        int maxkey = PSVPrinter.CapabilityKey2MaxKey[parentKey];
                        AddPJLCommand(sb, maxkey, maxkey);
                    }

                    string pjl = AddPJLCommand(sb, key, parentKey);
                    if (!string.IsNullOrEmpty(pjl))
                    {
                        lastPJL = pjl;
                    }
                }
            }

            strPJLLastCommand = lastPJL;
            strPJLCommands = sb.ToString();

            return strPJLCommands;
        }

        string AddPJLCommand(StringBuilder sbPJLCommand, int iKey, int iParentKey)
        {
            string sPJLCommand = null;

            // The PJL name comes from the parent key while the map stores iKey, so child keys that
            // share a parent produce the same command text.
            string pjl = PsvConfig.datadict.GetPJLString(iParentKey);
            if (iKey == Engine.KEY_MODEL)
            {
                sPJLCommand = "@PJL " + pjl;
                dPJL2Key[pjl] = iKey;
            }
            else
            {
                if (pjl == "_STATUS_DISPLAY_")
                {
                    sPJLCommand = "@PJL INFO STATUS";
                    // This entry is stored under a fixed text and value, not under iKey.
                    dPJL2Key["ONLINE"] = 124;
                }
                else
                {
                    // Empty names and names starting with an underscore produce no line and return
                    // null, which the caller skips when tracking the last command.
                    if (String.IsNullOrEmpty(pjl) || pjl.StartsWith("_")) return null;

                    sPJLCommand = "@PJL DINQUIRE " + pjl;
                    dPJL2Key["DINQUIRE " + pjl] = iKey;
                } 
            }
            sbPJLCommand.Append(sPJLCommand + "\r\n");

            return sPJLCommand;
        }

        /// <summary>
        /// The order of this list sets the order of the generated lines.
        /// </summary>
        public static List<int> MC560_Keys = new List<int>{
            126, 124, 125, 139, 142, 146, 194, 195, 196, 205,
            250, 260, 269, 270, 331, 332, 326, 327, 328, 329,
            2286, 2287, 2288, 2289, 340, 338, 364, 389, 413, 415,
            432, 481, 484, 731, 732, 844, 1417, 1418, 1419, 1420,
            1421, 1422, 1693, 1694, 2640, 2641, 2685, 2686, 2687, 2688,
            3391, 3392, 3393, 3394, 4192, 4424, 4425, 4426, 5188, 5189,
            5190, 5191, 5192, 5193,
        };

        public static List<int> MC560_keys_DC = new List<int>{
            126,
            4192,
            142,
        };
    }
}
