using System.Xml;
using PSVCore.Network;
using PSVCore.PSVAgent;

namespace PSVCore.Printing
{
    /// <summary>
    /// read the index file and map a folder to the printer and model
    /// <printers>
    ///     <scan folder="scanfolder"
    /// address="203.0.113.78"
    /// model="B710"
    /// />
    /// </summary>
    public class ScanFoldersIndex
    {
        // make this static, so it will reload the config only for a single address, model name job
        static XmlDocument xd;
        /// <summary>
        /// Stored in lower case so paths match regardless of case.
        /// </summary>
        string rootFolder;
        string indexFile;
        /// <summary>
        /// The XML document is static and shared, so loading a new index replaces the mapping for
        /// every instance.
        /// </summary>
        public ScanFoldersIndex(string indexFile, string rootFolder)
        {
            if (xd == null)
                xd = new XmlDocument();
            this.indexFile = indexFile;
            this.rootFolder = rootFolder.ToLower();
            //
            LoadFoldersIndex();
        }
        public void LoadFoldersIndex()
        {
            xd.Load(indexFile);
            TraceUtil.LogMessage("Scan Index File loaded: " + indexFile);
        }

        /// <summary>
        /// returns printer address and model for a file scanned into folder.
        /// </summary>
        /// <param name="filePath">full path - \\server\scandocs\scanfolder\document.rtf</param>
        public bool ScanFile2Printer(string filePath, out string address, out string model)
        {
            string xPath = filePath.ToLower().Replace(rootFolder, "");

            int posSlash = xPath.IndexOf('\\');
            address = null;
            model = null;
            if (posSlash < 1)
                return false;
            string folder = xPath.Substring(0, posSlash);
            // The folder name is compared directly with each entry's attribute rather than placed
            // in the XPath, so any character in the name is matched literally.
            XmlElement xe = null;
            foreach (XmlElement e in xd.DocumentElement.SelectNodes("scan"))
                if (e.GetAttribute("folder") == folder) { xe = e; break; }
            if (xe == null)
                return false;
            address = xe.GetAttribute("address");
            model = xe.GetAttribute("model");
            return true;
        }
    }
}
