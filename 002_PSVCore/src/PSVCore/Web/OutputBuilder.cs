/*
 * Collects written text in memory instead of sending it to a response, and GetOutputString returns
 * it all. w appends under a lock on the instance, wf only appends, and f does nothing.
 */
using System.Text;
using System.Web;

namespace PSVCore.Web
{
    public class OutputBuilder
    {
        private StringBuilder sbScheduledReport;

        public string GetOutputString()
        {
            return sbScheduledReport == null ? string.Empty : sbScheduledReport.ToString();
        }

        public OutputBuilder()
        {
            sbScheduledReport = new StringBuilder();
        }

        public void w(string s)
        {
            lock (this)
                sbScheduledReport.Append(s);
        }

        public void wf(string s) 
        {
            w(s);
        }

        public void f() { }
    }
}
