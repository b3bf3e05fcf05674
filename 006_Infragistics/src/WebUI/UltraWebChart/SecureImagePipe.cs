using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using System.Web;
using System.Web.UI;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Drawing.Drawing2D;

using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Resources;

namespace Infragistics.WebUI.UltraWebChart
{
	#region class SecureImagePipe
	/// <summary>
	/// Secure Image Pipe is an HTTP request handler that will pipe the image onto response stream with security hooks.
	/// </summary>
	[	ToolboxBitmap(typeof(SecureImagePipe)), Designer( typeof( SecureImageDesigner ) ) 
	]
	public class SecureImagePipe : System.Web.UI.Control
	{
		#region Class Const Data

		/// <summary>
		/// Always mirrors supportedImageType through the ImageType setter, and drives both the
		/// response content type and the encoder.
		/// </summary>
		ImageFormat imgType = ImageFormat.Png;

		#endregion //Class Const Data

		#region Members

		private SupportedImageType supportedImageType = DefaultConstants.D_PipedImageType;
		private bool pragmaNoCache = DefaultConstants.D_PipedImageNoCache;
		/// <summary>
		/// One placeholder bitmap shared by every instance and request, drawn once.
		/// </summary>
		private static Bitmap ErrorImage = new Bitmap(100, 100);
		private static bool ImageCreated = false;
		#endregion //Members

		#region Constructor

		/// <summary>
		/// Default constructor.
		/// </summary>
		public SecureImagePipe()
		{
			// Drawing happens on first construction. ImageCreated is not locked, so two first
			// instances at once may both draw the same picture.
			CreateErrorImage();
		}
		#endregion // Constructor

		#region Private Methods

		private static void CreateErrorImage()
		{	
			if(!ImageCreated)
			{
				Graphics g = Graphics.FromImage(ErrorImage);
				Pen redPen = new Pen(Color.Red,3);

				// 100x100 white square with a red border and a red X, plus two lines of localized
				// text explaining the missing image.
				g.FillRectangle(new SolidBrush(Color.White),0, 0, 99, 99);
				g.DrawRectangle(redPen,1,1,97,97);
				g.DrawLine(redPen,0,0,100,100);
				g.DrawLine(redPen,100,0,0,100);

				// An unknown font family name makes GDI+ fall back to a default font.
				System.Drawing.Font textFont = new Font("Ariel", 14);
				Brush textBrush=new SolidBrush(Color.DarkMagenta);

				g.DrawString(SR.GetString("SR_MISSING_IMG_MSG_LINE_1"),textFont,textBrush,10, 25);
				g.DrawString(SR.GetString("SR_MISSING_IMG_MSG_LINE_2"),textFont,textBrush,10, 50);
				g.Dispose();
				ImageCreated = true;
			}

		}

		/// <summary>
		/// Streams the image kept in session onto the response, or renders a placeholder at design time.
		/// </summary>
		/// <param name="output"></param>
		protected override void Render(HtmlTextWriter output)
		{
			// At run time the whole response is replaced by the image bytes, so this control
			// should be the only output of its page.
			if (!IsDesignMode( ) )
			{
				// get the chart ID from the query string
				String chartID = Context.Request.QueryString["ChartID"];
				String secKey = Context.Request.QueryString["KxRx"];


				// Write the buffered image to the response stream now.
				Context.Response.Clear( );

				if(this.pragmaNoCache)
				{//send the pragma:no-cache header if this is set to true.
					Context.Response.AddHeader("pragma", "no-cache");
				}

				bool imageWasStreamed = false; // flag to check if the image was successfully streamed
				
				// A chart ID ending in "MS" marks an SVG chart kept as a MemoryStream; any other
				// ID is read as a Bitmap. The type of object in session has to match the suffix or
				// the cast throws.
				if (chartID != null && chartID.EndsWith("MS"))  // SVG image
				{
					Context.Response.ContentType = "image/svg+xml"; 

					MemoryStream img = (MemoryStream)Context.Session[chartID];
					// The key stored beside the image is "<ChartID>_SECU_KEY", and its text must
					// equal the KxRx query value exactly.
					String secKeyName = (String)Context.Session[chartID + "_SECU_KEY"];

					byte[] outBuffer = img != null ? img.ToArray() : null;

					// Needs both the image and the stored key to exist, and the two keys to match.
					// A null key on either side is refused.
					if ( img != null && secKeyName != null && secKeyName.Equals( secKey ) )
					{
						Context.Response.OutputStream.Write( outBuffer, 0, outBuffer.Length );
					}
					else
					{
						// On failure returns a 50x50 SVG saying "Access Denied!" in place of the
						// chart.
						img = new MemoryStream();
						XmlTextWriter wr = new XmlTextWriter(img, System.Text.Encoding.ASCII);
						wr.Formatting = Formatting.Indented;
						wr.WriteStartDocument();
						wr.WriteStartElement("svg");
						wr.WriteAttributeString("width", "50");
                        wr.WriteAttributeString("height", "50");       
						wr.WriteStartElement("text");
						wr.WriteAttributeString("x", "5");
						wr.WriteAttributeString("y", "25");
						wr.WriteString("Access Denied!");
						wr.WriteEndElement();
						wr.WriteEndElement();
						wr.WriteEndDocument();
						wr.Flush();
						wr.Close();
						outBuffer = img.ToArray();
						Context.Response.OutputStream.Write( outBuffer, 0, outBuffer.Length );
					}
				}
				else
				{
					// A null ChartID gives a null session key, which the session indexer may
					// reject.
					Bitmap img = (Bitmap)Context.Session[chartID];
					String secKeyName = (String)Context.Session[chartID + "_SECU_KEY"];

					if ( img != null &&  secKeyName != null && secKeyName.Equals( secKey ) )
					{
						StreamTheImage( img );
						
						imageWasStreamed = true;
					}

					// A missing image, missing key or wrong key all return the shared placeholder
					// instead of an error status.
					if ( !imageWasStreamed )
					{
						StreamTheImage( ErrorImage );
					}

					// A trailing CRLF follows the image bytes and Flush sends them at once; the
					// SVG branch skips both.
					Context.Response.Write( "\r\n" );
					Context.Response.Flush( );
				}


				return;
			}

			// Design-time placeholder only; imgType.ToString() gives the format name, e.g. "png".
			output.WriteLine( "<table cellspacing=5 border=1><tr><td bgcolor=yellow><b>Infragistics SecureImagePipe<sup>TM</sup></b>&nbsp;&nbsp;(image/" + imgType.ToString().ToLower() + ") </td></tr></table>" );
		}

