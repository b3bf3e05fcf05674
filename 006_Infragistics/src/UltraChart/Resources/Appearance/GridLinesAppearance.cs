using System;
using System.Drawing.Design;
using System.Drawing;
using System.ComponentModel;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Shared.Styles;


using Infragistics.UltraChart.Resources.Appearance;


namespace Infragistics.UltraChart.Resources.Appearance
{

	/// <summary>
	/// Object encapsulating the Gridline appearances for an axis
	/// </summary>
	public class GridlinesAppearance : AppearanceHelper, System.ICloneable
	{
		/// <summary>
		/// Selects which set of axis defaults applies. Major and minor gridlines share one class
		/// but have separate visible, color and style defaults.
		/// </summary>
		internal enum GridlinesType
		{
			/// <summary>
			/// the major Gridlines
			/// </summary>
			Major = 0,

			/// <summary>
			/// The minor Gridlines
			/// </summary>
			Minor = 1,
		}

		#region Members
		/// <summary>
		/// Fixed at construction and copied by Clone. Every ShouldSerialize and Reset method
		/// branches on it.
		/// </summary>
		private GridlinesType gridType;
		private bool visible;
		/// <summary>
		/// Thickness has one default for both major and minor gridlines, unlike the other
		/// properties.
		/// </summary>
		private int thickness = DefaultConstants.D_LineLineThickness;
		private System.Drawing.Color color;
		private byte alpha;
		LineDrawStyle lineStyle;
		#endregion

		#region Constructor

		/// <summary>
		/// This constructor leaves gridType at Major, the enum's zero value. Visible, color, alpha
		/// and style keep the field defaults of false, an empty Color, 0 and the enum's zero value,
		/// not the major defaults.
		/// </summary>
		public GridlinesAppearance()
		{
		}

		internal GridlinesAppearance(ChartAppearance parent, string property, GridlinesType gridType):base(parent, property)
		{
			this.gridType = gridType;
			if (gridType == GridlinesType.Major)
			{
				this.visible = DefaultConstants.D_AxisMajorGridLineVisible;
				this.color = DefaultConstants.D_AxisMajorGridLineColor;
				this.lineStyle = DefaultConstants.D_AxisMajorGridLineStyle.DrawStyle;
			}
			else
			{
				this.visible = DefaultConstants.D_AxisMinorGridLineVisible;
				this.color = DefaultConstants.D_AxisMinorGridLineColor;
				this.lineStyle = DefaultConstants.D_AxisMinorGridLineStyle.DrawStyle;
			}
			// Alpha starts from the default color's own alpha, so a fresh object reports
			// AlphaLevel unchanged and ShouldSerializeAlphaLevel stays false.
			this.alpha = this.color.A;
		}
		#endregion

		#region Properties

