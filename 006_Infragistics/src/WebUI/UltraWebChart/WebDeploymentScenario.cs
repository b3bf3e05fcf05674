#region Using directives

using System;
using System.Web;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Data.Series;
using Infragistics.UltraChart.Core;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.Layers;
using Infragistics.UltraChart.Shared;
using System.ComponentModel;
using Infragistics.UltraChart.Render;

#endregion // Using directives

namespace Infragistics.WebUI.UltraWebChart
{
	/// <summary>
	/// WebDeploymentScenario class represents a custom type description that allows the IDE to very specifically handle custom serialization.
	/// </summary>
	public class WebDeploymentScenario : ChartAppearance
	{

		/// <summary>
		/// WebDeploymentScenario constructor.
		/// </summary>
		public WebDeploymentScenario() : base() {}

		/// <summary>
		/// WebDeploymentScenario constructor.
		/// </summary>
		public WebDeploymentScenario(IChartComponent component) : base(component) {}

		// variables not exposed to the IDE
		private string filePath					= DeffilePath;
		/// <summary>
		/// Holds the sequence template; UpdateCircularFilenames reads it and never writes it back.
		/// </summary>
		private string imageURL					= DefimageURL;
		/// <summary>
		/// Stays empty until UpdateCircularFilenames runs, so read the resolved values only after
		/// that call.
		/// </summary>
		private string imageURLResolved1		= "";
		private string imageURLResolved2		= "";
		private string filePathResolved1		= "";
		private string filePathResolved2		= "";
		/// <summary>
		/// Png here must match ShouldSerializeImageType and ResetImageType, or the designer will
		/// persist or reset to a different default.
		/// </summary>
		private System.Drawing.Imaging.ImageFormat imageFormat = System.Drawing.Imaging.ImageFormat.Png;
		
		// variables exposed to the IDE with default values and getter/setters
		private ImageDeploymentScenario scenario= ImageDeploymentScenario.FileSystem;
		private RenderingType renderingType     = RenderingType.Image;
		
		// default values for the variables
		private static string		DeffilePath			= "ChartImages";
        /// <summary>
        /// Must stay equal to the value ResetImageURL restores and ShouldSerializeImageURL compares
        /// against, or an unchanged URL would be serialized.
        /// </summary>
        private static string		DefimageURL			= "ChartImages/Chart_#SEQNUM(100).jpg";

		#region getters/setters for variables exposed to the WebDeploymentScenario

