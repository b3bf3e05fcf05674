namespace Infragistics.UltraChart.Core
{
	/// <summary>
	/// Lets axis code combine and compare values without knowing their type.
	/// </summary>
	public interface IOperate : System.Collections.IComparer
	{
		object Add(object addendum, object addendee);
		object Subtract(object subtractum, object subtractee);
		object Divide(object dividend, object divsor);
		object Multiply(object multiplicand, object multiplier);
		/// <summary>
		/// NumericOf and InverseNumericOf convert between a value and its double form and should be
		/// inverses of each other.
		/// </summary>
		double NumericOf( object d_i );

		/// <summary>
		/// For inverting a type value from its double numeric representation.
		/// </summary>
		object InverseNumericOf( double d_i );
		object Max(object left, object right);
		object Min(object left, object right);

		/// <summary>
		/// Filters types to return an appropriate <code>null</code> value.
		/// </summary>
		/// <param name="input">Any value</param>
		/// <returns>double.NaN if double else null</returns>
		object NullValue(object input);
	}
}
