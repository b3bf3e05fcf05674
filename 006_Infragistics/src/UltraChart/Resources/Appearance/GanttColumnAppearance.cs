using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Web.UI;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Core.Primitives;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Maps each Gantt data role to a zero-based column position in the data source. Defaults are 0
	/// through 7 in the order series label, item label, start, end, ID, link-to, percent complete,
	/// owner. No setter checks range or uniqueness, so two roles may point at the same column.
	/// </summary>
	public class GanttColumnAppearance : ChartAppearance
	{

        #region Member variables
        /// <summary>
        /// These initial values must match the DefaultValue attributes, the ShouldSerialize
        /// comparisons and the Reset methods. Changing one default means changing all four places.
        /// </summary>
        private int _seriesLabelsColumnIndex = 0;
        private int _itemLabelsColumnIndex = 1;
        private int _startTimeColumnIndex = 2;
        private int _endTimeColumnIndex = 3;
        private int _idColumnIndex = 4;
        private int _linkToColumnIndex = 5;
        private int _percentCompleteColumnIndex = 6;
        private int _ownerColumnIndex = 7;

		
        #endregion Member variables

        #region Constructor/Destructor
        /// <summary>
        /// Chains to the component constructor with a null component.
        /// </summary>
        public GanttColumnAppearance()
            : this(null)
            { }

        /// <summary>
        /// Initializes a new instance for the given chart component.
        /// </summary>
        public GanttColumnAppearance(IChartComponent component)
            : base(component)
        { }
        #endregion Constructor/Destructor
		
        #region Properties

        #region SeriesLabelsColumnIndex
        /// <summary>
        /// Gets or sets a <see cref="int"/> Value that identifies the column (in the underlying data source) that contains the names of the series.
        /// </summary>        
        [DefaultValue( 0 )]
        [ NotifyParentProperty( true ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ), PersistenceMode( PersistenceMode.Attribute ) ]
        public int SeriesLabelsColumnIndex
        {
            get
            {
                return _seriesLabelsColumnIndex;
            }
            set
            {
                // Stores any integer, including negatives or duplicates of another role's index.
                _seriesLabelsColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeSeriesLabelsColumnIndex()
        {
            // Only a value other than the default 0 is written to markup.
            return SeriesLabelsColumnIndex != 0;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetSeriesLabelsColumnIndex()
        {
            this.SeriesLabelsColumnIndex = 0;
        }
		#endregion SeriesLabelsColumnIndex
		
		#region ItemLabelsColumnIndex
        /// <summary>
        /// Gets or sets a <see cref="int"/> Value that identifies the column (in the underlying data source) that contains the names of the items.
        /// </summary>
        [ DefaultValue( 1 ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ), PersistenceMode( PersistenceMode.Attribute ), NotifyParentProperty( true ) ]
        public int ItemLabelsColumnIndex
        {
            get
            {
                return _itemLabelsColumnIndex;
            }
            set
            {
                _itemLabelsColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeItemLabelsColumnIndex()
        {
            // Compared against 1, the default from the field initializer and DefaultValue
            // attribute.
            return this.ItemLabelsColumnIndex != 1;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetItemLabelsColumnIndex()
        {
            this.ItemLabelsColumnIndex = 1;
        }
		#endregion ItemLabelsColumnIndex
		
		#region StartTimeColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing start time in the appropriate Format values.
        /// </summary>
        [ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ), PersistenceMode( PersistenceMode.Attribute ), NotifyParentProperty( true ), DefaultValue( 2 ) ]
        public int StartTimeColumnIndex
        {
            get
            {
                return _startTimeColumnIndex;
            }
            set
            {
                _startTimeColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeStartTimeColumnIndex()
        {
            // Compared against 2, the start-time default.
            return this.StartTimeColumnIndex != 2;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetStartTimeColumnIndex()
        {
            this.StartTimeColumnIndex = 2;
        }
		#endregion StartTimeColumnIndex
		
		#region EndTimeColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing end time in the appropriate Format values.
        /// </summary>
        [ PersistenceMode( PersistenceMode.Attribute ), DefaultValue( 3 ), NotifyParentProperty( true ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
        public int EndTimeColumnIndex
        {
            get
            {
                return _endTimeColumnIndex;
            }
            set
            {
                _endTimeColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeEndTimeColumnIndex()
        {
            // Compared against 3, the end-time default.
            return this.EndTimeColumnIndex != 3;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetEndTimeColumnIndex()
        {
            this.EndTimeColumnIndex = 3;
        }
		#endregion EndTimeColumnIndex
		
		#region IDColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing the ID of the task.
        /// </summary>
        [ PersistenceMode( PersistenceMode.Attribute ), DefaultValue( 4 ), NotifyParentProperty( true ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
        public int IDColumnIndex
        {
            get
            {
                return _idColumnIndex;
            }
            set
            {
                _idColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeIDColumnIndex()
        {
            // Compared against 4, the ID default.
            return this.IDColumnIndex != 4;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetIDColumnIndex()
        {
            this.IDColumnIndex = 4;
        }
		#endregion IDColumnIndex
		
		#region LinkToColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing the ID of the task this task links to.
        /// </summary>
        [ NotifyParentProperty( true ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ), PersistenceMode( PersistenceMode.Attribute ), DefaultValue( 5 ) ]
        public int LinkToColumnIndex
        {
            get
            {
                return _linkToColumnIndex;
            }
            set
            {
                _linkToColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeLinkToColumnIndex()
        {
            // Compared against 5, the link-to default.
            return this.LinkToColumnIndex != 5;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetLinkToColumnIndex()
        {
            this.LinkToColumnIndex = 5;
        }
		#endregion LinkToColumnIndex
		
		#region PercentCompleteColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing the percent complete of the task.
        /// </summary>
        [PersistenceMode( PersistenceMode.Attribute ), NotifyParentProperty( true ), DefaultValue( 6 ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
        public int PercentCompleteColumnIndex
        {
            get
            {
                return _percentCompleteColumnIndex;
            }
            set
            {
                _percentCompleteColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializePercentCompleteColumnIndex()
        {
            // Compared against 6, the percent-complete default.
            return this.PercentCompleteColumnIndex != 6;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetPercentCompleteColumnIndex()
        {
            this.PercentCompleteColumnIndex = 6;
        }
		#endregion PercentCompleteColumnIndex

		#region OwnerColumnIndex
        /// <summary>
        /// Gets or sets the Zero-Based value that identifies the column containing the team member with which the task is owned.
        /// </summary>
        [PersistenceMode( PersistenceMode.Attribute ), NotifyParentProperty( true ), DefaultValue( 7 ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
        public int OwnerColumnIndex
        {
            get
            {
                return _ownerColumnIndex;
            }
            set
            {
                _ownerColumnIndex = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeOwnerColumnIndex()
        {
            // Compared against 7, the owner default. Adding a new column role needs a matching
            // term in ShouldSerialize and a call in Reset.
            return this.OwnerColumnIndex != 7;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetOwnerColumnIndex()
        {
            this.OwnerColumnIndex = 7;
        }
		#endregion OwnerColumnIndex
        #endregion Properties

        #region Methods

        #region ShouldSerialize
        /// <summary>
        /// Returns true if any of the values needs to be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerialize()
        {
            // True if any single index differs from its default. For example, moving only the
            // owner to column 9 makes the whole object serialize.
            return
                this.ShouldSerializeEndTimeColumnIndex()
                || this.ShouldSerializeIDColumnIndex()
                || this.ShouldSerializeItemLabelsColumnIndex()
                || this.ShouldSerializeLinkToColumnIndex()
                || this.ShouldSerializePercentCompleteColumnIndex()
                || this.ShouldSerializeSeriesLabelsColumnIndex()
                || this.ShouldSerializeStartTimeColumnIndex()
                || this.ShouldSerializeOwnerColumnIndex();
        }
        #endregion ShouldSerialize

        #region Reset
        /// <summary>
        /// Resets all appearance properties to default values.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Reset()
        {
            // Each reset is independent, so the call order does not matter.
            this.ResetEndTimeColumnIndex();
            this.ResetIDColumnIndex();
            this.ResetItemLabelsColumnIndex();
            this.ResetLinkToColumnIndex();
            this.ResetPercentCompleteColumnIndex();
            this.ResetSeriesLabelsColumnIndex();
            this.ResetStartTimeColumnIndex();
            this.ResetOwnerColumnIndex();
        }
        #endregion Reset

        #endregion Methods


    }

}
