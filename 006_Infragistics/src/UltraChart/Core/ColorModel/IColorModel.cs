/*
 * Declares how a chart gets the outline color, fill color, fill pattern and paint element for one
 * data cell from its row, column and value. The data model and palette are set and read back
 * through paired methods.
 */
using System.Drawing;

using Microsoft.Win32;

using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Core.ColorModel
{
    public interface IColorModel
    {
        Color getOutlineColor(int row, int column, double datavalue);
        Color getFillColor(int row, int column, double dataValue);
        int getFillPattern(int row, int column, double dataValue);

        // Alpha information for Z-Order
        byte GetAlpha();

		void ResetColorModel();
		
		void SetData(IChartData dataModel);
        IChartData GetData();

        void SetPalette(Color[] palette);
        Color[] GetPalette();

        PaintElement GetPE( int row, int column, double dataValue );
    }
}
