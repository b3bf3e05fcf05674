using System;


namespace Infragistics.UltraChart.Data
{
	/// <summary>
	/// An interface for providing basic access to data in a chart.  Doesn't deal with row/column
	/// semantics, just raw row/column coordinates, as if you were dealing with a flat array.   
	/// The only caveat is no insert row/column operations are provided, so the number of rows
	/// and columns is static.  (Maybe this should change to better support adapters.)
	/// 
	/// Note that object values should always be available.  String values (and data min and data max
	/// may not if the underlying data source doesn't have them.  To avoid dealing all of the virtual 
	/// overhead of having getValue_r_c, val_min, val_max, string_val_R_c and datamin all going through
	/// the virtual interface one time per insertion into a DataFrame, you should use the DataFrame
	/// class and getValueFrame_r_c() in the data subpackage.
	/// </summary>
    public interface IChartData
    {
        /// <summary>
        /// Row and column counts are fixed, so indexes stay valid for the lifetime of the object.
        /// </summary>
        int GetRowCount();
        int GetColumnCount();
        double GetDataMax();
        double GetDataMin();
        /// <summary>
        /// GetObjectValue always returns a value; string values and the min/max may not be
        /// available from every source.
        /// </summary>
        double GetValue(int row, int column);
        string GetStringValue(int row, int column);
        object GetObjectValue(int row, int column);
        object GetRowLabel(int row);
        object GetColumnLabel(int column);
        /// <summary>
        /// Chooses which column supplies the row labels; SetUseRowLabels turns that on or off.
        /// </summary>
        void SetRowLabelsColumn(int column);
        int GetRowLabelsColumn();
        void SetUseRowLabels(bool use);
        bool GetUseRowLabels();
        /// <summary>
        /// Per-column and per-row extremes, alongside the whole-data GetDataMax and GetDataMin.
        /// </summary>
        double GetDataMaxColumn(int column);
        double GetDataMinColumn(int column);
        double GetDataMaxRow(int row);
        double GetDataMinRow(int row);
        /// <summary>
        /// Reports the column's declared type. The overload with a row argument checks a single
        /// cell.
        /// </summary>
        bool IsColumnNumeric(int column);
        bool IsColumnDateTime(int column);
        bool IsColumnString(int column);

        /// <summary>
        /// Hints whether data value at specified cell is numeric
        /// </summary>
        /// <param name="row">data value's row</param>
        /// <param name="column">data value's column</param>
        /// <returns>true if data value is numeric; otherwise, false</returns>
        bool IsColumnNumeric(int row, int column);
    }
}
