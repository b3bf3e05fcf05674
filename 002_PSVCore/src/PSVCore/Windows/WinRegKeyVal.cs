using System;
using System.Collections.Generic;
using Microsoft.Win32;

// Data Types in Registry Keys
// REG_BINARY  - A binary field
// REG_DWORD   - A number
// REG_EXPAND_SZ - A string
// REG_MULTI_SZ  - A multi part field
// REG_SZ        - A string

namespace PSVCore.Windows
{
    public class WinRegVal
    {
        public string name;
        public RegistryDataType type;
        public object value;
    }

    /// <summary>
    /// An ordered list of values in one registry key; duplicate names are allowed.
    /// </summary>
    public class WinRegKey : List<WinRegVal>
    {
        /// <summary>
        /// Returns the first value with an exactly matching, case-sensitive name, or null if there
        /// is none.
        /// </summary>
        public WinRegVal GetVal(string name) {
            foreach (var val in this) {
                if (val.name == name) return val;
            }
            return null;
        }

        /// <summary>
        /// Returns the same key so calls can be chained.
        /// </summary>
        public WinRegKey AddVal(string name, RegistryDataType type, Object value) {
            this.Add(new WinRegVal() {name = name, type = type, value = value});
            return this;
        }
    }

    public partial class WinRegUtil
    {
    }
}
