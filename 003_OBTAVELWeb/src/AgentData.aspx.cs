/*
 * Receives an agent's HTTP calls and picks a handler from the "mode" query value: a reachability
 * echo, a report export guarded by an access key, a device login or logout, a printer list, a
 * directory-user dump, or, when no other mode matches, ingestion of a posted XML document.
 * Ingestion parses the agent's XML and stores, in a fixed order, print queues, PJL printers with
 * their job logs, and Windows job logs. It then imports rows from an AgentDB section and answers
 * with a commands document holding quota usage, feature switches, managed queue names and
 * secure-print data. A static cardId field is shared between requests: the auth handler stores a
 * swiped card id there and the kiosk loop polls it. Errors are logged, and the ingestion path
 * still replies with a commands element.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using PSVCore;
using PSVCore.Network;
using OBTAVEL.Common;
using OBTAVEL.Common.Database.Tables;
using OBTAVEL.Common.Accounting;
using System.Collections.Concurrent;
using OBTAVEL.Common.Data;

namespace OBTAVEL.Web
{
    public class AgentData : PageBase4
    {
        /// <summary>
        /// Mode checks run in a fixed order and each handler returns at once. Any exception that
        /// reaches this level is logged and swallowed, so the caller may get an empty or partial
        /// response.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // The comparisons below are exact and case-sensitive, so a value such as "Test" or
                // "AUTH" matches no branch and falls through to data ingestion.
                string sMode = q("mode");
                if (sMode == "test")
                {
                    // Answers without touching the database, so a caller can check that the page
                    // is reachable.
                    w("OK");
                    return;
                }

                if (sMode == "com")
                {
                    ProcessCom();
                    return;
                }

                // the agent's calls: a login at a device (SpManager), its printers (SpConfigXml),
                // the directory users (DirUserInfo.Http)
                if (sMode == "auth")
                {
                    ProcessAuth();
                    return;
                }

                if (sMode == "GetPrintDevices")
                {
                    GetPrintDevices();
                    return;
                }

                if (sMode == "DirUserInfo")
                {
                    ReturnDirUserInfo();
                    return;
                }

                // No mode, or any unrecognised one, lands here; this path expects an XML body
                // posted by the agent.
                RetrieveAndSaveData();
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Checks the access key, settles a date window, runs MpsDataExport for that window and
        /// streams the resulting file back as the response body.
        /// </summary>
        private void ProcessCom()
        {
            try
            {
                string dt_from = q("from");
                string dt_to = q("to");

                string ak = q("accessKey");
                string pak = PsvConfig.Read(DDK.Integration_AccessKey);
                // An empty configured key rejects every request, even one that sends an empty
                // accessKey, so the export stays off until a key is configured.
                if (string.IsNullOrEmpty(pak) || ak != pak)
                {
                    w("Error: Access Key");
                    return;
                }

                DateTime dt_after;
                // A missing or unparseable "from" becomes seven days before now; for example, a
                // call at noon with no "from" starts the window at noon a week earlier.
                if (string.IsNullOrEmpty(dt_from) || !DateTime.TryParse(dt_from, out dt_after))
                {
                    dt_after = DateTime.Now.AddDays(-7);
                }
                DateTime dt_before;
                // A missing or unparseable "to", or one earlier than the start, is replaced by the
                // current time.
                if (string.IsNullOrEmpty(dt_to) || !DateTime.TryParse(dt_to, out dt_before) || dt_before < dt_after)
                {
                    dt_before = DateTime.Now;
                }

                TraceUtil.LogMessage("AgentData com mode, exporting data from: " + dt_after + " to " + dt_before);

                MpsDataExport mde = new MpsDataExport();
                // The export is given this page's pdbx before it runs.
                mde.pdbx = this.pdbx;
                mde.dtFrom = dt_after;
                // dtFrom takes the start of the window and dtStart takes its end.
                mde.dtStart = dt_before;

                // Wires the export's wEvent to this page's wf, so anything the export raises
                // through that event goes to this page while the export runs.
                mde.wEvent += new PsvCoreBase.wDelegate(wf);

                MpsDataExport.ReportData rd = mde.ExportReportData(false);

                // The MIME type, file name and bytes all come from the ReportData returned by the
                // export.
                Response.ContentType = rd.mime_type;
                Response.AddHeader("Content-Disposition", "filename=" + rd.filename);
                Response.BinaryWrite(rd.content);
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                // bDebug is set before wError is called, so that call runs with it on.
                this.bDebug = true;
                wError(ex);
            }
        }



        /// <summary>
        /// Static, so one value is shared by every request in the application. ProcessAuth writes
        /// it, and ProcessKiosk clears it, polls it and clears it again after use. Only one pending
        /// card id can be held at a time.
        /// </summary>
        static string cardId = null;
        /// <summary>
        /// Runs in two steps. A request without cmdStart checks the user and renders a Start form.
        /// A request with cmdStart waits up to five seconds for a card id to appear in the shared
        /// field, then writes it to the user's DirUser row.
        /// </summary>
        private void ProcessKiosk()
        {
            string sDomain = q("domain");
            string sUserName = q("username");
            string sFullName = q("fullname");
            string sDT = q("dt");

            TraceUtil.LogMessage("AgentData.Kiosk: " + sDomain + " : " + sUserName + " : " + sFullName + " : " + sDT);

            if (string.IsNullOrEmpty(sDomain) || string.IsNullOrEmpty(sUserName))
            {
                w("Error: incomplete data");
                return;
            }

            // Null means no row matched, and any status other than 0 is treated as inactive; only
            // status 0 goes on.
            int? iStatus = this.GetDirUserStatus(sDomain, sUserName);
            if (!iStatus.HasValue)
            {
                w("Unknown user.");
                return;
            }
            else if (iStatus != 0)
            {
                w("Inactive user.");
                return;
            }

            w("<html><body><h3>Welcome: " + sDomain + " : " + sUserName + " : " + sFullName + " : " + sDT + "</h3>");
            w(DateTime.Now.ToString() + " " + q("cmdStart"));

            // The form posts back with mode=kiosk plus domain, username and fullname, so the
            // second request passes the same user checks before the wait starts.
            if (!bq("cmdStart"))
            {
                w("<form action=AgentData.aspx><input type=hidden name=mode value=kiosk>");
                w("<input type=hidden name=domain value=" + sDomain + ">");
                w("<input type=hidden name=username value=" + sUserName + ">");
                w("<input type=hidden name=fullname value=" + sFullName + ">");
                w("<input type=submit name=cmdStart value='Start'></form>");
                return;
            }
            
            int iSeconds = 5;
            this.wf("<p>Please swipe your ID Card in next " + iSeconds + " seconds ");
            // Cleared first so that a card id left over from an earlier auth call is not taken as
            // this swipe.
            cardId = null;
            // Each of the five passes writes a dot, sleeps one second and then checks the field. A
            // card swiped 2.5 seconds in is therefore seen at the check after the third sleep.
            for (int i = 0; i < iSeconds; ++i)
            {
                this.wf(".");
                System.Threading.Thread.Sleep(1000);
                if (!string.IsNullOrEmpty(cardId))
                {
                    w("<p>Thank you. Updating database... " + cardId);
                    // Only exactly one updated row counts as success. Zero rows, meaning no match,
                    // or several rows both report Error, although in the second case the update
                    // has already been applied.
                    if (1 == this.UpdateDbDirUserCardId(sDomain, sUserName, cardId))
                        w("<p>Done.");
                    else
                        w("<p>Error.");
                    // Cleared after use so the same swipe is not applied to the next kiosk
                    // session.
                    cardId = null;
                    return;
                }
            }

            w("<p>Timeout.");
        }

        /// <summary>
        /// Matches on Username and NTDomainName and returns the row count that Exec reports.
        /// </summary>
        private int UpdateDbDirUserCardId(string domain, string username, string cardId)
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                int iResult = pdb.DotSql.Update.Tbl("DirUser").Set.
                    Fld("CardId").EQ.Val(cardId).
                    Where.
                    Fld("Username").EQ.Val(username).And.
                    Fld("NTDomainName").EQ.Val(domain)
                    .Exec();
                return iResult;
            }
        }

        /// <summary>
        /// returns Status column value for username+domain, or null if not found
        /// </summary>
        private int? GetDirUserStatus(string domain, string username)
        {
            int? iStatus;

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.DotSql.Select.Fld("Status").
                    From.Tbl("DirUser").
                    Where.
                        Fld("Username").EQ.Val(username).And.
                        Fld("NTDomainName").EQ.Val(domain).
                    GetReader();

                // Only the first matching row is read; any further matches are ignored.
                if (pdb.Read())
                {
                    iStatus = pdb.ReadIntN("Status");
                }
                else
                {
                    iStatus = null;
                }
            }

            return iStatus;
        }


        /// <summary>
        /// Any action other than exactly "logout", including a missing one, is handled as a login.
        /// </summary>
        private void ProcessAuth()
        {
            string sAuthType = q("type");
            string sAuthMacAddress = q("address");
            string sAuthCardId = q("id");
            string sAuthAction = q("action");
            string sAccountId = q("accountId");
            
            bool bLogin = sAuthAction != "logout";

            TraceUtil.InstanceLogTrace("AgentData.Auth: type=" + sAuthType + " address=" + sAuthMacAddress + " id=" + sAuthCardId);
            // Stores the card id in the shared static, where a kiosk request waiting in its loop
            // can pick it up.
            cardId = sAuthCardId;

            // authentication logic
            string jobName = "@PJL ECHO " + DateTime.Now;
            // A login sends OFF for both the OKIJOBACCOUNTSYSTEM and POWERSAVE defaults, and a
            // logout sends ON. The final ECHO line carries the current time, and the same jobName
            // is passed to PJLWriteRead as its last argument.
            string sPjlData = bLogin ? "OFF" : "ON";
            string sData = "@PJL INFO ID\r\n" +
                            @"@PJL DEFAULT OKIJOBACCOUNTSYSTEM=" + sPjlData + "\r\n" +
                            @"@PJL DEFAULT POWERSAVE=" + sPjlData + "\r\n" + jobName;
            // Sends the PJL block to the device address on raw port 9100. The reply text is only
            // logged and not checked, so the accounting sync and the OK answer go ahead whatever
            // it contains.
            string sResult = TCP9100.PJLWriteRead(sAuthMacAddress, 9100, 10, sData, true, jobName);

            TraceUtil.InstanceLogTrace("AgentData.Auth: response: " + sResult);

            this.AccountingSync(sAuthMacAddress, bLogin, sAccountId);
           
            w("OK");
        }

        /// <summary>
        /// On login, the account is logged in before the managed-device sync. On logout, the
        /// printer is first marked as logging out, then synced, and only then logged out, so the
        /// sync runs while the user is still attached. An address that matches no printer does
        /// nothing.
        /// </summary>
        private void AccountingSync(string address, bool isLogin, string accountId)
        {
            PSVPrinter p = d.GetPrinterByAddress(address);
            if (p != null)
            {
                if (isLogin) p.LoginDirUser(accountId);
                if (!isLogin) p.SetDirUserLoggingOut();

                // Passes this page's w, the printer's P_ID and false to the sync.
                PrinterDirUserSync.SynchronizeManagedDevices(this.w, p.P_ID, false);

                if (!isLogin) p.LogoutDirUser(); 
            }
        }

        /// <summary>
        /// Lists active print devices as printer elements with address, model, macAddress and p_id
        /// attributes. Devices whose Protocol is exactly "PJL" are left out.
        /// </summary>
        private void GetPrintDevices()
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<printers/>");

            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                if (p.Protocol == "PJL")
                    continue;

                // A line break before each printer puts each element on its own line in the
                // output.
                xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));

                XmlElement xe = xd.CreateElement("printer");
                xd.DocumentElement.AppendChild(xe);

                xe.SetAttribute("address", p.Address);
                xe.SetAttribute("model", p.Model);
                xe.SetAttribute("macAddress", p.MACaddress);
                xe.SetAttribute("p_id", p.P_ID.ToString());
            }

            Response.ContentType = "text/xml";
            w(xd.OuterXml);
        }

        /// <summary>
        /// Dumps DirUser rows, one DirUser element each, with every column as an attribute. Rows
        /// are limited to those whose RS_ID is NULL or 0 and are optionally filtered further.
        /// </summary>
        private void ReturnDirUserInfo()
        {
            try
            {
                string username = q("username");
                string updatedSince = q("updatedsince");
                // The domain filter comes from configuration, not from the request; when it is
                // empty, users of every domain are returned.
                string domain = PsvConfig.DefaultDomain;
                XmlDocument xd = XmlUtil.NewXmlDocument("PSV");
                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    DotSqlBuilder dotSql = pdb.DotSql.Select.All.From.Tbl("DirUser").
                        Where.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Int(0).RP;

                    if (!string.IsNullOrEmpty(domain))
                        dotSql = dotSql.And.Fld("NTDomainName").EQ.Val(domain);

                    if (!string.IsNullOrEmpty(username))
                        dotSql = dotSql.And.Fld("UserName").EQ.Val(username);

                    // updatedsince is passed as the raw string and compared against LastEdit, so
                    // how it is interpreted is left to the database.
                    if (!string.IsNullOrEmpty(updatedSince))
                        dotSql = dotSql.And.Fld("LastEdit").GT.Val(updatedSince);

                    dotSql.GetReader();

                    while (pdb.Read())
                    {
                        XmlElement xeDirUser = XmlUtil.AddElement(xd, "DirUser");
                        DbDataReader r = pdb.Reader;
                        for (int i = 0; i < r.FieldCount; ++i)
                        {
                            string fieldName = r.GetName(i);
                            object oValue = r.GetValue(i);
                            // For a database NULL, GetValue returns DBNull.Value, which passes
                            // this check; its ToString is empty, so the column appears as an empty
                            // attribute.
                            if (oValue != null) 
                                xeDirUser.SetAttribute(fieldName, oValue.ToString());
                        }
                    }
                }

                w(xd.OuterXml);
            }
            catch (Exception ex)
            {
                XmlDocument xdErr = new XmlDocument();
                xdErr.LoadXml("<Error/>");
                xdErr.DocumentElement.SetAttribute("Message", ex.Message);
                xdErr.DocumentElement.SetAttribute("StackTrace", ex.StackTrace);
                this.w(xdErr.DocumentElement); // without content type
            }
        }

        private void CheckQuotas()
        {
            string userid = Request["userid"];
        }


        /// <summary>
        /// Saves one agent post and then replies. The site id is resolved first because every later
        /// save is scoped by it. The last-print dictionary is loaded before the queue and job-log
        /// saves, which share it, and it is written back last. PJL printers are saved after the
        /// queues so that queues stored from this same post can be linked to their printer ids.
        /// </summary>
        private void RetrieveAndSaveData()
        {
            XmlDocument xd = null;
            try
            {
                int iAgentSiteID = 0;
                string sCompany = string.Empty;

                string sData = null;
                if (sData == null)
                {
                    // RetrieveData reads the agent's XML text from the request and also outputs
                    // sCompany.
                    sData = DataServiceUtil.RetrieveData(this.Request, out sCompany, true);
                }

                xd = new XmlDocument();
                xd.LoadXml(sData);

                DateTime dtPreviousDataPosted = DateTime.MinValue;
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    // Besides the site id, this yields when the agent last posted, which later
                    // decides whether secure-print data must be sent again.
                    iAgentSiteID = WinJobLog.GetAgentSiteID(pdb, xd, out dtPreviousDataPosted);
                    Dictionary<string, DateTime> dictLastPrintTimestamps = WinJobLog.LoadLastPrintDictionary(pdb, iAgentSiteID);
                    WinJobLog.SavePrintQueues(pdb, iAgentSiteID, xd, dictLastPrintTimestamps);
                    this.SavePjlPrintersAndPjlJobLogs(iAgentSiteID, xd);
                    WinJobLog.SaveWinJobLog(pdb, iAgentSiteID, xd, dictLastPrintTimestamps);
                    WinJobLog.SaveLastPrintForPrintQueue(pdb, dictLastPrintTimestamps, iAgentSiteID);
                }

                // Post-process
                ImportDataFromAgentDB(xd);

                // Builds and writes the commands reply after all saves and the AgentDB import, and
                // after the connection above has been disposed.
                this.RespondCommands(xd, iAgentSiteID, dtPreviousDataPosted);
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

                // at least PSV Agent expects commands structure if it gets 200 response
                XmlDocument xdErr = new XmlDocument();
                xdErr.LoadXml("<commands/>");
                // The exception message goes into an Error attribute so the agent can see what
                // failed.
                xdErr.DocumentElement.SetAttribute("Error", "Error occurred at PSV Server: " + ex.Message);
                this.w(xdErr.OuterXml);
            }
        }

        /// <summary>
        /// Returns null when the attribute is absent, whereas GetAttribute alone would return an
        /// empty string; callers here treat both the same through IsNullOrEmpty.
        /// </summary>
        private string XmlDocAttr(XmlDocument xd, string sAttr)
        {
            if (!xd.DocumentElement.HasAttribute(sAttr))
                return null;
            return xd.DocumentElement.GetAttribute(sAttr);
        }

        /// <summary>
        /// Builds the commands reply. Quota limits come from configuration and are overridden by
        /// the user's own columns. Monthly usage comes from JobLogUsage, and the reply also carries
        /// a message listing exceeded quotas, managed queue names for older agents, the log and
        /// secure-print switches, and secure-print data when needed.
        /// </summary>
        private void RespondCommands(XmlDocument xdData,
                                     int iAgentSiteID,
                                     DateTime dtPreviousDataPostedFromAgent)
        {
            string sUserName = this.XmlDocAttr(xdData, "UserName");
            string sDomainName = this.XmlDocAttr(xdData, "DomainName");
            string sComputerName = this.XmlDocAttr(xdData, "ComputerName");

            // A post without a domain is looked up under the computer name instead.
            if (string.IsNullOrEmpty(sDomainName))
                sDomainName = sComputerName;

            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<commands/>");

            string sMessagePrefix = PsvConfig.Read(DDK.Printer_QuotaExceededMessage);
            string sMessageSuffix = PsvConfig.Read(DDK.Printer_QuotaExceededMessage_Suffix);
            string strMonthlyMono = PsvConfig.Read(DDK.Printer_QuotaMonthlyMono);
            string strMonthlyColor = PsvConfig.Read(DDK.Printer_QuotaMonthlyColor);
            string strMonthlyScan = PsvConfig.Read(DDK.Printer_QuotaMonthlyScan);
            int iMonoLimit = 0;
            int iColorLimit = 0;
            int iScanLimit = 0;
            bool bMonoLimit = false, bColorLimit = false, bScanLimit = false;

            int iUserID = 0;
            // A limit applies only when its configured value parses as an integer. For example,
            // "500" gives bMonoLimit true and iMonoLimit 500, while "abc" or an empty value leaves
            // the flag false and the limit unused.
            if (!string.IsNullOrEmpty(strMonthlyMono))
                bMonoLimit = int.TryParse(strMonthlyMono, out iMonoLimit);
            if (!string.IsNullOrEmpty(strMonthlyColor))
                bColorLimit = int.TryParse(strMonthlyColor, out iColorLimit);
            if (!string.IsNullOrEmpty(strMonthlyScan))
                bScanLimit = int.TryParse(strMonthlyScan, out iScanLimit);

            string sMessage = null;

            string sSecurePrintEnabled = PsvConfig.Read(DDK.Printer_SecurePrintEnabled);

            // When no prefix is configured, sMessage stays null. Later += on a null string acts
            // like an empty one, so the message then starts directly with the first exceeded line.
            if (!string.IsNullOrEmpty(sMessagePrefix))
            {
                sMessage = sMessagePrefix + "\r\n\r\n";
            }

            // The default suffix is used when none is configured.
            if (string.IsNullOrEmpty(sMessageSuffix))
                sMessageSuffix = "Monthly Usage Quota Exceeded!";

            // The user lookup and usage check run only when log and quota management is enabled
            // and both names are known; otherwise the reply has no user attributes.
            if (PsvConfig.LogsAndQuotaManagementEnabled && !string.IsNullOrEmpty(sUserName) && !string.IsNullOrEmpty(sDomainName))
            {
                xd.DocumentElement.SetAttribute("UserName", sUserName);
                xd.DocumentElement.SetAttribute("DomainName", sDomainName);

                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    pdb.DotSql.Select.All.From.Tbl(WinJobLog.sUserTable).
                        Where.
                            Fld("UserName").EQ.Val(sUserName).And.
                            Fld("NTDomainName").EQ.Val(sDomainName).
                        GetReader();

                    if (pdb.Read())
                    {
                        iUserID = pdb.ReadInt0("ID");

                        // A non-NULL user column overrides the global limit and also switches that
                        // limit on. A NULL column keeps the global value. For example, global mono
                        // 500 with QuotaMono 200 gives a limit of 200, and with QuotaMono NULL it
                        // stays 500. iWin holds the color quota.
                        int? iWin = pdb.ReadIntN("QuotaColor");
                        int? iWmo = pdb.ReadIntN("QuotaMono");
                        int? iWsc = pdb.ReadIntN("QuotaScan");

                        if (iWin.HasValue)
                            iColorLimit = iWin.Value;
                        if (iWmo.HasValue)
                            iMonoLimit = iWmo.Value;
                        if (iWsc.HasValue)
                            iScanLimit = iWsc.Value;
                        bColorLimit |= iWin.HasValue;
                        bMonoLimit |= iWmo.HasValue;
                        bScanLimit |= iWsc.HasValue;

                        // All three quota attributes are written for a found user, even when no
                        // limit applies, in which case they show the current integer value,
                        // usually 0.
                        xd.DocumentElement.SetAttribute("QuotaColor", iColorLimit.ToString());
                        xd.DocumentElement.SetAttribute("QuotaMono", iMonoLimit.ToString());
                        xd.DocumentElement.SetAttribute("QuotaScan", iScanLimit.ToString());

                        // With AccountNumIsPIN on, the PIN attribute comes from AccountNum;
                        // otherwise it comes from the PIN column. AccountNum is sent separately as
                        // well.
                        string sPin = PsvConfig.AccountNumIsPIN ? pdb.ReadStrN("AccountNum") : pdb.ReadStrN("PIN");
                        if (!string.IsNullOrEmpty(sPin))
                        {
                            xd.DocumentElement.SetAttribute("PIN", sPin);
                        }

                        string sAccountNum = pdb.ReadStrN("AccountNum");
                        if (!string.IsNullOrEmpty(sAccountNum))
                        {
                            xd.DocumentElement.SetAttribute("AccountNum", sAccountNum);
                        }
                    }
                    else
                    {
                        // Marks that no user row matched the posted user name and domain.
                        xd.DocumentElement.SetAttribute("User", "?");
                    }

                    if (iUserID != 0)
                    {
                        int iMonthlyColor = 0, iMonthlyMono = 0;
                        int iMonthlyScan = 0;

                        JobLogUsage jlu = new JobLogUsage(pdb);
                        // With this flag false, GetMonthlyUsageAll supplies all three counts.
                        bool bCountWindowsPrintAsColorPages = false;

                        if (bCountWindowsPrintAsColorPages)
                        {
                            jlu.GetMonthlyUsageWin(iUserID, out iMonthlyColor, out iMonthlyMono);
                        }
                        else
                        {
                            jlu.GetMonthlyUsageAll(iUserID, out iMonthlyColor, out iMonthlyMono, out iMonthlyScan);
                        }

                        xd.DocumentElement.SetAttribute("UsageMono", iMonthlyMono.ToString());
                        xd.DocumentElement.SetAttribute("UsageColor", iMonthlyColor.ToString());
                        xd.DocumentElement.SetAttribute("UsageScan", iMonthlyScan.ToString());

                        // A quota counts as exceeded once usage reaches the limit. For example,
                        // with a color limit of 100, a usage of 100 adds "Color Monthly Usage
                        // Quota Exceeded!" with the default suffix. An applied limit of 0 flags
                        // every user, since usage is never below 0.
                        if (bColorLimit && iMonthlyColor >= iColorLimit) sMessage += "Color " + sMessageSuffix + "\r\n";
                        if (bMonoLimit && iMonthlyMono >= iMonoLimit) sMessage += "Mono " + sMessageSuffix + "\r\n";
                        if (bScanLimit && iMonthlyScan >= iScanLimit) sMessage += "Scan " + sMessageSuffix + "\r\n";
                    }
                }
            }

            if (!string.IsNullOrEmpty(sMessage))
            {
                xd.DocumentElement.SetAttribute("Message", sMessage);
            }

            #region Match Me, Managed Queues

            // Agents whose Version is below 3.1 also get the comma-separated list of managed queue
            // names.
            string strAgentVersion = this.XmlDocAttr(xdData, "Version");

            if (PsvVersion.Parse(strAgentVersion) < "3.1")
            {
                string sManagedQueues = this.GetManagedPrinterQueues(iAgentSiteID);
                if (!string.IsNullOrEmpty(sManagedQueues))
                {
                    xd.DocumentElement.SetAttribute("ManagedQueues", sManagedQueues);
                }
            }

            #endregion

            #region Windows Logs

            // When IncludedForPSVAgent31 is false, the value becomes "false" and Windows logs are
            // off. When it is true, the configured value is used, and only exactly "true" turns
            // them on.
            string strWinLogsOn = PsvConfig.IncludedForPSVAgent31 ? PsvConfig.Read(DDK.Printer_WinLogsOn) : PsvConfig.IncludedForPSVAgent31.ToString().ToLower();
            switch (strWinLogsOn)
            {
                case "true":
                    xd.DocumentElement.SetAttribute("EnableWindowsLogs", "true");
                    break;
                default:
                    xd.DocumentElement.SetAttribute("EnableWindowsLogs", "false");
                    break;
            }

            #endregion

            #region Device Logs

            // The default is the reverse of Windows logs: only exactly "false" turns device logs
            // off, so a missing configured value leaves them on. When IncludedForPSVAgent31 is
            // false, the value is "false" and they are off.
            string strPjlLogsOn = PsvConfig.IncludedForPSVAgent31 ? PsvConfig.Read(DDK.Printer_PjlLogsOn) : PsvConfig.IncludedForPSVAgent31.ToString().ToLower();
            switch (strPjlLogsOn)
            {
                case "false":
                    xd.DocumentElement.SetAttribute("EnableDeviceLogs", "false");
                    break;
                default:
                    xd.DocumentElement.SetAttribute("EnableDeviceLogs", "true");
                    break;
            }

            #endregion

            #region SecurePrint

            // Uses the switch read earlier. Only exactly "true" enables secure print, and the
            // bulky data is appended only when SendingSecurePrintDataRequired says so.
            switch (sSecurePrintEnabled)
            {
                case "true":
                    xd.DocumentElement.SetAttribute("EnableSecurePrint", "true");
                    if (SendingSecurePrintDataRequired(xdData, dtPreviousDataPostedFromAgent))
                    {
                        AppendSecurePrintData(xd, iAgentSiteID, dtPreviousDataPostedFromAgent);
                    }
                    break;
                default:
                    xd.DocumentElement.SetAttribute("EnableSecurePrint", "false");
                    break;
            }

            #endregion

            this.w(xd.OuterXml);
        }

        /// <summary>
        /// Resends when any of these holds: the agent's SecurePrintEnabled attribute is "false",
        /// the post contains any PrintQueue element, or a device sync or user edit is newer than
        /// the agent's previous post. For example, a previous post at 10:00 and a
        /// DirUser.LatestEdit at 10:05 trigger a resend.
        /// </summary>
        private static bool SendingSecurePrintDataRequired(XmlDocument xdData, DateTime dtPreviousDataPostedFromAgent)
        {
            bool bSecurePrintEnabledInAgent = xdData.DocumentElement.GetAttribute("SecurePrintEnabled") == "false";

            bool bSendingRequired =
                bSecurePrintEnabledInAgent ||
                xdData.SelectSingleNode("//PrintQueue") != null ||
                PrinterDirUser.LastSyncWithDevice > dtPreviousDataPostedFromAgent ||
                DirUser.LatestEdit > dtPreviousDataPostedFromAgent
                ;

            return bSendingRequired;
        }

        /// <summary>
        /// Builds a SecurePrint element, fills it through SecurePrintDataExport and attaches it to
        /// the reply. The element is attached only if the export call returns without throwing;
        /// otherwise the error is logged and the reply goes out without it.
        /// </summary>
        private void AppendSecurePrintData(XmlDocument xdResponse,
                                           int iAgentSiteID,
                                           DateTime dtPreviousDataPosted)
        {
            XmlElement xeSecurePrint = xdResponse.CreateElement("SecurePrint");

            try
            {
                string strStorageInterval = PsvConfig.Read(DDK.Printer_SecurePrint_FileStorageInterval);
                int ix = 0;
                // The storage interval is copied as its original string, and only when it parses
                // as an integer.
                if (int.TryParse(strStorageInterval, out ix))
                {
                    xeSecurePrint.SetAttribute("StorageIntervalForFiles", strStorageInterval);
                }

                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    SecurePrintDataExport.AppendSecurePrintData(this.d, xdResponse, iAgentSiteID, xeSecurePrint, pdb, dtPreviousDataPosted);
                }

                xdResponse.DocumentElement.AppendChild(xeSecurePrint);
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Groups this agent site's enabled queues that have a printer and an RS_ID of NULL or 0 by
        /// P_ID. It keeps only the groups whose printer has a Printer_ManagedQueue value set and
        /// not "false", and joins their names with commas. For example, printer 5 with queues A and
        /// B marked managed, and printer 7 with queue C not marked, give "A,B".
        /// </summary>
        private string GetManagedPrinterQueues(int iAgentSiteID)
        {
            string sQueues = string.Empty;

            Dictionary<int, List<string>> dictQueues = new Dictionary<int, List<string>>();

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder dotSql = pdb.DotSql.Select.All.
                    From.Tbl("PrintQueue").
                    Where.Fld("P_ID").Is.Not.Null.
                    And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP.
                    And.Fld("QueueStatus").EQ.Val((int)PSV_QueueStatus.Enabled).
                    And.Fld("AgentSite").EQ.Val(iAgentSiteID);

                dotSql.GetReader();
                while (pdb.Read())
                {
                    int ip_id = pdb.ReadInt0("P_ID");
                    string name = pdb.ReadStrE("Name");

                    if (!dictQueues.ContainsKey(ip_id))
                        dictQueues[ip_id] = new List<string>();

                    dictQueues[ip_id].Add(name);
                }

                bool bFirstItem = true;
                // Groups appear in the order the dictionary enumerates its keys.
                foreach (int p_id in dictQueues.Keys)
                {
                    string sValue = VarValLog.GetVarValue(pdb, p_id, (int)DDK.Printer_ManagedQueue);
                    // Any non-empty value other than exactly "false", such as "true" or "1",
                    // counts as managed.
                    if (string.IsNullOrEmpty(sValue) || sValue == "false")
                        continue;

                    if (!bFirstItem)
                        sQueues += ",";
                    else
                        bFirstItem = false;

                    sQueues += string.Join(",", dictQueues[p_id].ToArray());
                }

                TraceUtil.InstanceLogTrace("List of managed queues sent in response " + sQueues);
            }

            return sQueues;
        }

        /// <summary>
        /// For each PjlPrinter element in the post, turns its attributes into data keyed by numeric
        /// id, saves or updates the printer, links the agent's queue to it, and stores the job logs
        /// of each child job group against the printer id.
        /// </summary>
        private void SavePjlPrintersAndPjlJobLogs(int iAgentSiteID, XmlDocument xd)
        {
            #region Save PJL Printers - old

            string strMachineName = string.Empty;
            string strComputerDomain = string.Empty;
            string strVersion = string.Empty;
            string strPort = string.Empty;

            // Single printer PJL logs
            if (xd.DocumentElement.HasAttribute("MachineName"))
                strMachineName = xd.DocumentElement.GetAttribute("MachineName");

            if (xd.DocumentElement.HasAttribute("ComputerDomain"))
                strComputerDomain = xd.DocumentElement.GetAttribute("ComputerDomain");

            string strLocation = xd.DocumentElement.GetAttribute("Location");
            // The domain passed on to SavePJLLog comes from GetDefaultDomain, which replaces the
            // ComputerDomain value read above.
            strComputerDomain = OkiPjlDevice.GetDefaultDomain();
            
            if (xd.DocumentElement.HasAttribute("Version"))
                strVersion = xd.DocumentElement.GetAttribute("Version");

            // PJL PRINTERS

            foreach (XmlElement xePjlPrinter in xd.SelectNodes("//PjlPrinter"))
            {
                // A fresh dictionary for each printer, so keys from one printer never carry over
                // to the next.
                Dictionary<int, string> dNewData = new Dictionary<int, string>();

                foreach (XmlAttribute xa in xePjlPrinter.Attributes)
                {
                    if (xa.Name == "Port") // Port can be both DB column and K-Var
                    {
                        strPort = xa.Value;
                        dNewData[(int)DDK.Printer_Port] = strPort;
                    }
                    else
                    {
                        string sValue = xa.Value;
                        int ix;
                        // Attributes named K followed by an integer become keys; for example
                        // "K123" stores its value under 123. Other names, and a bare "K", are
                        // skipped.
                        if (xa.Name[0] == 'K' && int.TryParse(xa.Name.Substring(1), out ix))
                        {
                            if (ix == (int)DDK.__Canon_ModelNameKeyId)
                            {
                                // Surrounding quotes and "OKI " are removed from the model name;
                                // for example "\"OKI C610\"" becomes "C610".
                                sValue = sValue.TrimEnd(new char[] { '"' });
                                sValue = sValue.TrimStart(new char[] { '"' });
                                sValue = sValue.Replace("OKI ","");
                            }

                            dNewData[ix] = sValue;
                        }
                    }
                }

                // The agent's Version is stored under Printer_Toolbox. SavePjlPrinter later
                // compares it with the model name held before the save to decide whether to clean
                // up.
                if (!string.IsNullOrEmpty(strVersion))
                    dNewData[(int)DDK.Printer_Toolbox] = strVersion;

                int iP_ID;
                this.SavePjlPrinter(xePjlPrinter, dNewData, strMachineName, iAgentSiteID, strPort, out iP_ID, strLocation);

                // Queue linking and log saving happen only when a printer id came back; a failed
                // save leaves it at 0.
                if (iP_ID != 0)
                {
                    this.SavePIDInPrinterQueue(iAgentSiteID, strPort, iP_ID);

                    foreach (XmlElement xeJobGroup in xePjlPrinter.ChildNodes)
                    {
                        string strJobGroup = xeJobGroup.GetAttribute("JobLogs");
                        List<string> listJobs = new List<string>();
                        if (xeJobGroup.HasAttribute("JobLogIds"))
                        {
                            string strJobIds = xeJobGroup.GetAttribute("JobLogIds");
                            // Ids are separated by "|" and empty entries are dropped; for example
                            // "a||b|" yields a and b.
                            string[] asJobIds = strJobIds.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            listJobs.AddRange(asJobIds);
                        }

                        // device can have more job groups if plug-in is installed on it
                        int touchpanel = 0;
                        double devCharge = 0;

                        // Touchpanel and devCharge are always passed as 0 from here.
                        PjlJobLog.SavePJLLog(iP_ID, strJobGroup, strComputerDomain, listJobs, touchpanel, devCharge, null);
                    }
                }
            }

            #endregion
        }
        /// <summary>
        /// Reads the first AgentDB element and inserts one row for each child named PjlJobLog. Only
        /// fields from PjlJobLogBase.flds that exist as attributes are included, and children with
        /// other names are skipped. Each child has its own try block, so a bad row is logged and
        /// the remaining rows still go in.
        /// </summary>
        private static void ImportDataFromAgentDB(XmlDocument xd)
        {
            XmlNode xe = xd.SelectSingleNode("//AgentDB");
            if (xe == null) return;

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                foreach (XmlNode xt in xe.ChildNodes)
                {
                    try
                    {
                        List<object> vals = new List<object>();
                        XmlElement xeTable = (XmlElement)xt;

                        if (xeTable.Name == "PjlJobLog")
                        {
                            foreach (PjlJobLogBase.Fld fld in PjlJobLogBase.flds)
                            {
                                string sFldName = fld.name;
                                if (xeTable.HasAttribute(sFldName))
                                {
                                    string value = xeTable.GetAttribute(sFldName);
                                    object oValue;
                                    switch (fld.dtype)
                                    {
                                        case DType.DateTime24:
                                            // DateTime24 fields must match this exact pattern with
                                            // seven fractional digits; any other shape throws and
                                            // only that row is skipped.
                                            oValue = DateTime.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffffff", null);
                                            break;
                                        default:
                                            // A DirUserID of "0" is replaced by an id looked up
                                            // from the row's AccountID or UserID attributes; the
                                            // lookup yields 0 when neither resolves.
                                            if (sFldName == "DirUserID" && value == "0")
                                            {
                                                oValue = GetDirUserID(pdb, xeTable);
                                            }
                                            else
                                            {
                                                oValue = value;
                                            }
                                            break;
                                    }
                                    // Values are added as alternating name and value pairs, which
                                    // is the shape passed to Insert.
                                    vals.Add(sFldName);
                                    vals.Add(oValue);
                                }
                            }

                            // The target table is named after the element, which here is always
                            // PjlJobLog.
                            pdb.Insert(xt.Name, vals.ToArray()).Exec();
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                    }
                }
            }
        }
        /// <summary>
        /// Tries AccountID first and then the UserID attribute as a username. Returns the first
        /// DirUser id found, or 0 when neither matches or a lookup throws. The username lookup does
        /// not receive pdb.
        /// </summary>
        private static int GetDirUserID(PsvDatabase pdb, XmlElement xeTable)
        {
            string accountId = String.Empty;

            try 
            {
                accountId = xeTable.HasAttribute("AccountID") ? xeTable.GetAttribute("AccountID") : String.Empty;
                DirUser du = null;

                if (!string.IsNullOrEmpty(accountId))
                {
                    du = DirUser.Load(accountId, 0, pdb);
                    if (du != null)
                    {
                        return du.ID;
                    }
                }

                string userName = xeTable.HasAttribute("UserID") ? xeTable.GetAttribute("UserID") : string.Empty;

                if (!string.IsNullOrEmpty(userName))
                {
                    du = DirUser.Load(userName, DirUser.UserAccountType.Username, false);
                    if (du != null)
                    {
                        return du.ID;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }

            return 0;
        }
        /// <summary>
        /// Sets P_ID and LastUpdate on this site's enabled queues whose Port equals strPort. If no
        /// row matches, it repeats the update matching IP_Address against the same value instead.
        /// </summary>
        private void SavePIDInPrinterQueue(int iAgentSiteID, string strPort, int iP_ID)
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                int iUpdatedRows = pdb.DotSql.Update.Tbl(WinJobLog.sQueueTable).
                    Set.Fld("P_ID").EQ.Val(iP_ID).CM.
                        Fld("LastUpdate").EQ.Val(DateTime.Now).
                    Where.
                        Fld("AgentSite").EQ.Val(iAgentSiteID).And.
                        Fld("Port").EQ.Val(strPort).And.
                        Fld("QueueStatus").EQ.Val((int)PSV_QueueStatus.Enabled).
                    Exec();

                if (iUpdatedRows == 0) // IP printers
                {
                    iUpdatedRows = pdb.DotSql.Update.Tbl(WinJobLog.sQueueTable).
                        Set.Fld("P_ID").EQ.Val(iP_ID).CM.
                            Fld("LastUpdate").EQ.Val(DateTime.Now).
                        Where.
                            Fld("AgentSite").EQ.Val(iAgentSiteID).And.
                            Fld("IP_Address").EQ.Val(strPort).And.
                            Fld("QueueStatus").EQ.Val((int)PSV_QueueStatus.Enabled).
                        Exec();
                }
            }
        }
        /// <summary>
        /// Builds an IP-protocol printer from IPAddress, MacAddress, ModelName and TotalCounters
        /// attributes, with the model cleaned the same way as the PJL model name. Returns the saved
        /// P_ID, or 0 when no printer comes back.
        /// </summary>
        private int SaveTopAccessPrinter(XmlElement xe, int iAgentSiteID)
        {
            Dictionary<int, string> dNewData = new Dictionary<int, string>();

            string strIPAddress = string.Empty;
            if (xe.HasAttribute("IPAddress"))
                strIPAddress = xe.GetAttribute("IPAddress");

            string strMAC = string.Empty;
            if (xe.HasAttribute("MacAddress"))
                strMAC = xe.GetAttribute("MacAddress");

            string strModel = string.Empty;
            if (xe.HasAttribute("ModelName"))
            {
                strModel = xe.GetAttribute("ModelName");
                strModel = strModel.TrimEnd(new char[] { '"' });
                strModel = strModel.TrimStart(new char[] { '"' });
                strModel = strModel.Replace("OKI ", "");

            }

            string sNewTotalCounter = string.Empty;
            if (xe.HasAttribute("TotalCounters"))
            {
                sNewTotalCounter = xe.GetAttribute("TotalCounters");
                dNewData[(int)DDK.Printer_TotalCounter] = sNewTotalCounter;
            }

            PSVPrinter p;
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                int iSavedP_ID;
                OBTAVEL.Common.Database.Tables.Printer.SavePrinter(pdb, this.d, strIPAddress, string.Empty, strModel,
                                                            string.Empty, "IP", strMAC, string.Empty, string.Empty, string.Empty,
                                                            null, 0, dNewData, false, out p, out iSavedP_ID);
            }

            if (p == null)
                return 0;

            return p.P_ID;
        }

        /// <summary>
        /// Takes the MAC address, model name and serial from the Canon key first, then the Lexmark
        /// key, and for the MAC finally a plain MacAddress attribute. It then works out the
        /// protocol, saves the printer, updates its location and clears stored values when the
        /// model changed.
        /// </summary>
        private void SavePjlPrinter(XmlElement xe, Dictionary<int, string> dNewData, string strIPAddress, int iAgentSiteID, string strPort, out int iP_ID, string strLocation)
        {
            string sModelNameType = string.Empty;
            string sModelName = string.Empty;
            string sMacAddress = string.Empty;
            string protocol = OBTAVEL.Common.DataServiceUtil.PROTOCOL_PJL;

            if (xe.HasAttribute("K"  + (int)DDK.__Canon_ModelMacAddressKeyId))
            {
                sMacAddress = xe.GetAttribute("K" + (int)DDK.__Canon_ModelMacAddressKeyId); 
            }
            else if (xe.HasAttribute("K" + (int)DDK.__Lexmark_MAC_K))
            {
                sMacAddress = xe.GetAttribute("K" + (int)DDK.__Lexmark_MAC_K); 
            }
            else if (xe.HasAttribute("MacAddress"))
            {
                sMacAddress = xe.GetAttribute("MacAddress");
            }

            if (xe.HasAttribute("K" + (int)DDK.__Canon_ModelNameKeyId))
            {
                sModelName = xe.GetAttribute("K" + (int)DDK.__Canon_ModelNameKeyId);
            }
            else if (xe.HasAttribute("K" + (int)DDK.__Lexmark_ModelName_K))
            {
                sModelName = xe.GetAttribute("K" + (int)DDK.__Lexmark_ModelName_K);
            }

            if (xe.HasAttribute("K" + (int)DDK.__Canon_SerialNumKeyId))
            {
                sModelNameType = xe.GetAttribute("K" + (int)DDK.__Canon_SerialNumKeyId);
            }
            else if (xe.HasAttribute("K" + (int)DDK.__Lexmark_DeviceSerialNum_K))
            {
                sModelNameType = xe.GetAttribute("K" + (int)DDK.__Lexmark_DeviceSerialNum_K);
            }

            // An explicit Protocol attribute wins. Otherwise a known MAC address gives IP, or DNS
            // when Engine.IsIPFormated rejects the port, for example a host name. With no MAC
            // address, the protocol stays PJL.
            if (xe.HasAttribute("Protocol"))
            {
                protocol = xe.GetAttribute("Protocol");
            }
            else if (!string.IsNullOrEmpty(sMacAddress))
            {
                protocol = DataServiceUtil.PROTOCOL_IP;
                if (!Engine.IsIPFormated(strPort))
                    protocol = DataServiceUtil.PROTOCOL_DNS; 
            }
            else
            {
                protocol = DataServiceUtil.PROTOCOL_PJL;
            }

            if (!string.IsNullOrEmpty(sModelName))
            {
                string sTemp = sModelName.TrimEnd(new char[] { '"' });
                sTemp = sTemp.TrimStart(new char[] { '"' });
                sModelName = sTemp.Replace("OKI ", "");
            }

            // Set before the save so callers see 0 when the save returns no printer or throws.
            iP_ID = 0;

            if (!string.IsNullOrEmpty(sMacAddress))
            {
                strIPAddress = strPort; //ports would be mac addresses for PJL printers while in the case of ip printers address field value can be mac or ip dependant on chosen option in setup phase
            }

            PSVPrinter p = null;
            
            // For IP and DNS devices the K-key data is not passed on. This also leaves the version
            // below empty, so no cleanup runs for them.
            if (protocol == DataServiceUtil.PROTOCOL_IP || protocol == DataServiceUtil.PROTOCOL_DNS) 
                dNewData = null; 

            string previousModelName = string.Empty;
            int iSavedP_ID = 0;

            try
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    OBTAVEL.Common.Database.Tables.Printer.SavePrinter(pdb, this.d, strIPAddress, strPort, sModelName,
                                                                sModelNameType, protocol, sMacAddress, string.Empty, strLocation, string.Empty,
                                                                null, 0, dNewData, false, out p, out iSavedP_ID, out previousModelName);

                    if (p != null)
                    {
                        iP_ID = p.P_ID;

                        // The location is written to the printer and also saved as a timestamped
                        // value, but only when it changed.
                        if (p.Location != strLocation)
                        {
                            p.Location = strLocation;
                            p.SaveVarVal(pdb, (int)DDK.Printer_Location, strLocation, DateTime.Now);
                        }

                        // Compares the agent version kept under Printer_Toolbox with
                        // previousModelName from the save. When they differ, values for the
                        // dPJL2Keys are cleaned up and the printer's stored values are reloaded.
                        string sAgentPrevModelName = (dNewData != null && dNewData.ContainsKey((int)DDK.Printer_Toolbox)) ? dNewData[(int)DDK.Printer_Toolbox] : string.Empty;
                        if (!string.IsNullOrEmpty(sAgentPrevModelName) && previousModelName != sAgentPrevModelName)
                        {
                            AssistantCleanup.Cleanup(pdb, iP_ID, PsvConfig.datadict.dPJL2Keys);
                            p.ReloadVarVal();
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Logged only. An exception after the save can leave iP_ID already set, so the
                // caller still links queues and saves logs for that printer.
                TraceUtil.LogError(ex);
            }
        }
    }
}
