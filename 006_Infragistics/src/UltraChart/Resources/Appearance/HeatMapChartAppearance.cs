using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Shared.Styles;
using System.Drawing.Design;
using System.ComponentModel;
using System.Web.UI;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Shared;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Contains all Heat Map Chart specific settings
	/// </summary>
	public class HeatMapChartAppearance : ChartTypeAppearance
	{
		/// <summary>
		/// numSubsets is derived from renderQuality as its integer value and must be updated
		/// whenever renderQuality changes.
		/// </summary>
		private Infragistics.UltraChart.Shared.Styles.HeatMapRenderQuality renderQuality = DefaultConstants.D_HeatMapRenderQuality;

		private int numSubsets = 0;
		private ChartTextCollection chartTextAppearance = new ChartTextCollection();
		private Infragistics.UltraChart.Shared.Styles.NullHandling nullHandling = DefaultConstants.D_NullHandler;

		/// <summary>
		/// This constructor leaves numSubsets at 0 rather than deriving it from renderQuality,
		/// unlike the component constructor.
		/// </summary>
		public HeatMapChartAppearance()
		{
			// Points the collection back at this appearance.
			this.chartTextAppearance.cApp = this;
		}

		public HeatMapChartAppearance(IChartComponent component) : base(component)
		{
			this.numSubsets = (int)(this.renderQuality);
			this.chartTextAppearance.cApp = this;
		}

		#region Properties


        #region NullHandling

        /// <summary>
        /// Gets or sets the handling of null data values
        /// </summary>
        [ NotifyParentProperty( true ) ]
        [LocalizedDescription("SR_212")]
        public Infragistics.UltraChart.Shared.Styles.NullHandling NullHandling
        {
            get
            {
                return nullHandling;
            }
            set
            {
                this.nullHandling = value;
                // Triggers a full update of the chart, with the same arguments the RenderQuality
                // and ChartText changes use.
                UpdateAll(false, true);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeNullHandling()
        {
            return this.NullHandling != DefaultConstants.D_NullHandler;
        }

        /// <summary>
        /// Returns the value to its original setting
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetNullHandling()
        {
            // Assigns the field directly, so unlike the property setter no UpdateAll follows.
            this.nullHandling = DefaultConstants.D_NullHandler;
        }
        #endregion NullHandling
        


        #region RenderQuality

        /// <summary>
		/// Sets the rendering quality of the chart. This describes the size of the data window to use when taking a distribution of the data values.
		/// </summary>
		[LocalizedDescription("SR_83")]
        [ NotifyParentProperty( true ) ]
        public Infragistics.UltraChart.Shared.Styles.HeatMapRenderQuality RenderQuality
		{
			set
			{
				this.renderQuality = value;
				// The quality enum's numeric value is used directly as the subset count.
				this.numSubsets = (int)(this.renderQuality);
				UpdateAll(false, true);
				
			}
			get
			{
				return this.renderQuality;
			}

		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeRenderQuality()
		{
			return this.RenderQuality != DefaultConstants.D_HeatMapRenderQuality;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetRenderQuality()
		{
			this.RenderQuality = DefaultConstants.D_HeatMapRenderQuality;
		}
		#endregion

		#region ChartText
		/// <summary>
		/// Gets the collection of ChartText objects. These can be used to display textual test on the chart
		/// </summary>
		[LocalizedDescription("SR_283"),
        DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),
		PersistenceMode(PersistenceMode.InnerProperty),
        NotifyParentProperty( true )]
		public ChartTextCollection ChartText
		{
			get
			{
				return this.chartTextAppearance;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeChartText()
		{
			// Serialized only when the collection holds at least one text item. An empty
			// collection counts as default.
			if ( this.chartTextAppearance.Count > 0 )
				return true;
			return false;
		}

		/// <summary>
		/// Returns the value to its original setting
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetChartText()
		{
			// Replaces the collection rather than clearing it, so the back-reference must be set
			// again. A reference to the old collection held by a caller no longer affects this
			// chart.
			this.chartTextAppearance = new ChartTextCollection();
			chartTextAppearance.cApp = this;
			UpdateAll(false, true);
		}
		#endregion ChartText

		#endregion

		#region Methods

		#region ShouldSerialize
		/// <summary>
		/// Returns true if any of the values needs to be serialized.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool ShouldSerialize()
		{
			// The ShouldSerialize result covers ChartText, NullHandling and RenderQuality only.
			return
				this.ShouldSerializeChartText()
				|| this.ShouldSerializeNullHandling()
				|| this.ShouldSerializeRenderQuality();
		}
        #endregion

		#endregion
		
	}
	
}
