namespace OBTAVEL.Common.Database
{
    /// <summary>
    /// The table and field names that the pages pass to DotSql, one nested class a table (en: the
    /// table's name), as the schema creates them.
    /// </summary>
    public static class DataAccessMappingKeys
    {
        /// <summary>Names as the DPrint schema writes them (the only naming in use).</summary>
        public class DPF { }

        public class DataAccessMappingKey<TNaming>
        {
            public static class DPrintFile
            {
                public const string en = "DPrintFile";
                public const string ID = "ID";
            }

            public static class DPrintLog
            {
                public const string en = "DPrintLog";
                public const string FileID = "FileID";
                public const string Sent = "Sent";
                public const string Status = "Status";
                public const string Message = "Message";
            }

            public static class Printer
            {
                public const string en = "Printer";
            }

            public static class RemoteSite
            {
                public const string en = "RemoteSite";
                public const string RS_ID = "RS_ID";
                public const string Name = "Name";
            }

            public static class DirUser
            {
                public const string en = "DirUser";
                public const string ID = "ID";
                public const string UserName = "UserName";
                public const string NTDomainName = "NTDomainName";
                public const string AccountNum = "AccountNum";
                public const string RS_ID = "RS_ID";
                public const string R_ID = "R_ID";
            }
        }
    }
}
