// Plain stand-in for the chart engine core (a renderer, not rebuilt): ChartCore, the scene graph
// and the layers that the chart control calls. ChartCore turns the data and the appearance that
// pages give into a plain picture: the titles and the data as bars or lines.
using System;
using System.Collections;
using System.Drawing;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core
{
	using Infragistics.UltraChart.Core.Layers;
	using Infragistics.UltraChart.Data;
	using Infragistics.UltraChart.Shared.Events;

	/// <summary>The primitives of one drawing, in drawing order.</summary>
	public class SceneGraph : IEnumerable, IDisposable, IProvidePrimitives
	{
		private ArrayList items = new ArrayList();

		/// <summary>The first primitive of the type that shows the data item at row, column.</summary>
		public Primitive GetPrimitiveFromRowColumn(int row, int column, Type primitiveType)
		{
			foreach (Primitive p in items)
				if (p.Row == row && p.Column == column && (primitiveType == null || primitiveType.IsInstanceOfType(p)))
					return p;
			return null;
		}
		public int Count { get { return items.Count; } }
		public Primitive this[int index] { get { return (Primitive)items[index]; } }
		public void Add(Primitive p) { items.Add(p); }
		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		public void Dispose() { items.Clear(); }
	}

	public delegate ChartType ChartTypeAccessor();

	/// <summary>
	/// Lays the chart out and fills the scene: the border layer (background), the title layer,
	/// the chart layer (the data as columns, bars, lines or a pie) and the adornment layer.
	/// Every chart type is drawn flat (2D).
	/// </summary>
	public class ChartCore
	{
		private IChartComponent component;
		private Hashtable environment = new Hashtable();
		private Hashtable layerHash = new Hashtable();
		private Hashtable labelHash = new Hashtable();
		private ChartType chartType = DefaultConstants.D_ChartType;
		private int width = 1, height = 1;
		private SceneGraph scene = new SceneGraph();
		private bool dirty = true;
		private ChartLayer chartLayer;
		private TitleLayer titleLayer;
		private BorderLayer borderLayer;
		private AdornmentLayer adornmentLayer;
		private Rectangle gridBounds, titleBounds;
		private Bitmap skinImage;

		/// <summary>0 horizontal, 1 vertical, 3 no scrolling (set by the control).</summary>
		public int ScrollType = 3;
		public int newWidth, newHeight;

		public ChartCore(IChartComponent component)
		{
			this.component = component;
			this.titleLayer = new TitleLayer(component, this);
			this.borderLayer = new BorderLayer(component, this);
			this.adornmentLayer = new AdornmentLayer(component, this);
			this.chartLayer = CreateChartLayer(this.chartType);
			RegisterLayers();
		}

		public Hashtable Environment { get { return this.environment; } }
		public Hashtable LayerHash { get { return this.layerHash; } set { this.layerHash = value ?? new Hashtable(); } }
		public Hashtable LabelHash { get { return this.labelHash; } set { this.labelHash = value; } }
		public bool Dirty { get { return this.dirty; } set { this.dirty = value; } }
		public Bitmap SkinImage { get { return this.skinImage; } set { this.skinImage = value; } }
		/// <summary>The text the chart shows while it has no data.</summary>
		public string DataBindNotCalledMessage { get; set; } = "No data: set DataSource and call DataBind.";

		/// <summary>The stand-in draws every chart type flat.</summary>
		public bool Is3D { get { return false; } }

		public ChartType ChartType
		{
			get { return this.chartType; }
			set
			{
				this.chartType = value;
				this.chartLayer = CreateChartLayer(value);
				RegisterLayers();
				this.dirty = true;
			}
		}

		public SceneGraph SceneGraph { get { return this.scene; } }
		/// <summary>The stand-in does not scroll: the base and scroll scenes are the chart's scene.</summary>
		public SceneGraph BaseScene { get { return this.scene; } }
		public SceneGraph ScrollScene { get { return this.scene; } }

		public Rectangle GridLayerBounds { get { return this.gridBounds; } }
		public Rectangle ScrollGridLayerBounds { get { return this.gridBounds; } }
		public Rectangle TitleLayerBounds { get { return this.titleBounds; } }

		public ChartLayer GetChartLayer() { return this.chartLayer; }
		public TitleLayer GetTitleLayer() { return this.titleLayer; }
		public BorderLayer GetBorderLayer() { return this.borderLayer; }
		public AdornmentLayer GetAdornmentLayer() { return this.adornmentLayer; }

		public void SetSize(int width, int height)
		{
			this.width = width;
			this.height = height;
			this.newWidth = width;
			this.newHeight = height;
			ResizeAllLayers();
		}

		public void Invalidate() { this.dirty = true; }

		/// <summary>The design-time sample is made afresh at each draw; this marks the chart for redrawing.</summary>
		public void ResetDemoData()
		{
			this.dirty = true;
		}

		/// <summary>The stand-in draws a composite chart with the one chart layer of its type.</summary>
		public void InitializeLayersAndLegendsForCompositeChart()
		{
			RegisterLayers();
		}

		/// <summary>Works out the bounds of each layer from the size and the title extents.</summary>
		public void ResizeAllLayers()
		{
			Rectangle all = new Rectangle(0, 0, this.width, this.height);
			this.borderLayer.OuterBound = all;
			this.adornmentLayer.OuterBound = all;
			this.titleLayer.OuterBound = all;
			Rectangle inner = Rectangle.Inflate(all, -4, -4);
			int top = TitleExtent(ChartAppearanceTypes.TitleTop), bottom = TitleExtent(ChartAppearanceTypes.TitleBottom);
			int left = TitleExtent(ChartAppearanceTypes.TitleLeft), right = TitleExtent(ChartAppearanceTypes.TitleRight);
			this.titleBounds = inner;
			this.gridBounds = Rectangle.FromLTRB(inner.Left + left, inner.Top + top, Math.Max(inner.Left + left + 1, inner.Right - right), Math.Max(inner.Top + top + 1, inner.Bottom - bottom));
			this.chartLayer.OuterBound = this.gridBounds;
		}

		private int TitleExtent(ChartAppearanceTypes which)
		{
			TitleAppearance t = this.component == null ? null : this.component.GetChartAppearance(which) as TitleAppearance;
			return (t != null && t.Visible && !string.IsNullOrEmpty(t.Text)) ? t.Extent : 0;
		}

		/// <summary>The data the chart draws: what the last DataBind read, or an empty table.</summary>
		public IChartData GetCurrentDataRef()
		{
			DataAppearance da = this.component == null ? null : this.component.GetChartAppearance(ChartAppearanceTypes.Data) as DataAppearance;
			IChartData data = da == null ? null : da.ChartData;
			if (data == null && this.component != null && this.component.IsDesignMode())
				return new ChartDemoData(5, 3);
			return data ?? new ArrayToChartAdapter(new double[0]);
		}

		public void DrawChart()
		{
			ResizeAllLayers();
			IChartData data = GetCurrentDataRef();
			this.chartLayer.SetData(data);
			SceneGraph s = new SceneGraph();
			this.borderLayer.FillSceneGraph(s);
			this.titleLayer.FillSceneGraph(s);
			this.chartLayer.FillSceneGraph(s);
			// Layers that the page added to the layer table are drawn above the chart layer.
			foreach (DictionaryEntry e in this.layerHash)
			{
				ILayer layer = e.Value as ILayer;
				if (layer == null || layer == this.borderLayer || layer == this.titleLayer || layer == this.chartLayer || layer == this.adornmentLayer || !layer.Visible)
					continue;
				layer.ChartData = data;
				layer.OuterBound = this.gridBounds;
				layer.FillSceneGraph(s);
			}
			this.adornmentLayer.FillSceneGraph(s);
			this.scene = s;
			this.dirty = false;
		}

		/// <summary>Draws the chart; returns false as the stand-in makes no scrolling images.</summary>
		public bool DrawChartWeb()
		{
			DrawChart();
			return false;
		}

		/// <summary>The topmost data primitive under the point, or null.</summary>
		public Primitive GetChartPrimitiveFromPoint(Point point)
		{
			for (int i = this.scene.Count - 1; i >= 0; i--)
			{
				Primitive p = this.scene[i];
				if ((p.Caps & PCaps.HitTest) == 0)
					continue;
				if (p is Box && ((Box)p).rect.Contains(point))
					return p;
				if (p is Wedge && WedgeContains((Wedge)p, point))
					return p;
				if (p is Polyline)
				{
					foreach (DataPoint dp in ((Polyline)p).points)
					{
						if (dp != null && Distance(dp.point, point) <= dp.hitTestRadius)
							return dp;
					}
				}
			}
			return null;
		}

		private static double Distance(Point a, Point b)
		{
			return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
		}

		private static bool WedgeContains(Wedge w, Point p)
		{
			double d = Distance(w.Center, p);
			if (d > w.Radius || d < w.RadiusInner)
				return false;
			double angle = Math.Atan2(p.Y - w.Center.Y, p.X - w.Center.X) * 180 / Math.PI;
			double from = ((w.startAngle % 360) + 360) % 360;
			double a = ((angle - from) % 360 + 360) % 360;
			return a <= w.angleSweep;
		}

		/// <summary>The data item behind a primitive: its row, column, value and labels.</summary>
		public ChartDataEventArgs GetChartInfoFromPrimitive(Primitive p)
		{
			if (p == null || p.Row < 0)
				return null;
			IChartData data = GetCurrentDataRef();
			double value = 0;
			if (p.Value is IConvertible)
				value = Convert.ToDouble(p.Value, System.Globalization.CultureInfo.InvariantCulture);
			string rowLabel = p.Row < data.GetRowCount() ? Convert.ToString(data.GetRowLabel(p.Row)) : "";
			string colLabel = p.Column >= 0 && p.Column < data.GetColumnCount() ? Convert.ToString(data.GetColumnLabel(p.Column)) : "";
			ChartDataEventArgs e = new ChartDataEventArgs(p.Row, p.Column, value, ((int)p.Chart).ToString(), rowLabel, colLabel);
			e.Primitive = p;
			e.LayerID = p.Layer == null ? "" : p.Layer.LayerID;
			return e;
		}

		private ChartLayer CreateChartLayer(ChartType type)
		{
			ChartLayer layer;
			switch (type)
			{
				case ChartType.PieChart:
				case ChartType.PieChart3D:
				case ChartType.DoughnutChart:
					layer = new PieLayer(this.component, this);
					break;
				default:
					layer = new ChartLayer(this.component, this);
					break;
			}
			layer.LayerID = "Default";
			return layer;
		}

		private void RegisterLayers()
		{
			this.layerHash.Clear();
			this.layerHash["Border"] = this.borderLayer;
			this.layerHash["Title"] = this.titleLayer;
			this.layerHash["Default"] = this.chartLayer;
			this.layerHash["Adornment"] = this.adornmentLayer;
			this.borderLayer.LayerID = "Border";
			this.titleLayer.LayerID = "Title";
			this.adornmentLayer.LayerID = "Adornment";
			ResizeAllLayers();
		}
	}
}

