// Plain stand-in for the chart engine core (a renderer, not rebuilt): the defaults, the label
// keyword formatter, text measuring, the colour model, the axis scale helper and the other small
// helpers that the chart control's own files call.
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.UI;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.Primitives;

namespace Infragistics.UltraChart.Resources
{
	/// <summary>The chart's default settings and the names of its label keywords.</summary>
	public class DefaultConstants
	{
		public static readonly Size D_ChartSize = new Size(400, 300);
		public const ChartType D_ChartType = ChartType.ColumnChart;
		public const string D_ImagePipeName = "ImagePipe.aspx";
		public const string D_JavaScriptDirectory = "/ig_common/WebChart/";
		public const string D_JavaScriptFileName4 = "ig_webchart.js";
		public const bool D_JavaScriptEnabled = true;
		public const SupportedImageType D_PipedImageType = SupportedImageType.Png;
		public const bool D_PipedImageNoCache = true;
		public const ImageFitStyle D_BackImageFitStyle = ImageFitStyle.StretchedFit;
		public const string DefScrollBarImagesPrefix = "";
		public const bool DefSection508Compliant = false;
		public const string DefTitleFormatString = "<ITEM_LABEL>";
		public const string DefAltFormatString = "<DATA_VALUE>";
		public const string DefLongDescUrl = "";
		public const string DefDescriptionLinkUrl = "";

		public static readonly Color D_TextColor = Color.Black;
		public static readonly Color D_TitleFontColor = Color.Black;
		public static readonly Color D_TitleLayerBackgroundColor = Color.Transparent;
		public static readonly Font D_TitleFont = new Font("Verdana", 10f, FontStyle.Bold);
		public static readonly Font D_TitleFontFooter = new Font("Verdana", 7f);
		public static readonly Margins D_TitleMargins = new Margins(5, 5, 5, 5);
		public const StringAlignment D_TextHorizontalAlign = StringAlignment.Near;
		public const StringAlignment D_TextVerticalAlign = StringAlignment.Center;
		public const bool D_TextWrapText = false;
		public const bool D_TextFontSizeBestFit = false;
		public const bool D_TopTitleVisible = true;
		public const bool D_BottomTitleVisible = true;
		public const bool D_LeftTitleVisible = true;
		public const bool D_RightTitleVisible = true;
		public const int D_TopTitleHeight = 26;
		public const int D_BottomTitleHeight = 26;
		public const int D_LeftTitleWidth = 26;
		public const int D_RightTitleWidth = 26;
		public const int D_TitleExtentMax = 1000;
		public const TextOrientation D_TopTitleOrientation = TextOrientation.Horizontal;
		public const TextOrientation D_BottomTitleOrientation = TextOrientation.Horizontal;
		public const TextOrientation D_LeftTitleOrientation = TextOrientation.VerticalLeftFacing;
		public const TextOrientation D_RightTitleOrientation = TextOrientation.VerticalRightFacing;

		public const bool D_AxisVisible = true;
		public const int D_AxisThickness = 2;
		public const int D_AxisExtent = 80;
		public const int D_AxisExtentMax = 1000;
		public const AxisTickStyle D_AxisTickStyle = AxisTickStyle.Percentage;
		public const double D_AxisTickDistanceDefaultPercentage = 10;
		public const double D_AxisTickInterval = 10;
		public static readonly LineStyle D_AxisLineStyle = new LineStyle(LineCapStyle.NoAnchor, LineCapStyle.NoAnchor, LineDrawStyle.Solid);
		public static readonly LineStyle D_AxisMajorGridLineStyle = new LineStyle(LineCapStyle.NoAnchor, LineCapStyle.NoAnchor, LineDrawStyle.Dot);
		public static readonly LineStyle D_AxisMinorGridLineStyle = new LineStyle(LineCapStyle.NoAnchor, LineCapStyle.NoAnchor, LineDrawStyle.Dot);
		public static readonly Color D_AxisMajorGridLineColor = Color.Gainsboro;
		public static readonly Color D_AxisMinorGridLineColor = Color.LightGray;
		public const bool D_AxisMajorGridLineVisible = true;
		public const bool D_AxisMinorGridLineVisible = false;

