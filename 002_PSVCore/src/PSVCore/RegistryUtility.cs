/*
 * Wraps Microsoft.Win32 registry calls behind a uint root-key value and a bit-version choice. Each
 * public operation takes registryLock, opens the base key for the chosen machine and view, opens
 * or creates the subkey, and disposes both keys before it releases the lock. An empty name, ".",
 * this machine's name or "localhost" (compared case-insensitively) opens the local registry; any
 * other name goes through OpenRemoteBaseKey. The global using lets other files write
 * RegistryKeys.HKEY_LOCAL_MACHINE.
 */
global using RegistryKeys = PSVCore.RegistryUtility.RootKey;
using System;
using Microsoft.Win32;

namespace PSVCore
{
    /// <summary>
    /// Reads and writes registry values of a root key given by its native handle value
    /// (HKEY_LOCAL_MACHINE is 0x80000002), in the 32-bit, 64-bit or default view, on this machine
    /// or on a named one. A missing key or value reads as null, a REG_DWORD as uint (as its callers
    /// cast it). Every access holds one lock: Mono's registry, opened and closed from several
    /// threads at once, reads a stored value as null.
    /// </summary>
    public static class RegistryUtility
    {
        public const uint HKEY_LOCAL_MACHINE = 0x80000002;

        /// <summary>
        /// The lock is static and shared by every method, so registry access is serialized across
        /// the whole process; because it is also held during remote opens, a slow remote machine
        /// holds up local reads.
        /// </summary>
        private static readonly object registryLock = new object();

        public static class RootKey
        {
            public const uint HKEY_LOCAL_MACHINE = RegistryUtility.HKEY_LOCAL_MACHINE;
        }

        private static RegistryKey OpenBaseKey(string machineName, uint hKey, RegistryBitVersion bitVersion)
        {
            // unchecked turns 0x80000002 into the int -2147483646, which is the value of
            // RegistryHive.LocalMachine.
            RegistryHive hive = (RegistryHive)unchecked((int)hKey);
            // x64 and x86 select the 64-bit and 32-bit views; any other RegistryBitVersion uses
            // the default view of the running process.
            RegistryView view = bitVersion == RegistryBitVersion.x64 ? RegistryView.Registry64
                : bitVersion == RegistryBitVersion.x86 ? RegistryView.Registry32 : RegistryView.Default;
            if (string.IsNullOrEmpty(machineName) || machineName == "." ||
                string.Compare(machineName, Environment.MachineName, true) == 0 ||
                string.Compare(machineName, "localhost", true) == 0)
                return RegistryKey.OpenBaseKey(hive, view);
            return RegistryKey.OpenRemoteBaseKey(hive, machineName, view);
        }

        private static RegistryValueKind ValueKind(RegistryDataType dataType)
        {
            switch (dataType)
            {
                case RegistryDataType.REG_SZ: return RegistryValueKind.String;
                case RegistryDataType.REG_EXPAND_SZ: return RegistryValueKind.ExpandString;
                case RegistryDataType.REG_BINARY: return RegistryValueKind.Binary;
                case RegistryDataType.REG_DWORD: return RegistryValueKind.DWord;
                case RegistryDataType.REG_MULTI_SZ: return RegistryValueKind.MultiString;
                // Data types without a mapping pass Unknown, which makes RegistryKey.SetValue
                // infer the kind from the value's own type.
                default: return RegistryValueKind.Unknown;
            }
        }

        public static object GetValue(uint hKey, string subKeyPath, string valueName, RegistryBitVersion bitVersion)
        {
            return GetValue(null, hKey, subKeyPath, valueName, bitVersion);
        }

        public static object GetValue(string machineName, uint hKey, string subKeyPath, string valueName, RegistryBitVersion bitVersion)
        {
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(machineName, hKey, bitVersion))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
            {
                // A missing subkey and a missing value both give null, so callers cannot tell the
                // two apart.
                object value = key == null ? null : key.GetValue(valueName);
                // A REG_DWORD comes back as int; the unchecked cast keeps its bits, so 0xFFFFFFFF
                // reads as 4294967295 rather than -1. Values of any other kind are returned
                // unchanged.
                return value is int ? unchecked((uint)(int)value) : value;
            }
        }

        public static void SetValue(uint hKey, string subKeyPath, RegistryBitVersion bitVersion, string valueName, RegistryDataType dataType, object value)
        {
            SetValue(null, hKey, subKeyPath, bitVersion, valueName, dataType, value);
        }

        public static void SetValue(string machineName, uint hKey, string subKeyPath, RegistryBitVersion bitVersion, string valueName, RegistryDataType dataType, object value)
        {
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(machineName, hKey, bitVersion))
            using (RegistryKey key = baseKey.CreateSubKey(subKeyPath))
            {
                // CreateSubKey opens the key for writing and creates any missing keys on the path,
                // so a value can be set under a path that does not exist yet.
                key.SetValue(valueName, value, ValueKind(dataType));
            }
        }

        public static void DeleteValue(uint hKey, string subKeyPath, RegistryBitVersion bitVersion, string valueName)
        {
            DeleteValue(null, hKey, subKeyPath, bitVersion, valueName);
        }

        public static void DeleteValue(string machineName, uint hKey, string subKeyPath, RegistryBitVersion bitVersion, string valueName)
        {
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(machineName, hKey, bitVersion))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, true))
            {
                // A missing key is skipped, and passing false means a missing value is skipped
                // too, so repeating a delete does not throw.
                if (key != null)
                    key.DeleteValue(valueName, false);
            }
        }

        public static bool SubKeyContainsValue(uint hKey, string subKeyPath, string valueName, RegistryBitVersion bitVersion)
        {
            // True only when both the subkey and the value exist.
            return GetValue(hKey, subKeyPath, valueName, bitVersion) != null;
        }

        public static bool KeyContainsSubKey(uint hKey, string subKeyPath, RegistryBitVersion bitVersion)
        {
            // This check always uses the local machine, while the other lookups accept a machine
            // name.
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(null, hKey, bitVersion))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
            {
                return key != null;
            }
        }

        public static bool SubKeyExists(string machineName, uint hKey, string subKeyPath, RegistryBitVersion bitVersion, string subKeyName)
        {
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(machineName, hKey, bitVersion))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath + "\\" + subKeyName))
            {
                return key != null;
            }
        }

        public static void CreateSubKey(string machineName, uint hKey, string subKeyPath, bool writable, RegistryBitVersion bitVersion)
        {
            lock (registryLock)
            using (RegistryKey baseKey = OpenBaseKey(machineName, hKey, bitVersion))
            using (RegistryKey key = baseKey.CreateSubKey(subKeyPath, writable ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.Default))
            {
            }
        }
    }
}
