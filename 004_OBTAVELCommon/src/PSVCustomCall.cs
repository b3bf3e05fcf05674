/*
 * Routes three operations (user data for e-mail alerts, version text and alert processing) to an
 * external component chosen by the configured service URL. Each public method reads calltype
 * first. calltype compares the live URL with the last one seen, clears cached state when it has
 * changed, and classifies the URL as a web service or a DLL path. Web service calls build a new
 * proxy for each call. Reflection calls load the DLL once, cache the PSVCustom.VELSAREX type and
 * invoke members by name.
 */
using System;
using System.Reflection;

namespace OBTAVEL.Common
{
	public class PSVCustomCall
	{

		/// <summary>
		/// Last configuration URL seen. The reflection path also uses it as the DLL file path, so
		/// it is set only after calltype has been read.
		/// </summary>
		private static string sConfigUrl=null;

		private enum CallType
		{
			WebService,
			Reflection,
			Unknown
		}

		private static CallType _calltype = CallType.Unknown;
		private static CallType calltype
		{
			get
			{
				// Checking the live configuration on every access lets a changed URL take effect,
				// and drops the cached kind and the loaded type.
				if (PsvConfig.VELSAREXServiceUrl != sConfigUrl)
				{
					sConfigUrl  = PsvConfig.VELSAREXServiceUrl; 
					_calltype    = CallType.Unknown;
					_typePSVCustom = null;
				}

				if (_calltype==CallType.Unknown)
				{
					if (String.IsNullOrEmpty(sConfigUrl))
					{
						throw new Exception("Configuration missing");								
					}
					// The tests ignore case, so "HTTP..." selects the web service and a ".DLL"
					// suffix selects reflection; anything else throws.
					if (sConfigUrl.StartsWith("http",true,System.Globalization.CultureInfo.InvariantCulture))
					{
						_calltype=CallType.WebService;
					}
					else if (sConfigUrl.EndsWith(".dll",true,System.Globalization.CultureInfo.InvariantCulture))
					{
						_calltype=CallType.Reflection;
					}
					else
					{
						throw new Exception("Wrong configuration URL: "+sConfigUrl);
					}
				}
				return _calltype;
			}
		}

		private static System.Type _typePSVCustom = null;
		private static System.Type typePSVCustom {
			get
			{
				// Loads the assembly once per URL, because calltype clears this cache when the URL
				// changes.
				if (_typePSVCustom==null)
				{
					string strDllPath = sConfigUrl;					
					string fullyQualifiedClassName = "PSVCustom.VELSAREX";
					Assembly assem = Assembly.LoadFrom(strDllPath);
					_typePSVCustom = assem.GetType(fullyQualifiedClassName);
				}
				return _typePSVCustom;
			}
		}

		public static string UserData4EmailAlerts(string sLogin)
		{
			switch (calltype)
			{
				case CallType.WebService:
					// Turns bare line feeds into CRLF, so "a\nb" becomes "a\r\nb"; the reflection
					// result is returned unchanged.
					return UserData4EmailAlerts_WS(sLogin).Replace("\n", "\r\n");

				case CallType.Reflection:
					return UserData4EmailAlerts_Ref(sLogin);
			}

            return null;
		}

		public static string Version()
		{
			switch (calltype)
			{
				case CallType.WebService:
					// Produces text such as "<version> : WebService : <url>".
					return Version_WS()+" : "+calltype.ToString()+" : "+sConfigUrl;

				case CallType.Reflection:
					return Version_Ref() + " : " + calltype.ToString() + " : " + sConfigUrl;
			}

			return null;
		}

		public static bool ProcessAlert(AlertMessage am)
		{
			switch (calltype)
			{
				case CallType.WebService:
					return ProcessAlert_WS(am);

				case CallType.Reflection:
					return ProcessAlert_Ref(am);
			}

			return false;
		}

		private static string UserData4EmailAlerts_WS(string sLogin)
		{
			// The proxy targets the current configuration URL and is disposed when the call
			// returns.
			using (  OBTAVEL.Common.VELSAREXCustomService.VELSAREX a = new OBTAVEL.Common.VELSAREXCustomService.VELSAREX(PsvConfig.VELSAREXServiceUrl) )
			{
				return a.UserData4EmailAlerts(sLogin);
			}
		}

		private static string Version_WS()
		{
			using (  OBTAVEL.Common.VELSAREXCustomService.VELSAREX a = new OBTAVEL.Common.VELSAREXCustomService.VELSAREX(PsvConfig.VELSAREXServiceUrl) )
			{
				return a.Version();
			}
		}

		private static bool ProcessAlert_WS(AlertMessage am)
		{
			using (  OBTAVEL.Common.VELSAREXCustomService.VELSAREX a = new OBTAVEL.Common.VELSAREXCustomService.VELSAREX(PsvConfig.VELSAREXServiceUrl) )
			{
				return a.ProcessAlerts(am);
			}
		}

		/// <summary>
		/// Creates a new instance of the loaded type and invokes its UserData4EmailAlerts by name,
		/// returning the result as a string.
		/// </summary>
		private static string UserData4EmailAlerts_Ref(string sLogin)
		{
			// Invoke the method
			object result = typePSVCustom.InvokeMember("UserData4EmailAlerts", BindingFlags.InvokeMethod, null, 
				Activator.CreateInstance(typePSVCustom), new object[] {sLogin });
			return result.ToString();
		}

		private static string Version_Ref()
		{
			// Invoke the method
			object result = typePSVCustom.InvokeMember("Version", BindingFlags.InvokeMethod, null, 
				Activator.CreateInstance(typePSVCustom), new object[] { });
			return result.ToString();
		}

		private static bool ProcessAlert_Ref(AlertMessage am)
		{
			// Invoke the method
			object result = typePSVCustom.InvokeMember("ProcessAlert", BindingFlags.InvokeMethod, null, 
				Activator.CreateInstance(typePSVCustom), new object[] { am });
			// The cast throws if the invoked member returns anything other than a bool.
			return (bool)result;
		}


	}

	
}
