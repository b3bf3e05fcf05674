/*
 * Keeps one lazily created, process-wide table of per-printer attributes, loaded from a CSV file
 * whose path is setting 4433 and keyed by address without regard to case. AppendAttributes reloads
 * the file when its write time is newer than the last load, finds the printer's row, and copies
 * each column into a key-to-value dictionary. The keys come from Header2Keys, which resolves the
 * header names through PSVVarKey.GetAttrKey.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Collections.Generic;
using PSVCore;


namespace OBTAVEL.Common.Data
{
public sealed class PrinterAttributes
{
	public string[] header;
	public int[] keys;
	public SortedDictionary<string, string[]> address2data = new SortedDictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
	
	DateTime dtFileUpdated = DateTime.MinValue;


	/// <summary>
	/// A load failure is logged and leaves the table empty; dtFileUpdated stays at MinValue, so
	/// later AppendAttributes calls try LoadData again.
	/// </summary>
	PrinterAttributes()
	{
		try
		{
			LoadData();
		}
		catch (Exception ex)
		{
			TraceUtil.LogMessage("Loading Printer Attributes failed: " + ex.Message);
		}
	}

	private class Nested
	{
		static Nested()
		{
		}

		// This class is initialized on first use
		internal static readonly PrinterAttributes instance = new PrinterAttributes();
	}

	public static PrinterAttributes Instance
	{
		get
		{
			return Nested.instance;
		}
	}

	private bool LoadData()
	{
		string fname = PsvConfig.Read(4433);
		if (string.IsNullOrEmpty(fname) || !File.Exists(fname)) return false;

		FileInfo fi = new FileInfo(fname);
		// A reload overwrites rows by address but never clears address2data, so rows that leave
		// the file stay in memory.
		if (dtFileUpdated >= fi.LastWriteTime) return true;

		TraceUtil.LogMessage("Loading Printer Attributes from: " + fname);
		
		// load
		string strCsv = File.ReadAllText(fname);
		IEnumerable<string[]> csv = CsvParser.ParseCsvTextToEnumArrays(strCsv);
		ParseData(csv);

		dtFileUpdated = fi.LastWriteTime;
		
		return true;
	}



	void ParseData(IEnumerable<string[]> csv)
	{
		bool bFirst = true;
		int iKeyAddress = 0;
		foreach (string[] items in csv)
		{
			if (bFirst)
			{
				bFirst = false;
				header = items;
				// find address key
				for (int i = 0; i < header.Length; i++)
				{
					if (string.Compare(header[i], "Computer_Name", true) == 0)
					{
						iKeyAddress = i;
						break;
					}
				}
			}
			else
			{
				// Column 0 holds the address; when it is empty, the Computer_Name column is used
				// instead. Rows with neither are dropped, and a repeated address keeps the later
				// row.
				string address = items[0].Trim();
				if (string.IsNullOrEmpty(address) && iKeyAddress > 0)
				{
					address = items[iKeyAddress];
				}
				if (!string.IsNullOrEmpty(address))
				{
					address2data[address] = items;
				}
			}
		}

		if (header != null)
		{
			Header2Keys();
		}
	}


	void Header2Keys()
	{
		List<int> list = new List<int>();
		// first key is always address
		list.Add(0);
		using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
		{
			for (int i = 1; i < header.Length; i++)
			{
				string name = header[i];
				int key = PSVVarKey.GetAttrKey(pdb, name);
				list.Add(key);
			}
		}
		keys = list.ToArray();
	}


	public static bool AppendAttributes(PsvDatabase pdb, string address,
		string protocol, Dictionary<int,string> dKey2Value)
	{
		if (string.IsNullOrEmpty(address)) return false;
		
		address = AdjustAddress(address);
		
		PrinterAttributes a = Instance;
		if (!a.LoadData()) return false;
		if (!a.address2data.ContainsKey(address)) return false;
		
		string[] values = a.address2data[address];
		// Both the header length and the row length cap the loop, so a short row supplies only the
		// columns it has.
		for (int i = 0; i < a.header.Length; i++)
		{
			if (i >= values.Length) break;
			int key = a.keys[i];
			if (key == 0) continue;	// means address
			dKey2Value[key] = values[i];
		}
		return true;
	}

	/// <summary>
	/// Only for customer DM, addresses longer than 5 characters are cut to their first 5, so
	/// ABCDEFG becomes ABCDE.
	/// </summary>
	static string AdjustAddress(string address)
	{
		if (PsvConfig.Customer != "DM") return address;
		if (address.Length <= 5) return address;
		// DM adjust mac
		return address.Substring(0, 5);
	}
}
}