		public const int D_LineLineThickness = 1;
		public const int D_LineLineThicknessMax = 50;
		public const int D_AreaChartLineThickness = 1;
		public const LineCapStyle D_AreaChartStartStyle = LineCapStyle.NoAnchor;
		public const LineCapStyle D_AreaChartEndStyle = LineCapStyle.NoAnchor;
		public const LineDrawStyle D_AreaChartDrawStyle = LineDrawStyle.Solid;
		public const bool D_AreaChartMidPointAnchors = true;
		public const NullHandling D_NullHandler = NullHandling.Zero;
		public const HeatMapRenderQuality D_HeatMapRenderQuality = HeatMapRenderQuality.Medium;
		public const int D_PieChartDataColIndex = 0;
		public const float D_View3DScale = 75;
		public const float D_View3DXrot = 30;
		public const float D_View3DYrot = 30;
		public const float D_View3DZrot = 0;

		public const string ENV_DATA_VALUE = "DATA_VALUE";
		public const string ENV_DATA_VALUE_X = "DATA_VALUE_X";
		public const string ENV_DATA_VALUE_Y = "DATA_VALUE_Y";
		public const string ENV_DATA_VALUE_RADIUS = "DATA_VALUE_RADIUS";
		public const string ENV_DATA_VALUE_LEFT = "DATA_VALUE_LEFT";
		public const string ENV_DATA_VALUE_RIGHT = "DATA_VALUE_RIGHT";
		public const string ENV_DATA_VALUE_INNERLEFT = "DATA_VALUE_INNERLEFT";
		public const string ENV_DATA_VALUE_INNERRIGHT = "DATA_VALUE_INNERRIGHT";
		public const string ENV_DATA_VALUE_OUTERLEFT = "DATA_VALUE_OUTERLEFT";
		public const string ENV_DATA_VALUE_OUTERRIGHT = "DATA_VALUE_OUTERRIGHT";
		public const string ENV_DATA_VALUE_TOPLEFT = "DATA_VALUE_TOPLEFT";
		public const string ENV_DATA_VALUE_TOPRIGHT = "DATA_VALUE_TOPRIGHT";
		public const string ENV_DATA_VALUE_BOTTOMLEFT = "DATA_VALUE_BOTTOMLEFT";
		public const string ENV_DATA_VALUE_BOTTOMRIGHT = "DATA_VALUE_BOTTOMRIGHT";
		public const string ENV_ITEM_LABEL = "ITEM_LABEL";
		public const string ENV_PERCENT_VALUE = "PERCENT_VALUE";
	}

	public class MiscFunctions
	{
		/// <summary>The indices of values in ascending order of value.</summary>
		public static int[] GetSortedOrderFloat(float[] values)
		{
			int[] order = new int[values.Length];
			for (int i = 0; i < order.Length; i++)
				order[i] = i;
			float[] keys = (float[])values.Clone();
			Array.Sort(keys, order);
			return order;
		}
	}
}

namespace Infragistics.UltraChart.Core.Util
{
	/// <summary>Replaces the keywords of a label format, &lt;NAME&gt; or &lt;NAME:format&gt;,
	/// with the values of the chart environment.</summary>
	public class LabelFormatter
	{
		private static readonly Regex keyword = new Regex("<([A-Z_0-9]+)(?::([^>]*))?>");

		public static string replaceKeywords(Hashtable environment, string format)
		{
			if (format == null)
				return "";
			return keyword.Replace(format, delegate (Match m)
			{
				string key = m.Groups[1].Value;
				if (environment == null || !environment.ContainsKey(key))
					return m.Value;
				object v = environment[key];
				string fmt = m.Groups[2].Success ? m.Groups[2].Value : null;
				IFormattable f = v as IFormattable;
				if (fmt != null && f != null)
					return f.ToString(fmt, CultureInfo.CurrentCulture);
				return Convert.ToString(v, CultureInfo.CurrentCulture);
			});
		}
	}

