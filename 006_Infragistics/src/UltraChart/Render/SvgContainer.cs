/*
 * Turns chart drawing into an SVG document and writes an HTML embed tag that points the browser at
 * it. CreateFile writes the embed tag, opens the XML writer and starts the svg root. For each
 * primitive, SetPrimitiveValues fills the link and tooltip text, OpenSection wraps the output in
 * link, transform and clip elements, CloseSection ends them, and ClosePrimitiveValues clears the
 * text. CloseFile ends any open wrappers, appends the tooltip markup and script, and closes the
 * writer.
 */
using System;
using System.Text;

using System.IO;
using System.Xml;

using System.Drawing;

using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Core;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.WebUI.UltraWebChart;
using System.Diagnostics.CodeAnalysis;
using System.Collections;

using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;
using System.Globalization;
using System.Web.UI;

namespace Infragistics.UltraChart.Render
{
	using UltraChart = Infragistics.WebUI.UltraWebChart.UltraChart;
	/// <summary>
	/// Writes chart primitives into an SVG document.
	/// </summary>
	internal class SvgContainer
	{
		private XmlTextWriter svgTextWriter = null;
		/// <summary>
		/// Counts the wrapper elements OpenSection has started, so CloseSection knows how many to
		/// end.
		/// </summary>
		private int sectionLevel = 0;
		/// <summary>
		/// Incremented for each clip region, so clip ids are unique within one document:
		/// ClipRegion1, ClipRegion2, and so on.
		/// </summary>
		private int regionID = 0;

		internal XmlTextWriter TextWriter
		{
			get { return this.svgTextWriter; }
			set	 { this.svgTextWriter = value; }
		}

		internal GradientStyle GradientStyle
		{
			get { return this.gradientStyle; }
			set { this.gradientStyle = value; }
		}

		internal ArrayList programPrimitive = new ArrayList();
		private UltraChart chartControl;
		private string eventFunctionName = "";
		private GradientStyle gradientStyle = GradientStyle.None;

		private string urlString = "";
		internal string toolTipsText = "";


		internal SvgContainer()
		{
		}

		internal void SetPrimitiveValues( Primitive primitive )
		{
			//hookup new primitive attributes
			ChartDataEventArgs args = null;

			try
			{
				// Any exception from the lookup leaves args null, which gives no link and an empty
				// tooltip.
				args = this.chartControl.chartCore.GetChartInfoFromPrimitive( primitive );	
			}
			catch{}
			// A link is built only when a script function name was given to CreateFile and chart
			// data was found for the primitive.
			if ( this.eventFunctionName != "" && args != null )
			{
				try
				{
					this.urlString = "javascript:" + this.eventFunctionName + "( null, " + args.DataRow + ", " + args.DataColumn + ", " + args.DataValue.ToString( CultureInfo.InvariantCulture ) + ", '" + EscapeScriptString( args.RowLabel ) + "', '" + EscapeScriptString( args.ColumnLabel ) + "', 'MOUSE_CLICKED' , '" + EscapeScriptString( Convert.ToString( args.LayerID ) ) + "' )";
				}
				catch{}
			}
			if ( args != null )
			{
				try
				{
					this.toolTipsText = this.chartControl.TextifyTooltip( primitive, args );
				}
				catch
				{
					// If formatting the tooltip throws, the raw data value is used as the tooltip
					// text.
					this.toolTipsText = args.DataValue.ToString( CultureInfo.InvariantCulture );
				}
			}
			else
			{
				this.toolTipsText = "";
			}
		}

