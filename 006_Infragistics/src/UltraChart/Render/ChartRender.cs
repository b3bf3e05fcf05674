using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Resources;


namespace Infragistics.UltraChart.Render
{
	#region Chart Renderer

	/// <summary>
	/// Encapsulates an object which renders a chart scene graph.
	/// </summary>
    /// <remarks>
    /// <para class="body">
    /// The ChartRender object is responsible for converting a chart scene graph into an image that
    /// may be displayed in to a client browser, Windows Form, or otherwise rendered into a graphics surface.
    /// The ChartRender object is also responsible for re-rendering the chart scene graph after
    /// effects are applied using the <b>RenderChart</b> method.
    /// </para>
    /// <para class="body">
    /// The ChartRender object also exposes events
    /// including <b>ChartDrawItem</b> which make it possible to customize the chart rendering
    /// prior to release.
    /// </para>
	/// </remarks>
	public class ChartRender : IDisposable
	{
		#region Event Implementation

		private ChartDrawItemEventHandler hChartDrawItem;
		private IChartComponent component;

		/// DrawDrawItem event
		public event ChartDrawItemEventHandler ChartDrawItem
		{
			// Adding and removing handlers is synchronized on the instance.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.hChartDrawItem += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.hChartDrawItem -= value; }
		}

		/// Triggers DrawDrawItem event when overridden in derived class
		protected void OnChartDrawItem(ChartDrawItemEventArgs e)
		{
			if (this.hChartDrawItem != null)
				this.hChartDrawItem( this, e );
		}

		#endregion // Event Implementation

		#region Event Members

		private ChartDrawItemEventArgs eventObject = new ChartDrawItemEventArgs();

		#endregion Events

		public FENNEBEXDevice3D device3d;
		private FENNEBEXGraphics3D graphics3d;
		private FENNEBEXGraphics2D graphics2d;

		private Core.SceneGraph oShadowScene;
		private Color mBackColor = Color.Transparent;

		/// <summary>
		/// An Image object which represents the bitmap image of a chart prior to effects being added.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// In order to ensure that the effect applied is as rendered as required,
		/// it is best to access this bitmap image prior to applying any effects.
		/// </para>
		/// </remarks>
		public Bitmap chartImage;

        private Graphics localGraphics;
        private bool calculateBB;

        internal SvgContainer SvgContainer
        {
            get { return graphics2d.SvgContainer; }
            // The container is shared with the 3D device so that its output is tagged too.
            set 
            {
                graphics2d.SvgContainer = value;
                device3d.SvgContainer = value;
            }
        }

        internal FlashContainer FlashContainer
        {
            get { return graphics2d.FlashContainer; }
            set
            {
                graphics2d.FlashContainer = value;
                device3d.FlashContainer = value;
            }
        }

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ChartRender(IChartComponent component)
		{
			this.component = component;
			// A 500x500 placeholder makes sure chartImage and localGraphics are never null before
			// the first render.
			CreateChartBitmap( 500, 500 );

			graphics2d = new FENNEBEXGraphics2D();
			graphics3d = new FENNEBEXGraphics3D();
			
			device3d = new FENNEBEXDevice3D(this.component);

			// The 3D device draws through the same 2D graphics object that this class uses.
			device3d.Graphics2D = graphics2d;
		}

		/// <summary>
		/// Disposes of the ChartRender object resources.
		/// </summary>
        public void Dispose()
        {
			if ( chartImage != null )
				chartImage.Dispose();
			if( graphics2d != null )
				graphics2d.Dispose();
			if( graphics3d != null )
				graphics3d.Dispose();
			if( oShadowScene != null )
				oShadowScene.Dispose();
			
			if( localGraphics != null )
				localGraphics.Dispose();
        }

		/// <summary>
		/// <see cref="Infragistics.UltraChart.Core.SceneGraph"/> that is used by the effects 
		/// to maintain a shadow rendering of the chart.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// The shadow scene may only need to be changed to support a capability that requires the physical structures
		/// of the chart that did not exist in the initial scene graph to exist.
		/// </para>
		/// </remarks>
		public Core.SceneGraph ShadowScene
		{
			get
			{
				return oShadowScene;
			}
			set
			{
				oShadowScene = value;
			}
		}

		/// <summary>
		/// Renders the chart into the provided bitmap image.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// After the scene graph or graphics surface have been modified, this method may be used to synchronize the chart with its corresponding bitmap image.
		/// In most cases, this method is called automatically by base WebUI Chart object when the OnRender method is invoked; however within
		/// the bitmap only mode that is not true. Therefore this method is provided to re-render a chart that has been modified dynamically
		/// by affects.
		/// </para>
		/// </remarks>
		/// <param name="scene">
		/// The scene graph that is to be rendered.
		/// </param>
		/// <param name="sceneWidth">
		/// Pixel width of the scene graph to be rendered.
		/// </param>
		/// <param name="sceneHeight">
		/// Pixel height of the scene graph to be rendered.
		/// </param>
		public void RenderChart( Core.SceneGraph scene, int sceneWidth, int sceneHeight )
		{
			if ( scene == null )
                return;
            if (scene.Count == 0)
                return;

			// The bitmap is recreated only when the size changes. Otherwise it is reused and
			// cleared to the background colour.
			if ( this.chartImage.Width != sceneWidth || this.chartImage.Height != sceneHeight )
			{
				CreateChartBitmap( sceneWidth, sceneHeight );
			}
			else
			{
				//erase any previous chart that was present.
				this.localGraphics.ResetClip();
				this.localGraphics.Clear( this.mBackColor );
			}
			
			RenderChart(scene, sceneWidth, sceneHeight, this.localGraphics);

			if ( component != null )
			{
	            EffectsAppearance fa = 
	                component.GetChartAppearance(ChartAppearanceTypes.Effects) as EffectsAppearance;

				if ( fa != null )
				{
	                if (fa.Enabled)
	                {
	                    // Effects run in list order on the finished bitmap, each drawing on the
	                    // previous result. Entries that are not Effect objects are always applied.
	                    foreach (IEffect ef in fa.Effects)
	                    {
	                        if (!(ef is Effect) || ((Effect)ef).Enabled)
	                        {
	                            ef.Apply(this.chartImage);  // process the effect
	                            
	                        }
	                    }
	                }
				}
			}
		}

