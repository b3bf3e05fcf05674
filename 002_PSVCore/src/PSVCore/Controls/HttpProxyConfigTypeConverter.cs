/*
 * Turns a proxy setting into the comma-joined text AutoDetect,Enabled,Address,Port and back, so a
 * property grid can show it as one editable string while still expanding it into its parts.
 */
using System;
using System.Web;
using System.ComponentModel;
using System.Globalization;
using PSVCore.Web;

namespace PSVCore.Controls
{
	/// <summary>
	/// Converts HttpProxyConfig to/from other formats.  Mostly to/from strings.
	/// </summary>
	public class HttpProxyConfigTypeConverter : ExpandableObjectConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) 
 		{
			return( sourceType == typeof(string) ) || base.CanConvertFrom ( context, sourceType );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value ) 
		{
			if( value is string ) {
				string[] values = ((string)value).Split(',');
				// Fields are read by position: "True,False,proxy,8080" gives AutoDetect true,
				// Enabled false, address "proxy" and port 8080. A missing or unparsable field
				// throws.
				return new HttpProxyConfig( bool.Parse( values[0] ), bool.Parse( values[1] ), values[2], UInt16.Parse( values[3] ) );
			}

			return base.ConvertFrom( context, culture, value );
		}

		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType ) 
		{
			if( destinationType == typeof(string) ) {
				HttpProxyConfig config = (HttpProxyConfig)value;
				return config.AutoDetect.ToString() + "," + config.Enabled.ToString() + "," + config.Address + "," + config.Port.ToString();
			}

			return base.ConvertTo( context, culture, value, destinationType );
		}		
	}
}
