// Plain stand-in for the chart engine core (a renderer, not rebuilt): the appearance classes
// that the chart control's own files create and read. They hold the settings that pages give;
// the stand-in ChartCore draws from them.
using System;
using System.Collections;
using System.Drawing;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>Base of every appearance: it tells the component when a setting changes.</summary>
	public class ChartAppearance
	{
		protected IChartComponent component;
		internal bool noUpdate;
		internal bool dirty;

		public ChartAppearance() { }

		public ChartAppearance(IChartComponent component)
		{
			this.component = component;
		}

		public virtual void SetComponent(IChartComponent component)
		{
			this.component = component;
		}

		/// <summary>Marks the appearance changed; resize lays the chart out again, invalidate redraws it.</summary>
		protected void UpdateAll(bool resize, bool invalidate)
		{
			this.dirty = true;
			if (this.noUpdate || this.component == null)
				return;
			if (resize)
				this.component.ResizeAll();
			if (invalidate)
				this.component.Invalidate(CacheLevel.LayerLevelCache);
		}

		protected void ValidatePropertyInt(string name, int value, int min, int max)
		{
			if (value < min || value > max)
				throw new ArgumentOutOfRangeException(name, value, name + " must be from " + min + " to " + max + ".");
		}

		/// <summary>Checks min &lt;= value &lt;= max, rounded to the given number of decimals.</summary>
		protected void ValidatePropertyDouble(string name, double value, double min, double max, double decimals)
		{
			double v = Math.Round(value, (int)decimals);
			if (double.IsNaN(value) || v < Math.Round(min, (int)decimals) || v > max)
				throw new ArgumentOutOfRangeException(name, value, name + " must be from " + min + " to " + max + ".");
		}

		/// <summary>Checks min &lt;= value &lt;= max; strict also refuses NaN.</summary>
		protected void ValidatePropertyDouble2(string name, double value, double min, double max, bool strict)
		{
			if ((strict && double.IsNaN(value)) || value < min || value > max)
				throw new ArgumentOutOfRangeException(name, value, name + " must be from " + min + " to " + max + ".");
		}
	}

	/// <summary>A chart type's settings that the stand-in keeps but does not draw differently.</summary>
	public abstract class SimpleChartTypeAppearance : ChartTypeAppearance
	{
		protected SimpleChartTypeAppearance() { }
		protected SimpleChartTypeAppearance(IChartComponent component) : base(component) { }
		public override bool ShouldSerialize() { return this.dirty; }
		/// <summary>
		/// Only clears the changed mark and leaves every setting at its current value, where a
		/// designer Reset puts the settings back to their defaults.
		/// </summary>
		public virtual void Reset() { this.dirty = false; }
	}

	public class LineChartAppearance : SimpleChartTypeAppearance { public LineChartAppearance() { } public LineChartAppearance(IChartComponent c) : base(c) { } }
	public class ScatterChartAppearance : SimpleChartTypeAppearance { public ScatterChartAppearance() { } public ScatterChartAppearance(IChartComponent c) : base(c) { } }
	public class BarChartAppearance : SimpleChartTypeAppearance { public BarChartAppearance() { } public BarChartAppearance(IChartComponent c) : base(c) { } }
	public class ColumnChartAppearance : SimpleChartTypeAppearance { public ColumnChartAppearance() { } public ColumnChartAppearance(IChartComponent c) : base(c) { } }
	public class BubbleChartAppearance : SimpleChartTypeAppearance { public BubbleChartAppearance() { } public BubbleChartAppearance(IChartComponent c) : base(c) { } }
	public class ColumnLineChartAppearance : SimpleChartTypeAppearance { public ColumnLineChartAppearance() { } public ColumnLineChartAppearance(IChartComponent c) : base(c) { } }
	public class ScatterLineAppearance : SimpleChartTypeAppearance { public ScatterLineAppearance() { } public ScatterLineAppearance(IChartComponent c) : base(c) { } }
	public class RadarChartAppearance : SimpleChartTypeAppearance { public RadarChartAppearance() { } public RadarChartAppearance(IChartComponent c) : base(c) { } }
	public class SplineChartAppearance : SimpleChartTypeAppearance { public SplineChartAppearance() { } public SplineChartAppearance(IChartComponent c) : base(c) { } }
	public class SplineAreaChartAppearance : SimpleChartTypeAppearance { public SplineAreaChartAppearance() { } public SplineAreaChartAppearance(IChartComponent c) : base(c) { } }
	public class CandleChartAppearance : SimpleChartTypeAppearance { public CandleChartAppearance() { } public CandleChartAppearance(IChartComponent c) : base(c) { } }
	public class BarChart3DAppearance : SimpleChartTypeAppearance { public BarChart3DAppearance() { } public BarChart3DAppearance(IChartComponent c) : base(c) { } }
	public class ColumnChart3DAppearance : SimpleChartTypeAppearance { public ColumnChart3DAppearance() { } public ColumnChart3DAppearance(IChartComponent c) : base(c) { } }
	public class GanttChartAppearance : SimpleChartTypeAppearance { public GanttChartAppearance() { } public GanttChartAppearance(IChartComponent c) : base(c) { } }
	public class PolarChartAppearance : SimpleChartTypeAppearance { public PolarChartAppearance() { } public PolarChartAppearance(IChartComponent c) : base(c) { } }
	public class ParetoChartAppearance : SimpleChartTypeAppearance { public ParetoChartAppearance() { } public ParetoChartAppearance(IChartComponent c) : base(c) { } }

	public class CompositeChartAppearance : SimpleChartTypeAppearance
	{
		private Infragistics.UltraChart.Data.Series.SeriesCollection series = new Infragistics.UltraChart.Data.Series.SeriesCollection();
		public CompositeChartAppearance() { }
		public CompositeChartAppearance(IChartComponent c) : base(c) { }
		public Infragistics.UltraChart.Data.Series.SeriesCollection Series { get { return this.series; } }
	}

	/// <summary>Pie settings: the data column drawn, slice breaking, the others slice and the labels.</summary>
	public class PieChartAppearance : SimpleChartTypeAppearance
	{
		private PieLabelAppearance labels = new PieLabelAppearance();
		private ArrayList brokenSlices = new ArrayList();

		public PieChartAppearance() { }
		public PieChartAppearance(IChartComponent c) : base(c) { }

		public int ColumnIndex { get; set; }
		public bool BreakAllSlices { get; set; }
		public bool BreakAlternatingSlices { get; set; }
		public bool BreakOthersSlice { get; set; }
		public double BreakDistancePercentage { get; set; } = 10;
		public double OthersCategoryPercent { get; set; } = 3;
		public string OthersCategoryText { get; set; } = "Others";
		public int PieThickness { get; set; } = 20;
		public int RadiusFactor { get; set; } = 90;
		public double StartAngle { get; set; }
		public PieLabelAppearance Labels { get { return this.labels; } }

		public void SetDataColumnIndex(int column) { this.ColumnIndex = column; }

		public IList GetOnlyExplicitlyBrokenSlices() { return this.brokenSlices; }
	}

	public class DoughnutChartAppearance : PieChartAppearance { public DoughnutChartAppearance() { } public DoughnutChartAppearance(IChartComponent c) : base(c) { } }

	public class PieLabelAppearance
	{
		public bool Visible { get; set; } = true;
		public SliceLabelStyle Format { get; set; } = SliceLabelStyle.Custom;
		public string FormatString { get; set; } = "<ITEM_LABEL>";
		public Font Font { get; set; } = new Font("Microsoft Sans Serif", 7.8f);
		public Color FontColor { get; set; } = Color.Black;
		public Color FillColor { get; set; } = Color.Transparent;
		public Color BorderColor { get; set; } = Color.Black;
		public LineDrawStyle BorderDrawStyle { get; set; } = LineDrawStyle.Solid;
		public int BorderThickness { get; set; }
		public bool LeaderLinesVisible { get; set; } = true;
		public LineDrawStyle LeaderDrawStyle { get; set; } = LineDrawStyle.Solid;
		public LineCapStyle LeaderEndStyle { get; set; } = LineCapStyle.NoAnchor;
		public int LeaderLineThickness { get; set; } = 1;
	}

	/// <summary>A settings group that is written when any of its settings changed.</summary>
	public class SettingsAppearance : ChartAppearance
	{
		public SettingsAppearance() { }
		public SettingsAppearance(IChartComponent c) : base(c) { }
		/// <summary>
		/// True only after UpdateAll or SetDirty has marked the group; most settings here are plain
		/// auto-properties that never call UpdateAll, so changing them alone does not make the
		/// group serialized.
		/// </summary>
		public bool ShouldSerialize() { return this.dirty; }
		public void Reset() { this.dirty = false; }
	}

	public class StackAppearance : SettingsAppearance { public StackAppearance() { } public StackAppearance(IChartComponent c) : base(c) { } }
	/// <summary>
	/// BorderAppearance and LegendAppearance hold no settings in this stub; the real classes carry
	/// settings such as the border's Thickness and the legend's Visible and Location.
	/// </summary>
	public class BorderAppearance : SettingsAppearance { public BorderAppearance() { } public BorderAppearance(IChartComponent c) : base(c) { } }
	public class LegendAppearance : SettingsAppearance { public LegendAppearance() { } public LegendAppearance(IChartComponent c) : base(c) { } }
	public class DrillDownAppearance : SettingsAppearance { public DrillDownAppearance() { } public DrillDownAppearance(IChartComponent c) : base(c) { } }
	public class SkinAppearance : SettingsAppearance { public SkinAppearance() { } public SkinAppearance(IChartComponent c) : base(c) { } }
	public class EmptyAppearance : SettingsAppearance { public EmptyAppearance() { } public EmptyAppearance(IChartComponent c) : base(c) { } }

	/// <summary>Colours of the data items: the palette and the fill opacity.</summary>
	public class ColorAppearance : SettingsAppearance
	{
		private SkinAppearance skin;
		private byte alphaLevel = 255;

		public ColorAppearance() { this.skin = new SkinAppearance(); }
		public ColorAppearance(IChartComponent c) : base(c) { this.skin = new SkinAppearance(c); }

		public byte AlphaLevel { get { return this.alphaLevel; } set { this.alphaLevel = value; UpdateAll(false, true); } }
		public SkinAppearance Skin { get { return this.skin; } }
	}

	public class EffectsAppearance : SettingsAppearance
	{
		private ArrayList effects = new ArrayList();
		public EffectsAppearance() { }
		public EffectsAppearance(IChartComponent c) : base(c) { }
		public bool Enabled { get; set; } = true;
		public IList Effects { get { return this.effects; } }
	}

	public class OverrideAppearance : SettingsAppearance
	{
		private ArrayList overrides = new ArrayList();
		public OverrideAppearance() { }
		public OverrideAppearance(IChartComponent c) : base(c) { }
		public bool Enabled { get; set; }
		public IList Overrides { get { return this.overrides; } }
	}

	public class WebTooltipAppearance : SettingsAppearance
	{
		public WebTooltipAppearance() { }
		public WebTooltipAppearance(IChartComponent c) : base(c) { }
		public TooltipDisplay Display { get; set; } = TooltipDisplay.MouseMove;
		public TooltipFormat Format { get; set; } = TooltipFormat.DataValue;
		public string FormatString { get; set; } = "<DATA_VALUE:00.##>";
		public Color BackColor { get; set; } = Color.FromArgb(255, 255, 225);
		public Color BorderColor { get; set; } = Color.Black;
		public Color FontColor { get; set; } = Color.Black;
		public bool EnableFadingEffect { get; set; }
		public TooltipOverflow Overflow { get; set; } = TooltipOverflow.None;
	}

	/// <summary>Where the data comes from and how it is read.</summary>
	public class DataAppearance : SettingsAppearance
	{
		private object dataSource;
		private string dataMember = "";
		private EmptyAppearance emptyStyle;
		private Infragistics.UltraChart.Data.IChartData chartData;

		public DataAppearance() { this.emptyStyle = new EmptyAppearance(); }
		public DataAppearance(IChartComponent c) : base(c) { this.emptyStyle = new EmptyAppearance(c); }

		public object DataSource { get { return this.dataSource; } set { this.dataSource = value; UpdateAll(false, true); } }
		public string DataMember { get { return this.dataMember; } set { this.dataMember = value; UpdateAll(false, true); } }
		public bool SwapRowsAndColumns { get; set; }
		public bool ZeroAligned { get; set; }
		public bool UseMinMax { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; }
		public EmptyAppearance EmptyStyle { get { return this.emptyStyle; } }

		public void SetDirty(bool dirty) { this.dirty = dirty; }

		/// <summary>Reads the data source into the table that the chart draws.</summary>
		public void DataBind()
		{
			this.chartData = Infragistics.UltraChart.Data.DataSourceAdapter.FromSource(this.dataSource, this.dataMember, this.SwapRowsAndColumns);
			if (this.component != null)
				this.component.Invalidate(CacheLevel.LayerLevelCache);
		}

		/// <summary>The data read by the last DataBind, or null.</summary>
		internal Infragistics.UltraChart.Data.IChartData ChartData { get { return this.chartData; } }
	}

	/// <summary>The axes of the chart grid.</summary>
	public class ChartGridAppearance : SettingsAppearance
	{
		private AxisAppearance x, y, z, x2, y2, z2;

		public ChartGridAppearance() : this(null) { }

		public ChartGridAppearance(IChartComponent c) : base(c)
		{
			this.x = new AxisAppearance(c, AxisNumber.X_Axis);
			this.y = new AxisAppearance(c, AxisNumber.Y_Axis);
			this.z = new AxisAppearance(c, AxisNumber.Z_Axis);
			this.x2 = new AxisAppearance(c, AxisNumber.X2_Axis);
			this.y2 = new AxisAppearance(c, AxisNumber.Y2_Axis);
			this.z2 = new AxisAppearance(c, AxisNumber.Z2_Axis);
		}

		public AxisAppearance X { get { return this.x; } }
		public AxisAppearance Y { get { return this.y; } }
		public AxisAppearance Z { get { return this.z; } }
		public AxisAppearance X2 { get { return this.x2; } }
		public AxisAppearance Y2 { get { return this.y2; } }
		public AxisAppearance Z2 { get { return this.z2; } }
	}

	public class AxisLabelAppearance : AppearanceHelper
	{
		private AxisNumber axisNumber;

		public AxisLabelAppearance() { }
		public AxisLabelAppearance(ChartAppearance parent, string property, AxisNumber axisNumber) : base(parent, property) { this.axisNumber = axisNumber; }
		public AxisLabelAppearance(ChartAppearance parent, string property, AxisNumber axisNumber, IChartComponent c) : base(parent, property, c) { this.axisNumber = axisNumber; }

		public bool Visible { get; set; } = true;
		public Font Font { get; set; } = new Font("Verdana", 7f);
		public Color FontColor { get; set; } = Color.DimGray;
		public TextOrientation Orientation { get; set; } = TextOrientation.Horizontal;
		public string ItemFormatString { get; set; } = "<ITEM_LABEL>";

		public void SetAxisNumber(AxisNumber number) { this.axisNumber = number; }
		public bool ShouldSerialize() { return this.dirty; }
		public void Reset() { this.dirty = false; }
	}

	public class AxisMarginAppearance : AppearanceHelper
	{
		public AxisMarginAppearance() { }
		public AxisMarginAppearance(ChartAppearance parent, string property, IChartComponent c) : base(parent, property, c) { }
	}

	public class StripLineAppearance : AppearanceHelper
	{
		public StripLineAppearance() { }
		public StripLineAppearance(ChartAppearance parent, string property) : base(parent, property) { }
		public bool ShouldSerialize() { return this.dirty; }
	}

	public class ScrollScaleAppearance : AppearanceHelper
	{
		public ScrollScaleAppearance() { }
		public ScrollScaleAppearance(ChartAppearance parent, string property) : base(parent, property) { }
		/// <summary>Width of the scroll bar, in pixels.</summary>
		public int Width { get; set; } = 15;
	}

	public class TimeAxisAppearance : SettingsAppearance
	{
		public TimeAxisAppearance() { }
		public TimeAxisAppearance(IChartComponent c) : base(c) { }
		public void ResetTimeAxisStyle() { this.dirty = false; }
	}

	public class MarginsAppearance : AppearanceHelper
	{
		private Margins margins;
		public MarginsAppearance() { this.margins = new Margins(); }
		public MarginsAppearance(ChartAppearance parent, string property, Margins margins) : base(parent, property) { this.margins = margins; }
	}

	/// <summary>Space kept around an item, in pixels.</summary>
	public class Margins
	{
		public int Left, Top, Right, Bottom;

		public Margins() { }

		public Margins(int left, int top, int right, int bottom)
		{
			this.Left = left; this.Top = top; this.Right = right; this.Bottom = bottom;
		}

		public Margins(Margins m) : this(m.Left, m.Top, m.Right, m.Bottom) { }
	}

	/// <summary>
	/// Has no typed Add or indexer in this stub, unlike the real collection of chart texts.
	/// </summary>
	public class ChartTextCollection : CollectionBase
	{
		public ChartAppearance cApp;
		public ChartTextCollection() { }
		public ChartTextCollection(ChartAppearance parent) { this.cApp = parent; }
	}

	/// <summary>How a text is drawn.</summary>
	public class LabelStyle
	{
		public Font Font = new Font("Verdana", 7f);
		public Color FontColor = Color.Black;
		public StringAlignment HorizontalAlign = StringAlignment.Near;
		public StringAlignment VerticalAlign = StringAlignment.Near;
		public TextOrientation Orientation = TextOrientation.Horizontal;
		public bool WrapText;
		public bool FontSizeBestFit;
	}

	/// <summary>Which axes a chart type shows by default.</summary>
	public class ChartAxisFormatSource
	{
		public bool IsVisible(ChartType chartType, AxisNumber axis)
		{
			switch (chartType)
			{
				case ChartType.PieChart:
				case ChartType.PieChart3D:
				case ChartType.DoughnutChart:
					return false;
			}
			return axis == AxisNumber.X_Axis || axis == AxisNumber.Y_Axis
				|| (axis == AxisNumber.Z_Axis && chartType.ToString().EndsWith("3D"));
		}
	}

	/// <summary>How one data item or series is painted.</summary>
	public class PaintElement
	{
		public Color Fill = Color.SteelBlue;
		public byte FillOpacity = 255;
		public Color Stroke = Color.Black;
		public byte StrokeOpacity = 255;
		public int StrokeWidth = 1;
		public GradientStyle FillGradientStyle = GradientStyle.None;
	}

	/// <summary>
	/// Empty in this stub, with no Add, while the real collection lets a chart add PaintElement
	/// items.
	/// </summary>
	public class PaintElementCollection : CollectionBase
	{
	}
}