namespace Infragistics.UltraChart.Core.Layers
{
	using Infragistics.UltraChart.Core.ColorModel;
	using Infragistics.UltraChart.Data;

	/// <summary>One layer of the chart: it adds its primitives to the scene within its bounds.</summary>
	public class Layer : ILayer
	{
		protected IChartComponent component;
		protected ChartCore core;
		protected IChartData data;
		protected Rectangle outerBounds;
		private IColorModel colorModel;
		private string layerID = "";
		private bool visible = true;
		private Hashtable grid = new Hashtable();

		public Layer(IChartComponent component, ChartCore core)
		{
			this.component = component;
			this.core = core;
			this.colorModel = new SimpleColorModel(component);
		}

		public virtual ChartAppearance GetAppearance() { return null; }

		public virtual void SetData(IChartData data)
		{
			this.data = data;
			this.colorModel.SetData(data);
		}

		public virtual string GetDataInvalidMessage() { return ""; }

		public virtual void FillSceneGraph(SceneGraph scene) { }

		public IColorModel ChartColorModel { get { return this.colorModel; } set { this.colorModel = value; } }
		public IChartData ChartData { get { return this.data; } set { SetData(value); } }
		public ChartCore ChartCore { get { return this.core; } set { this.core = value; } }
		public ChartCore Core { get { return this.core; } }
		public IChartComponent ChartComponent { get { return this.component; } set { this.component = value; } }
		public Rectangle OuterBound { get { return this.outerBounds; } set { this.outerBounds = value; } }
		public virtual Rectangle GetInnerBounds() { return this.outerBounds; }
		public string LayerID { get { return this.layerID; } set { this.layerID = value; } }
		public bool Visible { get { return this.visible; } set { this.visible = value; } }
		public Hashtable Grid { get { return this.grid; } set { this.grid = value; } }
		/// <summary>The layer's path in the scene, given to the primitives it makes.</summary>
		public string Path { get { return this.layerID; } }

