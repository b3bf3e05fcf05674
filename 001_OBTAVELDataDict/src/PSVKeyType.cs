/*
 * Integer type codes compared with KeyElement.iType; Variable selects the keys that DataDictReader
 * collects and links.
 */
using System;

namespace OBTAVEL.DataDict
{
	public class PSVKeyType
	{
		public const int Start = 1;
		public const int Group = 2;
		public const int Variable = 3;
		public const int Option = 4;
		public const int GUI = 5;
		public const int Event = 6;
        public const int Attribute = 7;
        
        public PSVKeyType()
		{

		}
	}
}
