namespace PSVCore.PSVAgent
{
    /// <summary>
    /// Represents any driver that PSVAgent can autoconfigure.  It tells whether it is a supported driver,
    /// if the driver requires an account ID, and if the driver requires a print ID.
    /// </summary>
    public class SupportedDriver
    {
        private string _Name;
        private bool _RequiresAccountID;
        private bool _SupportsAccountIDAutoConfig;
        private bool _RequiresPrintID;
        private bool _SupportsPrintIDAutoConfig;

        /// <summary>
        /// Creates a new instance of SupportedDriver.
        /// </summary>
        /// <param name="name">Name of the supported driver</param>
        /// <param name="requiresAccountID">True if the driver requires an account ID</param>
        /// <param name="supportsAccountIDAutoConfig">True if the driver supports auto-config of the account ID</param>
        /// <param name="requiresPrintID">True if the driver requires a print ID</param>
        /// <param name="supportsPrintIDAutoConfig">True if the driver supports auto-config of the print ID</param>
        public SupportedDriver(string name, bool requiresAccountID, bool supportsAccountIDAutoConfig, bool requiresPrintID, bool supportsPrintIDAutoConfig)
        {
            _Name = name;
            _RequiresAccountID = requiresAccountID;
            _SupportsAccountIDAutoConfig = supportsAccountIDAutoConfig;
            _RequiresPrintID = requiresPrintID;
            _SupportsPrintIDAutoConfig = supportsPrintIDAutoConfig;
        }
        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        /// True if the driver requires that the user logs in with a valid account ID.  This value can be true
        /// or false whether or not the account ID is supported for auto-config by SIDE.
        /// </summary>
        public bool RequiresAccountID
        {
            get { return _RequiresAccountID; }
        }

        /// <summary>
        /// True if the account ID can be automatically configured by SIDE.  RequiresAccountID could be true
        /// in addition to this value.
        /// </summary>
        public bool SupportsAccountIDAutoConfig
        {
            get { return _SupportsAccountIDAutoConfig; }
        }

        /// <summary>
        /// True if the driver requires that the user logs in with a valid print ID.  This value can be true
        /// or false whether or not the print ID is supported for auto-config by SIDE.
        /// </summary>
        public bool RequiresPrintID
        {
            get { return _RequiresPrintID; }
        }

        /// <summary>
        /// True if the print ID can be automatically configured by SIDE.  RequiresPrintID could be true
        /// in addition to this value.
        /// </summary>
        public bool SupportsPrintIDAutoConfig
        {
            get { return _SupportsPrintIDAutoConfig; }
        }
    }
}
