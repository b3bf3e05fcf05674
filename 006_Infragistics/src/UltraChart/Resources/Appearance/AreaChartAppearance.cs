#region using

using System.ComponentModel;
using System.Web.UI;

#endregion //using

namespace Infragistics.UltraChart.Resources.Appearance
{
    /// <summary>
    /// Appearance settings of the Area Chart.
    /// </summary>
    public class AreaChartAppearance : ChartTypeAppearance
    {

        /// <summary>
        /// Each field starts at its DefaultConstants value. The ShouldSerialize and Reset methods
        /// compare against the same constants, so any default must change in both places together.
        /// </summary>
        private int lineThickness = DefaultConstants.D_AreaChartLineThickness;
        private Shared.Styles.LineCapStyle startStyle = DefaultConstants.D_AreaChartStartStyle;
        private Shared.Styles.LineCapStyle endStyle = DefaultConstants.D_AreaChartEndStyle;
        private Shared.Styles.LineDrawStyle drawStyle = DefaultConstants.D_AreaChartDrawStyle;
        private bool midPointAnchors = DefaultConstants.D_AreaChartMidPointAnchors;
        private Shared.Styles.NullHandling nullHandling = DefaultConstants.D_NullHandler;
        private ChartTextCollection chartTextAppearance;

        /// <summary>
        /// Constructor.  Initializes a new instance of the <see cref="AreaChartAppearance"/> class
        ///   with default properties.
        /// </summary>
        public AreaChartAppearance()
            : base()
        {
            // The text collection is given this appearance as its owner in both constructors.
            this.chartTextAppearance = new ChartTextCollection(this);
        }

        /// <summary>
        /// Constructor.  Initializes a new instance of the <see cref="AreaChartAppearance"/> class.
        /// </summary>
        /// <param name="component">IChartComponent interface</param>
        public AreaChartAppearance(IChartComponent component)
            : base(component)
        {
            this.chartTextAppearance = new ChartTextCollection(this);
        }