		#region Visible
		/// <summary>
		/// Determines whether the gridlines are to be displayed for the appropriate axis
		/// </summary>
		[LocalizedDescription("SR_77")]
		[NotifyParentProperty(true)]
		public bool Visible
		{
			get
			{
				return this.visible;
			}
			set
			{
				this.visible = value;
				// Each setter notifies the parent appearance so the change is picked up.
				UpdateParentProperty();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeVisible()
		{
			return this.gridType == GridlinesType.Major ? 
				this.visible != DefaultConstants.D_AxisMajorGridLineVisible :
				this.visible != DefaultConstants.D_AxisMinorGridLineVisible;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetVisible()
		{
			if (this.gridType == GridlinesType.Major)
				this.Visible = DefaultConstants.D_AxisMajorGridLineVisible;
			else
				this.Visible = DefaultConstants.D_AxisMinorGridLineVisible;
		}
		#endregion

		#region DrawStyle

		/// <summary>
		/// Gets or Sets the style of the gridlines
		/// </summary>
		[LocalizedDescription("SR_78")]
		[NotifyParentProperty(true)]
		[Editor(typeof(Resources.Editor.LineStyleEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public LineDrawStyle DrawStyle
		{
			get
			{
				return this.lineStyle;
			}
			set
			{
				this.lineStyle = value;
				UpdateParentProperty();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeDrawStyle()
		{
			return this.gridType == GridlinesType.Major ? 
				this.lineStyle != DefaultConstants.D_AxisMajorGridLineStyle.DrawStyle :
				this.lineStyle != DefaultConstants.D_AxisMinorGridLineStyle.DrawStyle;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetDrawStyle()
		{
			if (this.gridType == GridlinesType.Major)
				this.DrawStyle = DefaultConstants.D_AxisMajorGridLineStyle.DrawStyle;
			else
				this.DrawStyle = DefaultConstants.D_AxisMinorGridLineStyle.DrawStyle;
		}
		#endregion

		#region Color
		/// <summary>
		/// Determines the color of the gridlines
		/// </summary>
		[LocalizedDescription("SR_79")]
		[NotifyParentProperty(true)]
		public System.Drawing.Color Color
		{
			get
			{
				return this.color;
			}
			set
			{
				this.color = value;
				UpdateParentProperty();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeColor()
		{
			return this.gridType == GridlinesType.Major ? 
				this.color != DefaultConstants.D_AxisMajorGridLineColor :
				this.color != DefaultConstants.D_AxisMinorGridLineColor;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetColor()
		{
			if (this.gridType == GridlinesType.Major)
				this.Color = DefaultConstants.D_AxisMajorGridLineColor;
			else
				this.Color = DefaultConstants.D_AxisMinorGridLineColor;
		}
		#endregion

		#region Thickness

		/// <summary>
		/// Gets or sets the thickness of the gridlines. Value of 0 leaves the thickness to automatic.
		/// </summary>
		[Editor(typeof(Resources.Editor.LineThicknessEditor), typeof(UITypeEditor))]
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_80")]
		public int Thickness
		{
			get
			{
				return this.thickness;
			}
			set
			{
				// Rejects values outside 0 to D_LineLineThicknessMax before storing. Zero is
				// allowed and means automatic thickness.
				ValidatePropertyInt("Thickness", value, 0, DefaultConstants.D_LineLineThicknessMax);
				this.thickness = value;
				UpdateParentProperty();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeThickness()
		{
			// Compared against one shared default for both gridline types.
			return this.thickness != DefaultConstants.D_LineLineThickness;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetThickness()
		{
			this.Thickness = DefaultConstants.D_LineLineThickness;
		}
		#endregion

		#region AlphaLevel
		/// <summary>
		/// Determines the opacity of the gridlines
		/// </summary>
		[LocalizedDescription("SR_81")]
		[NotifyParentProperty(true)]
		[Editor(typeof(Resources.Editor.OpacityEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte AlphaLevel
		{
			get
			{
				return this.alpha;
			}
			set
			{
				// Alpha is stored apart from Color. Setting Color does not change AlphaLevel, and
				// the reverse is also true.
				this.alpha = value;
				UpdateParentProperty();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeAlphaLevel()
		{
			// The alpha default is the A component of the matching default color.
			return this.gridType == GridlinesType.Major ? 
				this.alpha != DefaultConstants.D_AxisMajorGridLineColor.A:
				this.alpha != DefaultConstants.D_AxisMinorGridLineColor.A;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetAlphaLevel()
		{
			if (this.gridType == GridlinesType.Major)
				this.AlphaLevel = DefaultConstants.D_AxisMajorGridLineColor.A;
			else
				this.AlphaLevel = DefaultConstants.D_AxisMinorGridLineColor.A;
		}
		#endregion
		#endregion

		#region Methods

		#region ShouldSerialize
		/// <summary>
		/// Returns true if any of the values needs to be serialized.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			return
				this.ShouldSerializeAlphaLevel()
				|| this.ShouldSerializeColor()
				|| this.ShouldSerializeDrawStyle()
				|| ShouldSerializeThickness()
				|| this.ShouldSerializeVisible();
		}
		#endregion

		#region ToString
		/// <summary>
		/// String description of properties.
		/// </summary>
		/// <returns>Return visible state</returns>
		public override string ToString()
		{
			string state;
			// Produces "(Gridlines Visible)" or "(Gridlines Not Visible)".
			state = "(" + "Gridlines " + (this.visible == true ? "" : "Not ") + "Visible)";
			return state;
		}
		#endregion

		#region System.ICloneable.Clone
		object System.ICloneable.Clone()
		{
			return this.Clone();
		}
		#endregion
		#region Clone
		/// <summary>
		/// Creates a copy of this gridlines appearance.
		/// </summary>
		public GridlinesAppearance Clone()
		{
			// The internal constructor seeds the copy with the defaults for its type. Each
			// property is then copied through its setter, so Thickness is validated again and the
			// parent is notified on every assignment.
			GridlinesAppearance newObject = new GridlinesAppearance(this.parentAppearance, this.appearanceProperty, this.gridType);
			
			newObject.AlphaLevel = this.AlphaLevel;
			newObject.Color = this.Color;
			newObject.DrawStyle = this.DrawStyle;
			newObject.Thickness = this.Thickness;
			newObject.Visible = this.Visible;
			
			return newObject;
		}
		#endregion
		#endregion
	}
}
