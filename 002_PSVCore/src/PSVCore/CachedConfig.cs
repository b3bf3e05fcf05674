/*
 * Base for settings classes whose properties are read from and written to the registry and cached
 * by name. Derived properties marked with CachedProperty or CachedRegistryProperty are found by
 * reflection. Read takes the property's attribute, fetches the value from the standard, uninstall
 * or custom key it names, and caches that value or the default per instance; Save writes the value
 * and then updates the cache. The derived class must set MachineName, RegistryKey, the subkey
 * paths and the bitness before the first Read or Save, and ClearCache sends later reads back to
 * the registry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PSVCore
{
    public abstract class CachedConfig
    {
    #region Private Members

        /// <summary>
        /// Keyed by property name. A name stays cached, even with a null value, until ClearCache,
        /// so registry changes made elsewhere are not seen before then.
        /// </summary>
        private Dictionary<string, object> _Cache = new Dictionary<string, object>();

        /// <summary>
        /// For each attribute type, the matching public properties of the derived type, built once
        /// on first use and never refreshed.
        /// </summary>
        private Dictionary<Type, List<PropertyInfo>> _Properties =
            new Dictionary<Type, List<PropertyInfo>>();

    #endregion Private Members

    #region Protected Properties

        protected string MachineName { get; set; }

        protected uint RegistryKey { get; set; }

        protected string RegistrySubKeyPath { get; set; }

        protected string RegistryUninstallSubKeyPath { get; set; }

        protected RegistryBitVersion RegistryBitVersion { get; set; }

    #endregion Protected Properties

    #region Private Methods

        private List<PropertyInfo> GetProperties(Type attributeType)
        {
            if (!typeof(Attribute).IsAssignableFrom(attributeType))
                throw new ArgumentException(
                    "You must specify a type that is derived from Attribute.",
                    "attributeType");

            if (!_Properties.ContainsKey(attributeType))
            {
                _Properties[attributeType] = new List<PropertyInfo>();

                // GetType() gives the runtime derived type. GetCustomAttributes also matches
                // subclasses of the attribute type, so properties marked CachedRegistryProperty
                // are found when asking for CachedProperty.
                foreach (PropertyInfo propertyInfo in GetType().GetProperties())
                    if (propertyInfo.GetCustomAttributes(attributeType, true).Length >
                        0)
                        _Properties[attributeType].Add(propertyInfo);
            }

            return _Properties[attributeType];
        }

        private PropertyInfo GetCachedProperty(string propertyName)
        {
            foreach (PropertyInfo propertyInfo in GetProperties(typeof(CachedProperty)))
            {                
                // Case-sensitive match on the property name; the first match wins.
                if (propertyInfo.Name == propertyName)
                {                    
                    return propertyInfo;
                }
            }

            return null;
        }

        private object GetRegistryValue(
            uint key,
            string subKeyPath,
            RegistryBitVersion bitVersion,
            string valueName)
        {
            // Any exception from the registry read becomes null, so a missing or unreadable value
            // falls back to the caller's default.
            try
            {
                return RegistryUtility.GetValue(
                    MachineName,
                    key,
                    subKeyPath,
                    valueName,
                    bitVersion);
            }
            catch
            {
                return null;
            }
        }

        private void SetRegistryValue(
            uint key,
            string subKeyPath,
            RegistryBitVersion bitVersion,
            string valueName,
            RegistryDataType dataType,
            object value)
        {            
            // No exception handling here: a failed write leaves Save before the cache is touched,
            // so the cached value stays as it was.
            RegistryUtility.SetValue(
                MachineName,
                key,
                subKeyPath,
                bitVersion,
                valueName,
                dataType,
                value);
        }

    #endregion Private Methods

    #region Protected Methods

        protected object Read(string propertyName, object defaultValue)
        {
            if (!_Cache.ContainsKey(propertyName))
            {
                PropertyInfo prpInfo = GetCachedProperty(propertyName);                

                if (prpInfo == null)
                    throw new ArgumentException(
                        "Failed to find property \"" + propertyName + "\".",
                        "propertyName");

                object value = null;

                // A property marked only with CachedProperty has no CachedRegistryProperty, so
                // this loop does nothing and the default is cached.
                foreach (object attribute in prpInfo.GetCustomAttributes(
                    typeof(CachedRegistryProperty),
                    true))
                {
                    CachedRegistryProperty cachedRegistryAttribute =
                        (CachedRegistryProperty)attribute;

                    // Without an explicit ValueName, the property's own name is used as the
                    // registry value name.
                    string valueName = cachedRegistryAttribute.ValueName ?? prpInfo.Name;

                    switch (cachedRegistryAttribute.RegistryLocation)
                    {
                        case RegistryLocation.StandardRegistryKey :
                        {
                            value = GetRegistryValue(
                                RegistryKey,
                                RegistrySubKeyPath,
                                this.RegistryBitVersion,
                                valueName);
                            break;
                        }

                        case RegistryLocation.UninstallRegistryKey :
                        {
                            value = GetRegistryValue(
                                RegistryKey,
                                RegistryUninstallSubKeyPath,
                                this.RegistryBitVersion,
                                valueName);
                            break;
                        }

                        case RegistryLocation.Custom :
                        {
                            value = GetRegistryValue(
                                cachedRegistryAttribute.CustomRegistryKey,
                                cachedRegistryAttribute.CustomRegistrySubKeyPath,
                                cachedRegistryAttribute.CustomRegistryBitVersion,
                                valueName);
                            break;
                        }
                    }

                    if (value != null)
                        break;
                }

                // Example: a missing value with default "" caches "", and later Reads return ""
                // without asking the registry again.
                _Cache[propertyName] = value ?? defaultValue;
            }

            return _Cache[propertyName];
        }

        protected object Read(string propertyName)
        {
            // Same lookup with a null default, so a missing value is cached and returned as null.
            return Read(propertyName, null);
        }

        /// <summary>
        /// Dropping every entry makes each property's next Read go back to the registry.
        /// </summary>
        public void ClearCache()
        {
            if (_Cache != null)
                _Cache.Clear();
        }

        protected string ReadS(string propertyName)
        {
            // The stored value must be a string or null; any other registry type makes this cast
            // throw InvalidCastException.
            return (string)Read(propertyName, "");
        }

        protected void SaveS(string propertyName, string value)
        {            
            Save(propertyName, value ?? "");
        }

        protected void Save(string propertyName, object value)
        {            
            PropertyInfo prpInfo = GetCachedProperty(propertyName);
            
            if (prpInfo == null)
                throw new ArgumentException(
                    "Failed to find property \"" + propertyName + "\".",
                    "propertyName");

            foreach (object attribute in prpInfo.GetCustomAttributes(
                typeof(CachedRegistryProperty),
                true))
            {
                CachedRegistryProperty cachedRegistryAttribute =
                    (CachedRegistryProperty)attribute;

                string valueName = cachedRegistryAttribute.ValueName ?? prpInfo.Name;
        
                switch (cachedRegistryAttribute.RegistryLocation)
                {
                    case RegistryLocation.StandardRegistryKey :
                    {
                        SetRegistryValue(
                            RegistryKey,
                            RegistrySubKeyPath,
                            this.RegistryBitVersion,
                            valueName,
                            cachedRegistryAttribute.DataType,
                            value);
                        break;
                    }

                    case RegistryLocation.UninstallRegistryKey :
                    {
                        SetRegistryValue(
                            RegistryKey,
                            RegistryUninstallSubKeyPath,
                            this.RegistryBitVersion,
                            valueName,
                            cachedRegistryAttribute.DataType,
                            value);
                        break;
                    }

                    case RegistryLocation.Custom :
                    {
                        SetRegistryValue(
                            cachedRegistryAttribute.CustomRegistryKey,
                            cachedRegistryAttribute.CustomRegistrySubKeyPath,
                            cachedRegistryAttribute.CustomRegistryBitVersion,
                            valueName,
                            cachedRegistryAttribute.DataType,
                            value);
                        break;
                    }
                }

                if (value != null)
                    break;
            }

            // The cache takes the saved value only after the registry write has returned, so later
            // reads see it without another registry access.
            _Cache[propertyName] = value;
        }

    #endregion Protected Methods
    }
}