		/// <summary>
		/// Renders a scene graph into the provided graphics surface.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// After the scene graph or graphics surface have been modified, this method may be used to synchronize the chart with its corresponding bitmap image.
		/// In most cases, this method is called automatically by base WebUI Chart object when the OnRender method is invoked; however within
		/// the bitmap only mode that is not true. Therefore this method is provided to re-render a chart that has been modified dynamically
		/// by affects.
		/// </para>
		/// </remarks>
		/// <param name="scene">
		/// The scene graph that is to be rendered.
		/// </param>
		/// <param name="sceneWidth">
		/// Pixel width of the scene graph to be rendered.
		/// </param>
		/// <param name="sceneHeight">
		/// Pixel height of the scene graph to be rendered.
		/// </param>
		/// <param name="g">
		/// A .Net graphics object which will be written to.
		/// </param>
		public void RenderChart( Core.SceneGraph scene, int sceneWidth, int sceneHeight, Graphics g )
		{
			if ( scene == null )
				return;
			if ( scene.Count == 0 )
				return;
            
			RenderSceneGraph( scene, g );
		}

		/// <summary>
		/// The BackColor property indicates the color of the entire chart background, not just the region where the
		/// chart is drawn.
		/// </summary>
        public Color BackColor
        {
            get { return this.mBackColor; }
            set { this.mBackColor = value; }
        }


		/// <summary>
		/// Returns a copy of the chart image.
		/// </summary>
		/// <returns>
		/// A bitmap of the chart present in the ChartRender object.
		/// </returns>
		/// <remarks>
		/// <para class="body">
		/// This method returns a bitmap of the chart that is contained within the ChartRender object.
		/// </para>
		/// </remarks>
		public Bitmap GetImage()
		{
			// The caller gets its own copy, so it stays valid after this renderer recreates or
			// disposes its bitmap.
			return (Bitmap)this.chartImage.Clone();
		}

		private void CreateChartBitmap( int width, int height )
		{
			//perform the disposal operations.
			if ( this.chartImage != null )
				this.chartImage.Dispose();

			if ( this.localGraphics != null )
				this.localGraphics.Dispose();
			
			
			// GDI+ cannot make a zero-size bitmap. If either side is 0, a 1x1 bitmap is used
			// instead.
			if ( width == 0 || height == 0 )
			{
				width = 1;
				height = 1;
			}
			this.chartImage = new Bitmap( width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb );

			this.localGraphics	= System.Drawing.Graphics.FromImage(chartImage);

			this.localGraphics.Clear( this.mBackColor );


		}

