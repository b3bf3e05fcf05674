/*
 * Maps values to doubles and back, tests item visibility, and exposes the mapping bounds.
 */
namespace Infragistics.UltraChart.Core
{
	public interface IMapWindow
	{
		double Map( object d_i );
		object MapInverse( double m_i );
		bool ItemVisible( object d_i );
		double MapMinimum
		{ get; set; }
		double MapMaximum
		{ get; set;}

		double MapRange
		{ get; }
	}
}
