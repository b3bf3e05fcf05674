/*
 * Holds one shared dotted object-identifier string constant; the constructor does nothing.
 */
using System;

namespace OBTAVEL.Common
{
	public class Oids
	{
		public Oids()
		{
		}

		public const String VelrotroTotalPageCount = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.5.100";
	}
}