		/// <summary>Marks a primitive as a data item of this layer.</summary>
		protected void Tag(Primitive p, int row, int column, double value)
		{
			p.Row = row;
			p.Column = column;
			p.Value = value;
			p.Layer = this;
			p.Path = this.Path;
			p.Chart = this.core == null ? ChartType.ColumnChart : this.core.ChartType;
			p.Caps = PCaps.HitTest | PCaps.Tooltip;
		}
	}

	/// <summary>Draws the data as columns, bars or lines, with the X and Y axes.</summary>
	public class ChartLayer : Layer
	{
		public ChartLayer(IChartComponent component, ChartCore core) : base(component, core) { }

		public override void FillSceneGraph(SceneGraph scene)
		{
			if (this.data == null || this.data.GetRowCount() == 0)
			{
				LabelStyle style = new LabelStyle();
				style.HorizontalAlign = StringAlignment.Center;
				style.VerticalAlign = StringAlignment.Center;
				style.WrapText = true;
				scene.Add(new Text(this.outerBounds, this.core.DataBindNotCalledMessage, style));
				return;
			}
			ChartType type = this.core.ChartType;
			bool bars = type == ChartType.BarChart || type == ChartType.BarChart3D || type == ChartType.StackBarChart || type == ChartType.Stack3DBarChart;
			string name = type.ToString();
			bool lines = name.Contains("Line") || name.Contains("Spline") || name.Contains("Area") || name.Contains("Scatter") || name.Contains("Radar") || name.Contains("Polar");
			int rows = this.data.GetRowCount();
			ArrayList cols = new ArrayList();
			for (int c = 0; c < this.data.GetColumnCount(); c++)
				if (this.data.IsColumnNumeric(c))
					cols.Add(c);
			if (cols.Count == 0)
				return;

			double min = 0, max = 0;
			foreach (int c in cols)
			{
				min = Math.Min(min, this.data.GetDataMinColumn(c));
				max = Math.Max(max, this.data.GetDataMaxColumn(c));
			}
			if (max == min)
				max = min + 1;

			AxisAppearance xAxis = this.component.GetChartAppearance(ChartAppearanceTypes.AxisX) as AxisAppearance;
			AxisAppearance yAxis = this.component.GetChartAppearance(ChartAppearanceTypes.AxisY) as AxisAppearance;
			AxisAppearance valueAxis = bars ? xAxis : yAxis;
			AxisAppearance itemAxis = bars ? yAxis : xAxis;
			int valueExtent = valueAxis != null && valueAxis.Visible ? Math.Min(valueAxis.Extent, 60) : 0;
			int itemExtent = itemAxis != null && itemAxis.Visible ? Math.Min(itemAxis.Extent, 60) : 0;
			Rectangle plot = this.outerBounds;
			plot = bars
				? Rectangle.FromLTRB(plot.Left + itemExtent, plot.Top + 4, plot.Right - 8, plot.Bottom - valueExtent)
				: Rectangle.FromLTRB(plot.Left + valueExtent, plot.Top + 8, plot.Right - 8, plot.Bottom - itemExtent);
			if (plot.Width < 2 || plot.Height < 2)
				return;

			DrawAxes(scene, plot, bars, min, max, rows, valueAxis, itemAxis);

			double slot = (double)(bars ? plot.Height : plot.Width) / rows;
			for (int k = 0; k < cols.Count; k++)
			{
				int c = (int)cols[k];
				DataPoint[] points = new DataPoint[rows];
				for (int r = 0; r < rows; r++)
				{
					double v = this.data.GetValue(r, c);
					if (double.IsNaN(v))
						continue;
					if (lines)
					{
						int x = plot.Left + (int)(slot * r + slot / 2);
						int y = plot.Bottom - (int)((v - min) / (max - min) * plot.Height);
						DataPoint dp = new DataPoint(x, y);
						Tag(dp, r, c, v);
						dp.PE = Paint(r, c, v);
						points[r] = dp;
						continue;
					}
					double width = slot * 0.8 / cols.Count;
					int start = (int)(slot * r + slot * 0.1 + width * k);
					int zero = (int)((0 - min) / (max - min) * (bars ? plot.Width : plot.Height));
					int end = (int)((v - min) / (max - min) * (bars ? plot.Width : plot.Height));
					int lo = Math.Min(zero, end), len = Math.Max(1, Math.Abs(end - zero));
					Rectangle rect = bars
						? new Rectangle(plot.Left + lo, plot.Top + start, len, Math.Max(1, (int)width))
						: new Rectangle(plot.Left + start, plot.Bottom - lo - len, Math.Max(1, (int)width), len);
					Box box = new Box(rect);
					Tag(box, r, c, v);
					box.PE = Paint(r, c, v);
					scene.Add(box);
				}
				if (lines)
				{
					ArrayList present = new ArrayList();
					foreach (DataPoint dp in points)
						if (dp != null)
							present.Add(dp);
					Polyline line = new Polyline((DataPoint[])present.ToArray(typeof(DataPoint)));
					line.PE = Paint(0, c, 0);
					line.PE.Stroke = line.PE.Fill;
					line.PE.StrokeWidth = 2;
					line.Layer = this;
					line.Path = this.Path;
					line.Caps = PCaps.HitTest | PCaps.Tooltip;
					scene.Add(line);
				}
			}
		}

