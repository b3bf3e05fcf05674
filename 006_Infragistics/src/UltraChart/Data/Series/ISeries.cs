using System;
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Data.Series
{
	/// <summary>
	/// Zombie Interface ( which means first OO draft interface to be refactored )
	/// </summary>
	public interface ISeries : System.ICloneable
	{
		/// <summary>
		/// Returns the series' data points.
		/// </summary>
		IProvideDataPoints GetPoints();

		/// <summary>
		/// The paint elements of the series.
		/// </summary>
		PaintElementCollection PEs{ get; }		

		string Label{ get; set; }

        /// <summary>
        /// Key identifies the series; Label is its displayed text.
        /// </summary>
        string Key{ get; set; }
	}
}
