using System;

namespace System.ServiceProcess
{
	///<summary>
	///Specifies the service startup type.
	///</summary>
	[Serializable]
	public enum ServiceStartupType
	{
		///<summary>
		///Indicates a device driver that is started by the operating system loader.
		///</summary>
		Boot,
		///<summary>
		///Indicates a device driver that is started by the IoInitSystem function.
		///</summary>
		System,
		///<summary>
		///Indicates a service that the operating system starts.
		///</summary>
		Automatic,
		///<summary>
		///Indicates a service that was started by the SCM or another service.
		///</summary>
		Manual,
		///<summary>
		///Indicates a service that is disabled.
		///</summary>
		Disabled,
		///<summary>
		///The startup type is unknown.
		///</summary>
		Unknown
	}
}