		private void PaintPrimitive(Primitive p1)
		{
			// The same event-args object is reused for every primitive. Handlers should copy out
			// any value they need to keep, because it is replaced on the next call.
			eventObject.Primitive = p1;

			// delegate to callers.
			this.OnChartDrawItem(eventObject);

			// get back the primitive overridden by the user
			Primitive p = eventObject.Primitive;

			// go ahead and paint the user primitive even if they
			// replaced the primitive with null
			//
			if ( p != null && p.Visible )
			{			
				try
				{					
					if (p is Core.Primitives.Line )
					{
                        this.graphics2d.Draw((Line)p);
					}
					else if ( p is Text3D )
					{
						this.graphics3d.DrawString3D((Text3D)p);
					}
					else if (p is Text )
					{
						this.graphics2d.Draw((Text)p);
					}
					else if ( p is Box )
					{
						this.graphics2d.Draw((Box)p);
					}
					else if ( p is Ellipse )
					{						
						this.graphics2d.Draw((Ellipse)p);
					}
					else if ( p is PointSet )
					{
						this.graphics2d.Draw((PointSet)p);
					}
					else if ( p is Symbol )
					{
						this.graphics2d.Draw((Symbol)p);
					}
					else if ( p is Polygon )
					{
						this.graphics2d.Draw((Polygon)p);
					}
					else if ( p is Polyline )
					{					
						this.graphics2d.Draw((Polyline)p);
					}
					else if ( p is Wedge )
					{
						this.graphics2d.Draw((Wedge)p);
					}
					else if ( p is Arc )
					{
						this.graphics2d.Draw((Arc)p);
					}
					else if ( p is ChartImage )
					{
						this.graphics2d.Draw((ChartImage)p);
					}
					else if ( p is GraphicsContext )
					{								
						this.graphics2d.Draw((GraphicsContext)p);
					}
					else if ( p is Path )
					{								
						this.graphics2d.Draw((Path)p);
					}
					else if ( p is Callout )
					{								
						this.graphics2d.Draw((Callout)p);
					}
					else if ( p is IFGOFF )
					{
						this.graphics3d.DrawOFF((IFGOFF)p, (PrimitiveShape)p);
					}
					else if ( p is Sphere )
					{
						this.graphics3d.FillSphere3D((Sphere)p);
					}
					else if ( p is Box3D )
					{
						this.graphics3d.DrawBox3D((Box3D)p);
					}
					else if ( p is Line3D )
					{
						this.graphics3d.DrawLine3D((Line3D)p);
					}
					else if ( p is Wedge3D )
					{
						this.graphics3d.DrawWedge3D((Wedge3D)p);
					}
					else if ( p is Polyline3D )
					{ 
						this.graphics3d.DrawPolyline3D((Polyline3D)p);
					}
				}
				catch ( ArgumentException )
				{
					// This exception is from alot of the graphic calls required to
					// draw a chart. Most of the time they are benign.
				}
				catch ( Exception )
				{
					// just discard this primitive
				}
			}	
		}

        
		/// <summary>
		/// Renders the scene graph into the provided graphics surface.
		/// </summary>
        /// <param name="scene">The scene graph that will be rendered.</param>
		/// <param name="g">A Graphics object to be rendered.</param>
		/// <remarks>
		/// <para class="body">
		/// This method invokes the FENNEBEX Graphics subsystem which converts the chart scene graph into rendered graphics
		/// operations using the supplied graphics object. This method is called internally to rasterize a scene graph to
		/// a bitmap image and subsequently expose it to the user via properties
		/// and the ChartRender class. It may be used to render the scene graph to any arbitrary graphics surface
		/// such as bitmap images, windows forms, or printers.
		/// </para>
		/// </remarks>
		public void RenderSceneGraph( Core.SceneGraph scene, Graphics g )	
		{               
            if (scene == null || g == null)
                return;

			g.SmoothingMode = SmoothingMode.AntiAlias;
            Primitive p;
			IEnumerator keys = scene.GetEnumerator();
			// The enumerator is reset and the 3D stages are initialised, so every pass starts from
			// a clean state.
			keys.Reset();
			this.device3d.init();
            this.graphics3d.init();
            this.graphics2d.G = g;

            while (keys.MoveNext())
            {
                p = (Primitive)keys.Current;
                // Container values are set before painting so that the drawing calls can pick up
                // the primitive's URL, tooltip and gradient.
                if (SvgContainer != null)
                {
                    SvgContainer.SetPrimitiveValues(p);
                    SvgContainer.GradientStyle =  p.PE.FillGradientStyle;
                }
                if (FlashContainer != null)
                {
                    FlashContainer.SetPrimitiveValues(p);
                    FlashContainer.GradientStyle = p.PE.FillGradientStyle;
                }
			
				if ( p is Epoch )
				{
					EpochType et = ((Epoch) p).type;
					
					switch ( et )
					{
						case EpochType.CalculateBB:
							calculateBB = true;
							break;
						
						// EpochType.None indicates that the 3D renderer needs to flush all buffers
						// and then bail out.
						case EpochType.None:
							// An EpochType.None marker flushes all buffered 3D work to the surface
							// now, then resets both 3D stages. This lets 2D primitives that come
							// after it draw on top.
							this.device3d.Download(graphics3d);
							// The bounding-box request applies to a single flush only.
							this.device3d.Paint(g, this.calculateBB);
                            this.calculateBB = false;
							this.graphics3d.init();
							this.device3d.init();
							break;
						case EpochType.DeviceInit:
							// The payload of a DeviceInit marker must be a Rectangle, or the cast
							// throws.
							this.device3d.bounds = (Rectangle) ((Epoch)p).Payload;
							break;
						case EpochType.ObjectWise:
							this.device3d.ObjectWise = true;		
							break;
						case EpochType.FaceWise:
							this.device3d.ObjectWise = false;		
							break;
						case EpochType.FaceCullingOn:
							this.device3d.FaceCulling = true;
							break;
						case EpochType.FaceCullingOff:
							this.device3d.FaceCulling = false;
							break;
						case EpochType.WireframeOn:
							this.device3d.WireFrame = true;
							break;
						case EpochType.WireframeOff:
							this.device3d.WireFrame = false;
							break;
						case EpochType.DrawShadow:
                        {
							// This code draws the shadow into the chart at the appropriete time.
							// This previously was rendering directly to the bitmap at the end of
							// the output process, but this ended up covering the chart at certain
							// depth sort positions. In order to render the shadow properly, the 
							// logic was updatd to draw directly into the backbuffer/zbuffer of the 
							// 3d rendering pipeline.
                            Core.SceneGraph shadowScene = this.oShadowScene;
							// Without a shadow scene the shadow marker draws nothing.
							if ( shadowScene == null )
								break;
							// Shadow primitives go through PaintPrimitive, so they also raise
							// ChartDrawItem and are drawn into the 3D buffers at this point in the
							// sequence.
							foreach( object tempPrimitive in shadowScene )
                            {
								PaintPrimitive( (Primitive)tempPrimitive );    
							}
                            break;
                        }
						default:
                            break;
					}
				
				}
				else
				{	
					PaintPrimitive(p);
				}
				// The program entries for this primitive are mapped to it before its container
				// values are closed.
				if(SvgContainer != null)
				{
					this.SetProgramPrimitive(p);
					SvgContainer.ClosePrimitiveValues();
				}
				if(FlashContainer != null)
				{
					this.SetProgramPrimitive(p);
					FlashContainer.ClosePrimitiveValues();
				}

			}
			// This entire if block wraps up any 3d content that has been drawn
			// that has not yet been downloaded to the device context and desplayed
			// into the resultant draw surface.
			this.device3d.Download(graphics3d);
			this.device3d.Paint(g, this.calculateBB );
            this.calculateBB = false;
		}

