/*
 * Maps rows of the ScanProfile table to ScanProfile objects and writes changes back. Static
 * DbField descriptors define the columns: Add2Schema registers them with ID as the key, Insert
 * creates a row with the next ID, and UpdateFolder rewrites Folder and Updated by ID.
 * EnumPrinterScanProfiles reads one printer's profiles and gives each the same FTP connection
 * details pointing at this computer. GetXmlElements turns an XML fragment into its top-level
 * elements.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using PSVCore;

namespace OBTAVEL.Common.Scanning
{
    public class ScanProfile
    {
        const string sActionsXml = @"
<commands>
<SharePoint DocLib='' Folder1=''/>
<Documentum  />
</commands>
";
        const string sActionsJOSN = @"
[
'SharePoint' : { DocLib='' Folder1='' },
'Documentum' : { }
]
";
        const string sOptionsXml = @"
<commands>
<Scan Format='PDF,TIF,JPG' ColorMode='Color,Grayscale,Mono' DuplexMode='Simplex,Duplex' />
</commands>
";
        const string sActionsJSON = @"
'Scan': { 'Format':['PDF','TIF','JPG'], 'ColorMode':['Color','Grayscale','Mono'] DuplexMode:['Simplex','Duplex'] } 
";
        private string _Name;

        public static string TableName = "ScanProfile";
        public static DbField dfID = new DbField("ID", DType.Int, 4);
        public static DbField dfP_ID = new DbField("P_ID", DType.Int, 4);
        public static DbField dfBasedOn = new DbField("BasedOn", DType.Int, 4,true);
        public static DbField dfName = new DbField("Name", DType.Str, 100,true);
        public static DbField dfStatus = new DbField("Status", DType.Int, 4,true);
        public static DbField dfUpdated = new DbField("Updated", DType.Date, 8);
        public static DbField dfDeployed = new DbField("Deployed", DType.Date, 8,true);
        public static DbField dfType = new DbField("Type", DType.Str, 10, true);
        public static DbField dfFolder = new DbField("Folder", DType.Str, 255, true);
        public static DbField dfOptions = new DbField("Options", DType.Text, 65000, true);
        public static DbField dfActions = new DbField("Actions", DType.Text, 65000, true);        
        public static DbField dfKeywords = new DbField("Keywords", DType.Str, 255, true);


        /// <summary>
        /// Columns passed to DbSchema.Add2Schema; dfaPKFields makes ID the key.
        /// </summary>
        public static DbField[] dfaAllFields = { dfID, dfP_ID, dfBasedOn, dfName, dfOptions, dfActions, dfFolder, dfKeywords, dfUpdated, dfDeployed, dfStatus }; 
        public static DbField[] dfaPKFields = { dfID };

        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype) 
        {
            DbTable dt = DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
            dt.AddIndex(dfFolder, false);
        }

        public int ID { get; set; }

        public string Name
        {
            get { return _Name; }
            set
            {
                // Null or empty names are rejected, so reading a row whose Name comes back null or
                // empty makes the enumeration throw.
                if (string.IsNullOrEmpty(value)) throw new ApplicationException("Scan Profile must have a name");
                _Name = value;
            }
        }
        public int P_ID { get; set; }
        public string Protocol { get; set; }
        public string Address { get; set; }     // computer address
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Folder { get; set; }
        public string Filename { get; set; }
        public string Keywords { get; set; }
        
        public DateTime Updated { get; set; }
        public DateTime Deployed { get; set; }
        public static int GetNextId(ObtavelDatabase pdb) { return pdb.GetNextID(TableName, dfID.name); }

        /// <summary>
        /// Only ID, P_ID, Name and Updated are written. The ID comes from GetNextId before the
        /// insert, and any affected-row count other than 1 throws.
        /// </summary>
        public static int Insert(ObtavelDatabase pdb, int iP_ID, string sName, DateTime dtUpdated)
        {            
            int iID = GetNextId(pdb);
            int iRet = pdb.Insert(
                TableName, dfID,iID, dfP_ID,iP_ID, dfName,sName, dfUpdated,dtUpdated).Exec();
            if (iRet != 1) throw new ApplicationException("ScanProfile Insert");
            return iID;
        }        
        /// <summary>
        /// Writes Folder and Updated to the row matching ID; the number of rows changed is not
        /// checked.
        /// </summary>
        public void UpdateFolder(ObtavelDatabase pdb)
        {
            pdb.Update(TableName,
                dfFolder,Folder, dfUpdated, Updated).Where.Fld(dfID.name).EQ.Int(ID).Exec();
        }

        public Dictionary<string, object> dVals = new Dictionary<string, object>();               

        public ScanProfile()
        {
        }

        /// <summary>
        /// Resolves this host's own name and returns the first listed address as text, or null when
        /// the list is empty.
        /// </summary>
        private static string GetComputerAddress()
        {
            string sHostName = Dns.GetHostName();
            IPHostEntry hostEntry = Dns.GetHostByName(sHostName);
            IPAddress[] addresses = hostEntry.AddressList;
            if (addresses == null || addresses.Length <= 0) return null;
            return addresses[0].ToString();
        }

        /// <summary>
        /// An iterator: the query runs on the first MoveNext and rows are pulled through pdb.Read,
        /// so pdb must keep that reader open until the loop ends.
        /// </summary>
        public static IEnumerable<ScanProfile> EnumPrinterScanProfiles(ObtavelDatabase pdb, int iP_ID)
        {
            string sFtpAddress = GetComputerAddress();

            // Parentheses group the status test, so the query keeps rows where P_ID equals iP_ID
            // and Status is 0 or null, ordered by Name.
            pdb.DotSql.Select.All.From.Tbl(TableName).Where
                .Fld(dfP_ID).EQ.Int(iP_ID).And.LP.Fld(dfStatus).EQ.Int(0).Or.Fld(dfStatus).Is.Null.RP
                .OrderBy.Fld(dfName).GetReader();

            while (pdb.Read())
            {
                var sp = new ScanProfile();
                sp.ID = pdb.ReadInt0(dfID);
                sp.P_ID = pdb.ReadInt0(dfP_ID);
                sp.Name = pdb.ReadStrN(dfName);
                sp.Folder = pdb.ReadStrN(dfFolder);
                sp.Keywords = pdb.ReadStrN(dfKeywords);
                // Every profile gets the same address, computed once per enumeration, with an
                // anonymous FTP login on port 21.
                sp.Address = sFtpAddress;
                sp.Port = 21;
                sp.Username = "anonymous";
                sp.Password = "a@b.com";
                yield return sp;
            }
        }

        /// <summary>
        /// Wrapping the text in an &lt;a&gt; root lets a fragment with several top-level elements
        /// parse, so '&lt;x/&gt;&lt;y/&gt;' yields x and then y; text and comment nodes are
        /// skipped. Because the method is lazy, malformed input throws XmlException on the first
        /// iteration.
        /// </summary>
        public static IEnumerable<XmlElement> GetXmlElements(string s)
        {
            XmlDocument xdActions = new XmlDocument();
            xdActions.LoadXml("<a>" + s + "</a>");
            foreach (var xn in xdActions.DocumentElement.ChildNodes)
                if(xn is XmlElement) yield return((XmlElement)xn);
        }

        public enum ColorMode
        { 
            Mono, Gray, Color 
        };
        public enum TwoSided
        {
            Single, TwoSided, TwoSidedRotate
        };

    }


}
