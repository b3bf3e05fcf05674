namespace PSVCore.Web
{
	/// <summary>
	/// This is an element type. It defines the structure of the element.
	/// </summary>
	public struct ElementType
	{
		/// <summary>
		/// Plain public fields; a default instance holds null in all three strings.
		/// </summary>
		public string type;
		public string name;
		public string regexGetValue;
	}
}
