namespace Infragistics.UltraChart.Data
{
    /// <summary>
    /// Interface for filtering data stored in a chart data object, including row and column filtering and swaps.
    /// </summary>
    public interface IChartDataFilter
    {
        /// <summary>
        /// Get copies Raw data
        /// </summary>
        IChartData GetRawData();

        /// <summary>
        /// Get real data set point's row number 
        /// </summary>
        int GetRealRowNumber(int row);

        /// <summary>
        /// Get real data set point's column number 
        /// </summary>
        int GetRealColumnNumber(int column);

        /// <summary>
        /// Get filted data set point's row number 
        /// </summary>
        int GetFilteredRowNumber(int row);

        /// <summary>
        /// Get filted data set point's column number 
        /// </summary>
        int GetFilteredColumnNumber(int column);

        /// <summary>
        /// Reset column list
        /// </summary>
        void ResetColumnList();

        /// <summary>
        /// Include/Remove a column of real data set
        /// </summary>
        void IncludeColumn(int realColumnNum, bool include);

        /// <summary>
        /// Whether real data set's column is included 
        /// </summary>
        bool IsColumnIncluded(int realColumnNum);

        /// <summary>
        /// Whether the zero data set point need to be aligned
        /// </summary>
        bool GetZeroAlignment();

        /// <summary>
        /// Set the zero data set point align flag
        /// </summary>
        void SetZeroAlignment(bool zero);

        /// <summary>
        /// Wheter to swap rows and cloumns
        /// </summary>
        bool GetSwapRowsAndColumns();

        /// <summary>
        /// Set the swaping and swaped rows and columns flag
        /// </summary>
        void SetSwapRowsAndColumns(bool swap);
    }
}
