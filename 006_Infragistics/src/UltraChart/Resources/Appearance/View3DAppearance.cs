using System.ComponentModel;
using System.Xml.Serialization;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Describes the view of a chart which has been rendered using a 3D appearance.
	/// </summary>
	public class View3DAppearance : ChartTypeAppearance
	{
		#region Field variables
		/// <summary>
		/// Defaults used both here and in the ShouldSerialize and Reset methods, which must keep
		/// comparing against the same constants.
		/// </summary>
		private float xrot = DefaultConstants.D_View3DXrot;				// Rotation about x axis
		private float yrot = DefaultConstants.D_View3DYrot;				// Rotation about y axis
		private float zrot = DefaultConstants.D_View3DZrot;				// Rotation about z axis
		private float scale = DefaultConstants.D_View3DScale;			// Scale of the model
		#endregion Field variables

		#region Constructor
		/// <summary>
		/// Default constructor for the class.
		/// </summary>
		public View3DAppearance()
		{
		}

		/// <summary>
		/// Overloaded constructor to specify the ultrachart parent.
		/// </summary>
		public View3DAppearance(IChartComponent component) : base(component)
		{
		}
		#endregion Constructor

		#region Properties and Methods

		/// <summary>
		/// Specifies the rotation of the model about the X-axis.
		/// </summary>
		[LocalizedDescription("SR_279")]
		[NotifyParentProperty(true)]
		public float XRotation
		{
			get 
			{
				return xrot;
			}

			set 
			{ 
				// No range check; any float, including NaN or infinity, is stored.
				xrot = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="XRotation"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>XRotation</b> value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeXRotation()
		{
			// compare against default
			return (this.XRotation != DefaultConstants.D_View3DXrot);
		}

		/// <summary>
		/// Resets the value of the <see cref="XRotation"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetXRotation()
		{
			// Goes through the setter so parents are refreshed.
			this.XRotation = DefaultConstants.D_View3DXrot;
		}

		/// <summary>
		/// Specifies the rotation in degrees of the model about the Y-axis.
		/// </summary>
		[LocalizedDescription("SR_280")]
		[NotifyParentProperty(true)]
		public float YRotation
		{
			get 
			{
				return yrot;
			}

			set 
			{ 
				// No range check; any float, including NaN or infinity, is stored.
				yrot = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="YRotation"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>YRotation</b> value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeYRotation()
		{
			// compare against default
			return (this.YRotation != DefaultConstants.D_View3DYrot);
		}

		/// <summary>
		/// Resets the value of the <see cref="YRotation"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetYRotation()
		{
			this.YRotation = DefaultConstants.D_View3DYrot;
		}

		/// <summary>
		/// Specifies the rotation of the model about the Z-axis.
		/// </summary>
		[LocalizedDescription("SR_281")]
		[NotifyParentProperty(true)]
		public float ZRotation
		{
			get 
			{
				return zrot;
			}

			set 
			{ 
				// No range check; any float, including NaN or infinity, is stored.
				zrot = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="ZRotation"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>ZRotation</b> value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeZRotation()
		{
			// compare against default
			return (this.ZRotation != DefaultConstants.D_View3DZrot);
		}

		/// <summary>
		/// Resets the value of the <see cref="ZRotation"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetZRotation()
		{
			this.ZRotation = DefaultConstants.D_View3DZrot;
		}

		/// <summary>
		/// Defines the scale of the graph's model.
		/// </summary>
		[LocalizedDescription("SR_282")]
		[NotifyParentProperty(true)]
		public float Scale
		{
			get 
			{
				return scale;
			}

			set 
			{ 
				// No range check; zero or negative values are stored as given.
				scale = value;

				// notify parent(s) to provide specified refresh
				UpdateAll(false, true);
			}
		}

		/// <summary>
		/// If true, the <see cref="Scale"/> property value will be serialized.
		/// </summary>
		/// <returns>True if the <b>Scale</b> value will be serialized, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeScale()
		{
			// compare against default
			return (this.Scale != DefaultConstants.D_View3DScale);
		}

		/// <summary>
		/// Resets the value of the <see cref="Scale"/> to the default value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetScale()
		{
			this.Scale = DefaultConstants.D_View3DScale;
		}

		#endregion Properties and Methods
		#region Methods

		/// <summary>
		/// Returns true if any of the property values will be serialized.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool ShouldSerialize()
		{
			// compare against defaults
			return (	ShouldSerializeXRotation() ||
						ShouldSerializeYRotation() ||
						ShouldSerializeZRotation() ||
						ShouldSerializeScale());
		}

		/// <summary>
		/// Returns a string description of the current appearance settings.
		/// </summary>
		/// <returns>A localized description of this appearance.</returns>
		public override string ToString()
		{
			// Always the same localized string, whatever the settings.
			return SR.GetString("SR_146");
		}

		#endregion Methods

	}
}
