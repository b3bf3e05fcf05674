/*
 * Lets an admin set the severity of each status code through one page driven by the "mode" value.
 * "save" validates the posted code and severity, then updates one StatusCode row; "edit" shows a
 * single code with a severity list that posts back as "save"; anything else lists all codes,
 * optionally filtered by description, in tables of 20 rows. A failed save falls through to edit
 * and a successful one to the list. Stored severities index two parallel arrays, so they must lie
 * in 0..4.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	/// <summary>
  /// Status codes - lets the admin change the default SNMP severity level of the PSV status codes.
	/// </summary>
	public partial class StatusCodes : PageBase4
	{
    protected void Page_Load(object sender, System.EventArgs e)
    {
      ShowPageHeader(3022);
      using (PSVDB dbme = NewPSVDB())
      {
        // array of text representing the severity levels
        string[] asSeverity = new string[] { "OK", "Info", "Warning", "Error", "Unknown" };
        // array of images representing the severity levels
        string[] asSeverityIcon = new string[] { "event_green.gif", "event_blue.gif", "event_yellow.gif", "event_red.gif", "winHelp1.GIF" };

        wf("<form action=StatusCodes.aspx method=post><p>");
        string mode = RequestStr("mode");
        if (mode == "save")
        {
          string severity = RequestStr("severity");
          int iSeverity;
          string code = RequestStr("code").Trim();
          // Severity "5" fails the bound against the five levels and redisplays the edit form.
          if (code == "" || !int.TryParse(severity, out iSeverity) || iSeverity < 0 || iSeverity >= asSeverity.Length)
          {
            w("Form data error");
            mode = "edit";
          }
          else
          {
            PsvDatabase.SqlParams sqp = new PsvDatabase.SqlParams("StatusCode");
            sqp.WhereEq("Code", code, DType.Str);
            sqp.SetEq("Severity", iSeverity, DType.Int);
            // Exactly one row must change; an unknown code updates nothing and counts as an error.
            if (1 != dbme.db.ExecSqlUpdateParams(sqp))
            {
              w("Error saving to database");
              mode = "edit";
            }
            else
            {
              // Clearing the mode shows the list after the saved message.
              mode = "";
              w(StringName(3958));
            }
          }
        }
        if (mode == "edit")
        {
          // Quotes are stripped because the code goes inside a quoted literal in the query below,
          // so a code containing a quote will not find its row.
          string code = RequestStr("code").Trim().Replace("'", "");
          if (code != "")
          {
            dbme.db.GetReader("select * from [StatusCode] where [Code]='" + code + "'");
            if (dbme.db.Read())
            {
              string description = dbme.db.ReadStrE("Description");
              int severity = dbme.db.ReadInt0("Severity");
              int defaultSeverity = dbme.db.ReadInt0("DefaultSeverity");
              w("<input type=hidden name=mode value=save>");
              w("<input type=hidden name=code value=\"" + Server.HtmlEncode(code) + "\">");
              w("<table cellspacing=2 cellpadding=5>");
              w("<tr class='opscolor'><td>" + StringName(1390) + ":</td><td><b>" + Server.HtmlEncode(code) + "</b></td></tr>");
              w("<tr class='opscolor'><td>" + StringName(121) + ":</td><td><b>" + description + "</b></td></tr>");
              // Severities outside 0..4 would throw when used as array indexes here.
              w("<tr class='opscolor'><td>" + StringName(4153) + ":</td><td><b>" + asSeverity[defaultSeverity] + "</b></td></tr>");
              w("<tr class='opscolor'><td>" + StringName(865) + ":</td><td><select name='severity'>");
              for (int i = 0; i < asSeverity.Length; i++)
              {
                w("<option value='" + i + "'");
                if (severity == i)
                  w(" selected");
                w(">" + asSeverity[i] + "</option>");

              }
              w("</select></td></tr>");
              w("<tr class='opscolor'><td><input type=button class=menubutton onClick='history.go(-1)' value='Back'></td>"
                + "<td><input type=submit name=cmdSave class=menubutton value=' " + StringName(809) + " '></td></tr></table></form>");
              // Returning skips the list; if no row matches, the code falls through and the list
              // is shown instead.
              return;
            }
          }
        }
        // ---- no mode has been specified - show list of status codes and descriptions ----

        int itemsPerPage = 20;
        int rowNo = 0;
        // The filter is a case-insensitive substring match on the description, posted back by the
        // submit button with an empty mode.
        string sFilter = RequestStr("filter").Trim();

        w(StringName(4152) + ": <input name='filter' value=\"" + Server.HtmlEncode(sFilter) + "\"><input type=submit class=menubutton value=' " + StringName(720) + " '><br>");

        dbme.db.GetReader("select * from [StatusCode]");
        while (dbme.db.Read())
        {
          string description = dbme.db.ReadStrE("Description");

          if (sFilter == "" || description.IndexOf(sFilter, StringComparison.InvariantCultureIgnoreCase) >= 0)
          {
            // rowNo counts only matching rows, so 45 matches render as tables of 20, 20 and 5,
            // each with its own header row.
            if (rowNo % itemsPerPage == 0)
            {
              // new page
              if (rowNo > 0)
                w("</table>");
              wTable();
              w("<tr bgcolor='#e0e0e0'>");
              wth(StringName(4154), 50);
              wth(StringName(4153), 50);
              wth(StringName(1390), 50);
              wth(StringName(121), 500);
              w("</tr>");
            }
            string code = dbme.db.ReadStrE("Code");
            int severity = dbme.db.ReadInt0("Severity");
            int defaultSeverity = dbme.db.ReadInt0("DefaultSeverity");

            w("<tr bgcolor=white align=center>");
            w("<td><a href='StatusCodes.aspx?mode=edit&code=" + code + "'><img border='0' src='icons/" + asSeverityIcon[severity] + "' alt='Edit: " + asSeverity[severity] + "'></a></td><td>");
            // The default icon appears only when the current severity differs from it.
            if (severity != defaultSeverity)
              w("<img src='icons/" + asSeverityIcon[defaultSeverity] + "' alt='" + asSeverity[defaultSeverity] + "'>");
            else
              w("Same");
            w("</td><td>" + code + "</td>");
            w("<td align=left>" + description + "</td>");
            w("</tr>");
            rowNo++;
          }
        }
      }
      w("</table></form>");
    }
  }
}
