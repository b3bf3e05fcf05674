/*
 * Returns true unless the array has exactly four parts, each parsing as an integer from 0 to 255.
 */
using System.Web;
using System.Web.Services;

namespace OBTAVEL.Web
{
	public class Util
	{
		public static bool BadAddress(string[] a)
		{
			if (a.Length != 4) return true;
			for (int i = 0; i < 4; i++) {
				int n;
				if (!int.TryParse(a[i], out n)) return true;
				if (n < 0 || n > 255) return true;
			}
			return false;
		}
		
	}
}