		private PaintElement Paint(int row, int column, double value)
		{
			PaintElement pe = new PaintElement();
			pe.Fill = this.ChartColorModel.getFillColor(row, column, value);
			pe.FillOpacity = this.ChartColorModel.GetAlpha();
			pe.Stroke = this.ChartColorModel.getOutlineColor(row, column, value);
			return pe;
		}

		private void DrawAxes(SceneGraph scene, Rectangle plot, bool bars, double min, double max, int rows, AxisAppearance valueAxis, AxisAppearance itemAxis)
		{
			const int ticks = 5;
			for (int i = 0; i <= ticks; i++)
			{
				double v = min + (max - min) * i / ticks;
				if (valueAxis == null || !valueAxis.Visible)
					break;
				Point a = bars ? new Point(plot.Left + plot.Width * i / ticks, plot.Top) : new Point(plot.Left, plot.Bottom - plot.Height * i / ticks);
				Point b = bars ? new Point(a.X, plot.Bottom) : new Point(plot.Right, a.Y);
				Line grid = new Line(a, b);
				grid.PE.Stroke = Color.Gainsboro;
				scene.Add(grid);
				if (valueAxis.Labels.Visible)
				{
					Rectangle r = bars ? new Rectangle(a.X - 30, plot.Bottom + 2, 60, 16) : new Rectangle(plot.Left - 62, a.Y - 8, 58, 16);
					scene.Add(Label(r, v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture), valueAxis.Labels, bars ? StringAlignment.Center : StringAlignment.Far));
				}
			}
			if (itemAxis != null && itemAxis.Visible && itemAxis.Labels.Visible)
			{
				double slot = (double)(bars ? plot.Height : plot.Width) / rows;
				for (int r = 0; r < rows; r++)
				{
					string text = Convert.ToString(this.data.GetRowLabel(r));
					int mid = (int)(slot * r + slot / 2);
					Rectangle rect = bars ? new Rectangle(plot.Left - 62, plot.Top + mid - 8, 58, 16) : new Rectangle(plot.Left + mid - (int)slot / 2, plot.Bottom + 2, Math.Max(1, (int)slot), 16);
					scene.Add(Label(rect, text, itemAxis.Labels, bars ? StringAlignment.Far : StringAlignment.Center));
				}
			}
			Color lineColor = valueAxis != null ? valueAxis.LineColor : Color.Black;
			Line xLine = new Line(new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Bottom));
			Line yLine = new Line(new Point(plot.Left, plot.Top), new Point(plot.Left, plot.Bottom));
			xLine.PE.Stroke = yLine.PE.Stroke = lineColor;
			scene.Add(xLine);
			scene.Add(yLine);
		}

		private static Text Label(Rectangle bounds, string text, AxisLabelAppearance labels, StringAlignment align)
		{
			LabelStyle style = new LabelStyle();
			style.Font = labels.Font;
			style.FontColor = labels.FontColor;
			style.HorizontalAlign = align;
			style.VerticalAlign = StringAlignment.Center;
			style.Orientation = labels.Orientation;
			return new Text(bounds, text, style);
		}
	}

	/// <summary>Draws one data column as a pie (or a doughnut); slices under the others
	/// percentage are drawn as one "others" slice.</summary>
	public class PieLayer : ChartLayer
	{
		private ArrayList othersList = new ArrayList();

		public PieLayer(IChartComponent component, ChartCore core) : base(component, core) { }

		public ArrayList GetOthersListValue() { return this.othersList; }

		public override void FillSceneGraph(SceneGraph scene)
		{
			this.othersList = new ArrayList();
			if (this.data == null || this.data.GetRowCount() == 0 || this.data.GetColumnCount() == 0)
				return;
			PieChartAppearance pie = this.component.GetChartAppearance(ChartAppearanceTypes.Pie) as PieChartAppearance;
			int column = pie == null ? 0 : Math.Min(Math.Max(pie.ColumnIndex, 0), this.data.GetColumnCount() - 1);
			while (column < this.data.GetColumnCount() - 1 && !this.data.IsColumnNumeric(column))
				column++;
			int rows = this.data.GetRowCount();
			double total = 0;
			for (int r = 0; r < rows; r++)
				total += Math.Abs(this.data.GetValue(r, column));
			if (total == 0)
				return;
			Rectangle b = this.outerBounds;
			int radius = Math.Max(1, Math.Min(b.Width, b.Height) / 2 - 8);
			if (pie != null)
				radius = Math.Max(1, radius * pie.RadiusFactor / 100);
			Point center = new Point(b.Left + b.Width / 2, b.Top + b.Height / 2);
			int inner = this.core.ChartType == ChartType.DoughnutChart ? radius / 2 : 0;
			double othersPercent = pie == null ? 0 : pie.OthersCategoryPercent;
			float angle = pie == null ? 0 : (float)pie.StartAngle;
			double othersTotal = 0;
			for (int r = 0; r < rows; r++)
			{
				double v = Math.Abs(this.data.GetValue(r, column));
				double percent = 100 * v / total;
				if (percent < othersPercent)
				{
					this.othersList.Add(v);
					othersTotal += v;
					continue;
				}
				angle = AddWedge(scene, center, radius, inner, angle, v, percent, r, column);
			}
			if (othersTotal > 0)
			{
				Wedge others = MakeWedge(center, radius, inner, angle, othersTotal, 100 * othersTotal / total, rows, column);
				others.Tags = new Hashtable();
				others.Tags["OthersList"] = this.othersList;
				scene.Add(others);
			}
		}

		private float AddWedge(SceneGraph scene, Point center, int radius, int inner, float angle, double v, double percent, int row, int column)
		{
			Wedge w = MakeWedge(center, radius, inner, angle, v, percent, row, column);
			scene.Add(w);
			return angle + w.angleSweep;
		}

		private Wedge MakeWedge(Point center, int radius, int inner, float angle, double v, double percent, int row, int column)
		{
			Wedge w = new Wedge(center, radius, angle, (float)(percent * 3.6));
			w.RadiusInner = inner;
			w.Percent = percent;
			Tag(w, row, column, v);
			w.PE.Fill = this.ChartColorModel.getFillColor(row, column, v);
			w.PE.FillOpacity = this.ChartColorModel.GetAlpha();
			w.PE.Stroke = this.ChartColorModel.getOutlineColor(row, column, v);
			return w;
		}
	}

	public class ChartLayer3D : ChartLayer
	{
		public const int XSTACK = 0, YSTACK = 1, ZSTACK = 2;
		public ChartLayer3D(IChartComponent component, ChartCore core) : base(component, core) { }
	}

	/// <summary>Draws the four titles in their bands around the chart.</summary>
	public class TitleLayer : Layer
	{
		public TitleLayer(IChartComponent component, ChartCore core) : base(component, core) { }

		public override void FillSceneGraph(SceneGraph scene)
		{
			Rectangle b = Rectangle.Inflate(this.outerBounds, -4, -4);
			AddTitle(scene, ChartAppearanceTypes.TitleTop, b, TitleLocation.Top);
			AddTitle(scene, ChartAppearanceTypes.TitleBottom, b, TitleLocation.Bottom);
			AddTitle(scene, ChartAppearanceTypes.TitleLeft, b, TitleLocation.Left);
			AddTitle(scene, ChartAppearanceTypes.TitleRight, b, TitleLocation.Right);
		}

		private void AddTitle(SceneGraph scene, ChartAppearanceTypes which, Rectangle b, TitleLocation where)
		{
			TitleAppearance t = this.component.GetChartAppearance(which) as TitleAppearance;
			if (t == null || !t.Visible || string.IsNullOrEmpty(t.Text))
				return;
			Rectangle r;
			switch (where)
			{
				case TitleLocation.Top: r = new Rectangle(b.Left, b.Top, b.Width, t.Extent); break;
				case TitleLocation.Bottom: r = new Rectangle(b.Left, b.Bottom - t.Extent, b.Width, t.Extent); break;
				case TitleLocation.Left: r = new Rectangle(b.Left, b.Top, t.Extent, b.Height); break;
				default: r = new Rectangle(b.Right - t.Extent, b.Top, t.Extent, b.Height); break;
			}
			LabelStyle style = new LabelStyle();
			style.Font = t.Font;
			style.FontColor = t.FontColor;
			style.HorizontalAlign = t.HorizontalAlign;
			style.VerticalAlign = t.VerticalAlign;
			style.Orientation = t.GetTextOrientation();
			style.WrapText = t.WrapText;
			Text text = new Text(r, t.Text, style);
			text.Layer = this;
			scene.Add(text);
		}
	}

	/// <summary>Draws the chart's background: its colour and image.</summary>
	public class BorderLayer : Layer
	{
		private Color backgroundColor = Color.White;
		private Image backgroundImage;

		public BorderLayer(IChartComponent component, ChartCore core) : base(component, core) { }

		public ImageFitStyle BackgroundImageStyle { get; set; } = DefaultConstants.D_BackImageFitStyle;
		public Color GetBackgroundColor() { return this.backgroundColor; }
		public void SetBackgroundColor(Color color) { this.backgroundColor = color; }
		public void SetBackgroundImage(Image image) { this.backgroundImage = image; }

		public override void FillSceneGraph(SceneGraph scene)
		{
			Box back = new Box(new Rectangle(this.outerBounds.X, this.outerBounds.Y, this.outerBounds.Width - 1, this.outerBounds.Height - 1));
			back.PE.Fill = this.backgroundColor;
			back.PE.Stroke = Color.Gray;
			back.Layer = this;
			scene.Add(back);
			if (this.backgroundImage != null)
			{
				ChartImage image = new ChartImage(this.backgroundImage, this.outerBounds, this.BackgroundImageStyle);
				image.Layer = this;
				scene.Add(image);
			}
		}
	}

	/// <summary>The layer above the chart; the stand-in adds nothing to it.</summary>
	public class AdornmentLayer : Layer
	{
		public AdornmentLayer(IChartComponent component, ChartCore core) : base(component, core) { }
	}
}

