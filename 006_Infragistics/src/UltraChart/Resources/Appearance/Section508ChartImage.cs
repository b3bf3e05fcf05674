/*
 * Holds Section 508 accessibility settings for a chart image (an alt text, a description page URL
 * and an alt text for scroll images) and turns them into HTML attribute and link fragments. Each
 * property has a ShouldSerialize/Reset pair, where a string counts as set only when it is non-null
 * and non-empty. Reset and ShouldSerialize hide the base versions and chain to them. The internal
 * properties build markup from the raw values and return an empty string when a value is unset.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.ComponentModel.Design;


namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Desc: Section 508
	/// </summary>
	public class Section508ChartImage : Section508ChartItems
	{
		/// <summary>
		/// Starts from a default constant rather than empty, so a new object may already report
		/// this property as serializable if that constant is non-empty.
		/// </summary>
		private string _AltFormatString = DefaultConstants.DefAltFormatString;

		private string _DescriptionLinkUrl = DefaultConstants.DefDescriptionLinkUrl;

		/// <summary>
		/// Gets/sets the value of the alt attribute in the image tag.
		/// </summary>
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[LocalizedDescription("Web_SR_1041")]
		public string AltFormatString
		{
			get
			{
				return _AltFormatString;
			}
			set
			{
				_AltFormatString = value; 
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeAltFormatString()
		{
			return _AltFormatString != null && _AltFormatString.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetAltFormatString()
		{
			// Resets to "" rather than the default constant, so after a reset the property is no
			// longer serialized.
			AltFormatString = "";
		}


		/// <summary>
		/// Gets or sets the absolute or relative URL to the page that contains the
		/// description for the chart image.
		/// </summary>
		[PersistenceMode(PersistenceMode.Attribute)]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[LocalizedDescription("Web_SR_1042")]
		public string DescriptionLinkUrl
		{
			get
			{
				return _DescriptionLinkUrl;
			}
			set
			{
				_DescriptionLinkUrl = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeDescriptionLinkUrl()
		{
			return _DescriptionLinkUrl != null && _DescriptionLinkUrl.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetDescriptionLinkUrl()
		{
			DescriptionLinkUrl = "";
		}


		[EditorBrowsable(EditorBrowsableState.Never)]
		public new void Reset()
		{
			// Base state is reset first, then each property of this class; these touch separate
			// fields, so their order among themselves does not matter.
			base.Reset();
			ResetDescriptionLinkUrl();
			ResetAltFormatString();
			ResetScrollImageAltFormatString();
		}

		/// <summary>
		/// Declared with new, so a caller holding a base-typed reference gets only the base check.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new bool ShouldSerialize()
		{
			// ShouldSerializeLongDescUrl is already covered by base.ShouldSerialize.
			// AltFormatString is tested here as well, so changing only that property makes
			// this object serializable.
			return base.ShouldSerialize() || 
				ShouldSerializeLongDescUrl() || 
				ShouldSerializeAltFormatString() || 
				ShouldSerializeDescriptionLinkUrl() || 
				ShouldSerializeScrollImageAltFormatString();
		}
		/// <summary>
		/// Fixed label that does not reflect any property values.
		/// </summary>
		public override string ToString()
		{
			return "508 attributes";
		}

		/// <summary>
		/// Has no initializer, so it stays null and is not serialized until assigned.
		/// </summary>
		private string _scrollImageAltFormatString;
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[LocalizedDescription("Web_SR_1043")]
		public string ScrollImageAltFormatString
		{
			get
			{
				return _scrollImageAltFormatString;
			}
			set
			{
				_scrollImageAltFormatString = value; 
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeScrollImageAltFormatString()
		{
			return ScrollImageAltFormatString != null && ScrollImageAltFormatString.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetScrollImageAltFormatString()
		{
			ScrollImageAltFormatString = "";
		}

		internal string ScrollImageAltAttribute
		{
			get
			{
				// For example, "Scroll up" yields alt="Scroll up" followed by one space, with no
				// leading space, unlike AltAttribute.
				if (ScrollImageAltFormatString != null && ScrollImageAltFormatString.Length > 0)
					return "alt=\"" + ScrollImageAltFormatString + "\" ";
				return "";
			}
		}

		#region Internal Methods

		[EditorBrowsable(EditorBrowsableState.Never)]
		internal string AltAttribute
		{
			get
			{
				if (_AltFormatString == null || _AltFormatString.Length <= 0)
					return "";
				// For example, "Sales" yields alt="Sales" with a space on each side, so it can be
				// spliced directly into an img tag.
				return " alt=\"" + _AltFormatString + "\" ";
			}
		}


		[EditorBrowsable(EditorBrowsableState.Never)]
		internal string DescriptionLinkTag
		{
			get
			{
				if (_DescriptionLinkUrl == null || _DescriptionLinkUrl.Length <= 0)
					return "";
				// Emits an anchor whose visible text is the single letter d, pointing at the
				// description page.
				return " <a href=\"" + _DescriptionLinkUrl + "\">d</a> ";
			}
		}

		#endregion
	}
}