	public class Platform
	{
		/// <summary>The size of the text drawn in the font, in pixels.</summary>
		public static SizeF GetStringSizePixels(string text, Font font)
		{
			using (Bitmap b = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(b))
			{
				g.PageUnit = GraphicsUnit.Pixel;
				return g.MeasureString(text, font);
			}
		}
	}

	/// <summary>Writes the chart's settings to XML and reads them back (see Serializer).</summary>
	public class XmlPersist
	{
		public static void Persist(object component, string filePath)
		{
			Infragistics.WebUI.Util.Serialization.Serializer.SavePreset(component, filePath, "", "", PresetType.All);
		}

		public static void Persist(object component, System.IO.TextWriter writer)
		{
			Infragistics.WebUI.Util.Serialization.Serializer.SavePreset(component, writer, "", "", PresetType.All);
		}

		public static void Persist(object component, System.Xml.XmlWriter writer)
		{
			System.IO.StringWriter sw = new System.IO.StringWriter();
			Persist(component, sw);
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(sw.ToString());
			doc.DocumentElement.WriteTo(writer);
			writer.Flush();
		}

		public static void UnPersist(object component, string filePath)
		{
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset(component, filePath, false);
		}

		public static void UnPersist(object component, System.IO.TextReader reader)
		{
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset(component, reader, false);
		}

		public static void UnPersist(object component, System.Xml.XmlReader reader)
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.Load(reader);
			Infragistics.WebUI.Util.Serialization.Serializer.LoadPreset(component, new System.IO.StringReader(doc.OuterXml), false);
		}
	}
}

namespace Infragistics.UltraChart.Core
{
	/// <summary>A readable axis scale: bounds and a tick step that are round numbers.</summary>
	public class AnInterval
	{
		public double Minimum;
		public double Maximum;
		public double TickInterval;

		public static AnInterval GetScale(double min, double max, int ticks)
		{
			AnInterval i = new AnInterval();
			if (ticks < 1)
				ticks = 1;
			if (max < min)
			{
				double t = min; min = max; max = t;
			}
			double range = NiceNumber(max - min, false);
			if (range == 0)
				range = 1;
			double step = NiceNumber(range / ticks, true);
			i.Minimum = Math.Floor(min / step) * step;
			i.Maximum = Math.Ceiling(max / step) * step;
			if (i.Maximum == i.Minimum)
				i.Maximum = i.Minimum + step;
			i.TickInterval = step;
			return i;
		}

		private static double NiceNumber(double x, bool round)
		{
			if (x <= 0 || double.IsInfinity(x) || double.IsNaN(x))
				return 0;
			double exp = Math.Floor(Math.Log10(x));
			double f = x / Math.Pow(10, exp);
			double nice = round
				? (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10)
				: (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10);
			return nice * Math.Pow(10, exp);
		}
	}
}

namespace Infragistics.UltraChart.Data.Grid
{
	/// <summary>Angle and position arithmetic of round (pie) charts.</summary>
	public class Axis
	{
		/// <summary>Maps a value of dataMin..dataMax linearly to an angle of angleMin..angleMax.</summary>
		public static double dataToAngleLinear(double dataMin, double dataMax, double angleMin, double angleMax, double value)
		{
			if (dataMax == dataMin)
				return angleMin;
			return angleMin + (value - dataMin) * (angleMax - angleMin) / (dataMax - dataMin);
		}

		/// <summary>The point at distance radius from center at the angle (radians, y downwards).</summary>
		public static Point angularToCartesianReverse(Point center, double radius, double angle)
		{
			return new Point(center.X + (int)Math.Round(radius * Math.Cos(angle)), center.Y + (int)Math.Round(radius * Math.Sin(angle)));
		}
	}
}

namespace Infragistics.UltraChart.Core.ColorModel
{
	using Infragistics.UltraChart.Data;
	using Infragistics.UltraChart.Resources;