namespace Infragistics.UltraChart.Core.Util
{
	/// <summary>A point or direction in 3D.</summary>
	public class Vector3D
	{
		public float x, y, z;

		public Vector3D() { }

		public Vector3D(float x, float y, float z)
		{
			this.x = x; this.y = y; this.z = z;
		}
	}

	/// <summary>A 3D affine transform (3x4), applied to x,y,z triples held in a program array.</summary>
	public class Matrix3D
	{
		private float xx, xy, xz, xo;
		private float yx, yy, yz, yo;
		private float zx, zy, zz, zo;
		private float scaleFactor = 1;

		public Matrix3D() { unit(); }

		public void unit()
		{
			xx = 1; xy = 0; xz = 0; xo = 0;
			yx = 0; yy = 1; yz = 0; yo = 0;
			zx = 0; zy = 0; zz = 1; zo = 0;
			scaleFactor = 1;
		}

		public void translate(float x, float y, float z)
		{
			xo += x; yo += y; zo += z;
		}

		public void scale(float xf, float yf, float zf)
		{
			xx *= xf; xy *= xf; xz *= xf; xo *= xf;
			yx *= yf; yy *= yf; yz *= yf; yo *= yf;
			zx *= zf; zy *= zf; zz *= zf; zo *= zf;
			scaleFactor *= Math.Max(xf, Math.Max(yf, zf));
		}

