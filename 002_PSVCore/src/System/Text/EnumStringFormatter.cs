namespace System.Text
{
	/// <summary>
	/// Signature for functions (usually custom string formatters) that
	/// have one string paramter and return a string value
	/// </summary>
	public delegate string StringFormatter(string value);
}
