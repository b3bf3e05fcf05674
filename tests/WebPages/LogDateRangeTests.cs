using System;
using OBTAVEL.Web;
using Xunit;

namespace Tests.WebPages
{
    // The date range of the alert log and the print-file log pages (AlertEventLogDS.GetFromDate,
    // GetToDate): no dates given means the last 30 days; the range runs to the end of its last day.
    public class LogDateRangeTests
    {
        [Fact]
        public void RangeDefaultsToTheLast30DaysAndEndsAtTheLastMinuteOfItsDay()
        {
            Assert.Equal(DateTime.Today.AddDays(-30), AlertEventLogDS.GetFromDate(DateTime.MinValue));
            Assert.Equal(DateTime.Today.AddMinutes(1439), AlertEventLogDS.GetToDate(DateTime.MinValue));
            var from = new DateTime(2026, 3, 1);
            Assert.Equal(from, AlertEventLogDS.GetFromDate(from));
            Assert.Equal(new DateTime(2026, 3, 5, 23, 59, 0), AlertEventLogDS.GetToDate(new DateTime(2026, 3, 5)));
        }
    }
}
