// Plain stand-in for the chart engine core (a renderer, not rebuilt): the scene-graph
// primitives that the chart control's renderers and layers name. Each holds what is drawn;
// FENNEBEXGraphics2D draws the 2D ones with System.Drawing.
using System;
using System.Collections;
using System.Drawing;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core.Primitives
{
	using Infragistics.UltraChart.Core.Layers;
	using Infragistics.UltraChart.Core.Util;

	/// <summary>One drawable item of the scene, with its paint and the data item it shows.</summary>
	public abstract class Primitive
	{
		/// <summary>The mouse capabilities that the image map reads.</summary>
		public class MouseCaps
		{
			public const PCaps HitTest = PCaps.HitTest;
			public const PCaps IMAPMouse = PCaps.HitTest | PCaps.Tooltip;
		}

		public bool Visible = true;
		public PaintElement PE = new PaintElement();
		public PCaps Caps = PCaps.None;
		public ChartType Chart;
		public int Row = -1;
		public int Column = -1;
		public ILayer Layer;
		public Hashtable Tags;
		public object Value;
		public string Path;
	}

	public abstract class PrimitiveShape : Primitive { }

	public enum PrimitiveCaps
	{
		Hittest = PCaps.HitTest
	}

	public interface IFGOFF { }

	/// <summary>How a line is drawn: dashes and end caps.</summary>
	public class LineStyle
	{
		public LineCapStyle StartStyle = LineCapStyle.NoAnchor;
		public LineCapStyle EndStyle = LineCapStyle.NoAnchor;
		public LineDrawStyle DrawStyle = LineDrawStyle.Solid;

		public LineStyle() { }

		public LineStyle(LineCapStyle startStyle, LineCapStyle endStyle, LineDrawStyle drawStyle)
		{
			this.StartStyle = startStyle;
			this.EndStyle = endStyle;
			this.DrawStyle = drawStyle;
		}
	}

	public class Line : PrimitiveShape
	{
		public Point p1, p2;
		public LineStyle lineStyle = new LineStyle();

		public Line(Point p1, Point p2)
		{
			this.p1 = p1;
			this.p2 = p2;
		}
	}

	public class Text : PrimitiveShape
	{
		public string text = "";
		public LabelStyle labelStyle = new LabelStyle();
		public Rectangle bounds;
		public Box Envelope;

		public Text() { }

		public Text(Rectangle bounds, string text, LabelStyle style)
		{
			this.bounds = bounds;
			this.text = text;
			this.labelStyle = style;
		}
	}

	public class Text3D : Text
	{
		public Vector3D point;

		public Text3D(Vector3D point, string text, LabelStyle style)
		{
			this.point = point;
			this.text = text;
			this.labelStyle = style;
		}
	}

	public class Box : PrimitiveShape
	{
		public Rectangle rect;
		public LineStyle lineStyle = new LineStyle();

		public Box(Rectangle rect)
		{
			this.rect = rect;
		}

		public Box(Rectangle rect, LineStyle lineStyle)
		{
			this.rect = rect;
			this.lineStyle = lineStyle;
		}

		public Box(Point p, int width, int height)
		{
			this.rect = new Rectangle(p.X, p.Y, width, height);
		}
	}

	public class Ellipse : PrimitiveShape
	{
		/// <summary>p1 is the top left corner, p2 holds the width and height.</summary>
		public Point p1, p2;
	}

	/// <summary>One data point of a point set or a line.</summary>
	public class DataPoint : Primitive
	{
		public Point point;
		public int hitTestRadius = 4;

		public DataPoint(int x, int y)
		{
			this.point = new Point(x, y);
		}
	}

	public class PointSet : PrimitiveShape
	{
		public DataPoint[] points;
		public SymbolIcon icon;
		public SymbolIconSize iconSize;

		public PointSet(DataPoint[] points, SymbolIcon icon, SymbolIconSize iconSize)
		{
			this.points = points;
			this.icon = icon;
			this.iconSize = iconSize;
		}
	}

	public class Symbol : PrimitiveShape { }

	public class Polyline : PrimitiveShape
	{
		public DataPoint[] points;
		public LineStyle lineStyle = new LineStyle();

		public Polyline(DataPoint[] points)
		{
			this.points = points;
		}
	}

	public class Polygon : PrimitiveShape
	{
		public Point[] points;
	}

	public class Wedge : PrimitiveShape
	{
		public Point Center;
		public int Radius;
		public int RadiusInner;
		public float startAngle;
		public float angleSweep;
		public double Percent;

		public Wedge(Point center, int radius, float startAngle, float angleSweep)
		{
			this.Center = center;
			this.Radius = radius;
			this.startAngle = startAngle;
			this.angleSweep = angleSweep;
		}
	}

	public class Arc : PrimitiveShape { }
	public class ChartImage : PrimitiveShape
	{
		public Image image;
		public Rectangle bounds;
		public ImageFitStyle fitStyle;

		public ChartImage(Image image, Rectangle bounds, ImageFitStyle fitStyle)
		{
			this.image = image;
			this.bounds = bounds;
			this.fitStyle = fitStyle;
		}
	}

	public class GraphicsContext : Primitive
	{
		private Rectangle clip;
		private bool resetClip;
		public Rectangle GetClipBounds() { return this.clip; }
		public bool GetResetClip() { return this.resetClip; }
	}

	public class Path : PrimitiveShape { }
	public class Callout : PrimitiveShape { }

	public class Sphere : PrimitiveShape { }
	public class Box3D : PrimitiveShape { }

	public class Line3D : PrimitiveShape
	{
		public Vector3D p1, p2;
		public LineStyle lineStyle;

		public Line3D(Vector3D p1, Vector3D p2, LineStyle lineStyle)
		{
			this.p1 = p1;
			this.p2 = p2;
			this.lineStyle = lineStyle;
		}
	}

	public class Wedge3D : PrimitiveShape
	{
		public Vector3D Center;
		public float Thickness;
		public int Orientation;
		public float StartAngle;
		public float Sweep;
		public int Radius;
		public Color InnerColor;
		public object Percent;

		public Wedge3D(Vector3D center, float thickness, int orientation, float startAngle, float sweep, int radius, Color fill, Color innerColor, Color outline)
		{
			this.Center = center;
			this.Thickness = thickness;
			this.Orientation = orientation;
			this.StartAngle = startAngle;
			this.Sweep = sweep;
			this.Radius = radius;
			this.PE.Fill = fill;
			this.InnerColor = innerColor;
			this.PE.Stroke = outline;
		}
	}

	public class Polyline3D : PrimitiveShape
	{
		public LineStyle lineStyle = new LineStyle();
	}

	public class PointSet3D : PrimitiveShape
	{
		public DataPoint[] points;
		public SymbolIcon icon;
		public SymbolIconSize iconSize;
	}

	/// <summary>A marker in the scene that tells the 3D stage what to do next.</summary>
	public class Epoch : Primitive
	{
		public EpochType type;
		public object Payload;

		public Epoch(EpochType type)
		{
			this.type = type;
		}

		public static Epoch GetTypeOf(EpochType type) { return new Epoch(type); }

		public static Epoch CalculateBB() { return new Epoch(EpochType.CalculateBB); }
	}

	/// <summary>The scroll bar of a scrolling chart; it makes the default skin of its part images.</summary>
	public class ScrollBar : Primitive
	{
		public static ASkin sbskin;

		public ScrollBar(bool horizontal)
		{
			string[] keys = new string[] { "Track", "Thumb", "Less", "More" };
			SkinElement[] elements = new SkinElement[keys.Length];
			for (int i = 0; i < keys.Length; i++)
			{
				Bitmap b = new Bitmap(16, 16);
				using (Graphics g = Graphics.FromImage(b))
				{
					g.Clear(i == 0 ? SystemColors.ControlLight : SystemColors.Control);
					if (i > 0)
						g.DrawRectangle(SystemPens.ControlDark, 0, 0, 15, 15);
				}
				elements[i] = new SkinElement(b);
			}
			sbskin = new ASkin(keys, elements);
		}
	}

	/// <summary>A face of a 3D solid: the corner indices into the device's program and its colours.</summary>
	public class Face
	{
		public int[] index;
		public Color color;
		public Color edgeColor;
	}

	/// <summary>A projected piece of the 3D scene: its hull points, depth and dictionary entry.</summary>
	public class Segment
	{
		/// <summary>Indices of the hull's x,y,z triples in the device's program.</summary>
		public int[] Points;
		public float zValue;
		public int DictEntry;
	}
}

namespace Infragistics.UltraChart.Core.Primitives
{
	/// <summary>The images of a scroll bar's parts, by name.</summary>
	public class ASkin
	{
		private string[] keys;
		private SkinElement[] elements;

		public ASkin(string[] keys, SkinElement[] elements)
		{
			this.keys = keys;
			this.elements = elements;
		}

		public string[] Keys { get { return this.keys; } }
		public SkinElement[] Elements { get { return this.elements; } }
	}

	public class SkinElement
	{
		private Image image;
		public SkinElement(Image image) { this.image = image; }
		public Image Image { get { return this.image; } }
	}
}

namespace Infragistics.UltraChart.Core
{
	/// <summary>The tick positions of an axis.</summary>
	public class TickmarkIEnumerable : IEnumerable
	{
		private ArrayList ticks = new ArrayList();
		public IEnumerator GetEnumerator() { return this.ticks.GetEnumerator(); }
	}
}