        internal void SetProgramPrimitive(Primitive primitive)
        {
            if (this.graphics3d.program != null)
            {
                // An empty program means the 3D pipeline was reset, so the lists of mapped
                // primitives are cleared to start matching again.
                if (this.graphics3d.program.Count == 0)
                {
                    if (this.SvgContainer != null)
                        this.SvgContainer.programPrimitive.Clear();
                    if (this.FlashContainer != null)
                        this.FlashContainer.programPrimitive.Clear();
                }
                // Each new entry in the 3D program list since the last call is matched to the
                // primitive that produced it. If there are 5 program entries and 3 recorded, this
                // primitive is added twice.
                int counter = 0;
                if (this.SvgContainer != null)
                    counter = this.graphics3d.program.Count - this.SvgContainer.programPrimitive.Count;
                // When both containers are set, the Flash count decides how many entries are
                // added.
                if (this.FlashContainer != null)
                    counter = this.graphics3d.program.Count - this.FlashContainer.programPrimitive.Count;
                for (int i = 0; i < counter; i++)
                {
                    if (this.SvgContainer != null)
                        this.SvgContainer.programPrimitive.Add(primitive);
                    if (this.FlashContainer != null)                   
                        this.FlashContainer.programPrimitive.Add(primitive);
                }

            }
        }
    }

	#endregion CHARTRENDERER
    #region FLASH
    internal class FlashContainer
    {
        /// <summary>
        /// Chart control.
        /// </summary>
        internal Infragistics.WebUI.UltraWebChart.UltraChart chartControl;

        /// <summary>
        /// Url string.
        /// </summary>
        internal string UrlString
        {
            get { return urlString; }
        }

        /// <summary>
        /// Gradient Style.
        /// </summary>
        internal Infragistics.UltraChart.Shared.Styles.GradientStyle GradientStyle
        {
            get { return gradientStyle; }
            set { gradientStyle = value; }
        }

        /// <summary>
        /// DefineButton tags.
        /// </summary>
        internal System.Collections.ArrayList DefineButtons
        {
            get { return defineButtons; }
            set { defineButtons = value; }
        }

        /// <summary>
        /// Urls.
        /// </summary>
        internal System.Collections.ArrayList Urls
        {
            get { return urls; }
            set { urls = value; }
        }
        /// <summary>
        /// Clips.
        /// </summary>
        internal System.Collections.ArrayList Clips
        {
            get { return clips; }
            set { clips = value; }
        }
        /// <summary>
        /// Flash drawing.
        /// </summary>
        internal Flash.BasicFlashDrawing BasicFlashDrawing
        {
            get { return drawing; }
            set{drawing = value;}
        }

        /// <summary>
        /// Flash document.
        /// </summary>
        internal Flash.FlashDocument FlashDocument
        {
            // The container is attached on every read, so any code that gets the document through
            // this property can reach it.
            get { flashDocument.FlashContainer = this; return flashDocument; }
            set { flashDocument = value; }
        }

        /// <summary>
        /// Create chart image file.
        /// </summary>
        /// <param name="chartControl">Chart control.</param>
        /// <param name="output">Html Writer.</param>
        /// <param name="width">Chart width.</param>
        /// <param name="height">Chart height.</param>
        internal void CreateFile(string SECU_KEY, Infragistics.WebUI.UltraWebChart.UltraChart chartControl, System.Web.UI.HtmlTextWriter output, int width, int height, string eventName)
        {
            this.chartControl = chartControl;
            this.eventFunctionName = eventName;

            // create first flash file
            string fileName = String.Empty;

            if (chartControl.DeploymentScenario.Scenario == Shared.Styles.ImageDeploymentScenario.Session)
            {
                // In the Session scenario the movie is fetched through the image pipe page,
                // identified by the control's UniqueID and the key passed in.
                fileName = chartControl.ImagePipePageName + "?ChartID=" + chartControl.UniqueID + "_BaseMS" +
                            "&KxRx="+SECU_KEY;
            }
            else
            {
                fileName = chartControl.DeploymentScenario.ImageURLResolved1;
            }
            CreateTag(chartControl, output, fileName, width, height);
            // The header and background tags are added after the markup is written. They are still
            // the first elements of the document, since CloseFile later appends the frame and End
            // tags.
            flashDocument.Set( width, height);
        }

