/*
 * Holds accessibility text for the chart's image-map areas: a title string, a long-description URL
 * and alt text. Each value has a ShouldSerialize/Reset pair that the designer finds by name, and
 * the aggregate Reset and ShouldSerialize combine the three pairs. The internal attribute
 * properties turn a non-empty value into an HTML attribute fragment and return an empty string
 * otherwise, so a renderer can append them without checking.
 */
using System;
using System.ComponentModel;
using System.Web.UI;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Desc: Section 508
	/// </summary>
	public class Section508ChartItems : ChartAppearance
	{
		#region Member Variables

		
		/// <summary>
		/// Reset clears this to an empty string instead of restoring this initial default.
		/// Persistence depends on the value being non-empty, not on it differing from the default.
		/// </summary>
		private string _TitleFormatString = DefaultConstants.DefTitleFormatString;

		
		private string _LongDescUrl = DefaultConstants.DefLongDescUrl;

		
		private string _altTextFormatString = DefaultConstants.DefAltFormatString;

		#endregion

		#region Properties
		
		/// <summary>
		/// Gets/sets the value of the title attribute in the image map area. If null or empty string is returned, no attribute is rendered.
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("Web_SR_1044")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string TitleFormatString
		{
			get
			{
				return _TitleFormatString;
			}
			set
			{
				_TitleFormatString = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeTitleFormatString()
		{
			return _TitleFormatString != null && _TitleFormatString.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetTitleFormatString()
		{
			TitleFormatString = "";
		}

		/// <summary>
		/// Gets or sets the absolute or relative URL to the page that contains the
		/// description for the chart image.
		/// </summary>
		[PersistenceMode(PersistenceMode.Attribute)]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[LocalizedDescription("Web_SR_1045")]
		public string LongDescUrl
		{
			get 
			{ 
				return _LongDescUrl; 
			}
			set 
			{ 
				_LongDescUrl = value; 
			}
		}

		/// <summary>
		/// Unlike the title, this value persists whenever it differs from the default, and Reset
		/// restores that default. String != compares contents, not references.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeLongDescUrl()
		{
			return  _LongDescUrl != DefaultConstants.DefLongDescUrl;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetLongDescUrl()
		{
			LongDescUrl = DefaultConstants.DefLongDescUrl;
		}

		/// <summary>
		/// Gets/sets the value of the alt attribute in the image map area.
		/// </summary>
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[LocalizedDescription("Web_SR_1041")]
		public string AltTextFormatString
		{
			get
			{
				return _altTextFormatString;
			}
			set
			{
				_altTextFormatString = value; 
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeAltTextFormatString()
		{
			return AltTextFormatString != DefaultConstants.DefAltFormatString;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetAltTextFormatString()
		{
			AltTextFormatString = DefaultConstants.DefAltFormatString;
		}

		/// <summary>
		/// Puts each of the three values back in its own reset state; they are independent, so the
		/// order has no effect.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reset()
		{
			ResetLongDescUrl();
			ResetTitleFormatString();
			ResetAltTextFormatString();
		}

		/// <summary>
		/// Returns true as soon as any one value needs persisting.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			return ShouldSerializeLongDescUrl() || ShouldSerializeTitleFormatString() || ShouldSerializeAltTextFormatString();
		}

		#endregion

		public override string ToString()
		{
			return "508 attributes";
		}

		#region Internal Methods

		[EditorBrowsable(EditorBrowsableState.Never)]
		internal string TitleAttribute
		{
			get
			{
				if (_TitleFormatString == null || _TitleFormatString.Length <= 0)
					return "";
				return " title=\"" + _TitleFormatString + "\" ";
			}
		}

		/// <summary>
		/// For a URL of chart-desc.htm this gives  longdesc="chart-desc.htm"  with a space on each
		/// side; null or empty gives nothing.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		internal string LongDescAttribute
		{
			get
			{
				if (_LongDescUrl == null || _LongDescUrl.Length <= 0)
					return "";
				return " longdesc=\"" + _LongDescUrl + "\" ";
			}
		}

		/// <summary>
		/// Unlike the title and longdesc fragments this one has no leading space; Bar 1 yields
		/// alt="Bar 1" plus a trailing space.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		internal string AltTextAttribute
		{
			get
			{
				if (AltTextFormatString != null && AltTextFormatString.Length > 0)
					return "alt=\"" + AltTextFormatString + "\" ";
				return "";
			}
		}

		#endregion
	}
}
