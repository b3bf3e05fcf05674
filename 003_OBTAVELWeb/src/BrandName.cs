using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Brands (PsvConfig.Brand) that the supplies order page tells apart: the maker's own (11,
    /// the default brand), its English variant (numbered as the English supplies list, 18, that
    /// the page links for it) and RALVIRIX, the brand (17) that Printer1 keeps from the online
    /// supplies link as this page does.
    /// </summary>
    public enum BrandName
    {
        VELROTRO_USA = PsvConfig.PrintBrand.Velrotro,
        VELROTRO_ENGLAND = 18,
        RALVIRIX = 17
    }
}