		public void scale(float f)
		{
			xx *= f; xy *= f; xz *= f; xo *= f;
			yx *= f; yy *= f; yz *= f; yo *= f;
			zx *= f; zy *= f; zz *= f; zo *= f;
			scaleFactor *= f;
		}

		/// <summary>Rotates about the x axis by theta degrees.</summary>
		public void xrot(double theta)
		{
			theta *= Math.PI / 180;
			float ct = (float)Math.Cos(theta), st = (float)Math.Sin(theta);
			float Nyx = yx * ct + zx * st, Nyy = yy * ct + zy * st, Nyz = yz * ct + zz * st, Nyo = yo * ct + zo * st;
			float Nzx = zx * ct - yx * st, Nzy = zy * ct - yy * st, Nzz = zz * ct - yz * st, Nzo = zo * ct - yo * st;
			yo = Nyo; yx = Nyx; yy = Nyy; yz = Nyz;
			zo = Nzo; zx = Nzx; zy = Nzy; zz = Nzz;
		}

		/// <summary>Rotates about the y axis by theta degrees.</summary>
		public void yrot(double theta)
		{
			theta *= Math.PI / 180;
			float ct = (float)Math.Cos(theta), st = (float)Math.Sin(theta);
			float Nxx = xx * ct + zx * st, Nxy = xy * ct + zy * st, Nxz = xz * ct + zz * st, Nxo = xo * ct + zo * st;
			float Nzx = zx * ct - xx * st, Nzy = zy * ct - xy * st, Nzz = zz * ct - xz * st, Nzo = zo * ct - xo * st;
			xo = Nxo; xx = Nxx; xy = Nxy; xz = Nxz;
			zo = Nzo; zx = Nzx; zy = Nzy; zz = Nzz;
		}

