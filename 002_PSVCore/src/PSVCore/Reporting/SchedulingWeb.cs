/*
 * Renders and reads back an HTML schedule editor: an interval of hourly, daily, weekly or monthly,
 * a 12-hour time, a day of week or month, and an admin user to email. Write builds the table,
 * calls ShowUsers for the email cell, and adds a script that repeats its show/hide rules when the
 * interval changes. Read turns the posted fields into an interval code and a January 2001 DateTime
 * that Write can take back as dtStart.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace PSVCore.Reporting
{
    public class SchedulingWeb : WebBase
    {
        // figure out user list for Backup Email To, given userType and current Value
        public void ShowUsers(string sUserType, int? inEmailTo)
        {
            // The leading empty option lets the list stand with no user chosen.
            w("<select name=Schedule_EmailTo><option></option>");
            using (PsvDatabase oDbCrypt = EditionOption.Current.GetPsvDatabase())
            {
                oDbCrypt.DotSql.Select.All.From.Tbl("User").GetReader();
                while (oDbCrypt.Read())
                {
                    int iID = oDbCrypt.ReadInt0("ID");
                    string sUT = oDbCrypt.ReadStrN("UserType");
                    // Every User row is read; only rows whose UserType equals sUserType exactly
                    // become options.
                    if (sUserType == sUT)
                    {
                        string sEmail = oDbCrypt.ReadStrE("EmailAddressEnc");
                        // Rows whose stored address is empty or equals "***" are skipped and never
                        // offered.
                        if ((sEmail == "***") || string.IsNullOrEmpty(sEmail)) continue;
                        CryptoDES oDES = new CryptoDES();
                        string s2 = oDES.DES_B64_Dec(sEmail);
                        w("<option value=" + iID);
                        // A null inEmailTo selects nothing, so the empty first option shows.
                        if (inEmailTo != null && iID == inEmailTo.Value)
                        {
                            w(" selected");
                        }
                        // The decrypted address is HTML-encoded; the ID is an int and is written
                        // as is.
                        w(">" + System.Net.WebUtility.HtmlEncode(s2) + "</option>");
                    }
                }
            }
            w("</select>");

        }

        // write the main editor for intervals with associated output controls
        public void Write(int? iId, int iInterval, DateTime dtStart, int? inEmailTo)
        {
            w("<table border=0 cellspacing=1 cellpadding=2 bgcolor=#e0e0e0><tr align=center bgcolor=white><td>Schedule Id<td>Interval");
            // Time cells hide only for Hourly (1); day cells show only for Weekly (3) or Monthly
            // (4).
            string ssSt = " style='display:" + ((iInterval != 1) ? "inline" : "none") + "'";
            string ssSt2 = " style='display:" + ((iInterval == 4 || iInterval == 3) ? "inline" : "none") + "'";
            w("<td id=schedule_TimeTd1" + ssSt + ">Time");
            w("<td id=schedule_DayTd1" + ssSt2 + ">Day</td>");
            w("<td>Email Admin");
            w("</tr><tr align=center bgcolor=white><td>");
            if (iId != null && iId > 0)
            {
                w(iId.ToString());
            }
            w("<td><select id=name=schedule_interval name=schedule_interval onChange='javascript:Schedule_Change()'>");
            // Index 0 is empty so ss[i] lines up with interval codes 1 to 4.
            string[] ss = new string[] { "", "Hourly", "Daily", "Weekly", "Monthly" };
            for (int i = 1; i <= 4; i++)
            {
                w("<option value=" + i);
                if (iInterval == i) w(" selected");
                w(">" + ss[i] + "</option>");
            }
            w("</select></td>");

            w("<td id=schedule_TimeTd2" + ssSt + ">");
            // 24-hour to 12-hour: 0 becomes 12 AM, 12 stays 12 PM, 13 becomes 1 PM.
            int iHour = dtStart.Hour;
            string sAMPM = (iHour < 12) ? "AM" : "PM";
            if (iHour >= 13) iHour -= 12;
            else if (iHour == 0) iHour = 12;
            w("<select name=schedule_Hour>");
            for (int i = 1; i <= 12; i++)
            {
                w("<option");
                if (i == iHour) w(" selected");
                w(">" + i + "</option>");
            }
            w("</select>");

            w("<select name=schedule_AMPM>");
            w("<option "); if (sAMPM == "AM") w(" selected");
            w(">AM</option>");
            w("<option "); if (sAMPM == "PM") w(" selected");
            w(">PM</option>");
            w("</select></td>");

            w("<td  id=schedule_DayTd2" + ssSt2 + ">");
            // Both day selects share one cell and both are posted; only the one matching the
            // interval is visible.
            w("<select id=schedule_DayOfMonth name=schedule_DayOfMonth style='display:" + ((iInterval == 4) ? "inline" : "none") + "'>");
            for (int i = 1; i <= 31; i++)
            {
                w("<option");
                if (i == dtStart.Day) w(" selected");
                w(">" + i + "</option>");
            }
            w("</select>");

            w("<select id=schedule_DayOfWeek name=schedule_DayOfWeek style='display:" + ((iInterval == 3) ? "inline" : "none") + "'>");
            foreach (DayOfWeek e in Enum.GetValues(typeof(DayOfWeek)))
            {
                // Values are the DayOfWeek numbers, 0 for Sunday to 6 for Saturday.
                w("<option value=" + ((int)e));
                if (e == dtStart.DayOfWeek) w(" selected");
                w(">" + e + "</option>");
            }
            w("</select></td>");

            w("<td>");
            ShowUsers("Admin", inEmailTo);

            //==============================close table and scripts
            w("</tr></table><br>");
            w("<script>");
            w("function Schedule_ShowHide(d,b){d.style.display=(b?'inline':'none');}; ");
            // Fields are found through Form1, so the enclosing form needs that name; this
            // iInterval is a script global, not the C# parameter.
            w("function Schedule_Change(){iInterval = Form1.schedule_interval.options[Form1.schedule_interval.selectedIndex].value;");
            w("Schedule_ShowHide(Form1.schedule_DayOfWeek,(iInterval==3));");
            w("Schedule_ShowHide(Form1.schedule_DayOfMonth,(iInterval==4));");
            w("Schedule_ShowHide(schedule_TimeTd1,(iInterval!=1));");
            w("Schedule_ShowHide(schedule_TimeTd2,(iInterval!=1));");
            w("Schedule_ShowHide(schedule_DayTd1,(iInterval==3||iInterval==4));");
            w("Schedule_ShowHide(schedule_DayTd2,(iInterval==3||iInterval==4));");
            w("};");
            w("</script>");

        }

        // read the schedule posted back to server
        public void Read(out int iInterval, out DateTime dtStart)
        {
            iInterval = qi("schedule_interval");
            string sDate = q("schedule_startdt");
            int iDay2 = qi("schedule_DayOfMonth");
            int iDay = qi("schedule_DayOfWeek");
            int iHour = qi("schedule_Hour");
            int iMin = 0;
            string sAMPM = q("schedule_AMPM");
            int iSetDay = 1;
            // Monthly keeps the posted day; weekly maps day d to January d+7, 2001, since January
            // 7, 2001 was a Sunday: Tuesday (2) gives January 9, a Tuesday, which Write reselects.
            // Other intervals use day 1.
            if (iInterval == 4)
            {
                iSetDay = iDay2;
            }
            else if (iInterval == 3)
            {
                iSetDay = iDay + 7;
            }
            // Back to 24-hour: 12 AM becomes 0, 3 PM becomes 15, 12 PM stays 12; minutes are
            // always zero.
            if (sAMPM == "AM" && iHour == 12) iHour -= 12;
            if (sAMPM == "PM" && iHour < 12) iHour += 12;
            dtStart = new DateTime(2001, 1, iSetDay, iHour, iMin, 0);
        }

    }
}
