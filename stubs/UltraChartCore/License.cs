// Plain stand-in for the chart engine core (a renderer, not rebuilt): the licence classes that
// the chart control's own files name. UltraLicenseProvider reads what the component's
// UltraLicenseAttribute states and gives a licence only while every product it names is within
// its terms: a beta edition past its end date is refused. There is no key and no setting.
using System;
using System.ComponentModel;

namespace Infragistics.WebUI.Shared
{
	public enum ProductType
	{
		Edition
	}

	public abstract class UltraProductInfoBase
	{
		private string name;
		private ProductType productType;

		protected UltraProductInfoBase(string name, ProductType productType)
		{
			this.name = name;
			this.productType = productType;
		}

		public string Name { get { return this.name; } }

		/// <summary>True while the product may be used on the given day.</summary>
		public abstract bool IsValidOn(DateTime day);
	}

	/// <summary>A beta edition: valid up to and including its end date.</summary>
	public class BetaProductInfo : UltraProductInfoBase
	{
		private DateTime endDate;

		public BetaProductInfo(string name, DateTime endDate, ProductType productType)
			: base(name, productType)
		{
			this.endDate = endDate;
		}

		public DateTime EndDate { get { return this.endDate; } }

		public override bool IsValidOn(DateTime day)
		{
			return day.Date <= this.endDate.Date;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public abstract class UltraLicenseAttributeBase : Attribute
	{
		private string componentName;

		protected UltraLicenseAttributeBase(string componentName)
		{
			this.componentName = componentName;
		}

		public string ComponentName { get { return this.componentName; } }

		public abstract UltraProductInfoBase[] LicensedWithProducts { get; }
	}

	/// <summary>The licence given to a component whose products are all within their terms.</summary>
	public class UltraLicense : License
	{
		private Type type;
		private string componentName;

		public UltraLicense(Type type, string componentName)
		{
			this.type = type;
			this.componentName = componentName;
		}

		/// <summary>The licensed component's name; this licence carries no key.</summary>
		public override string LicenseKey { get { return this.componentName; } }

		public override void Dispose()
		{
		}
	}

	public interface IUltraLicensedComponent
	{
		UltraLicense License { get; }
	}

	/// <summary>
	/// Checks the UltraLicenseAttribute of the component's type: it gives an UltraLicense when
	/// every product the attribute names is valid today, and refuses otherwise.
	/// </summary>
	public class UltraLicenseProvider : LicenseProvider
	{
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			object[] attrs = type.GetCustomAttributes(typeof(UltraLicenseAttributeBase), true);
			if (attrs.Length == 0)
				return Refuse(type, instance, allowExceptions, "it carries no licence attribute");

			UltraLicenseAttributeBase attr = (UltraLicenseAttributeBase)attrs[0];
			UltraProductInfoBase[] products = attr.LicensedWithProducts;
			if (products == null || products.Length == 0)
				return Refuse(type, instance, allowExceptions, "its licence attribute names no product");

			DateTime today = DateTime.Now;
			foreach (UltraProductInfoBase product in products)
			{
				if (!product.IsValidOn(today))
				{
					string why = product is BetaProductInfo
						? "the beta edition '" + product.Name + "' ended on " + ((BetaProductInfo)product).EndDate.ToString("yyyy-MM-dd")
						: "the product '" + product.Name + "' is not valid today";
					return Refuse(type, instance, allowExceptions, why);
				}
			}
			return new UltraLicense(type, attr.ComponentName);
		}

		private static License Refuse(Type type, object instance, bool allowExceptions, string why)
		{
			if (allowExceptions)
				throw new LicenseException(type, instance, "No valid licence for " + type.FullName + ": " + why + ".");
			return null;
		}
	}
}