		private static string EscapeScriptString( string value )
		{
			if ( value == null )
			{
				return "";
			}
			StringBuilder builder = new StringBuilder( value.Length );
			foreach ( char c in value )
			{
				if ( ( c < 128 && char.IsLetterOrDigit( c ) ) || c == ' ' )
				{
					builder.Append( c );
				}
				else
				{
					builder.Append( "\\u" ).Append( ( (int)c ).ToString( "x4", CultureInfo.InvariantCulture ) );
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Must run after each primitive. SetPrimitiveValues leaves the link unchanged when no
		/// chart data is found, so an earlier link would otherwise carry over to the next
		/// primitive.
		/// </summary>
		internal void ClosePrimitiveValues()
		{
			//Ready for next text entity
			this.toolTipsText	= "";
			//Ready for next url entity
			this.urlString = "";
		}

		internal static string SetSvgExtension( string fileName )
		{
			// The "jpg*" replacement must run first. Done the other way round, "jpg*" would become
			// "svg*".
			fileName = fileName.Replace( "jpg*", "svg" );
			fileName = fileName.Replace( "jpg", "svg" );

			return fileName;
		}

		internal void CreateFile( MemoryStream stream, string SECU_KEY, UltraChart chartControl, HtmlTextWriter output, int width, int height, string eventName )
		{
			this.chartControl = chartControl;
			this.eventFunctionName = eventName;

			string serverURL = string.Empty;
			// In the session scenario the SVG goes into the memory stream and is served through
			// the pipe page with the chart id and key. Otherwise it is written to a file path and
			// served from the resolved URL.
			if ( chartControl.DeploymentScenario.Scenario == ImageDeploymentScenario.Session )
			{
				serverURL = chartControl.ImagePipePageName + "?ChartID=" + chartControl.UniqueID + "_BaseMS&KxRx=" + SECU_KEY;
				this.svgTextWriter = new XmlTextWriter( stream, System.Text.Encoding.ASCII );
			}
			else
			{
				serverURL = chartControl.DeploymentScenario.ImageURLResolved1;
				svgTextWriter = new XmlTextWriter( chartControl.DeploymentScenario.FilePathResolved1, System.Text.Encoding.ASCII );
			}

			// The embed tag goes to the HTML output before any SVG is written. Only its src
			// attribute links it to the document built next.
			CreateTag(chartControl, output, serverURL, width, height);

			this.svgTextWriter.Formatting = Formatting.Indented;
			this.svgTextWriter.WriteStartDocument();
			// The svg root stays open here and is ended only by CloseFile.
			this.svgTextWriter.WriteStartElement( "svg" );
			this.svgTextWriter.WriteAttributeString( "width", width.ToString() );
			this.svgTextWriter.WriteAttributeString( "height", height.ToString() );
		}

		internal void CloseFile()
		{
			// Any open wrapper elements are ended first, so the tooltip group and script become
			// direct children of the svg root.
			CloseSection();
			CreateTooltipsScript();
			this.svgTextWriter.WriteEndElement();
			this.svgTextWriter.WriteEndDocument();

			this.svgTextWriter.Flush();
			this.svgTextWriter.Close();
		}

		private void CreateTag(UltraChart chartControl, HtmlTextWriter output, string fileName, int width, int height)
		{
			string styleAtts = "";
			foreach (string key in chartControl.Style.Keys)
			{
				// Each style entry becomes "key:value; ", so a border of 1px solid gives
				// "border:1px solid; ".
				styleAtts += (key + ":" + chartControl.Style[key] + "; ");
			}
			string svgTag = "<embed width=" + width + " height=" + height +
				" style=\"" + styleAtts + "\"" +
				" src=\"" + fileName + "\""+
				" type=image/svg+xml />";

			output.Write(svgTag);
		}

		private void CreateTooltipsScript()
		{
			//Prepare the Tooltips script
			this.svgTextWriter.WriteStartElement( "g" );
			// The group starts hidden. The script shows it and moves it to the pointer.
			this.svgTextWriter.WriteAttributeString( "id",      "tooltips" );
			this.svgTextWriter.WriteAttributeString( "display", "none" );
			this.svgTextWriter.WriteStartElement( "rect" );
			this.svgTextWriter.WriteAttributeString( "id", "tooltipsBackground" );
			GraphicsSvg.SetAttribute("fill", this.chartControl.Tooltips.BackColor, this.svgTextWriter);
			GraphicsSvg.SetAttribute("stroke", this.chartControl.Tooltips.BorderColor, this.svgTextWriter);
			// y of -17 with height 17 puts the box just above the group's origin. The text
			// baseline sits 4 units inside the box.
			this.svgTextWriter.WriteAttributeString( "y",      "-17" );
			this.svgTextWriter.WriteAttributeString( "height", "17" );
			this.svgTextWriter.WriteAttributeString( "width",  "80" );
            this.svgTextWriter.WriteAttributeString("shape-rendering", "crispEdges");
			this.svgTextWriter.WriteEndElement();
			this.svgTextWriter.WriteStartElement( "text" );
			this.svgTextWriter.WriteAttributeString( "id", "tooltipsText" );
			GraphicsSvg.SetAttribute("fill", this.chartControl.Tooltips.FontColor, this.svgTextWriter);
			this.svgTextWriter.WriteAttributeString("y", "-4");
			this.svgTextWriter.WriteAttributeString("x", "4");
			this.svgTextWriter.WriteAttributeString("font-size", "12");
			this.svgTextWriter.WriteAttributeString("text-rendering", "optimizeLegibility");
			this.svgTextWriter.WriteStartElement("tref");
			this.svgTextWriter.WriteAttributeString("id", "tooltipsHref");
			// The script points this tref at the hovered element's id, so the tooltip shows that
			// element's text. Only elements that have an id trigger it.
			this.svgTextWriter.WriteAttributeString("xlink:href", "#active" );
			this.svgTextWriter.WriteEndElement();
			this.svgTextWriter.WriteEndElement();
			this.svgTextWriter.WriteEndElement();

			//Logic to show the tooltips
			string script =	
			@"

				if( document.rootElement != null )
				{

					document.rootElement.addEventListener( 'mousemove', MouseMove, false );
					document.rootElement.addEventListener( 'mouseout', MouseOut, false );
					
					var xCoordinate;
					var yCoordinate;
					var target;
					var tooltipsBackground = document.getElementById( 'tooltipsBackground' );
					var tooltips = document.getElementById( 'tooltips' );
					var tooltipsHref = document.getElementById( 'tooltipsHref' );
					var tooltipsText = document.getElementById( 'tooltipsText' );
					var timeout;

					function ShowTooltips()
					{
						timeout = null;
						tooltips.setAttribute( 'display', 'inline' );
						tooltips.setAttribute( 'transform', 'translate(' + xCoordinate + ',' + yCoordinate + ')' );
						tooltipsHref.setAttribute( 'xlink:href', '#' + target.id );
						tooltipsBackground.setAttribute( 'width', tooltipsText.getComputedTextLength() + 8 );
					}

					function MouseMove( event )
					{
						var xPosition = event.clientX + 4;
						var yPosition = event.clientY - 1;

						if( target == event.target && xCoordinate == xPosition && yCoordinate == yPosition )
						{
							return;
						}

						MouseOut();
						target = event.target;
						if( target.id )
						{
							xCoordinate = xPosition;
							yCoordinate = yPosition;
							timeout = setTimeout( 'ShowTooltips()', 500 );
						}
					}

					function MouseOut()
					{
						if( timeout )
						{
							clearTimeout( timeout );
							timeout = null;
						}
						tooltips.setAttribute( 'display', 'none' );
					}
				}
			";

			// CDATA keeps characters in the script, such as < and &, from being read as XML
			// markup.
			this.svgTextWriter.WriteStartElement("script");
			this.svgTextWriter.WriteCData(script);
			this.svgTextWriter.WriteEndElement();		
		}

		internal void OpenSection( System.Drawing.Graphics graphics )
		{
			//URL present?
			if ( this.urlString != "" )
			{
				//Do url
				this.svgTextWriter.WriteStartElement( "a" );
				this.svgTextWriter.WriteAttributeString( "xlink:href", this.urlString );
				// Each wrapper started here adds one to sectionLevel, giving at most three per
				// section: link, transform and clip.
				sectionLevel++;
			}

			// Are we transformed?
			
            if ( ! graphics.Transform.IsIdentity )
            {
				float[] m = graphics.Transform.Elements;
				// GDI+ matrix elements are m11, m12, m21, m22, dx and dy, which map in order to
				// SVG matrix(a b c d e f).
				string matrix = String.Format( CultureInfo.InvariantCulture, "matrix({0} {1} {2} {3} {4} {5})", m[0], m[1], m[2], m[3], m[4], m[5] );

				this.svgTextWriter.WriteStartElement( "g" );
				this.svgTextWriter.WriteAttributeString( "transform", matrix );
				this.sectionLevel++;
			}
		
			// Are we clipped?
			RectangleF clip = graphics.ClipBounds;
			// For any other clip X, a clip rectangle in user-space units is defined and a group
			// that uses it is opened.
			if ( clip.X != -4194304 ) 
			{
				this.svgTextWriter.WriteStartElement( "clipPath" );
                this.regionID++;
				// The clipPath is written inside whatever wrapper elements are already open,
				// before its own group.
				this.svgTextWriter.WriteAttributeString("id", "ClipRegion" + regionID );
				this.svgTextWriter.WriteAttributeString("clipPathUnits", "userSpaceOnUse");
				this.svgTextWriter.WriteStartElement( "rect" );
				this.svgTextWriter.WriteAttributeString( "x", clip.X.ToString( CultureInfo.InvariantCulture ) );
				this.svgTextWriter.WriteAttributeString( "y", clip.Y.ToString( CultureInfo.InvariantCulture ) );
				this.svgTextWriter.WriteAttributeString( "width", clip.Width.ToString( CultureInfo.InvariantCulture ) );
				this.svgTextWriter.WriteAttributeString( "height", clip.Height.ToString( CultureInfo.InvariantCulture ) );
				this.svgTextWriter.WriteEndElement();
				this.svgTextWriter.WriteEndElement();

				this.svgTextWriter.WriteStartElement("g");
				this.svgTextWriter.WriteAttributeString("clip-path", "url(#ClipRegion" + regionID + ")");
				this.sectionLevel++;
			}
		}

		internal void CloseSection()
		{
			//Close every open section
			
			for ( int depth = this.sectionLevel; depth > 0; depth-- )
			{
				this.svgTextWriter.WriteEndElement();
			}

			// Resetting to zero makes a second call do nothing, as happens when CloseFile follows
			// an explicit CloseSection.
			this.sectionLevel = 0;
		}
	}
}
