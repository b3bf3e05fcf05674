namespace OBTAVEL.Web
{
    // an attribute may have been uploaded from a device, or created within a printer program (associated with a device)
    public class MJLRecordId
    {
        /// <summary>
        /// Tells whether the record was uploaded from a device or created within a program.
        /// </summary>
        public enum MJLRecordSource { FromDevice, FromProgram }
        public readonly string _recordId;
        public readonly MJLRecordSource _source;
        public MJLRecordId(string id, MJLRecordSource src) { _recordId = id; _source = src; }
    }
}
