/*
 * Holds alt text for the vertical and horizontal cross-hair images. Both strings start null, are
 * persisted only when non-empty, and reset to an empty string, so null and "" act the same. The
 * internal attribute properties turn a set value into an alt fragment with a trailing space, or an
 * empty string when it is unset. The aggregate Reset and ShouldSerialize cover both values.
 */
using System;
using System.ComponentModel;
using System.Web.UI;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Desc: Section 508 attributes of the cross hair images.
	/// </summary>
	public class Section508ChartMisc : ChartAppearance
	{
		#region Member Variables

		/// <summary>
		/// Has no initializer, so it is null until set; every check below treats null like an empty
		/// string.
		/// </summary>
		private string _crossHairVerticalAltFormatString;

		private string _crossHairHorizontalAltFormatString;

		#endregion

		#region Properties

		/// <summary>
		/// Gets/sets the value of the alt attribute of the vertical cross hair image.
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("Web_SR_1046")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string CrossHairVerticalAltFormatString
		{
			get
			{
				return _crossHairVerticalAltFormatString;
			}
			set
			{
				_crossHairVerticalAltFormatString = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeCrossHairVerticalAltFormatString()
		{
			return CrossHairVerticalAltFormatString != null && CrossHairVerticalAltFormatString.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetCrossHairVerticalAltFormatString()
		{
			CrossHairVerticalAltFormatString = "";
		}

		/// <summary>
		/// Gets/sets the value of the alt attribute of the horizontal cross hair image.
		/// </summary>
		[LocalizedDescription("Web_SR_1047")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string CrossHairHorizontalAltFormatString
		{
			get
			{
				return _crossHairHorizontalAltFormatString;
			}
			set
			{
				_crossHairHorizontalAltFormatString = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeCrossHairHorizontalAltFormatString()
		{
			return CrossHairHorizontalAltFormatString != null && CrossHairHorizontalAltFormatString.Length > 0;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetCrossHairHorizontalAltFormatString()
		{
			CrossHairHorizontalAltFormatString = "";
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// A value of Horizontal line gives alt="Horizontal line" followed by one space, with no
		/// leading space.
		/// </summary>
		internal string CrossHairHorizontalAltAttribute
		{
			get
			{
				if (CrossHairHorizontalAltFormatString != null && CrossHairHorizontalAltFormatString.Length > 0)
					return "alt=\"" + CrossHairHorizontalAltFormatString + "\" ";
				return "";
			}
		}

		internal string CrossHairVerticalAltAttribute
		{
			get
			{
				if (CrossHairVerticalAltFormatString != null && CrossHairVerticalAltFormatString.Length > 0)
					return "alt=\"" + CrossHairVerticalAltFormatString + "\" ";
				return "";
			}
		}

		#endregion

		/// <summary>
		/// Clears both strings to empty, after which ShouldSerialize returns false.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reset()
		{
			ResetCrossHairHorizontalAltFormatString();
			ResetCrossHairVerticalAltFormatString();
		}

		/// <summary>
		/// True if either cross-hair string is non-empty.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			return ShouldSerializeCrossHairHorizontalAltFormatString() || ShouldSerializeCrossHairVerticalAltFormatString();
		}
	}
}
