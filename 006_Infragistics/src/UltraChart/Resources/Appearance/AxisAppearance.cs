namespace Infragistics.UltraChart.Resources.Appearance
{
	using Infragistics.UltraChart.Shared.Styles;
	using Infragistics.UltraChart.Core;
	using System;
	using System.ComponentModel;
	using System.ComponentModel.Design.Serialization;
	using System.Collections;
	using System.Reflection;
	using System.Drawing;
	using System.Text;


	/// <summary>
	/// Implements the formatting of a chart axis.  
	/// </summary>
	[Browsable( true )]
	public class AxisAppearance : ChartAppearance
	{
		private ChartAxisFormatSource cafs;
		private bool _BaseChartAxis;
		private AxisRangeType axisRangeType;
		private bool axisVisible = DefaultConstants.D_AxisVisible;
		private int lineThickness = DefaultConstants.D_AxisThickness;
		private LineCapStyle endStyle;
		private LineDrawStyle drawStyle;
		private AxisTickStyle tickStyle = DefaultConstants.D_AxisTickStyle;
		private double tickPercentage = DefaultConstants.D_AxisTickDistanceDefaultPercentage;
		private double tickInterval = DefaultConstants.D_AxisTickInterval;
		private double rangeMin;
		private double rangeMax;
		private int widthOrHeight = DefaultConstants.D_AxisExtent;
		private Color lineColor = DefaultConstants.D_TextColor;
		private GridlinesAppearance majorGridLines;
		private GridlinesAppearance minorGridLines;
		public AxisNumber axisNumber;
		private NumericAxisType _NumericAxisType;
		private double _LogBase = 10;
		private AxisLabelAppearance labelAppearance;
		private StripLineAppearance stripLineAppearance;
		private TimeAxisAppearance timeAxisAppearance;
		private AxisMarginAppearance _Margin;
		private ScrollScaleAppearance _ScrollScale;

		/// <summary>
		/// Constructor.
		/// </summary>
		public AxisAppearance()
		{
			// CreateApp runs before axisNumber is set here, so labels built by this constructor
			// get the field's default axis number. The component is unset, so the margin is
			// created again below without one.
			CreateApp();
			timeAxisAppearance = new TimeAxisAppearance();
			this._Margin = new AxisMarginAppearance();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public AxisAppearance(IChartComponent component, AxisNumber axisNumber) : base (component)
		{
			this.axisNumber = axisNumber;
			// axisNumber is assigned first so that the labels created in CreateApp receive the
			// correct axis.
			CreateApp();
			// Only the Y axis listens for chart type changes, so radar charts can force its labels
			// horizontal. This needs a component to subscribe to.
			if (axisNumber == AxisNumber.Y_Axis && component!=null)
				component.Subscribe("+ChartTypeChanged", new EventHandler(this.updateRadarYLabelOrientation));
			this.timeAxisAppearance = new TimeAxisAppearance(component);
		}

		/// <summary>
		/// Creates an instance descriptor using the parameterless constructor.
		/// </summary>
		protected virtual System.ComponentModel.Design.Serialization.InstanceDescriptor CreateInstanceDescriptor()
		{
			// The parameterless constructor is used with no arguments, so designer code recreates
			// the axis detached from any component.
			ConstructorInfo ci = this.GetType().GetConstructor( new Type[ 0 ] );
			return new System.ComponentModel.Design.Serialization.InstanceDescriptor( ci, new System.Collections.ArrayList(), false );
		}

		/// <summary>
		/// Indicates whether this axis is a base chart axis.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		internal bool BaseChartAxis
		{
			get { return this._BaseChartAxis; }
			set { this._BaseChartAxis = value; }
		}

		private void CreateApp()
		{
			this.labelAppearance		= new AxisLabelAppearance(this, "Labels", this.axisNumber, this.component);
			this.majorGridLines			= new GridlinesAppearance(this, "MajorGridLines", GridlinesAppearance.GridlinesType.Major);
			this.minorGridLines			= new GridlinesAppearance(this, "MinorGridLines", GridlinesAppearance.GridlinesType.Minor);
			this.stripLineAppearance	= new StripLineAppearance(this, "StripLines");
			this._ScrollScale			= new ScrollScaleAppearance(this, "ScrollScale");
		    // The format source decides the per-chart-type default visibility used by
		    // ResetVisible.
		    this.cafs					= new ChartAxisFormatSource();
			this._Margin				= new AxisMarginAppearance(this, "Margin", this.component);
		}

		/// <summary>
		/// sets the axis number
		/// </summary>
		/// <param name="number"></param>
		public void SetAxisNumber(AxisNumber number)
		{
			this.axisNumber = number;

		}
		/// <summary>
		/// Indicates whether the Axis is visible or not
		/// </summary>
		[LocalizedDescription("SR_5")]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[NotifyParentProperty(true)]
		public virtual bool Visible
		{
			get { return this.axisVisible; }
			set
			{
				this.axisVisible = value;
				UpdateAll( true, true );
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected virtual bool ShouldSerializeVisible()
		{
			// A base chart axis always persists Visible, because its visibility may come from the
			// chart type rather than from the constant default.
			return BaseChartAxis || ! ( Visible == DefaultConstants.D_AxisVisible );
		}
		/// <summary>
		/// resets the visible property of the axis	
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public virtual void ResetVisible()
		{
			bool defaultVis = DefaultConstants.D_AxisVisible;

			// With a component attached, the default visibility depends on the chart type and axis
			// number, as decided by ChartAxisFormatSource. Without one, the constant default is
			// used.
			if ( this.component != null )
				defaultVis = cafs.IsVisible( this.component.ChartType, this.axisNumber );

			this.Visible = defaultVis;
		}
		/// <summary>
		/// Indicates the line thickness of the axis.
		/// </summary>
		[LocalizedDescription("SR_6")]
		[EditorAttribute(typeof(Infragistics.UltraChart.Resources.Editor.LineThicknessEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[NotifyParentProperty(true)]
		public int LineThickness
		{
			get	{  return lineThickness; }
			set
			{
				// The thickness must be between 0 and D_LineLineThicknessMax.
				this.ValidatePropertyInt( "Thickness", value, 0, DefaultConstants.D_LineLineThicknessMax );
				lineThickness = value;
				UpdateAll( false, true );
			}
		}
		/// <summary>
		/// Indicates whether properties shoudl be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLineThickness()
		{
			return !(lineThickness == DefaultConstants.D_AxisThickness);
		}
		/// <summary>
		/// Reset the properties 
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetLineThickness()
		{
			LineThickness = DefaultConstants.D_AxisThickness;
		}

		/// <summary>
		/// Indicates the style of the end capping of the axis.
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_7")]
		[EditorAttribute(typeof(Infragistics.UltraChart.Resources.Editor.LineCapStyleEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public LineCapStyle LineEndCapStyle
		{
			get { return endStyle; }
			set{ endStyle = value; UpdateAll( false, true ); }
		}
		/// <summary>
		/// Indicates whether properties shoudl be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLineEndCapStyle()
		{
			return !(endStyle == DefaultConstants.D_AxisLineStyle.EndStyle);
		}
		/// <summary>
		/// Reset the properties 
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetLineEndCapStyle()
		{
			LineEndCapStyle = DefaultConstants.D_AxisLineStyle.EndStyle;
		}


		/// <summary>
		/// Indicates the line style to use when drawing the axis
		/// </summary>
		[LocalizedDescription("SR_8")]
		[EditorAttribute(typeof(Infragistics.UltraChart.Resources.Editor.LineStyleEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[NotifyParentProperty(true)]
		public LineDrawStyle LineDrawStyle
		{
			get{ return this.drawStyle; }
			set{ this.drawStyle = value; UpdateAll( false, true ); }
		}
		/// <summary>
		/// Indicates whether properties shoudl be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLineDrawStyle()
		{
			return !(this.drawStyle == DefaultConstants.D_AxisLineStyle.DrawStyle);
		}
		/// <summary>
		/// Reset the properties 
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetLineDrawStyle()
		{
			this.LineDrawStyle = DefaultConstants.D_AxisLineStyle.DrawStyle;
		}

		/// <summary>
		/// sets the Gridlines for the Major Ticks
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("SR_9")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public GridlinesAppearance MajorGridLines
		{
			get { return majorGridLines; }
			set
			{
				// A null value, which is also what the reset uses, is replaced with a fresh
				// default appearance. Any instance assigned here is re-parented to this axis, so
				// its change notifications reach this axis.
				if (value == null)
					value = new GridlinesAppearance (this, "MajorGridLines", GridlinesAppearance.GridlinesType.Major);
				majorGridLines = value;
				majorGridLines.SetParentAppearance (this);
				majorGridLines.SetParentProperty ("MajorGridLines");
				UpdateAll( false, true );
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeMajorGridLines()
		{
			return majorGridLines.ShouldSerialize();
		}
		/// <summary>
		/// resets the gridlines for the Major ticks of the axis	
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetMajorGridLines ()
		{
			this.MajorGridLines = null;
		}

		/// <summary>
		/// sets the style for the Axis StripLines
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("SR_236")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public StripLineAppearance StripLines
		{
			get { return stripLineAppearance; }
			set
			{
				// Null means reset: a new default StripLineAppearance is created. The assigned
				// value is always re-parented to this axis.
				if (value == null)
					value = new StripLineAppearance (this, "StripLines");
				stripLineAppearance = value;
				stripLineAppearance.SetParentAppearance (this);
				stripLineAppearance.SetParentProperty ("StripLines");
				UpdateAll( false, true );
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeStripLines()
		{
			return stripLineAppearance.ShouldSerialize();
		}
		/// <summary>
		/// Resets the StripLine Appearance
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetStripLines ()
		{
			this.StripLines = null;
		}

		/// <summary>
		/// sets the Gridlines for the Minor Ticks
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("SR_10")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public GridlinesAppearance MinorGridLines
		{
			get { return minorGridLines; }
			set
			{
				// Null means reset, as with MajorGridLines. The Minor type is kept for the new
				// instance.
				if (value == null)
					value = new GridlinesAppearance (this, "MinorGridLines", GridlinesAppearance.GridlinesType.Minor);
				minorGridLines = value;
				minorGridLines.SetParentAppearance (this);
				minorGridLines.SetParentProperty ("MinorGridLines");
				UpdateAll( false, true );
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeMinorGridLines()
		{
			return minorGridLines.ShouldSerialize();
		}
		/// <summary>
		/// resets the gridlines for the Minor ticks of the axis	
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetMinorGridLines ()
		{
			this.MinorGridLines = null;
		}

		/// <summary>
		/// Indicates the Style to use for the tick marks.
		/// </summary>
		[LocalizedDescription("SR_11")]
		[NotifyParentProperty(true)]
		public AxisTickStyle TickmarkStyle
		{
			get { return tickStyle; }
			set{ tickStyle = value; UpdateAll( false, true ); }
		}
		/// <summary>
		/// Indicates whether properties shoudl be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeTickmarkStyle()
		{
			return ! ( this.tickStyle == DefaultConstants.D_AxisTickStyle );
		}
		/// <summary>
		/// Resets the TickMark style to default
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetTickmarkStyle ()
		{
			this.TickmarkStyle = DefaultConstants.D_AxisTickStyle;
		}


		/// <summary>
		/// indicates the percentage fill for the tick mark interval
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_12")]
		public double TickmarkPercentage
		{
			get	{ return this.tickPercentage; }
			set
			{
				// Accepts 0 through 100 inclusive. Anything else throws, and the stored value is
				// kept.
				if (value > 100f || value < 0f)
					throw new ArgumentException(SR.GetString("E_PROP_PERCENTAGE"));

				tickPercentage = value;
				UpdateAll( false, true );
			}
		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeTickmarkPercentage()
		{
			return ! ( this.tickPercentage == DefaultConstants.D_AxisTickDistanceDefaultPercentage );
		}
		/// <summary>
		/// Resets the TickMark percentage to default
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetTickmarkPercentage ()
		{
			this.TickmarkPercentage = DefaultConstants.D_AxisTickDistanceDefaultPercentage;
		}


		/// <summary>
		/// indicates the tick mark inverval to use for the axis;
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_13")]
		public double TickmarkInterval
		{
			get	{ return this.tickInterval; }
			set
			{
				// Infinity would make tick stepping endless, so it is replaced with 0.1. NaN and
				// zero pass through.
				if (Double.IsInfinity(value))value = .1;
				this.tickInterval = value; 
				UpdateAll( false, true ); 
			}
		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeTickmarkInterval()
		{
			return ! ( this.tickInterval == DefaultConstants.D_AxisTickInterval );
		}
		/// <summary>
		/// Resets the TickMark Interval to default
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetTickmarkInterval ()
		{
			this.TickmarkInterval = DefaultConstants.D_AxisTickInterval;
		}

		/// <summary>
		/// Indicates the height of the HORIZONTAL Axis or the width of the VERTICAL
		/// Axis.  The value will be treated as the height (for HORIZONTAL) or
		/// the width (for VERTICAL) in non-professional charts
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_14")]
		public int Extent
		{
			get	{ return widthOrHeight; }
			set	{ 
				// The extent is checked against 0..D_AxisExtentMax before it is stored. It changes
				// layout, so the first UpdateAll argument is true.
				this.ValidatePropertyInt(SR.GetString("SR_202"), value, 0, DefaultConstants.D_AxisExtentMax ); 
				this.widthOrHeight = value; 
				UpdateAll( true, true ); 
			}
		}
		/// <summary>
		/// Indicates whether properties shoudl be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeExtent()
		{
			return ! ( this.widthOrHeight == DefaultConstants.D_AxisExtent );
		}
		/// <summary>
		/// Reset the properties 
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetExtent()
		{
			this.Extent = DefaultConstants.D_AxisExtent;
		}

		/// <summary>
		/// Indicates the Color of the Axis line;
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_15")]
		public System.Drawing.Color LineColor
		{
			get	{ return this.lineColor; }
			set	{ this.lineColor = value; UpdateAll( false, true ); }
		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLineColor()
		{
			return (! ( this.lineColor == DefaultConstants.D_TextColor ));
		}
		/// <summary>
		/// resets the line color of the axis	
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetLineColor()
		{
			this.LineColor = DefaultConstants.D_TextColor;
		}

		/// <summary>
		/// sets the AxisLabelAppearance
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("SR_17")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public AxisLabelAppearance Labels
		{
			get	{ return labelAppearance; }
			set
			{
				// A null value creates fresh labels. Any assigned labels take this axis's number,
				// so their formatting follows this axis.
				if ( value == null )
					value = new AxisLabelAppearance( this, "Labels", this.axisNumber );
				labelAppearance = value;
				labelAppearance.SetAxisNumber (this.axisNumber);
				labelAppearance.SetParentAppearance( this );
				labelAppearance.SetParentProperty( "Labels" );
				UpdateAll( true, true );
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeLabels()
		{
			return this.labelAppearance.ShouldSerialize();
		}
		/// <summary>
		/// Resets the Various AxisLabelAppearance Properties
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public void ResetLabels()
		{
			// Existing labels are reset in place, so references held elsewhere stay valid. Only a
			// missing instance is replaced.
			if (labelAppearance != null)
				this.Labels.Reset();
			else
				this.Labels = null;
		}


		/// <summary>
		/// Flag indicating whether the axis should be displayed in automatic, custom or time
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_232")]
		public AxisRangeType RangeType
		{
			// Switching to Custom while the scale is logarithmic checks the stored limits first.
			// The stored values, not the new ones, are validated.
			set	{ if (validForLog(value)) { this.axisRangeType = value; UpdateAll( true, true ); } }
			get	{ return this.axisRangeType; }
		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeRangeType()
		{
			return ( this.axisRangeType != AxisRangeType.Automatic );
		}
		/// <summary>
		/// Resets the axis range display type to "Automatic"
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetRangeType()
		{
			// Writes the field directly, so resetting does not run the log range check and does
			// not trigger a redraw.
			this.axisRangeType = AxisRangeType.Automatic;
		}


		/// <summary>
		/// sets the axis range to display if the min is set greater than or equal to this value
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_234")]
		public double RangeMin
		{
			get{ return this.rangeMin; }
			set
			{
				// When the range is Custom and the scale is logarithmic, a limit of zero or below
				// is dropped silently and the old value stays. No exception is raised, and no
				// redraw happens.
				if (!(axisRangeType == AxisRangeType.Custom &&
					_NumericAxisType == NumericAxisType.Logarithmic &&
					value <= 0))
				{
					this.ValidatePropertyDouble2( "RangeMin", value, Double.MinValue, Double.MaxValue, false );
					this.rangeMin = value;
					UpdateAll( true, true );
				}
			}

		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		protected bool ShouldSerializeRangeMin ()
		{
			// Zero is treated as the default, so a zero range limit is never written out.
			return ( this.RangeMin != 0 );
		}
		/// <summary>
		/// Resets the axis Range Min to default
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetRangeMin ()
		{
			this.RangeMin = 0;
		}

		/// <summary>
		/// sets the axis range to display if the max set is less than or equal to this value
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_233")]
		public double RangeMax
		{
			get	{ return this.rangeMax; }
			set	
			{ 
				// Same rule as RangeMin: with a Custom range on a logarithmic scale, values of
				// zero or below are ignored.
				if (!(axisRangeType == AxisRangeType.Custom && 
					_NumericAxisType == NumericAxisType.Logarithmic &&
					value <= 0 ))
				{
					this.ValidatePropertyDouble2( "RangeMax", value, Double.MinValue, Double.MaxValue, false );
					this.rangeMax = value; 
					UpdateAll( true, true ); 
				}
			}
		}
		/// <summary>
		/// Indicates whether properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool ShouldSerializeRangeMax ()
		{
			return ( this.RangeMax != 0 );
		}
		/// <summary>
		/// Resets the axis Range Max to default
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetRangeMax ()
		{
			this.RangeMax = 0;
		}


		/// <summary>
		/// Allows  the axis to be displayed in logarithmic scale.
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_235")]
		public NumericAxisType NumericAxisType
		{
			get { return _NumericAxisType; }
			set	
			{ 
				// Switching from Logarithmic back to Linear always redraws and, in design mode,
				// regenerates demo data, because data suited to a log scale may not suit a linear
				// one.
				if ( _NumericAxisType == NumericAxisType.Logarithmic && value == NumericAxisType.Linear )
				{
					this._NumericAxisType = value;
					if ( component != null && component.IsDesignMode() ) 
					{

						component.ResetDemoData();
					}
					UpdateAll( true, true );
				}
				else
				{
					// The new type is stored before validForLog runs. If validation of the custom
					// range throws, the type has already changed but no redraw has happened.
					this._NumericAxisType = value;
					if ( validForLog (value) )
					{
						// Demo data is regenerated only when entering Logarithmic at design time,
						// so the sample values fit a log scale.
						if ( component != null && component.IsDesignMode() && value == NumericAxisType.Logarithmic ) 
						{
							component.ResetDemoData();
						}
						UpdateAll( true, true );
					}
				}
			}
		}
		/// <summary>
		/// Indicates whether the NumericAxisType property need to be serialized at designtime or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		protected bool ShouldSerializeNumericAxisType  ()
		{
			return ( this._NumericAxisType != NumericAxisType.Linear );
		}
		/// <summary>
		/// Indicates whether the NumericAxisType property need to be reset to its default value at desgintime or not
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetNumericAxisType ()
		{
			this.NumericAxisType = NumericAxisType.Linear;
		}


		/// <summary>
		/// Log base for the log axis
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("SR_237")]
		public double LogBase
		{
			get { return _LogBase; }
			set	
			{ 
				// The base must be above 1, since log base 1 is undefined. The upper limit is one
				// million.
				this.ValidatePropertyDouble( "LogBase", value, 1.0000001D, 1e+006, 7 );
				_LogBase = value;
				UpdateAll( true, true );
			}
		}
		/// <summary>
		/// Indicates whether the LogBase property need to be serialized at designtime or not
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]	
		protected bool ShouldSerializeLogBase  ()
		{
			return ( this._LogBase != 10.0 );
		}
		/// <summary>
		/// Resets the LogBase property to its default value
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetLogBase ()
		{
			this.LogBase = 10;
		}


		/// <summary>
		/// sets the Time Axis Appearance
		/// </summary>
		[LocalizedDescription("SR_259")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public virtual TimeAxisAppearance TimeAxisStyle
		{
			get	{ return timeAxisAppearance; }
			set	
			{
				// Null creates a new time appearance bound to the component. Unlike the other
				// child setters, this one neither re-parents the value nor redraws.
				if ( value == null )
					timeAxisAppearance = new TimeAxisAppearance( component );
				else
					timeAxisAppearance = value;
			}
		}
		/// <summary>
		/// Returns whether we should serialize or not
		/// </summary>
		/// <returns></returns>
		protected bool ShouldSerializeTimeAxisStyle()
		{			
			return this.timeAxisAppearance.ShouldSerialize();
		}
		/// <summary>
		/// Resets the various properties of the Time Axis Appearance
		/// </summary>
		public void ResetTimeAxisStyle()
		{
			// The branch tests labelAppearance, not timeAxisAppearance.
			if (this.labelAppearance != null)
				this.TimeAxisStyle.ResetTimeAxisStyle ();
			else
				this.TimeAxisStyle = null;
		}	    



		/// <summary>
		/// Indicates whether the properties should be persisted.
		/// </summary>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			// This covers only the listed properties. Range, log settings, strip lines, time axis,
			// margin and scroll scale do not make the axis count as changed.
			return	ShouldSerializeExtent()		|| ShouldSerializeLineColor()		||
				ShouldSerializeLineDrawStyle()	|| ShouldSerializeLineEndCapStyle()	||
				ShouldSerializeLineThickness()	|| ShouldSerializeTickmarkInterval()	||
				ShouldSerializeMinorGridLines()	|| ShouldSerializeMajorGridLines()		||
				ShouldSerializeTickmarkPercentage()	|| ShouldSerializeTickmarkStyle()		||
				ShouldSerializeVisible()		|| ShouldSerializeLabels();
		}


		/// <summary>
		/// Returns string representation of that object
		/// </summary>
		/// <returns>String representation</returns>
		public override string ToString()
		{
			string retval = "(" + SR.GetString("SR_187") + "=";;
			if ( this.TickmarkStyle == AxisTickStyle.SpecifiedValue )
			{
				// With SpecifiedValue, an interval of 0 is shown with the SR_188 text instead of
				// the number.
				if ( this.tickInterval == 0 )
					retval = retval + SR.GetString("SR_188");		
				else
					retval = retval + this.tickInterval.ToString();
			}
			else if ( TickmarkStyle == AxisTickStyle.Percentage )
				retval = retval + this.TickmarkPercentage.ToString("#0.#") + "%";
			else if (TickmarkStyle == AxisTickStyle.Smart)
				retval += "Smart";
			retval = retval + ")";
			return retval;
		}

		/// <summary>
		/// Sets the Axis Margin Appearance
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("SR_2005")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public AxisMarginAppearance Margin
		{
			get { return this._Margin; }
			set	
			{ 
				// A null margin is stored as is.
				this._Margin = value;
				UpdateAll( true, true );
			}
		}

		/// <summary>
		/// returns a ScrollScaleAppearance
		/// </summary>
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[LocalizedDescription("SR_238")]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public virtual ScrollScaleAppearance ScrollScale
		{
			get { return this._ScrollScale; }
			set
			{
				// A null value is stored as is.
				this._ScrollScale = value;
				UpdateAll( true, true );
			}
		}

		/// <summary>
		/// However, if in auto and the axis labels are set to "smart" then we figure out the axis scale
		/// </summary>
		internal void SmartAxisTickmarks( IAdvanceAxis axis )
		{
			// Only numeric axes in Smart style are rescaled. The casts below assume that Minimum
			// is a double whenever Maximum is.
			if (this.tickStyle == AxisTickStyle.Smart && axis.Maximum is double)
			{

				int minTicks = 1;
				int maxTicks = 10;
				int ticks = maxTicks; 
				float tickStepPercent = 1.2f;
				// The tick count is the axis length in pixels divided by 1.2 label heights, so
				// labels never sit closer than 1.2 font heights. For example, MapRange 300 with a
				// 12 px font gives 300 / 14.4 = 20.8, truncated to 20 and then clamped to 10.
				// MapRange 10 gives 0, which is raised to 1.
				ticks = (int)(Math.Abs(axis.MapRange) / (this.Labels.Font.Height * tickStepPercent));

				// Clamp to 1..10 so AnInterval.GetScale always gets at least one tick and never
				// more than ten, whatever the axis length or font size.
				if (ticks < minTicks)   ticks = minTicks;
				if (ticks > maxTicks)   ticks = maxTicks;

				AnInterval interval = AnInterval.GetScale( (double)axis.Minimum, (double)axis.Maximum, ticks );
				// On a logarithmic ruler, a rounded bound of zero or below cannot be placed, so
				// only positive bounds replace the axis limits. The tick interval is left
				// untouched here.
				if (axis.RulerType == NumericAxisType.Logarithmic)
				{
					if (interval.Minimum > 0) axis.Minimum = interval.Minimum;
					if (interval.Maximum > 0) axis.Maximum = interval.Maximum;
				}
				else
				{
					// The backing field is written directly so that no UpdateAll round trip is
					// triggered while the axis is being laid out. Infinity is mapped to 0.1, the
					// same substitute the TickmarkInterval setter uses.
					if (Double.IsInfinity(interval.TickInterval))interval.TickInterval = .1;
					this.tickInterval = interval.TickInterval;
					// Maximum and Minimum are replaced with the rounded bounds from GetScale, so
					// ticks fall on whole multiples of the interval.
					axis.Maximum = interval.Maximum;
					axis.Minimum = interval.Minimum;
				}
			}
		}

		private void updateRadarYLabelOrientation( object sender, EventArgs args )
		{
			// Fires on every chart type change. Labels are forced to horizontal only for radar
			// charts, and other types leave the orientation as it is.
			if (component.ChartType == ChartType.RadarChart)
			{
				this.Labels.Orientation = TextOrientation.Horizontal;
			}
		}
		/// <summary>
		/// validates the log range
		/// </summary>
		private void validateRangeForLog()
		{
			// Under a log scale both limits must lie between Double.Epsilon and Double.MaxValue,
			// that is, be strictly positive.
			this.ValidatePropertyDouble2( "RangeMin", rangeMin, Double.Epsilon, Double.MaxValue, true );
			this.ValidatePropertyDouble2( "RangeMax", rangeMax, Double.Epsilon, Double.MaxValue, true );
		}

		/// <summary>
		/// valid if log number
		/// </summary>
		/// <param name="nat"></param>
		/// <returns></returns>
		private bool validForLog( NumericAxisType nat )
		{
			// Every overload returns true. Its only effect is to run the range check when the
			// combination is Custom plus Logarithmic.
			if ( nat == NumericAxisType.Logarithmic )
			{
				if (axisRangeType == AxisRangeType.Custom)
				{
					this.validateRangeForLog();
					return true;
				}
				return true;
			}
			return true;
		}

		/// <summary>
		/// valid if log number
		/// </summary>
		/// <param name="art"></param>
		/// <returns></returns>
		private bool validForLog( AxisRangeType art )
		{
			if ( art == AxisRangeType.Custom )
			{
				if (this._NumericAxisType == NumericAxisType.Logarithmic)
				{
					this.validateRangeForLog();
					return true;
				}
				return true;
			}
			return true;
		}

		/// <summary>
		/// valid if log number
		/// </summary>
		/// <param name="rangeLimit"></param>
		/// <returns></returns>
		private bool validForLog( double rangeLimit )
		{
			if ( axisRangeType == AxisRangeType.Custom )
			{
				if (this._NumericAxisType == NumericAxisType.Logarithmic)
				{
					this.validateRangeForLog();
					return true;
				}
				return true;
			}
			return true;

		}
	}
}
