/*
 * Renders the desktop-agent settings page. A posted save or web-service test is handled first, so
 * its message appears above the form. Page_Load then writes a form with one row per entry in
 * aKeys. After that it writes a table of agents, built by grouping VarVal rows by P_ID. wAgent
 * writes one table row per agent, and the iCount field makes the header row appear only once per
 * request.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class DesktopAgents : PageBase4
    {
        int iCount = 0;
        /// <summary>
        /// These keys drive both the form rows and SaveConfig, in this order; key 3366 is shown as
        /// a link instead of an input box, and SaveConfig skips it.
        /// </summary>
        int[] aKeys = new int[] { 3366, 2869, 3367 };

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(2897);
            // If both buttons are posted, only the save runs.
            if (q("btnSave") != null)
            {
                SaveConfig();
                w("<br><b>" + StringName(3595) + ".</b>");
            }
            else if (q("btnTestWS") != null)
                TestWebServiceConnection();
            using (PSVDB db = NewPSVDB())
            {
                wFormTable("DesktopAgents.aspx");
                w("<br>");
                wTable();
                string sName = "", sDesc = "";
                foreach (int k in aKeys)
                {
                    // str is the stored value used to prefill the input box; for key 3366 it is
                    // read but not displayed.
                    string str = PsvConfig.Read(k);
                    GetString(k, ref sName, ref sDesc);
                    wtr(); 
                    w("<td>" + sName + "</td>");
                    w("<td>");
                    if (k == 3366)
                    {
                        // If no Printer row matches, sGroup stays empty and the link text is
                        // blank.
                        db.db.GetReader("Select [Name] from [Printer] Where [P_ID] = " + PsvConfig.DesktopGroupID);
                        string sGroup = "";
                        if (db.db.Read())
                            sGroup = db.db.ReadStrE("Name");
                        w("<a href='PrinterGroupEdit.aspx?P_ID=" + PsvConfig.DesktopGroupID + "' title='Click to edit Auto group printer name'> " + HttpUtility.HtmlEncode(sGroup) + " </a>");
                        ReloadPSVData();
                    }
                    else
                        w("<input name='Key" + k + "' size=40 value='" + HttpUtility.HtmlEncode(str) + "'>");
                    w("");
                    w("<td>" + sDesc + "</td></tr>");
                }
                wtr();
                w("<td></td><td colspan=2>");
                wSubmit("btnSave", StringName(809));
                wSubmit("btnTestWS", StringName(3622));
                w("</td></tr></table>");
                w("</form>");
                w("<p><font size=2>" + SN(3049) + "</font>");
                w("<p><img border='0' src='img/DesktopAgent.gif' >");
                // The loop collects values for one P_ID and writes them when the P_ID changes, so
                // rows for a P_ID are merged only while they are adjacent in the reader's order.
                db.db.GetReader("select * from [VarVal] where [Key] in (3019,3021)");
                string sGuid = "", sVersion = "", sDtInstalled = "";
                int iPrevP_ID = -1;
                while (db.db.Read())
                {
                    int iP_ID = db.db.ReadInt0("P_ID");
                    if (iP_ID != iPrevP_ID)
                    {
                        // iPrevP_ID starts at -1, so the first row only opens a group; a group
                        // whose P_ID is 0 or below is never written.
                        if (iPrevP_ID > 0)
                            wAgent(iPrevP_ID, sVersion, sGuid, sDtInstalled); 
                        sVersion = ""; sGuid = ""; sDtInstalled = "";
                        iPrevP_ID = iP_ID; 
                    }
                    int iKey = db.db.ReadInt0("Key");
                    string sValue = db.db.ReadStrE("Value");
                    DateTime dtValue = db.db.ReadDt("DT");
                    // Key 3019 supplies the version, and its DT column the install time; key 3021
                    // supplies the GUID. Example: rows (5, 3019, "2.1"), (5, 3021, "abc"), (7,
                    // 3019, ...) write agent 5 with "2.1" and "abc" when the row for 7 arrives.
                    if (iKey == 3019) { sVersion = sValue;   sDtInstalled = dtValue.ToString(); }
                    else if (iKey == 3021) sGuid = sValue;
                }
                db.db.CloseReader();
                // The last group is never followed by a P_ID change, so it is written here.
                if (iPrevP_ID > 0)
                    wAgent(iPrevP_ID, sVersion, sGuid, sDtInstalled);
                w("</table>");
            }
        }
        void TestWebServiceConnection()
        {
            w("<p>"+StringName(3624) +": "+ HttpUtility.HtmlEncode(PsvConfig.VELSAREXServiceUrl) + " "+StringName(2213)+": Version()");
            try
            {
                // Any exception from this call, including a failed connection, is passed to wError
                // instead of ending the page.
                string sVersion = PSVCustomCall.Version();
            wbr("<p>" + StringName(1823) + "! " + StringName(2242) + ": " + HttpUtility.HtmlEncode(sVersion));
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }
        void SaveConfig() 
        {
            string sv;
            using(PSVDB db = NewPSVDB())
            {
                foreach (int k in aKeys)
                {
                    try
                    {
                        // Because this read is inside the try, a failure on one key writes a
                        // message naming that key and the loop moves on to the next key.
                        sv = RequestStr("Key" + k);
                        if (k == 3366)
                        {
                            continue;
                        }
                        PsvConfig.Save(k, sv);
                    }
                    catch
                    {
                        w(StringName(3651) + ", " + StringName(3623) + ": " + k);
                    }
                }
            }
        }
        void wAgent(int iP_ID, string sVersion, string sGuid, string sInstalled)
        {
            // iCount belongs to this page instance, so the header is written only before the first
            // agent; the counter increases even when the printer is then skipped.
            if (iCount == 0)
            {
                wTable();
                w("<tr bgcolor=e0e0e0 align=center>");
                    wth(StringName(720));
                    wth(StringName(715));
                    wth(StringName(717) + " " + StringName(3652));
                    wth(StringName(3653) + " " + StringName(2242));
                    wth(StringName(1750));
                    wth(StringName(3654));
                    wth(StringName(3655));
                w("");
            }
            iCount++;
            PSVPrinter p = d.GetPrinter(iP_ID);
            // Agents whose printer is not found or not active get no row.
            if (p == null || p.Status != PSVPrinter.iStatusActive)
                return;
            w("<tr bgcolor=white align=center>");
                wtd("<a href='Printer1.aspx?P_ID=" + p.P_ID + "'><img src=icons/printer.gif border=0></a>");
                wtd(HttpUtility.HtmlEncode(p.Address));
                wtd(HttpUtility.HtmlEncode(p.Model));
                wtd(HttpUtility.HtmlEncode(sVersion));
                wtd(HttpUtility.HtmlEncode(sInstalled));
                // The status-update time comes from DateTime.ToString and is written without HTML
                // encoding.
                wtd(p.dtStatusUpdated.ToString());    
                wtd(HttpUtility.HtmlEncode(sGuid));
            w("");
        }
    }
}