	/// <summary>Colours from a palette: one colour a data column (or a row, for pies).</summary>
	public class SimpleColorModel : IColorModel
	{
		private static readonly Color[] defaultPalette = new Color[] {
			Color.SteelBlue, Color.DarkOrange, Color.SeaGreen, Color.Firebrick, Color.MediumPurple,
			Color.Sienna, Color.HotPink, Color.Gray, Color.Olive, Color.DarkCyan };
		private IChartComponent component;
		private Color[] palette = defaultPalette;
		private IChartData data;

		public SimpleColorModel(IChartComponent component) { this.component = component; }

		/// <summary>True where each row gets its own colour (pie charts).</summary>
		public bool GetColorByRow()
		{
			if (this.component == null)
				return false;
			ChartType t = this.component.ChartType;
			return t == ChartType.PieChart || t == ChartType.PieChart3D || t == ChartType.DoughnutChart;
		}

		public Color getFillColor(int row, int column, double dataValue)
		{
			int i = GetColorByRow() ? row : column;
			return this.palette[((i % this.palette.Length) + this.palette.Length) % this.palette.Length];
		}

		public Color getOutlineColor(int row, int column, double datavalue)
		{
			return ControlPaint.Dark(getFillColor(row, column, datavalue));
		}

		public int getFillPattern(int row, int column, double dataValue) { return 0; }

		public byte GetAlpha()
		{
			ColorAppearance ca = this.component == null ? null : this.component.GetChartAppearance(ChartAppearanceTypes.Color) as ColorAppearance;
			return ca == null ? (byte)255 : ca.AlphaLevel;
		}

		public void ResetColorModel() { this.palette = defaultPalette; }
		public void SetData(IChartData dataModel) { this.data = dataModel; }
		public IChartData GetData() { return this.data; }
		public void SetPalette(Color[] palette) { this.palette = palette == null || palette.Length == 0 ? defaultPalette : palette; }
		public Color[] GetPalette() { return this.palette; }

		public PaintElement GetPE(int row, int column, double dataValue)
		{
			PaintElement pe = new PaintElement();
			pe.Fill = getFillColor(row, column, dataValue);
			pe.FillOpacity = GetAlpha();
			pe.Stroke = getOutlineColor(row, column, dataValue);
			return pe;
		}

		private class ControlPaint
		{
			public static Color Dark(Color c)
			{
				return Color.FromArgb(c.A, c.R * 2 / 3, c.G * 2 / 3, c.B * 2 / 3);
			}
		}
	}
}

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>An image effect applied to the finished chart bitmap.</summary>
	public interface IEffect
	{
		void Apply(Bitmap image);
	}

	public abstract class Effect : IEffect
	{
		public bool Enabled = true;
		public abstract void Apply(Bitmap image);
	}

	/// <summary>A note placed on the chart.</summary>
	public class Annotation : Infragistics.UltraChart.Core.Annotations.IAnnotation
	{
	}
}

namespace Infragistics.WebUI.Shared.Util
{
	/// <summary>Script paths and includes of a control's client script.</summary>
	public class ClientScript
	{
		public static string ResolveUrl(string path, Control control)
		{
			if (string.IsNullOrEmpty(path))
				return "";
			return control.ResolveUrl(path);
		}

		/// <summary>Registers the script file at path; with no path, the assembly's embedded copy if it has one.</summary>
		public static void ResolveAndRegisterClientScriptInclude(string scriptFileName, string resourceName, string path, string defaultFileName, Control control, string key)
		{
			Page page = control.Page;
			if (page == null)
				return;
			if (!string.IsNullOrEmpty(path))
			{
				page.ClientScript.RegisterClientScriptInclude(control.GetType(), key, control.ResolveUrl(path));
				return;
			}
			if (control.GetType().Assembly.GetManifestResourceInfo(resourceName) != null)
				page.ClientScript.RegisterClientScriptResource(control.GetType(), resourceName);
		}
	}
}
