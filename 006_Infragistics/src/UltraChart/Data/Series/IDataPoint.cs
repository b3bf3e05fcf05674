/*
 * Declares a data point with a label, an empty flag and a paint element.
 */
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Data.Series
{
	/// <summary>
	/// Zombie interface.
	/// </summary>
	public interface IDataPoint
	{
		string Label{ get; set; }
		bool Empty{ get; set; }
		PaintElement PE{ get; set; }
	}
}
