/*
 * Keeps an in-memory, process-wide record of the latest auth id, and when it was logged, for each
 * reader address. Log overwrites the entry, and GetLatest reads it and can clear it.
 */
using System;
using System.Collections.Generic;

namespace PSVCore.Printing
{
	public class SpAuthLog
	{
		private static Dictionary<string, SpAuthLog> _d;
		private static Dictionary<string, SpAuthLog> d
		{
			get
			{
				if (_d == null)
					_d = new Dictionary<string, SpAuthLog>();
				return _d;
			}
		}

		public string authId;
		public DateTime dt;

		public static void Log(string readerAddress, string authId)
		{
			d[readerAddress] = new SpAuthLog()
			{
				authId = authId,
				dt = DateTime.Now,
			};
		}


		public static SpAuthLog GetLatest(string readerAddress, bool erase)
		{
			if (!d.ContainsKey(readerAddress))
				return null;
			SpAuthLog result = d[readerAddress];
			// Erasing stores null rather than removing the key, so later calls return null until
			// the next Log for that address.
			if (erase)
				d[readerAddress] = null;
			return result;
		}
	}
}
