using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PSVCore;

namespace PSVCore
{
	/// <summary>
	/// Interface to parse Irregular CSV Files.
	/// Specifications like "Output files are guaranteed to not to
	/// contain NEW LINE characters" are only for SQL Server & Oracle..
	/// Hence we have wrote the Parser program.
	/// </summary>
	/// 
	/// Uses the functionality of ParseCSV class
	/// Does extra processing in up current methods.
	public static class CsvParser
	{
		/// <summary>
		/// Takes CSV Text as input and Returns as 2-dimensional list of strings (both arrray implementation)
		/// Blank lines and lines starting with ';' are skipped.
		/// </summary>
		/// <param name="text">CSV Text</param>
		/// <returns>List of Arrays</returns>
		public static IEnumerable<string[]> ParseCsvTextToEnumArrays(this string text ){
			if( string.IsNullOrEmpty(text) ) { yield break; }

			foreach( string line in Regex.Split(text, "\r?\n") ) {
				string trimmedLine = line.Trim();
				if( string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";") ) { continue; }

				string[] fields = ParseCSV.ParseLine(trimmedLine, ',').ToArray();
				yield return fields;
			}
		}

		public static IEnumerable<Dictionary<string,string>> ParseCsvTextToEnumDicts(this string csvText) {
			IEnumerable<string[]> csv = ParseCsvTextToEnumArrays(csvText);
			List<string> header = null;
			foreach (var row in csv) {  
				if (header == null) {
					header = new List<string>();
					foreach (string fld in row) { header.Add(fld); }
					continue;
				}
				int iFld = 0;
				var dName2Value = new Dictionary<string, string>();
				foreach (string fld in row) {
					if (iFld >= header.Count) { break; }
					var fldName = header[iFld];
					dName2Value[fldName] = fld;
					iFld++;
				}
				yield return dName2Value;
			}
		}

		/// <summary>
		/// Split string taking in account that string containing the splitter character could be quoted 
		/// but the quote char could be in string, too.
		/// </summary>
		/// <param name="line">string to split</param>
		/// <returns>list of fields</returns>
		public static string[] SplitCsvLineWithQuotes( string line ) {
			if( line == null ) { return null; }

			List<string> alFld = new List<string>();

			int p=0;
			int pLoc=0;
			for(	; p < line.Length; p=pLoc ) {
				bool foundQuote = (line[p]=='"');
				if( !foundQuote ) {
					pLoc = line.IndexOf(",",p);
					pLoc = (pLoc>=0?pLoc:line.Length);
				} else {
					bool done = false;
					int searchFrom = ++p;
					while( !done ) {
						pLoc = line.IndexOf("\"",searchFrom);
						if (pLoc > 0) {
							if (pLoc == (line.Length - 1)) {//last char is quote so we're done
								done = true;
							} else if (line[pLoc + 1] == ',') {
								done = true;
							} else {
								pLoc += ((line[pLoc + 1] == '"') ? 1 : 0);//skip double quote
								searchFrom = pLoc + 1;
								done = (searchFrom >= line.Length);//past end is done
							}
						} else {
							done = true;
							pLoc = line.Length;
						}
					}
				}

				string field = line.Substring(p,pLoc-p);
				// remove double quotes
				field = field.Replace("\"\"","\"");

				alFld.Add( field );

				p=(foundQuote?(pLoc+2):(pLoc+1) );
			}

			return alFld.ToArray();
		}

		/// <summary>
		/// Parse a CSV file, returning each line's fields as a separate iterable
		/// Alleviates the need to store everythig in memory first
		/// </summary>
		public static IEnumerable<string[]> ParseCsvLines_SkipFirst(this string text ){
			int i = 0;
			foreach( var x in ParseCsvTextToEnumArrays(text) ) {
				i++;
				if( i <= 1 ) continue;
				yield return x;
			}
		} 
	}

 
}
