// Plain stand-in for the chart engine core (a renderer, not rebuilt): the data tables that the
// chart reads. DataSourceAdapter reads what a page binds (a DataTable, DataView, DataSet,
// IListSource, an array or list of numbers, or rows of numbers) into a table of rows and
// columns: text columns give the row labels, number columns the values.
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Data
{
	/// <summary>A table of cells with row and column labels.</summary>
	public class TableChartData : IChartData
	{
		protected object[,] cells;
		protected string[] columnLabels;
		private int rowLabelsColumn = -1;
		private bool useRowLabels = true;

		public TableChartData(object[,] cells, string[] columnLabels)
		{
			this.cells = cells;
			this.columnLabels = columnLabels;
			for (int c = 0; c < GetColumnCount(); c++)
			{
				if (IsColumnString(c))
				{
					this.rowLabelsColumn = c;
					break;
				}
			}
		}

		public int GetRowCount() { return this.cells.GetLength(0); }
		public int GetColumnCount() { return this.cells.GetLength(1); }

		public double GetValue(int row, int column)
		{
			object v = this.cells[row, column];
			if (v == null || v is DBNull || !IsNumber(v))
				return double.NaN;
			return Convert.ToDouble(v, CultureInfo.InvariantCulture);
		}

		public string GetStringValue(int row, int column) { return Convert.ToString(this.cells[row, column], CultureInfo.CurrentCulture); }
		public object GetObjectValue(int row, int column) { return this.cells[row, column]; }

		public object GetRowLabel(int row)
		{
			if (this.useRowLabels && this.rowLabelsColumn >= 0)
				return GetStringValue(row, this.rowLabelsColumn);
			return (row + 1).ToString(CultureInfo.InvariantCulture);
		}

		public object GetColumnLabel(int column)
		{
			return this.columnLabels != null && column < this.columnLabels.Length ? this.columnLabels[column] : (column + 1).ToString(CultureInfo.InvariantCulture);
		}

		public void SetRowLabelsColumn(int column) { this.rowLabelsColumn = column; }
		public int GetRowLabelsColumn() { return this.rowLabelsColumn; }
		public void SetUseRowLabels(bool use) { this.useRowLabels = use; }
		public bool GetUseRowLabels() { return this.useRowLabels; }

		public double GetDataMax() { return Extreme(0, GetRowCount(), 0, GetColumnCount(), true); }
		public double GetDataMin() { return Extreme(0, GetRowCount(), 0, GetColumnCount(), false); }
		public double GetDataMaxColumn(int column) { return Extreme(0, GetRowCount(), column, column + 1, true); }
		public double GetDataMinColumn(int column) { return Extreme(0, GetRowCount(), column, column + 1, false); }
		public double GetDataMaxRow(int row) { return Extreme(row, row + 1, 0, GetColumnCount(), true); }
		public double GetDataMinRow(int row) { return Extreme(row, row + 1, 0, GetColumnCount(), false); }

		private double Extreme(int r0, int r1, int c0, int c1, bool max)
		{
			double best = double.NaN;
			for (int r = r0; r < r1; r++)
				for (int c = c0; c < c1; c++)
				{
					double v = GetValue(r, c);
					if (double.IsNaN(v))
						continue;
					if (double.IsNaN(best) || (max ? v > best : v < best))
						best = v;
				}
			return double.IsNaN(best) ? 0 : best;
		}

		public bool IsColumnNumeric(int column)
		{
			for (int r = 0; r < GetRowCount(); r++)
				if (!IsColumnNumeric(r, column))
					return false;
			return GetRowCount() > 0;
		}

		public bool IsColumnNumeric(int row, int column)
		{
			object v = this.cells[row, column];
			return v == null || v is DBNull || IsNumber(v);
		}

		public bool IsColumnDateTime(int column)
		{
			for (int r = 0; r < GetRowCount(); r++)
				if (!(this.cells[r, column] is DateTime))
					return false;
			return GetRowCount() > 0;
		}

		public bool IsColumnString(int column)
		{
			for (int r = 0; r < GetRowCount(); r++)
				if (this.cells[r, column] is string)
					return true;
			return false;
		}

		private static bool IsNumber(object v)
		{
			switch (Type.GetTypeCode(v.GetType()))
			{
				case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
				case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					return true;
			}
			return false;
		}
	}

	/// <summary>An array of numbers as a chart table: one column, a row a number.</summary>
	public class ArrayToChartAdapter : TableChartData
	{
		public ArrayToChartAdapter(Array values) : base(ToCells(values), new string[] { "Value" }) { }

		private static object[,] ToCells(Array values)
		{
			object[,] cells = new object[values.Length, 1];
			int i = 0;
			foreach (object v in values)
				cells[i++, 0] = v;
			return cells;
		}
	}

	/// <summary>Reads a page's data source into a chart table.</summary>
	public class DataSourceAdapter
	{
		public static IChartData FromSource(object source, string member, bool swap)
		{
			if (source == null)
				return null;
			if (source is DataSet)
			{
				DataSet ds = (DataSet)source;
				source = string.IsNullOrEmpty(member) ? (object)(ds.Tables.Count > 0 ? ds.Tables[0] : null) : ds.Tables[member];
			}
			if (source is IListSource)
				source = ((IListSource)source).GetList();
			TableChartData table = null;
			if (source is DataTable)
				source = ((DataTable)source).DefaultView;
			if (source is DataView)
			{
				DataView view = (DataView)source;
				object[,] cells = new object[view.Count, view.Table.Columns.Count];
				string[] labels = new string[view.Table.Columns.Count];
				for (int c = 0; c < labels.Length; c++)
					labels[c] = view.Table.Columns[c].ColumnName;
				for (int r = 0; r < view.Count; r++)
					for (int c = 0; c < labels.Length; c++)
						cells[r, c] = view[r][c];
				table = new TableChartData(cells, labels);
			}
			else if (source is IEnumerable)
			{
				ArrayList rows = new ArrayList();
				int width = 1;
				foreach (object item in (IEnumerable)source)
				{
					object[] row = item is IEnumerable && !(item is string) ? ToArray((IEnumerable)item) : new object[] { item };
					width = Math.Max(width, row.Length);
					rows.Add(row);
				}
				object[,] cells = new object[rows.Count, width];
				for (int r = 0; r < rows.Count; r++)
				{
					object[] row = (object[])rows[r];
					for (int c = 0; c < row.Length; c++)
						cells[r, c] = row[c];
				}
				table = new TableChartData(cells, null);
			}
			if (table == null)
				throw new ArgumentException("The chart cannot read a data source of type " + source.GetType().FullName + ".");
			return swap ? Swapped(table) : table;
		}

		private static object[] ToArray(IEnumerable items)
		{
			ArrayList list = new ArrayList();
			foreach (object o in items)
				list.Add(o);
			return list.ToArray();
		}

		/// <summary>Rows become columns: the row labels become the column labels.</summary>
		private static TableChartData Swapped(TableChartData t)
		{
			ArrayList numeric = new ArrayList();
			for (int c = 0; c < t.GetColumnCount(); c++)
				if (t.IsColumnNumeric(c))
					numeric.Add(c);
			object[,] cells = new object[numeric.Count, t.GetRowCount() + 1];
			string[] labels = new string[t.GetRowCount() + 1];
			labels[0] = "";
			for (int r = 0; r < t.GetRowCount(); r++)
				labels[r + 1] = Convert.ToString(t.GetRowLabel(r), CultureInfo.CurrentCulture);
			for (int i = 0; i < numeric.Count; i++)
			{
				int c = (int)numeric[i];
				cells[i, 0] = Convert.ToString(t.GetColumnLabel(c), CultureInfo.CurrentCulture);
				for (int r = 0; r < t.GetRowCount(); r++)
					cells[i, r + 1] = t.GetObjectValue(r, c);
			}
			return new TableChartData(cells, labels);
		}
	}

	/// <summary>Sample data for the design-time preview: the row and column numbers.</summary>
	public class ChartDemoData : TableChartData
	{
		public ChartDemoData(int rows, int columns) : base(Numbers(rows, columns), null) { }

		private static object[,] Numbers(int rows, int columns)
		{
			object[,] cells = new object[rows, columns];
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < columns; c++)
					cells[r, c] = (double)(r + 1 + c);
			return cells;
		}
	}

	/// <summary>A series of a Gantt chart (a tag registered by the designer).</summary>
	public class GanttSeries
	{
	}
}
