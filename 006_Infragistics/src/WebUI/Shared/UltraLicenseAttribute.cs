/*
 * Licensing attribute for classes. It passes a component name to its base class and overrides
 * LicensedWithProducts to report a single beta product entry. That entry has a fixed expiry
 * DateTime and an Edition product type.
 */
#region Using directives

using System;

#endregion Using directives

namespace Infragistics.WebUI.Shared
{
	/// <summary>
	/// Specifies various product licensing information for the DataAccess assemblies.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	internal sealed class UltraLicenseAttribute : UltraLicenseAttributeBase
	{
		internal UltraLicenseAttribute( string componentName )
			: base( componentName ) { }

		/// <summary>
		/// Built once per AppDomain and shared by every instance of the attribute.
		/// </summary>
		private static
			UltraProductInfoBase[] products = new UltraProductInfoBase[] {
														 new BetaProductInfo( "WebControls", new DateTime( 2005, 12, 31 ), ProductType.Edition ),
														 };

		public override UltraProductInfoBase[] LicensedWithProducts
		{
			get
			{
				// Returns the shared array itself, so every caller sees the same single
				// BetaProductInfo.
				return products;
			}
		}
	}
}