		/// <summary>Rotates about the z axis by theta degrees.</summary>
		public void zrot(double theta)
		{
			theta *= Math.PI / 180;
			float ct = (float)Math.Cos(theta), st = (float)Math.Sin(theta);
			float Nyx = yx * ct + xx * st, Nyy = yy * ct + xy * st, Nyz = yz * ct + xz * st, Nyo = yo * ct + xo * st;
			float Nxx = xx * ct - yx * st, Nxy = xy * ct - yy * st, Nxz = xz * ct - yz * st, Nxo = xo * ct - yo * st;
			yo = Nyo; yx = Nyx; yy = Nyy; yz = Nyz;
			xo = Nxo; xx = Nxx; xy = Nxy; xz = Nxz;
		}

		/// <summary>This = this followed by rhs.</summary>
		public void mult(Matrix3D rhs)
		{
			float lxx = xx * rhs.xx + yx * rhs.xy + zx * rhs.xz;
			float lxy = xy * rhs.xx + yy * rhs.xy + zy * rhs.xz;
			float lxz = xz * rhs.xx + yz * rhs.xy + zz * rhs.xz;
			float lxo = xo * rhs.xx + yo * rhs.xy + zo * rhs.xz + rhs.xo;
			float lyx = xx * rhs.yx + yx * rhs.yy + zx * rhs.yz;
			float lyy = xy * rhs.yx + yy * rhs.yy + zy * rhs.yz;
			float lyz = xz * rhs.yx + yz * rhs.yy + zz * rhs.yz;
			float lyo = xo * rhs.yx + yo * rhs.yy + zo * rhs.yz + rhs.yo;
			float lzx = xx * rhs.zx + yx * rhs.zy + zx * rhs.zz;
			float lzy = xy * rhs.zx + yy * rhs.zy + zy * rhs.zz;
			float lzz = xz * rhs.zx + yz * rhs.zy + zz * rhs.zz;
			float lzo = xo * rhs.zx + yo * rhs.zy + zo * rhs.zz + rhs.zo;
			xx = lxx; xy = lxy; xz = lxz; xo = lxo;
			yx = lyx; yy = lyy; yz = lyz; yo = lyo;
			zx = lzx; zy = lzy; zz = lzz; zo = lzo;
			scaleFactor *= rhs.scaleFactor;
		}

		/// <summary>Transforms the x,y,z triple at program[pc].</summary>
		public void transform(object[] program, int pc)
		{
			transform(program, pc, 1);
		}

		/// <summary>Transforms count x,y,z triples starting at program[pc].</summary>
		public void transform(object[] program, int pc, int count)
		{
			for (int i = 0; i < count; i++, pc += 3)
			{
				float x = (float)program[pc], y = (float)program[pc + 1], z = (float)program[pc + 2];
				program[pc] = x * xx + y * xy + z * xz + xo;
				program[pc + 1] = x * yx + y * yy + z * yz + yo;
				program[pc + 2] = x * zx + y * zy + z * zz + zo;
			}
		}

		/// <summary>Scales a length (a radius) as the transform scales.</summary>
		public float transform(float length)
		{
			return length * scaleFactor;
		}
	}
}
