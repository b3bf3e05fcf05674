using System;
using System.Collections.Generic;
using OBTAVEL.Common;
using Xunit;

namespace Tests.Common
{
    // Working hours between an alert's detection and its update (AlertList's Working Hours
    // column, TimeUtil.WorkingTimeCalc1 over the WorkingTime setting).
    public class TimeUtilTests
    {
        static TimeSpan Calc(int fromDay, int throughDay, int fromHour, int toHour, DateTime p1, DateTime p2)
        {
            var wt = new TimeUtil.WorkingTime { iWorkFromDay = fromDay, iWorkThroughDay = throughDay, iWorkFromHour = fromHour, iWorkToHour = toHour };
            return new TimeUtil().WorkingTimeCalc1(p1, p2, new List<TimeUtil.WorkingTime> { wt });
        }

        [Fact]
        public void ClosingAtMidnightCountsUpToTheLastClose()
        {
            // Monday to Friday, 8 to 24: Monday 10:00 to Tuesday 07:00 is 14 hours.
            Assert.Equal(TimeSpan.FromHours(14), Calc(1, 5, 8, 24, new DateTime(2026, 12, 14, 10, 0, 0), new DateTime(2026, 12, 15, 7, 0, 0)));
        }

        [Fact]
        public void AWeekFromSundayHasNoWeekendOnMonday()
        {
            // Sunday to Thursday, 9 to 17: Sunday 10:00 to Monday 10:00 is 8 hours.
            Assert.Equal(TimeSpan.FromHours(8), Calc(0, 4, 9, 17, new DateTime(2026, 12, 13, 10, 0, 0), new DateTime(2026, 12, 14, 10, 0, 0)));
        }
    }
}
