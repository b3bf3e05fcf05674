// Plain stand-in for the chart engine core (a renderer, not rebuilt): the graphics stages that
// ChartRender and FENNEBEXDevice3D call. FENNEBEXGraphics2D draws the 2D primitives with
// System.Drawing and, when the chart renders SVG, also writes them as SVG elements through the
// control's SvgContainer. FENNEBEXGraphics3D keeps the 3D program lists that FENNEBEXDevice3D
// reads; the stand-in compiles no 3D primitive into them (it draws every chart flat), so a 3D
// primitive is refused with NotSupportedException, which ChartRender skips. Flash output gets
// no shapes from the stand-in.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Render
{
	/// <summary>The instructions of a 3D program that FENNEBEXDevice3D transforms and paints.</summary>
	public enum InstructionSet
	{
		Vector3D, DeviceLine, FillSphere, DeviceSphere, DeviceLabel, DrawGravityBox, DrawPolygon3D,
		FillPolygon3D, DrawPolyline, DrawPointSet, DrawFace3D, DrawOFF
	}

	public class FENNEBEXGraphics2D : IDisposable
	{
		public Graphics G;
		private SvgContainer svgContainer;
		private FlashContainer flashContainer;

		internal SvgContainer SvgContainer { get { return this.svgContainer; } set { this.svgContainer = value; } }
		internal FlashContainer FlashContainer { get { return this.flashContainer; } set { this.flashContainer = value; } }

		public void Dispose() { }

		/// <summary>A pen of the colour and width that draws the line style's dashes.</summary>
		public static Pen GetLinePen(Color color, int width, LineStyle style)
		{
			// Only the Dot draw style changes this pen; every other draw style, and the line
			// style's start and end caps, give a plain solid line, while the library's pens also
			// draw dashes and end caps.
			Pen pen = new Pen(color, Math.Max(1, width));
			if (style == null)
				return pen;
			if (style.DrawStyle == LineDrawStyle.Dot)
				pen.DashStyle = DashStyle.Dot;
			return pen;
		}

		private static Color FillOf(PaintElement pe) { return Color.FromArgb(Math.Min((int)pe.FillOpacity, (int)pe.Fill.A), pe.Fill); }
		private static Color StrokeOf(PaintElement pe) { return Color.FromArgb(Math.Min((int)pe.StrokeOpacity, (int)pe.Stroke.A), pe.Stroke); }

		public void Draw(Line l)
		{
			using (Pen pen = GetLinePen(StrokeOf(l.PE), l.PE.StrokeWidth, l.lineStyle))
				this.G.DrawLine(pen, l.p1, l.p2);
			Svg("line", l.PE, false, "x1", l.p1.X, "y1", l.p1.Y, "x2", l.p2.X, "y2", l.p2.Y);
		}

		public void Draw(Box b)
		{
			Color fill = FillOf(b.PE);
			if (fill.A > 0)
				using (Brush brush = new SolidBrush(fill))
					this.G.FillRectangle(brush, b.rect);
			if (b.PE.StrokeWidth > 0 && StrokeOf(b.PE).A > 0)
				using (Pen pen = GetLinePen(StrokeOf(b.PE), b.PE.StrokeWidth, b.lineStyle))
					this.G.DrawRectangle(pen, b.rect);
			Svg("rect", b.PE, true, "x", b.rect.X, "y", b.rect.Y, "width", b.rect.Width, "height", b.rect.Height);
		}

		public void Draw(Text t)
		{
			if (string.IsNullOrEmpty(t.text))
				return;
			if (t.Envelope != null)
			{
				t.Envelope.rect = t.bounds;
				Draw(t.Envelope);
			}
			LabelStyle ls = t.labelStyle ?? new LabelStyle();
			StringFormat sf = new StringFormat();
			sf.Alignment = ls.HorizontalAlign;
			sf.LineAlignment = ls.VerticalAlign;
			if (!ls.WrapText)
				sf.FormatFlags |= StringFormatFlags.NoWrap;
			Rectangle r = t.bounds;
			GraphicsState state = this.G.Save();
			if (ls.Orientation == TextOrientation.VerticalLeftFacing || ls.Orientation == TextOrientation.VerticalRightFacing)
			{
				bool left = ls.Orientation == TextOrientation.VerticalLeftFacing;
				this.G.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
				this.G.RotateTransform(left ? -90 : 90);
				r = new Rectangle(-r.Height / 2, -r.Width / 2, r.Height, r.Width);
			}
			using (Brush brush = new SolidBrush(ls.FontColor))
				this.G.DrawString(t.text, ls.Font, brush, r, sf);
			this.G.Restore(state);
			if (this.svgContainer != null && this.svgContainer.TextWriter != null)
			{
				XmlTextWriter w = this.svgContainer.TextWriter;
				this.svgContainer.OpenSection(this.G);
				w.WriteStartElement("text");
				float x = ls.HorizontalAlign == StringAlignment.Center ? t.bounds.X + t.bounds.Width / 2f : ls.HorizontalAlign == StringAlignment.Far ? t.bounds.Right : t.bounds.X;
				w.WriteAttributeString("x", x.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("y", (t.bounds.Y + t.bounds.Height / 2f + ls.Font.Size / 2).ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("text-anchor", ls.HorizontalAlign == StringAlignment.Center ? "middle" : ls.HorizontalAlign == StringAlignment.Far ? "end" : "start");
				w.WriteAttributeString("font-family", ls.Font.FontFamily.Name);
				w.WriteAttributeString("font-size", ls.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "pt");
				GraphicsSvg.SetAttribute("fill", ls.FontColor, w);
				w.WriteString(t.text);
				w.WriteEndElement();
				this.svgContainer.CloseSection();
			}
		}

		public void Draw(Ellipse e)
		{
			Rectangle r = new Rectangle(e.p1.X, e.p1.Y, e.p2.X, e.p2.Y);
			using (Brush brush = new SolidBrush(FillOf(e.PE)))
				this.G.FillEllipse(brush, r);
			using (Pen pen = new Pen(StrokeOf(e.PE), Math.Max(1, e.PE.StrokeWidth)))
				this.G.DrawEllipse(pen, r);
			Svg("ellipse", e.PE, true, "cx", r.X + r.Width / 2, "cy", r.Y + r.Height / 2, "rx", r.Width / 2, "ry", r.Height / 2);
		}

		public void Draw(PointSet ps)
		{
			if (ps.points == null)
				return;
			// Each data point becomes a filled circle of radius 5 in its stroke colour, and the
			// set's icon and iconSize are never read, unlike the library, which draws the chosen
			// symbol at the chosen size.
			const int size = 5;
			foreach (DataPoint dp in ps.points)
			{
				if (dp == null)
					continue;
				Rectangle r = new Rectangle(dp.point.X - size, dp.point.Y - size, 2 * size, 2 * size);
				using (Brush brush = new SolidBrush(StrokeOf(dp.PE)))
					this.G.FillEllipse(brush, r);
			}
		}

		public void Draw(Polyline pl)
		{
			ArrayList pts = new ArrayList();
			if (pl.points != null)
				foreach (DataPoint dp in pl.points)
					if (dp != null)
						pts.Add(dp.point);
			if (pts.Count < 2)
				return;
			Point[] p = (Point[])pts.ToArray(typeof(Point));
			using (Pen pen = GetLinePen(StrokeOf(pl.PE), pl.PE.StrokeWidth, pl.lineStyle))
				this.G.DrawLines(pen, p);
			if (this.svgContainer != null && this.svgContainer.TextWriter != null)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				foreach (Point q in p)
					sb.Append(q.X).Append(',').Append(q.Y).Append(' ');
				Svg("polyline", pl.PE, false, "points", sb.ToString().Trim());
			}
		}

		public void Draw(Wedge w)
		{
			Rectangle r = new Rectangle(w.Center.X - w.Radius, w.Center.Y - w.Radius, 2 * w.Radius, 2 * w.Radius);
			if (r.Width <= 0 || w.angleSweep <= 0)
				return;
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddPie(r, w.startAngle, w.angleSweep);
				if (w.RadiusInner > 0)
				{
					Rectangle ri = new Rectangle(w.Center.X - w.RadiusInner, w.Center.Y - w.RadiusInner, 2 * w.RadiusInner, 2 * w.RadiusInner);
					path.AddPie(ri, w.startAngle, w.angleSweep);
				}
				using (Brush brush = new SolidBrush(FillOf(w.PE)))
					this.G.FillPath(brush, path);
				using (Pen pen = new Pen(StrokeOf(w.PE), Math.Max(1, w.PE.StrokeWidth)))
					this.G.DrawPath(pen, path);
			}
			if (this.svgContainer != null && this.svgContainer.TextWriter != null)
			{
				double a0 = w.startAngle * Math.PI / 180, a1 = (w.startAngle + w.angleSweep) * Math.PI / 180;
				string d = string.Format(CultureInfo.InvariantCulture, "M{0},{1} L{2},{3} A{4},{4} 0 {5} 1 {6},{7} Z",
					w.Center.X, w.Center.Y, w.Center.X + w.Radius * Math.Cos(a0), w.Center.Y + w.Radius * Math.Sin(a0),
					w.Radius, w.angleSweep > 180 ? 1 : 0, w.Center.X + w.Radius * Math.Cos(a1), w.Center.Y + w.Radius * Math.Sin(a1));
				Svg("path", w.PE, true, "d", d);
			}
		}

		public void Draw(Polygon p)
		{
			if (p.points == null || p.points.Length < 3)
				return;
			using (Brush brush = new SolidBrush(FillOf(p.PE)))
				this.G.FillPolygon(brush, p.points);
			using (Pen pen = new Pen(StrokeOf(p.PE), Math.Max(1, p.PE.StrokeWidth)))
				this.G.DrawPolygon(pen, p.points);
		}

		public void Draw(ChartImage ci)
		{
			if (ci.image == null)
				return;
			Rectangle r = ci.bounds;
			if (ci.fitStyle == ImageFitStyle.Centered)
				r = new Rectangle(r.X + (r.Width - ci.image.Width) / 2, r.Y + (r.Height - ci.image.Height) / 2, ci.image.Width, ci.image.Height);
			this.G.DrawImage(ci.image, r);
		}

		public void Draw(GraphicsContext gc)
		{
			if (gc.GetResetClip())
				this.G.ResetClip();
			else
				this.G.SetClip(gc.GetClipBounds());
		}

		/// <summary>Symbols, arcs, paths and callouts carry no geometry in the stand-in: nothing is drawn.</summary>
		public void Draw(Symbol s) { }
		public void Draw(Arc a) { }
		public void Draw(Path p) { }
		public void Draw(Callout c) { }

		private void Svg(string element, PaintElement pe, bool fill, params object[] attributes)
		{
			if (this.svgContainer == null || this.svgContainer.TextWriter == null)
				return;
			XmlTextWriter w = this.svgContainer.TextWriter;
			this.svgContainer.OpenSection(this.G);
			w.WriteStartElement(element);
			for (int i = 0; i + 1 < attributes.Length; i += 2)
				w.WriteAttributeString((string)attributes[i], Convert.ToString(attributes[i + 1], CultureInfo.InvariantCulture));
			if (fill)
				GraphicsSvg.SetAttribute("fill", FillOf(pe), w);
			else
				w.WriteAttributeString("fill", "none");
			GraphicsSvg.SetAttribute("stroke", StrokeOf(pe), w);
			w.WriteAttributeString("stroke-width", pe.StrokeWidth.ToString(CultureInfo.InvariantCulture));
			w.WriteEndElement();
			this.svgContainer.CloseSection();
		}
	}

	public class FENNEBEXGraphics3D : IDisposable
	{
		public ArrayList program = new ArrayList();
		public ArrayList dictionary = new ArrayList();
		public ArrayList segments = new ArrayList();
		public int TotalInstructions;

		public void init()
		{
			this.program = new ArrayList();
			this.dictionary = new ArrayList();
			this.segments = new ArrayList();
			this.TotalInstructions = 0;
		}

		public void Dispose() { }

		public void DrawString3D(Text3D t) { Refuse(t); }
		public void DrawOFF(IFGOFF off, PrimitiveShape shape) { Refuse(shape); }
		public void FillSphere3D(Sphere s) { Refuse(s); }
		public void DrawBox3D(Box3D b) { Refuse(b); }
		public void DrawLine3D(Line3D l) { Refuse(l); }
		public void DrawWedge3D(Wedge3D w) { Refuse(w); }
		public void DrawPolyline3D(Polyline3D p) { Refuse(p); }

		private static void Refuse(Primitive p)
		{
			throw new NotSupportedException("The chart engine stand-in does not draw 3D primitives (" + p.GetType().Name + ").");
		}
	}

	/// <summary>The drawing surface that FENNEBEXDevice3D paints the projected 3D program on.</summary>
	public class GraphicsImage
	{
		public Graphics Graphics;

		public virtual void DrawLine(Pen pen, float x1, float y1, float x2, float y2) { this.Graphics.DrawLine(pen, x1, y1, x2, y2); }
		public virtual void DrawPolygon(Pen pen, PointF[] points) { this.Graphics.DrawPolygon(pen, points); }
		public virtual void FillPolygon(Brush brush, PointF[] points) { this.Graphics.FillPolygon(brush, points); }
		public virtual void DrawEllipse(Pen pen, float x, float y, float width, float height) { this.Graphics.DrawEllipse(pen, x, y, width, height); }
		public virtual void FillEllipse(Brush brush, float x, float y, float width, float height) { this.Graphics.FillEllipse(brush, x, y, width, height); }
		public virtual void DrawString(string s, Font font, Brush brush, float x, float y) { this.Graphics.DrawString(s, font, brush, x, y); }
	}

	/// <summary>The surface used when the chart renders SVG; it draws as GraphicsImage does.</summary>
	public class GraphicsSvg : GraphicsImage
	{
		internal SvgContainer SvgContainer;

		/// <summary>Writes a colour attribute (rgb) and, when not opaque, its opacity.</summary>
		public static void SetAttribute(string name, Color color, XmlWriter writer)
		{
			writer.WriteAttributeString(name, "rgb(" + color.R + "," + color.G + "," + color.B + ")");
			if (color.A < 255)
				writer.WriteAttributeString(name + "-opacity", (color.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture));
		}
	}

	/// <summary>The surface used when the chart renders Flash; it draws as GraphicsImage does.</summary>
	public class GraphicsFlash : GraphicsImage
	{
		internal FlashContainer FlashContainer;
	}
}