        /// <summary>
        /// Area Chart line thickness in pixels.
        /// </summary>
        /// <remarks>
        /// <p class="body">If the LineThickness is 0 then the area is filled without the area being outlined.
        /// </p>
        /// </remarks>
        /// <example>
        /// <code source="generalSeriesExamples.cs" region="genSeriesIcon" lang="C#"/>
        /// </example>
        [LocalizedDescription("SR_0")]
        [NotifyParentProperty(true)]
        public int LineThickness
        {
            get
            {
                return this.lineThickness;
            }
            set
            {
                // Values outside 0 to the line chart maximum are rejected before they are stored.
                // A value of 0 fills the area with no outline.
                this.ValidatePropertyInt("LineThickness", value, 0,
                    DefaultConstants.D_LineLineThicknessMax);
                this.lineThickness = value;
                // Every setter here stores the value first and then calls UpdateAll, so the redraw
                // sees the new value.
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the LineThickness property should be serialized.
        /// </summary>
        /// <returns>Returns true if the LineThickness property has been changed from its default value.</returns>
        protected bool ShouldSerializeLineThickness()
        {
            return (this.lineThickness != DefaultConstants.D_AreaChartLineThickness);
        }

        /// <summary>
        /// Resets the LineThickness property to its default value.
        /// </summary>
        public void ResetLineThickness()
        {
            this.LineThickness = DefaultConstants.D_AreaChartLineThickness;
        }
		
        /// <summary>
        /// Area chart line style.
        /// </summary>
        /// <remarks>
        /// <p class="body">Determines the start cap style of the Area Chart</p></remarks>
        /// <example>
        /// <code source="generalSeriesExamples.cs" region="genSeriesIcon" lang="C#"/>
        /// </example>
        [LocalizedDescription("SR_1")]
        [NotifyParentProperty(true)]
        public Shared.Styles.LineCapStyle LineStartCapStyle
        {
            get
            {
                return this.startStyle;
            }
            set
            {
                this.startStyle = value;
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the LineStartCapStyle property should be serialized.
        /// </summary>
        /// <returns>Returns true if the LineStartCapStyle property has been changed from its default value.</returns>
        protected bool ShouldSerializeLineStartCapStyle()
        {
            return (this.startStyle != DefaultConstants.D_AreaChartStartStyle);
        }

        /// <summary>
        /// Resets the LineStartCapStyle property to its default value.
        /// </summary>
        public void ResetLineStartCapStyle()
        {
            this.LineStartCapStyle = DefaultConstants.D_AreaChartStartStyle;
        }

		
        /// <summary>
        /// Area chart line style.
        /// </summary>
        /// <remarks>
        /// <p class="body">Determines the end cap style of the Area Chart</p></remarks>
        /// <example>
        /// <code source="generalSeriesExamples.cs" region="genSeriesIcon" lang="C#"/>
        /// </example>
        [LocalizedDescription("SR_2")]
        [NotifyParentProperty(true)]
        public Shared.Styles.LineCapStyle LineEndCapStyle
        {
            get
            {
                return this.endStyle;
            }
            set
            {
                this.endStyle = value;
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the LineEndCapStyle property should be serialized.
        /// </summary>
        /// <returns>Returns true if the LineEndCapStyle property has been changed from its default value.</returns>
        protected bool ShouldSerializeLineEndCapStyle()
        {
            return (this.endStyle != DefaultConstants.D_AreaChartEndStyle);
        }

        /// <summary>
        /// Resets the LineEndCapStyle property to its default value.
        /// </summary>
        public void ResetLineEndCapStyle()
        {
            this.LineEndCapStyle = DefaultConstants.D_AreaChartEndStyle;
        }

		
        /// <summary>
        /// Area chart line style.
        /// </summary>
        /// <remarks>
        /// <p class="body">This property determines the type of line that will be drawn in the Area Chart</p></remarks>
        /// <example>
        /// <code source="generalSeriesExamples.cs" region="genSeriesIcon" lang="C#"/>
        /// </example>
        [LocalizedDescription("SR_3")]
        [NotifyParentProperty(true)]
        public Shared.Styles.LineDrawStyle LineDrawStyle
        {
            get
            {
                return this.drawStyle;
            }
            set
            {
                this.drawStyle = value;
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the DrawStyle property should be serialized.
        /// </summary>
        /// <returns>Returns true if the DrawStyle property has been changed from its default value.</returns>
        protected bool ShouldSerializeDrawStyle()
        {
            // The name does not match the LineDrawStyle property, so the designer's name lookup
            // will not pair it with that property. Only ShouldSerialize below calls it.
            return (this.drawStyle != DefaultConstants.D_AreaChartDrawStyle);
        }

        /// <summary>
        /// Resets the DrawStyle property to its default value.
        /// </summary>
        public void ResetDrawStyle()
        {
            this.LineDrawStyle = DefaultConstants.D_AreaChartDrawStyle;
        }

		
        /// <summary>
        /// Should we draw midpoint anchors on Area chart.?
        /// </summary>
        /// <remarks>
        /// <p class="body">Used to determine if a midpoint anchor should be drawn on the line of the AreaChart.</p></remarks>
        [NotifyParentProperty(true)]
        [LocalizedDescription("SR_4")]
        public bool MidPointAnchors
        {
            get
            {
                return this.midPointAnchors;
            }
            set
            {
                this.midPointAnchors = value;
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the MidPointAnchors property should be serialized.
        /// </summary>
        /// <returns>Returns true if the MidPointAnchors property has been changed from its default value.</returns>
        protected bool ShouldSerializeMidPointAnchors()
        {
            return (this.midPointAnchors != DefaultConstants.D_AreaChartMidPointAnchors);
        }

        /// <summary>
        /// Resets the MidPointAnchors property to its default value.
        /// </summary>
        public void ResetMidPointAnchors()
        {
            this.MidPointAnchors = DefaultConstants.D_AreaChartMidPointAnchors;
        }

		
        /// <summary>
        /// Gets  the NullHandling enum that specifies how nulls should be treated by this chart type.
        /// </summary>
        /// <remarks>
        /// <p class="body">
        /// NullHandling enum gives two options:
        /// Interpolate option allows the values to be connected across nulls.  Zero option considers
        /// nulls to be zeroes while drawing.
        /// </p>
        /// </remarks>
        /// <example>
        /// <code source="generalExamples.cs" region="genNullHandler" lang="C#"/>
        /// </example>
        [LocalizedDescription("SR_212")]
        [NotifyParentProperty(true)]
        public Shared.Styles.NullHandling NullHandling
        {
            get
            {
                return this.nullHandling;
            }
            set
            {
                this.nullHandling = value;
                this.UpdateAll(false, true);
            }
        }

        /// <summary>
        /// Indicates if the NullHandling property should be serialized.
        /// </summary>
        /// <returns>Returns true if the NullHandling property has been changed from its default value.</returns>
        protected bool ShouldSerializeNullHandling()
        {
            return (this.nullHandling != DefaultConstants.D_NullHandler);
        }

        /// <summary>
        /// Resets the NullHandling property to its default value.
        /// </summary>
        public void ResetNullHandling()
        {
            // Sets the field directly, so unlike the other Reset methods it does not call
            // UpdateAll.
            this.nullHandling = DefaultConstants.D_NullHandler;
        }

        #region ChartText
        /// <summary>
        /// A collection of ChartText objects that will be drawn on the chart.
        /// </summary>
        /// <remarks>
        /// <p class="body">ChartText are visual elements can be used to label or comment on a chart. A program can declare numerous ChartText objects. Each ChartText object is located at specific coordinate pairs specified in pixels. When the chart is rendered, it will display all associated ChartText objects within its client area at their specified coordinates.</p>
        /// <p class="note">Note: When using the ChartText properties you not only need to change the settings in the ChartText Add button but you must also update the Collection Editor. Clicking on the 'Update' button will load the changes you have made to the properties to the chart engine and the preview chart that is embedded in the Properties Window.</p>
        /// </remarks>
        /// <example>
        /// <code source="..\..\Includes\Editors\ChartTextCollectionEditorExamples.cs" region="ChartTextCollectionEditor Example C#" lang="C#"/>
        /// </example>
        [NotifyParentProperty(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [LocalizedDescription("SR_283")]
        public ChartTextCollection ChartText
        {
            get
            {
                return this.chartTextAppearance;
            }
        }
        #endregion

        #region ShouldSerialize/Reset

        #region ShouldSerializeChartText
        /// <summary>
        /// Indicates if the ChartText property should be serialized.
        /// </summary>
        /// <returns>Returns true if the ChartText property has been changed from its default value.</returns>
        protected bool ShouldSerializeChartText()
        {
            if (this.ChartText.Count > 0)
                return true;
            return false;
        }
        #endregion //ShouldSerializeChartText
        #region ResetChartText
        /// <summary>
        /// Resets the ChartText property to its default value.
        /// </summary>
        public void ResetChartText()
        {
            this.ChartText.Clear();
            // Owner reassigned after clearing, so later items still update this appearance.
            this.ChartText.cApp = this;
            this.UpdateAll(false, true);
        }
        #endregion //ResetChartText

		
        #region ShouldSerialize

        [EditorBrowsable(EditorBrowsableState.Never)]
        public override bool ShouldSerialize()
        {
            // Checks each setting in turn and stops at the first one that differs from its
            // default; true means the object must be persisted.
            bool differsFromDefault = ShouldSerializeDrawStyle();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeLineEndCapStyle();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeLineStartCapStyle();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeLineThickness();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeMidPointAnchors();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeNullHandling();
            if (!differsFromDefault)
                differsFromDefault = ShouldSerializeChartText();

            return differsFromDefault;
        }

        #endregion ShouldSerialize

        #endregion ShouldSerialize/Reset
    }
}
