namespace OBTAVEL.Common
{
    /// <summary>
    /// Data dictionary keys of the printer variables looked up by name (the key is the VarLog/VarKey number).
    /// </summary>
    public enum DDKeys : int
    {
        /// <summary>Model name read from the maker's private MIB</summary>
        VelrotroModelName = 194,
        /// <summary>hrDeviceDescr (1.3.6.1.2.1.25.3.2.1.3.1)</summary>
        DeviceDescription = 484
    }
}
