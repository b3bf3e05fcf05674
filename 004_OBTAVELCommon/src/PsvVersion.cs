/*
 * Holds a product version cut down to major and minor, so comparisons ignore build and revision.
 * Text parses through System.Version. The implicit conversion lets a string such as "3.8" stand on
 * either side of the four comparison operators, which all go through Compare.
 */
using System;

namespace PSVCore
{
    /// <summary>
    /// The installed product version ("major.minor[.build[.revision]]"), compared with version
    /// strings such as "3.8" on major and minor only.
    /// </summary>
    public struct PsvVersion
    {
        private readonly int _Major;
        private readonly int _Minor;

        public PsvVersion(int major, int minor)
        {
            _Major = major;
            _Minor = minor;
        }

        public static PsvVersion Parse(string version)
        {
            Version v = new Version(version);
            return new PsvVersion(v.Major, v.Minor);
        }

        public static implicit operator PsvVersion(string version)
        {
            return Parse(version);
        }

        private static int Compare(PsvVersion a, PsvVersion b)
        {
            // Minor only breaks a tie on major, so 4.0 is above 3.9.
            return a._Major != b._Major ? a._Major.CompareTo(b._Major) : a._Minor.CompareTo(b._Minor);
        }

        public static bool operator <(PsvVersion a, PsvVersion b) { return Compare(a, b) < 0; }
        public static bool operator >(PsvVersion a, PsvVersion b) { return Compare(a, b) > 0; }
        public static bool operator <=(PsvVersion a, PsvVersion b) { return Compare(a, b) <= 0; }
        public static bool operator >=(PsvVersion a, PsvVersion b) { return Compare(a, b) >= 0; }

        public override string ToString()
        {
            return _Major + "." + _Minor;
        }
    }
}
