using System;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.Xml.Serialization;
using System.ComponentModel.Design.Serialization;
using System.Resources;
using System.Windows.Forms.Design;
using System.Collections;
using System.Web.UI;
using Infragistics.UltraChart.Shared.Styles;
namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Provides the ability to specify the title label text.
	/// </summary>
	[Serializable]
	public class TitleAppearance : ChartAppearance

	{
		#region Field variables

		private string					text;                           // Label text
		private bool					visible;                        // visible or not in titles collection?
		
		/// <summary>
		/// Starts at -1 and is only replaced by SetupDefaults for the four known locations, so an
		/// instance made with the default constructor or an unlisted location keeps -1 as its
		/// extent.
		/// </summary>
		private int						widthOrHeight = -1;		// Width or Height of the line
		/// <summary>
		/// Built from the shared default margins and handed to MarginsAppearance in both
		/// constructors before SetupDefaults runs.
		/// </summary>
		private Margins					margins = new Margins(DefaultConstants.D_TitleMargins);
		private LabelStyle				label;							// There is a label object provided for each titles item
		/// <summary>
		/// Can change through SetTitleLocation or Location, while titlePanelDefault keeps the
		/// location given at construction.
		/// </summary>
		private TitleLocation			titlePanel;						// Stores the location of the title panel
		/// <summary>
		/// Baseline for the Font and HorizontalAlign defaults and for ShouldSerializeLocation, so
		/// those defaults do not move when the location is reassigned.
		/// </summary>
		private TitleLocation			titlePanelDefault;				// Stores the default location

		private MarginsAppearance		marginsAppearance;
		/// <summary>
		/// Kept apart from label.Orientation, which SetupDefaults and SetTitleLocation set; the
		/// Orientation property reads and writes only this field.
		/// </summary>
		private TextOrientation			textOrientation;
		
		#endregion Field variables

		#region Constructor

		/// <summary>
		/// Default constructor for the axes title label style object.
		/// </summary>
		public TitleAppearance()
		{
			// add margins attributes
			marginsAppearance = new MarginsAppearance(this, "Margins", margins);

			// The parameterless constructor leaves titlePanel at the enum's default value, so
			// SetupDefaults picks the case for that value, or none when it matches no case.
			SetupDefaults();
		}

		/// <summary>
		/// Constructor for creating the component.
		/// </summary>
		/// <param name="component">The associated parent component.</param>
		/// <param name="location">The location this appearance instance represents.</param>
		/// <param name="orientation">The orientation.</param>
		public TitleAppearance(IChartComponent component, TitleLocation location, TextOrientation orientation) : base(component)
		{
			// initialize field variables
			this.titlePanel = location;
			// Recorded once here; Location, ResetLocation and SetTitleLocation never change it, so
			// location-based defaults stay tied to the constructor argument.
			this.titlePanelDefault = location;
			// Stored as given; the label orientation is set separately from the per-location
			// defaults in SetupDefaults.
			this.textOrientation = orientation;

			// add margins attributes
			marginsAppearance = new MarginsAppearance(this, "Margins", margins);

			// Must follow the titlePanel assignment, because the defaults chosen depend on the
			// location.
			SetupDefaults();
		}

		/// <summary>
		/// Replaces the label with a new LabelStyle, so any earlier label settings are lost; only
		/// the font color is set for every location.
		/// </summary>
		private void SetupDefaults()
		{
			// instantiate label (text appearance) object
			label = new LabelStyle();

			// configure default label text attributes first
			label.FontColor = DefaultConstants.D_TitleFontColor;

			// An unlisted location leaves the label font unset, the text null, the extent at -1
			// and the title hidden.
			switch (titlePanel)
			{
				// Keeps an unlisted location from matching any of the per-location defaults below.
				default:
					break;
				case TitleLocation.Top:
					// Each title gets its own clone, so a change to one title's font never touches
					// the shared default font object.
					label.Font = (Font)DefaultConstants.D_TitleFont.Clone();
					this.text = "";
					this.widthOrHeight = DefaultConstants.D_TopTitleHeight;
					this.visible = DefaultConstants.D_TopTitleVisible;
					this.label.Orientation = DefaultConstants.D_TopTitleOrientation;
					break;
				case TitleLocation.Left:
					label.Font = (Font)DefaultConstants.D_TitleFont.Clone();
					this.text = "";
					this.widthOrHeight = DefaultConstants.D_LeftTitleWidth;
					this.visible = DefaultConstants.D_LeftTitleVisible;
					this.label.Orientation = DefaultConstants.D_LeftTitleOrientation;
					break;
				case TitleLocation.Right:
					label.Font = (Font)DefaultConstants.D_TitleFont.Clone();
					this.text = "";
					this.widthOrHeight = DefaultConstants.D_RightTitleWidth;
					this.visible = DefaultConstants.D_RightTitleVisible;
					this.label.Orientation = DefaultConstants.D_RightTitleOrientation;
					break;
				case TitleLocation.Bottom:
					// The bottom title alone takes the footer font and, below, a Far horizontal
					// alignment; the Font and HorizontalAlign serialize and reset methods mirror
					// this.
					label.Font = (Font)DefaultConstants.D_TitleFontFooter.Clone();
					this.text = "";
					this.widthOrHeight = DefaultConstants.D_BottomTitleHeight;
					this.visible = DefaultConstants.D_BottomTitleVisible;
					this.label.Orientation = DefaultConstants.D_BottomTitleOrientation;
					this.label.HorizontalAlign = StringAlignment.Far;
					break;
			}
		}

		#endregion Constructor
		#region Properties and Methods

		/// <summary>
		/// Sets the location of the title and, for left and right titles, the matching label orientation.
		/// </summary>
		/// <param name="location">The new location of the title.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetTitleLocation(TitleLocation location)
		{
			// Only the location and label orientation change here; extent, visibility and font
			// keep their current values.
			titlePanel = location;

			// Top and Bottom leave the label orientation as it was.
			if (location == TitleLocation.Right)
			{
				label.Orientation = DefaultConstants.D_RightTitleOrientation;
				return;
			}

			if (location == TitleLocation.Left)
				label.Orientation = DefaultConstants.D_LeftTitleOrientation;
		}

		/// <summary>
		/// Indicates the extent in pixels of the title.
		/// </summary>
		/// <remarks>
		/// <para class="body">The units of this setting will be either in pixels of height or width, depending on the <see cref="TitleLocation">location,</see> of the instance of the <see cref="TitleAppearance"/> class to which this object belongs.</para>
		/// <para class="note"><b>Note:</b> See the <see cref="TitleLocation"/> for the specified location of an instance of a <see cref="TitleAppearance"/>.</para>
		/// </remarks>
		[LocalizedDescription("SR_133")]
		[NotifyParentProperty(true)]
		public int Extent
		{
			get
			{
				return widthOrHeight;
			}

			set
			{
				// Values outside 0 to D_TitleExtentMax go to ValidatePropertyInt and never reach
				// the field.
				ValidatePropertyInt("Extent", value, 0, DefaultConstants.D_TitleExtentMax);

				this.widthOrHeight = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(true, true);
			}
		}

		/// <summary>
		/// If true, the value of Extent will be serialized.
		/// </summary>
		/// <returns>True if the value of Extent will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If this value is not reset, the value will be serialized depending on the <see cref="TitleLocation"/> of the instance of the <see cref="TitleAppearance"/>.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeExtent()
		{
			// compare against default (based on location)
			int compare = 0;
			// Compares against the current location rather than titlePanelDefault, so after a
			// location change the new location's default is used; an unlisted location compares
			// against 0.
			switch (this.titlePanel)
			{
				case TitleLocation.Top:
					compare = DefaultConstants.D_TopTitleHeight;
					break;
				case TitleLocation.Left:
					compare = DefaultConstants.D_LeftTitleWidth;
					break;
				case TitleLocation.Right:
					compare = DefaultConstants.D_RightTitleWidth;
					break;
				case TitleLocation.Bottom:
					compare = DefaultConstants.D_BottomTitleHeight;
					break;
			}

			return (this.Extent != compare);
		}

		/// <summary>
		/// Resets the value of Extent to the default value.
		/// </summary>
		/// <remarks>
		/// <para class="body">The actual change in value depends on the <see cref="TitleLocation">location</see> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetExtent()
		{
			// Repeats the same per-location lookup as ShouldSerializeExtent; the two must stay in
			// step or a reset value could still be serialized.
			int compare = 0;
			switch (this.titlePanel)
			{
				case TitleLocation.Top:
					compare = DefaultConstants.D_TopTitleHeight;
					break;
				case TitleLocation.Left:
					compare = DefaultConstants.D_LeftTitleWidth;
					break;
				case TitleLocation.Right:
					compare = DefaultConstants.D_RightTitleWidth;
					break;
				case TitleLocation.Bottom:
					compare = DefaultConstants.D_BottomTitleHeight;
					break;
			}
			// Goes through the Extent setter, so the value is range-checked and parents are
			// notified.
			this.Extent = compare;
		}

		/// <summary>
		///	Indicates whether the title is visible.
		/// </summary>
		/// <remarks>
		/// <para class="body">Setting this property to true or false will display or hide the title appearance as specified by the <see cref="TitleLocation"/> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// <para class="note"><b>Note</b> See the <see cref="TitleLocation"/> for possible defaults for certain title locations.</para>
		/// </remarks>
		[LocalizedDescription("SR_134")]
		[NotifyParentProperty(true)]
		public bool Visible
		{
			get
			{
				return visible;

			}

			set
			{
				this.visible = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(true, true);
			}
		}

		/// <summary>
		/// If true, the value of Visible will be serialized.
		/// </summary>
		/// <returns>True if the value of Visible will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If this value is not reset, the value will be serialized depending on the <see cref="TitleLocation"/> of the instance of the <see cref="TitleAppearance"/>.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeVisible()
		{
			// For an unlisted location the default taken is false, so only a visible title is
			// serialized.
			bool compare = false;
			switch (this.titlePanel)
			{
				case TitleLocation.Top:
					compare = DefaultConstants.D_TopTitleVisible;
					break;
				case TitleLocation.Left:
					compare = DefaultConstants.D_LeftTitleVisible;
					break;
				case TitleLocation.Right:
					compare = DefaultConstants.D_RightTitleVisible;
					break;
				case TitleLocation.Bottom:
					compare = DefaultConstants.D_BottomTitleVisible;
					break;
			}
			return (this.Visible != compare);
		}

		/// <summary>
		/// Resets the value of Visible to the default value.
		/// </summary>
		/// <remarks>
		/// <para class="body">The actual change in value depends on the <see cref="TitleLocation">location</see> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetVisible()
		{
			bool compare = false;
			switch (this.titlePanel)
			{
				case TitleLocation.Top:
					compare = DefaultConstants.D_TopTitleVisible;
					break;
				case TitleLocation.Left:
					compare = DefaultConstants.D_LeftTitleVisible;
					break;
				case TitleLocation.Right:
					compare = DefaultConstants.D_RightTitleVisible;
					break;
				case TitleLocation.Bottom:
					compare = DefaultConstants.D_BottomTitleVisible;
					break;
			}
			// Goes through the Visible setter so parents are refreshed.
			this.Visible = compare;
		}

		/// <summary>
		/// Specifies the label text of the title.
		/// </summary>
		/// <remarks>
		/// <para class="body">Set this value to the intended label of the title.</para>
		/// </remarks>
		[LocalizedDescription("SR_135")]
		[NotifyParentProperty(true)]
		public string Text
		{
			get
			{
				return text;
			}

			set
			{
				// Null is stored as given; ShouldSerializeText then reports it as differing from
				// the empty default.
				text = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the value of Text will be serialized.
		/// </summary>
		/// <returns>True if the value of Text will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeText()
		{
			// compare against default
			string compare = "";
			// String inequality here is by value, so any non-empty text is serialized.
			return (this.Text != compare);
		}

		/// <summary>
		/// Resets the value of Text to the default, empty string.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetText()
		{
			string compare = "";
			this.Text = compare;
		}

		/// <summary>
		/// Accesses the <see cref="MarginsAppearance"/> instance for this object.
		/// Defines the <see cref="Margins">margins</see> for the title.
		/// </summary>
		[LocalizedDescription("SR_136")]
		[NotifyParentProperty(true)]
		[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public MarginsAppearance Margins
		{
			get
			{
				return marginsAppearance;
			}
			set
			{
				// Reattaches the new instance to this title under the "Margins" property name;
				// assigning null throws at the SetParentAppearance call after the field is already
				// replaced.
				marginsAppearance = value;
				marginsAppearance.SetParentAppearance(this);
				marginsAppearance.SetParentProperty("Margins");

				// notify parent(s) to provide specified refresh
				UpdateAll(true, true);
			}
		}

		/// <summary>
		/// The font to be used in the title.
		/// </summary>
		/// <remarks>
		/// <para class="body">The <see cref="TitleLocation.Bottom">footnote</see> uses a separate default font from the other <see cref="TitleLocation">title locations</see>.</para>
		/// </remarks>
		[LocalizedDescription("SR_137")]
		[NotifyParentProperty(true)]
		public Font Font
		{
			get
			{
				return label.Font;
			}
			set
			{
				// The font object is stored as given, not cloned; the reset path therefore stores
				// the shared default instance itself.
				label.Font = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="Font"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>Font</b> value will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If the <see cref="Font"/> value is not reset, the value will depend on the <see cref="TitleLocation">title location</see> of an instance of the <see cref="TitleAppearance"/> class.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeFont()
		{
			// compare against default (based on location)
			if (titlePanelDefault == TitleLocation.Bottom)
				return Font.Equals(DefaultConstants.D_TitleFontFooter) == false;
			else
				return Font.Equals(DefaultConstants.D_TitleFont) == false;
		}

		/// <summary>
		/// Resets the value of the <see cref="Font"/> to the default value.
		/// </summary>
		/// <remarks>
		/// <para class="body">The actual change in value depends on the <see cref="TitleLocation">location</see> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// <para class="note">See the <see cref="Font"/> property for actual defaults.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetFont()
		{
			// reset to default (based on location)
			if (titlePanelDefault == TitleLocation.Bottom)
				this.Font = DefaultConstants.D_TitleFontFooter;
			else
				this.Font = DefaultConstants.D_TitleFont;
		}

		/// <summary>
		/// The <see cref="System.Drawing.Color">Color</see> of the label text.
		/// </summary>
		[LocalizedDescription("SR_138")]
		[NotifyParentProperty(true)]
		public Color FontColor
		{
			get
			{
				return label.FontColor;
			}
			set
			{
				label.FontColor = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="FontColor"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>FontColor</b> value will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If the <see cref="FontColor"/> value is not reset, the value will be the default value.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeFontColor()
		{
			// compare against default
			return FontColor != DefaultConstants.D_TitleFontColor;
		}

		/// <summary>
		/// Resets the value of the <see cref="FontColor"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetFontColor()
		{
			// Goes through the FontColor setter so parents are refreshed.
			this.FontColor = DefaultConstants.D_TitleFontColor;
		}

		/// <summary>
		/// Indicates whether the text will wrap.
		/// </summary>
		/// <remarks>
		/// <para class="body">Setting this value to <b>true</b> wraps the text.</para>
		/// </remarks>
		[LocalizedDescription("SR_139")]
		[NotifyParentProperty(true)]
		public bool WrapText
		{
			get
			{
				return label.WrapText;
			}

			set
			{
				label.WrapText = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="WrapText"/> value will be serialized.
		/// </summary>
		/// <returns>True if the <b>WrapText</b> value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeWrapText()
		{
			// compare against default
			return (this.WrapText != DefaultConstants.D_TextWrapText);
		}

		/// <summary>
		/// Resets the value of the <see cref="WrapText"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetWrapText()
		{
			this.WrapText = DefaultConstants.D_TextWrapText;
		}

		/// <summary>
		/// Defines the horizontal alignment of the text within the title.
		/// </summary>
		[LocalizedDescription("SR_140")]
		[NotifyParentProperty(true)]
		public StringAlignment HorizontalAlign
		{
			get
			{
				return label.HorizontalAlign;
			}

			set
			{
				label.HorizontalAlign = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="HorizontalAlign"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>HorizontalAlign</b> value will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If the value of <b>HorizontalAlign</b> is not reset, the value to be serialized depends on the <see cref="TitleLocation">location</see> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeHorizontalAlign()
		{
			// compare against default (based on location)
			if (titlePanelDefault == TitleLocation.Bottom)
				return HorizontalAlign != StringAlignment.Far;

			// Covers every location other than the bottom, which defaults to Far to match
			// SetupDefaults.
			return HorizontalAlign != DefaultConstants.D_TextHorizontalAlign;
		}

		/// <summary>
		/// Resets the value of the <see cref="HorizontalAlign"/> to the default value.
		/// </summary>
		/// <remarks>
		/// <para class="body">The actual change in value depends on the <see cref="TitleLocation">location</see> of the instance of the <see cref="TitleAppearance"/> class.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetHorizontalAlign()
		{
			// reset to default (based on location)
			if (titlePanelDefault == TitleLocation.Bottom)
				this.HorizontalAlign = StringAlignment.Far;
			else
				this.HorizontalAlign = DefaultConstants.D_TextHorizontalAlign;
		}

		/// <summary>
		/// Defines the vertical alignment of the text within the title.
		/// </summary>
		/// <remarks>
		/// <para class="note">See <see cref="Margins"/> for the space the text must fit within.</para>
		/// </remarks>
		[LocalizedDescription("SR_141")]
		[NotifyParentProperty(true)]
		public StringAlignment VerticalAlign
		{
			get
			{
				return label.VerticalAlign;
			}

			set
			{
				label.VerticalAlign = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="VerticalAlign"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>VerticalAlign</b> value will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If the <see cref="VerticalAlign"/> value is not reset, the value will be the default value.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeVerticalAlign()
		{
			// compare against default
			return (this.VerticalAlign != DefaultConstants.D_TextVerticalAlign);
		}

		/// <summary>
		/// Resets the value of the <see cref="VerticalAlign"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetVerticalAlign()
		{
			this.VerticalAlign = DefaultConstants.D_TextVerticalAlign;
		}

		/// <summary>
		/// Indicates whether to size the font automatically.
		/// </summary>
		/// <remarks>
		/// <para class="body">If set to <b>true</b>, the text height and text width are based on the available space for the text.</para>
		/// 
		/// <para class="note"><b>Note:</b> See the <see cref="Margins"/> for the space available to the text.</para>
		/// </remarks>
		[LocalizedDescription("SR_144")]
		[NotifyParentProperty(true)]
		public bool FontSizeBestFit
		{
			get
			{
				return label.FontSizeBestFit;
			}

			set
			{
				label.FontSizeBestFit = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="FontSizeBestFit"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>FontSizeBestFit</b> value will be serialized, false otherwise.</returns>
		/// <remarks>
		/// <para class="body">If the <see cref="FontSizeBestFit"/> value is not reset, the value will be the default value.</para>
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeFontSizeBestFit()
		{
			// compare against default
			return (this.FontSizeBestFit != DefaultConstants.D_TextFontSizeBestFit);
		}

		/// <summary>
		/// Resets the value of the <see cref="FontSizeBestFit"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetFontSizeBestFit()
		{
			this.FontSizeBestFit = DefaultConstants.D_TextFontSizeBestFit;
		}

		/// <summary>
		/// Returns the <see cref="TextOrientation"/> of the title's label.
		/// </summary>
		/// <returns>Returns the <see cref="TextOrientation">TextOrientation enumeration value</see> of the label.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public TextOrientation GetTextOrientation()
		{
			// Reads the label orientation, which is separate from the Orientation property's
			// field.
			return this.label.Orientation;
		}

		/// <summary>
		/// Returns the text value of this object instance.
		/// </summary>
		/// <returns>Returns <see cref="Text"/> value or a localized placeholder if <see cref="Visible"/> is set to <b>false</b>.</returns>
		public override string ToString()
		{
			// A hidden title shows the localized placeholder instead of its text.
			if (!visible)
				return SR.GetString("SR_18");
			
			return text;
		}

		// Properties deprecated because there is nothing they affect.

		/// <summary>
		/// Accesses the location, <see cref="TitleLocation"/> value, of the TitleAppearance. Deprecated since it does not impact the position of the title.
		/// </summary>
		/// <remarks>
		/// <para class="body">This value is not used and does not affect the positioning of the title.</para>
		/// </remarks>
		[LocalizedDescription("SR_145")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[NotifyParentProperty(true)]
		public TitleLocation Location
		{
			get
			{
				return titlePanel;
			}

			set
			{
				// Changes only the stored location, without the label orientation update of
				// SetTitleLocation and without a parent refresh.
				titlePanel = value;
			}
		}

		/// <summary>
		/// If true, the value of Location will be serialized.
		/// </summary>
		/// <returns>True if the value of Location will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLocation()
		{
			// compare against default
			return titlePanel != titlePanelDefault;
		}

		/// <summary>
		/// Resets the value of Location to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetLocation()
		{
			// Sets the field directly, so no parent refresh happens.
			titlePanel = titlePanelDefault;
		}
		#endregion Properties and Methods
		#region Methods
		/// <summary>
		/// Returns true if any of the property values will be serialized.
		/// </summary>
		/// <returns>True if any property value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			// Short-circuits on the first true result.
			return	ShouldSerializeExtent() ||
					ShouldSerializeFont() ||
					ShouldSerializeFontColor() ||
					ShouldSerializeFontSizeBestFit() ||
					ShouldSerializeHorizontalAlign() ||
					ShouldSerializeLocation() ||
					ShouldSerializeText() ||
					ShouldSerializeVerticalAlign() ||
					ShouldSerializeVisible() ||
					ShouldSerializeWrapText() ||
					ShouldSerializeOrientation();

					
		}

		/// <summary>
		/// Clears all property values to to their defaults.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reset()
		{
			// Extent runs first while the location may still differ from the default, since
			// Location is not reset here; Visible, Location and Orientation are left untouched.
			ResetExtent();
			ResetFont();
			ResetFontColor();
			ResetFontSizeBestFit();
			ResetHorizontalAlign();
			ResetText();
			ResetVerticalAlign();
			ResetWrapText();
		}

		/// <summary>
		/// Accesses the text orientation of the title.
		/// </summary>
		[LocalizedDescription("SR_30")]
		[NotifyParentProperty(true)]
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public TextOrientation Orientation
		{
			get { return textOrientation; }
			set 
			{
				textOrientation = value;
				// Passes true as the first argument, as Extent does.
				UpdateAll(true, true);
			}
		}

		/// <summary>
		/// If true, the value of Orientation will be serialized.
		/// </summary>
		/// <returns>True if the value of Orientation will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeOrientation()
		{
			// compare against default  
			if (this.Location == TitleLocation.Left)
			{
				// Compares against fixed orientations per current Location rather than the
				// constructor argument.
				return textOrientation != TextOrientation.VerticalLeftFacing;
			}
			else if (this.Location == TitleLocation.Right)
			{
				return textOrientation != TextOrientation.VerticalRightFacing;
			}
			else if (this.Location == TitleLocation.Top ||
				     this.Location == TitleLocation.Bottom)
			{
				return textOrientation != TextOrientation.Horizontal;
			}
			// An unlisted location never serializes the orientation.
			return false;
	
		}


		/// <summary>
		/// Resets the value of Orientation to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetOrientation()
		{
			
		}
		#endregion Methods
	}

	/// <summary>
	/// A collection class to allow creation of more than one titles object within the axis.
	/// </summary>
	public class TitleAppearanceCollection : System.Collections.CollectionBase
	{
		/// <summary>
		/// When null, added and replaced items keep whatever component they already had.
		/// </summary>
		private IChartComponent component = null;
		/// <summary>
		/// The default constructor for the class.
		/// </summary>
		public TitleAppearanceCollection() : base()
		{
		}

		/// <summary>
		/// Overloaded constructor to specify the parent component.
		/// </summary>
		public TitleAppearanceCollection(IChartComponent component) : base()
		{
			this.component = component;
		}

		/// <summary>
		/// Adds additional titles objects to the axis as part of a title collection.
		/// </summary>
		/// <param name="mvAvgApp">The title appearance to add.</param>
		public TitleAppearance Add(TitleAppearance mvAvgApp)
		{
			// Ties a new item to the collection's component before storing it.
			if (this.component != null)
				mvAvgApp.SetComponent(this.component);

			// Goes through InnerList, so CollectionBase's OnInsert hooks are bypassed; null and
			// duplicates are accepted.
			InnerList.Add(mvAvgApp);

			return mvAvgApp;
		}

		/// <summary>
		/// Removes the specified item from the collection.
		/// </summary>
		/// <param name="ob">The item to remove.</param>
		public void Remove(object ob)
		{
			// Removing an item not in the list does nothing.
			InnerList.Remove(ob);
		}

		/// <summary>
		/// Returns the length of the collection.
		/// </summary>
		public int Length
		{
			get
			{
				// Same value as Count.
				return base.Count;
			}
		}

		/// <summary>
		/// Clears all entries from the collection.
		/// </summary>
		public void Clear()
		{
			// Hides CollectionBase.Clear and uses InnerList, so the OnClear hooks are bypassed.
			InnerList.Clear();
		}

		/// <summary>
		/// Indexer for the titles collection class.
		/// </summary>
		public TitleAppearance this [int index]
		{
			get 
			{
				// An index out of range returns null instead of throwing.
				if (index >= this.Count || index < 0)
					return null;

				return (TitleAppearance)(List[index]); 
			}
			set
			{	
				// An index out of range is ignored silently instead of throwing, so this setter
				// cannot append.
				if (index < this.Count && index >= 0)
				{
					List[index] = value;

					// Reads the item back and casts it, so a null value throws here after it is
					// already stored.
					if (this.component != null)
						((TitleAppearance)List[index]).SetComponent(this.component);
				}
					
			}
		}	
	}
}
