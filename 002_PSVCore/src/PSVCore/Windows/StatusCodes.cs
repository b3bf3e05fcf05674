/*
 * Translates PJL status codes reported by a printer into Windows printer status names and a
 * combined numeric status mask. Two lookup tables are loaded lazily from CSV files in folder on
 * first access and then kept for the life of the process, so folder must be set before either
 * table is first read. Pjl2WinStatusName matches a code against the PJL table and falls back to
 * patterns ending in wildcard dots. MapPjl2WinCodes and FilterPjlCodes build on it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PSVCore.Windows
{
    //this class maps PJL codes from a printer, to meaningful Windows status names
    public class StatusCodes
    {
        /// <summary>
        /// Override for the data folder; when null, the data subfolder of the install location is
        /// used. File names are appended directly, so a set value needs a trailing separator.
        /// </summary>
        static string _folder;
        public static string folder
        {
            get
            {
                if (_folder != null)
                    return _folder;

                return PSVCore.PSVAgent.PSVAgentConfig.Local.InstallLocation + @"\data\";
            }
            set { _folder = value; }
        }

        /// <summary>
        /// Maps a PJL code pattern to a Windows status name from PJL_Status_Codes.csv; rows whose
        /// code starts with '-' are skipped, and a repeated code keeps the last row.
        /// </summary>
        public static Dictionary<string, string> dPjlCode2WinName
        {
            get
            {
                if (_dPjlCode2WinName == null)
                {
                    _dPjlCode2WinName = new Dictionary<string, string>();
                    var fileName = folder + "PJL_Status_Codes.csv";

                    var text = File.ReadAllText(fileName);
                    foreach (var d in CsvParser.ParseCsvTextToEnumDicts(text))
                    {
                        var pjlCode = d["Code"];
                        var winStatus = d["Windows_Status"];

                        if (pjlCode.StartsWith("-"))
                            continue;

                        //normalize the PJL code
                        pjlCode = pjlCode.Replace('x','.').Replace('y','.').Replace('z','.').Replace('T','.');

                        // Keys hold '.' for each placeholder character, so a pattern such as
                        // "40xxx" is stored as "40..." to match the dot-padded lookups.
                        _dPjlCode2WinName[pjlCode] = winStatus;
                    }

                }

                return _dPjlCode2WinName;
            }
        }
        static Dictionary<string, string> _dPjlCode2WinName;


        static Dictionary<string, string> _dWinName2Code;
        /// <summary>
        /// Maps a Windows status name to its code text from Win_Status_Codes.csv; rows with an
        /// empty name are skipped.
        /// </summary>
        public static Dictionary<string, string> dWinName2Code
        {
            get
            {
                if (_dWinName2Code == null)
                {
                    _dWinName2Code = new Dictionary<string, string>();
                    var fileName = folder + "Win_Status_Codes.csv";

                    var text = File.ReadAllText(fileName);
                    foreach (var d in CsvParser.ParseCsvTextToEnumDicts(text))
                    {
                        var winName = d["Name"];
                        var winStatus = d["Code"];

                        if (string.IsNullOrEmpty(winName))
                            continue;
                        
                        _dWinName2Code[winName] = winStatus;
                    }

                }

                return _dWinName2Code;
            }
        }

        /// <summary>
        /// Combines the Windows codes of all PJL codes that resolve to a known status name. Each
        /// matched name is added to winNames when it is not null, even if its code is not valid
        /// hex, and duplicate names are kept.
        /// </summary>
        public static uint MapPjl2WinCodes(IEnumerable<string> pjlCodes, List<string> winNames)
        { 
            //we have to convert all the codes to windows codes first, so that we then can 
            //filter out the duplicates.
            uint winCodes = 0;
            foreach (var pc in pjlCodes)
            {
                uint iWinCode;
                var winName = Pjl2WinStatusName(pc);
                if (!string.IsNullOrEmpty(winName) && dWinName2Code.ContainsKey(winName))
                {
                    var winCode = dWinName2Code[winName];
                    if (winNames != null) winNames.Add(winName);
                    // Only codes written as "0x" followed by hex digits count toward the mask.
                    if (winCode.StartsWith("0x") &&
                        uint.TryParse(winCode.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out iWinCode))
                    {
                        // A code is added only if none of its bits are already set, so 0x2 then
                        // 0x8 gives 0xA, and a second 0x2 adds nothing.
                        winCodes += ((winCodes & iWinCode) == 0) ? iWinCode : 0;
                    }
                }
            }
            return winCodes;
        }

        /// <summary>
        /// Keeps, in input order, the codes that map to any Windows status name.
        /// </summary>
        public static List<string> FilterPjlCodes(List<string> pjlCodes)
        {
            var pjlFiltered = new List<string>();
            foreach (var code in pjlCodes)
            {
                if (Pjl2WinStatusName(code) != null)
                    pjlFiltered.Add(code);
            }
            return pjlFiltered;
        }

        /// <summary>
        /// Tries the full code first, then replaces trailing characters with dots one at a time;
        /// for "40021" it looks up "40021", "4002.", "400..", "40..." and "4....", and returns the
        /// first hit or null.
        /// </summary>
        public static string Pjl2WinStatusName(string pjlCode)
        {
            for (int i = pjlCode.Length; i > 0; i--)
            {
                var partCode = pjlCode.Substring(0, i) +
                    ((i < pjlCode.Length) ? "......".Substring(0, pjlCode.Length - i) : "");

                if (dPjlCode2WinName.ContainsKey(partCode))
                {
                    return dPjlCode2WinName[partCode];
                }
            }
            return null;
        }
    }
}
