namespace OBTAVEL.Common
{
    /// <summary>
    /// Data dictionary keys read from collected values by key number (see Key).
    /// </summary>
    public enum DDKeys
    {
        DeviceDescription = 121,
        VelrotroModelName = 194
    }
}
