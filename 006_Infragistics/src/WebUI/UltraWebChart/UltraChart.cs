/*
 * Implements an ASP.NET data-bound chart control. Its settings live in appearance objects, a
 * ChartCore turns them into scene graphs, and renderers turn those scenes into images, SVG or
 * Flash output plus client script. During a request, OnInit snapshots view state, and
 * LoadViewState and SaveViewState exchange only the changes since that snapshot. OnPreRender
 * registers the client script file, and Render draws the chart, stores the image on disk or in
 * session, fills a script template from a placeholder table and writes it out. The image map built
 * while rendering feeds the tooltip and event arrays sent to the browser, and a postback built
 * from those arrays returns through RaisePostBackEvent to raise the server click events. Printing,
 * presets and SaveTo reuse the same draw-and-render sequence outside the page cycle.
 */
namespace Infragistics.WebUI.UltraWebChart
{
	using System;
	using System.IO;
	using System.Data;
	using System.Xml;
	using System.Drawing;
	using System.Drawing.Design;
	using System.Drawing.Printing;
	using System.Drawing.Imaging;
	using System.Collections;
	using System.Reflection;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Text;

	using Infragistics.WebUI.UltraWebChart.WebChartHelper;
	using Infragistics.UltraChart.Data;
	using Infragistics.UltraChart.Core.Util;
	using Infragistics.UltraChart.Render;
	using Infragistics.UltraChart.Resources;
	using Infragistics.UltraChart.Resources.Appearance;
	using Infragistics.UltraChart.Shared.Events;
	using Infragistics.UltraChart.Shared.Styles;
	using Infragistics.UltraChart.Shared.Exceptions;
	using Infragistics.UltraChart.Core;
	using Infragistics.UltraChart.Core.Layers;
	using Infragistics.UltraChart.Core.Primitives;
	using Infragistics.WebUI.Shared;
	using Infragistics.UltraChart.Render.ActiveImage;

