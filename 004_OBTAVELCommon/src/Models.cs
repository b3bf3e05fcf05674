/*
 * Lists printer model-name fragments and tests a model name against one list at a time through the
 * ContainsInv extension. IsMjlModel instead asks the printer's cached option-board condition.
 * B6500TonerKeys is built once from the data dictionary's subkeys and cached in a static list that
 * every later call shares.
 */
using System;
using System.Collections.Generic;
using PSVCore;
using Microsoft.Win32;
using System.Security.Principal;
using OBTAVEL.DataDict;
using OBTAVEL.Common;

namespace OBTAVEL.Common
{
    public class Models
    {
        public static readonly string[] TopAccessModels = { "1145 MFP" };
        public static readonly string[] OkiModels = { "C9650", "C5500", "C710" };
        public static readonly string[] OkiPjlModels = { "MC860", "B410", "C8600" };
        public static readonly string[] XeroxModels = { "3635MFP" };
        public static readonly string[] B4x0 = { "B410", "B420", "B430" };
        public static readonly string[] B4600 = { "B4600" };
        public static readonly string[] B4350 = { "B4350" };
        public static readonly string[] MB4x0MFP = { "MB460", "MB470", "MB480","MPS480mb" };
        public static readonly string[] OutputManagementModels = { 
            "CX4545","CX3535",
            "MB760","MB770",
            "MC760","MC770","MC780",
            "MPS4900mb",
            "MPS5502mb","MPS3537mc","MPS4242mc",
            "ES7170 MFP", "ES7170 MFP",
            "ES7460 MFP", "ES7470 MFP", "ES7480 MFP",
            "ES9475 MFP", "ES9465 MFP", "ES9455 MFP"};
        public static readonly string[] NPAPModels = { "MB780", "MB790", "MPS5500mb", "MPS5500mbf" };
        public static readonly string[] XIPJobAcountingModels = { "B6250", "B6500", "B710n", "B720n", "B730n", "B930" };
        public static readonly string[] FXJobAcountingModels = { "B6300", "B6200" }; 

        /// <summary>
        /// Each name test hands one whole list to ContainsInv, so the result rests on how that
        /// extension matches the fragments against modelName.
        /// </summary>
        public static bool IsFXJobAccountingModel(string modelName)
        {
            return modelName.ContainsInv(FXJobAcountingModels);
        }

        public static bool Is1145MFP(string modelName)
        {
            return modelName.ContainsInv(TopAccessModels);
        }

        public static bool IsXIPJobAccountingModel(string modelName)
        {
            return modelName.ContainsInv(XIPJobAcountingModels);
        }

        public static bool IsNewMB4x0(string modelName)
        {
            return modelName.ContainsInv(MB4x0MFP);
        }

        public static bool IsNPAPModel(string modelName)
        {
            return modelName.ContainsInv(NPAPModels);
        }

        /// <summary>
        /// Checks a cached condition on the printer object; the model name plays no part.
        /// </summary>
        public static bool IsMjlModel(PSVPrinter p)
        {
            return p.CheckCondCached((int)DDK.COND_Models_Option_Board);
        }

        public static bool IsOutputManagementModel(string modelName)
        {
            return modelName.ContainsInv(OutputManagementModels);
        }

        public static string OutputManagementDefaultPassword()
        {
            return "123456"; 
        }

        /// <summary>
        /// Null until the first read of B6500TonerKeys. After that the same list instance is
        /// returned, so a caller that changes it changes it for every later caller.
        /// </summary>
        static List<int> _B6500TonerKeys = null;
        public static List<int> B6500TonerKeys
        {
            get
            {
                if (_B6500TonerKeys == null)
                {
                    _B6500TonerKeys = new List<int>();
                    KeyElement ke = PsvConfig.datadict.GetKey((int)DDK.KEY_B6500_Toner_remaining_level);
                    // Subkeys keep the data dictionary's order, and only the one whose iKey is
                    // 1636 is left out.
                    foreach (KeyElement ke2 in ke.alSubkeys)
                    {
                        if (ke2.iKey != 1636)
                            _B6500TonerKeys.Add(ke2.iKey);
                    }
                }
                return _B6500TonerKeys;
            }
        }

        /// <summary>
        /// modelName is not consulted, so the answer depends on iKey alone. For example, a listed
        /// key returns true whatever model name is passed.
        /// </summary>
        public static bool IsB6500TonerKey(string modelName, int iKey)
        {
            return B6500TonerKeys.Contains(iKey);
        }

        
        
    }
}