		/// <summary>
		/// Returns the string assigned to imageURLResolved1.
		/// </summary>
		[LocalizedDescription("Web_SR_53")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string					ImageURLResolved1{get{return imageURLResolved1;}}

		/// <summary>
		/// Returns the string assigned to imageURLResolved2.
		/// </summary>
		[LocalizedDescription("Web_SR_53")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string					ImageURLResolved2{get{return imageURLResolved2;}}

		/// <summary>
		/// Returns/assigns the string to imageURL.
		/// </summary>
		[LocalizedDescription("Web_SR_54")]
		[NotifyParentProperty(true)]
		public string					ImageURL 
		{
			get { return imageURL; }
			set { imageURL = value; }
		}
		

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		protected bool ShouldSerializeImageURL()
		{
			// A null URL is never serialized, even though UpdateCircularFilenames would fail on
			// it.
			return imageURL != null && imageURL.Equals(DefimageURL) == false;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void ResetImageURL()
		{
			ImageURL = WebDeploymentScenario.DefimageURL;
		}
		

		/// <summary>
		/// Returns/assigns the string to filePath.
		/// </summary>
		[LocalizedDescription("Web_SR_55")]
		[NotifyParentProperty(true)]
		public string					FilePath 
		{
			get { return filePath; }
			set { filePath = value; }
		}
		

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		protected bool ShouldSerializeFilePath()
		{
			return filePath != null && filePath.Equals(DeffilePath) == false;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void ResetFilePath()
		{
			FilePath = WebDeploymentScenario.DeffilePath;
		}
		

		/// <summary>
		/// Returns the string assigned to filePathResolved1.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string					FilePathResolved1{get{return filePathResolved1;}}

		/// <summary>
		/// Returns the string assigned to filePathResolved2.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string					FilePathResolved2{get{return filePathResolved2;}}

		/// <summary>
		/// Returns/assigns the ImageDeploymentScenario to scenario.
		/// </summary>
		[NotifyParentProperty(true)]
		[LocalizedDescription("Web_SR_56")]
		public ImageDeploymentScenario	Scenario 
		{
			get { return scenario; }
			set { scenario = value; }
		}
		

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		protected bool ShouldSerializeScenario()
		{
			// FileSystem is the default; changing it here also requires changing ResetScenario and
			// the field initializer.
			return Scenario != ImageDeploymentScenario.FileSystem;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void ResetScenario()
		{
			Scenario = ImageDeploymentScenario.FileSystem;
		}
		

		/// <summary>
		/// Returns/assigns the System.Drawing.Imaging.ImageFormat to imageFormat.
		/// </summary>
		[LocalizedDescription("Web_SR_57")]
		[NotifyParentProperty(true)]
		public System.Drawing.Imaging.ImageFormat ImageType
		{
			get { return imageFormat; }
			set { imageFormat = value; }
		}

		/// <summary>
		/// Gets or sets the rendering type. Rendering type can be: Image, SVG (Scalable Vector Graphics) or Flash (Macromedia SWF format).
		/// </summary>
		[Description("Gets or sets the rendering type. Rendering type can be: Image, SVG (Scalable Vector Graphics) or Flash (Macromedia SWF format).")]
		[NotifyParentProperty(true)]
		[DefaultValue(typeof(RenderingType), "Image")]
		public RenderingType	RenderingType
		{
			get { return this.renderingType; }
			set { this.renderingType = value; }
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		protected bool ShouldSerializeImageType()
		{
			// ImageFormat is compared by reference here; Png is the default.
			return ImageType != System.Drawing.Imaging.ImageFormat.Png;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void ResetImageType()
		{
			ImageType = System.Drawing.Imaging.ImageFormat.Png;
		}
		
		#endregion //getters/setters for variables exposed to the WebDeploymentScenario

		#region ShouldSerialize/Reset methods

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public bool ShouldSerialize()
		{
			// True if any one property differs from its default. RenderingType is not part of this
			// check or of Reset.
			return ShouldSerializeFilePath() ||
				ShouldSerializeImageType() ||
				ShouldSerializeImageURL() || 
				ShouldSerializeScenario();
		}

		/// <summary>
		/// Resets all properties for this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void Reset()
		{
			ResetFilePath();
			ResetImageType();
			ResetImageURL();
			ResetScenario();
		}

		#endregion // ShouldSerialize/Reset methods

		/// <summary>
		/// Returns a string description of this component.
		/// </summary>
		/// <returns>Returns a string description of this component.</returns>
		public override string ToString()
		{
			// The designer shows only the scenario name for the whole object.
			return scenario.ToString();
		}

		/// <summary>
		/// Extends basic circular filename resolution by resolving '#SEQNUM(n)' and also
		/// naming a Base_ image for comparision in cases where one needs to merge two images.
		/// </summary>
		/// <param name="mappedPath">The path for the current document.</param>
		public void UpdateCircularFilenames( string mappedPath )
		{
			// -1 means no matching file has been found yet; the increment below turns it into 0,
			// so an empty folder starts the sequence at 0.
			long latestInDirectory = -1;
			// The wrap-around limit, taken from n in '#SEQNUM(n)'. SEQNUM(0) would make the modulo
			// below throw DivideByZeroException.
			long	count = 1;
			// Works on a copy so the configured ImageURL is never changed. A null ImageURL throws
			// here.
			String template = (String) imageURL.Clone();
			String prefix = "";
			String[] prefixSplit = template.Split('/');
			// Splits off everything before the last '/' so that only the file name is matched
			// against the directory. For example, "ChartImages/Chart_#SEQNUM(100).jpg" gives the
			// prefix "ChartImages/" and the template "Chart_#SEQNUM(100).jpg".
			if ( prefixSplit.Length > 1 )
			{
				// reconstruct the prefix of the filename (if path was specified)
				for ( int i = prefixSplit.Length - 2 ; i > -1 ; i-- )
					prefix = prefixSplit[i] + "/" + prefix;
				template = prefixSplit[prefixSplit.Length-1] ;
			}

			// Three forms are built from the same name: template becomes a file-system wildcard,
			// search becomes a regex that captures the number, and matcher becomes the output name
			// with a placeholder.
			String search	= ( String) template.Clone();
			String matcher	= (String) template.Clone();
			// Accepts whitespace around the parentheses and the digits, for example "#SEQNUM( 100
			// )".
			String sequencePattern = "#SEQNUM\\s*\\(\\s*(\\d+)\\s*\\)";
			DateTime latestWriteTime = DateTime.MinValue;
			// Without a SEQNUM token the name is used unchanged, and the same file is overwritten
			// on every call.
			if ( System.Text.RegularExpressions.Regex.Match( template, sequencePattern ).Success )
			{
				MatchCollection sequenceNumbers = System.Text.RegularExpressions.Regex.Matches( template, sequencePattern );
				// Only the first token's n is used. Very long digit strings throw
				// OverflowException from Int64.Parse.
				count = Int64.Parse( sequenceNumbers[0].Groups[1].Value );
				// For example, "Chart_#SEQNUM(100).jpg" becomes the wildcard "Chart_*.jpg*" once
				// the trailing '*' is added.
				template = System.Text.RegularExpressions.Regex.Replace( 
					template, 
					sequencePattern,
					"*" );
				// pad it at the end to avoid incorrectly matching similiar extensions
				template += "*";
				//  create a search string by changing '#SEQNUM(nnnn)' to '/s*([0-9]+)/s*'
				search		= Regex.Replace( search,
					sequencePattern,
					"\\s*(\\d+)\\s*");
				// For example, "Chart_KXRX.jpg". The placeholder keeps the number out of the name
				// until the modulo step has run.
				matcher		= Regex.Replace( matcher,
					sequencePattern,
					"KXRX");	// temporary pattern which will be replaced later to avoid
								// convolution with the filename itself
				if ( renderingType == Infragistics.UltraChart.Shared.Styles.RenderingType.Svg )
				{
					// The extension is rewritten on all three forms together so the wildcard, the
					// regex and the output name stay consistent.
					template	= SvgContainer.SetSvgExtension(template);
					matcher		= SvgContainer.SetSvgExtension(matcher);
					search		= SvgContainer.SetSvgExtension(search);
				}
				if ( renderingType == Infragistics.UltraChart.Shared.Styles.RenderingType.Flash )
				{
					template	= FlashContainer.SetSwfExtension(template);
					matcher		= FlashContainer.SetSwfExtension(matcher);
					search		= FlashContainer.SetSwfExtension(search);
				}
				// Lists candidate files in mappedPath only; subfolders are not searched.
				String[]	all			= Directory.GetFiles(mappedPath,template);
				foreach( String i in all )
				{
					System.Console.WriteLine( i );
					// The regex runs against the full returned path. Files that match the wildcard
					// but have no number are skipped below.
					MatchCollection foundSequenceNumbers = System.Text.RegularExpressions.Regex.Matches( i, search );					

					if ( foundSequenceNumbers.Count == 0 || !foundSequenceNumbers[0].Success )
						continue;

					long foundSequenceNumber = Int64.Parse(foundSequenceNumbers[0].Groups[1].Value);
					DateTime time = System.IO.File.GetLastWriteTime(i);
					// The newest file by write time wins, not the highest number. On equal times
					// the first file listed is kept because the comparison is strict.
					if ( time.CompareTo(latestWriteTime) > 0 )
					{
						latestWriteTime = time;
						latestInDirectory = foundSequenceNumber;
					}
				}
				// For example, if the newest file is Chart_99.jpg with n = 100, then (99 + 1) %
				// 100 = 0, so the next name is Chart_0.jpg. This wrap keeps at most n files on
				// disk.
				latestInDirectory ++;  // increment the # of files on the HD
				latestInDirectory %= count;	// insure within bounds
				// replace the temporary pattern with the actual latest sequence number
				matcher = matcher.Replace( "KXRX", latestInDirectory.ToString() );
			}

			// The URL keeps the original folder prefix, while the disk path joins mappedPath with
			// the file name only.
			imageURLResolved1 = prefix + matcher;
			filePathResolved1 = mappedPath + "\\" + matcher;

			// second one to be used when we need base images for comparisions
			imageURLResolved2 = prefix + "Base_" + matcher;
			filePathResolved2 = mappedPath + "\\Base_" + matcher;
		}

	}
}
