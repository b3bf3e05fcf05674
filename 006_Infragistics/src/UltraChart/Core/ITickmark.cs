/*
 * Defines major and minor tick kinds and the tickmark contract: settable alignment, interval,
 * style and percentage, read-only resolved alignment and interval, a log interval, and
 * enumerations of major and minor ticks.
 */
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core
{
	public enum TickType
	{
		Major,
		Minor
	}

	public interface ITickmark
	{
		// TickAlign
		object TickAlign
		{
			get;
			set;
		}
		object TickAlignResolved
		{
			get;
		}
		bool EnableTickAlign
		{
			get;
			set;
		}
		AxisTickStyle TickStyle
		{
			get;
			set;
		}
		// TickInterval
		object TickInterval
		{
			get;
			set;
		}
		object TickIntervalResolved
		{
			get;
		}

		/// <summary>
		/// Eponentially representative.
		/// </summary>
		double LogTickIntervalResolved
		{
			get;
		}

		// TickPercentage
		double TickPercentage
		{
			get;
			set;
		}

		TickmarkIEnumerable MajorTicks
		{
			get;
		}
		TickmarkIEnumerable MinorTicks
		{
			get;
		}

	}
}
