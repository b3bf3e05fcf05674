/*
 * Loads localized strings and bitmaps from one embedded resource set through a single, lazily
 * created ResourceManager. Every GetString overload ends in the version that takes a culture and
 * arguments, which formats the text only when arguments are given. The two attribute classes pass
 * designer category and description keys through GetString, so the text shown comes from the
 * resources.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Infragistics.UltraChart.Resources
{
	/// <summary>
	/// Loads localized strings and bitmaps from the chart resources.
	/// </summary>
	internal sealed class SR
	{
		private static SR loader;
		private ResourceManager resources;

		private SR()
		{
			resources = new ResourceManager("Infragistics.WebUI.UltraWebChart.ChartCore.Strings", GetType().Assembly);
		}

		/// <summary>
		/// Double-checked locking: the outer test skips the lock once the loader exists, and the
		/// inner test stops two threads that both saw null from each creating a loader.
		/// </summary>
		private static SR GetLoader()
		{
			if (loader == null)
			{
				lock (typeof(SR))
				{
					if (loader == null)
					{
						loader = new SR();
					}
				}
			}
			return loader;
		}

		public static string GetString(string name)
		{
			return GetString((CultureInfo)null, name);
		}

		public static string GetString(string name, params object[] args)
		{
			return GetString((CultureInfo)null, name, args);
		}

		public static string GetString(CultureInfo culture, string name)
		{
			return GetString(culture, name, (object[])null);
		}

		/// <summary>
		/// A null culture makes ResourceManager use the current UI culture. With no arguments the
		/// text is returned as stored, so braces in it are not read as placeholders; with
		/// arguments, {0} is replaced by args[0].
		/// </summary>
		public static string GetString(CultureInfo culture, string name, params object[] args)
		{
			SR sr = GetLoader();
			if (sr == null)
				return null;

			string value = sr.resources.GetString(name, culture);
			if (args != null && args.Length > 0)
			{
				value = string.Format(value, args);
			}
			return value;
		}

		public static Bitmap GetBitmap(string name)
		{
			SR sr = GetLoader();
			if (sr == null)
				return null;

			return (Bitmap)sr.resources.GetObject(name);
		}
	}

	/// <summary>
	/// Category attribute whose text is read from the resources.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	internal sealed class LocalizedCategoryAttribute : CategoryAttribute
	{
		public LocalizedCategoryAttribute(string category) : base(category)
		{
		}

		/// <summary>
		/// CategoryAttribute calls this once, on the first read of Category, with the key passed to
		/// the constructor.
		/// </summary>
		protected override string GetLocalizedString(string value)
		{
			return SR.GetString(value);
		}
	}

	/// <summary>
	/// Description attribute whose text is read from the resources.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		/// <summary>
		/// Makes the lookup run once: the first read replaces the stored key with the resource
		/// text, and later reads return that text.
		/// </summary>
		private bool loaded;

		public LocalizedDescriptionAttribute(string description) : base(description)
		{
		}

		public override string Description
		{
			get
			{
				if (!loaded)
				{
					loaded = true;
					DescriptionValue = SR.GetString(base.Description);
				}
				return base.Description;
			}
		}
	}
}