	/// <summary>
	/// The designer treats ChartType as the default property and ChartDataClicked as the default
	/// event. License validation runs through the license provider named here when CreateChart
	/// calls LicenseManager.Validate.
	/// </summary>
	[ 
		DefaultProperty( "ChartType" ), 
		DefaultEvent( "ChartDataClicked" ),
		Designer( typeof( UltraWebChartDesigner ) ),
		Browsable( true ),
		ToolboxBitmap( typeof( UltraChart ) ),
		Infragistics.WebUI.Shared.UltraLicense( "UltraWebChart" ),
		LicenseProviderAttribute(typeof(Infragistics.WebUI.Shared.UltraLicenseProvider)),
		Infragistics.WebUI.Design.IntellisenseTargetNamespace("http://schemas.example/ASPNET/WebControls/WebChart"),
		ToolboxData( "<{0}:UltraChart runat=server></{0}:UltraChart>" )
	]
	public class UltraChart : DataBoundControl, IChartComponent, IPostBackEventHandler, Infragistics.WebUI.Design.IGetClientSideEvents, Infragistics.WebUI.Design.IProvideDesignTimeHtml
		, Infragistics.WebUI.Util.Serialization.ISupportPresetSerialization
		, Infragistics.WebUI.Shared.IUltraLicensedComponent
	{
		/// <summary>
		/// Called by the ASP.NET during design-time to retrieve the HTML markup for a given component.
		/// </summary>
		public string GetDesignTimeHtml()
		{
			// Setting the flag makes IsDesignMode report true while SaveTo draws, so
			// OnInterpolateValues does not throw for a candle chart that has no handler attached.
			// The flag is cleared again after the try block, because SaveTo's exceptions are
			// caught there.
			ForceDesignMode = true;

			string s = "<!-- error generating design time html -->";

			// create temp file, which need not reside in the temp directory, can be anywhere.
			string tmpPath = System.IO.Path.GetTempFileName();

			// build the on screen style for sizing and spacing as the control will be displayed in the VS designer
			// along with setting attributes such as id, on the <img /> tag as well.
			string style = "";
			// Flattens every inline style entry into "key:value; " pairs, for example width 300px
			// becomes "width:300px; ", so the designer preview is sized like the control.
			foreach(string key in this.Style.Keys)
				style += key + ":" + this.Style[key] + "; ";

			// SaveTo draws at WidthInPix by HeightInPix and writes a PNG into the temporary file,
			// which the img tag below then points at.
			try {
				// save it in a temp file
				this.SaveTo(tmpPath, System.Drawing.Imaging.ImageFormat.Png);
			} catch (System.Exception ex) {
				s = "Exception: " + ex.Message + " @" + ex.StackTrace;
			}

			// do file slashed replacements as apropos for edge correctness
			tmpPath = "/" + tmpPath;
			tmpPath = "/" + tmpPath;

			// build the HTML style tag
			s = "<img src=\"file:" + tmpPath + "\" style=\"" + style + "\">";
			ForceDesignMode = false;

			return s;
		}

		/// <summary>
		/// Cache for the preset filter document. It stays null until a load succeeds, so each read
		/// of FilterDocument retries until one does.
		/// </summary>
		private System.Xml.XmlDocument filterDoc = null;

		#region ISupportPresetSerialization Members

		/// <summary>
		/// Explicit interface property that supplies the XML describing which properties preset
		/// save and load may touch. It is read from an embedded resource once and then served from
		/// filterDoc.
		/// </summary>
		System.Xml.XmlDocument Infragistics.WebUI.Util.Serialization.ISupportPresetSerialization.FilterDocument
		{
			get 
			{
				if ( null != this.filterDoc )
					return this.filterDoc;

				// load the description of which properties can be serialized/deserialized 
				// in presets from the resource
				System.Xml.XmlDocument doc = null;
				System.IO.Stream filterXmlStream	 = null;
				System.Xml.XmlTextReader filterXmlTxtReader = null;
				try
				{
					// GetManifestResourceStream returns null when the resource name is absent. The
					// getter then returns null without caching anything.
					filterXmlStream = typeof( UltraChart ).Assembly.GetManifestResourceStream( "Infragistics.WebUI.UltraWebChart.UltraChartPresetMask.xml" );
					if ( null == filterXmlStream )
						return null;

					// filterDoc is only assigned after Load completes. An exception from parsing
					// is swallowed, which leaves the cache null and makes this getter return null.
					filterXmlTxtReader = new System.Xml.XmlTextReader( filterXmlStream );
					if ( null != filterXmlTxtReader )
					{
						doc = new System.Xml.XmlDocument( );
						doc.Load( filterXmlTxtReader );
					}
					this.filterDoc = doc;
				}
                catch (System.Exception )
                { }
				finally
				{
					// The reader is closed before the underlying stream, and both locals are
					// nulled. This runs whether the load succeeded, failed or returned early.
					if ( null != filterXmlTxtReader )
						filterXmlTxtReader.Close( );
					filterXmlTxtReader = null;

					if ( null != filterXmlStream )
						filterXmlStream.Close( );
					filterXmlStream = null;
				}

				return this.filterDoc;
			}
		}

		/// <summary>
		/// saves the preset
		/// </summary>
		/// <param name="filePath">A string representation of the filepath.</param>
		/// <param name="name">A string representation of the preset name.</param>
		/// <param name="desc">A string representation of the preset description.</param>
		/// <param name="presetType">The preset type you are saving.</param>
		public void SavePreset( string filePath, string name, string desc, PresetType presetType )
		{
			// Each SavePreset overload passes this chart and the name, description and preset type
			// to the shared serializer. The overloads differ only in whether the destination is a
			// file path, a TextWriter or a Stream.
			Infragistics.WebUI.Util.Serialization.Serializer.SavePreset( this, filePath, name, desc, presetType );
		}
	
		/// <summary>
		/// saves the preset
		/// </summary>
		/// <param name="xtw">TextWriter that contains the data to put in the preset file.</param>
		/// <param name="name">A string representation of the preset name.</param>
		/// <param name="desc">A string representation of the preset description.</param>
		/// <param name="presetType">The preset type you are saving.</param>
		public void SavePreset( System.IO.TextWriter xtw, string name, string desc, PresetType presetType ) 
		{
			Infragistics.WebUI.Util.Serialization.Serializer.SavePreset( this, xtw, name, desc, presetType );
		}

		/// <summary>
		/// saves the preset
		/// </summary>
		/// <param name="stream">The output stream.</param>
		/// <param name="name">The preset name.</param>
		/// <param name="desc">The preset description.</param>
		/// <param name="presetType">The preset type you are saving.</param>
		public void SavePreset( System.IO.Stream stream, string name, string desc, PresetType presetType )
		{
			Infragistics.WebUI.Util.Serialization.Serializer.SavePreset( this, stream, name, desc, presetType );
		}

		/// <summary>
		/// loads the preset
		/// </summary>
		/// <param name="filePath">The file</param>
		/// <param name="reset">Indicates whether the chart should be reset first</param>
		public void LoadPreset( string filePath, bool reset )
		{
			// Each LoadPreset overload hands the source and the reset flag to the shared
			// serializer. The reset flag says whether the chart is reset before the preset values
			// are applied.
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset( this, filePath, reset );
		}
	
		/// <summary>
		/// loads the preset
		/// </summary>
		/// <param name="xtw">Preset stream</param>
		/// <param name="reset">Indicates whether the chart should be reset first</param>
		public void LoadPreset( System.IO.Stream xtw, bool reset ) 
		{
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset( this, xtw, reset );
		}

		/// <summary>
		/// loads the preset
		/// </summary>
		/// <param name="xtw">A TextReader that contains the data to put in the preset file.</param>
		/// <param name="reset">Indicates whether the chart should be reset first</param>
		public void LoadPreset( System.IO.TextReader xtw, bool reset )
		{
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset( this, xtw, reset );
		}
		#endregion

		#region ISupportInitialize Member
		/// <summary>
		/// While the flag is set, IChartComponent.Invalidate returns at once, so a run of property
		/// assignments during initialization does not mark the core dirty once per assignment.
		/// </summary>
		public void BeginInit() { _ChartInitilizing = true; }
		public void EndInit() 
		{ 
			// The flag is cleared before the single layer-level invalidate. Otherwise that
			// invalidate would be ignored, and the changes made during initialization would not
			// mark the core dirty.
			_ChartInitilizing = false; 
			((IChartComponent)this).Invalidate( CacheLevel.LayerLevelCache );
		}

		#endregion

		#region IGetClientSideEvents Members

		/// <summary>
		/// Returns the same WebEventAppearance object that ClientSideEvents exposes and Render
		/// reads when it builds the client listener script.
		/// </summary>
		public object GetClientSideEvents( ) { return this.webEventAppearance; }

		/// <summary>
		/// The client-side name is the server ID. Render uses the same ID to name the client
		/// object, its listeners and the startup script key.
		/// </summary>
		public string GetClientSideControlName( ) { return this.ID; }
		#endregion

		#region Events

		/// <summary>
		/// Notifies you when data is received that is invalid.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public event InvalidDataEventHandler invalidData;
		/// <summary>
		/// Raised near the end of the ChartType setter. Outside code attaches to it only through
		/// IChartComponent.Subscribe with the "+ChartTypeChanged" and "-ChartTypeChanged" names.
		/// </summary>
		private event ChartTypeChangedEventHandler ChartTypeChanged;

		#endregion //Events

		#region Members

		/// <summary>
		/// Key in a primitive's Tags whose value, when it is an ArrayList, holds the individual
		/// values grouped into a pie or doughnut "others" slice.
		/// </summary>
		private const string OthersTag = "OthersList";

		/// <summary>
		/// True between BeginInit and EndInit. IChartComponent.Invalidate checks it to suppress
		/// invalidation during that window.
		/// </summary>
		private bool _ChartInitilizing;
		/// <summary>
		/// View-state tracker. OnInit takes a snapshot, SaveViewState returns only the differences
		/// from that snapshot, and LoadViewState applies saved differences back onto this chart.
		/// </summary>
		private UltraWebChartDVS dvs;
		/// <summary>
		/// Engine that owns the chart type, layers, data, size and scene graphs. Almost every
		/// property reads from it or invalidates it, and it is created in CreateChart after the
		/// appearance objects.
		/// </summary>
		internal ChartCore chartCore = null;
		/// <summary>
		/// Cached chart layer of the core. The ChartType setter fetches it again because changing
		/// the type can change which layer the core returns.
		/// </summary>
		private Infragistics.UltraChart.Core.Layers.ChartLayer chartLayer;
		private Infragistics.UltraChart.Core.Layers.TitleLayer titleLayer;
		private Infragistics.UltraChart.Core.Layers.BorderLayer borderLayer;
		private Infragistics.UltraChart.Core.Layers.AdornmentLayer adornmentLayer;
		/// <summary>
		/// Local copy of the chart type. GetChartTypePreCore answers from it before the core
		/// exists, and UpdateComponentDesigner uses it to decide which property names stay visible.
		/// </summary>
		ChartType chartType = ChartType.ColumnChart;

		private UltraLicense license;

		/// <summary>
		/// Holds the raw view-state Hashtable from the last LoadViewState. RaisePostBackEvent reads
		/// the "Axis.X.Labels.ItemFormatString" entry from it to restore the axis label format
		/// after a postback.
		/// </summary>
		Hashtable classHashTable = new Hashtable();
		/// <summary>
		/// Names of properties the designer should hide. UpdateComponentDesigner rebuilds the list,
		/// and IChartComponent.GetComponentInfo hands out this same list object.
		/// </summary>
		ArrayList propsToRemove = new ArrayList( );

		//capture the old states.
		string oldAxisLabel;
		/// <summary>
		/// These two fields hold the chart type and X-axis label format as they were just before
		/// saved view state was applied in LoadViewState.
		/// </summary>
		ChartType oldChartType;

		private BorderAppearance borderAppearance = null;
		internal LegendAppearance legendAppearance = null;
		private ColorAppearance colorAppearance = null;
		private ChartGridAppearance gridAppearance = null;
		private DataAppearance dataAppearance = null;
		/// <summary>
		/// One title appearance per side, indexed by the integer value of TitleLocation for Top,
		/// Left, Right and Bottom.
		/// </summary>
		TitleAppearance[] titleAppearance = new TitleAppearance[4];
		private WebTooltipAppearance tooltipAppearance = null;
		/// <summary>
		/// Per-chart-type appearance objects, indexed by the integer value of ChartType. The array
		/// has one slot per ChartType enum member, so every index used must fall below that count.
		/// </summary>
		ChartTypeAppearance[] chartTypeAppearance = new ChartTypeAppearance [ System.Enum.GetValues( typeof( ChartType ) ).Length ];
		private View3DAppearance view3dAppearance = null;
		private StackAppearance stackAppearance = null;
		private DrillDownAppearance drillAppearance = null;
		private WebEventAppearance webEventAppearance = null;

		/// <summary>
		/// Page that serves images kept in session. Render builds session image URLs as this name
		/// plus "?ChartID=" plus an ID plus "&amp;KxRx=" plus the per-render key.
		/// </summary>
		string imagePipePageName = DefaultConstants.D_ImagePipeName;
		/// <summary>
		/// Pixel width and height that the Width and Height properties expose and that every draw
		/// passes to chartCore.SetSize.
		/// </summary>
		int WidthInPix  = DefaultConstants.D_ChartSize.Width;
		int HeightInPix = DefaultConstants.D_ChartSize.Height;

		private string imgurl;  // This property can be set by advanced users, either to their own server,
		// or to modify the generated html.

		string[] userLayerIndex;
		/// <summary>
		/// URL of the client script. OnPreRender takes the directory part of it to locate and
		/// register the script include.
		/// </summary>
		string scriptURLpath = DefaultConstants.D_JavaScriptFileName4;
		bool javaScriptEnabled = DefaultConstants.D_JavaScriptEnabled;
		/// <summary>
		/// Transform applied to the renderer's 3D device before each render. The ChartType setter
		/// resets it and flattens one axis to a quarter for the stacked 3D bar and column types.
		/// </summary>
		internal Matrix3D stackXform = new Matrix3D();
		/// <summary>
		/// GDI renderer that produces the bitmap. Each render sets its background colour and its
		/// device3d world transform before calling RenderChart.
		/// </summary>
		ChartRender renderCS = null;
		SvgContainer svgContainer = null;
		FlashContainer flashContainer = null;
		/// <summary>
		/// Builds the client image map from rendered scenes. It is only called when
		/// RenderActiveImage is true.
		/// </summary>
		ActiveImageRender renderAI = null;
		string mChartImagesPath = "ChartImages";

		/// <summary>
		/// Client image map, cleared at the start of every Render. The tooltip and event arrays are
		/// built by walking its shapes, so they only contain primitives the active-image renderer
		/// added in the same render.
		/// </summary>
		private Infragistics.UltraChart.Render.ActiveImage.CIMMap map = new Infragistics.UltraChart.Render.ActiveImage.CIMMap();
		private string _ScrollBarImagesPrefix = DefaultConstants.DefScrollBarImagesPrefix;
		/// <summary>
		/// Last cache level passed to IChartComponent.Invalidate. It is recorded even for levels
		/// that do not dirty the core.
		/// </summary>
		private CacheLevel cacheLevel;

		/// <summary>
		/// One shared generator for all instances. Render draws four bytes from it for each render
		/// to build the key appended to image URLs and stored next to session images.
		/// </summary>
		private static readonly System.Security.Cryptography.RandomNumberGenerator randomizer = System.Security.Cryptography.RandomNumberGenerator.Create();

		/// <summary>
		/// Delegate behind IChartComponent.ChartType. CreateChart switches it from the local field
		/// to the core once the core has been built.
		/// </summary>
		private ChartTypeAccessor getChartType;

		/// <summary>
		/// Sets the ID before CreateChart runs, so anything built during construction already sees
		/// the ID.
		/// </summary>
		public UltraChart( string ID ) 
		{
			this.ID = ID;
			this.CreateChart( );
		}

		public UltraChart()
		{
			this.CreateChart( );
		}

		/// <summary>
		/// The construction order matters. Appearance objects must exist before the core, which is
		/// built with this component, and the renderers, designer list and deployment scenario need
		/// the core. The Y-axis label setting at the end needs the grid appearance.
		/// </summary>
		private void CreateChart( )
		{
			// LicenseManager.Validate throws LicenseException when no valid license is available,
			// which stops construction before anything else is built.
			license = (UltraLicense)System.ComponentModel.LicenseManager.Validate(typeof(UltraChart),this);

			// While the appearance objects and core are being created, IChartComponent.ChartType
			// must not touch chartCore, which is still null, so it reads the local field instead.
			getChartType = new ChartTypeAccessor( GetChartTypePreCore );
			this.CreateAppearanceObjects  ();
			this.chartCore = new ChartCore( this );
			this.renderAI = new ActiveImageRender( this, this.chartCore );
			this.svgContainer = new SvgContainer( );
			this.flashContainer = new FlashContainer( );
			// From here on, IChartComponent.ChartType reports the core's chart type, which the
			// ChartType property also reads.
			getChartType = new ChartTypeAccessor( GetChartTypePostCore );

			this.dvs = new UltraWebChartDVS();

			// Default the Chart size to something instead of 1,1
			this.chartCore.SetSize( this.WidthInPix , this.HeightInPix );
			// set the version for the environment
			this.chartCore.Environment[ "WEB_VERSION" ] = "5.0";
			string typeVersion = "";
			typeVersion += "BETA ";
			typeVersion += "GAC_ABLE ";
			this.chartCore.Environment[ "VERSION_TYPE" ] = typeVersion;

			// The GDI renderer is built after the core. The public ChartDrawItem event forwards to
			// it, so it must exist before anyone subscribes.
			this.renderCS = new ChartRender( this );

			//you will work primarly with the following layers.
			this.chartLayer = chartCore.GetChartLayer( );
			// The title, border and adornment layers are fetched once here. BackColor and the
			// background image properties work directly on borderLayer.
			this.titleLayer = chartCore.GetTitleLayer( );
			this.borderLayer = chartCore.GetBorderLayer( );
			this.adornmentLayer = chartCore.GetAdornmentLayer( );

			// Builds the initial list of hidden designer properties for the default chart type and
			// refreshes the type descriptor.
			this.UpdateComponentDesigner( );

			double[] tmp = { 1 , 2 };
			ArrayToChartAdapter AIDSTmp = new ArrayToChartAdapter( tmp );
			CIMMap imMap = new CIMMap( );

			// Starts the stack transform in its reset state, the same state the ChartType setter
			// restores before applying any per-type scaling.
			stackXform.unit();

			// The deployment scenario decides where Render stores images and which URLs it emits.
			// It is given this chart as its owner.
			this.deploymentScenario = new WebDeploymentScenario( this );

			// Runs last because it reaches the Y axis through Axis, whose grid appearance
			// CreateAppearanceObjects has already created.
			Axis.Y.Labels.Orientation = TextOrientation.Horizontal;
		}

		/// <summary>
		/// Used only while the core does not exist yet. It returns the field, which still holds its
		/// ColumnChart initializer at that point.
		/// </summary>
		private Infragistics.UltraChart.Shared.Styles.ChartType GetChartTypePreCore( 
			)
		{
			return this.chartType;
		}

		/// <summary>
		/// Normal accessor after construction. It returns whatever chart type the core currently
		/// holds.
		/// </summary>
		private Infragistics.UltraChart.Shared.Styles.ChartType GetChartTypePostCore( 
			)
		{
			return this.chartCore.ChartType;
		}

		/// <summary>
		/// Fills the appearance fields and the chart-type slots. Types not assigned here, such as
		/// the stacked, step, AreaChart3D, LineChart3D and PieChart3D types, keep a null slot, so
		/// properties that read a slot must use one that is filled.
		/// </summary>
		private void CreateAppearanceObjects( )
		{
			this.stackAppearance = new StackAppearance( this );
			this.borderAppearance = new BorderAppearance( this );
			this.gridAppearance = new ChartGridAppearance( this );
			this.legendAppearance = new LegendAppearance( this );
			this.view3dAppearance = new View3DAppearance( this );
			// Each title is created with its location and the text orientation for that side:
			// horizontal for top and bottom, vertical left-facing for left and vertical
			// right-facing for right.
			this.titleAppearance[ (int)TitleLocation.Top ] = new TitleAppearance( this, TitleLocation.Top, TextOrientation.Horizontal );
			this.titleAppearance[ (int)TitleLocation.Left ] = new TitleAppearance( this, TitleLocation.Left, TextOrientation.VerticalLeftFacing );
			this.titleAppearance[ (int)TitleLocation.Right ] = new TitleAppearance( this, TitleLocation.Right, TextOrientation.VerticalRightFacing );
			this.titleAppearance[ (int)TitleLocation.Bottom ] = new TitleAppearance( this, TitleLocation.Bottom, TextOrientation.Horizontal );
			this.dataAppearance = new DataAppearance( this );
			this.tooltipAppearance = new WebTooltipAppearance( this );

			// create the chart type appearance objects
			this.chartTypeAppearance[ (int)ChartType.LineChart ]			= new LineChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ScatterChart ]			= new ScatterChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.BarChart ]				= new BarChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ColumnChart ] = new ColumnChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.BubbleChart ] = new BubbleChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.AreaChart ] = new AreaChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.HeatMapChart ] = new HeatMapChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.HeatMapChart3D ] = new HeatMapChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ColumnLineChart ] = new ColumnLineChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ScatterLineChart ] = new ScatterLineAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.PieChart ] = new PieChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.RadarChart ] = new RadarChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.DoughnutChart ] = new DoughnutChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.SplineChart ] = new SplineChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.SplineAreaChart ] = new SplineAreaChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.CandleChart ] = new CandleChartAppearance( this );


			// The 3D bar and column types get their own appearance classes, while HeatMapChart3D
			// above reuses the HeatMapChartAppearance class in its own slot.
			this.chartTypeAppearance[ (int)ChartType.BarChart3D ]			 = new BarChart3DAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ColumnChart3D ]		 = new ColumnChart3DAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.SplineChart ] = new SplineChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.GanttChart ] = new GanttChartAppearance( this );
			
			this.chartTypeAppearance[ (int)ChartType.PolarChart ] = new PolarChartAppearance( this );
			this.chartTypeAppearance[ (int)ChartType.ParetoChart ] = new ParetoChartAppearance( this );

			// WebEventAppearance is the only appearance here created without a reference to this
			// chart.
			this.drillAppearance = new DrillDownAppearance( this );
			this.webEventAppearance = new WebEventAppearance( );
			this.colorAppearance = new ColorAppearance( this );
			this._annotations = new AnnotationsAppearance( this );
			this._effects = new EffectsAppearance( this );
			
			// The composite appearance fills the Composite slot. CompositeChart and Series read it
			// through that slot.
			this.chartTypeAppearance[ (int)ChartType.Composite ] = new CompositeChartAppearance( this );
		}

		#endregion // Members

		/// <summary>
		/// This event is fired when the UltraChart requests an operation for interpolating
		/// values to plot when the selected chart type is CandleChart.
		/// </summary>
		public event Infragistics.UltraChart.Shared.Events.InterpolateValuesEventHandler InterpolateValues;

		/// <summary>
		/// Candle charts ask for interpolated values through this hook. With no InterpolateValues
		/// handler, it throws InvalidOperationException at run time, but in design mode, including
		/// the forced mode used by GetDesignTimeHtml, it quietly does nothing.
		/// </summary>
		void IChartComponent.OnInterpolateValues( InterpolateValuesEventArgs e )
		{
			if (null == this.InterpolateValues)
			{
				if (!IsDesignMode())
					throw new System.InvalidOperationException(SR.GetString("SR_2001"));
			}
			else 
			{
				this.InterpolateValues( this, e );
			}
		}

		/// <summary>
		/// The snapshot is taken before base.OnInit and before view state loads, so later change
		/// tracking is measured against the declared settings.
		/// </summary>
		protected override void OnInit(System.EventArgs evt)
		{
			if ( EnableViewState )
				dvs.TakeSnapshotOfState( this );

			// Prepares the core's layers and legends for a composite chart before the base
			// initialization runs.
			if ( null != this.chartCore )
				this.chartCore.InitializeLayersAndLegendsForCompositeChart( );

			base.OnInit( evt );
        }

		/// <summary>
		/// Loads view state only when it is enabled. The state object must be a Hashtable, because
		/// the cast below throws InvalidCastException for anything else.
		/// </summary>
		protected override void LoadViewState(object state)
		{
			if ( EnableViewState ) {
				classHashTable = (Hashtable) state;
				// Captured before dvs applies the saved changes, so these fields keep the values
				// the chart had before loading.
				this.oldChartType = this.ChartType;
				this.oldAxisLabel = this.Axis.X.Labels.ItemFormatString;
				// Applies the saved property differences onto this chart through the view-state
				// tracker.
				dvs.LoadViewState( this, state );
    		}
        }

		protected override object SaveViewState() 
		{
			object rtn = null;

			if ( EnableViewState ) 
			{
				// Returns only what differs from the OnInit snapshot. With view state disabled,
				// the method returns null and nothing is persisted.
				rtn = dvs.GetChangesSinceLastSnapshot( this );
			}

			return rtn;
		}


		/// <summary>
		/// Notifies the designer of the state of data
		/// </summary>
		private void UpdateComponentDesigner()
		{
			// Starts by hiding every chart-type appearance property, named after every ChartType
			// member, plus StackChart, then un-hides the ones that apply to the current type.
			// ArrayList.Remove does nothing for a name that is not in the list.
			this.propsToRemove.Clear();

			this.propsToRemove.AddRange( System.Enum.GetNames( typeof( ChartType ) ) );
			this.propsToRemove.Add( "StackChart" );

			// The Section508 property stays hidden in the designer unless Section508Compliant is
			// true.
			if ( !this.Section508Compliant )
				this.propsToRemove.Add( "Section508" );

			string currentChart = this.chartType.ToString( );
			string currChartLowerCase = currentChart.ToLower( );
			// For stacked types, the StackChart property and the matching base-type property stay
			// visible. For example, StackColumnChart lower-cases to "stackcolumnchart", which
			// contains "stack" and "column", so StackChart and ColumnChart are both removed from
			// the hidden list.
			if ( currChartLowerCase.IndexOf( "stack" ) > -1 )
			{
				this.propsToRemove.Remove( "StackChart" );
				// The substring tests run in this order because names overlap:
				// "stacksplineareachart" also contains "area", "spline" and "line", so
				// "splinearea" is tested before "area", and "spline" before "line".
				// StackSplineChart then matches "spline" and reveals SplineChart.
				if ( currChartLowerCase.IndexOf( "bar" ) > -1 )
					this.propsToRemove.Remove( "BarChart" );
				else if ( currChartLowerCase.IndexOf( "column" ) > -1 )
					this.propsToRemove.Remove( "ColumnChart" );
				else if ( currChartLowerCase.IndexOf( "splinearea" ) > -1 )
					this.propsToRemove.Remove( "SplineAreaChart" );
				else if ( currChartLowerCase.IndexOf( "area" ) > -1 )
					this.propsToRemove.Remove( "AreaChart" );
				else if ( currChartLowerCase.IndexOf( "spline" ) > -1 )
					this.propsToRemove.Remove( "SplineChart" );
				else if ( currChartLowerCase.IndexOf( "line" ) > -1 )
					this.propsToRemove.Remove( "LineChart" );
			}

			// Step line and step area charts reveal the LineChart property and the TimeAxisStyle
			// name.
			if ( this.chartType == ChartType.StepLineChart || this.chartType == ChartType.StepAreaChart )
			{
				this.propsToRemove.Remove( "LineChart" );
				this.propsToRemove.Remove( "TimeAxisStyle" );
			}

			if ( this.ChartType == ChartType.GanttChart 
				|| this.ChartType == ChartType.Composite 
			   )
				this.propsToRemove.Remove( "TimeAxisStyle" );

			// Removes the name of the current chart type itself, so for example ColumnChart stays
			// visible when the chart is a column chart.
			this.propsToRemove.Remove( currentChart );

			// Makes the designer query the component's properties again, so the new hidden list
			// takes effect at once.
			System.ComponentModel.TypeDescriptor.Refresh( this );
		}

		/// <summary>
		/// Passing null for both makes the PrintDocument keep its default printer and default page
		/// settings.
		/// </summary>
		public void PrintChart( )
		{
			this.PrintChart( null , null );
		}

		public void PrintChart( PrinterSettings printer , PageSettings page )
		{
			try
			{
				// A new PrintDocument is built for each call. Only non-null settings replace its
				// defaults, and Chart_PrintPage draws the single page.
				PrintDocument document = new PrintDocument();
				if ( printer != null )
					document.PrinterSettings = printer;
				if ( page != null )
					document.DefaultPageSettings = page;
				document.PrintPage  += new PrintPageEventHandler( Chart_PrintPage );
				document.Print();
			}
			catch ( Exception ex )
			{
				throw ex;
			}
		}

		/// <summary>
		/// Draws the chart sized to the page's margin rectangle on a white background, then
		/// restores the core to WidthInPix by HeightInPix so the next web render uses the control
		/// size.
		/// </summary>
		private void Chart_PrintPage(object sender, PrintPageEventArgs ev)
		{
			Graphics graph = ev.Graphics;
			Size oldSize = new Size( this.WidthInPix , this.HeightInPix );
			int width = 0 ;
			int height = 0 ;
			Bitmap image;
			width = ev.MarginBounds.Width;
			height = ev.MarginBounds.Height;

			// The core is resized to the margin bounds before drawing, so the layout is computed
			// for the printed size rather than for the control size.
			this.chartCore.SetSize( width , height );
			//draw the image.
			this.chartCore.DrawChart();
			this.renderCS.BackColor = System.Drawing.Color.White;

			// Uses the same stack transform as web rendering, so stacked 3D charts keep their
			// flattened depth on paper.
			this.renderCS.device3d.WorldTransform = this.stackXform;

			this.renderCS.RenderChart( this.chartCore.SceneGraph , width, height );
			image = this.renderCS.GetImage( );
			// The full bitmap, from 0,0 to width by height, is drawn into the margin bounds at the
			// same pixel size.
			graph.DrawImage( image , ev.MarginBounds , 0 , 0 , width , height , GraphicsUnit.Pixel );

			this.chartCore.SetSize( oldSize.Width , oldSize.Height );
			// Always prints exactly one page.
			ev.HasMorePages = false;
		}

		/// <summary>
		/// Specifies the path to files associated with charts.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), LocalizedDescription( "Web_SR_51" )]
		public string ChartImagesPath
		{
			// Base URL for auxiliary chart images. Render builds the crosshair image URL as this
			// path plus "/1x1.GIF" and also passes the path itself to the client script.
			get { return this.mChartImagesPath; }
			set {this.mChartImagesPath = value;}
		}

		protected bool ShouldSerializeChartImagesPath()
		{
			// Serializes only when the path differs from "ChartImages", the value the field starts
			// with and that ResetChartImagesPath restores.
			return !mChartImagesPath.Equals("ChartImages");
		}

		public void ResetChartImagesPath()
		{
			ChartImagesPath = "ChartImages";
		}

		/// <summary>
		/// Scrolling is used only when this is true, JavaScript is enabled and the chart type maps
		/// to a scroll type below 3. Primitives also returns the scroll scene instead of the main
		/// scene while it is true.
		/// </summary>
		private bool mEnableScrollBar = false;
		/// <summary>
		/// Indicates or sets the value whether to display scrollbars or not.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), LocalizedDescription( "Web_SR_43" )]
		public bool EnableScrollBar
		{
			get	{ return this.mEnableScrollBar; }
			set	{ this.mEnableScrollBar = value; }
		}

		protected bool ShouldSerializeEnableScrollBar()
		{
			return mEnableScrollBar;
		}

		public void ResetEnableScrollBar()
		{
			mEnableScrollBar = false;
		}

		/// <summary>
		/// Identifies the location of the JavaScript file that UltraChart references.
		/// </summary>
		[LocalizedCategory( "LC_JavaScript" )]
		[LocalizedDescription( "Web_SR_2" )]
		public string JavaScriptFileName
		{
			// Stores the script URL used by OnPreRender. Only its directory part, up to the last
			// slash, is used to locate the script.
			get	{ return this.scriptURLpath; }
			set	{ this.scriptURLpath = value; }
		}

		[ LocalizedCategory( "Web_SR_1" ), LocalizedDescription( "ScrollBarImagesPrefix" )]
		public string ScrollBarImagesPrefix
		{
			// Prefix passed to the client scroll bars. When it is null or empty, Render emits no
			// scroll bar image assignment.
			get	{ return this._ScrollBarImagesPrefix; }
			set	{ this._ScrollBarImagesPrefix = value; }
		}

		public bool ShouldSerializeScrollBarImagesPrefix()
		{
			return this._ScrollBarImagesPrefix != DefaultConstants.DefScrollBarImagesPrefix;
		}

		public void ResetScrollBarImagesPrefix()
		{
			this.ScrollBarImagesPrefix = DefaultConstants.DefScrollBarImagesPrefix;
		}

		/// <summary>
		/// Indicates if JavaScript is enabled.
		/// </summary>
		[ LocalizedCategory( "LC_JavaScript" ), DefaultValue( true ) ]
		public bool JavaScriptEnabled
		{
			// When false, Render writes a plain img tag, registers no startup script and never
			// takes the scrolling path.
			get{ return this.javaScriptEnabled;}
			set{ this.javaScriptEnabled = value; }
		}

		protected bool ShouldSerializeJavaScriptFileName()
		{
			return JavaScriptFileName != DefaultConstants.D_JavaScriptFileName4;
		}

		protected bool ShouldSerializeJavaScriptEnabled()
		{
			// Returns true only when the value differs from DefaultConstants.D_JavaScriptEnabled.
			return (JavaScriptEnabled == DefaultConstants.D_JavaScriptEnabled) ? false: true;
		}

		public void ResetJavaScriptFileName()
		{
			JavaScriptFileName = DefaultConstants.D_JavaScriptFileName4;
		}

		public void ResetJavaScriptEnabled()
		{
			JavaScriptEnabled = DefaultConstants.D_JavaScriptEnabled;
		}

		/// <summary>
		/// Render overwrites this with the resolved file or image-pipe URL whenever it stores an
		/// image, so a value set beforehand does not survive a render that stores one.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		[Browsable( false )]
		public string ImageUrl
		{
			get
			{
				return this.imgurl;
			}
			set
			{
				this.imgurl = value;	
			}

		}

		/// <summary>
		/// Gets or sets the client-side event handlers.
		/// </summary>
		[TypeConverterAttribute(typeof(ExpandableObjectConverter))]
		[ PersistenceMode( PersistenceMode.InnerProperty ),  LocalizedCategory( "LC_Behavior" ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription("Web_SR_3") ]
		public WebEventAppearance ClientSideEvents
		{
			get
			{
				return this.webEventAppearance;
			}
			set
			{
				// A null value is replaced with an empty WebEventAppearance, so Render can read
				// the ClientOn*.Length members without a null check.
				if ( value == null )
					value = new WebEventAppearance( );
				this.webEventAppearance = value;
			}
		}

		/// <summary>
		/// ShouldSerialize on the event appearance decides both designer persistence and, through
		/// RenderActiveImage, whether an image map is emitted when no tooltip is shown and no
		/// server click handler is attached.
		/// </summary>
		protected bool ShouldSerializeClientSideEvents()
		{
			return this.webEventAppearance.ShouldSerialize();
		}
		
		#region ToolTips

		/// <summary>
		/// The primitive's Value must be an object array with at least four entries: inner right,
		/// outer right, inner left and outer left. A null entry deletes its keyword tag from the
		/// format, and a non-null entry is published to the core environment for LabelFormatter.
		/// </summary>
		private string DrawHeatMap3DSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive ) 
		{	
			object[] value = (object[])highlightPrimitive.Value;
			int index = 0;
			int iend = 0;
			string temp = "";
			if ( value[0] == null )
			{
				// Deletes the whole tag from the opening "<DATA_VALUE_INNERRIGHT" to the next ">".
				// For example, "A <DATA_VALUE_INNERRIGHT:0.#> B" becomes "A  B", so an absent
				// neighbour value prints nothing rather than a stale or empty keyword.
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_INNERRIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					// String.Replace removes every copy of that exact tag text, not only the first
					// one found.
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_INNERRIGHT]	= value[0];
			}
			if ( value[1] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_OUTERRIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_OUTERRIGHT]	= value[1];
			}
			if ( value[2] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_INNERLEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_INNERLEFT]	= value[2];
			}
			if ( value[3] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_OUTERLEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_OUTERLEFT]	= value[3];
			}
			// The generic DATA_VALUE keyword is taken from the third slot, the inner left value,
			// even when that slot is null.
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[2];
			return toolTipFormatString;
		}

		/// <summary>
		/// Scatter primitives carry an object array of at least two entries, X then Y. The format
		/// string is returned unchanged, and only the environment is filled.
		/// </summary>
		private string DrawScatterSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive )
		{
			object[] value = (object[])highlightPrimitive.Value;
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_X]	= value[0];
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_Y]	= value[1];
			return toolTipFormatString;
		}

		/// <summary>
		/// Bubble primitives carry X, Y and radius. The radius, the third slot, is published both
		/// as the radius keyword and as the generic DATA_VALUE.
		/// </summary>
		private string DrawBubbleSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive ) 
		{	
			object[] value = (object[])highlightPrimitive.Value;
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_X]	= value[0];
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_RADIUS]	= value[2];
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_Y]	= value[1];
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[2];
			return toolTipFormatString;
		}

		/// <summary>
		/// Gantt primitives carry a DateTime array whose first two entries are start and end.
		/// DATA_VALUE becomes "start ... end" in short-date form, for example "1/2/2001 ...
		/// 1/9/2001" with a US culture.
		/// </summary>
		private string DrawGanttSpecificToolTips ( string toolTipFormatString , Primitive primitiveUnderObservation ) 
		{	
			// The cast requires Value to be a DateTime array, and any other type throws
			// InvalidCastException.
			DateTime [] value = (DateTime [])primitiveUnderObservation.Value;
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[0].ToShortDateString ( ) + " ... " + value[1].ToShortDateString ( );
			chartCore.Environment["START_TIME"]	= value[0];
			chartCore.Environment["END_TIME"]	= value[1];
			
			// The time entry index is copied only when the primitive has Tags with that key, so
			// GanttChart primitives without it still get a tooltip.
			if ( null != primitiveUnderObservation.Tags && primitiveUnderObservation.Tags.ContainsKey( "TIME_ENTRY_INDEX" ) )
				chartCore.Environment["TIME_ENTRY_INDEX"]	= primitiveUnderObservation.Tags["TIME_ENTRY_INDEX"];

			return toolTipFormatString;
		}

		/// <summary>
		/// Area primitives carry left, centre and right values. A null Value yields an empty
		/// tooltip, a null side deletes its tag from the format, and the centre becomes DATA_VALUE.
		/// </summary>
		private string DrawAreaSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive ) 
		{	
			object[] value = (object[])highlightPrimitive.Value;
			int index = 0;
			int iend = 0;
			string temp = "";

			if ( value == null )
				return "";

			// Slot 0 is the left neighbour. When it is null, the first "<DATA_VALUE_LEFT" tag up
			// to its ">" is cut from the format.
			if ( value[0] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_LEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_LEFT]	= value[0];
			}
			// Slot 2 is the right neighbour and slot 1 the point itself. RaisePostBackEvent picks
			// entry index 1 for area charts to match this layout.
			if ( value[2] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_RIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_RIGHT]	= value[2];
			}
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[1];
			return toolTipFormatString;
		}

		/// <summary>
		/// 3D area primitives carry left and right values only, and DATA_VALUE is set from the left
		/// slot. Unlike the 2D version, there is no null check on Value itself.
		/// </summary>
		private string DrawArea3DSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive ) 
		{	
			object[] value = (object[])highlightPrimitive.Value;
			int index = 0;
			int iend = 0;
			string temp = "";

			if ( value[0] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_LEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_LEFT]	= value[0];
			}
			if ( value[1] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_RIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_RIGHT]	= value[1];
			}
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[0];
			return toolTipFormatString;
		}

		/// <summary>
		/// Heat map primitives carry four corner values in top-left, top-right, bottom-left and
		/// bottom-right order. Null corners lose their tag, and the top-left value becomes
		/// DATA_VALUE.
		/// </summary>
		private string DrawHeatMapSpecificToolTips ( string toolTipFormatString , Primitive highlightPrimitive ) 
		{	
			object[] value = (object[])highlightPrimitive.Value;
			int index = 0;
			int iend = 0;
			string temp = "";
			if ( value[0] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_TOPLEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_TOPLEFT]	= value[0];
			}
			if ( value[1] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_TOPRIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_TOPRIGHT]	= value[1];
			}
			if ( value[2] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_BOTTOMLEFT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_BOTTOMLEFT]	= value[2];
			}
			if ( value[3] == null )
			{
				index = toolTipFormatString.IndexOf( "<DATA_VALUE_BOTTOMRIGHT" );
				if ( index > -1 )
				{
					iend = toolTipFormatString.IndexOf( ">" , index );
                    temp = toolTipFormatString.Substring(index, iend - index + 1);
					toolTipFormatString = toolTipFormatString.Replace( temp , "" );
				}
			} 
			else 
			{
				chartCore.Environment[DefaultConstants.ENV_DATA_VALUE_BOTTOMRIGHT]	= value[3];
			}
			chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= value[0];
			return toolTipFormatString;
		}

		/// <summary>
		/// Convenience overload with no primitive, so the others list is taken from the current
		/// chart layer.
		/// </summary>
		protected string DoMultiValueLabellingForPieChartsToolTips( string toolTipFormatString )
		{
			return this.DoMultiValueLabellingForPieChartsToolTips( toolTipFormatString, null );
		}

		/// <summary>
		/// Replaces the first "&lt;DATA_VALUE...&gt;" tag with one formatted copy per value in the
		/// others list, joined by ", ". For a list of 3 and 5 and the format "Other:
		/// &lt;DATA_VALUE:#&gt;", the result is "Other: 3, 5".
		/// </summary>
		protected string DoMultiValueLabellingForPieChartsToolTips( string toolTipFormatString, Primitive prim )
		{
			ArrayList othersList;
			// A list stored on the primitive itself wins. Otherwise the list comes from the chart
			// layer, which is cast to PieLayer for pie and doughnut charts and to Pie3DLayer for
			// every other type, so the layer must really be of that type.
			if ( null != prim && null != prim.Tags 
				&& prim.Tags.ContainsKey( OthersTag ) && prim.Tags[ OthersTag ] is ArrayList )
			{
				othersList = prim.Tags[OthersTag] as ArrayList;
			}
			else if ( this.chartCore.ChartType == ChartType.PieChart 
				|| chartCore.ChartType == ChartType.DoughnutChart )
			{
				PieLayer pie2d = (PieLayer)chartCore.GetChartLayer();
				othersList = pie2d.GetOthersListValue( );
			}
			else
			{
				Pie3DLayer pie3d = (Pie3DLayer)chartCore.GetChartLayer();
				othersList = pie3d.GetOthersListValue( );
			}
			string newStr = "";
			// A null or empty list returns the format unchanged. So does a format with no
			// "<DATA_VALUE" tag, which returns before anything is substituted.
			if ( null != othersList && othersList.Count > 0 ) 
			{
				IEnumerator numEnum = othersList.GetEnumerator();
				int beginIndex = toolTipFormatString.IndexOf("<DATA_VALUE");
				if ( beginIndex < 0 )
					return toolTipFormatString;
				int endIndex = toolTipFormatString.IndexOf(">",beginIndex );
                // Assumes a ">" follows the opening tag. The extracted text, such as
                // "<DATA_VALUE:#>", is formatted once per list entry.
                string dataValueStr = toolTipFormatString.Substring(beginIndex, endIndex - beginIndex + 1);
				while ( numEnum.MoveNext() )
				{
					// Each list entry is unboxed as a double, so entries of any other boxed type
					// throw InvalidCastException.
					chartCore.Environment[DefaultConstants.ENV_DATA_VALUE]	= (double)numEnum.Current;
					newStr = newStr + LabelFormatter.replaceKeywords( chartCore.Environment , dataValueStr ) + ", ";
				}
				// Drops the trailing ", " left after the last entry. The list is known to be
				// non-empty here, so at least two characters are present.
				newStr = newStr.Remove(newStr.Length - 2 , 2 );
				// Replace swaps every occurrence of the exact tag text for the joined values.
				toolTipFormatString	= toolTipFormatString.Replace( dataValueStr , newStr );
			}
			return toolTipFormatString;
		}

		public void ResetClientSideEvents()
		{
			//don't go back to default cause this resets the height and width since they are not checked for serialization.
			this.ClientSideEvents.Reset( );
		}

		#endregion

		#region PreRender and Render
		/// <summary>
		/// Works out the script directory, substitutes a configured directory when the default one
		/// is in use, and registers the client script include once per page under a fixed key.
		/// </summary>
		protected override void OnPreRender(System.EventArgs e)
		{
			Hashtable transHash = new Hashtable();
			string vdir = "";
			int iLastSlash = -1;
			/* For Admin VDIR Setup */
			if ( this.scriptURLpath != null  )
			{
				// The directory is everything up to and including the last slash, for example
				// "/js/chart.js" gives "/js/". A URL with no slash leaves vdir empty.
				iLastSlash = this.scriptURLpath.LastIndexOf("/");
				if ( iLastSlash > -1 )
				{
					vdir = scriptURLpath.Substring(0, (iLastSlash + 1));
				}
			}

			// Only when the directory equals the built-in default is the "infragistics.web"
			// configuration section checked. A non-empty javaScriptDirectory value there replaces
			// it.
			if(vdir == DefaultConstants.D_JavaScriptDirectory )
			{	
				// test the config for a different default value, use it if found.
				Hashtable configHashTable = System.Configuration.ConfigurationSettings.GetConfig("infragistics.web") as Hashtable;
				if( null != configHashTable )
				{
					string configDir = configHashTable["javaScriptDirectory"] as string;
					// A slash is appended and any doubled slash collapsed, so "/scripts" and
					// "/scripts/" both become "/scripts/".
					if( null != configDir && configDir.Length > 0)
						vdir = (configDir + "/").Replace("//", "/");
				}
			}

			// This table is local to OnPreRender and is not read again here.
			transHash["{$scriptPath}"] = Infragistics.WebUI.Shared.Util.ClientScript.ResolveUrl(vdir, this);

			// Nothing is registered without a page, or when JavaScript is disabled.
			if ( this.JavaScriptEnabled && this.Page != null )
			{
				// The javascript client file can be embedded as a resource in the assembly. 
				String resourceName = "Infragistics.WebUI.UltraWebChart.js.";
				string jsDefaultFileName = "ig_webchart.js";
				string jsPath;
				// An empty directory passes an empty path. Otherwise the path is the directory
				// plus "ig_webchart.js", alongside the embedded resource name built from the same
				// file name.
				if ( vdir == "" )
					jsPath = "";
				else
					jsPath = "ig_webchart.js";

				Infragistics.WebUI.Shared.Util.ClientScript.ResolveAndRegisterClientScriptInclude(
					DefaultConstants.D_JavaScriptFileName4,
					resourceName + jsDefaultFileName,
					vdir + jsPath,
					jsDefaultFileName,
					this,
					"IGWBC"
					);
			}

			base.OnPreRender (e);
		}

		/// <summary>
		/// True when an image map must be emitted: whenever tooltips are not set to Never, or, when
		/// they are, if a ChartDataClicked handler exists or any client-side event is set.
		/// </summary>
		private bool RenderActiveImage
		{
			get
			{
				if ( this.tooltipAppearance.Display == TooltipDisplay.Never )
				{
					// With tooltips off and no ChartDataClicked subscriber, the decision falls to
					// whether any ClientSideEvents value differs from its default.
					if ( null == this.chartDataClickedEvent 
						|| null == this.chartDataClickedEvent.GetInvocationList( )
						|| this.chartDataClickedEvent.GetInvocationList( ).Length <= 0 )
						return this.ShouldSerializeClientSideEvents( );
				}

				return true;
			}
		}

		/// <summary>
		/// Returns the larger height of the letter "M" in the label fonts of the two axes, counting
		/// only axes that are visible with visible labels. It returns 0 when neither qualifies.
		/// </summary>
		private int GetScrollBarExpansion( AxisAppearance axis1, AxisAppearance axis2 )
		{
			int expansion1 = 0;
			int expansion2 = 0;

			if ( axis1.Visible && axis1.Labels.Visible )
			{
				// Measures a single "M" in the axis label font as the height of one label line,
				// truncated to whole pixels.
				SizeF labelSize = Platform.GetStringSizePixels( "M", axis1.Labels.Font );
				expansion1 = (int)labelSize.Height;
			}

			if ( axis2.Visible && axis2.Labels.Visible )
				expansion2 = (int)Platform.GetStringSizePixels( "M", axis2.Labels.Font ).Height;

			return Math.Max( expansion1, expansion2 );
		}

		/// <summary>
		/// Used to explicitly render UI-specific output to a provided HTML writer.
		/// </summary>
		/// <param name="output"></param>
		protected override void Render(HtmlTextWriter output)
		{
			// In the designer, the preview from GetDesignTimeHtml replaces all normal output, and
			// no image is stored and no script is registered.
			if ( null != this.Page && null != this.Page.Site && this.Page.Site.DesignMode ) {
				output.Write( GetDesignTimeHtml( ) );
				return;
			}

			// SVG and Flash rendering return early below. Only the bitmap path emits the script
			// template, the image map and the startup script.
			bool useSVG = ( this.deploymentScenario.RenderingType == Infragistics.UltraChart.Shared.Styles.RenderingType.Svg );
			bool useFlash = ( this.deploymentScenario.RenderingType == Infragistics.UltraChart.Shared.Styles.RenderingType.Flash );
			// These listener strings embed the control ID so the client Bounce call knows which
			// chart raised the event.
			string toolTipChartListener = "Bounce(event, \"" + this.ID.ToString() + "\", \"ontooltip\", ARG); //pRcS_TooltipListener_" + this.ID.ToString();
			string serverEventChartListener = "Bounce(event, \"" + this.ID.ToString() + "\", \"onserverevent\", ARG); // pRcS_ServerEventDelegater_" + this.ID.ToString(); 

			// We need to tell Chart Core what size chart png we should be drawing( we need this for inflation mapping,
			// becuase inflation is based upon # of pixels from width and height of an image.
			// Default the Chart size to something instead of 1,1
			this.chartCore.SetSize( this.WidthInPix , this.HeightInPix );

			// Placeholder table for the client script template. Every key found here is replaced
			// by its value's text in the SR_INITCODE template and in the chart template chosen
			// below.
			Hashtable transHash = new Hashtable();

			string hl = "0x0";
			byte[] randomBytes = new byte[ 4 ];
			randomizer.GetBytes( randomBytes );
			// Four random bytes are read as an unsigned 32-bit number, reduced modulo 9900 and
			// offset by 100, giving 100 to 9999. For example, 12345 gives 2445 + 100 = 2545 and
			// the key "0x02545".
			int im = 100 + (int)( BitConverter.ToUInt32( randomBytes, 0 ) % 9900 );
			// The key is stored next to session images and appended as KxRx to every image URL. A
			// new value per render usually makes each render's URLs differ.
			string kxrx = hl + im.ToString( );

			// When not compliant, every accessibility placeholder is still added with an empty
			// value, so the template keys are replaced rather than left in the output.
			if ( this._Section508Compliant ) 
			{
				transHash["{$AltAttribute}"]         = this._Section508.ChartImage.AltAttribute;
				transHash["{$DescriptionLinkTag}"]   = this._Section508.ChartImage.DescriptionLinkTag;
				transHash["{$LongDescAttribute}"]    = this._Section508.ChartImage.LongDescAttribute;
				transHash["{$TitleAttribute}"]       = this._Section508.ChartImage.TitleAttribute;
				transHash["{$crossAltV}"]            = this._Section508.ChartMisc.CrossHairVerticalAltAttribute;
				transHash["{$crossAltH}"]            = this._Section508.ChartMisc.CrossHairHorizontalAltAttribute;
				transHash["{$scrollImageAlt}"]       = this._Section508.ChartImage.ScrollImageAltAttribute;
			} else {
				// Empty values here remove the alt, long description and title placeholders from
				// the markup.
				transHash["{$AltAttribute}"] = "";
				transHash["{$DescriptionLinkTag}"] = "";
				transHash["{$LongDescAttribute}"] = "";
				transHash["{$TitleAttribute}"] = "";
				transHash["{$crossAltV}"] = "";
				transHash["{$crossAltH}"] = "";
				transHash["{$scrollImageAlt}"] = "";
			}

			//set the type of scrolling
			this.chartCore.ScrollType = 3;   // CircSize
			// ScrollType 0 scrolls horizontally and 1 vertically. 3 is the value set just before
			// the switch and kept for the listed circular and 3D types and for any type not
			// listed, such as Composite or ParetoChart, and a value of 3 disables the scrolling
			// path.
			switch (this.ChartType)
			{
				case ChartType.ColumnChart:
				case ChartType.AreaChart:
				case ChartType.LineChart:
				case ChartType.CandleChart:
				case ChartType.StackColumnChart:
				case ChartType.SplineChart:
				case ChartType.SplineAreaChart:
				case ChartType.ColumnLineChart:
				case ChartType.ScatterLineChart:
				case ChartType.StepLineChart:
				case ChartType.StepAreaChart:
				case ChartType.StackAreaChart:
				case ChartType.StackLineChart:
				case ChartType.StackSplineChart:
				case ChartType.StackSplineAreaChart:
						// Types whose categories run along the X axis scroll horizontally.
						this.chartCore.ScrollType = 0;	// horzSize
						break;
				case ChartType.BarChart:
				case ChartType.StackBarChart:
				case ChartType.GanttChart:
						// Bar and Gantt charts lay categories along the Y axis, so they scroll
						// vertically.
						this.chartCore.ScrollType = 1;  // vertSize
						break;
				case ChartType.PieChart:
				case ChartType.BubbleChart:
				case ChartType.ScatterChart:
				case ChartType.HeatMapChart:
				case ChartType.BarChart3D:
				case ChartType.ColumnChart3D:
				case ChartType.AreaChart3D:
				case ChartType.LineChart3D:
				case ChartType.HeatMapChart3D:
				case ChartType.PieChart3D:
				case ChartType.Stack3DColumnChart:
				case ChartType.Stack3DBarChart:
				case ChartType.RadarChart:
				case ChartType.DoughnutChart:
						this.chartCore.ScrollType = 3;  // sizeCirc
						break;
			}

			// For pie, doughnut, radar and the 3D types this becomes false. It only feeds the
			// crosshair flag, so those types never enable the client crosshair.
			bool scrollBarEnabled = true;

			switch (this.ChartType)
			{
				case ChartType.PieChart:
				case ChartType.BarChart3D:
				case ChartType.ColumnChart3D:
				case ChartType.AreaChart3D:
				case ChartType.LineChart3D:
				case ChartType.HeatMapChart3D:
				case ChartType.PieChart3D:
				case ChartType.Stack3DColumnChart:
				case ChartType.Stack3DBarChart:
				case ChartType.RadarChart:
				case ChartType.DoughnutChart:
					scrollBarEnabled = false;
					break;
			}

			// Fallback markup that survives only if neither template branch below assigns a real
			// template.
			String chartSpecificJS = "<!--  missing control template  -->";
			
			// Three bit masks are OR-ed into the map's event mask: client handler events, tooltip
			// events and a third mask that nothing in this method sets.
			int enabledEventMask   = 0;
			int currentEvents      = 0;
			int pendingFutureEvents= 0;
			// The map and its listeners are cleared, so shapes from an earlier render on this
			// instance are not reused.
			this.map.Clear();
			this.map.Listener.Clear();
			string chartListener = "";
			string chartListenerJS = "";

			if ( this.tooltipAppearance.Format != TooltipFormat.None )
			{
				// Click-triggered tooltips subscribe to click and mouse-out. Hover tooltips, in
				// the next branch, subscribe to mouse-over and mouse-out.
				if ( this.tooltipAppearance.Display == TooltipDisplay.MouseClick )
				{
					currentEvents |= CIMEventDelegate.MOUSE_CLICKED;
					currentEvents |= CIMEventDelegate.MOUSE_OUT;

					chartListener += "   if ((event_name == \"MOUSE_CLICKED\")||(event_name ==\"MOUSE_OUT\")) " +  
						toolTipChartListener+ "(this_ref,row,column,event_name);\n";
				} 
				else if ( this.tooltipAppearance.Display == TooltipDisplay.MouseMove )
				{
					currentEvents |= CIMEventDelegate.MOUSE_OVER;
					currentEvents |= CIMEventDelegate.MOUSE_OUT;

					chartListener += "   if ((event_name == \"MOUSE_OVER\")||(event_name ==\"MOUSE_OUT\")) " + 
						toolTipChartListener+ "(this_ref,row,column,event_name);\n";
				}
			}

			// Each non-empty client handler adds an AddListener call on the client object named by
			// the control ID. Click, over, out and drill-down also set their bit in the event
			// mask.
			if ( this.webEventAppearance.ClientOnMouseClick.Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.MOUSE_CLICKED;
				chartListenerJS += this.ID + ".AddListener(\"click\", " + this.webEventAppearance.ClientOnMouseClick + ");\n";
			}

			if ( this.webEventAppearance.ClientOnMouseOver.Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.MOUSE_OVER;
				chartListenerJS += this.ID + ".AddListener(\"mouseover\", " + this.webEventAppearance.ClientOnMouseOver + ");\n";
			}

			if ( this.webEventAppearance.ClientOnMouseOut.Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.MOUSE_OUT;
				chartListenerJS += this.ID + ".AddListener(\"mouseout\", " + this.webEventAppearance.ClientOnMouseOut + ");\n";
			}

			if ( this.webEventAppearance.ClientOnDrilledDown.Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.DRILLED_DOWN;
				chartListenerJS += this.ID + ".AddListener(\"drilldown\", " + this.webEventAppearance.ClientOnDrilledDown + ");\n";
			}

			// Scroll, crosshair and tooltip show or hide listeners are added to the script only.
			// They set no mask bit, because those events come from the client script rather than
			// the image map.
			if ( this.webEventAppearance.ClientOnChartScroll.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"scroll\", " + this.webEventAppearance.ClientOnChartScroll + ");\n";
			}

			if ( this.webEventAppearance.ClientOnCrosshairMove.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"crosshairmove\", " + this.webEventAppearance.ClientOnCrosshairMove + ");\n";
			}

			if ( this.webEventAppearance.ClientOnHideCrosshair.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"hidecrosshair\", " + this.webEventAppearance.ClientOnHideCrosshair + ");\n";
			}

			if ( this.webEventAppearance.ClientOnHideTooltip.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"hidetooltip\", " + this.webEventAppearance.ClientOnHideTooltip + ");\n";
			}

			if ( this.webEventAppearance.ClientOnShowCrosshair.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"showcrosshair\", " + this.webEventAppearance.ClientOnShowCrosshair + ");\n";
			}

			if ( this.webEventAppearance.ClientOnShowTooltip.Length > 0 )
			{
				chartListenerJS += this.ID + ".AddListener(\"showtooltip\", " + this.webEventAppearance.ClientOnShowTooltip + ");\n";
			}

			if ( null != this.Page )
			{
				// Registers this control for RaisePostBackEvent, the server side of the ED array
				// entries emitted below.
				this.Page.RegisterRequiresRaiseEvent( this );
				// The returned reference string is discarded. Per the ASP.NET contract, the call
				// is made so the page emits its postback script for this control.
				this.Page.GetPostBackEventReference( this );
			}

			// Server click and double-click handlers need the map to report those mouse events,
			// even when no client handler asked for them.
			if ( null != this.chartDataClickedEvent && this.chartDataClickedEvent.GetInvocationList( ).Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.MOUSE_CLICKED;
			}
			if ( null != this.chartDataDClickedEvent && this.chartDataDClickedEvent.GetInvocationList( ).Length > 0 )
			{
				enabledEventMask |= CIMEventDelegate.MOUSE_DOUBLECLICKED;
			}

			// The engine prefix is the control ID, so map element names from two charts on one
			// page do not collide.
			this.map.setEnginePrefix( this.ID.ToString() );
			// The final mask is the union of all three masks, for example MOUSE_OVER and MOUSE_OUT
			// from hover tooltips plus MOUSE_CLICKED from a server click handler.
			this.map.setPVCEventMask( enabledEventMask | currentEvents | pendingFutureEvents );
			this.map.ClientSide = true;
			this.map.ServerSide = false;

			ImageDeploymentScenario scenario = this.deploymentScenario.Scenario;
			switch( scenario )
			{
				case ImageDeploymentScenario.FileSystem:
				{
					if ( null != this.Page )
					{
						// For file storage, the circular file names are updated from the physical
						// path behind FilePath before any resolved file path or URL is read later
						// in this render.
						this.deploymentScenario.UpdateCircularFilenames( this.Page.MapPath( this.deploymentScenario.FilePath ) );
					}
					break;
				}
				case ImageDeploymentScenario.Session:
					break;
			}

			// bDrawImage stays false unless the scroll-capable draw ran and reported success. When
			// it is false, the non-scroll branch draws the chart instead.
			bool bDrawImage = false;
			string html = "";

			#region Image Streaming (if a VS design environment this is a file image, not an html image)
			
			if ( this.chartCore.ScrollType < 3 &&  this.mEnableScrollBar && this.JavaScriptEnabled )
			{
				// DrawChartWeb builds the base and scroll scenes used by the scrolling branch. Its
				// result decides whether that branch runs or the plain branch takes over.
				bDrawImage = this.chartCore.DrawChartWeb( );
			}


			// For SVG, the container writes directly to the response, the core draws, the renderer
			// streams into the container, and the stream is kept in session when session storage
			// is chosen.
			if (useSVG)
			{
				MemoryStream theStream = new MemoryStream();
				// The container is opened on the output writer before rendering, so the renderer's
				// drawing goes into the SVG markup being written.
				svgContainer.CreateFile(theStream, kxrx, this, output, WidthInPix , HeightInPix , this.webEventAppearance.ClientOnMouseClick );
				this.chartCore.DrawChart();
				this.renderCS.BackColor = System.Drawing.Color.White;
				this.renderCS.SvgContainer = this.svgContainer;
				this.renderCS.device3d.WorldTransform = this.stackXform;
				this.renderCS.RenderChart( this.chartCore.SceneGraph , WidthInPix , HeightInPix );
				svgContainer.CloseFile();
				// The SVG stream and its key are kept under the UniqueID plus "_BaseMS" keys. With
				// file-system storage, the stream is not kept at all.
				if (this.deploymentScenario.Scenario == ImageDeploymentScenario.Session)
				{
					this.Context.Session[this.UniqueID + "_BaseMS"] = theStream;
					this.Context.Session[this.UniqueID + "_BaseMS_SECU_KEY"] = kxrx;
				}
				// Returns before the template, image map and startup script code, so SVG output
				// carries no tooltip or event arrays from this method.
				return;
			} 
			else if ( useFlash )
			{
				MemoryStream theStream = new MemoryStream();
				// Flash output follows the same order as SVG. Here the memory stream is only
				// handed to the container when it is closed, after rendering.
				this.flashContainer.CreateFile( kxrx, this, output, WidthInPix, HeightInPix, this.webEventAppearance.ClientOnMouseClick );
				
				this.chartCore.DrawChart();
				this.renderCS.BackColor = System.Drawing.Color.White;
				this.renderCS.FlashContainer = this.flashContainer;
				this.renderCS.device3d.WorldTransform = this.stackXform;
				this.renderCS.RenderChart( this.chartCore.SceneGraph , WidthInPix , HeightInPix );
				this.flashContainer.CloseFile( theStream, this );
				if (this.deploymentScenario.Scenario == ImageDeploymentScenario.Session)
				{
					this.Context.Session[this.UniqueID + "_BaseMS"] = theStream;
					this.Context.Session[this.UniqueID + "_BaseMS_SECU_KEY"] = kxrx;
				}
				return;
			}
			else
			{			
				// The scrolling path needs a horizontal or vertical scroll type, EnableScrollBar
				// and JavaScript. It also needs DrawChartWeb to have succeeded.
				if ( this.chartCore.ScrollType < 3 &&  this.mEnableScrollBar && this.JavaScriptEnabled )
				{
					if ( bDrawImage )
					{
						// The scroll template expects two images: a fixed base image at control
						// size and a larger scroll image that the client moves under it.
						chartSpecificJS = SR.GetString("SR_CONTROL_WITH_SCROLL");

						Bitmap theImage = null;
						Bitmap theImage2 = null;

						// An empty or transparent parent colour becomes white, so the base image
						// gets an opaque background matching its container.
						Color parentBackColor = this.GetParentBackColor( );
						if ( parentBackColor == System.Drawing.Color.Empty || parentBackColor == System.Drawing.Color.Transparent )
							parentBackColor = System.Drawing.Color.White;
						this.renderCS.BackColor = parentBackColor;
						this.renderCS.device3d.WorldTransform = this.stackXform;
						// The base scene is rendered at the control size, while the scroll scene
						// below uses the larger newWidth by newHeight computed by DrawChartWeb.
						this.renderCS.RenderChart( this.chartCore.BaseScene , WidthInPix , HeightInPix );
						theImage = this.renderCS.GetImage( );

						// The scroll image uses the chart's own BackColor rather than the parent
						// colour.
						this.renderCS.BackColor = this.BackColor;
						this.renderCS.device3d.WorldTransform = this.stackXform;
						this.renderCS.RenderChart( this.chartCore.ScrollScene , this.chartCore.newWidth , this.chartCore.newHeight );
						theImage2 = this.renderCS.GetImage( );

						// Render the active image and the chart
						if ( this.RenderActiveImage )
						{
							// The map is built from the scroll scene and then from the 3D device,
							// so image map coordinates follow the scrolling image rather than the
							// fixed base image.
							this.renderAI.RenderChart( this.chartCore.ScrollScene , this.map , this.chartCore.Is3D , this.Section508Compliant );
							this.renderAI.RenderChart( this.renderCS.device3d , this.map , this.chartCore.Is3D , this.Section508Compliant );
						}


						// Bounds of the plot area in the base image. They position the scrolling
						// viewport and scroll bar on the client.
						Rectangle baseGridLayerBounds = this.chartCore.GridLayerBounds;

						// Vertical expansion is derived from the X axes and horizontal expansion
						// from the Y axes, each the label line height returned by
						// GetScrollBarExpansion.
						int verticalExpansion = GetScrollBarExpansion( this.Axis.X, this.Axis.X2 );
						int horizontalExpansion = GetScrollBarExpansion( this.Axis.Y, this.Axis.Y2 );

						Rectangle scrollGridLayerBounds = this.chartCore.ScrollGridLayerBounds;
						// Inflate(a, b) moves the left edge left by a and the top edge up by b and
						// grows the width by 2a and the height by 2b. Expansions of 16 and 12 give
						// Inflate(8, 6), so a 400 by 300 rectangle becomes 416 by 312.
						scrollGridLayerBounds.Inflate( verticalExpansion / 2, horizontalExpansion / 2 );

						// The title bounds become the last element of the render-flag array, and
						// for the scroll types they also supply the extent across the scroll
						// direction.
						Rectangle titleLayerBounds = this.chartCore.TitleLayerBounds;
						// Rectangles are serialized as client IGRectangle constructor calls, for
						// example "new IGRectangle(50, 20, 400, 300 )".
						string sbounds1 = "new IGRectangle(" + baseGridLayerBounds.X + ", " +
							baseGridLayerBounds.Y + ", " + baseGridLayerBounds.Width + ", " +
							baseGridLayerBounds.Height + " )";

						string sbounds0 = "new IGRectangle(" + titleLayerBounds.X + ", " +
							titleLayerBounds.Y + ", " + titleLayerBounds.Width + ", " +
							titleLayerBounds.Height + " )";

                        string sbounds2 = "";
                        string sbounds3 = "";
 
                        // For horizontal scrolling, both extra rectangles span the title's top and
                        // height with the base grid width. One starts at the scroll grid's X and
                        // the other at the base grid's X. Vertical scrolling swaps the roles of X
                        // and Y.
                        switch ( this.chartCore.ScrollType )
                        {
                            case 0:
                                sbounds2 = "new IGRectangle(" + scrollGridLayerBounds.X + ", " +
                                titleLayerBounds.Y + ", " +
                                baseGridLayerBounds.Width +
                                ", " +
                                titleLayerBounds.Height + " )";
                                sbounds3 = "new IGRectangle(" + baseGridLayerBounds.X + ", " +
                                titleLayerBounds.Y + ", " +
                                baseGridLayerBounds.Width +
                                ", " +
                                titleLayerBounds.Height + " )";
                                break;
                            case 1:
                                sbounds2 = "new IGRectangle(" +
                                titleLayerBounds.X + "," +
                                scrollGridLayerBounds.Y + "," +
                                titleLayerBounds.Width +
                                ", " +
                                baseGridLayerBounds.Height +
                                ")";
                                sbounds3 = "new IGRectangle(" +
                                titleLayerBounds.X + "," +
                                baseGridLayerBounds.Y + "," +
                                titleLayerBounds.Width +
                                ", " +
                                baseGridLayerBounds.Height +
                                ")";
                                break;
                        }

						// Rectangle is a value type, so this copy can be inflated without changing
						// baseGridLayerBounds.
						Rectangle expandedBaseGridLayerBounds = baseGridLayerBounds;
						expandedBaseGridLayerBounds.Inflate( verticalExpansion / 2, horizontalExpansion / 2 );

						// Point at the bottom-left corner of the base plot area, for example X 50
						// and Y 20 with height 300 give "new IGPoint(50,320)".
						string scrollBarJSPoint = "new IGPoint(" + baseGridLayerBounds.X + ",";
						scrollBarJSPoint += ( baseGridLayerBounds.Y + baseGridLayerBounds.Height ) + ")";

                        // Horizontal range values: the scroll grid's left edge, and that edge plus
                        // the scroll width minus the base width. A scroll grid at X 50 with width
                        // 1200 over a 400-wide base gives 50 and 850.
                        string imageWidthJSPoint = "" + scrollGridLayerBounds.X;
                        string imageWidthJSPoint2 = "" + (scrollGridLayerBounds.X
                                + scrollGridLayerBounds.Width - baseGridLayerBounds.Width);
                        // Numbers taken from the axes' ScrollScale widths. The X value is the
                        // fourth element of the init array, and the Y value sets the X offset of
                        // the height point and is also the tenth element.
                        string imageWidthJSPoint3 = "" + this.Axis.X.ScrollScale.Width;
                        string imageWidthJSPoint4 = "" + expandedBaseGridLayerBounds.Width;

                        // Vertical range values mirror the horizontal ones, using the scroll
                        // grid's top edge and that edge plus the scroll height minus the base
                        // height.
                        string imageHeightJSPoint = "new IGPoint(" + (baseGridLayerBounds.X
                                - this.Axis.Y.ScrollScale.Width) + "," + baseGridLayerBounds.Y + ")";
                        string imageHeightJSPoint2 = "" + expandedBaseGridLayerBounds.Height;
                        string imageHeightJSPoint3 = "" + this.Axis.Y.ScrollScale.Width;
                        string imageHeightJSPoint4 = "" + scrollGridLayerBounds.Y;
                        string imageHeightJSPoint5 = "" + (scrollGridLayerBounds.Y
                                + scrollGridLayerBounds.Height - baseGridLayerBounds.Height);

                        
                        // The client reads this array by position, so the element order must stay
                        // in step with the scroll template: base grid, scroll bar point, expanded
                        // width, X scale width, the two scroll-direction rectangles, horizontal
                        // range, height point, Y scale width, expanded height and vertical range.
                        transHash["{$initValuesJSArray}"] = "[" + sbounds1 + ", " + scrollBarJSPoint + ", " +
                                imageWidthJSPoint4 + ", " + imageWidthJSPoint3 + ", " + 
                                sbounds2 + ", " + sbounds3 + "," +
                                imageWidthJSPoint + "," + imageWidthJSPoint2 + "," + imageHeightJSPoint + ", " +
                                imageHeightJSPoint3 + ", " + imageHeightJSPoint2 + ", " +
                                        imageHeightJSPoint4 + "," + imageHeightJSPoint5 + "]";

						// Five client flags chosen by scroll type and followed by the title
						// rectangle. Type 0 starts "true, false" and type 1 starts "false, true",
						// and no other type is set in this method.
						string renderFlag = "[";
						switch ( this.chartCore.ScrollType )
						{
							case 0:
								renderFlag +=
                                        "true, false, true, true, true";
								break;
							case 1:
								renderFlag += 
                                        "false, true, true, true, true";
								break;
							case 2:
								renderFlag +=
                                        "true, true, true, true, true";
								break;
						}

						// The title rectangle is appended after the five flags inside the same
						// array.
						transHash["{$renderFlagJSArray}"] = renderFlag + "," + sbounds0 + "]";

						scenario = this.deploymentScenario.Scenario;
						switch( scenario )
						{
							case ImageDeploymentScenario.FileSystem :
							{
								if ( this.Page != null ){
									// With file storage, ImageUrl is set before saving, and both
									// bitmaps are written to the two resolved circular file paths
									// in the scenario's image format.
									this.ImageUrl = this.deploymentScenario.ImageURLResolved1;
									try
									{
										if ( null != theImage )
											theImage.Save( this.deploymentScenario.FilePathResolved1 , this.deploymentScenario.ImageType );
										if ( null != theImage2 )
											theImage2.Save( this.deploymentScenario.FilePathResolved2 , this.deploymentScenario.ImageType );
									}
									catch (Exception ie)
									{
										// Any save failure is wrapped in ImageStoreException with
										// the original exception as the inner exception.
										throw(new ImageStoreException(SR.GetString("SR_ImageStore"),ie));
									}
								}
								break;
							}
							case ImageDeploymentScenario.Session :
							{
								
								// With session storage, each bitmap is kept under UniqueID plus
								// "_Base" or "_Scrl", each with a matching key entry that holds
								// this render's kxrx.
								if ( this.Context != null )
								{
									if ( theImage != null )
									{
										this.Context.Session[this.UniqueID + "_Base"] = theImage;
										this.Context.Session[this.UniqueID + "_Base_SECU_KEY"] = kxrx;
									}
									if ( theImage2 != null )
									{
										this.Context.Session[this.UniqueID + "_Scrl"] = theImage2;
										this.Context.Session[this.UniqueID + "_Scrl_SECU_KEY"] = kxrx;
									}
								}
								// ImageUrl points the image pipe page at this chart's UniqueID,
								// with the render key as the KxRx parameter.
								this.ImageUrl = this.imagePipePageName + "?ChartID=" + this.UniqueID + "&KxRx=" + kxrx;
								break;
							}
						}
					}
				}

				// Runs whenever the scrolling path did not produce images, including when
				// DrawChartWeb returned false for a scrollable type.
				if ( ! ( this.chartCore.ScrollType < 3 &&  this.mEnableScrollBar && this.JavaScriptEnabled && bDrawImage) )
				{			
					chartSpecificJS = SR.GetString("SR_CONTROL_WITHOUT_SCROLL");
					// The regular draw builds SceneGraph, which this branch renders once at
					// control size.
					this.chartCore.DrawChart();

					// Same parent colour lookup as the scrolling path, with white replacing empty
					// or transparent.
					Color parentBackColor = this.GetParentBackColor( );
					if ( parentBackColor == System.Drawing.Color.Empty || parentBackColor == System.Drawing.Color.Transparent )
						parentBackColor = System.Drawing.Color.White;

					this.renderCS.BackColor = parentBackColor;

					this.renderCS.device3d.WorldTransform = this.stackXform;
					this.renderCS.RenderChart( this.chartCore.SceneGraph , WidthInPix , HeightInPix );

					// Render the active image and the chart
					if ( this.RenderActiveImage )
					{
						// The image map is built from the same SceneGraph as the bitmap, so its
						// areas line up with the single image.
						this.renderAI.RenderChart( this.chartCore.SceneGraph , this.map , this.chartCore.Is3D , this.Section508Compliant );
						this.renderAI.RenderChart( this.renderCS.device3d , this.map , this.chartCore.Is3D , this.Section508Compliant );
					}

					// GetImage is called after the active-image pass, and only the final bitmap is
					// stored.
					Bitmap theImage = this.renderCS.GetImage();
             			
					scenario = this.deploymentScenario.Scenario;
					switch( scenario )
					{
						case ImageDeploymentScenario.FileSystem :
						{
							if ( this.Page != null ){
								// A single bitmap is saved to the first resolved file path, and
								// save errors are wrapped in ImageStoreException.
								this.ImageUrl = this.deploymentScenario.ImageURLResolved1;
								if ( theImage != null )
								{
									try
									{
										theImage.Save( this.deploymentScenario.FilePathResolved1 , this.deploymentScenario.ImageType );
									}
									catch (Exception ie)
									{
										throw(new ImageStoreException(SR.GetString("SR_ImageStore"),ie));
									}
								}
							}
							break;
						}
						case ImageDeploymentScenario.Session :
						{
							if ( this.Context != null )
							{
								if ( theImage != null )
								{
									// Only the "_Base" entry is written here. The "_Scrl" URL is
									// still emitted below, and whatever session entry already
									// holds that key is left unchanged.
									this.Context.Session[this.UniqueID + "_Base"] = theImage;
									this.Context.Session[this.UniqueID + "_Base_SECU_KEY"] = kxrx;
								}
							}
							break;
						}
					}


					// Without scrolling, the init array holds just the grid rectangle, and the
					// render flags are fixed with the title rectangle appended.
					Rectangle gridBounds = this.chartCore.GridLayerBounds;
					Rectangle titleBounds = this.chartCore.TitleLayerBounds;
					string sbounds1 = "new IGRectangle(" + gridBounds.X + ", " +
						gridBounds.Y + ", " + gridBounds.Width + ", " +
						gridBounds.Height + " )";

					string sbounds0 = "new IGRectangle(" + titleBounds.X + ", " +
						titleBounds.Y + ", " + titleBounds.Width + ", " +
						titleBounds.Height + " )";

					transHash["{$initValuesJSArray}"] = "[" + sbounds1 + "]";
					// The client reads only the fourth flag as true on this path.
					transHash["{$renderFlagJSArray}"] = "[false, false, false, true, false, " + sbounds0 + "]";
				}

				CIMTooltip ttip = new CIMTooltip();
				// html is built from the inline style before width and height are written back
				// into Style below, so {$style} and the plain img fallback reflect the style
				// entries present at this point.
				html = "";
				foreach(string key in this.Style.Keys)
					html += key + ":" + this.Style[key] + "; ";

				transHash["{$id}"] = this.ID;
				// Each assignment stores the pixel size both in the placeholder table and in the
				// control's inline Style, for example "300px" for a width of 300.
				transHash["{$width}"] = this.Style["width"] = Width.ToString();
				transHash["{$height}"] = this.Style["height"] = Height.ToString();
				transHash["{$style}"] = html;

				if ( this.RenderActiveImage )
				{
					// The map's id and name are "RxActImg_" plus the control ID, so the template
					// can bind the image to this map.
					this.map.setAttribute( "id", "RxActImg_" + transHash["{$id}"] );
					this.map.setAttribute( "name" ,"RxActImg_" + transHash["{$id}"] );
					transHash["{$map}"] = this.map.ToString( );
				}
				else
				{
					transHash["{$map}"] = "";
				}

				// The crosshair uses the 1x1.GIF image under ChartImagesPath.
				transHash["{$crossUrl}"] = this.mChartImagesPath + "/1x1.GIF";
				scenario = this.deploymentScenario.Scenario;
				switch( scenario )
				{
					case ImageDeploymentScenario.Session:
					{
						// Session URLs name the image pipe page and the base or scroll session
						// entry by ChartID, plus the render key.
						transHash["{$baseUrl}"] = this.imagePipePageName + "?ChartID=" + this.UniqueID + "_Base&KxRx=" + kxrx;
						transHash["{$scrollUrl}"] = this.imagePipePageName + "?ChartID=" + this.UniqueID + "_Scrl&KxRx=" + kxrx;
						break;
					}
					case ImageDeploymentScenario.FileSystem :
					// File URLs are the two resolved image URLs with the render key as a query
					// string, so each render's key appears in the image URLs.
					transHash["{$baseUrl}"] = this.deploymentScenario.ImageURLResolved1 + "?KxRx=" + kxrx;
					transHash["{$scrollUrl}"] = this.deploymentScenario.ImageURLResolved2 + "?KxRx=" + kxrx;
					break;
				}
				transHash["{$imageUrl}"] = this.mChartImagesPath;
				// Both arrays are built by walking the map filled during rendering. Only
				// primitives that passed through the active-image renderer appear in them.
				transHash["{$tooltipData}"] = this.GetLayerTooltipData( );
				transHash["{$eventData}"] = this.GetLayerEventData( );
				// Row and column counts come from the core's current data reference, which must
				// not be null here.
				IChartData rows = this.chartCore.GetCurrentDataRef();
				transHash["{$rowCount}"] = rows.GetRowCount();
				transHash["{$colCount}"] = rows.GetColumnCount();
				CIMTooltip tttip = new CIMTooltip( this.tooltipAppearance );
				transHash["{$tooltipStyle}"] = tttip.getStyle();
                // Booleans reach the client script as "true" or "false" by lower-casing the .NET
                // text.
                transHash["{$enableFadeJSbool}"] = this.tooltipAppearance.EnableFadingEffect.ToString().ToLower();
		
				transHash["{$tooltipDisplay}"] = (int)this.tooltipAppearance.Display;
				// The client sends server events only when a ChartDataClicked or
				// ChartDataDoubleClicked handler is attached.
				transHash["{$enableServerEventJSbool}"] = ( ( null != this.chartDataClickedEvent && this.chartDataClickedEvent.GetInvocationList( ).Length > 0 )
					|| ( null != this.chartDataDClickedEvent && this.chartDataDClickedEvent.GetInvocationList( ).Length > 0 ) ).ToString().ToLower();
                // The crosshair is enabled only when EnableCrossHair is set and the chart type
                // left scrollBarEnabled true.
                transHash["{$enableCrossHairJSbool}"] = ( scrollBarEnabled && this.EnableCrossHair ).ToString().ToLower();
                transHash["{$chartListenerJSCode}"] = chartListenerJS;

				transHash["{$UniqueID}"] = this.UniqueID;
                // Emits a client statement such as "Chart1.Section508Compliant = false;" using the
                // control ID.
                transHash["{$Section508Compliant}"] = transHash["{$id}"] + ".Section508Compliant = " + this._Section508Compliant.ToString().ToLower() + ";";
				transHash["{$DEBUG}"] = transHash["{$id}"] + ".DEBUG = false;";
				
				// A non-empty prefix is assigned to both client scroll bars SB1 and SB2. Otherwise
				// the placeholder is replaced with nothing.
				if ( null != this._ScrollBarImagesPrefix && this._ScrollBarImagesPrefix.Length > 0 )
					transHash["{$ScrollBarImagesPrefix}"] = transHash["{$id}"] + ".SB1.UseImageFromId = \"" + this._ScrollBarImagesPrefix + "\"; " + 
						transHash["{$id}"] + ".SB2.UseImageFromId = \"" + this._ScrollBarImagesPrefix + "\"; ";
				else
					transHash["{$ScrollBarImagesPrefix}"] = "";

				transHash["{$tooltipOverflow}"] = this.tooltipAppearance.Overflow.ToString();
						
				// The init template is expanded with every placeholder set so far, then stored as
				// {$initalizeJSCode} so the chart template can embed the finished code.
				string js = SR.GetString("SR_INITCODE");
				// Because Hashtable enumeration order is unspecified, whether a placeholder that
				// appears inside another replacement value gets expanded depends on that order.
				foreach(DictionaryEntry de in transHash)
					js = js.Replace(de.Key.ToString(), de.Value.ToString());
				transHash["{$initalizeJSCode}"] = js;

				// An empty or missing Z-INDEX counts as 0. A non-numeric value such as "auto"
				// makes int.Parse throw.
				int layerzbase = this.Style["Z-INDEX"] == null || this.Style["Z-INDEX"].Length == 0
					? 0
					: int.Parse(this.Style["Z-INDEX"]);
				// Five layered elements get consecutive z-indexes: with Z-INDEX 10, the
				// placeholders {$Z0} to {$Z4} become 10 to 14.
				for (int k = 0; k < 5; k++)
					transHash["{$Z" + k + "}"] = layerzbase + k;

				// Final pass over the chart template, which now also sees {$initalizeJSCode} and
				// the z-index keys.
				foreach(DictionaryEntry de in transHash)
					chartSpecificJS = chartSpecificJS.Replace(de.Key.ToString(), de.Value.ToString());
			}

			#endregion Image Streaming (if a VS design environment this is a file image, not an html image)
			

			if ( this.JavaScriptEnabled )
			{
				output.WriteLine( chartSpecificJS );

				// The startup script key is the ID plus "_INIT", so the Initialize call for this
				// control is registered once per page.
				if( null != this.Page && !this.Page.IsStartupScriptRegistered(this.ID + "_INIT"))
				{
					this.Page.RegisterStartupScript(this.ID + "_INIT" , "<script language=\"JavaScript\">Initialize" + this.ID + "();</script>");
				}
			}
			else
			{
				// Without JavaScript, the output is a plain img tag with the captured style and
				// the base image URL. For a deployment scenario that set no base URL, the
				// Hashtable lookup is null and concatenates as empty text.
				output.WriteLine("<img style='" + html + "'" + "src='" + transHash["{$baseUrl}"] + "'>");
			}
		
		}

		/// <summary>
		/// Looks for a colour first in a "background-color" style entry and then in a "bgcolor"
		/// attribute, matching key names without regard to case. It returns Color.Empty when
		/// neither exists.
		/// </summary>
		private Color GetControlColor( CssStyleCollection style, System.Web.UI.AttributeCollection attributes )
		{
			Color parentBackColor;
			
			foreach (string key in style.Keys)
				if (key.ToLower() == "background-color")
				{
					parentBackColor = ColorTranslator.FromHtml(style[key]);
					return parentBackColor;
				}

			foreach (string key in attributes.Keys)
				if (key.ToLower() == "bgcolor")
				{
					parentBackColor = ColorTranslator.FromHtml(attributes[ key ]);
					return parentBackColor;
				}
			
			return Color.Empty;
		}

		/// <summary>
		/// Walks up the parent chain and stops at the first ancestor that yields a non-empty
		/// colour. WebControls use a set, non-transparent BackColor before their style and
		/// attributes, and HtmlControls use only style and attributes.
		/// </summary>
		private Color GetParentBackColor()
		{
			Color returnColor = Color.Empty;
			// A transparent colour found in a style or attribute also stops the walk, since only
			// Color.Empty continues it. Callers turn both Empty and Transparent into white.
			for ( Control ctrl = this.Parent; null != ctrl && Color.Empty == returnColor; ctrl = ctrl.Parent )
			{
				if ( ctrl is WebControl )
				{
					WebControl webCtrl = (WebControl)ctrl;
					if ( Color.Empty != webCtrl.BackColor && Color.Transparent != webCtrl.BackColor )
						returnColor = webCtrl.BackColor;
					else
						returnColor = this.GetControlColor( webCtrl.Style, webCtrl.Attributes );
				}
				else if ( ctrl is HtmlControl )
				{
					HtmlControl htmlCtrl = (HtmlControl)ctrl;
					returnColor = this.GetControlColor( htmlCtrl.Style, htmlCtrl.Attributes );
				}
			}
            
			return returnColor;
		}

		#endregion // PreRender and Render


		/// <summary>
		/// Builds client script that fills the ED array with one entry per hit-testable map
		/// primitive. The entry's value packs the row, column, value, labels and layer ID, which
		/// RaisePostBackEvent later splits on "&amp;".
		/// </summary>
		private string GetLayerEventData( )
		{
			// The prefix "var ED = new Array(" is exactly 19 characters long, which the insert at
			// the end depends on.
			StringBuilder sb = new StringBuilder( "var ED = new Array();\n" );
			int count = 0;		// # of tooltips available

			for ( int i = 0; i < this.map.Count; i ++)
			{
				// Every map element is a CIMShape whose Value is cast to Primitive, so a shape
				// holding anything else throws InvalidCastException.
				Primitive prim = (Primitive)((CIMShape)this.map[ i ]).Value;

				// Only primitives that support hit testing and carry a non-null value get an
				// entry.
				if ( null != prim && ( prim.Caps & PCaps.HitTest ) != 0 && null != prim.Value )
				{
					count ++;
					ChartDataEventArgs chartDticao = this.chartCore.GetChartInfoFromPrimitive( prim );
					sb.Append( "ED[\"" );
					sb.Append( prim.Layer.LayerID );
					// Pareto primitives get "P" for data points or "B" for boxes, and Gantt
					// primitives get "-" plus their time entry index. This keeps keys distinct
					// when one layer has several primitives on the same row and column.
					switch ( prim.Chart )
					{
						case ChartType.ParetoChart :
							if ( prim is Infragistics.UltraChart.Core.Primitives.DataPoint )
								sb.Append( "P" );
							else if ( prim is Infragistics.UltraChart.Core.Primitives.Box )
								sb.Append( "B" );
							break;
						case ChartType.GanttChart :
							// Gantt primitives must have Tags containing TIME_ENTRY_INDEX here.
							// Otherwise the lookup throws.
							sb.Append( "-" + prim.Tags["TIME_ENTRY_INDEX"].ToString( ) );
							break;
					}
					sb.Append( "_" );
					sb.Append( prim.Row );
					sb.Append( "_" );
					sb.Append( prim.Column );
					// Builds an entry such as ED["L1_2_3"] = "2&3&10|20&North&Q1&L1" for a
					// primitive in layer L1 at row 2, column 3 with values 10 and 20.
					sb.Append( "\"] = \"" );
					sb.Append( prim.Row );
					sb.Append( "&" );
					sb.Append( prim.Column );
					sb.Append( "&" );
					// Multi-value primitives join their parts with "|", which RaisePostBackEvent
					// splits to pick one part.
					if ( prim.Value is object[] )
					{
						int n = ( prim.Value as object[] ).Length;
						for ( int j = 0; j < n; j ++ )
						{
							sb.Append( (prim.Value as object[])[ j ] );
							if ( j != n - 1 )
								sb.Append( "|" );
						}
					}
					else
					{
						sb.Append( prim.Value );
					}
					sb.Append( "&" );
					// The row label, column label and layer ID are URL-encoded, so an "&" inside a
					// label cannot break the field split on the server.
					sb.Append( HttpUtility.UrlEncode( chartDticao.RowLabel ) );
					sb.Append( "&" );
					sb.Append( HttpUtility.UrlEncode( chartDticao.ColumnLabel ) );
					sb.Append( "&" );
					sb.Append( HttpUtility.UrlEncode( prim.Layer.LayerID ) );
					sb.Append( "\";\n" );
				}
			}

			// Inserts the count right after "new Array(", for example turning "var ED = new
			// Array();" into "var ED = new Array(3);".
			sb.Insert( 19, count );
			
			return sb.ToString();
		}
		

		/// <summary>
		/// Chooses the per-type keyword preparation for a primitive, then expands the keywords
		/// through LabelFormatter against the core environment. A composite chart uses the
		/// primitive's own chart type.
		/// </summary>
		private string GetChartSpecificTooltipFormat( ChartType chart , Primitive prim)
		{
			string toolTipFormatString = tooltipAppearance.FormatString;
			
			if ( chart == ChartType.Composite )
			{
				chart = prim.Chart;
			}

			switch ( chart )
			{
				case ChartType.PieChart:
				{
					// Pie primitives are cast to Wedge to publish their percentage, and an others
					// list on the primitive expands DATA_VALUE into the grouped values.
					chartCore.Environment[DefaultConstants.ENV_PERCENT_VALUE]	= ((Wedge)prim).Percent;
					if ( null != prim.Tags && prim.Tags.ContainsKey( OthersTag ) )
						toolTipFormatString = this.DoMultiValueLabellingForPieChartsToolTips( toolTipFormatString , prim);
					break;
				}
				case ChartType.DoughnutChart:
				{
					if ( null != prim.Tags && prim.Tags.ContainsKey( OthersTag ) )
						toolTipFormatString = this.DoMultiValueLabellingForPieChartsToolTips( toolTipFormatString , prim);
					break;
				}
				case ChartType.PieChart3D:
				{
					chartCore.Environment[DefaultConstants.ENV_PERCENT_VALUE]	= ((Wedge3D)prim).Percent;
					// A 3D pie slice is treated as the others slice when its value equals the
					// layer's others value exactly and the format mentions DATA_VALUE. The list is
					// then taken from the chart layer.
					if ( toolTipFormatString.IndexOf( "<DATA_VALUE" ) != -1 && ( (Pie3DLayer)chartCore.GetChartLayer( ) ).GetOthersValue() == (double)prim.Value)
						toolTipFormatString	= this.DoMultiValueLabellingForPieChartsToolTips( toolTipFormatString );
					break;
				}
				case ChartType.ScatterChart:
				{
					toolTipFormatString	= this.DrawScatterSpecificToolTips( toolTipFormatString , prim );
					break;
				}
				case ChartType.AreaChart:
				case ChartType.SplineAreaChart:
				{
					toolTipFormatString	= this.DrawAreaSpecificToolTips( toolTipFormatString , prim );
					break;
				}
				case ChartType.AreaChart3D:
				{
					toolTipFormatString	= this.DrawArea3DSpecificToolTips( toolTipFormatString , prim );
					break;
				}
				case ChartType.BubbleChart:
				{
					toolTipFormatString = this.DrawBubbleSpecificToolTips ( toolTipFormatString , prim );
					break;
				}
				case ChartType.HeatMapChart:
				{
					toolTipFormatString	= this.DrawHeatMapSpecificToolTips( toolTipFormatString , prim );
					break;
				}
				case ChartType.HeatMapChart3D:
				{
					toolTipFormatString	= this.DrawHeatMap3DSpecificToolTips( toolTipFormatString , prim );
					break;
				}
				case ChartType.GanttChart:
				{
					toolTipFormatString	= this.DrawGanttSpecificToolTips( toolTipFormatString , prim );
					break;
				}
			}
			// The environment must already hold the row, column, labels and value, which
			// TextifyTooltip sets before calling here.
			return LabelFormatter.replaceKeywords( chartCore.Environment , toolTipFormatString );
		}

        /// <summary>
        /// Builds client script that fills the TD array with HTML tooltip text keyed like the ED
        /// entries. The "var TD = new Array(" prefix is also 19 characters for the count insert.
        /// </summary>
        private string GetLayerTooltipData()
        {
            StringBuilder sb = new StringBuilder("var TD = new Array();\n");
            int count = 0;		// # of tooltips available

            for (int i = 0; i < this.map.Count; i++)
            {
                Primitive prim = (Primitive)((CIMShape)this.map[i]).Value;

                // Only primitives with the tooltip capability and a non-null value get tooltip
                // text.
                if (null != prim && (prim.Caps & PCaps.Tooltip) != 0 && null != prim.Value)
                {
                    count++;
                    sb.Append("TD[\"");
                    sb.Append(prim.Layer.LayerID);
                    switch (prim.Chart)
                    {
                        case ChartType.ParetoChart:
                            if (prim is Infragistics.UltraChart.Core.Primitives.DataPoint)
                                sb.Append("P");
                            else if (prim is Infragistics.UltraChart.Core.Primitives.Box)
                                sb.Append("B");
                            break;
                        case ChartType.GanttChart:
                            sb.Append("-" + prim.Tags["TIME_ENTRY_INDEX"].ToString());
                            break;
                    }
                    sb.Append("_");
                    sb.Append(prim.Row);
                    sb.Append("_");
                    sb.Append(prim.Column);
                    sb.Append("\"] = \"");
                    // Labels are HTML-encoded, "\r\n" is turned into "<BR>" before lone "\r" and
                    // "\n" so one line break yields one tag, and the text is escaped for a
                    // JavaScript string. "A\r\nB" ends up as A\x3CBR\x3EB in the script, which the
                    // browser reads back as "A<BR>B".
                    sb.Append(EncodeJavaScriptString(TextifyTooltip(prim, this.chartCore.GetChartInfoFromPrimitive(prim), true).Replace("\r\n", "<BR>").Replace("\r", "<BR>").Replace("\n", "<BR>")));
                    sb.Append("\";\n");
                }
            }

            sb.Insert(19, count);

            return sb.ToString();
        }

		/// <summary>
		/// Escapes text for a double- or single-quoted JavaScript literal and returns empty for
		/// null. Backslashes are doubled first, so the escapes added afterwards are not doubled
		/// again.
		/// </summary>
		private static string EncodeJavaScriptString( string text )
		{
			if ( null == text )
				return "";
			// "<" and ">" become \x3C and \x3E so the text cannot close the surrounding script
			// element. U+2028 and U+2029 are escaped because JavaScript string literals may not
			// contain those line terminators raw.
			return text.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ).Replace( "'", "\\'" )
				.Replace( "<", "\\x3C" ).Replace( ">", "\\x3E" )
				.Replace( "\u2028", "\\u2028" ).Replace( "\u2029", "\\u2029" );
		}

		/// <summary>
		/// Internal overload used outside the client arrays. It leaves labels as plain text without
		/// HTML encoding.
		/// </summary>
		internal string TextifyTooltip( Primitive prim , ChartDataEventArgs arg )
		{
			return this.TextifyTooltip( prim, arg, false );
		}

		/// <summary>
		/// Publishes the row, column, value and labels to the core environment, assigns series and
		/// item labels, and returns the formatted tooltip.
		/// </summary>
		private string TextifyTooltip( Primitive prim , ChartDataEventArgs arg , bool htmlEncodeLabels )
		{ 
			// HTML encoding is applied only for the client tooltip array, so a label such as "<b>"
			// shows as text there.
			string rowLabel = htmlEncodeLabels ? HttpUtility.HtmlEncode( arg.RowLabel ) : arg.RowLabel;
			string columnLabel = htmlEncodeLabels ? HttpUtility.HtmlEncode( arg.ColumnLabel ) : arg.ColumnLabel;

			this.chartCore.Environment["DATA_ROW"]           = prim.Row;
			this.chartCore.Environment["DATA_COLUMN"]        = prim.Column;   
			this.chartCore.Environment["DATA_VALUE"]         = arg.DataValue; 
			this.chartCore.Environment["ROW_LABEL"]          = rowLabel;  
			this.chartCore.Environment["COLUMN_LABEL"]       = columnLabel;

			// The condition is true for swapped data or for Gantt charts. Then the row label is
			// the series label and the column label the item label, and otherwise it is the
			// reverse.
			if ( dataAppearance.SwapRowsAndColumns || ( ! dataAppearance.SwapRowsAndColumns && ChartType == ChartType.GanttChart ) )
			{
				this.chartCore.Environment["SERIES_LABEL"]       = rowLabel;  
				this.chartCore.Environment["ITEM_LABEL"]         = columnLabel;
			}
			else
			{
				this.chartCore.Environment["ITEM_LABEL"]         = rowLabel;  
				this.chartCore.Environment["SERIES_LABEL"]       = columnLabel;
			}
			

			// Dispatches on the control's ChartType, and GetChartSpecificTooltipFormat switches to
			// the primitive's type when that is Composite.
			return this.GetChartSpecificTooltipFormat( this.ChartType, prim );
		}
		
		#region ImagePath

		/// <summary>
		/// Name of the page that serves session-stored images. Render prefixes it to every session
		/// image URL.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ) ]
		public string ImagePipePageName
		{
			get{ return this.imagePipePageName;}
			set{ this.imagePipePageName = value;}
		}

		protected bool ShouldSerializeImagePipePageName()
		{
			return imagePipePageName != DefaultConstants.D_ImagePipeName;
		}

		public void ResetImagePipePageName()
		{
			imagePipePageName = DefaultConstants.D_ImagePipeName;
		}

		protected bool ShouldSerializeImagePipeName()
		{
			return imagePipePageName != DefaultConstants.D_ImagePipeName;
		}
		#endregion



		#region Width And Height Properties

		/// <summary>
		/// Determines the width in pixel of the chart image.
		/// </summary>
		public override System.Web.UI.WebControls.Unit Width
		{
			// The width is always reported in pixels, whatever unit was assigned.
			get { return Unit.Pixel(this.WidthInPix); }
			set
			{
				// Only the numeric part of the Unit is kept, truncated toward zero, so 300.7px
				// becomes 300 and a value of 50% becomes 50 pixels.
				this.WidthInPix = (int) value.Value;
				// The base Width is kept in step as a pixel unit, and the invalidate makes the
				// next draw use the new size.
				base.Width = Unit.Pixel(this.WidthInPix);
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeWidth()
		{
			return WidthInPix == DefaultConstants.D_ChartSize.Width ? false : true;
		}

		public void ResetWidth()
		{
			Width = Unit.Pixel(DefaultConstants.D_ChartSize.Width);
		}

		/// <summary>
		/// Determines the height in pixel of the chart image.
		/// </summary>
		public override System.Web.UI.WebControls.Unit Height
		{
			get { return Unit.Pixel(this.HeightInPix); }
			set
			{
				// Height follows the same rule as Width: the numeric part is truncated to pixels
				// and the unit type is dropped.
				this.HeightInPix = (int) value.Value;
				base.Height = Unit.Pixel(this.HeightInPix);
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeHeight()
		{
			return HeightInPix == DefaultConstants.D_ChartSize.Height ? false : true;
		}

		public void ResetHeight()
		{
			Height = Unit.Pixel(DefaultConstants.D_ChartSize.Height);
		}

		#endregion


		/// <summary>
		/// Passes through to the core's label table, so setting it replaces the core's table.
		/// </summary>
		[Browsable(false), LocalizedCategory( "Web_SR_1" ), DefaultValue(null), LocalizedDescription( "Web_SR_5" )]
		public System.Collections.Hashtable LabelHash
		{ 
			get{ return this.chartCore.LabelHash; }
			set{ this.chartCore.LabelHash = value; }
		}

		

		#region Chart Type
		/// <summary>
		/// Sets the type of chart that will be displayed.
		/// </summary>
		[Editor( typeof( Infragistics.UltraChart.Resources.Editor.ChartTypeEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[ LocalizedCategory( "Web_SR_1" ) ]
		[RefreshProperties( System.ComponentModel.RefreshProperties.All )]
		[ LocalizedDescription( "Web_SR_6" )]
		public ChartType ChartType
		{
			get
			{
				// Reads from the core, which stays in step with the chartType field because the
				// setter writes both.
				return this.chartCore.ChartType;
			}
			set
			{
				// Only the chart types listed in this condition are accepted. Any other value,
				// including a cast integer outside the enum, throws before any state changes.
				if ( value != ChartType.ColumnChart
					&& value != ChartType.BarChart
					&& value != ChartType.AreaChart
					&& value != ChartType.LineChart
					&& value != ChartType.PieChart
					&& value != ChartType.BubbleChart
					&& value != ChartType.ScatterChart
					&& value != ChartType.HeatMapChart
					&& value != ChartType.BarChart3D
					&& value != ChartType.ColumnChart3D
					&& value != ChartType.AreaChart3D
					&& value != ChartType.LineChart3D
					&& value != ChartType.HeatMapChart3D
					&& value != ChartType.PieChart3D
					&& value != ChartType.CandleChart
					&& value != ChartType.StackBarChart
					&& value != ChartType.StackColumnChart
					&& value != ChartType.Stack3DBarChart
					&& value != ChartType.Stack3DColumnChart
					&& value != ChartType.RadarChart
					&& value != ChartType.DoughnutChart
					&& value != ChartType.SplineChart
					&& value != ChartType.SplineAreaChart
					&& value != ChartType.ColumnLineChart
					&& value != ChartType.ScatterLineChart
					&& value != ChartType.StepLineChart
					&& value != ChartType.StepAreaChart
					&& value != ChartType.GanttChart
					&& value != ChartType.PolarChart
					&& value != ChartType.ParetoChart
					&& value != ChartType.StackAreaChart
					&& value != ChartType.StackLineChart
					&& value != ChartType.StackSplineAreaChart
					&& value != ChartType.StackSplineChart
					&& value != ChartType.Composite
					)
					throw new System.Exception("Your values should only be from the enum from ChartType");

                // The field, the core and the cached chart layer are updated together, because the
                // core may return a different layer for the new type.
                this.chartType = value;
                this.chartCore.ChartType = value;
                this.chartLayer = this.chartCore.GetChartLayer();

                // Refreshes the designer's hidden-property list for the new type before
                // invalidating the layers.
                this.InitializeChartTypeAppearance( value );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );

                // Reset the stack transform
                this.stackXform.unit();

                // Stacked 3D bars scale Y to a quarter and stacked 3D columns scale X to a
                // quarter. Every other type keeps the reset transform.
                if (value == ChartType.Stack3DBarChart)
                    this.stackXform.scale(1, 0.25f, 1);

                if (value == ChartType.Stack3DColumnChart)
                    this.stackXform.scale(0.25f, 1, 1);

                // Subscribers added through IChartComponent.Subscribe are told before the Updated
                // event fires.
                if ( null != this.ChartTypeChanged )
					this.ChartTypeChanged( this, new EventArgs( ) );

				this.OnUpdated( );
			}
		}

		protected bool ShouldSerializeChartType()
		{
			return (this.ChartType == DefaultConstants.D_ChartType) ? false : true;
		}

		public void ResetChartType()
		{
			this.ChartType = DefaultConstants.D_ChartType;
		}
		#endregion

		#region ColumnLineChart
		/// <summary>
		/// Every chart-type appearance property follows the same pattern: the getter casts its
		/// slot, and the setter replaces a null with a fresh instance, stores it, points it back at
		/// this chart and invalidates the layers. Resetting assigns null, which installs a new
		/// default instance.
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ),  LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "ColumnLineChart" ) ]
		public ColumnLineChartAppearance ColumnLineChart
		{
			get { return (ColumnLineChartAppearance)this.chartTypeAppearance[ (int)ChartType.ColumnLineChart ]; }
			set
			{
				if ( value == null )
					value = new ColumnLineChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ColumnLineChart ] = value;
				// SetComponent attaches an assigned appearance, possibly built for another chart,
				// to this chart before the invalidate.
				this.chartTypeAppearance[ (int)ChartType.ColumnLineChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeColumnLineChart()
		{
			return this.ColumnLineChart.ShouldSerialize();
		}

		public void ResetColumnLineChart()
		{
			this.ColumnLineChart = null;
		}
		#endregion

		#region ScatterLineChart
		[ PersistenceMode( PersistenceMode.InnerProperty ),  LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "ScatterLineChartAppearance" ) ]
		public ScatterLineAppearance ScatterLineChart
		{
			get { return (ScatterLineAppearance)this.chartTypeAppearance[ (int)ChartType.ScatterLineChart ]; }
			set
			{
				if ( value == null )
					value = new ScatterLineAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ScatterLineChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.ScatterLineChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeScatterLineChart()
		{
			return this.ScatterLineChart.ShouldSerialize();
		}

		public void ResetScatterLineChart()
		{
			this.ScatterLineChart = null;
		}

		#endregion


		/// <summary>
		/// Returns true only for the six listed 3D types. The stacked 3D types and every type not
		/// listed fall to the default and return false.
		/// </summary>
		private bool Is3D( ChartType typ )
		{
			bool is3d;
			switch( typ )
			{
				case ChartType.ColumnChart:
				case ChartType.BarChart:
				case ChartType.LineChart:
				case ChartType.PieChart:
				case ChartType.BubbleChart:
				case ChartType.ScatterChart:
				case ChartType.HeatMapChart:
				case ChartType.CandleChart :
				case ChartType.RadarChart:
				case ChartType.DoughnutChart :
				case ChartType.SplineChart :
				case ChartType.SplineAreaChart :
					is3d = false;
					break;

				case ChartType.BarChart3D:
				case ChartType.ColumnChart3D:
				case ChartType.AreaChart3D:
				case ChartType.LineChart3D:
				case ChartType.HeatMapChart3D:
				case ChartType.PieChart3D:
					is3d = true;
					break;

				default:
					is3d = false;
					break;
			}
			return is3d;
		}

		/// <summary>
		/// Only refreshes the designer's hidden-property list. The type argument is not read.
		/// </summary>
		private void InitializeChartTypeAppearance( ChartType type )
		{
			UpdateComponentDesigner();
		}

		#region Transform3D

		/// <summary>
		/// Use to set 3D characteristics of a chart.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ) ]
		[Editor( typeof( Infragistics.UltraChart.Resources.Editor.View3DEditor ), typeof( System.Drawing.Design.UITypeEditor ))]
		[NotifyParentProperty(true)]
		[TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		[ LocalizedDescription( "Web_SR_7" )]
		public View3DAppearance Transform3D
		{
			get	{ return this.view3dAppearance; }
			// Unlike most appearance setters, this stores the value as given without a null check
			// or SetComponent.
			set
			{
				this.view3dAppearance = value;
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTransform3D()
		{
			return this.view3dAppearance.ShouldSerialize();
		}

		public void ResetTransform3D()
		{
			this.view3dAppearance = new View3DAppearance( this );
			((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
		}

		#endregion // Transform3D

		#region Border

		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_8" ) ]
		public BorderAppearance Border
		{
			get	{ return this.borderAppearance; }
			set
			{
				// SetComponent is called on the stored value, so assigning null throws
				// NullReferenceException here.
				this.borderAppearance = value;
				this.borderAppearance.SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		public void ResetBorder()
		{
			this.borderAppearance = new BorderAppearance( this );
			((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
		}

		protected bool ShouldSerializeBorder()
		{
			return this.borderAppearance.ShouldSerialize();
		}

		#endregion // Border

		#region Legend

		[ PersistenceMode( PersistenceMode.InnerProperty ),  LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_9" ) ]
		public LegendAppearance Legend
		{
			get	{ return this.legendAppearance; }
			set
			{
				this.legendAppearance = value;
				this.legendAppearance.SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		public void ResetLegend()
		{
			this.legendAppearance = new LegendAppearance( this );
			((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
		}

		protected bool ShouldSerializeLegend()
		{
			return this.legendAppearance.ShouldSerialize();
		}

		#endregion // Legend

		#region Drill
		/// <summary>
		/// Use to set appearance settings for drill-down operationss.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ),LocalizedDescription( "Web_SR_44" ), Browsable( false ) ]
		public DrillDownAppearance Drill
		{
			// Read-only, and hidden from the designer and from serialization.
			get { return this.drillAppearance; }
		}
		#endregion // Drill

		#region Override, Effects, Annotations

		/// <summary>
		/// The Override, Effects and Annotations getters create their objects on first use if
		/// missing, so ShouldSerialize and Reset can read them without null checks.
		/// </summary>
		private OverrideAppearance _override;
		[ LocalizedCategory( "Web_SR_1" ), PersistenceMode( PersistenceMode.InnerProperty ), TypeConverterAttribute( typeof( ExpandableObjectConverter ) ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ), LocalizedDescription( "Web_SR_60" ) ]
		public OverrideAppearance Override
		{
			get
			{
				if ( null == this._override )
					this._override = new OverrideAppearance( this );
				return this._override;
			}
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		protected bool ShouldSerializeOverride( )
		{
			return this.Override.ShouldSerialize( );
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		public void ResetOverride( )
		{
			// Resetting clears the override list and turns overrides back on, reusing the existing
			// object.
			this.Override.Overrides.Clear( );
			this.Override.Enabled = true;
		}

		private EffectsAppearance _effects;
		[ LocalizedCategory( "Web_SR_1" ), PersistenceMode( PersistenceMode.InnerProperty ), TypeConverterAttribute( typeof( ExpandableObjectConverter ) ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ), LocalizedDescription( "Web_SR_61" ) ]
		public EffectsAppearance Effects
		{
			get
			{
				if ( null == this._effects )
					this._effects = new EffectsAppearance( this );
				return this._effects;
			}
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		protected bool ShouldSerializeEffects( )
		{
			return this.Effects.ShouldSerialize( );
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		public void ResetEffects( )
		{
			// Resetting empties the effect list and re-enables effects on the same object.
			this.Effects.Effects.Clear( );
			this.Effects.Enabled = true;
		}

		private AnnotationsAppearance _annotations;
		[ LocalizedCategory( "Web_SR_1" ), PersistenceMode( PersistenceMode.InnerProperty ), TypeConverterAttribute( typeof( ExpandableObjectConverter ) ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ), LocalizedDescription( "Web_SR_62" ) ]
		public AnnotationsAppearance Annotations
		{
			get
			{
				if ( null == this._annotations )
					this._annotations = new AnnotationsAppearance( this );
				return this._annotations;
			}
		}

		protected bool ShouldSerializeAnnotations( )
		{
			return this.Annotations.ShouldSerialize( );
		}

		public void ResetAnnotations( )
		{
			// Resetting removes all annotations and makes annotations visible again.
			this.Annotations.Annotations.Clear( );
			this.Annotations.Visible = true;
		}

		#endregion // Override, Effects, Annotations

		#region Data

		/// <summary>
		/// Use to set settings for the data displayed in the chart.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), PersistenceMode( PersistenceMode.InnerProperty ),  TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_10" ) ]
		public DataAppearance Data
		{
			get	{ return this.dataAppearance; }
			set
			{
				// Null becomes a fresh DataAppearance. SetDirty marks the data as changed so the
				// core reprocesses it on the next draw.
				if ( value == null ) 
					value = new DataAppearance( this );
				this.dataAppearance = value;
				this.dataAppearance.SetComponent( this );
				this.dataAppearance.SetDirty( true );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeData()
		{
			return this.dataAppearance.ShouldSerialize();
		}

		public void ResetData()
		{
			this.Data = null;
		}

		#endregion // Data

		#region EmptyChartText

		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "Web_SR_11" ) ]
		public string EmptyChartText
		{
			get
			{
				return this.chartCore.DataBindNotCalledMessage;
			}
			set
			{
				// Null is stored as an empty string, so the core's empty-chart message is never
				// null.
				if ( null == value )
					value = "";
				this.chartCore.DataBindNotCalledMessage = value;
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeEmptyChartText()
		{
			// Serialized only when the message differs from the localized Web_SR_36 default that
			// ResetEmptyChartText restores.
			return this.chartCore.DataBindNotCalledMessage != SR.GetString ("Web_SR_36");
		}

		public void ResetEmptyChartText()
		{
			this.chartCore.DataBindNotCalledMessage = SR.GetString ("Web_SR_36");
		}
		
		#endregion // EmptyChartText

		#region StackChart
		/// <summary>
		/// StackChart
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "StackChart" ) ]
		public StackAppearance StackChart
		{
			get { return stackAppearance; }
			set
			{
				// Null becomes a fresh stack appearance bound to this chart.
				if ( value == null )
					value = new StackAppearance( this );
				this.stackAppearance = value;
				this.stackAppearance.SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeStackChart()
		{
			return this.stackAppearance.ShouldSerialize();
		}

		public void ResetStackChart()
		{
			this.StackChart = null;
		}

		#endregion

		#region TitleTop

		/// <summary>
		/// Each title setter replaces null with a new title for its side and forces the stored
		/// title's location to that side, so an assigned title from another side moves here.
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_12" ) ]
		public TitleAppearance TitleTop
		{
			get	{ return this.titleAppearance[ (int)TitleLocation.Top ]; }
			set
			{
				if ( value == null )
					value = new TitleAppearance( this , TitleLocation.Top, TextOrientation.Horizontal );
				this.titleAppearance[ (int)TitleLocation.Top ] = value;
				this.titleAppearance[ (int)TitleLocation.Top ].SetComponent( this );
				// SetTitleLocation keeps the array slot and the title's own location in agreement.
				this.titleAppearance[ (int)TitleLocation.Top ].SetTitleLocation( TitleLocation.Top );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTitleTop()
		{
			return this.TitleTop.ShouldSerialize();
		}

		public void ResetTitleTop()
		{
			this.TitleTop = null;
		}

		#endregion

		#region TitleLeft

		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_12" ) ]
		public TitleAppearance TitleLeft
		{
			get { return this.titleAppearance[ (int)TitleLocation.Left ]; }
			set
			{
				if ( value == null )
					value = new TitleAppearance( this , TitleLocation.Left, TextOrientation.VerticalLeftFacing );
				this.titleAppearance[ (int)TitleLocation.Left ] = value;
				this.titleAppearance[ (int)TitleLocation.Left ].SetComponent( this );
				this.titleAppearance[ (int)TitleLocation.Left ].SetTitleLocation( TitleLocation.Left );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTitleLeft()
		{
			return this.TitleLeft.ShouldSerialize();
		}

		public void ResetTitleLeft()
		{
			this.TitleLeft = null;
		}

		#endregion


		#region TitleRight

		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_12" ) ]
		public TitleAppearance TitleRight
		{
			get { return this.titleAppearance[ (int)TitleLocation.Right ]; }
			set
			{
				if ( value == null )
					value = new TitleAppearance( this , TitleLocation.Right , TextOrientation.VerticalRightFacing );
				this.titleAppearance[ (int)TitleLocation.Right ] = value;
				this.titleAppearance[ (int)TitleLocation.Right ].SetComponent( this );
				this.titleAppearance[ (int)TitleLocation.Right ].SetTitleLocation( TitleLocation.Right );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTitleRight()
		{
			return this.TitleRight.ShouldSerialize();
		}

		public void ResetTitleRight()
		{
			this.TitleRight = null;
		}
		#endregion

		#region TitleBottom

		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ), Browsable( true ), EditorBrowsable( EditorBrowsableState.Always ), LocalizedDescription( "Web_SR_12" ) ]
		public TitleAppearance TitleBottom
		{
			get { return this.titleAppearance[ (int)TitleLocation.Bottom ]; }
			set
			{
				if ( value == null )
					value = new TitleAppearance( this , TitleLocation.Bottom,  TextOrientation.Horizontal  );
				this.titleAppearance[ (int)TitleLocation.Bottom ] = value;
				this.titleAppearance[ (int)TitleLocation.Bottom ].SetComponent( this );
				this.titleAppearance[ (int)TitleLocation.Bottom ].SetTitleLocation( TitleLocation.Bottom );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTitleBottom()
		{
			return this.TitleBottom.ShouldSerialize();
		}

		public void ResetTitleBottom()
		{
			this.TitleBottom = null;
		}

		#endregion

		#region ColorModel

		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_13" ) ]
		public ColorAppearance ColorModel
		{
			get
			{
				// Created on demand if missing. Reset replaces the object without invalidating the
				// chart.
				if ( this.colorAppearance == null )
					this.colorAppearance = new ColorAppearance( this );
				return this.colorAppearance;
			}
		}

		protected bool ShouldSerializeColorModel()
		{
			return this.colorAppearance.ShouldSerialize();
		}

		public void ResetColorModel()
		{
			this.colorAppearance = new ColorAppearance( this );
		}
		#endregion

		#region LineChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_14" ) ]
		public LineChartAppearance LineChart
		{
			get { return (LineChartAppearance)chartTypeAppearance[ (int)ChartType.LineChart ]; }
			set
			{
				if ( value == null )
					value = new LineChartAppearance( this);
				this.chartTypeAppearance[ (int)ChartType.LineChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.LineChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeLineChart()
		{
			return this.LineChart.ShouldSerialize();
		}

		public void ResetLineChart()
		{
			this.LineChart = null;
		}

		#endregion

		#region ScatterChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ),TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_15" ) ]
		public ScatterChartAppearance ScatterChart
		{
			get { return (ScatterChartAppearance)chartTypeAppearance[ (int)ChartType.ScatterChart ]; }
			set
			{
				if ( value == null )
					value = new ScatterChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ScatterChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.ScatterChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeScatterChart()
		{
			return this.ScatterChart.ShouldSerialize();
		}

		public void ResetScatterChart()
		{
			this.ScatterChart = null;
		}

		#endregion

		#region PieChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_16" ) ]
		public PieChartAppearance PieChart
		{
			get { return (PieChartAppearance)chartTypeAppearance[ (int)ChartType.PieChart ]; }
			set
			{
				if ( value == null )
					value = new PieChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.PieChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.PieChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializePieChart()
		{
			return this.PieChart.ShouldSerialize();
		}

		public void ResetPieChart()
		{
			this.PieChart = null;
		}

		#endregion

		#region HeatMapChart3D
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_17" ) ]
		public HeatMapChartAppearance HeatMapChart3D
		{
			// Reads and writes the HeatMapChart slot, the same object HeatMapChart exposes. The
			// separate HeatMapChart3D slot filled in CreateAppearanceObjects is not reached
			// through this property.
			get { return (HeatMapChartAppearance)this.chartTypeAppearance[ (int)ChartType.HeatMapChart ]; }
			set
			{
				if ( value == null )
					value = new HeatMapChartAppearance( this );

				this.chartTypeAppearance[ (int)ChartType.HeatMapChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.HeatMapChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeHeatMapChart3D()
		{
			return this.HeatMapChart3D.ShouldSerialize();
		}

		public void ResetHeatMapChart3D()
		{
			this.HeatMapChart3D = null;
		}
		#endregion
	
		#region DoughnutChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Win_SR_20" ) ]
		public DoughnutChartAppearance DoughnutChart
		{
			get { return (DoughnutChartAppearance)chartTypeAppearance[ (int)ChartType.DoughnutChart ]; }
			set
			{
				if ( value == null )
					value = new DoughnutChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.DoughnutChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.DoughnutChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeDoughnutChart()
		{
			return this.DoughnutChart.ShouldSerialize();
		}

		public void ResetDoughnutChart()
		{
			this.DoughnutChart = null;
		}
		#endregion

		#region SplineChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "SplineChartAppearance" ) ]
		public SplineChartAppearance SplineChart
		{
			get { return (SplineChartAppearance)chartTypeAppearance[ (int)ChartType.SplineChart ]; }
			set
			{
				if ( value == null )
					value = new SplineChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.SplineChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.SplineChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeSplineChart()
		{
			return this.SplineChart.ShouldSerialize();
		}

		public void ResetSplineChart()
		{
			this.SplineChart = null;
		}

		#endregion

		#region SplineAreaChart
		[ LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "SplineAreaChartAppearance" ) ]
		public SplineAreaChartAppearance SplineAreaChart
		{
			get { return (SplineAreaChartAppearance)chartTypeAppearance[ (int)ChartType.SplineAreaChart ]; }
			set
			{
				if ( value == null )
					value = new SplineAreaChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.SplineAreaChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.SplineAreaChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeSplineAreaChart()
		{
			return this.SplineAreaChart.ShouldSerialize();
		}

		public void ResetSplineAreaChart()
		{
			this.SplineAreaChart = null;
		}

		#endregion

		#region RadarChart
		[ LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "SR_2003" ) ]
		public RadarChartAppearance RadarChart
		{
			get { return (RadarChartAppearance)chartTypeAppearance[ (int)ChartType.RadarChart ]; }
			set
			{
				if ( value == null )
					value = new RadarChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.RadarChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.RadarChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeRadarChart()
		{
			return this.RadarChart.ShouldSerialize();
		}

		public void ResetRadarChart()
		{
			this.RadarChart = null;
		}

		#endregion

		#region PieChart3D
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_18" ) ]
		public PieChartAppearance PieChart3D
		{
			// Reads and writes the PieChart slot, so PieChart and PieChart3D expose one object,
			// and the PieChart3D slot itself stays null.
			get { return (PieChartAppearance)chartTypeAppearance[ (int)ChartType.PieChart ]; }
			set
			{
				if ( value == null )
					value = new PieChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.PieChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.PieChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializePieChart3D()
		{
			return this.PieChart3D.ShouldSerialize();
		}

		public void ResetPieChart3D()
		{
			this.PieChart3D = null;
		}
		#endregion

		#region BarChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_19_0" ) ]
		public BarChartAppearance BarChart
		{
			get { return (BarChartAppearance)chartTypeAppearance[ (int)ChartType.BarChart ]; }
			set
			{
				if ( value == null )
					value = new BarChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.BarChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.BarChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBarChart()
		{
			return this.BarChart.ShouldSerialize();
		}

		public void ResetBarChart()
		{
			this.BarChart = null;
		}

		#endregion

		#region BarChart3D
		[ LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_20" ) ]
		public BarChart3DAppearance BarChart3D
		{
			get { return (BarChart3DAppearance)chartTypeAppearance[ (int)ChartType.BarChart3D ]; }
			set
			{
				if ( value == null )
					value = new BarChart3DAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.BarChart3D ] = value;
				this.chartTypeAppearance[ (int)ChartType.BarChart3D ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBarChart3D()
		{
			return this.BarChart3D.ShouldSerialize();
		}

		public void ResetBarChart3D()
		{
			this.BarChart3D = null;
		}

		#endregion

		#region ColumnChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_21" ) ]
		public ColumnChartAppearance ColumnChart
		{
			get { return (ColumnChartAppearance)chartTypeAppearance[ (int)ChartType.ColumnChart ]; }
			set
			{
				if ( value == null )
					value = new ColumnChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ColumnChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.ColumnChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeColumnChart()
		{
			return this.ColumnChart.ShouldSerialize();
		}

		public void ResetColumnChart()
		{
			this.ColumnChart = null;
		}

		#endregion

		#region GanttChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter) ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_1040" ) ]
		public GanttChartAppearance GanttChart
		{
			// Read-only. ResetGanttChart replaces the slot directly, without SetComponent or an
			// invalidate.
			get { return (GanttChartAppearance)chartTypeAppearance[ (int)ChartType.GanttChart ]; }
		}

		protected bool ShouldSerializeGanttChart()
		{
			return this.GanttChart.ShouldSerialize();
		}

		public void ResetGanttChart()
		{
			this.chartTypeAppearance[ (int)ChartType.GanttChart ] = new GanttChartAppearance( this );
		}
		#endregion

		#region ColumnChart3D
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_22" ) ]
		public ColumnChart3DAppearance ColumnChart3D
		{
			get { return (ColumnChart3DAppearance)chartTypeAppearance[ (int)ChartType.ColumnChart3D ]; }
			set
			{
				if ( value == null )
					value = new ColumnChart3DAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ColumnChart3D ] = value;
				this.chartTypeAppearance[ (int)ChartType.ColumnChart3D ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeColumnChart3D()
		{
			return this.ColumnChart3D.ShouldSerialize();
		}

		public void ResetColumnChart3D()
		{
			this.ColumnChart3D = null;
		}

		#endregion

		#region AreaChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_23" ) ]
		public AreaChartAppearance AreaChart
		{
			get { return (AreaChartAppearance)chartTypeAppearance[ (int)ChartType.AreaChart ]; }
			set
			{
				if ( value == null )
					value = new AreaChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.AreaChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.AreaChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeAreaChart()
		{
			return this.AreaChart.ShouldSerialize();
		}

		public void ResetAreaChart()
		{
			this.AreaChart = null;
		}

		#endregion

		#region Axis
		/// <summary>
		/// Use to set axis-specific settings.
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute( typeof( Infragistics.UltraChart.Resources.Appearance.ChartTypeAppearance.ChartTypeAppearanceConverter ) ),DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ),LocalizedDescription( "Web_SR_24" ) ]
		[Editor( typeof( Infragistics.UltraChart.Resources.Editor.GridEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]

		public ChartGridAppearance Axis
		{
			get { return this.gridAppearance; }
			set
			{
				// Null becomes a fresh grid appearance. ResetAxis instead calls Reset on the
				// existing object.
				if ( value == null )
					value = new ChartGridAppearance( this );
				this.gridAppearance = value;
				this.gridAppearance.SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeAxis()
		{
			return this.gridAppearance.ShouldSerialize();
		}

		public void ResetAxis()
		{
			this.Axis.Reset();
		}

		#endregion

		#region HeatMapChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_25" ) ]
		public HeatMapChartAppearance HeatMapChart
		{
			get { return (HeatMapChartAppearance)this.chartTypeAppearance[ (int)ChartType.HeatMapChart ]; }
			set
			{
				if ( value == null )
					value = new HeatMapChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.HeatMapChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.HeatMapChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeHeatMapChart()
		{
			return this.HeatMapChart.ShouldSerialize();
		}

		public void ResetHeatMapChart()
		{
			this.HeatMapChart = null;
		}

		#endregion

		#region BubbleChart
		[ PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_26" ) ]
		public BubbleChartAppearance BubbleChart
		{
			get { return (BubbleChartAppearance)chartTypeAppearance[ (int)ChartType.BubbleChart ]; }
			set
			{
				if ( value == null )
					value = new BubbleChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.BubbleChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.BubbleChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBubbleChart()
		{
			return this.BubbleChart.ShouldSerialize();
		}

		public void ResetBubbleChart()
		{
			this.BubbleChart = null;
		}
		#endregion

		#region BackColor
		/// <summary>
		/// Determines or indicates the background color of the control.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), LocalizedDescription( "Web_SR_27" ) ]
		public override System.Drawing.Color BackColor
		{
			get
			{
				// The background colour lives in the border layer, not in the base WebControl.
				// Setting it invalidates the layers.
				return borderLayer.GetBackgroundColor();
			}
			set
			{
				borderLayer.SetBackgroundColor(value);
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBackColor()
		{
			// The default compared against is the title layer background constant, which
			// ResetBackColor also restores.
			return this.BackColor == DefaultConstants.D_TitleLayerBackgroundColor ? false : true;
		}

		public void ResetBackColor()
		{
			this.BackColor = DefaultConstants.D_TitleLayerBackgroundColor;
		}
		#endregion

		/// <summary>
		/// Crosshair colour, starting as Blue. It is serialized only when it differs from Blue.
		/// </summary>
		private Color crosshairColor = Color.Blue;
		/// <summary>
		/// Gets or sets the color of the cross hair.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" )]
		[ LocalizedDescription( "SR_45" ) ]
		public Color CrossHairColor
		{
			get
			{
				return crosshairColor; 
			}
			set
			{
				crosshairColor = value;
			}
		}

		protected bool ShouldSerializeCrossHairColor()
		{
			return false == this.crosshairColor.Equals( Color.Blue );
		}

		public void ResetCrossHairColor()
		{
			this.CrossHairColor = Color.Blue;
		}

		/// <summary>
		/// Crosshair switch. Render sends it to the client only together with scrollBarEnabled, so
		/// it has no effect for pie, doughnut, radar or 3D types.
		/// </summary>
		private bool crosshair = false;
		/// <summary>
		/// Gets or sets whether crosshairing of a charting element is enabled.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), LocalizedDescription( "Web_SR_46" ) ]
		public bool EnableCrossHair
		{
			get
			{
				return crosshair;
			}
			set
			{
				crosshair = value;
			}
		}

		protected bool ShouldSerializeEnableCrossHair()
		{
			return crosshair;
		}

		public void ResetEnableCrossHair()
		{
			crosshair = false;
		}

		#region BackgroundImageFileName
		/// <summary>
		/// Trimmed file name of the background image, or empty when there is none.
		/// </summary>
		private string backgroundImageFilename = "";
		/// <summary>
		/// Sets the background image of the control.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "Web_SR_28" ) ]
		[Editor( typeof( System.Windows.Forms.Design.FileNameEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		public string BackgroundImageFileName
		{
			get
			{
				return backgroundImageFilename;

			}
			set
			{
				// Null or whitespace-only input clears the name and removes the border layer's
				// image.
				if (value != null && value.Trim().Length > 0)
				{
					backgroundImageFilename = value.Trim();

					try
					{
						// The bitmap is loaded at once from the trimmed path. A relative path is
						// resolved by Bitmap against the process's current directory, not against
						// the web application.
						Bitmap img = new Bitmap(backgroundImageFilename);
						borderLayer.SetBackgroundImage(img);
					}
					catch (System.ArgumentException e)
					{
						// An ArgumentException raised by Bitmap itself, such as for a missing or
						// unreadable file, becomes InvalidOperationException with the localized
						// Web_SR_148 message. An ArgumentException from elsewhere is rethrown.
						if (e.TargetSite != null && e.TargetSite.DeclaringType == typeof(Bitmap))
							throw new System.InvalidOperationException(SR.GetString ("Web_SR_148"));
						throw e;
					}
				}
				else
				{
					backgroundImageFilename = "";
					borderLayer.SetBackgroundImage(null);
				}
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBackgroundImageFileName()
		{
			// Serialized whenever the field is not null. The field starts as "" and the setter
			// stores "" for blank input, so only ResetBackgroundImageFileName, which assigns null,
			// stops it being serialized.
			return this.backgroundImageFilename != null ;
		}

		public void ResetBackgroundImageFileName()
		{
			backgroundImageFilename = null;
		}
		#endregion

		#region BackgroundImageStyle
		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "Web_SR_29" ) ]
		public ImageFitStyle BackgroundImageStyle
		{
			// The fit style lives in the border layer and is compared with
			// DefaultConstants.D_BackImageFitStyle for serialization.
			get { return borderLayer.BackgroundImageStyle; }
			set
			{
				borderLayer.BackgroundImageStyle = value;
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeBackgroundImageStyle()
		{
			return borderLayer.BackgroundImageStyle == DefaultConstants.D_BackImageFitStyle ? false : true;
		}

		public void ResetBackgroundImageStyle()
		{
			borderLayer.BackgroundImageStyle = DefaultConstants.D_BackImageFitStyle;
			((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
		}
		
		#endregion

		#region Tooltips
		[ LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_30" ) ]
		[ PersistenceMode( PersistenceMode.InnerProperty ) ]
		public WebTooltipAppearance Tooltips
		{
			get { return this.tooltipAppearance; }
			set
			{
				// Null becomes a fresh tooltip appearance. Render reads its Format, Display, style
				// and overflow settings on every request.
				if ( value == null )
					value = new WebTooltipAppearance( this );
				this.tooltipAppearance = value;
				this.tooltipAppearance.SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeTooltips()
		{
			return this.tooltipAppearance.ShouldSerialize();
		}

		public void ResetTooltips()
		{
			this.Tooltips = null;
		}

		#endregion

		#region CandleChart

		[  PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "Web_SR_31" ) ]
		public CandleChartAppearance CandleChart
		{
			get { return (CandleChartAppearance)chartTypeAppearance[ (int)ChartType.CandleChart ]; }
			set
			{
				if ( value == null )
					value = new CandleChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.CandleChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.CandleChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		protected bool ShouldSerializeCandleChart()
		{
			return this.CandleChart.ShouldSerialize();
		}

		public void ResetCandleChart()
		{
			this.CandleChart = null;
		}

		#endregion

		#region IChartComponent Members

		/// <summary>
		/// Restores the core's demo data.
		/// </summary>
		void IChartComponent.ResetDemoData()
		{
			this.chartCore.ResetDemoData();
		}

		/// <summary>
		/// Both property accessors resolve a dotted property path against this chart through DVS.
		/// </summary>
		object IChartComponent.GetProperty(string propName)
		{
			return DVS.DigAndGetProperty(propName, this);
		}
		object IChartComponent.SetProperty(string propName, object newValue)
		{
			return DVS.DigAndSetProperty(propName, this, newValue);
		}
		void IChartComponent.OnAppearanceChanged()
		{
		}
		/// <summary>
		/// Ignored entirely during BeginInit and EndInit. Otherwise the level is recorded, and
		/// every level except image-level and adornment-layer marks the core dirty, so
		/// LayerLevelCache forces a full redraw.
		/// </summary>
		void IChartComponent.Invalidate( CacheLevel cacheLevel )
		{
			if ( this._ChartInitilizing )
				return;
			this.cacheLevel = cacheLevel;
			switch ( cacheLevel )
			{
				case CacheLevel.ImageLevelCache:
				case CacheLevel.AdornmentLayerCache:
					return;
				default:
					this.chartCore.Dirty = true;
					return;
			}
		}
		ChartType IChartComponent.ChartType
		{
			// Calls whichever accessor is current: the field before the core exists, and the
			// core's value afterwards.
			get { return getChartType.Invoke(); }
		}
		/// <summary>
		/// Maps each appearance category to the object that holds it. Axis categories return the
		/// matching axis of the grid appearance, chart types return their slot, and an unlisted
		/// category returns null.
		/// </summary>
		ChartAppearance IChartComponent.GetChartAppearance(ChartAppearanceTypes appearanceType)
		{
			switch ( appearanceType )
			{
				case ChartAppearanceTypes.Area:
					return chartTypeAppearance[ (int)ChartType.AreaChart ];
				case ChartAppearanceTypes.AxisX:
					return this.gridAppearance.X;
				case ChartAppearanceTypes.AxisY:
					return this.gridAppearance.Y;
				case ChartAppearanceTypes.AxisX2:
					return this.gridAppearance.X2;
				case ChartAppearanceTypes.AxisY2:
					return this.gridAppearance.Y2;
				case ChartAppearanceTypes.AxisZ:
					return this.gridAppearance.Z;
				case ChartAppearanceTypes.AxisZ2:
					return this.gridAppearance.Z2;
				case ChartAppearanceTypes.Bar:
					return this.chartTypeAppearance[ (int)ChartType.BarChart ];
				case ChartAppearanceTypes.Border:
					return this.borderAppearance;
				case ChartAppearanceTypes.Bubble:
					return this.chartTypeAppearance[ (int)ChartType.BubbleChart ];
				case ChartAppearanceTypes.Color:
					return this.colorAppearance;
				case ChartAppearanceTypes.Column3D:
					return this.chartTypeAppearance[ (int)ChartType.ColumnChart3D ];
				case ChartAppearanceTypes.Bar3D:
					return this.chartTypeAppearance[ (int)ChartType.BarChart3D ];
				case ChartAppearanceTypes.Column:
					return this.chartTypeAppearance[ (int)ChartType.ColumnChart ];
				case ChartAppearanceTypes.Data:
					return this.dataAppearance;
				case ChartAppearanceTypes.HeatMap:
					return this.chartTypeAppearance[ (int)ChartType.HeatMapChart ];
				case ChartAppearanceTypes.Legend:
					return this.legendAppearance;
				case ChartAppearanceTypes.Line:
					return this.chartTypeAppearance[ (int)ChartType.LineChart ];
				case ChartAppearanceTypes.Pie:
					// The Pie category returns the PieChart slot, which is also the object exposed
					// as PieChart3D.
					return chartTypeAppearance[ (int)ChartType.PieChart ];
				case ChartAppearanceTypes.Radar:
					return this.chartTypeAppearance[ (int)ChartType.RadarChart ];
				case ChartAppearanceTypes.Scatter:
					return chartTypeAppearance[ (int)ChartType.ScatterChart ];
				case ChartAppearanceTypes.TitleBottom:
					return this.titleAppearance[ (int)TitleLocation.Bottom ];
				case ChartAppearanceTypes.TitleLeft:
					return this.titleAppearance[ (int)TitleLocation.Left ];
				case ChartAppearanceTypes.TitleRight:
					return this.titleAppearance[ (int)TitleLocation.Right ];
				case ChartAppearanceTypes.TitleTop:
					return this.titleAppearance[ (int)TitleLocation.Top ];
				case ChartAppearanceTypes.Tooltip:
					return tooltipAppearance;
				case ChartAppearanceTypes.Candle:
					return chartTypeAppearance[ (int)ChartType.CandleChart ];
				case ChartAppearanceTypes.View3D:
					return this.view3dAppearance;
				case ChartAppearanceTypes.Axis:
					return this.gridAppearance;
				case ChartAppearanceTypes.Stack:
					return this.stackAppearance;
				case ChartAppearanceTypes.Doughnut:
					return this.chartTypeAppearance[ (int)ChartType.DoughnutChart ];
				case ChartAppearanceTypes.Spline:
					return this.chartTypeAppearance[ (int)ChartType.SplineChart ];
				case ChartAppearanceTypes.SplineArea:
					return this.chartTypeAppearance[ (int)ChartType.SplineAreaChart ];
				case ChartAppearanceTypes.ColumnLine:
					return this.chartTypeAppearance[ (int)ChartType.ColumnLineChart ];
				case ChartAppearanceTypes.ScatterLine:
					return this.chartTypeAppearance[ (int)ChartType.ScatterLineChart ];
				case ChartAppearanceTypes.Skin:
					return this.colorAppearance.Skin;
				case ChartAppearanceTypes.Annotations:
					return this.Annotations;
				case ChartAppearanceTypes.Effects:
					return this.Effects;
				case ChartAppearanceTypes.Override:
					return this.Override;
				case ChartAppearanceTypes.Gantt:
					return this.GanttChart;
				case ChartAppearanceTypes.Section508:
					return this.Section508;
				case ChartAppearanceTypes.Polar:
					return this.chartTypeAppearance[ (int)ChartType.PolarChart ];
				case ChartAppearanceTypes.Empty:
					return this.Data.EmptyStyle;
				case ChartAppearanceTypes.Pareto:
					return this.chartTypeAppearance[ (int)ChartType.ParetoChart ];
				case ChartAppearanceTypes.Series:
					return this.Series;
				case ChartAppearanceTypes.Composite:
					return this.CompositeChart;

				default:
					return null;
			}
		}
		#endregion

		#region ParetoChart

		[  PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ParetoChartAppearance ParetoChart
		{
			// Pareto follows the chart-type appearance pattern, except that reset calls Reset on
			// the existing object instead of installing a new one.
			get { return (ParetoChartAppearance)chartTypeAppearance[ (int)ChartType.ParetoChart ]; }
			set
			{
				if ( value == null )
					value = new ParetoChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.ParetoChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.ParetoChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		public bool ShouldSerializeParetoChart()
		{
			return this.ParetoChart.ShouldSerialize();
		}

		[ EditorBrowsable( EditorBrowsableState.Never ) ]
		public void ResetParetoChart()
		{
			this.ParetoChart.Reset();
		}

		#endregion

		/// <summary>
		/// Asks the core to resize every layer to the current chart size.
		/// </summary>
		void IChartComponent.ResizeAll()
		{
			this.chartCore.ResizeAllLayers();
		}

		#region IChartComponent Members


		/// <summary>
		/// Handler names carry a "+" or "-" prefix for attach or detach. Only "+ChartTypeChanged"
		/// and "-ChartTypeChanged" are recognised, and any other name is ignored.
		/// </summary>
		void IChartComponent.Subscribe(string evtName, EventHandler handler)
		{
			if (evtName.StartsWith("+"))
			{
				// The EventHandler is wrapped in a ChartTypeChangedEventHandler. Two wraps of the
				// same handler compare equal, which is why the "-" form can remove the one added
				// earlier.
				if (evtName == "+ChartTypeChanged")
					this.ChartTypeChanged += new ChartTypeChangedEventHandler(handler);
			}
			else if (evtName.StartsWith("-"))
			{
				if (evtName == "-ChartTypeChanged")
					this.ChartTypeChanged -= new ChartTypeChangedEventHandler(handler);
			}
		}

		#endregion

		/// <summary>
		/// Returns the live hidden-property list itself, so its contents change whenever
		/// UpdateComponentDesigner runs.
		/// </summary>
		object IChartComponent.GetComponentInfo( )
		{
			return this.propsToRemove;
		}

		/// <summary>
		/// 3D charts hit-test through the renderer's 3D device, which holds the last rendered
		/// frame, while 2D charts ask the core. Both results go through the core to build the event
		/// arguments.
		/// </summary>
		Infragistics.UltraChart.Shared.Events.ChartDataEventArgs IChartComponent.GetChartInfoFromPoint( Point point )
		{
			Primitive prim;
			if ( this.chartCore.Is3D )
			{
				prim = this.renderCS.device3d.HitTest( point );
			}
			else
			{
				prim = this.chartCore.GetChartPrimitiveFromPoint( point );
			}
			return this.chartCore.GetChartInfoFromPrimitive ( prim );
		}

		#region SaveTo
		/// <summary>
		/// Saves a chart image to a specified path in the specified format.
		/// </summary>
		/// <param name="filePath">Indicates the physical path to where the chart image will be saved.</param>
		/// <param name="imageType">Determines the file type of the chart image.</param>
		public void SaveTo(string filePath, ImageFormat imageType)
		{
			try
			{
				// File.Create overwrites an existing file. The stream is closed after the chart
				// has been written into it.
				System.IO.FileStream fs = System.IO.File.Create(filePath);
				this.SaveTo( fs , imageType );
				fs.Close();
			}
			catch (Infragistics.UltraChart.Shared.Exceptions.PathInvalidException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Saves an image to a stream.
		/// </summary>
		/// <param name="stream">Specifies the stream containing the saved image data.</param>
		/// <param name="imageType">Determines the file type of the chart image.</param>
		public void SaveTo(System.IO.Stream stream, ImageFormat imageType)
		{
			// Draws at the control's pixel size on a white background with the stack transform,
			// the same steps as printing minus the resize.
			this.chartCore.SetSize( WidthInPix , HeightInPix );
			//draw the image.
			this.chartCore.DrawChart();
			this.renderCS.BackColor = System.Drawing.Color.White;
			this.renderCS.device3d.WorldTransform = this.stackXform;
			this.renderCS.RenderChart( this.chartCore.SceneGraph, WidthInPix, HeightInPix );
            // The caller's stream is written to but not closed.
            try
            {
                // render the image.
                this.renderCS.GetImage().Save(stream, imageType);
            }
			catch (Infragistics.UltraChart.Shared.Exceptions.PathInvalidException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw e;
			}
		}
	
		/// <summary>
		/// Encodes a bitmap into a stream. PNG, TIFF and BMP go into a seekable MemoryStream first
		/// and the bytes are then copied out, while other formats are written straight to the
		/// output stream.
		/// </summary>
		private void StreamTheImage(System.IO.Stream outstream,System.Drawing.Bitmap bmp, ImageFormat imgType)
		{
			System.IO.Stream temp;
			if (imgType == ImageFormat.Png || imgType == ImageFormat.Tiff || imgType == ImageFormat.Bmp)
			{
				temp = new System.IO.MemoryStream();
			}
			else
			{
				temp = outstream;
			}
			bmp.Save(temp, imgType);
			if (temp is System.IO.MemoryStream)
			{
				byte[] fb = ((System.IO.MemoryStream) temp).ToArray();
				outstream.Write(fb, 0, fb.Length);	
			}
		}
		#endregion

		#region Save, Load Layout
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void SaveLayout(object component, string filePath)
		{
			// The layout methods persist or restore whatever component object is passed in, not
			// necessarily this chart, through XmlPersist.
			XmlPersist.Persist(component, filePath);
		}
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void SaveLayout(object component, System.IO.TextWriter textWriter)
		{
			XmlPersist.Persist(component, textWriter);
		}
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void SaveLayout(object component, System.Xml.XmlTextWriter xmlW)
		{
			XmlPersist.Persist(component, xmlW);
		}
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void LoadLayout(object component, string filePath)
		{
			XmlPersist.UnPersist(component, filePath);
		}
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void LoadLayout(object component, System.IO.StreamReader streamReader)
		{
			XmlPersist.UnPersist(component, streamReader);
		}
		/// <summary>
		/// This is an unsupported method.
		/// </summary>
		public void LoadLayout(object component, System.Xml.XmlTextReader xmlW)
		{
			XmlPersist.UnPersist(component, xmlW);
		}
		#endregion

        #region ForceDesignMode

        private bool _ForceDesignMode;

        private bool ForceDesignMode
        {
            get { return _ForceDesignMode; }
            set { _ForceDesignMode = value; }
        }

        /// <summary>
        /// Reports design mode when forced by GetDesignTimeHtml, or when the control is sited in a
        /// designer that reports DesignMode.
        /// </summary>
        public bool IsDesignMode()
        {
            if (_ForceDesignMode)
                return true;

            return (this.Site != null) && (this.Site.DesignMode);

        }

        #endregion //ForceDesignMode

		/// <summary>
		/// Called when data is determined to be invalid.
		/// </summary>
		/// <param name="info"></param>
		protected void OnInvalidData(string info)
		{
			// Raises invalidData with the message text when any handler is attached.
			if (invalidData != null)
				invalidData(this, info);
		}

		/// <summary>
		/// Determines if provided data is valid and allows you to respond if it is not.
		/// </summary>
		/// <param name="validity"></param>
		/// <param name="invalidMessage"></param>
		public void DataValidity(bool validity , string invalidMessage)
		{
            // Does nothing for valid data, and raises invalidData with the message otherwise.
            if (!validity)
                OnInvalidData(invalidMessage);
		}

		/// <summary>
		/// This event is fired when invalid data is sent to the charting control.
		/// </summary>
		public event ChartDataInvalidEventHandler InvalidDataReceived;

		protected void OnInvalidDataReceived(ChartDataInvalidEventArgs e)
		{
			if (InvalidDataReceived != null)
				InvalidDataReceived(this, e);
		}

		/// <summary>
		/// For invalid data, raises the string-based invalidData event with the argument's Text and
		/// then InvalidDataReceived with the full arguments, in that order.
		/// </summary>
		public void DataValidity(bool validity , ChartDataInvalidEventArgs invalidArgs)
		{
			if ( !validity )
			{
				OnInvalidData( invalidArgs.Text );
				OnInvalidDataReceived( invalidArgs );
			}
		}

		/// <summary>
		/// Reattaches all layers to this chart and invalidates the chart core.
		/// </summary>
		public void InvalidateLayers()
		{
			// Points every layer in the core's layer table back at this chart and its core, for
			// example after a composite appearance or layer table is replaced, then invalidates
			// the core.
			foreach( object key in this.chartCore.LayerHash.Keys )
			{
				((ILayer)this.chartCore.LayerHash[key]).ChartCore = this.chartCore;
				((ILayer)this.chartCore.LayerHash[key]).ChartComponent = this;
			}

			this.chartCore.Invalidate();
		}

		#region Layer
		/// <summary>
		/// Defines the general layering within a chart and provides alternative ways of accessing such internal layering.
		/// </summary>
		[ LocalizedDescription( "Web_SR_58" ) ]
		[ Browsable( false ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		public Hashtable Layer
		{
			// Exposes the core's layer table directly, so adding or replacing entries changes the
			// core's layers.
			get { return this.chartCore.LayerHash; }
			set	{ this.chartCore.LayerHash = value; }
		}

		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "Web_SR_59" ) ]
		public string[] UserLayerIndex
		{
			get { return this.userLayerIndex; }
			set
			{
				// A null assignment is ignored and keeps the current index array.
				if ( value != null )
					this.userLayerIndex = value;
			}
		}

		#endregion

		/// <summary>
		/// Explicit backing fields let Render and RenderActiveImage inspect the handler lists to
		/// decide whether server click events and image maps are needed.
		/// </summary>
		private ChartDataClickedEventHandler chartDataClickedEvent;
		/// <summary>
		/// This event is fired when the chart is clicked.
		/// </summary>
		public event Infragistics.UltraChart.Shared.Events.ChartDataClickedEventHandler ChartDataClicked
		{
			add
			{
				this.chartDataClickedEvent += value;
			}
			remove
			{
				this.chartDataClickedEvent -= value;
			}
		}

		private ChartDataClickedEventHandler chartDataDClickedEvent;
		public event Infragistics.UltraChart.Shared.Events.ChartDataClickedEventHandler ChartDataDoubleClicked
		{
			add
			{
				this.chartDataDClickedEvent += value;
			}
			remove
			{
				this.chartDataDClickedEvent -= value;
			}
		}


		/// <summary>
		/// Raises the server-side chart click events from a client postback.
		/// </summary>
		/// <param name="eventArgument">The argument returned from the javescript function.</param>
		public void RaisePostBackEvent(string eventArgument)
		{
			// Splits the postback argument into the fields packed by the ED array, finds the value
			// to report, raises the click or double-click event, and restores the X-axis label
			// format saved in view state.
			string s = eventArgument;

			// The argument matches the ED format
			// "row&column&value&rowLabel&columnLabel&layerID[&click|dblclick]". At least six fields
			// are required, and fewer throw IndexOutOfRange.
			string [] raw = s.Split('&');
			// Row and column must be integers. A non-numeric field makes int.Parse throw
			// FormatException.
			int row = int.Parse(raw[0]);
			int col = int.Parse(raw[1]);

			// Decode those strings received from the JS side, because keywords may be in use.
			string rowLabel = this.Page.Server.UrlDecode(raw[3]);
			string colLabel = this.Page.Server.UrlDecode(raw[4]);

			// Read the "type" (0,1,2,21,22,3), if available; a layer id gives the chart's own type
			string dType = this.Page.Server.UrlDecode( raw[5] );
			int typeVal = -1;
			// The sixth field usually holds a layer ID, which fails to parse, so the control's
			// chart type is used. An integer there is taken as a chart type value.
			try { typeVal = System.Int32.Parse( dType ); }
			catch { typeVal = (int)this.ChartType; }

			// if value is value split by '|' take appropriate value
			double cellValue = 0;
            int entryIndex = 0;
			// Area and spline area values are packed as left, centre and right, so entry 1 picks
			// the point's own value. Other types take entry 0.
			switch(typeVal)
			{
				case (int)ChartType.AreaChart:
				case (int)ChartType.SplineAreaChart:
                    entryIndex = 1;
					break;
			}

			// For "4|7|9" on an area chart the value is 7, for an empty selected part it is 0, and
			// when there are too few parts it stays 0.
			if(raw[2].IndexOf('|') > -1)
			{
				string[] val = raw[2].Split('|');
				if(val.Length > entryIndex) 
					if(val[entryIndex].Length > 0 )    
						cellValue = double.Parse(val[entryIndex]);
					else
						cellValue = 0;
			}
			else
			{
				// A single value that does not parse as a double becomes 0 instead of throwing.
				try
				{
					cellValue = double.Parse(raw[2]);
				}
				catch
				{
					cellValue = 0;
				}
			}

			// Events fire only when a seventh field exists and reads exactly "click" or "dblclick"
			// with a matching handler attached. A shorter argument raises nothing.
			if(raw.Length > 6)
			{
				ChartDataEventArgs ce = new ChartDataEventArgs(row, col, cellValue, dType, rowLabel, colLabel);
				if ( raw[6] == "click" && null != this.chartDataClickedEvent )
					this.chartDataClickedEvent( this , ce );
				else if ( raw[6] == "dblclick" && null != this.chartDataDClickedEvent )
					this.chartDataDClickedEvent( this , ce );
			}

			// Reapplies the X-axis label format from the loaded view state, so label formats
			// survive the postback.
			if ( null != this.classHashTable && null != this.classHashTable["Axis.X.Labels.ItemFormatString"] )
				this.Axis.X.Labels.ItemFormatString = this.classHashTable["Axis.X.Labels.ItemFormatString"].ToString();
		}


		[ Browsable( false ) ]
		[ EditorBrowsable( EditorBrowsableState.Advanced ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		public Infragistics.UltraChart.Core.IProvidePrimitives Primitives
		{
			get
			{
				// When scrolling is enabled, primitives come from the scroll scene that the scroll
				// image is rendered from, and otherwise from the main scene graph.
				if ( this.mEnableScrollBar )
					return this.chartCore.ScrollScene;
				else
					return this.chartCore.SceneGraph;
			}
		}

		UltraLicense Infragistics.WebUI.Shared.IUltraLicensedComponent.License
		{
			get { return license; }
		}

		/// <summary>
		/// Used to open the about dialog with licensing information.
		/// </summary>  
		[ LocalizedCategory( "Web_SR_1" ), EditorBrowsable( EditorBrowsableState.Never ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		[ LocalizedDescription( "Win_SR_32" )]
		[Editor( "Infragistics.WebUI.Shared.AboutDialogEditor, " + AssemblyRef.DesignAssembly, typeof( System.Drawing.Design.UITypeEditor ) )]
		[DesignOnly( true ),ParenthesizePropertyName( true )]
        public object About
		{
			// Design-only hook for the about dialog editor. It always returns null.
			get { return null; }
		}

        #region ScrollBarImage

        [ LocalizedCategory( "Web_SR_1" ),  DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ), LocalizedDescription( "Win_SR_41" ), TypeConverter(typeof(System.Drawing.ImageConverter))]
        public Bitmap ScrollBarImage
        {
            set
            {
                // The scroll bar image is stored as the core's skin image. Setting null clears it,
                // and ShouldSerializeScrollBarImage then returns false.
                this.chartCore.SkinImage = value;
                ((IChartComponent)this).Invalidate(CacheLevel.LayerLevelCache);
            }
            get
            {
                return this.chartCore.SkinImage;
            }
        }

        protected bool ShouldSerializeScrollBarImage()
        {
            return this.chartCore.SkinImage != null;
        }

        public void ResetScrollBarImage()
        {
            this.ScrollBarImage = null;
        }

        #endregion //ScrollBarImage

        #region Data

        /// <summary>
        /// Binds a data source to a chart.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public override object DataSource
        {
            get
            {
                // DataSource and DataMember are stored on the data appearance rather than on the
                // base control.
                return this.dataAppearance.DataSource;
            }
            set
            {
                this.dataAppearance.DataSource = value;
            }
        }

		/// <summary>
		/// Allows data binding.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public override string DataMember
		{
			get
			{
				return this.dataAppearance.DataMember;
			}
			set
			{
				this.dataAppearance.DataMember = value;
			}
		}



		/// <summary>
		/// Allows data binding.
		/// </summary>
		public void DataBind()
		{
			// Declared without override, so it runs only through an UltraChart reference. A call
			// through a Control reference reaches the base data-binding path and PerformSelect
			// instead.
			this.dataAppearance.DataBind();
		}
        #endregion //Data

		#region DeploymentScenario

		/// <summary>
		/// Decides whether images go to files or session, and supplies the file paths and URLs
		/// Render uses.
		/// </summary>
		WebDeploymentScenario deploymentScenario;

		/// <summary>
		/// Defines the location and process for image files in a given deployment scenario.
		/// </summary>
		[ LocalizedCategory( "Web_SR_1" ), PersistenceMode( PersistenceMode.InnerProperty ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ), LocalizedDescription( "Web_SR_52" ) ]
		public WebDeploymentScenario DeploymentScenario
		{
			get { return this.deploymentScenario; }
			set
			{
				// Null becomes a new scenario owned by this chart. Reset, by contrast, resets the
				// existing scenario.
				if ( value == null )
					value = new WebDeploymentScenario( this );
				this.deploymentScenario = value;
			}
		}

		protected bool ShouldSerializeDeploymentScenario()
		{
			return this.deploymentScenario.ShouldSerialize();
		}

		public void ResetDeploymentScenario()
		{
			this.DeploymentScenario.Reset();
		}

		#endregion

		#region System.Web.UI.ControlOnDisposed ( ControlDataBind )

		/// <summary>
		/// Separate from the base control's DataBinding handler list. Handlers here run only when
		/// DataBindMe is set to true.
		/// </summary>
		private System.EventHandler onDataBindingHandler;

		/// <summary>
		/// The license is disposed and cleared on unload. A second unload finds it null and skips
		/// this step.
		/// </summary>
		protected override void OnUnload(EventArgs e)
		{
			if (null != this.license)
			{
				this.license.Dispose();
				this.license = null;
			}

			base.OnUnload(e);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), EditorBrowsable( EditorBrowsableState.Never )]
		public bool DataBindMe
		{
			// Always reads false. Assigning true invokes the handlers attached through this
			// class's DataBinding event with empty EventArgs.
			get { return false; }
			set
			{ 
				if (value && null != this.onDataBindingHandler)
					this.onDataBindingHandler(this, new EventArgs());
			}
		}

		/// <summary>
		/// Declared in this class, so handlers attached through an UltraChart reference go to
		/// onDataBindingHandler, while OnDataBinding in PerformSelect raises only the base
		/// control's event.
		/// </summary>
		public event System.EventHandler DataBinding
		{
			add
			{
				this.onDataBindingHandler += value;
			}
			remove
			{
				this.onDataBindingHandler -= value;
			}
		}
		#endregion System.Web.UI.ControlOnDisposed

		#region Updated

		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public event EventHandler Updated;

		/// <summary>
		/// The interface hook and the ChartType setter both end up here. Updated is raised only
		/// when a handler is attached.
		/// </summary>
		void IChartComponent.OnUpdated( )
		{
			this.OnUpdated( );
		}

		protected void OnUpdated( )
		{
			if ( null != this.Updated )
				this.Updated( this,  new EventArgs( ) );
		}

		#endregion // Updated

        #region Version

		private string _version;

		/// <summary>
		/// Gets or sets the version string persisted with the control.
		/// </summary>
		[ Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ), EditorBrowsable( EditorBrowsableState.Never ), PersistenceModeAttribute(PersistenceMode.Attribute) ]
		public string Version
		{
			get { return this._version; }
			set { this._version = value; }
		}

		/// <summary>
		/// Determines whether the Version property should be serialized into the HTML associated with the Ultrachart.
		/// </summary>
		protected bool ShouldSerializeVersion( )
		{
			// Always returns true, so the version attribute is always written to the markup.
			return true;
		}

        #endregion Version

		#region Section508 Compliance

		/// <summary>
		/// Defaults to DefaultConstants.DefSection508Compliant. Render emits the Section508
		/// accessibility text only while this is true.
		/// </summary>
		private bool _Section508Compliant = DefaultConstants.DefSection508Compliant;

		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "Web_SR_1039" ) ]
		[RefreshProperties( RefreshProperties.All )]
		public bool Section508Compliant
		{
            get
            {
                return this._Section508Compliant;
            }
            set
            {
                this._Section508Compliant = value;
                // Changing compliance refreshes the designer, because the Section508 property is
                // hidden while compliance is off.
                this.UpdateComponentDesigner( );
            }
		}

		public bool ShouldSerializeSection508Compliant()
		{
			return this._Section508Compliant != DefaultConstants.DefSection508Compliant;
		}

		public void ResetSection508Compliant()
		{
			this.Section508Compliant = DefaultConstants.DefSection508Compliant;
		}
		#endregion // Section508 Compliance

		#region Section508

		/// <summary>
		/// Accessibility text for the chart image, crosshair and scroll image. Render reads it only
		/// when Section508Compliant is true.
		/// </summary>
		private Section508WebAppearance _Section508 = new Section508WebAppearance( );

		[ LocalizedCategory( "Web_SR_1" ) ]
		[ LocalizedDescription( "SR_2004" ) ]
		[ PersistenceMode( PersistenceMode.InnerProperty ), TypeConverter( typeof( ExpandableObjectConverter ) ), DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public Section508WebAppearance Section508
		{
			get
			{
				return this._Section508;
			}
			set
			{
				this._Section508 = value;
				// Assigning the appearance also refreshes the designer's property list.
				this.UpdateComponentDesigner( );
			}
		}

		public bool ShouldSerializeSection508( )
		{
			return this._Section508.ShouldSerialize( );
		}

		public void ResetSection508( )
		{
			this.Section508.Reset( );
		}

		#endregion // Section508

		#region PolarChart

		/// <summary>
		/// Defines the attributes for PolarChart
		/// </summary>
		[  PersistenceMode( PersistenceMode.InnerProperty ), LocalizedCategory( "Web_SR_1" ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),LocalizedDescription( "SR_2002" ) ]
		public PolarChartAppearance PolarChart
		{
			get
			{
				return (PolarChartAppearance)this.chartTypeAppearance[ (int)ChartType.PolarChart ];
			}
			set
			{
				if ( value == null )
					value = new PolarChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.PolarChart ] = value;
				this.chartTypeAppearance[ (int)ChartType.PolarChart ].SetComponent( this );
				((IChartComponent)this).Invalidate( Infragistics.UltraChart.Shared.Styles.CacheLevel.LayerLevelCache );
			}
		}

		public bool ShouldSerializePolarChart()
		{
			return this.PolarChart.ShouldSerialize();
		}

		public void ResetPolarChart()
		{
			// Reset works on the existing polar appearance object rather than installing a new
			// one.
			this.PolarChart.Reset( );
		}

		#endregion // PolarChart

        #region Custom Picture Drawing

        /// <summary>
        /// Raised when an item is drawn to enable users to draw custom pictures on the fly.
        /// </summary>
        public event Infragistics.UltraChart.Shared.Events.ChartDrawItemEventHandler ChartDrawItem
        {
            add
            {
                // Draw-item handlers attach directly to the GDI renderer, so they fire while
                // renderCS renders the chart for web, print or SaveTo.
                this.renderCS.ChartDrawItem += value;
            }
            remove
            {
                this.renderCS.ChartDrawItem -= value;
            }
        }
        #endregion // Custom Picture Drawing

        #region Series

        /// <summary>
		/// Available series in a Composite cell (cell chart). Use this property to define the contents for
		/// each individual cell.
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ) ]
		[ Editor( typeof( Infragistics.UltraChart.Data.Series.SeriesCollectionEditor ), typeof( System.Drawing.Design.UITypeEditor ) ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		public Infragistics.UltraChart.Data.Series.SeriesCollection Series
		{
			get
			{
                // Series belong to the composite appearance, so this getter goes through
                // CompositeChart and its Composite slot.
                return this.CompositeChart.Series;
			}
		}
        #endregion // Series

        
        #region CompositeChart

        [  PersistenceMode( PersistenceMode.InnerProperty ), TypeConverterAttribute(typeof(ExpandableObjectConverter)),DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public CompositeChartAppearance CompositeChart
		{
			get
			{
				return this.chartTypeAppearance[ (int)ChartType.Composite ] as CompositeChartAppearance;
			}
			set
			{
				if ( value == null )
					value = new CompositeChartAppearance( this );
				this.chartTypeAppearance[ (int)ChartType.Composite ] = value;
				this.chartTypeAppearance[ (int)ChartType.Composite ].SetComponent( this );
				// Replacing the composite appearance reattaches every layer through
				// InvalidateLayers, which also invalidates the core.
				this.InvalidateLayers( );
			}
        }

        #endregion // CompositeChart

		#region Hidden base members

		/// <summary>
		/// These base members keep their normal behaviour but are hidden from the property grid and
		/// from code completion.
		/// </summary>
		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public override string ToolTip
		{
			get { return base.ToolTip; }
			set { base.ToolTip = value; }
		}

		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public override bool EnableTheming
		{
			get { return base.EnableTheming; }
			set { base.EnableTheming = value; }
		}

		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public override System.Web.UI.WebControls.FontInfo Font
		{
			get { return base.Font; }
		}

		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public override string CssClass
		{
			get { return base.CssClass; }
			set { base.CssClass = value; }
		}

		[ Browsable( false ), EditorBrowsable( EditorBrowsableState.Never ) ]
		public override System.Drawing.Color ForeColor
		{
			get { return base.ForeColor; }
			set { base.ForeColor = value; }
		}

		#endregion // Hidden base members

		#region Data source control binding

		/// <summary>
		/// Raises OnDataBinding first for a directly assigned data source, selects from the data
		/// source view with a callback, then marks the control bound and raises OnDataBound.
		/// </summary>
		protected override void PerformSelect( )
		{
			// With a DataSourceID, OnDataBinding is raised from the callback instead, so it fires
			// exactly once on either path.
			if ( !this.IsBoundUsingDataSourceID )
				this.OnDataBinding( EventArgs.Empty );

			// The callback delivers the retrieved data to PerformDataBinding. A view that
			// completes synchronously runs it before the lines below.
			this.GetData( ).Select( this.CreateDataSourceSelectArguments( ), new DataSourceViewSelectCallback( this.OnDataSourceViewSelectCallback ) );
			this.RequiresDataBinding = false;
			this.MarkAsDataBound( );
			this.OnDataBound( EventArgs.Empty );
		}

		private void OnDataSourceViewSelectCallback( IEnumerable retrievedData )
		{
			if ( this.IsBoundUsingDataSourceID )
				this.OnDataBinding( EventArgs.Empty );

			this.PerformDataBinding( retrievedData );
		}

		/// <summary>
		/// Copies the retrieved data into the data appearance and binds it. Null data leaves the
		/// existing data source untouched.
		/// </summary>
		protected override void PerformDataBinding( IEnumerable retrievedData )
		{
			base.PerformDataBinding( retrievedData );
			if ( null != retrievedData )
			{
				this.dataAppearance.DataSource = retrievedData;
				this.dataAppearance.DataBind( );
			}
		}

		#endregion // Data source control binding
    }
}
