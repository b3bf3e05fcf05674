// Plain stand-in for the chart engine core (a renderer, not rebuilt): the image-map helpers that
// the chart control's active-image code calls: CIMShape (one <area> of the map), ScriptConstants
// (the script syntax of JavaScript and VBScript) and CIMTooltip (the tooltip box's CSS style).
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Render.ActiveImage
{
	/// <summary>One area of the image map: its shape, coordinates and the data item behind it.</summary>
	public class CIMShape : HTMLTag
	{
		public const int RECT = 0;
		public const int CIRCLE = 1;
		public const int POLY = 2;

		public int row;
		public int column;
		public string LayerID = "";
		public object Value;

		public CIMShape(int type) : base("area", new Hashtable(), new ArrayList())
		{
			this.setAttribute("shape", type == RECT ? "rect" : type == CIRCLE ? "circle" : "poly");
		}

		public CIMShape(Polygon polygon) : this(POLY)
		{
			ArrayList coords = new ArrayList();
			if (polygon.points != null)
				foreach (Point p in polygon.points)
				{
					coords.Add(p.X);
					coords.Add(p.Y);
				}
			setCoords((int[])coords.ToArray(typeof(int)));
		}

		/// <summary>A wedge (ring sector) as a polygon: the outer arc, then the inner arc back.</summary>
		public CIMShape(int cx, int cy, int rx, int ry, int rix, int riy, float startAngle, float sweep) : this(POLY)
		{
			ArrayList coords = new ArrayList();
			int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / 10));
			for (int i = 0; i <= steps; i++)
				AddPoint(coords, cx, cy, rx, ry, startAngle + sweep * i / steps);
			if (rix > 0 || riy > 0)
				for (int i = steps; i >= 0; i--)
					AddPoint(coords, cx, cy, rix, riy, startAngle + sweep * i / steps);
			else
			{
				coords.Add(cx);
				coords.Add(cy);
			}
			setCoords((int[])coords.ToArray(typeof(int)));
		}

		private static void AddPoint(ArrayList coords, int cx, int cy, int rx, int ry, double degrees)
		{
			double a = degrees * Math.PI / 180;
			coords.Add(cx + (int)Math.Round(rx * Math.Cos(a)));
			coords.Add(cy + (int)Math.Round(ry * Math.Sin(a)));
		}

		public void setCoords(int[] coords)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < coords.Length; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append(coords[i].ToString(CultureInfo.InvariantCulture));
			}
			this.setAttribute("coords", sb.ToString());
		}
	}

	/// <summary>The syntax of script blocks and calls in the page's script language.</summary>
	public class ScriptConstants
	{
		private ScriptLanguage language = ScriptLanguage.JavaScript;

		public ScriptConstants() { }

		public ScriptConstants(ScriptLanguage language) { this.language = language; }

		public ScriptLanguage Language { get { return this.language; } set { this.language = value; } }

		private bool VB { get { return this.language == ScriptLanguage.VBScript; } }

		public string getName() { return VB ? "VBScript" : "JavaScript"; }

		public string getTagBegin() { return "<script type=\"text/" + (VB ? "vbscript" : "javascript") + "\">"; }

		public string getTagEnd() { return "</script>"; }

		public string getFuncOpen(string name, string args) { return VB ? "Sub " + name + "(" + args + ")" : "function " + name + "(" + args + ") {"; }

		public string getFuncClose() { return VB ? "End Sub" : "}"; }

		public string getFuncCall(string name, string args) { return VB ? "Call " + name + "(" + args + ")" : name + "(" + args + ");"; }

		/// <summary>True for the HTML elements that have no end tag.</summary>
		public static bool excludeEndTag(string tagName)
		{
			switch ((tagName ?? "").ToLowerInvariant())
			{
				case "area":
				case "img":
				case "br":
				case "input":
					return true;
			}
			return false;
		}
	}

	/// <summary>The CSS style of the chart's tooltip box.</summary>
	public class CIMTooltip
	{
		private WebTooltipAppearance appearance;

		public CIMTooltip() : this(null) { }

		public CIMTooltip(WebTooltipAppearance appearance) { this.appearance = appearance; }

		public string getStyle()
		{
			WebTooltipAppearance a = this.appearance ?? new WebTooltipAppearance();
			return "position:absolute; visibility:hidden; z-index:100; padding:2px; border:1px solid " + ColorTranslator.ToHtml(a.BorderColor)
				+ "; background-color:" + ColorTranslator.ToHtml(a.BackColor) + "; color:" + ColorTranslator.ToHtml(a.FontColor) + ";";
		}
	}
}
