namespace System
{
	/// <summary>
	/// Specifies the operating system product type
	/// </summary>
	public enum OSProductType
	{
		/// <summary>
		/// Numbering starts at one, so a default-initialized value is zero and names no member.
		/// </summary>
		Workstation = 1,
		DomainController = 2,
		Server = 3
	}

}
