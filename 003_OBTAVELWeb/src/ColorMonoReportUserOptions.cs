/*
 * Builds a set of report display flags from an HTTP request, or from fixed defaults, plus a status
 * string. Each flag is true when its request parameter is present with any non-empty value. When
 * bLoadDefaults is true, six flags are forced on and five forced off without reading their
 * parameters. The Request is read for exStatus in every case, so it must not be null.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace OBTAVEL.Web
{
    public class ColorMonoReportUserOptions
    {
        public bool bShowData1;
        public bool bShowFrom;
        public bool bShowTo;
        public bool bShowInterval;
        public bool bShowValues;
        public bool bSummaryTable;
        public bool bshowchart;
        public bool bShowChanges;
        public bool bShowEquivalents;
        public bool bShowNotPrinted;
        public bool bShowAllData;
        public String exStatus;
        public ColorMonoReportUserOptions(bool bLoadDefaults, HttpRequest Request)
        {
            // && binds tighter than ||, so this is bLoadDefaults || (present && non-empty). For
            // example, "ShowData=0" still gives true, because only emptiness is checked.
            bShowData1 = bLoadDefaults || Request["ShowData"] != null && Request["ShowData"].Length > 0;
            bShowFrom = !bLoadDefaults && Request["ShowFrom"] != null && Request["ShowFrom"].Length > 0;
            bShowTo = !bLoadDefaults && Request["ShowTo"] != null && Request["ShowTo"].Length > 0;
            bShowInterval = !bLoadDefaults && Request["ShowInterval"] != null && Request["ShowInterval"].Length > 0;
            bShowValues = !bLoadDefaults && Request["ShowValues"] != null && Request["ShowValues"].Length > 0;
            bSummaryTable = bLoadDefaults || Request["ShowSummary"] != null && Request["ShowSummary"].Length > 0;
            bshowchart = bLoadDefaults || Request["ShowChart"] != null && Request["ShowChart"].Length > 0;
            bShowChanges = bLoadDefaults || Request["ShowChanges"] != null && Request["ShowChanges"].Length > 0;
            bShowEquivalents = bLoadDefaults || Request["ShowEquivalents"] != null && Request["ShowEquivalents"].Length > 0;
            bShowNotPrinted = bLoadDefaults || Request["ShowNotPrinted"] != null && Request["ShowNotPrinted"].Length > 0;
            bShowAllData = !bLoadDefaults && Request["ShowAllData"] != null && Request["ShowAllData"].Length > 0;
            // This value comes only from the query string, not from form fields, and is read even
            // when defaults are loaded. It is an empty string when absent.
            exStatus = Request.QueryString["exStatus"] ?? "";
        }
    }
}
