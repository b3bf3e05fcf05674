/*
 * Renders HTML views of printer groups, with Page_Load choosing the view from the query string.
 * The default view starts at group 0 and walks its subgroups recursively, one indented table row
 * per group, with extra link columns for admins. The listall action reads parent/child pairs from
 * the PrinterGroup table and prints active parent groups with their active child groups. The
 * autoGroup mode puts active print devices into buckets by model and by a per-device value, then
 * prints a count for each bucket. The iCountGroups field is shared across the recursive calls and
 * splits the long tree table into chunks.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public class PrinterGroups : OBTAVEL.Web.PageBase4
    {
        /// <summary>
        /// Count of group rows written so far. It persists across recursive ShowPrinterGroup calls
        /// and starts at 0, so the first call opens the first table.
        /// </summary>
        int iCountGroups;

        private class Manu2Model2Printers : SortedDictionary<string, Model2Printers>
        { }

        /// <summary>
        /// Groups printers by a string key in case-insensitive sorted order, and is used for both
        /// model and location buckets.
        /// </summary>
        private class Model2Printers
        {
            public SortedDictionary<string, List<PSVPrinter>> sd;

            public Model2Printers()
            {
                // With this comparer, "LaserJet" and "laserjet" share one bucket, and keys
                // enumerate alphabetically without regard to case.
                sd = new System.Collections.Generic.SortedDictionary<string, List<PSVPrinter>>(StringComparer.InvariantCultureIgnoreCase);
            }

            public void Add(PSVPrinter p, string model)
            {
                // Null or empty keys all collapse into one "?" bucket, which avoids a null key
                // that SortedDictionary would reject.
                if (string.IsNullOrEmpty(model)) model = "?";

                // The first printer seen for a key creates that key's list.
                if (!sd.ContainsKey(model))
                {
                    sd[model] = new List<PSVPrinter>();
                }

                sd[model].Add(p);
            }
        }

        /// <summary>
        /// Makes a single pass over active devices that fills both bucket sets, then lists each set
        /// as key and count.
        /// </summary>
        void AutoGroup()
        {
            w("Auto Group");

            Model2Printers sdModel2Printers = new Model2Printers();
            Model2Printers sdLocation2Printers = new Model2Printers();

            foreach (PSVPrinter p in d.ActivePrintDevices)
            {
                // This value is the key for the second bucket set.
                string locationDescrInt = p.VarVal(481);

                sdModel2Printers.Add(p, p.Model);

                sdLocation2Printers.Add(p, locationDescrInt);
            }


            w("<hr>");
            foreach (var kvp in sdModel2Printers.sd)
            {
                // Keys come from device data, so they are HTML-encoded before output.
                w("<li>" + HttpUtility.HtmlEncode(kvp.Key) + " : " + kvp.Value.Count);
            }
            w("<hr>");
            foreach (var kvp in sdLocation2Printers.sd)
            {
                w("<li>" + HttpUtility.HtmlEncode(kvp.Key) + " : " + kvp.Value.Count);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(2992);

            // The mode check runs before the action check, so autoGroup wins if both parameters
            // are present.
            if (q("mode") == "autoGroup")
            {
                AutoGroup();
                return;
            }

            if (q(Name.action) == Name.listAllGroups)
            {
                ListAllGroups();
                return;
            }

            // Group 0 is the root of the tree. ShowPrinterGroup leaves its last table open, so the
            // closing tag is written here.
            PSVPrinter pGroup = d.GetPrinter(0);
            w("<p>");
            ShowPrinterGroup(pGroup, 0);
            w("</table><p>");

            if (UserIsAdmin())
            {
                wButtonLink(SN(805), "PrinterGroupEdit.aspx?mode=addgroup");

                w("<p><a href='PrinterGroups.aspx?action=listall'>List All Groups with Subgroups</a>");
            }
        }

        void ListAllGroups()
        {
            wTag("h3", Name.listTitle);

            // A parent that appears in several rows gathers all its child groups into one list.
            // Parents with no group children never enter the dictionary, so they are never shown.
            Dictionary<PSVPrinter, List<PSVPrinter>> dict = new Dictionary<PSVPrinter, List<PSVPrinter>>();

            pdbx.DotSql.Select.All.From.Tbl("PrinterGroup").GetReader();

            while (pdbx.Read())
            {
                int ParentP_ID = pdbx.ReadInt("ParentP_ID");
                int P_ID = pdbx.ReadInt("P_ID");

                PSVPrinter pParent = d.GetPrinter(ParentP_ID);
                // Rows whose parent or child does not resolve, or is not a group, are skipped.
                if(pParent!= null && pParent.IsGroup)
                {
                    PSVPrinter p = d.GetPrinter(P_ID);
                    if (p != null && p.IsGroup)
                    {
                        if(!dict.ContainsKey(pParent))
                        {
                            dict[pParent] = new List<PSVPrinter>();
                        }
                        dict[pParent].Add(p);
                    }
                }
            }

            foreach (var kvp in dict)
            {
                var pGroup = kvp.Key;
                // An inactive parent hides its whole entry. An inactive child hides only its own
                // line.
                if (pGroup.Status == PSVPrinter.iStatusActive)
                {
                    w("<p><a href='PrinterGroupEdit.aspx?P_ID=" + pGroup.P_ID + "'><b>" + HttpUtility.HtmlEncode(pGroup.Name) + "</b></a>");
                    w("<ul>");
                    foreach (PSVPrinter p in kvp.Value)
                    {
                        if (p.Status == PSVPrinter.iStatusActive)
                        {
                            w("<li><a href='PrinterGroupEdit.aspx?P_ID=" + p.P_ID + "'>" + HttpUtility.HtmlEncode(p.Name) + "</a>");
                        }
                    }
                    w("</ul>");
                }
            }
        }

        /// <summary>
        /// Admins get three extra header columns to match the three admin cells that
        /// ShowPrinterGroup writes per row.
        /// </summary>
        void wHeader()
        {
            w("<tr bgcolor='#e0e0e0'>");
            wth(SN(1707));
            wth(SN(427));
            wth(SN(3043));
            wth(SN(100));
            wth(SN(714));

            if (UserIsAdmin())
            {
                wth(SN(713));
                wth(SN(476));
                wth(StringName(DDK.Attributes));
            }
        }

        void ShowPrinterGroup(PSVPrinter pGroup, int iIndent)
        {
            // A table opens at counts 0, 100, 200 and so on. For the 101st group the count is 100,
            // so the first table closes and a new one starts with a fresh header.
            if ((iCountGroups % 100) == 0)
            {
                if (iCountGroups > 0) wf("</table>");
                w("<table bgcolor=silver border=0 cellspacing=1>");
                wHeader();
            }

            iCountGroups += 1;

            w("<tr bgcolor=white align=center><td align=left>");
            // Each depth level adds three non-breaking spaces, so a grandchild of the root gets
            // six.
            for (int i = 0; i < iIndent; i++) w("&nbsp;&nbsp;&nbsp;");
            w("<a href='Printers.aspx?GroupP_ID=" + pGroup.P_ID + "'><img border='0' src='icons/printer-folder.gif' height='16'>" + HttpUtility.HtmlEncode(pGroup.Name) + "</a></td>");


            wtd(HttpUtility.HtmlEncode(pGroup.Location));
            wtd(HttpUtility.HtmlEncode(pGroup.Contact));

            // A null Printers list is shown as 0.
            wtd(pGroup.Printers == null ? "0" : pGroup.Printers.Count.ToString());

            string map = "";
            // The map icon appears only when MapFile has non-whitespace text. Otherwise an empty
            // cell keeps the columns aligned.
            if (pGroup.MapFile != null && pGroup.MapFile.Trim() != "")
            {
                map = "<a href='MapShow.aspx?Group=" + pGroup.P_ID + "'><img src='icons/map1.gif' border='0' height='16'></a>";
            }

            wtd(map);

            if (UserIsAdmin())
            {
                // The root gets fixed links and an empty attributes cell, which keeps the same
                // three admin cells.
                if (pGroup.P_ID != 0)
                {
                    wtd("<a href='PrinterGroupEdit.aspx?P_ID=" + pGroup.P_ID + "'>" + StringName(DDK.Edit) + "</a>");
                    wtd((pGroup.subnets == null || pGroup.subnets.Count == 0) ? "" :
                        "<a href='Discovery.aspx?GroupP_ID=" + pGroup.P_ID + "&btnSelectGroup=true'>" + StringName(DDK.Discover) + "</a>");
                    wtd("<a href='Attr.aspx?mode=edit&P_ID=" + pGroup.P_ID + "'>" + StringName(DDK.Attributes) + "</a>");
                }
                else
                {
                    wtd("<a href='PrinterGroupEdit.aspx?P_ID=0'>" + StringName(DDK.Edit) + "</a>");
                    wtd("<a href='discovery.aspx'>" + StringName(DDK.Discover) + "</a>");
                    wtd("");
                }
            }

            // Depth-first order: each subgroup's row and its whole subtree follow straight after
            // the parent's row.
            foreach (var pSub in pGroup.alSubGroups)
            {
                ShowPrinterGroup(pSub, iIndent + 1);
            }
        }



        private class Name
        {
            public const string action = "action";
            public const string listAllGroups = "listall";

            public const string listTitle = "List All Groups with Subgroups";
        }
    }
}
