/*
 * Reads the text header of a spooled print job line by line and gathers job facts into one
 * name-to-value dictionary: user, document, device model, host, account id and any key/value
 * settings. Lines are scanned until the first ENTER LANGUAGE=PCL or %%BeginProlog line, so both
 * PJL lines and PostScript comment lines feed the same dictionary. Each recognised line prefix
 * routes to one of two helpers: SplitAndSave for "key<delimiter>value" text, and
 * ParseAndStoreFieldValue for a value between a start and an end marker. Because entries are
 * assigned by key, a later line overwrites an earlier value under the same name. GetValue and
 * DeviceModel then read from the returned dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PSVCore.Printing
{
    public class PrintFileParser
    {
        /// <summary>
        /// Header line prefixes. OKIAUXJOBINFO lines carry a key=value pair inside the DATA quotes,
        /// and AUXJOBINFO lines carry the pair directly after the prefix.
        /// </summary>
        private const string pjlOkiAux = "@PJL OKIAUXJOBINFO DATA=\"";
        private const string pjlAux = "@PJL AUXJOBINFO ";
        private const string pjlComment = "@PJL COMMENT";

        /// <summary>
        /// Dictionary key for the device model, used by the comment branch, the %%TargetDevice
        /// branch and DeviceModel. As a non-const static it can be reassigned, which changes the
        /// key for every later parse and lookup.
        /// </summary>
        public static string nameDeviceModel = "Device Name";

        /// <summary>
        /// PostScript comment prefixes. The %%TargetDevice value ends at the closing parenthesis,
        /// and the other three run to the end of the line.
        /// </summary>
        private const string psTargetDevice = "%%TargetDevice: (";
        private const string psEFFor_UserName = "%%EFFor: ";
        private const string psFor_UserName = "%%For: ";
        private const string psTitle_DocumentName = "%%Title: ";
        // Parse the print file header into a name to value dictionary
        public static Dictionary<string, object> ParsePjlHeader(string filename)
        {
            Dictionary<string, object> dName2Value = new Dictionary<string, object>();
            using (StreamReader file = new StreamReader(filename))
            {
                // The first line must begin with the escape character followed by %-12345X@PJL, or
                // the file is rejected before anything is stored. An empty file never reaches the
                // check and yields an empty dictionary.
                string uelPjl = ((char)0x1B) + "%-12345X@PJL";
                int lineNumber = 0;
                while (true)
                {
                    lineNumber++;
                    string line = file.ReadLine();
                    if (line == null)
                        break;
                    if (lineNumber == 1 && line.StartsWith(uelPjl) == false)
                        throw new ApplicationException("not a print file.");

                    if (line.StartsWith(pjlOkiAux))
                    {
                        // Takes the text between DATA=" and the next quote. For example, @PJL
                        // OKIAUXJOBINFO DATA="Pages=3" stores Pages with the value 3.
                        int posEndKeyValue = pjlOkiAux.Length;
                        int posEndLine = line.IndexOf('"', posEndKeyValue);
                        string keyvalue = line.Substring(posEndKeyValue, posEndLine - posEndKeyValue);
                        SplitAndSave(dName2Value, keyvalue, '=', null);
                    }
                    else if (line.StartsWith(pjlAux))
                    {
                        // Everything after the prefix is the pair, and quotes are removed from the
                        // value only. For example, JOBNAME="Report" stores JOBNAME with the value
                        // Report.
                        int posEndKeyValue = pjlAux.Length;
                        int posEndLine = line.Length;
                        string keyvalue = line.Substring(posEndKeyValue, posEndLine - posEndKeyValue);
                        SplitAndSave(dName2Value, keyvalue, '=', "\"");
                    }
                    else if (line.IndexOf(pjlComment) >= 0)
                    {
                        // The comment marker is removed wherever it appears, and the rest is
                        // checked for "OKI " plus a listed model. A match stores just the short
                        // model, such as B710. Otherwise the text is split at its first ':' into a
                        // name and a value.
                        line = line.Replace(pjlComment, "");
                        string xipModel = TestXipModel(line);
                        if (string.IsNullOrEmpty(xipModel) == false)
                            dName2Value[nameDeviceModel] = xipModel;
                        else
                            SplitAndSave(dName2Value, line, ':', null);
                    }
                    else if (line.StartsWith("@PJL OKIJOBACCOUNTJOB "))
                    {
                        // Each field is looked up on its own, so a missing field leaves any
                        // earlier value in place. JOBACCOUNTID has no quotes and ends at the next
                        // space, so an id at the very end of the line is not found.
                        ParseAndStoreFieldValue(line, " USERID=\"", "\"", dName2Value, "UserName");
                        ParseAndStoreFieldValue(line, " JOBNAME=\"", "\"", dName2Value, "DocumentName");
                        ParseAndStoreFieldValue(line, " JOBACCOUNTID=", " ", dName2Value, "AccountId");
                    }
                    else //ENTER LANGUAGE=PCL - signals that this is the end of the NT header
                        if (line.StartsWith("@PJL ENTER LANGUAGE=PCL") ||
                            line.StartsWith("@PJL ENTER LANGUAGE = PCL") ||  // this works for PS and PCL files
                            line.StartsWith("%%BeginProlog"))  // there is nothing pjl below here...
                            break;// there is nothing pjl below here...
                        else if (line.IndexOf(psTargetDevice) >= 0)
                        {
                            // Reached only when none of the end-of-header tests matched. The text
                            // between "%%TargetDevice: (" and the next ')' becomes the device
                            // model, replacing a model taken from an earlier comment line.
                            ParseAndStoreFieldValue(line, psTargetDevice, ")", dName2Value, nameDeviceModel);
                        }
                        else if (line.StartsWith(psEFFor_UserName))
                        {
                            // %%EFFor and %%For both write UserName, so whichever appears later in
                            // the header wins.
                            ParseAndStoreFieldValue(line, psEFFor_UserName, null, dName2Value, "UserName");
                        }
                        else if (line.StartsWith(psFor_UserName))
                        {
                            ParseAndStoreFieldValue(line, psFor_UserName, null, dName2Value, "UserName");
                        }
                        else if (line.StartsWith(psTitle_DocumentName))
                        {
                            ParseAndStoreFieldValue(line, psTitle_DocumentName, null, dName2Value, "DocumentName");
                        }
                        else if (line.StartsWith("@PJL SET "))
                        {
                            // Strips the SET prefix and renames JOBNAME to DocumentName. For
                            // example, @PJL SET JOBNAME = "Q3" ends up as DocumentName with the
                            // value Q3 after trimming and quote removal. Only the exact text
                            // "JOBNAME =" with one space is renamed.
                            string keyValue = line.Replace("@PJL SET ", "").Replace("JOBNAME =", "DocumentName =");
                            SplitAndSave(dName2Value, keyValue, '=', "\"");
                        }
                        else if (line.StartsWith("@PJL LJOBINFO "))
                        {
                            //@PJL LJOBINFO USERID = ""(UserName) HOSTID = ""(ComputerName)
                            ParseAndStoreFieldValue(line, " USERID = \"", "\"", dName2Value, "UserName");
                            ParseAndStoreFieldValue(line, " HOSTID = \"", "\"", dName2Value, "ComputerName");
                        }
                }
            }
            return dName2Value;
        }

        /// <summary>
        /// Returns null when the name is absent. Otherwise the value is cast to string; every value
        /// this parser stores is a string.
        /// </summary>
        public static string GetValue(Dictionary<string, object> dName2Value, string name)
        {
            if (dName2Value.ContainsKey(name) == false)
                return null;
            return (string)dName2Value[name];
        }

        public static string DeviceModel(Dictionary<string, object> dName2Value)
        {
            // Example: "OKI B710(PS)" becomes "B710". A null or empty value comes back unchanged,
            // and a '(' at index 0 is kept because only a positive position cuts.
            string deviceModel = GetValue(dName2Value, nameDeviceModel);
            if (string.IsNullOrEmpty(deviceModel))
                return deviceModel;
            deviceModel = deviceModel.Replace("OKI ", "");
            int posFP = deviceModel.IndexOf('(');
            if (posFP > 0)
                deviceModel = deviceModel.Substring(0, posFP);
            return deviceModel;
        }
        /// <summary>
        /// Model names that IsXipModel and TestXipModel match as substrings, tried in array order.
        /// </summary>
        static string[] aXipModels = { "B6500","B710","B720","B730","B930" };
        /// <summary>
        /// True when any listed model occurs anywhere in modelName, so "OKI B730n" matches B730.
        /// Null or empty input gives false.
        /// </summary>
        public static bool IsXipModel(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
                return false;
            foreach (string xipModel in aXipModels)
                if (modelName.IndexOf(xipModel) >= 0)
                    return true;
            return false;
        }
        private static string TestXipModel(string line)
        {
            // Looks for "OKI " followed by each model and returns the short model name. A match
            // starting at position 0 is not counted, because the test is > 0.
            foreach (string xipModel in aXipModels)
                if (line.IndexOf("OKI " + xipModel) > 0)
                    return xipModel;
            return null;
        }
        /// <summary>
        /// splits key = value pair based on delimiter.
        /// removes char seqence from value if supplied: like quotes
        /// </summary>
        /// <param name="dName2Value">IDictionary</param>
        /// <param name="namevalue">key value line</param>
        /// <param name="delimiter">delimiter char: ':', '='</param>
        /// <param name="remove">sequence to remove: like "\""</param>
        private static void SplitAndSave(Dictionary<string, object> dName2Value, string namevalue, char delimiter, string remove)
        {
            // Splits at the first delimiter only, so later delimiters stay in the value. A missing
            // delimiter, or one at position 0 with no name before it, stores nothing. With '=',
            // the text " A = b=c " stores A with the value "b=c".
            int posEq = namevalue.IndexOf(delimiter);
            if (posEq <= 0)
                return;
            string name = namevalue.Substring(0, posEq).Trim();
            string value = namevalue.Substring(posEq + 1).Trim();
            if (!string.IsNullOrEmpty(remove))
                value = value.Replace(remove, "");
            dName2Value[name] = value;
        }
        private static void ParseAndStoreFieldValue(string line, string fieldStart, string fieldEnd, Dictionary<string, object> dName2Value, string name)
        {
            // A null result leaves any existing entry untouched, so a field missing from this line
            // does not erase a value found earlier.
            string value = ParseFieldValue(line, fieldStart, fieldEnd);
            if (value != null)
                dName2Value[name] = value;
        }
        /// <summary>
        /// parse a value from a line. starts at fieldStart, ends at fieldEnd
        /// </summary>
        /// <param name="line"></param>
        /// <param name="fieldStart"></param>
        /// <param name="fieldEnd">if null oor empty fieldEnd - parses to the end of line</param>
        /// <returns></returns>
        private static string ParseFieldValue(string line, string fieldStart, string fieldEnd)
        {
            // Uses the first occurrence of fieldStart. With an end marker, the value runs up to
            // the next marker after it, and an empty value (end marker right at the start) returns
            // null, the same as a missing start. For example, ` USERID="bob" x` with start `
            // USERID="` and end `"` gives bob.
            int posValueStart = line.IndexOf(fieldStart);
            if (posValueStart < 0)
                return null;
            posValueStart += fieldStart.Length;

            string value;
            if (string.IsNullOrEmpty(fieldEnd))
                value = line.Substring(posValueStart);
            else
            {
                int posValueEnd = line.IndexOf(fieldEnd, posValueStart);
                if (posValueEnd <= posValueStart)
                    return null;
                value = line.Substring(posValueStart, posValueEnd - posValueStart);
            }
            return value;
        }
    }
}
