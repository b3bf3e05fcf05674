namespace Infragistics.UltraChart.Data
{
	/// <summary>
	/// Provides item labels grouped by series.
	/// </summary>
	public interface IProvideGroupedLabels
	{
		/// <summary>
		/// Totals across all series; GetItemCountSeries gives the count for one series.
		/// </summary>
		int ItemCountTotal
		{ get; }

		int SeriesCountTotal
		{ get; }

		int GetItemCountSeries( int seriesIndex );

		string GetSeriesLabel( int seriesIndex );

		/// <summary>
		/// itemIndex is counted within the given series.
		/// </summary>
		string GetItemLabel( int seriesIndex, int itemIndex );
	}
}
