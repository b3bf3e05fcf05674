/*
 * Shows header 2966, opens a database connection and runs a query on the schedule table. It then
 * writes one list-item tag without reading any rows.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class Scheduling : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(2966);
            using (PSVDB pdb = base.NewPSVDB())
            {
                pdb.db.GetReader("select * from [schedule]");
                w("<li>");
            }
        }
    }
}
