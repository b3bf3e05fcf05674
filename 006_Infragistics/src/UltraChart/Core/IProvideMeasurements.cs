using System;
using System.Drawing;

namespace Infragistics.UltraChart.Core
{
	public interface IProvideMeasurements
	{
		#region DataToPoint
		/// <summary>
		/// Maps data values within the given data ranges onto pixel positions between the given
		/// points.
		/// </summary>
		Point DataToPointPlane( double DataHorzMin, double DataHorzMax, double DataVertMin, double DataVertMax, Point leftTop, Point bottomRight, double d_h, double d_v);
		Point DataToPointVertical(double DataMin, double DataMax, Point p1, Point p2, double d_i);
		Point DataToPointHorizontal(double DataMin, double DataMax, Point p1, Point p2, double d_i);

		/// <summary>
		/// Float-precision versions of the methods above, for placement below whole pixels.
		/// </summary>
		PointF DataToPointPlaneF( double DataHorzMin, double DataHorzMax, double DataVertMin, double DataVertMax, Point leftTop, Point bottomRight, double d_h, double d_v);
		PointF DataToPointVerticalF(double DataMin, double DataMax, PointF p1, PointF p2, double d_i);
		PointF DataToPointHorizontalF(double DataMin, double DataMax, PointF p1, PointF p2, double d_i);

		/// <summary>
		/// Takes in a range of data, a range to convert the data to, and the double data point to convert
		/// </summary>
		/// <param name="DataMin">Minimum data value</param>
		/// <param name="DataMax">Maximum data value</param>
		/// <param name="p1">Minimum range pixel location</param>
		/// <param name="p2">Maximum range pixel location</param>
		/// <param name="d_i">Data value to convert</param>
		/// <returns>Converted value</returns>
		double DataToDouble(double DataMin, double DataMax, double p1, double p2, double d_i);

		/// <summary>
		/// Converts a polar position around center to pixel coordinates; the Reverse form uses the
		/// opposite angle direction.
		/// </summary>
		Point angularToCartesian(Point center, double radius, double theta);

		Point angularToCartesianReverse(Point center, double radius, double theta);

		/// <summary>
		/// Maps a data value to an angle between thetaMin and thetaMax.
		/// </summary>
		double DataToAngle( double DataMin, double DataMax, double thetaMin, double thetaMax, double d_i );

		/// <summary>
		/// Places a bar or series slot within totalWidth, given the item and series counts and the
		/// spacing between them.
		/// </summary>
		int SetDataItem (int itemCount, int inSetCount, int interSeriesSpacing, int interBarSpacing, int totalWidth, int item_i );
		int SetDataSet  (int itemCount, int inSetCount, int interSeriesSpacing, int interBarSpacing, int totalWidth, int item_i );
		double SetDataItemWidth(int itemCount, int inSetCount, int interSeriesSpacing, int interBarSpacing, int totalWidth);
		/// <summary>
		/// Places a date within the total width by its position between startDate and endDate.
		/// </summary>
		float DateDataDate (System.DateTime startDate, System.DateTime endDate, float totalWidth, System.DateTime d_i);

		
		/// <summary>
		/// Transforms a double data value to a color within a range.
		/// </summary>
		/// <param name="startColor">Color when value is at a Minimum</param>
		/// <param name="endColor">Color when value is at a max</param>
		/// <param name="DataMax">Maximum data value</param>
		/// <param name="DataMin">Minimum data value</param>
		/// <param name="val">Value to convert</param>
		/// <returns>Transformed color object</returns>
		Color Data2Color(Color startColor, Color endColor, double DataMax, double DataMin, double val);
		#endregion


	}
}
