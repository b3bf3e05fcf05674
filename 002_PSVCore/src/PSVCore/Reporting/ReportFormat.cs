/*
 * Lists the output formats a report can be produced in.
 */
namespace PSVCore.Reporting
{
	public enum ReportFormat
	{
		/// <summary>
		/// Pinned to zero, so an unset ReportFormat means HtmlChart; later members follow as 1 to
		/// 3.
		/// </summary>
		HtmlChart = 0,
		HtmlTable,
		Excel,
		Xml
	}
}
