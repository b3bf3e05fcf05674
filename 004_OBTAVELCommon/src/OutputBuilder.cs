/*
 * Collects text appended through w or wf in one buffer and returns the accumulated text as a
 * string.
 */
using System.Web.SessionState;
using System.Text;

namespace OBTAVEL.Common
{
	public class OutputBuilder
	{
		private StringBuilder sbScheduledReport;

		public string GetOutputString()
		{
			if (sbScheduledReport == null)
			{
				return "";
			}
			else
			{
				return sbScheduledReport.ToString();
			}
		}

		public OutputBuilder()
		{
			sbScheduledReport = new StringBuilder();
		}

		public void w(string s)
		{
			// Appends lock on the instance because StringBuilder is not thread-safe for concurrent
			// writers.
			lock (this)
			{
				sbScheduledReport.Append(s);
			}
		}

		public void wf(string s)
		{
			w(s);
		}

		public void f()
		{
		}
	}
}
