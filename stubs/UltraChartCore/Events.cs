// Plain stand-in for the chart engine core (a renderer, not rebuilt): the event arguments and
// handlers that the chart control raises and passes on.
using System;
using Infragistics.UltraChart.Core.Primitives;

namespace Infragistics.UltraChart.Shared.Events
{
	public delegate void ChartTypeChangedEventHandler(object sender, EventArgs e);
	public delegate void ChartDataClickedEventHandler(object sender, ChartDataEventArgs e);
	public delegate void ChartDataInvalidEventHandler(object sender, ChartDataInvalidEventArgs e);
	public delegate void InvalidDataEventHandler(object sender, string info);
	public delegate void ChartDrawItemEventHandler(object sender, ChartDrawItemEventArgs e);
	public delegate void InterpolateValuesEventHandler(object sender, InterpolateValuesEventArgs e);

	/// <summary>The data item behind a chart element: row, column, value and labels.</summary>
	public class ChartDataEventArgs : EventArgs
	{
		private int row, column;
		private double value;
		private string dataType, rowLabel, columnLabel;

		public ChartDataEventArgs(int row, int column, double value, string dataType, string rowLabel, string columnLabel)
		{
			this.row = row;
			this.column = column;
			this.value = value;
			this.dataType = dataType;
			this.rowLabel = rowLabel;
			this.columnLabel = columnLabel;
		}

		public int DataRow { get { return this.row; } }
		public int DataColumn { get { return this.column; } }
		public double DataValue { get { return this.value; } }
		public string RowLabel { get { return this.rowLabel; } }
		public string ColumnLabel { get { return this.columnLabel; } }
		public string LayerID { get; set; } = "";
		public Primitive Primitive { get; set; }
	}

	public class ChartDataInvalidEventArgs : EventArgs
	{
		private string text;
		public ChartDataInvalidEventArgs(string text) { this.text = text; }
		public string Text { get { return this.text; } }
	}

	public class ChartDrawItemEventArgs : EventArgs
	{
		public Primitive Primitive;
	}

	public class InterpolateValuesEventArgs : EventArgs
	{
	}
}
