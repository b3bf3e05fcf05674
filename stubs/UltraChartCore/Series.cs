// Plain stand-in for the chart engine core (a renderer, not rebuilt): the series list of a
// composite chart.
using System;
using System.Collections;
using System.Drawing.Design;
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Data.Series
{
	/// <summary>
	/// Nothing here can add a series, so Count is always 0 and enumeration yields nothing, unlike
	/// the library's collection, which has Add.
	/// </summary>
	public class SeriesCollection : ChartAppearance, IEnumerable
	{
		private ArrayList items = new ArrayList();
		public int Count { get { return this.items.Count; } }
		public IEnumerator GetEnumerator() { return this.items.GetEnumerator(); }
	}

	/// <summary>A series of numbers with labels.</summary>
	public class NumericSeries : ISeries
	{
		private NumericDataPointCollection points = new NumericDataPointCollection();
		private PaintElementCollection pes = new PaintElementCollection();

		public NumericDataPointCollection Points { get { return this.points; } }
		public IProvideDataPoints GetPoints() { return this.points; }
		public PaintElementCollection PEs { get { return this.pes; } }
		public string Label { get; set; } = "";
		public string Key { get; set; } = "";

		public object Clone()
		{
			NumericSeries copy = (NumericSeries)MemberwiseClone();
			copy.points = new NumericDataPointCollection();
			foreach (NumericDataPoint p in this.points)
				copy.points.Add(p);
			return copy;
		}
	}

	public class NumericDataPoint : IDataPoint
	{
		public double Value;
		public string Label { get; set; } = "";
		public bool Empty { get; set; }
		public PaintElement PE { get; set; } = new PaintElement();
	}

	public class NumericDataPointCollection : CollectionBase, IProvideDataPoints
	{
		public NumericDataPoint this[int index] { get { return (NumericDataPoint)this.List[index]; } }

		IDataPoint IProvideDataPoints.this[int index]
		{
			get { return (IDataPoint)this.List[index]; }
			set { this.List[index] = value; }
		}

		public int Add(NumericDataPoint p) { return this.List.Add(p); }
		public int IndexOf(IDataPoint point) { return this.List.IndexOf(point); }
	}

	public class SeriesCollectionEditor : UITypeEditor { }
}
