/*
 * Turns delimited text into rows of trimmed string cells, and turns printer PJL inquiry responses
 * into flat string dictionaries. CSV text has its line endings normalised and is split into
 * physical lines, and ParseLine parses each line on its own, so blank or malformed lines are
 * dropped. CleanupCsv can rejoin records broken across lines, and CacheTableData keeps parsed
 * files in a static map keyed by path. For PJL, a response is split on the @PJL marker into
 * commands, and each command's lines go through ParseCommandOutput. Blocks announced by a
 * bracketed row count are expanded into keys joined with '|'.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace PSVCore
{
    /// <summary>
    /// Process-wide cache of parsed files, keyed by the exact path string; entries are never
    /// refreshed, so a file changed on disk is read again only after ClearCache.
    /// </summary>
    public class CacheTableData
    {
        static Dictionary<string, List<List<string>>> _dFilePath2Data;
        /// <summary>
        /// Created lazily, so ClearCache can drop every entry just by setting the backing field to
        /// null.
        /// </summary>
        static Dictionary<string, List<List<string>>> dFilePath2Data
        {
            get
            {
                if (_dFilePath2Data == null)
                {
                    _dFilePath2Data = new Dictionary<string, List<List<string>>>();
                }
                return _dFilePath2Data;
            }
        }
        public static List<List<string>> GetParsedCSV(string filePath)
        {
            if (!dFilePath2Data.ContainsKey(filePath))
            {
                // A missing file parses to null, and that null is cached too, so this path keeps
                // returning null until ClearCache, even if the file appears later.
                dFilePath2Data[filePath] = PSVCore.ParseCSV.ParseFile(filePath);
            }
            return dFilePath2Data[filePath];
        }
        public static void ClearCache()
        {
            _dFilePath2Data = null;
        }
    }
    public class ParseCSV
    {
        public string[] arrstrLines;
        private char m_cDelimiter = ',';
        /// <summary>
        /// Always uses a comma delimiter; any other delimiter needs the constructor.
        /// </summary>
        public static List<List<string>> ParseText(string csvText)
        {
            ParseCSV parseCsv = new ParseCSV(csvText, ',');
            return parseCsv.ParseFile();
        }
        public static List<List<string>> ParseFile(string filePath)
        {
            // Returns null, not an empty list, when the file does not exist.
            if (!File.Exists(filePath)) return null;
            string csvText = File.ReadAllText(filePath);
            return ParseText(csvText);
        }
        public ParseCSV(string sFileContent, char cDelimiter)
        {
            // Converting CRLF first and lone CR second turns each CRLF pair into a single newline
            // rather than two; for example, "a\r\nb" and "a\rb" both become "a\nb".
            sFileContent = sFileContent.Replace("\r\n", "\n");
            sFileContent = sFileContent.Replace("\r", "\n");
            // The split on newline happens before any quote handling, so a quoted cell that
            // contains a line break ends up in two separate entries of arrstrLines.
            arrstrLines = sFileContent.Split('\n');
            m_cDelimiter = cDelimiter;
        }
        /// <summary>
        /// Parses the first line as the heading row; returns null when that line is empty or cannot
        /// be parsed.
        /// </summary>
        public List<string> GetAttributes()
        {
            List<string> lAttributes = null;
            lAttributes = ParseLine(arrstrLines[0], m_cDelimiter);
            return lAttributes;
        }
        /// <summary>
        /// Lines for which ParseLine returns null (empty, an unclosed quote, or text after a
        /// closing quote) are skipped, so row indexes in the result do not map back to line
        /// numbers.
        /// </summary>
        public List<List<string>> ParseFile()
        {
            List<List<string>> llRecords = new List<List<string>>();
            string sText;
            List<string> lLinecontent;
            foreach (string sLine in arrstrLines)
            {
                sText = sLine;
                lLinecontent = ParseLine(sText, m_cDelimiter);
                if (lLinecontent != null) llRecords.Add(lLinecontent);
            }
            return llRecords;
        }
        /// <summary>
        /// Reads one cell per iteration from left to right. A quoted cell ends at a quote directly
        /// followed by the delimiter, with doubled quotes inside turned into one; an unquoted cell
        /// runs to the next delimiter. For example, a,"b,c",,d yields a, b,c, an empty cell and d.
        /// Cells are trimmed, and null means the line cannot be parsed.
        /// </summary>
        public static List<string> ParseLine(string text, char m_cDelimiter)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Appending one delimiter makes the last cell end like every other cell and ensures a
            // character follows any closing quote, so text[nQuote] below stays in range.
            text += m_cDelimiter;
            int nPos = 0;
            int nQuote, nComma;
            List<string> lColumns = new List<string>();
            while (nPos < text.Length)
                if (text[nPos] == '"')
                {
                    nQuote = nPos;
                    bool bClosed = false;
                    do
                    {
                        nQuote = text.IndexOf('"', nQuote + 1);
                        // No further quote means the quoted cell is never closed, so the whole
                        // line is rejected.
                        if (nQuote < 0) return null;
                        nQuote++;
                        // nQuote now points one past the quote found. For "p""q", the quote at
                        // index 2 is followed by another quote, so the loop runs again, stops at
                        // the quote before the delimiter, and the cell becomes p"q.
                        if (text[nQuote] == m_cDelimiter)
                        {
                            // The substring starts after the opening quote and is nQuote - nPos -
                            // 2 characters long, which leaves out both the opening and the closing
                            // quote.
                            lColumns.Add(text.Substring(nPos + 1, nQuote - nPos - 2).Replace("\"\"", "\"").Trim());
                            nPos = nQuote + 1;
                            bClosed = true;
                            break;
                        }
                    } while (text[nQuote] == '"');
                    // Leaving the loop unclosed means a quote was followed by something other than
                    // the delimiter or another quote, as in "a"b, so the line is rejected.
                    if (!bClosed) return null;
                }
                else if (text[nPos] == m_cDelimiter)
                {
                    // Two delimiters in a row, or one at the start of the line, give an empty
                    // cell.
                    lColumns.Add("");
                    nPos++;
                }
                else
                {
                    nComma = text.IndexOf(m_cDelimiter, nPos + 1);
                    if (nComma < 0) return null;
                    // Quotes are special only as the first character of a cell, so a cell such as
                    // "x,y" with leading spaces is unquoted and is split at the inner comma.
                    lColumns.Add(text.Substring(nPos, nComma - nPos).Trim());
                    nPos = nComma + 1;
                }
            return lColumns;
        }

        /// <summary>
        /// Repairs records that were split across lines. The first row is the heading row and must
        /// exist, rows longer than the headings are dropped, and consecutive short rows are joined
        /// until they reach the heading count. With three headings, rows [a, b] and [c, d] become
        /// [a, b c, d]: the later row's first cell is appended to the last cell with a space, and
        /// its other cells follow.
        /// </summary>
        public static List<List<string>> CleanupCsv(List<List<string>> ll)
        {
            if (ll == null) return null;
            List<string> lHeadings = ll[0];
            List<List<string>> llCleanCsv = new List<List<string>>();
            llCleanCsv.Add(lHeadings);
            List<string> lRemainder = null;
            for (int i = 1; i < ll.Count; i++)
            {
                List<string> line = ll[i];
                if (line.Count < lHeadings.Count)
                {
                    // stitch back the remainder from the previous record 
                    if (lRemainder != null)
                    {
                        int lastindex = lRemainder.Count - 1;
                        lRemainder[lastindex] = lRemainder[lastindex] + " " + line[0];  // add the content of the fist cell
                        for (int j = 1; j < line.Count; j++) lRemainder.Add(line[j]);   // copy over the remaining cells into the remainder
                        line = lRemainder;
                    }
                    lRemainder = line;
                    // A row that is still short after stitching is held in lRemainder and not
                    // emitted. A full-length row clears any held remainder, so an incomplete
                    // record followed by a complete one is discarded.
                    if (line.Count != lHeadings.Count) continue;    // only add this to return, if we have stitched back the remainder.
                }
                else if (line.Count > lHeadings.Count) continue;  // ignore this record
                lRemainder = null;
                llCleanCsv.Add(line);
            }
            return llCleanCsv;
        }
    }

    /// <summary>
    /// Class that parses pjl
    /// </summary>
    public class PJLParser
    {
        /// <summary>
        /// Marks the start of each command in a response; responses are split on it.
        /// </summary>
        const string CMDDELEMITER = "@PJL";
        /// <summary>
        /// These constants match the separator and the Columns and ROWS suffixes that ParseTable
        /// writes into result keys.
        /// </summary>
        public const string DELIMITER = "|";
        public const string COLUMNS = "Columns";
        public const string ROWS = "ROWS";

        /// <summary>
        /// Maps each command line to the key/value pairs parsed from that command's response; a
        /// line with no key is stored inside the entry under the command name itself.
        /// </summary>
        public class PjlDictionary : Dictionary<string, Dictionary<string, string>>
        {
            /// <summary>
            /// Returns the first value of the dictionary, where the key is the param.
            /// To ge tthe first item, you need to add DINQUIRE before each entry, e.g. DINQUIRE PRODUCTNAME. 
            /// </summary>
            public string PjlValue(string sName)
            {
                if (ContainsKey(sName))
                {
                    if (!this[sName].ContainsKey(sName)) return null;
                    return this[sName][sName];
                }
                return null;
            }

            public string Value(string name)
            {
                // For a response made of @PJL DINQUIRE PRODUCTNAME, a line X1 and a closing CRLF
                // and form feed, Value("PRODUCTNAME") returns X1, because the bare line was stored
                // under the command name.
                string key = "DINQUIRE " + name;
                if (!ContainsKey(key)) return null;
                Dictionary<string, string> Item = this[key];
                if (!Item.ContainsKey(key))
                    return null;
                return Item[key];
            }

            public bool? IsColorDevice()
            {
                // Null means the response held no inquiry for account 0; otherwise the result is
                // whether that account's entry has a COLOR key, whatever its value.
                string key = "OKIJOBACCOUNTINQUIRE JOBACCOUNTID=0";
                if (!ContainsKey(key)) return null;
                Dictionary<string, string> dAccount0 = this[key];
                return dAccount0.ContainsKey("COLOR");
            }

            public string GetAccountAttribute(string accountId, string attribute)
            {
                // The outer key is the full inquiry line with the id appended, so accountId must
                // match that line's text exactly.
                string key = "OKIJOBACCOUNTINQUIRE JOBACCOUNTID=" + accountId;
                if (!ContainsKey(key)) return null;
                if (!this[key].ContainsKey(attribute)) return null;
                return this[key][attribute];
            }
        }

        /// <summary>
        /// Strips the sequence once, and only when str ends with it; otherwise str is returned
        /// unchanged.
        /// </summary>
        private static string RemoveTrailing(string str, string strTrailingSequence)
        {
            string strRes = str;
            if (str.LastIndexOf(strTrailingSequence) == str.Length - strTrailingSequence.Length)
            {
                strRes = str.Substring(0, str.Length - strTrailingSequence.Length); ;
            }
            return strRes;
        }

        public static PjlDictionary ParseMultiplePJLCommands(string strInput)
        {
            return ParseMultiplePJLCommands(strInput, false);
        }
        public static PjlDictionary ParseMultiplePJLCommands(string strInput, bool includeCommandResponse)
        {
            PjlDictionary dRes = new PjlDictionary();
            // RemoveEmptyEntries drops the empty piece before a leading @PJL, so each element is
            // the text after one marker, starting with the rest of that command line.
            string[] arrstrCommands = strInput.Split(new string[] { CMDDELEMITER }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strCommand in arrstrCommands)
                if ((strCommand.IndexOf('\f') == strCommand.Length - 1) || (strCommand.EndsWith("\f\r\n")))
                {
                    string strCommandResponse = RemoveTrailing(strCommand, "\r\n\f");
                    string[] arrstrCommandResponse = strCommandResponse.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // The trimmed first line becomes the outer key, so a later response with the
                    // same command line replaces the earlier one.
                    string cmdName = arrstrCommandResponse[0].Trim();
                    bool bComingFromPJL = false;
                    // This tests the whole input rather than the chunk, so whenever any marker
                    // exists, each chunk's first line is taken as the command instead of being
                    // parsed as data.
                    if (strInput.Contains(CMDDELEMITER)) bComingFromPJL = true;
                    Dictionary<string, string> dCommandResult = ParseCommandOutput(arrstrCommandResponse, bComingFromPJL, false);
                    // With includeCommandResponse set, the stripped but unparsed text is also kept
                    // under the key _.
                    if (includeCommandResponse) dCommandResult["_"] = strCommandResponse;
                    dRes[cmdName] = dCommandResult;
                }
            return dRes;
        }
        public static string GetPJLCmdResponse(string strCompleteResponse, string strPJLCommand)
        {
            // Returns the first chunk for which ContainsInv matches the command text (with the
            // leading marker removed and trimmed), with the marker put back in front; if none
            // matches, it returns an empty string.
            string[] arrstrCommands = strCompleteResponse.Split(new string[] { CMDDELEMITER }, StringSplitOptions.RemoveEmptyEntries);
            string strPJLCmdTofind = strPJLCommand.RemoveLeading(CMDDELEMITER).Trim();
            foreach (string strCommand in arrstrCommands)
            {
                if (strCommand.ContainsInv(strPJLCmdTofind))
                {
                    return CMDDELEMITER + strCommand;
                }
            }
            return String.Empty;
        }
        public static Dictionary<string, string> ParsePJL(string strInput)
        {
            return ParsePJL(strInput, false);
        }
        public static Dictionary<string, string> ParsePJL(string strInput, bool bIgnoreLastElement)
        {
            // Unlike ParseMultiplePJLCommands, this treats the whole input as one response; both
            // CRLF and form feed split lines, and blank lines are dropped.
            string[] arrstrLines = strInput.Split(new string[] { "\r\n", "\f" }, StringSplitOptions.RemoveEmptyEntries);
            bool bComingFromPJL = false;
            if (strInput.Contains(CMDDELEMITER)) bComingFromPJL = true;
            return ParseCommandOutput(arrstrLines, bComingFromPJL, bIgnoreLastElement);
        }
        /// <summary>
        /// Walks the lines once. Plain lines become pairs through SplitIntoKeyValuePairs. A line
        /// with a bracketed count, such as PAPER=[3 ENUMERATED], starts a block: the lines after it
        /// go to ParseTable, ParseEnumeration or ParseRange and are then skipped. When the first
        /// line is the command, it is kept in strCommand for bare values.
        /// </summary>
        public static Dictionary<string, string> ParseCommandOutput(string[] arrstrOutput, bool bPJLCommandInResponse, bool bIgnoreLastElement)
        {
            Dictionary<string, string> dKeyValue = new Dictionary<string, string>();
            // Matches a bracket holding digits, optional spaces and up to two upper-case words,
            // for example [3 ENUMERATED] or [4 TABLE].
            Regex reDatastruct = new Regex(@"\[[0-9]+[ ]*[A-Z]*[ ]*[A-Z]*\]");
            string strCommand = string.Empty;
            int i = 0;
            if (bPJLCommandInResponse)
            {
                strCommand = arrstrOutput[0].Trim();
                i = 1;
            }
            // With bIgnoreLastElement, the final line is left unparsed.
            int iLoops = bIgnoreLastElement ? arrstrOutput.Length - 1 : arrstrOutput.Length;
            for (; i < iLoops; i++)
            {
                string strLine = arrstrOutput[i];
                if (reDatastruct.IsMatch(strLine))
                {
                    int iMatchStartPos = strLine.IndexOf('[');
                    // Everything before the first [ is the block's key text; for PAPER=[3
                    // ENUMERATED] it is PAPER=, which SplitIntoKeyValuePairs reduces to the prefix
                    // PAPER.
                    string strKeyValue = strLine.Substring(0, iMatchStartPos).Trim();
                    string strMatch = strLine.Substring(iMatchStartPos + 1);
                    StringBuilder sbDigits = new StringBuilder();
                    foreach (char ch in strMatch.ToCharArray())
                    {
                        if (!char.IsDigit(ch)) break;
                        sbDigits.Append(ch);
                    }
                    // Reads the digits that directly follow the [, giving 3 for [3 ENUMERATED];
                    // this is the number of following lines that belong to the block.
                    int nRows = int.Parse(sbDigits.ToString());
                    string strkey;
                    SplitIntoKeyValuePairs(strCommand, strKeyValue, dKeyValue, true, out strkey);
                    // The type words are checked on the whole upper-cased line in this order, so a
                    // line that contains both TABLE and RANGE is parsed as a table.
                    if (strLine.ToUpper().Contains("TABLE")) ParseTable(arrstrOutput, strkey, dKeyValue, nRows, i);
                    else if (strLine.ToUpper().Contains("ENUMERATED")) ParseEnumeration(arrstrOutput, strkey, dKeyValue, nRows, i);
                    else if (strLine.ToUpper().Contains("RANGE")) ParseRange(arrstrOutput, strkey, dKeyValue, nRows, i);
                    // The block's lines are skipped even when no type word matched, so they are
                    // never parsed as plain pairs.
                    i += nRows;
                    continue;
                }
                string strKeyTemp;
                SplitIntoKeyValuePairs(strCommand, strLine, dKeyValue, false, out strKeyTemp);
            }
            return dKeyValue;
        }
        private static void ParseRange(string[] arrstrOutput, string strKeyPrefix, Dictionary<string, string> dKeyValue, int iRowsInDatastruct, int iRowPositionInOutput)
        {
            string strKeyPrefixRange = strKeyPrefix + "|RANGE";

            StringBuilder sbRangeValues = new StringBuilder();
            for (int irow = iRowPositionInOutput + 1; irow <= iRowPositionInOutput + iRowsInDatastruct; irow++)
            {
                // separator added to list of row indices
                sbRangeValues.Append("|");
                // append the actual index
                sbRangeValues.Append(arrstrOutput[irow].Trim());
            }
            dKeyValue[strKeyPrefixRange] = sbRangeValues.ToString();
        }

        /// <summary>
        /// Interprets one line. Exactly two tab- or quote-separated tokens give key and value; a
        /// single token is split on = instead, so SPEED=12 gives SPEED = 12. A line without = is a
        /// bare value, appended with | to the command's own entry, so lines A and B give A|B.
        /// strKey returns the key part for block prefixes.
        /// </summary>
        private static void SplitIntoKeyValuePairs(string strCommand, string strKeyValue, Dictionary<string, string> dKeyValue, bool bDataStructToFollow, out string strKey)
        {
            string[] arrstrTokens = strKeyValue.Split(new char[] { '\t', '"' }, StringSplitOptions.RemoveEmptyEntries);
            if (arrstrTokens.Length == 2)
            {
                /// split into key and value pair
                arrstrTokens[0] = arrstrTokens[0].RemoveTrailing('=');
                arrstrTokens[1] = arrstrTokens[1].RemoveLeading('=');
            }
            else if (arrstrTokens.Length < 2)
            {
                if (String.IsNullOrEmpty(strKeyValue))
                {
                    strKey = String.Empty;
                    // An empty line only makes sure the command has an entry; an existing value is
                    // not overwritten.
                    if (!dKeyValue.ContainsKey(strCommand)) dKeyValue[strCommand] = String.Empty;
                    return;
                }
                else arrstrTokens = strKeyValue.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // now work this keycouple/value pair        
            strKey = arrstrTokens[0].Trim();
            /// if this is a key only with no value
            if (arrstrTokens.Length < 2 && (!bDataStructToFollow))
            {
                string strValue = String.Empty;
                if (dKeyValue.ContainsKey(strCommand) && !String.IsNullOrEmpty(dKeyValue[strCommand]))
                {
                    string strPreviousEntry = dKeyValue[strCommand];
                    strValue = strPreviousEntry + "|" + arrstrTokens[0].Trim();
                }
                else strValue = arrstrTokens[0].Trim();
                dKeyValue[strCommand] = strValue;
                return;
            }
            else if (arrstrTokens.Length < 2)
                if (bDataStructToFollow)
                {
                    return;
                }
            // Three or more tokens, or an = split into more than two parts such as A=B=C, store
            // nothing; only strKey is set.
            if (arrstrTokens.Length == 2) dKeyValue[strKey] = arrstrTokens[1].Trim();
        }

        private static void ParseEnumeration(string[] arrstrOutput, string strKeyPrefix, Dictionary<string, string> dKeyValue, int iRowsInDatastruct, int iRowPositionInOutput)
        {
            // Uses the same format as ParseRange under an |ENUMERATED suffix; for example, lines
            // A4 and LETTER give |A4|LETTER.
            string strKeyPrefixEnumerate = strKeyPrefix + "|ENUMERATED";

            StringBuilder sbEnumValues = new StringBuilder();
            for (int irow = iRowPositionInOutput + 1; irow <= iRowPositionInOutput + iRowsInDatastruct; irow++)
            {
                // separator added to list of row indices
                sbEnumValues.Append("|");
                // append the actual index
                sbEnumValues.Append(arrstrOutput[irow].Trim());
            }
            dKeyValue[strKeyPrefixEnumerate] = sbEnumValues.ToString();
        }
        /// <summary>
        ///  TABLE
        /// LINK	DISPLAY	ID	FLEX	OFFSETX	OFFSETY 
        /// }PREP=NOW	Prepare Now	"FMAC_PNOW"		0	0	
        /// @PJL TABLE LINK	DISPLAY	ID	FLEX	OFFSETX	OFFSETY 
        /// }PREP=NOW	Prepare Now	"FMAC_PNOW"		0		0	
        /// }PREP=CLEAN	Clean Now	"FMAC_MIMT"		0	0	
        /// }PREP=ADJUST	Adjust Now?	"FMAC_DEJS"		0	0	
        /// </summary>
        private static void ParseTable(string[] arrstrOutput, string strKeyPrefix, Dictionary<string, string> dKeyValue, int iRowsInTable, int iRowPositionInOutput)
        {
            /// parse the first row in the table to get all the columns, e.g. LINK	DISPLAY	ID	FLEX	OFFSETX	OFFSETY        
            int iRowInOutput = iRowPositionInOutput + 1;
            // The first line after the header holds the tab-separated column names, and their
            // number limits which rows are accepted.
            string[] arrstrColumns = arrstrOutput[iRowInOutput].Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
            string strKeyPrefixColumns = strKeyPrefix + "|Columns";
            StringBuilder sbColumnNames = new StringBuilder();
            foreach (string strColName in arrstrColumns) sbColumnNames.Append("|" + strColName); // use "|" as a delimiter
            dKeyValue[strKeyPrefixColumns] = sbColumnNames.ToString();
            //add the next row
            string strKeyPrefixRow = strKeyPrefix + "|ROWS";
            StringBuilder sbRows = new StringBuilder();
            // The bracket count includes the column-name line, so data rows run from two lines
            // after the header to iRowsInTable lines after it; the loop also stops at the end of
            // the output.
            for (iRowInOutput++; iRowInOutput <= iRowPositionInOutput + iRowsInTable; iRowInOutput++)
            {
                if (iRowInOutput >= arrstrOutput.Length) break;
                string strTemp = arrstrOutput[iRowInOutput];
                string[] arrstrTemp = strTemp.Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
                // Rows with more cells than there are column names are skipped. Empty cells are
                // removed by the split, so cells are matched to columns by their position among
                // the non-empty ones.
                if (arrstrTemp.Length <= arrstrColumns.Length)
                {
                    /// note the row index in the string, e.g. |@PJL|ADJNOW
                    sbRows.Append("|" + arrstrTemp[0]);
                    for (int i = 1; i < arrstrTemp.Length; i++)
                    {
                        // Each cell is keyed prefix|column|rowId; with prefix MENU, the row
                        // }PREP=CLEAN, Clean Now gives MENU|DISPLAY|}PREP=CLEAN = Clean Now. The
                        // first cell is the row id and is not stored as a value.
                        string strKey = strKeyPrefix + "|" + arrstrColumns[i] + "|" + arrstrTemp[0];
                        string strValue = arrstrTemp[i];
                        dKeyValue[strKey.Trim()] = strValue.Trim();
                    }
                }
            }
            // Row ids are collected with a leading | like the other block lists, for example
            // |}PREP=NOW|}PREP=CLEAN.
            dKeyValue[strKeyPrefixRow] = sbRows.ToString();
        }
    }
}
