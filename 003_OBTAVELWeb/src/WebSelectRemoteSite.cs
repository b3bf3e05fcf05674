/*
 * Builds HTML for choosing a remote site. Every builder returns an empty string unless the
 * MultiplePsv setting is "true". GetRemoteSiteDropdown queries the RemoteSite table ordered by
 * Name and writes a local option with value 0 first; ShowRemoteSiteList wraps that dropdown in a
 * labelled table row. GetRemoteSiteJSFunction emits RemoteSiteFunc, a script a caller can pass as
 * the change function to resubmit its form into the same window, and GetRS_ID reads the chosen id
 * back from a request.
 */
using System.Text;
using PSVCore;
using OBTAVEL.Common;
using System.Web;

namespace OBTAVEL.Web
{
	public class WebSelectRemoteSite
	{
		/// <summary>
		/// Returns 0, the local site, when the field is missing or not a number.
		/// </summary>
		public static int GetRS_ID(HttpRequest request, string strFieldName)
		{
			int iRS_ID = 0;
			if (!string.IsNullOrEmpty(request[strFieldName]))
			{
				int.TryParse(request[strFieldName], out iRS_ID);
			}
			return iRS_ID;
		}

		public static bool IsDataAcceptedFromRemoteSites()
		{
			// Exact, case-sensitive comparison, so a setting of "True" turns remote sites off.
			return PsvConfig.Read(DDK.MultiplePsv) == "true";
		}

		public static string GetRemoteSiteDropdown(int iRS_ID, PsvDatabase pdb, string strFieldName, string strFormName, string strLocal, bool bAutoRefresh, string strSiteChangeFunction)
		{
			if (!IsDataAcceptedFromRemoteSites())
			{
				return string.Empty;
			}

			string str = "<SELECT NAME='" + strFieldName + "' ";
			// Auto-refresh takes priority; a custom change function is used only when auto-refresh
			// is off.
			if (bAutoRefresh)
			{
				str += " onChange='document." + strFormName + ".submit();'}";
			}
			else if (!string.IsNullOrEmpty(strSiteChangeFunction))
			{
				str += " onChange='" + strSiteChangeFunction +"'";
			}
			// The first option, value 0, stands for the local site under the caller's label.
			str += ">" + "<OPTION VALUE=\"0\">" + strLocal + "</OPTION>";
			bool bParamsAllAllowed = false;

			// If this page stores a "sites" parameter, use that.  Otherwise, only show sites that are active.
			if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request["sites"] != null)
			{
				string strSites = HttpContext.Current.Request["sites"];
				if (!string.IsNullOrEmpty(strSites))
					bParamsAllAllowed = true;
			}

			// A non-empty "sites" request value lifts the status filter and lists every row;
			// otherwise only rows with a null or 0 status are listed.
			DotSqlBuilder sql = pdb.DotSql.Select.All.From
				.Tbl("RemoteSite");

			if (!bParamsAllAllowed)
				sql = sql.Where.Fld("Status").Is.Null.Or.Fld("Status").EQ.Val(0);
			
			sql = sql.OrderBy.Fld("Name");
			sql.GetReader();
			// Reads through the caller's database object, so its current reader is consumed; the
			// selected option is chosen by comparing ids as integers.
			while (pdb.Read())
			{
				str += "<OPTION VALUE=\"" + pdb.ReadStrE("RS_ID") + "\"";
				if (iRS_ID == pdb.ReadInt0("RS_ID"))
					str += " SELECTED";
				str += ">" + pdb.ReadStrE("Name");

				string strDescription = pdb.ReadStrE("Description");
				// A non-empty description is appended after a hyphen, as in "Main-Head office".
				if (!string.IsNullOrEmpty(strDescription))
					str += "-" + strDescription;

				str += "</OPTION>";
			}
			str += "</SELECT>";
			return str;
		}

		public static string GetRemoteSiteJSFunction(string strFormName)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<script>");
			// Setting the target to '_self' before submitting overrides any '_blank' target set
			// earlier on the same form.
			sb.Append("function RemoteSiteFunc() {document."+ strFormName +".target= '_self'; document."+strFormName+".submit(); }");
			sb.Append("</script>");
			return sb.ToString();
		}

		public static string ShowRemoteSiteList(int iRS_ID, PsvDatabase pdb, string strFieldName, string strFormName, string strLabel, string strLocal, string strWidth, string strLabelAlign, bool bAutoRefresh, string strSiteChangeFunction)
		{
			if (!IsDataAcceptedFromRemoteSites())
			{
				return string.Empty;
			}
			string str = "<TR class='opscolor'><TD";
			// An empty width omits the attribute.
			if (strWidth != "")
			{
				str += " WIDTH=\"" + strWidth + "\"";
			}
			str += " align=" + strLabelAlign + ">" + strLabel + ":</TD><TD class=textPlain>";
			str += WebSelectRemoteSite.GetRemoteSiteDropdown(iRS_ID, pdb, strFieldName, strFormName, strLocal, bAutoRefresh, strSiteChangeFunction);
			str += "</TR>";
			return str;
		}

		public static string ShowRemoteSiteList(int iRS_ID, PsvDatabase pdb, string strFieldName, string strFormName, string strLabel, string strLocal, string strWidth, string strLabelAlign)
		{
			// This overload always auto-submits the form on change and passes no custom change
			// function.
			return ShowRemoteSiteList(iRS_ID, pdb, strFieldName, strFormName, strLabel, strLocal, strWidth, strLabelAlign, true, string.Empty);
		}
	}
}
