/*
 * Names the X, Y and Z data dimensions and declares an indexed, counted, searchable collection of
 * data points.
 */
namespace Infragistics.UltraChart.Data.Series
{
	public enum DataDimension
	{
		XValues = 0,
		YValues = 1,
		ZValues = 2,
	}

	/// <summary>
	/// Zombie interface.
	/// </summary>
	public interface IProvideDataPoints
	{
		IDataPoint this[ int index ]{ get; set; }

		int Count{ get; }

		int IndexOf ( IDataPoint point );
	}
}
