/*
 * Marks a CachedConfig property as stored in the registry. DataType is used when saving, and
 * RegistryLocation picks the standard, uninstall or custom key; the Custom properties apply only
 * to Custom. Deriving from CachedProperty lets CachedConfig find these properties.
 */
using System;

namespace PSVCore
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CachedRegistryProperty : CachedProperty
    {
    #region Constructors

        public CachedRegistryProperty(
            RegistryDataType dataType,
            RegistryLocation registryLocation)
        {
            DataType = dataType;
            this.RegistryLocation = registryLocation;
        }

    #endregion Constructors

    #region Public Properties

        /// <summary>
        /// When null, CachedConfig uses the property's own name as the registry value name.
        /// </summary>
        public string ValueName { get; set; }

        public RegistryDataType DataType { get; set; }

        public RegistryLocation RegistryLocation { get; set; }

        public uint CustomRegistryKey { get; set; }

        public string CustomRegistrySubKeyPath { get; set; }

        public RegistryBitVersion CustomRegistryBitVersion { get; set; }

    #endregion Public Properties
    }
}
