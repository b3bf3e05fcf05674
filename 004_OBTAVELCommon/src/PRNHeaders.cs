/*
 * Wraps a PDF in PJL job commands so the printer applies duplex and tray options, using header
 * snippets from an XML file. The constructor loads that file from the configured target directory,
 * so PrinterHeadersExists can be checked first. AddOptionsHeader looks up snippets by type and
 * name through GetHeader and writes the header, the PDF bytes and the footer to the output file.
 */
using System;
using OBTAVEL.DataDict;
using System.IO;
using System.Net.Sockets;
using System.Web;
using PSVCore;
using nsoftware.IPWorks;
using Microsoft.VisualBasic;
using System.Data.Common;
using OBTAVEL.Common;
using System.Text;
using System.Xml;
namespace OBTAVEL.Common
{
    public class PRNHeaders
    {
        /// <summary>
        /// Escape sequence written before the PJL header and before and after the footer.
        /// </summary>
        static string sPJL = "\u001B%-12345X";
        public XmlDocument xd;
        public PRNHeaders()
        {
            xd = new XmlDocument();
            // Without a resolver, loading the document does not fetch external entities or DTDs.
            xd.XmlResolver = null;

            xd.Load(PrinterHeadersFile());
        }
        private static string PrinterHeadersFile()
        {
            return ObtavelConfig.TargetDirectory + @"\data\PrintHeaders.xml";
        }
        public static bool PrinterHeadersExists()
        {
            return File.Exists(PrinterHeadersFile());
        }
        /// <summary>
        /// Returns the text of the first header element whose type and name attributes match, or
        /// null; a null appended to the header string adds nothing.
        /// </summary>
        private string GetHeader(XmlDocument xd, string sType, string sName)
        {
            XmlElement o = (XmlElement)(xd.SelectSingleNode("//header[@type='" + sType + "' and @name='" + sName + "']"));
            if (o == null)
            {
                return null;
            }
            return o.InnerText;
        }

        public void AddOptionsHeader(string sFileName, string sPDFfile, string sPRNfile, bool bDuplex, string sTray)
        {
            // A non-empty tray selects the page-setting block; with neither duplex nor a tray the
            // PDF is copied unchanged.
            bool optimize = !string.IsNullOrEmpty(sTray);
            if (!bDuplex && !optimize)
            {
                File.Copy(sPDFfile, sPRNfile, true);
                return;
            }

            //PDF:
            string header = sPJL + "@PJL " + Environment.NewLine +
                            "@PJL JOB NAME=\"" + sFileName + "\"" + Environment.NewLine;
            if (optimize)
            {
                // In tray mode PJL duplex is switched off, and duplex comes only from the "duplex"
                // snippet inside the page-setting block.
                header += "@PJL SET DUPLEX =OFF" + Environment.NewLine;
            }
            header += "@PJL ENTER LANGUAGE =PDF" + Environment.NewLine;
            if (optimize)
            {
                header += "%PDF_START_PSPAGESETTING";
                if (bDuplex)
                {
                    header += GetHeader(xd, "pdf", "duplex");
                }
                header += GetHeader(xd, "pdf", "always");
                // The tray name is lower-cased, so "Tray2" looks up the snippet named "tray2".
                header += GetHeader(xd, "pdf", sTray.ToLower());
                header += "%PDF_END_PSPAGESETTING\r\n\n";
            }
            else
            {
                if (bDuplex)
                {
                    string x = GetHeader(xd, "pdf", "fiery_duplex_longedge_autotray");
                    header += x;
                }
            }
            // ASCII encoding turns non-ASCII characters in sFileName into '?'.
            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
            string footer = sPJL + "@PJL" + Environment.NewLine +
                            "@PJL EOJ NAME=\"" + sFileName + "\"" + Environment.NewLine + sPJL;
            byte[] footerBytes = System.Text.Encoding.ASCII.GetBytes(footer);
            int BufferSize = 65536;
            byte[] Buffer = new byte[BufferSize];
            if (File.Exists(sPRNfile))
            {
                // The old output is deleted first so that CreateNew does not throw when the file
                // already exists.
                File.Delete(sPRNfile);
            }
            int Bytes;
            using (FileStream wfs = new FileStream(sPRNfile, FileMode.CreateNew))
            {
                wfs.Write(headerBytes, 0, headerBytes.Length);
                using (FileStream rfs = new FileStream(sPDFfile, FileMode.Open))
                {
                    // The PDF is copied in 64 KB chunks between the header and the footer, so it
                    // is never held in memory as a whole.
                    while ((Bytes = rfs.Read(Buffer, 0, Buffer.Length)) > 0)
                    {
                        wfs.Write(Buffer, 0, Bytes);
                    }
                }
                wfs.Write(footerBytes, 0, footerBytes.Length);
            }
        }
    }
}
