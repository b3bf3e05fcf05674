using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The keys of the calendar pages' headers: the calendar (the Calendar Form key that
    /// CalendarForm shows too) and the upload form (UploadForm's header key).
    /// </summary>
    public static class PAGENAME_ID
    {
        public const int eCALENDAR = 1732;
        public const int eUPLOAD = 2112;
    }

    /// <summary>
    /// The keys of the calendar pages' texts.
    /// </summary>
    public static class StringCode
    {
        public const int eIDS_UPLOAD = (int)DDK.Upload;
        public const int eIDS_INVALID_IMAGE_FORMAT = (int)DDK.Incorrect_File_format_Upload_jpg_bmp_gif;
        public const int eIDS_SUPP_EMPTY = (int)DDK.Supplies_Empty;
    }

    /// <summary>
    /// Brands (PsvConfig.Brand) whose pages leave out the maker's own name: the brands that
    /// PageBase4.GetFooter gives their own footer (27, 21, 17) and 16, which the menus treat like
    /// 21. Which name goes with which number is not given in this code.
    /// </summary>
    public static class PrinterBrand
    {
        public const int eCannon = 27;
        public const int eCompaq = 21;
        public const int eNashuato = 17;
        public const int eDigital = 16;
    }
}
