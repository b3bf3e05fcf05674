/*
 * Holds the numeric data-dictionary keys and SNMP OID strings the program uses, plus helpers that
 * link the two. Key gives fixed key numbers, and EqVarKeys expands a key into itself and its
 * sub-variables using PsvConfig.datadict. Oid pairs some keys with hard-coded OIDs in Keys2Oids
 * and finds others through the data dictionary under the SNMP id from Language. It also caches the
 * power-save OIDs on first read. Every dictionary lookup reads PsvConfig.datadict when it is
 * called, so that must be set first.
 */
using System.Collections.Generic;
using System.Text;

using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Key numbers are plain constants. The names ending in 1 hold numbers of their own and are not
    /// derived from the similarly named keys.
    /// </summary>
    public static class Key
    {
        public const int keySysName = 122;
        public const int keySysLocation = 123;
        public const int keyVelrotroModelName = 194;
        public const int keySysContact = 422;
        public const int keyIpAddress = 450;
        public const int keyMacAddress = 389;
        public const int keyMacAddress2 = 2768;
        public const int keyDnsAddress = 3055;
        public const int keyAssetNumber = 2641;

        public const int OnlineStatus = 124;
        public const int PrinterState = 4315;
        public const int Manufacturer = 481;
        public const int SerialNumber = 1351;
        public const int VelrotroSerialNum = 2640;
        public const int PrinterMibSerialNum = 3425;
        public const int ColorPages = 2738;
        public const int MonoPages = 2739;
        public const int TotalPages = 342;
        public const int keySysName1 = 4426;
        public const int keySysLocation1 = 4424;
        public const int keySysContact1 = 4425;
        public const int keyDescription = 484;
        public const int keyControlPanelMsg = 125;
        public const int PowerSaveEnable = 195;
        public const int PowerSaveTimeout = 196;
        public const int PrinterGroups = 474;

        public const int SecurityPage = 9008;
        public const int DefaultPassword = 9009;
        public const int AttemptedPassword = 9010;
        public const int VerifiedPassword = 9011;


        // keys returned in DB are always parent keys only ( no subvars )
        // when looking for status code checks, sometimes we want to include subvars in the list
        public static IEnumerable<int> EqVarKeys(int key)
        {
            // Because this is an iterator, nothing runs until it is enumerated. The key itself is
            // yielded first even when the dictionary has no entry for it, so the sequence always
            // starts with the key passed in.
            yield return key;
            KeyElement k = PsvConfig.datadict.GetKey(key);
            // If the key has no entry or no sub-variable list, only the key is yielded. A key with
            // two sub-variables yields three values, parent first.
            if (k != null && k.alSubVars != null)
                foreach (KeyElement i in k.alSubVars)
                    yield return i.iKey;
        }

    }




    /// <summary>
    /// The OID constants are in dotted notation. key_CU_FirmWare and key_PU_FirmWare are key
    /// numbers kept beside the matching firmware OIDs rather than in Key.
    /// </summary>
    public class Oid
    {
        public const string MACAddress = "1.3.6.1.2.1.2.2.1.6.1";
        public const string MACAddress2 = "1.3.6.1.2.1.2.2.1.6.2";
        public const string VelrotroModelName = "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0";
        public const string SysLocation = "1.3.6.1.2.1.1.6.0";
        public const string PrtGeneralReset = "1.3.6.1.2.1.43.5.1.1.3.1";
        public const string SysObjectID = "1.3.6.1.2.1.1.2.0";          
        public const string SysName = "1.3.6.1.2.1.1.5.0";
        public const string SysContact = "1.3.6.1.2.1.1.4.0";
        public const string Manufacturer = "1.3.6.1.2.1.43.8.2.1.14.1.1";
        public const string VelrotroSerialNum = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0";
        public const string PrinterMibSerialNum = "1.3.6.1.2.1.43.5.1.1.17.1";
        public const string Description = "1.3.6.1.2.1.25.3.2.1.3.1";
        public const string ControlPanelMsg = "1.3.6.1.4.1.2001.1.1.1.1.2.20.0";
        public const string CU_FirmWare = "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0";
        public const string PU_FirmWare = "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0";

        public const int key_CU_FirmWare = 731;
        public const int key_PU_FirmWare = 732;

        public static string Key2Oid(int iKey)
        {
            // Takes the OID from the Name of the key's SNMP-language entry in the data dictionary,
            // unlike Keys2Oids, which uses the hard-coded strings.
            return PsvConfig.datadict.GetString(iKey, Language.SNMP).Name;
        }

        public static SortedDictionary<int, string> Keys2Oids()
        {
            // A new map sorted by key number is built on each call, holding only eight keys.
            // SortedDictionary.Add throws on a duplicate, so every key added here must be
            // distinct.
            SortedDictionary<int, string> d = new SortedDictionary<int, string>();
            d.Add(Key.keyMacAddress, MACAddress);
            d.Add(Key.keyMacAddress2, MACAddress2);
            d.Add(Key.Manufacturer, Manufacturer);
            d.Add(Key.VelrotroSerialNum, VelrotroSerialNum);
            d.Add(Key.PrinterMibSerialNum, PrinterMibSerialNum);

            d.Add(Key.keyVelrotroModelName, VelrotroModelName);
            d.Add(Key.keyDescription, Description);
            d.Add(Key.keyControlPanelMsg, ControlPanelMsg);
            return d;
        }

        private static string _powerSaveTimeout;
        public static string PowerSaveTimeout
        {
            get
            {
                // The first read fetches the OID from the data dictionary and later reads reuse
                // it. A null result is not kept, so the lookup repeats until it returns a value.
                if (_powerSaveTimeout == null)
                    _powerSaveTimeout = PsvConfig.datadict.GetKey(Key.PowerSaveTimeout).sOID;
                return _powerSaveTimeout;
            }
        }

        private static string _powerSaveEnable;
        public static string PowerSaveEnable
        {
            get
            {
                // Uses the same lazy lookup as PowerSaveTimeout, keyed on Key.PowerSaveEnable.
                if (_powerSaveEnable == null)
                    _powerSaveEnable = PsvConfig.datadict.GetKey(Key.PowerSaveEnable).sOID;
                return _powerSaveEnable;
            }
        }
    }

    /// <summary>
    /// Language ids for data-dictionary lookups. SNMP selects the OID text in Key2Oid, and
    /// DEFAULT_ID aliases English, so both equal 11.
    /// </summary>
    public class Language
    {
        public const int PJL = 2;
        public const int SNMP = 3;
        public const int English = 11;
        public const int DEFAULT_ID = English;
    }
}
