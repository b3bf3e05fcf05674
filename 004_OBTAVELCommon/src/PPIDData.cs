namespace OBTAVEL.Common
{
    /// <summary>
    /// A printer's name, location and contact as PSVDB.UpdatePrinterContact writes them.
    /// </summary>
    public class PPIDData
    {
        public string sName;
        public string sLocation;
        public string sContact;
    }
}
