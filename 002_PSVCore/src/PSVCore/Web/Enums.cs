namespace PSVCore.Web
{
	/// <summary>
	/// Specifies the possible web server types
	/// </summary>
	public enum WebServerType
	{
		EWS = 1,
		IIS = 2
	}

	/// <summary>
	/// Specifies the acceptable web protocol to use
	/// </summary>
	public enum WebProtocol
	{
		HTTP = 1,
		HTTPS = 2
	}

	/// <summary>
	/// Values are explicit and non-contiguous; any other integer casts without error but matches no
	/// member.
	/// </summary>
	public enum WebAuthenticationType
	{
		Anonymous = 1,
		WindowsAuthentication = 4,
		Windows = WindowsAuthentication
	}

}
