/*
 * Computes how much of a time span falls inside weekly working schedules, where each schedule
 * gives an hour range and a range of weekdays, and converts schedule lists to and from XML.
 * WorkingTimeCalc1 clamps both ends of the span into one schedule's hours and days, then subtracts
 * the nightly gaps and off-days crossed, counted from a Monday baseline. WorkingTimeCalc2 walks
 * each weekday of each schedule and adds a partial first day, a partial last day and the whole
 * days in between. Both add up the results of every schedule in the list, so overlapping schedules
 * count shared time twice.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace OBTAVEL.Common
{
    public class TimeUtil: CommonBase
    {
        /// <summary>
        /// Hours are clock hours. Days are DayOfWeek numbers, 0 for Sunday to 6 for Saturday, and
        /// both calculations take iWorkFromDay up to iWorkThroughDay inside one Sunday-to-Saturday
        /// week.
        /// </summary>
        public class WorkingTime
        {
            public int iWorkFromHour;
            public int iWorkToHour;
            public int iWorkFromDay;
            public int iWorkThroughDay;
        }
        /// <summary>
        /// Returns zero unless dtP2 is after dtP1. Otherwise it returns the sum of
        /// WorkingUpdateTime over all schedules.
        /// </summary>
        public TimeSpan WorkingTimeCalc1(DateTime dtP1, DateTime dtP2, List<WorkingTime> lWT)
        {
            TimeSpan tsx = new TimeSpan(0);
            if (dtP2 > dtP1)
            {
                foreach (WorkingTime WT in lWT)
                {
                    tsx += WorkingUpdateTime(dtP1, dtP2, WT);
                }
            }
            return tsx;
        }
        /// <summary>
        /// Gives zero when dtP1 is not before dtP2, because WorkingTimeDiff then leaves its total
        /// at zero.
        /// </summary>
        public TimeSpan WorkingTimeCalc2(DateTime dtP1, DateTime dtP2, List<WorkingTime> lWT)
        {
            WorkingTimeDiff wtd = new WorkingTimeDiff(dtP1, dtP2, lWT);
            return wtd.tsTotal;
        }
        private TimeSpan WorkingUpdateTime(DateTime p1, DateTime p2, WorkingTime WT)
        {
            // Moves p1 forward into working hours: after closing, to the next day's opening;
            // before opening, to that day's opening.
            if (p1.Hour >= WT.iWorkToHour)
            {
                p1 = (new DateTime(p1.Year, p1.Month, p1.Day, WT.iWorkFromHour, 0, 0) + new TimeSpan(1, 0, 0, 0));
            }
            else
                if (p1.Hour < WT.iWorkFromHour)
                {
                    p1 = new DateTime(p1.Year, p1.Month, p1.Day, WT.iWorkFromHour, 0, 0);
                }
            // Moves p2 back into working hours: after closing, to that day's closing; before
            // opening, to the previous day's closing.
            if (p2.Hour >= WT.iWorkToHour)
            {
                p2 = new DateTime(p2.Year, p2.Month, p2.Day, WT.iWorkToHour, 0, 0);
            }
            else
                if (p2.Hour < WT.iWorkFromHour)
                {
                    p2 = p2.Date + new TimeSpan(WT.iWorkToHour, 0, 0) - new TimeSpan(1, 0, 0, 0);
                }

            // 1 Jan 2007 was a Monday. Whole days counted from it, shifted by FromDay and divided
            // by 7, give week numbers that change on the schedule's FromDay.
            DateTime Baseline = new DateTime(2007, 1, 1, 0, 0, 0);
            int iWeekDay1 = (int)p1.DayOfWeek;
            // A closing hour of 24 puts the end at midnight, which closes the day before.
            DateTime p2Day = WT.iWorkToHour == 24 && p2.TimeOfDay == TimeSpan.Zero ? p2.AddDays(-1) : p2;
            int iWeekDay2 = (int)p2Day.DayOfWeek;
            // Moves p1 off an off-day to the opening hour of the next FromDay. For Monday to
            // Friday, a Saturday moves 1 + 7 − 6 = 2 days ahead, to Monday.
            if (iWeekDay1 > WT.iWorkThroughDay)
            {
                p1 = new DateTime(p1.Year, p1.Month, p1.Day, WT.iWorkFromHour, 0, 0) + new TimeSpan(WT.iWorkFromDay + 7 - iWeekDay1, 0, 0, 0);
            }
            else
                if (iWeekDay1 < WT.iWorkFromDay)
                {
                    p1 = new DateTime(p1.Year, p1.Month, p1.Day, WT.iWorkFromHour, 0, 0) + new TimeSpan(WT.iWorkFromDay - iWeekDay1, 0, 0, 0);
                }
            // Moves p2 back to the closing hour of the last ThroughDay. For Monday to Friday, a
            // Sunday moves 7 + 0 − 5 = 2 days back, to Friday.
            if (iWeekDay2 > WT.iWorkThroughDay)
            {
                p2 = p2Day.Date + new TimeSpan(WT.iWorkToHour, 0, 0) - new TimeSpan(iWeekDay2 - WT.iWorkThroughDay, 0, 0, 0);
            }
            else
                if (iWeekDay2 < WT.iWorkFromDay)
                {
                    p2 = p2Day.Date + new TimeSpan(WT.iWorkToHour, 0, 0) - new TimeSpan(7 + iWeekDay2 - WT.iWorkThroughDay, 0, 0, 0);
                }
            // The clamps can cross, for example when both ends fall in one night or one weekend,
            // which leaves no working time.
            if (p1 >= p2)
            {
                return new TimeSpan(0);
            }

            TimeSpan ts1 = p1.Subtract(Baseline);
            TimeSpan ts2 = p2.Subtract(Baseline);
            // Day indices since the baseline. Their difference is the number of nights crossed.
            int iStartDay = (int)ts1.TotalDays;
            int iEndDay = (int)ts2.TotalDays;
            if (WT.iWorkToHour == 24 && p2.TimeOfDay == TimeSpan.Zero)
                iEndDay--;
            if (iStartDay == iEndDay)
            {
                return p2.Subtract(p1);
            }
            int iDiffDay = iEndDay - iStartDay;
            // Hours of each night outside the schedule. For 9 to 17 this is 24 + 9 − 17 = 16.
            int iBreak = 24 + WT.iWorkFromHour - WT.iWorkToHour;

            // Week numbers that change on FromDay. Their difference counts the off-day blocks
            // crossed, and iDayToSubtract is the number of off-days per week, 6 + 1 − 5 = 2 for
            // Monday to Friday.
            int iSatSun = ((int)ts1.TotalDays + 8 - WT.iWorkFromDay) / 7;
            int iSatSunEnd = (iEndDay + 8 - WT.iWorkFromDay) / 7;
            int iDiffWeek = iSatSunEnd - iSatSun;
            int iDayToSubtract = 6 + WT.iWorkFromDay - WT.iWorkThroughDay;
            // Each night crossed loses iBreak hours, and each off-day also loses its daytime
            // working hours. With Monday to Friday 9 to 17, Friday 2007-01-05 10:00 to Monday
            // 2007-01-08 11:00 is 73 hours over 3 nights and 1 weekend, so 73 − (3 × 16 + 1 × 2 ×
            // 8) = 9 hours, which is 7 on Friday plus 2 on Monday.
            TimeSpan tsToSubtract = new TimeSpan(iDiffWeek * iDayToSubtract * (24 - iBreak) + iDiffDay * iBreak, 0, 0);
            return p2.Subtract(p1).Subtract(tsToSubtract); 

        }
        /// <summary>
        /// Reads each WorkingTime child of xe. A missing or non-numeric attribute makes int.Parse
        /// throw, so one bad entry fails the whole list.
        /// </summary>
        public static List<WorkingTime> XE2LWT(XmlElement xe)
        {
            List<WorkingTime> lWT = new List<WorkingTime>();
            foreach (XmlElement xeTime in xe.SelectNodes("WorkingTime"))
            {
                WorkingTime WT = new WorkingTime();
                WT.iWorkFromHour = int.Parse(xeTime.GetAttribute("iWorkFromHour"));
                WT.iWorkToHour = int.Parse(xeTime.GetAttribute("iWorkToHour"));
                WT.iWorkFromDay = int.Parse(xeTime.GetAttribute("iWorkFromDay"));
                WT.iWorkThroughDay = int.Parse(xeTime.GetAttribute("iWorkThroughDay"));
                lWT.Add(WT);
            }
            return lWT;

        }
        /// <summary>
        /// Writes one WorkingTime element per schedule under a config root, the layout that
        /// String2LWT reads back.
        /// </summary>
        public static XmlDocument LWT2XD(List<WorkingTime> lWT)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<config/>");
            foreach (WorkingTime wt in lWT)
            {
                XmlElement xe = xd.CreateElement("WorkingTime");
                xe.SetAttribute("iWorkFromHour", wt.iWorkFromHour.ToString());
                xe.SetAttribute("iWorkToHour", wt.iWorkToHour.ToString());
                xe.SetAttribute("iWorkFromDay", wt.iWorkFromDay.ToString());
                xe.SetAttribute("iWorkThroughDay", wt.iWorkThroughDay.ToString());
                xd.DocumentElement.AppendChild(xe);
            }
            return xd;

        }
        public static List<WorkingTime> String2LWT(string sXmlString)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(sXmlString);
            return XE2LWT(xd.DocumentElement);
        }
        public static string LWT2String(List<WorkingTime> lWT)
        {
            return LWT2XD(lWT).OuterXml.ToString();
        }


        public class WorkingTimeDiff: CommonBase
        {
            public DateTime _p1;
            public DateTime _p2;
            /// <summary>
            /// The weekday and day-offset fields must be set before the schedule loop, because
            /// WorkingDayTime reads them. When p1 is not before p2, the early return leaves tsTotal
            /// at zero.
            /// </summary>
            public WorkingTimeDiff(DateTime p1, DateTime p2, List<WorkingTime> lWT)
            {
                if (p1 >= p2)
                {
                    return;
                }
                _p1 = p1;
                _p2 = p2;
                iWeekDay1 = (int)p1.DayOfWeek;
                iWeekDay2 = (int)p2.DayOfWeek;
                DateTime Baseline = new DateTime(2007, 1, 1, 0, 0, 0);
                ts1 = p1.Subtract(Baseline);
                ts2 = p2.Subtract(Baseline);
                foreach (WorkingTime WT in lWT)
                {
                    AddWorkingTime(WT);
                }

            }
            TimeSpan ts1;
            TimeSpan ts2;
            int iWeekDay1;
            int iWeekDay2;
            public TimeSpan tsTotal = new TimeSpan(0);
            private void AddWorkingTime(WorkingTime WT)
            {
                // Adds one weekday of the schedule at a time, so a range with iWorkFromDay above
                // iWorkThroughDay adds nothing.
                for (int k = WT.iWorkFromDay; k <= WT.iWorkThroughDay; k++)
                {
                    tsTotal += WorkingDayTime(k, WT.iWorkFromHour, WT.iWorkToHour);
                }
            }
            TimeSpan WorkingDayTime(int iWorkDay, int iWorkFromHour, int iWorkToHour)
            {
                DateTime p1 = _p1;
                DateTime p2 = _p2;
                // Clamps p1 only when the span starts on this weekday. A start after closing
                // becomes the closing hour, so that day adds zero.
                if (iWeekDay1 == iWorkDay)
                {
                    if (p1.Hour < iWorkFromHour)
                    {
                        p1 = new DateTime(p1.Year, p1.Month, p1.Day, iWorkFromHour, 0, 0);
                    }
                    else if (p1.Hour >= iWorkToHour)
                    {
                        p1 = new DateTime(p1.Year, p1.Month, p1.Day, iWorkToHour, 0, 0);
                    }
                }
                // Clamps p2 the same way on the weekday the span ends. An end before opening
                // becomes the opening hour, so that day adds zero.
                if (iWeekDay2 == iWorkDay)
                {
                    if (p2.Hour >= iWorkToHour)
                    {
                        p2 = new DateTime(p2.Year, p2.Month, p2.Day, iWorkToHour, 0, 0);
                    }
                    else if (p2.Hour < iWorkFromHour)
                    {
                        p2 = new DateTime(p2.Year, p2.Month, p2.Day, iWorkFromHour, 0, 0);
                    }
                }
                // A span that starts and ends on the same date of this weekday is just the clamped
                // difference.
                if (iWeekDay1 == iWorkDay && p1.Year == p2.Year && p1.Month == p2.Month && p1.Day == p2.Day)
                {
                    return p2 - p1;
                }
                // Counts the occurrences of this weekday after p1's date and before p2's date,
                // which are the whole working days. For Monday 9 to 17, p1 on Monday 2007-01-01
                // 10:00 (day 0) and p2 on Monday 2007-01-15 12:00 (day 14) give (0 + 1 − 1) / 7 =
                // 0 and (14 − 1) / 7 = 1, so one whole Monday.
                int iStartWeek = ((int)ts1.TotalDays + 1 - iWorkDay) / 7;
                int iEndWeek = ((int)ts2.TotalDays - iWorkDay) / 7;

                int iDiffWeek = iEndWeek - iStartWeek;

                TimeSpan ts = new TimeSpan(0);
                if (iWeekDay1 == iWorkDay)
                {
                    // The partial start day runs up to closing, 17 − 10 = 7 hours in the example.
                    ts += p1.Date + new TimeSpan(iWorkToHour, 0, 0) - p1;
                }

                if (iDiffWeek > 0)
                {
                    // Adds 8 hours for the one whole Monday in the example.
                    ts += new TimeSpan(iDiffWeek * (iWorkToHour - iWorkFromHour), 0, 0);
                }


                if (iWeekDay2 == iWorkDay)
                {
                    // The partial end day runs from opening, 12 − 9 = 3 hours, for 18 hours in
                    // total.
                    ts += p2 - new DateTime(p2.Year, p2.Month, p2.Day, iWorkFromHour, 0, 0);
                }


                return ts;
            }

        }
 
    }

}