        /// <summary>
        /// Create html tags.
        /// </summary>
        /// <param name="chartControl">Chart control.</param>
        /// <param name="output">HTML writer.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        private void CreateTag(Infragistics.WebUI.UltraWebChart.UltraChart chartControl, System.Web.UI.HtmlTextWriter output, string fileName, int width, int height)
        {
            string style = "style = \"" + chartControl.Attributes["style"] + "\" width =\"" + width.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + "\" height =\"" + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" ";

            string out1 = "<OBJECT  classid = \"clsid:D27CDB6E-AE6D-11cf-96B8-444553540000\" codebase = \"http://download.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=6,0,0,0\" " +
                            style + "id=\"UltraChart\" ><PARAM name=\"movie\" value=\"" + fileName + "\"><EMBED src=\"" + fileName + "\"  width =\"" + width.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            "\" height =\"" + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" NAME=\"UltraChart\"  " +
                            "type = \"application/x-shockwave-flash\" pluginspage = \"http://www.macromedia.com/go/getflashplayer\"></EMBED></OBJECT>";
            

            output.Write(out1);
        }

        /// <summary>
        /// Close the current file.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="chartControl">ChartControl.</param>
        internal void CloseFile(System.IO.MemoryStream stream, Infragistics.WebUI.UltraWebChart.UltraChart chartControl)
        {
            // The open button is closed before ShowFrame and End are appended, because nothing may
            // be added after the End tag.
            BasicFlashDrawing.CloseButton();
            System.Collections.ArrayList Tags = new System.Collections.ArrayList();
            Infragistics.UltraChart.Render.Flash.ShowFrame showTag = new Infragistics.UltraChart.Render.Flash.ShowFrame();
            showTag.Set();
            flashDocument.Set(showTag);
            Infragistics.UltraChart.Render.Flash.EndTag endTag = new Infragistics.UltraChart.Render.Flash.EndTag();
            endTag.Set();
            flashDocument.Set(endTag);
            // The whole document is measured, and its packed bytes are stored at the same time.
            // The Add below then reuses those exact bytes, so the size matches what is written.
            int size = flashDocument.GetSize(true);
            Infragistics.UltraChart.Render.Flash.BasicType type = new Flash.BasicType();
            type.Set(Flash.FT.UI32, size);
            int position = 0;
            flashDocument.Add(Tags, ref position);
            //size
            Tags[4] = type.ByteArray[0];
            Tags[5] = type.ByteArray[1];
            Tags[6] = type.ByteArray[2];
            Tags[7] = type.ByteArray[3];
            stream.Write((byte[])Tags.ToArray(typeof(byte)), 0, Tags.Count);

            //write stream.
            if (chartControl.DeploymentScenario.Scenario == Shared.Styles.ImageDeploymentScenario.File)
            {
                // In the File scenario the movie is also written to disk. FileMode.Create
                // overwrites any existing file.
                System.IO.FileStream outStream = new System.IO.FileStream(chartControl.DeploymentScenario.FilePathResolved1, System.IO.FileMode.Create);
                stream.WriteTo(outStream);
                outStream.Close();
            }
        }

