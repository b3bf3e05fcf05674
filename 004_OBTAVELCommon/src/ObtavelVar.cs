namespace PSVCore
{
    /// <summary>
    /// Printer variable keys: the device's name, location and contact (sysName 122, sysLocation
    /// 123, sysContact 422, see OBTAVEL.Common.Key). UseHardwareJobLog has no number anywhere in
    /// this code: it is an unused one and must equal the data dictionary's own.
    /// </summary>
    public enum ObtavelVar
    {
        HWName = 122,
        HWLocation = 123,
        HWContact = 422,
        UseHardwareJobLog = 9270
    }
}
