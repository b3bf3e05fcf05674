/*
 * Groups the data dictionary's variable keys by their OID string. It answers three questions:
 * which keys share an OID, which key is the first for that OID, and which key has the same OID
 * with a trailing ".0" added or removed. LoadKeys builds the lookup maps once, on first use, under
 * a lock on the type. SameOidKey and SimilarOidKey also remember each answer in per-key caches
 * that start empty.
 */
namespace OBTAVEL.Common.Database
{
	using System; 
	using System.Collections.Generic; 
	using PSVCore; 
	using OBTAVEL.DataDict; 

	public class SameOidKeys 
	{
		/// <summary>
		/// First key met for each OID, in the order of listVarKeys.
		/// </summary>
		private static SortedDictionary<string, int> dOid2FirstKey = null;
		private static SortedDictionary<int, string> dKey2Oid = null;
		/// <summary>
		/// Caches filled one key at a time by SameOidKey; dKey2SimilarOidKey does the same for
		/// SimilarOidKey.
		/// </summary>
		private static SortedDictionary<int, int> dKey2SameOidKey = null;
		private static SortedDictionary<int, int> dKey2SimilarOidKey = null;
		/// <summary>
		/// Comma-separated list of every key with that OID, in list order.
		/// </summary>
		private static SortedDictionary<string, string> dOid2KeysCSV = null;  

		private SameOidKeys() { } 

		/// <summary>
		/// Builds every map from the data dictionary unless already built; keys without an OID are left out, so
		/// lookups for them fall back to defaults.
		/// </summary>
		private static void LoadKeys()
		{
			lock (typeof(SameOidKeys))
			{
				// dKey2Oid is assigned last, so a non-null value means every map is already built.
				// Checking again inside the lock makes the build run once even when several
				// threads saw null.
				if(dKey2Oid != null)
					return;
				SortedDictionary<string, int> oid2FirstKey = new SortedDictionary<string, int>();
				SortedDictionary<int, string> key2Oid = new SortedDictionary<int, string>();
				SortedDictionary<string, string> oid2KeysCSV = new SortedDictionary<string, string>(); 

				foreach(KeyElement key in ObtavelConfig.datadict.listVarKeys)
				{
					string oid = key.sOID;
					if(!string.IsNullOrEmpty(oid)) 
					{
						key2Oid[key.iKey] = oid; 
						if(!oid2FirstKey.ContainsKey(oid))
								oid2FirstKey[oid] = key.iKey;
						
						// Keys 12 then 40 with the same OID give "12" and then "12,40".
						oid2KeysCSV[oid] = oid2KeysCSV.ContainsKey(oid) 
							? oid2KeysCSV[oid] + "," + key.iKey.ToString()  
							: key.iKey.ToString(); 
					}
				}
				dOid2FirstKey = oid2FirstKey;
				dKey2SameOidKey = new SortedDictionary<int, int>(); 
				dKey2SimilarOidKey = new SortedDictionary<int, int>(); 
				dOid2KeysCSV = oid2KeysCSV;
				dKey2Oid = key2Oid;
			}
		}
	

		public static string Key2OID(int key)
		{
			if(dKey2Oid == null)
				LoadKeys();
			// Returns null for a key that is absent or has no OID.
			if(!dKey2Oid.ContainsKey(key))
				return null;
			 
			return dKey2Oid[key];
		}

		public static string OID2KeysCSV(string oid)
		{
			if(dOid2KeysCSV == null)
				LoadKeys();
			if(!dOid2KeysCSV.ContainsKey(oid))
				return null;
			return dOid2KeysCSV[oid]; 
		}

		public static string Key2SameOidKeys(int key)
		{
			string oid = Key2OID(key);
			if(!string.IsNullOrEmpty(oid))
			{
				return OID2KeysCSV(oid);
			}
			// return just this key 
			return key.ToString(); 
		}

		/// <summary>
		/// Keys 12 and 40 sharing an OID both give 12, and a key without an OID gives itself. The
		/// answer is cached.
		/// </summary>
		public static int SameOidKey(int key)
		{
			if(dKey2Oid == null)
				LoadKeys();
			
			// Cache reads and writes are locked because SortedDictionary is not thread-safe. Two
			// threads may compute the same value outside the lock, but they store the same result.
			lock (typeof(SameOidKeys))
			{
				if(dKey2SameOidKey.ContainsKey(key)) 
					return dKey2SameOidKey[key];
			}

			// default value if the key is not found - itself
			int first_key = key; 
			if(dKey2Oid.ContainsKey(key))
			{
				string oid = dKey2Oid[key]; 
				first_key = dOid2FirstKey[oid]; 
			}

			lock (typeof(SameOidKeys))
				dKey2SameOidKey[key] = first_key;
			return first_key; 
		}
		  

		public static int SimilarOidKey(int key)
		{
			if(dKey2Oid == null)
				LoadKeys();
			
			lock (typeof(SameOidKeys))
			{
				if(dKey2SimilarOidKey.ContainsKey(key)) 
					return dKey2SimilarOidKey[key];
			}
 
			// default value is 0, indecating that is not found 
			int first_key = 0;  
			if(dKey2Oid.ContainsKey(key))
			{
				string oid = dKey2Oid[key]; 
				string similar_oid = oid.EndsWith(".0") ? oid.Substring(0, oid.Length - 2) : oid + ".0"; 
				if(dOid2FirstKey.ContainsKey(similar_oid)) 
				{
					first_key = dOid2FirstKey[similar_oid];
				}
			}
			lock (typeof(SameOidKeys))
				dKey2SimilarOidKey[key] = first_key;  
			 
			return first_key; 
		}

		public static Dictionary<int, bool> GetEqOIDKeys(int key) 
		{
			Dictionary<int, bool> rkeys = new Dictionary<int,bool>();
				
			// Entries that do not parse as integers are skipped. Each entry adds up to two keys,
			// and 0 lands in the result whenever an entry has no similar OID.
			string keysCSV = ObtavelConfig.datadict.GetKey(key).EqKeysCSV;
			foreach(string sKey in keysCSV.Split(','))
			{
				int ikey;
				if(!int.TryParse(sKey, out ikey)) continue; 
				
				// same oid keys
				int samekey = SameOidKey(ikey);
				if(!rkeys.ContainsKey(samekey))
				    rkeys[samekey] = true;

				// similar (+/- .0) oid keys
				int similarKey = SimilarOidKey(ikey); 
				if(!rkeys.ContainsKey(similarKey))
				    rkeys[similarKey] = true; 

			}
			return rkeys;
		}		
	} 
}
