/*
 * Handles data-service requests over HTTP and picks an action from the mode value: an XML export
 * for administrators, a send to the data service, a remote site clearing its own data, a site
 * validation test, or, for any other mode, receipt of signed site data. No mode runs unless the
 * DataServiceEnabled setting reads exactly "true". Remote sites identify themselves with the
 * SiteGuid and SiteName headers, which ValidateSite and GetRemoteSiteID resolve to a remote site
 * ID. Replies are short plain-text strings such as "OK" or an error line, written straight to the
 * response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;

using OBTAVEL.Common;
using PSVCore;
using PSVCore.Remoting;

namespace OBTAVEL.Web
{
    public partial class DataService : System.Web.UI.Page
    {
        /// <summary>
        /// Helpers: w writes text to the response, and q reads a value through Request's indexer,
        /// which looks in the query string, form, cookies and server variables; wf also flushes so
        /// the text goes out at once.
        /// </summary>
        private void w(string s) { Response.Write(s); }
        private string q(string s) { return Request[s]; }
        private void wf(string s) { Response.Write(s); Response.Flush(); }
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Any value other than exactly "true" rejects the request before the mode is even
                // read.
                if (PsvConfig.Read(DDK.DataServiceEnabled) != "true")
                {
                    w("ERROR: Rejected.");
                    return;
                }

                string sMode = q("mode");
                if (sMode == "export")
                {
                    // The page has no login of its own: the data goes to a logged-in administrator alone.
                    if (PsvConfig.UserIsAdmin())
                        ExportDataTest();
                    else
                        w("ERROR: Rejected.");
                }
                else if (sMode == "send")
                {
                    DataServiceUtil.SendToDataService ds = 
                        new DataServiceUtil.SendToDataService(Response);

                    string sResult;
                    ds.SendData(out sResult);
                }
                else if (sMode == "cleanup")
                {
                    RemoteDataCleanup();
                }
                else if (sMode == "test")
                {
                    // Test mode only checks the headers: ValidateSite returns an error message,
                    // and a null or empty message means the site is valid, which is reported as
                    // "OK".
                    string sSiteGuid = Request.Headers["SiteGuid"];
                    string sSiteName = Request.Headers["SiteName"];

                    string retString = string.Empty;
                    int dummyID = 0;
                    DataServiceUtil.RemoteSite rs = new DataServiceUtil.RemoteSite();
                    string errorMsg = rs.ValidateSite(
                        sSiteGuid, sSiteName, out dummyID, out retString);

                    if (string.IsNullOrEmpty(errorMsg))
                        errorMsg = "OK";

                    w(errorMsg);
                }
                else
                {
                    //Assume data receive
                    ReceiveData();
                }
            }
            catch (Exception objException)
            {
                // Exceptions from the export, send, cleanup and test modes land here; ReceiveData
                // catches its own, so its failures answer "ERROR ..." instead.
                TraceUtil.InstanceLogTrace("Error occured in Importing data"+ objException.Message + objException.StackTrace);
                w("Error: " + objException.Message + " : " + objException.StackTrace);
            }
        }//

        /// <summary>
        /// Streams the database export as XML named data_&lt;timestamp&gt;.xml. The headers are set
        /// before any output, the XmlTextWriter writes straight into Response.Output, and the
        /// database handle is disposed in finally even if the export throws.
        /// </summary>
        private void ExportDataTest()
        {
            Response.ContentType = "text/xml";
            Response.AddHeader("Content-Disposition",
                    "filename=data_" + DateTime.Now.ToString("yyyyMMdd-hhmmss") + ".xml");

            PsvDatabase db = EditionOption.Current.GetPsvDatabase();
            bool bStopped = false;
            try
            {
                XmlTextWriter w = new XmlTextWriter(Response.Output);
                string sError = string.Empty;

                OBTAVEL.Common.DataServiceUtil.ExportDataXml(
                    db,
                    w,
                    false,
                    1,
                    null,
                    out bStopped,
                    out sError);
            }
            finally
            {
                if (db != null) db.Dispose();
            }

        }

        /// <summary>
        /// Clears a remote site's data only when rsid is a nonzero integer equal to the ID that the
        /// request's site headers resolve to; each rejection returns silently with an empty reply.
        /// </summary>
        private void RemoteDataCleanup()
        {
            string sRS_ID = string.Empty;
            if (string.IsNullOrEmpty(q("rsid")))
            {
                return;
            }
            else
            {
                sRS_ID = q("rsid");
            }

            int iRS_ID = 0;
            // A failed parse leaves 0, so "abc" is rejected the same way as "0".
            Int32.TryParse(sRS_ID, out iRS_ID);
            if (iRS_ID == 0)
            {
                return;
            }
            // Only the remote site itself, sending its own GUID as it does with its data, clears its data.
            int iSiteRS_ID = 0;
            string sExistingSiteName;
            new DataServiceUtil.RemoteSite().ValidateSite(Request.Headers["SiteGuid"], Request.Headers["SiteName"], out iSiteRS_ID, out sExistingSiteName);
            if (iSiteRS_ID != iRS_ID)
            {
                return;
            }
            OBTAVEL.Common.DataServiceUtil.ClearAllDataForRemoteSite(iRS_ID);
        }

        // Assume default of SITE_Guid 
        private void ReceiveData()
        {
            // Works in two phases. First it resolves the site, reads the body, checks it against
            // the DigSig1 header, saves it, records the contact and answers "OK"; only after that
            // does it signal the engine. iRS_ID is declared outside the try so the second phase
            // can clear that site's cache.
            int iRS_ID = 0;
            try
            {
                string sSiteGuid = Request.Headers["SiteGuid"];
                string sSiteName = Request.Headers["SiteName"];

                DataServiceUtil.RemoteSite rs = new DataServiceUtil.RemoteSite();

                iRS_ID = rs.GetRemoteSiteID(sSiteGuid, sSiteName);
                
                string sData;
                DataServiceUtil.RetrieveData(Request, out sData, false);

                // A signature mismatch is logged as a tampering action and thrown, so nothing is
                // saved and the catch below answers "ERROR " plus the message.
                if (!DigitalSignature.ValidateDigSig(sData, Request.Headers["DigSig1"]))
                {
                    string sErrorMsg = "Error in Data Recived.";
                    OBTAVEL.Common.PSVDB.LogAction(DateTime.Now, (int)DDK.DSDataTampered,
                        (int)(DDK)(-1), sErrorMsg);

                    throw new Exception("Error in Data Recived.");
                }

                TraceUtil.InstanceLogTrace("Saving Site Data...");
                SiteData.SaveReceivedData(sData, iRS_ID);
                TraceUtil.InstanceLogTrace("Site Data Saved.");

                rs.UpdateLastComm(iRS_ID);

                w("OK");
            }
            catch (Exception objException)
            {
                w("ERROR "+objException.Message);
                // Returning here means the engine is never signalled about data that was not
                // saved.
                return;
            }

            #region For Pull and Push
            // Failures here are only traced, because the site has already been told "OK" and its
            // data is already saved.
            try
            {
                TraceUtil.InstanceLogTrace("Signalling PrintSuperVision Engine to start site data processing...");
                IpcSender.SendMessage("PSVEngine", "ProcessSiteData", null, null);
                TraceUtil.InstanceLogTrace("Message to PrintSuperVision Engine sent.");

                if (iRS_ID != 0)
                {
                    PSVDataCache.Clear(iRS_ID);
                }
            }
            catch (Exception ex)
            {
                TraceUtil.InstanceLogTrace("Unable to signal PrintSuperVision Engine: " + ex.Message);
            }
            #endregion
        }//

    }

}
