/*
 * Runs a read timing test against the database and writes counts and elapsed time as it goes. It
 * first loads every Printer row, then reads the VarLog rows for each printer. Page_Load only calls
 * TestVarLog, which holds all the logic.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class ReportsLog : PageBase4
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            TestVarLog();
        }
        void TestVarLog()
        {
            wf("<h3>VarLog Test...</h3>");
            //test load printers
            wf("Loading Printers...");

            DateTime dtStart = DateTime.Now;

            // Only P_ID is kept. The other columns are read and thrown away, so this phase times
            // reading whole rows.
            System.Collections.Generic.List<int> printers = new System.Collections.Generic.List<int>();
            int countTotal = 0;
            pdbx.DotSql.Select.All.From.Tbl("Printer").OrderBy.Fld("P_ID").GetReader();
            while (pdbx.Read())
            {
                countTotal++;
                int p_id = pdbx.ReadInt0("P_ID");
                int ptype = pdbx.ReadInt0("Type");
                string model = pdbx.ReadStrN("Model");
                string address = pdbx.ReadStrN("Address");
                printers.Add(p_id);
            }
            w("<p>Total: Time=" + DateTime.Now.Subtract(dtStart) + " CountPrinters=" + countTotal);

            int countpr = 0;
            int countlog = 0;
            foreach (int pr in printers)
            {
                countpr++;
                // countpr rises before this check, so at most 500 printers are queried, and the
                // 501st ends the loop.
                if (countpr > 500) break;

                pdbx.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Printer").EQ.Int(pr)
                    .OrderBy.Fld("Printer").CM.Fld("Key").CM.Fld("DateTime").GetReader();
                while (pdbx.Read())
                {
                    int key = pdbx.ReadInt0("Key");
                    DateTime dt = pdbx.ReadDt("DateTime");
                    string val = pdbx.ReadStrN("Value");
                    countlog++;
                }
                // Time is measured from dtStart, so each line shows the total time so far,
                // including the printer load. CountLog is a running total across printers.
                wf("<p>Total: Printers: " + countpr + " Time=" + DateTime.Now.Subtract(dtStart)
                    + " CountLog=" + countlog);
            }
        }
    }
}
