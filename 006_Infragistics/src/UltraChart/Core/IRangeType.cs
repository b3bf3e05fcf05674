/*
 * Exposes an axis range type, a settable minimum and maximum, and a read-only span.
 */
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core
{
	public interface IRangeType
	{
		AxisRangeType RangeType
		{ get; set;}

		object RangeMin
		{ get; set;}
		object RangeMax
		{ get; set;}

		object RangeRange
		{ get;}
	}
}