		/// <summary>
		/// The content type is derived from the format, e.g. ImageFormat.Jpeg gives "image/jpeg".
		/// </summary>
		private void StreamTheImage( Bitmap bmp )
		{
			// Stream out as image/type based on the imagetype set.
			Context.Response.ContentType = "image/" + imgType.ToString().ToLower();
			
			Stream outStream;

			// stream through a memoryStream because of issues with direct bitmap.save to the outstream
			if (imgType == ImageFormat.Png || imgType == ImageFormat.Tiff || imgType == ImageFormat.Bmp)
			{
				outStream = new MemoryStream();
			}
			else
				outStream = Context.Response.OutputStream;

			bmp.Save( outStream,  imgType );

			if (outStream is MemoryStream)
			{
				byte[] outBuffer = ((MemoryStream)outStream).ToArray();
				Context.Response.OutputStream.Write( outBuffer, 0, outBuffer.Length );
			}
		}
		#endregion // Private Methods

		#region Properties

		/// <summary>
		/// Gets or sets the type of supported image that will be streamed onto the client. 
		/// </summary>
		/// <remarks>
		/// Values are: Jpeg, Png, Bmp, Tiff.
		/// </remarks>
		[
		LocalizedCategory("Web_SR_0"),
		NotifyParentProperty(true),LocalizedDescription("LD_1")
		]
		public SupportedImageType ImageType 
		{
			get 
			{ 
				return supportedImageType; 
			}
			set 
			{ 
				supportedImageType = value;
				// An enum value not listed leaves imgType at its previous format.
				switch (supportedImageType) 
				{
					case SupportedImageType.Jpeg:
					{
						imgType = ImageFormat.Jpeg;
						break;
					}
					case SupportedImageType.Bmp:
					{
						imgType = ImageFormat.Bmp;
						break;
					}
					case SupportedImageType.Png:
					{
						imgType = ImageFormat.Png;
						break;
					}
					case SupportedImageType.Tiff:
					{
						imgType = ImageFormat.Tiff;
						break;
					}
				}
			}
		}

		/// <summary>
		/// ShouldSerialize the value if not default.
		/// </summary>
		/// <returns>True if not default.</returns>
		protected bool ShouldSerializeImageType()
		{
			return ! ( supportedImageType == DefaultConstants.D_PipedImageType );
		}

		/// <summary>
		/// Reset the value to default.
		/// </summary>
		public void ResetSerializeImageType()
		{
			supportedImageType = DefaultConstants.D_PipedImageType;
		}

		/// <summary>
		/// Gets or sets the value indicating if the outbound image should be no-cached on the client machine. 
		/// </summary>
		/// <remarks>
		/// This sets the <b>pragma</b> HTTP header to <b>No-Cache</b>
		/// </remarks>
		[
		LocalizedCategory("Web_SR_0"),LocalizedDescription("LD_2")
		]
		public bool PragmaNoCache 
		{ 
			get 
			{ 
				return pragmaNoCache; 
			}
			set
			{ 
				pragmaNoCache = value; 
			}
		}

		/// <summary>
		/// ShouldSerialize the value if not default.
		/// </summary>
		/// <returns>True if not default.</returns>
		protected bool ShouldSerializePragmaNoCache()
		{
			return ! ( pragmaNoCache == DefaultConstants.D_PipedImageNoCache );
		}

		/// <summary>
		///	Gets or sets the identifier of the chart control
		/// </summary>
		[LocalizedCategory("Web_SR_0")]
		public override string ID
		{
			get
			{
				return base.ID;
			}
			set
			{
				base.ID = value;
			}
		}


		/// <summary>
		/// IsDesignMode then the site or component is in design mode,
		/// and false otherwise.
		/// [Supported only for ASP.NET server controls]
		/// </summary>
		/// <returns>True iff the site or component is in design mode</returns>
		private bool IsDesignMode()
		{
			return Site != null && Site.DesignMode;
		}


		#endregion // Properties
		
		#region OptOutProperties

		/// <summary>
		/// OptOut property, always returns false for this control.
		/// </summary>
		/// <value>
		/// <p class="body">Toggles whether viewstate of the parent control is enabled.  Returns False since the control maintains its own state in Session.</p>
		/// </value>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override bool EnableViewState
		{
			get
			{
				// Opting out of view state; the image and key are read from Session on each
				// request.
				return false;
			}
		}

		/// <summary>
		/// OptOut property, always returns True for this control.
		/// </summary>
		/// <value>
		/// <p class="body">Determines if the object is visible. Always returns True.</p>
		/// </value>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override bool Visible
		{
			get
			{
				return true;
			}
		}

		#endregion OptOutProperties

	}
	#endregion // SecureImagePipe
}
