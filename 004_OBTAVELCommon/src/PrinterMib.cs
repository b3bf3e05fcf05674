using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common
{
/// <summary>
/// Turns raw supply counters into percent values, stored under per-color toner or drum percent
/// keys.
/// </summary>
public class PrinterMib
{
	// print media supply rows
	const int keyCount1 = 5166;
	const int keyCount2 = 5168;
	const int keyCount3 = 5170;
	const int keyCount4 = 5172;
	const int keyMax1 = 5167;
	const int keyMax2 = 5169;
	const int keyMax3 = 5171;
	const int keyMax4 = 5173;
	// Max counter can be negative for there meaning:
	//  FIX: Should count the number of supplies remaining with an unknown capacity 
	//  AVAIL: should count th number of remaining supplies with a capacity that is greater than zero
	//  NZ: should count the number of remaining supplies with a capacity that is not known, not zero, and not negative 
	//  NEG: Should count the number of supplies remaining with a capacity either unknown or zctero
	// This is not implemented in all printers, exists on Lexmarks

	const int keyType1 = 5184;
	const int keyType2 = 6230;
	const int keyType3 = 6231;
	const int keyType4 = 6232;

	const int keyBlackTonerCount = 5186;
	const int keyBlackTonerMax = 5187;

	const int keyBlackTonerPercent = 5229;
	const int keyCyanTonerPercent = 6237;
	const int keyMagentaTonerPercent = 6238;
	const int keyYellowTonerPercent = 6239;

	static SuppliesKeys _sks;

	public static bool IsSupported(PSVPrinter p)
	{
		return p.CheckCondCached(PSVCondition.CID.LOW_20083);
	}

	public static SuppliesKeys GetSuppliesKeys()
	{
		if (_sks == null)
		{
			SuppliesKeys sks = new SuppliesKeys();
			sks.Add(keyCount1, keyMax1, keyType1);
			sks.Add(keyCount2, keyMax2, keyType2);
			sks.Add(keyCount3, keyMax3, keyType3);
			sks.Add(keyCount4, keyMax4, keyType4);

			// belts
			sks.Add(5174, 5175, 6233);
			sks.Add(5176, 5177, 6234);
			sks.Add(5178, 5179, 6235);

			// fusers
			sks.Add(5180, 5181, 6236);

			_sks = sks;
		}
		return _sks;
	}

	public class SuppliesKeys
	{
		public List<SupplyKeys> sks = new List<SupplyKeys>();

		public void Add(int keyCount, int keyMax, int keyType)
		{
			SupplyKeys sk = new SupplyKeys();
			sk.keyCount = keyCount;
			sk.keyMax = keyMax;
			sk.keyType = keyType;
			sks.Add(sk);
		}

		public IEnumerable<int> EnumKeys()
		{
			foreach (SupplyKeys sk in sks)
			{
				yield return sk.keyCount;
				yield return sk.keyMax;
				yield return sk.keyType;
			}
		}

		public int Count2SizeKey(int keyCount)
		{
			foreach (SupplyKeys sk in sks)
			{
				if (sk.keyCount == keyCount)
				{
					return sk.keyMax;
				}
			}
			return 0;
		}

		public class SupplyKeys
		{
			public int keyCount;
			public int keyMax;
			public int keyType;
		}
	}

	/// <summary>
	/// Each supply is written to the percent key of its type, so a later supply of the same type
	/// overwrites an earlier one.
	/// </summary>
	public static void CalcSuppliesPercents(PSVPrinter p, Dictionary<int,string> dk2v)
	{
		if (!IsSupported(p)) return;

		CalcPercent(dk2v, keyCount1, keyMax1, keyType1, p);
		CalcPercent(dk2v, keyCount2, keyMax2, keyType2, p);
		CalcPercent(dk2v, keyCount3, keyMax3, keyType3, p);
		CalcPercent(dk2v, keyCount4, keyMax4, keyType4, p);
		// additional supply counters 
		CalcPercent(dk2v, 5174, 5175, 6233, p); // belts
		CalcPercent(dk2v, 5176, 5177, 6234, p);
		CalcPercent(dk2v, 5178, 5179, 6235, p);
		CalcPercent(dk2v, 5180, 5181, 6236, p); // fusers
	}

	// dk2v - key 2 value dictionary
	private static void CalcPercent(Dictionary<int, string> dk2v, int keyCount, int keyMax, int keyType, PSVPrinter p)
	{
		int cnt;
		if (!GetInt(dk2v, keyCount, out cnt))
		{
			return;
		}

		int max;
		string supplyType = dk2v.ContainsKey(keyType) ? dk2v[keyType] : null;
		if (string.IsNullOrEmpty(supplyType))
		{
			return;
		}
		int keyPercent = SypplyType2KeyPercent(supplyType);
		// return unknown custom supplies types
		if (keyPercent == 0)
		{
			return;
		}

		// cnt 0 gives 0%. Only -3 (NEG) gives 100%, except for mixed models; other negative values
		// write nothing. A positive count is clamped at 100, using integer division: cnt 37, max
		// 150 gives 24.
		int percent = 0;
		if (cnt == 0)
		{
			percent = 0;
		}
		else if (cnt < 0)
		{
			// lexmark can return negative count for diagnostic
			//  FIX: Should count the number of supplies remaining with an unknown capacity 
			//  AVAIL: should count th number of remaining supplies with a capacity that is greater than zero
			//  NZ: should count the number of remaining supplies with a capacity that is not known, not zero, and not negative 
			//  NEG: Should count the number of supplies remaining with a capacity either unknown or zctero
			switch (cnt)
			{
				case -3: // NEG
					if (IsMixedLexmark(p))
					{
						return;
					}
					percent = 100;
					break;
				default:
					return;
			}
		}
		else
		{
			if (!GetInt(dk2v, keyMax, out max) ||
				max <= 0)
			{
				return;
			}
			percent = cnt > max ? 
				100 : cnt * 100 / max;
		}

		dk2v[keyPercent] = percent.ToString();

	}

	static bool IsMixedLexmark(PSVPrinter p)
	{
		return p.Model == "Lexmark E342n" ||
			p.Model == "Lexmark E360dn" ||
			p.Model == "Lexmark T640" ||
			p.Model == "Lexmark T642" ||
			p.Model == "Lexmark T654" ||
			p.Model == "Lexmark X364dn" ||
			p.Model == "Lexmark X642e" ||
			p.Model == "OKI MB780" ||
			p.Model == "OKI MB790";
	}

	/// <summary>
	/// Matching is by substring, so the first color and type found win. The result is 0 for belts,
	/// fusers and anything unrecognized, which means no percent is written for them.
	/// </summary>
	public static int SypplyType2KeyPercent(string supplyType)
	{
		supplyType = supplyType.ToLower();
		string color = null;
		if (supplyType.IndexOf("cyan") >= 0)
		{
			color = "cyan";
		}
		else if (supplyType.IndexOf("magenta") >= 0)
		{
			color = "magenta";
		}
		else if (supplyType.IndexOf("yellow") >= 0)
		{
			color = "yellow";
		}
		else if (supplyType.IndexOf("black") >= 0)
		{
			color = "black";
		}

		string type = null;
		if (supplyType.IndexOf("drum") >= 0)
		{
			type = "drum";
		}
		else if (supplyType.IndexOf("toner") >= 0 ||
			supplyType.IndexOf("cartridge") >= 0 ||
			supplyType.IndexOf("ink") >= 0)
		{
			type = "toner";
		}
		else if (supplyType.IndexOf("belt") >= 0 ||
			supplyType.IndexOf("roller") >= 0)
		{
			type = "belt";
		}
		else if (supplyType.IndexOf("fuser") >= 0)
		{
			type = "fuser";
		}
		// KM1635 has no color for drum
		if (color == null && type == "drum")
		{
			color = "black";
		}

		supplyType = (color == null ? null : color + " ") + type;

		if (supplyType.IndexOf("black toner") >= 0)
		{
			return keyBlackTonerPercent;
		}
		else if (supplyType.IndexOf("cyan toner") >= 0)
		{
			return keyCyanTonerPercent;
		}
		else if (supplyType.IndexOf("magenta toner") >= 0)
		{
			return keyMagentaTonerPercent;
		}
		else if (supplyType.IndexOf("yellow toner") >= 0)
		{
			return keyYellowTonerPercent;
		}
		// KM1635
		else if (supplyType.IndexOf("black drum") >= 0)
		{
			return 6244;
		}
		else if (supplyType.IndexOf("cyan drum") >= 0)
		{
			return 6241;
		}
		else if (supplyType.IndexOf("magenta drum") >= 0)
		{
			return 6242;
		}
		else if (supplyType.IndexOf("yellow drum") >= 0)
		{
			return 6243;
		}
		return 0;
	}

	private static bool GetInt(Dictionary<int, string> dk2v, int key, out int value)
	{
		value = 0;
		if (dk2v == null || !dk2v.ContainsKey(key))
		{
			return false;
		}
		string strCount = dk2v[key];
		if (string.IsNullOrEmpty(strCount))
		{
			return false;
		}
		if (!Int32.TryParse(strCount, out value))
		{
			return false;
		}
		return true;
	}
	
}
}