        /// <summary>
        /// Set swf extesnion.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <returns></returns>
        internal static string SetSwfExtension(string fileName)
        {
            // "jpg*" is replaced before "jpg". Doing it the other way round would leave a stray
            // "*" after "swf".
            fileName = fileName.Replace("jpg*", "swf");
            fileName = fileName.Replace("jpg", "swf");
            return fileName;
        }
        /// <summary>
        /// First set. Set all around parameters.
        /// </summary>
        internal void SetPrimitiveValues(Primitive primitive)
        {
            Shared.Events.ChartDataEventArgs chartInfo = null; 
            try
            {
                // Primitives with no data behind them may throw here. That exception is swallowed
                // so that chartInfo stays null and no link or tooltip is made.
                chartInfo = this.chartControl.chartCore.GetChartInfoFromPrimitive(primitive);
            }
            catch
            {
            }
            //set url straing
            if (this.eventFunctionName != "" && chartInfo != null)
            {
                try
                {

                    urlString = "javascript:" + eventFunctionName + "( null, " + chartInfo.DataRow + ", " + chartInfo.DataColumn +
                                ", " + chartInfo.DataValue.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", '" + EncodeScriptString(chartInfo.RowLabel) + "', '" + EncodeScriptString(chartInfo.ColumnLabel) +
                                "', 'MOUSE_CLICKED' , '" + EncodeScriptString(chartInfo.LayerID) + "' )";
                    BasicFlashDrawing.OpenButton();
                }
                catch
                {
                }
            }
            if (chartInfo != null)
            {
                try
                {
                    toolTipsText = chartControl.TextifyTooltip(primitive, chartInfo);
                }
                catch
                {
                    // If tooltip formatting throws, the tooltip falls back to the raw data value
                    // written in the invariant culture.
                    toolTipsText = chartInfo.DataValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else
            {
                toolTipsText = "";
            }
        }

        /// <summary>
        /// Encodes a value for use inside a quoted script string literal of a javascript: url.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns></returns>
        private static string EncodeScriptString(object value)
        {
            string text = Convert.ToString(value);
            System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || c == ' ')
                    result.Append(c);
                else
                    result.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        /// <summary>
        /// Second set.
        /// </summary>
        internal void ClosePrimitiveValues()
        {
            // The URL and tooltip are cleared after each primitive, so they cannot carry over to
            // the next one.
            toolTipsText = "";
            urlString = "";
        }

        internal System.Collections.ArrayList programPrimitive = new System.Collections.ArrayList();
        private Flash.FlashDocument flashDocument = new Flash.FlashDocument();
        private string eventFunctionName = "";
        private Infragistics.UltraChart.Shared.Styles.GradientStyle gradientStyle = Infragistics.UltraChart.Shared.Styles.GradientStyle.None;
        private string urlString = "";
        internal string toolTipsText = "";
        private Infragistics.UltraChart.Render.Flash.BasicFlashDrawing drawing = new Flash.BasicFlashDrawing();

        private System.Collections.ArrayList defineButtons = new System.Collections.ArrayList();
        private System.Collections.ArrayList urls = new System.Collections.ArrayList();
        private System.Collections.ArrayList clips = new System.Collections.ArrayList();

    }
    #endregion FLASH

    namespace Flash{
    internal class FlashElement
    {
        /// <summary>
        /// Basic types.
        /// </summary>
        internal System.Collections.ArrayList BasicTypes
        {
            get { return basicTypes; }
        }
        /// <summary>
        /// Basic second constructor.
        /// </summary>
        internal void SetAligned()
        {
            BasicType type = new BasicType();
            type.SetAligned();
            basicTypes.Add(type);
        }
        /// <summary>
        /// Add basic type of element.
        /// </summary>
        /// <param name="element">Element.</param>
        internal void Set(FlashElement element)
        {
            foreach (BasicType type in element.BasicTypes)
            {
                basicTypes.Add(type);
            }
        }
        /// <summary>
        /// Basic first constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="val">Value.</param>
        internal void Set(FT type, long val)
        {
            BasicType basicType = new BasicType();
            basicType.Set(type, val);
            basicTypes.Add(basicType);
        }
        internal void Set(FT type, float val, int numOfBits)
        {
            BasicType basicType = new BasicType();
            basicType.Set(type, val, numOfBits);
            basicTypes.Add(basicType);
        }
        /// <summary>
        /// Basic first constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="val">Value.</param>
        internal void Set(FT type, System.Drawing.Color val)
        {
            BasicType basicType = new BasicType();
            basicType.Set(type, val);
            basicTypes.Add(basicType);
        }
        /// <summary>
        /// Basic second constructor.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="val">Value.</param>
        /// <param name="bitsNum">Bits number.</param>
        internal void Set(FT type, long val, int bitsNum)
        {
            BasicType basicType = new BasicType();
            basicType.Set(type, val, bitsNum);
            basicTypes.Add(basicType);
        }
        /// <summary>
        /// Add elements to HTML file.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        /// <param name="position">Position.</param>
        internal void Add(System.Collections.ArrayList bytes, ref int position)
        {
            CompressBytes(bytes, ref position);
        }
        
        /// <summary>
        /// Compress given bytes.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        /// <param name="position">Position.</param>
        internal void CompressBytes(System.Collections.ArrayList bytes, ref int position)
        {
            // Once GetSize(true) has stored the packed bytes, they are appended as they are.
            // Elements added after that point are not repacked.
            if (buffer != null)
            {
                bytes.AddRange(buffer);
                return;
            }
            byte first = 0;
            // A nonzero position means the last byte in the list is still being filled. Its bits
            // are taken as the starting partial byte, and the new bits are packed into it.
            if (position != 0)
                first = (byte)bytes[bytes.Count - 1];
            else
                first = 0;
            foreach (BasicType basic in basicTypes)
            {
                bool firstByte = true;
                // An aligned marker pads the partial byte with its unused low bits left at zero,
                // so the next value starts on a byte boundary.
                if (basic.Aligned && position != 0)
                {
                    position = 0;
                    bytes.Add(first);
                    first = 0;
                }
                foreach (byte second in basic.ByteArray)
                {
                    // Only the first byte of a value can be partial. A 10-bit value held in 2
                    // bytes gives 10 - 8 = 2 bits for the first byte, and every later byte carries
                    // a full 8.
                    int secondSize = basic.Size - (basic.ByteArray.Count - 1) * 8;
                    if ( ! firstByte)
                        secondSize = 8;
                    firstByte = false;
                    byte[] secondArray = CompressTwoBytes(first, second, ref position, secondSize);
                    if (secondArray.Length == 2)
                    {
                        bytes.Add(secondArray[0]);
                        if (position == 0)
                        {
                            bytes.Add(secondArray[1]);
                            first = 0;
                        }
                        else first = secondArray[1];
                    }
                    else if (position == 0)
                    {
                        bytes.Add(secondArray[0]);
                        first = 0;
                    }
                    else
                        first = secondArray[0];
                }                
            }
            // Flushes a trailing partial byte so that no bits are lost at the end of the element.
            if (position != 0)
                bytes.Add(first);
        }

        /// <summary>
        /// Compress two given bytes.
        /// </summary>
        /// <param name="first">First byte.</param>
        /// <param name="second">Second byte.</param>
        /// <param name="position">Position in the first byte.</param>
        /// <param name="secondSize">Size in bits of second byte.</param>
        /// <returns></returns>
        internal byte[] CompressTwoBytes(byte first, byte second, ref int position, int secondSize)
        {
            // Keeps only the low secondSize bits of the incoming byte. With 3 bits the mask is 255
            // >> 5 = 0x07, so stray high bits cannot spill into bits already packed.
            second &= (byte)(255 >> 8 - secondSize);
            position += secondSize;
            byte[] result;
            if (position == 8)
            {
                result = new byte[] { (byte)(first | second >> position - 8) };
                position -= 8;
            }
            else if (position > 8)
            {
                // The incoming bits straddle a byte boundary, so the first byte gets the high part
                // and the second byte keeps the rest left-aligned. With position 5 and 5 more
                // bits, position becomes 10: 2 bits close the current byte and 3 bits start the
                // next one at its top.
                result = new byte[] { (byte)(first | second >> position - 8), (byte)(second << 16 - position) };
                position -= 8;
            }
            else
            {
                // The bits still fit in the current byte, so they are shifted left to sit just
                // after the bits already used. The byte is not complete, so the caller carries it
                // forward as the next "first".
                result = new byte[]{(byte)(first | second << 8 - position)};
            }
            return result;
            
        }

        /// <summary>
        /// Get length of representation in bits value.
        /// </summary>
        /// <param name="val">Value.</param>
        /// <param name="signed">Sign.</param>
        /// <returns></returns>
        internal int GetNumBits(long val, bool signed)
        {
            // Zero still takes one bit, so a field is never given a width of zero.
            if (val == 0)
                return 1;
            if (val < 0)
                val *= -1;
            byte currentByte;
            int result = 0;
            // Scans from the highest byte of the 64-bit value down to the first nonzero one. For
            // example, 300 has high byte 1 at shift 8, which gives 1 + 8 = 9 bits.
            for (int i = 0; i < 8; i++)
            {
                int divider = (7 - i) * 8;
                currentByte = (byte)(val >> divider);
                result = GetNumBits(currentByte);
                if (result != 0)
                {
                    result += divider;
                    break;
                }
            }
            // Signed fields need one extra bit for the sign. For example, 300 needs 10 bits as
            // SBN.
            if (signed)
                result++;
            return result;
            
        }
        /// <summary>
        /// Get length in bits.
        /// </summary>
        /// <param name="val">Value.</param>
        /// <returns></returns>
        internal int GetNumBits(float val)
        {
            // Floats are measured as 16.16 fixed point. For example, 1.5 becomes 98304, which
            // needs 17 bits plus 1 for the sign.
            return GetNumBits((long)(int)(val * 65536), true);
        }

        /// <summary>
        /// Get length of representation of byte in bits. Return value is in interval [1; 8].
        /// </summary>
        /// <param name="val">Value.</param>
        /// <returns></returns>
        private int GetNumBits(byte val)
        {
            if (val == 0)
                return 0;
            if (val < 2)
                return 1;
            if (val < 4)
                return 2;
            if (val < 8)
                return 3;
            if (val < 16)
                return 4;
            if (val < 32)
                return 5;
            if (val < 64)
                return 6;
            if (val < 128)
                return 7;
            return 8;
        }

        /// <summary>
        /// Get compressed size.
        /// </summary>
        /// <param name="storeBuffer">Without sense.</param>
        /// <returns></returns>
        protected internal int GetSize(bool storeBuffer)
        {
            System.Collections.ArrayList bytes = new System.Collections.ArrayList();
            int position = 0;
            CompressBytes(bytes, ref position);
            if (storeBuffer)
                buffer = bytes;
            else
                buffer = null;
            return bytes.Count;
        }
        /// <summary>
        /// Get compressed size.
        /// </summary>
        /// <returns></returns>
        protected internal int GetSize()
        {
            return GetSize( false);
        }

        /// <summary>
        /// Get compressed elements.
        /// </summary>
        /// <returns></returns>
        protected internal System.Collections.ArrayList GetCompressed()
        {
            if (buffer != null)
            {
                return buffer;
            }
            System.Collections.ArrayList bytes = new System.Collections.ArrayList();
            int position = 0;
            CompressBytes(bytes, ref position);
            return bytes;
        }

        System.Collections.ArrayList buffer;

        /// <summary>
        /// Flash tag basic types.
        /// </summary>
        private System.Collections.ArrayList basicTypes = new System.Collections.ArrayList();
    }
    internal class Rect: FlashElement
    {
        internal void Set(System.Drawing.Rectangle rect)
        {
            // Pixel values are scaled by 20 into twips. A 500-pixel width becomes 10000.
            rect.X *= 20;
            rect.Y *= 20;
            rect.Width *= 20;
            rect.Height *= 20;
            // All four coordinates share one field width, which is set by the widest of them. For
            // 500x500 the widest value is 10000, which needs 14 bits plus a sign bit, so the width
            // is 15.
            int fieldSize = GetNumBits(rect.X, true);
            fieldSize = Math.Max(GetNumBits(rect.Y, true), fieldSize);
            fieldSize = Math.Max(GetNumBits(rect.X + rect.Width, true), fieldSize);
            fieldSize = Math.Max(GetNumBits(rect.Y + rect.Height, true), fieldSize);
            // The width itself is stored in a 5-bit field, so it can be at most 31 bits.
            Set(FT.UBN, fieldSize, 5);
            Set(FT.SBN, rect.X, fieldSize);
            Set(FT.SBN, rect.X + rect.Width, fieldSize);
            Set(FT.SBN, rect.Y, fieldSize);
            Set(FT.SBN, rect.Y + rect.Height, fieldSize);
            // The rectangle's bit fields end on a byte boundary, so the values that follow start
            // on a whole byte.
            SetAligned();
        }
        internal void Set(System.Drawing.RectangleF rectF)
        {
            System.Drawing.Rectangle rect=new System.Drawing.Rectangle();
            rect.X = (int)(rectF.X * 20);
            rect.Y = (int)(rectF.Y * 20);
            rect.Width = (int)(rectF.Width * 20);
            rect.Height = (int)(rectF.Height * 20);
            int fieldSize = GetNumBits(rect.X, true);
            fieldSize = Math.Max(GetNumBits(rect.Y, true), fieldSize);
            fieldSize = Math.Max(GetNumBits(rect.X + rect.Width, true), fieldSize);
            fieldSize = Math.Max(GetNumBits(rect.Y + rect.Height, true), fieldSize);
            Set(FT.UBN, fieldSize, 5);
            Set(FT.SBN, rect.X, fieldSize);
            Set(FT.SBN, rect.X + rect.Width, fieldSize);
            Set(FT.SBN, rect.Y, fieldSize);
            Set(FT.SBN, rect.Y + rect.Height, fieldSize);
            SetAligned();
        }  
    }

    internal class FlashDocument : FlashElement
    {
        /// <summary>
        /// Shape id filed.
        /// </summary>
        internal int ShapeID
        {
            get { return shapeID; }
            set { shapeID = value; }
        }

        /// <summary>
        /// Flash container.
        /// </summary>
        internal Infragistics.UltraChart.Render.FlashContainer FlashContainer
        {
            get { return flashContainer; }
            set { flashContainer = value; }
        }
        /// <summary>
        /// Artificial constructor with width and height parameters.
        /// </summary>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        internal void Set(int width, int height)
        {
            Header header = new Header();
            header.Set(width, height, 0);
            Set(header);
            BackgroundColor backColor = new BackgroundColor();
            backColor.Set(System.Drawing.Color.White);
            Set(backColor);
        }

        private int shapeID=0;
        Infragistics.UltraChart.Render.FlashContainer flashContainer = null;
    }
    internal class Header: FlashElement
    {
        /// <summary>
        /// Artificial constructor with width and height parameters.
        /// </summary>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        internal void Set(int width, int height, long size)
        {
            // The header starts with three signature bytes and a version byte. The 32-bit file
            // length that follows is written as zero here and is patched once the whole document
            // size is known.
            Set(FT.UI8, 0x46);
            Set(FT.UI8, 0x57);
            Set(FT.UI8, 0x53);
            Set(FT.UI8, 0x06);
            Set(FT.UI32, size);
            Rect rect = new Rect();
            rect.Set(new System.Drawing.Rectangle(0, 0, width, height));
            Set(rect);
            // This pair of bytes and the 16-bit value after it are written as fixed values. The
            // trailing alignment keeps the tags that follow byte-aligned.
            Set(FT.UI8, 0x0);
            Set(FT.UI8, 12);
            Set(FT.UI16, 1);
            SetAligned();
        }
    }

    /// <summary>
    /// Flash record header.
    /// </summary>
    internal class RecordHeader : FlashElement
    {
        internal RecordHeader()
        {
        }

        /// <summary>
        /// Set flash record header.
        /// </summary>
        /// <param name="tag">Tag Id.</param>
        internal void SetRecordHeader(int tag)
        {
            // The body must already be set before this call, because its packed size becomes the
            // record length.
            int size = GetSize();
            FlashElement header = new FlashElement();
            System.Collections.ArrayList headerBytes = null;
            // Bodies longer than 0x3e bytes use the long form: a length code of 0x3f followed by a
            // 32-bit length. Shorter bodies store their length in the 6 low bits.
            if (size > 0x3e)
            {
                header.Set(FT.UBN,(long) tag, 10);
                header.Set(FT.UBN, 0x3f, 6);
                header.Set(FT.UI32, size);
            }
            else
            {
                header.Set(FT.UBN, tag, 10);
                header.Set(FT.UBN, size, 6);
            }
            // Tag and length are packed into 16 bits with the most significant byte first. The
            // bytes are then swapped to put the low byte first, and they are re-added as plain
            // bytes so they are not packed again.
            headerBytes = header.GetCompressed();
            byte temp = (byte)headerBytes[0];
            headerBytes[0] = headerBytes[1];
            headerBytes[1] = temp;
            header.BasicTypes.Clear();
            foreach (byte b in headerBytes)
            {
                header.Set(FT.UI8, b);
            }
            // The header is placed in front of the body already held by this element. The
            // element's own list is then replaced by header plus body.
            header.Set(this);
            BasicTypes.Clear();
            Set(header);

        }
    }
    
    internal class BackgroundColor : RecordHeader
    {
        /// <summary>
        /// Artificial constructor with color parameter.
        /// </summary>
        /// <param name="color">Color.</param>
        internal void Set(System.Drawing.Color color)
        {
            Set(FT.RGB, color);
            SetRecordHeader(9);
        }
    }
    internal class EndTag : RecordHeader
    {
        /// <summary>
        /// Artificial constructor.
        /// </summary>
        internal void Set()
        {
            SetRecordHeader(0);
        }
    }
    internal class ShowFrame : RecordHeader
    {
        /// <summary>
        /// Artificial constructor.
        /// </summary>
        internal void Set()
        {
            SetRecordHeader(1);
        }
    }
    }
}
