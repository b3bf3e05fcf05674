namespace OBTAVEL.Common
{
    /// <summary>
    /// A scanner counter read from a colour MFP (PX724LMFP.GetDataFromDevice, no longer used).
    /// </summary>
    public class ScanerCount
    {
    }
}
