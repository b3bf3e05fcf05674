/*
 * Exposes a settable log base and read-only exponent bounds and ranges, both overall and for the
 * window.
 */
namespace Infragistics.UltraChart.Core
{
	public interface IMapLog
	{
		double LogBase
		{ get; set;}

		double Exponent_min
		{ get;}

		double Exponent_max
		{ get;}

		double Exponent_Range
		{ get;}

		double ExponentWindowMin
		{ get;}

		double ExponentWindowMax
		{ get;}

		double ExponentWindowRange
		{ get;}
	}
}
