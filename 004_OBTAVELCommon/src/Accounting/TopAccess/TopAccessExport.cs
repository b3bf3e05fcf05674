/*
 * Triggers an export on the device's web interface and downloads the result. CreateExport first
 * reads the named form's creation timestamp from the export page. It then posts a create request
 * and polls the page once a second until the timestamp is non-empty and different. Finally it
 * fetches the file linked inside that same form. Both private helpers scrape the HTML with plain
 * string searches that start at the form tag, so markers belonging to other forms earlier on the
 * page are ignored.
 */
using System;

using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.TopAccess
{
    public class TopAccessExport
    {
        /// <summary>
        /// Finds the form tag, then the first "Date Created" after it, then the next &amp;nbsp;,
        /// and returns the text up to the following '&lt;', trimmed. For "&amp;nbsp; X &lt;" that
        /// is "X". Returns null if any of the markers is missing.
        /// </summary>
        static string GetExportTimeStamp(string strFormName, string html)
        {
            int TSStart = html.IndexOf("<FORM NAME=\"" + strFormName + "\"");
            if (TSStart == -1)
                return null;

            TSStart = html.IndexOf("Date Created", TSStart);
            if (TSStart == -1)
                return null;

            TSStart = html.IndexOf("&nbsp;", TSStart);
            if (TSStart == -1)
                return null;

            TSStart += "&nbsp;".Length;

            int TSEnd = html.IndexOf('<', TSStart);

            if (TSEnd == -1)
                return null;
            else
                return html.Substring(TSStart, TSEnd - TSStart).Trim();
        }

        /// <summary>
        /// Returns the text between the first "&lt;A href= '" after the form tag and the next
        /// single quote, or null if either marker is absent.
        /// </summary>
        static string GetExportRelativePath(string strFormName, string html)
        {
            int FPStart = html.IndexOf("<FORM NAME=\"" + strFormName + "\"");
            if (FPStart == -1)
                return null;

            FPStart = html.IndexOf("<A href= '", FPStart);
            if (FPStart == -1)
                return null;

            FPStart += "<A href= '".Length;

            int FPEnd = html.IndexOf("'", FPStart);


            if (FPEnd == -1)
                return null;
            else
                return html.Substring(FPStart, FPEnd - FPStart);
        }

        public static string CreateExport(
            string strExportPage, 
            string strExportClearPage, 
            string strFormName,
            string strCreateArg,
            string Address,
            CookieList cookies,
            TimeSpan timeout)
        {
            // get the inital time on the export

            string html = TopAccessWeb.Get(Address, strExportPage, cookies);

            if (html == null) throw new ApplicationException("Unable to retrieve user export page from device at " + Address + ".");

            // May be null when the page shows no timestamp yet; the loop then stops at the first
            // non-empty value.
            string InitialTS = GetExportTimeStamp(strFormName, html);

            // create the export

            TopAccessWeb.Post(
                Address,
                strExportClearPage,
                "CREATE=" + strCreateArg, 
                cookies);

            // wait for the export to be created

            DateTime InitialLoop = DateTime.Now;

            while (true)
            {
                System.Threading.Thread.Sleep(1000);

                html = TopAccessWeb.Get(Address, strExportPage, cookies);

                if (html == null) throw new ApplicationException("Unable to retrieve user export page from device at " + Address + ".");

                string CurrentTS = GetExportTimeStamp(strFormName, html);

                if (!String.IsNullOrEmpty(CurrentTS) && CurrentTS != InitialTS)
                    break;

                // A zero timeout disables the limit, and the loop keeps polling until the
                // timestamp changes.
                if (timeout != TimeSpan.Zero)
                {
                    if ((DateTime.Now - InitialLoop).Ticks > timeout.Ticks)
                        throw new TimeoutException("The export operation timed out.");
                }
            }

            // get relative path to export file

            string path = GetExportRelativePath(strFormName, html);

            return TopAccessWeb.Get(Address, path, cookies);
        }
    }
}
