using System;

using Infragistics.UltraChart.Core.Primitives;

namespace Infragistics.UltraChart.Core
{
	/// <summary>
	/// Zombie interface provided as a place holder for future work.
	/// </summary>
	public interface IProvidePrimitives
	{
		/// <summary>
		/// Looks up the drawn primitive of a given Type for a data cell.
		/// </summary>
		Primitive GetPrimitiveFromRowColumn( int row, int column, Type primitiveType );
	}
}
