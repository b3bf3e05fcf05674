/*
 * Supplies design-time behavior for a web chart control: when the designer is attached it
 * registers tag prefixes and prepares an image folder next to the active document, then writes
 * scroll bar skin images as JPEG files and a one-pixel crosshair GIF into it. OnComponentChanged
 * watches property edits; a change of ChartImagesPath asks the user to confirm and optionally
 * create the new folder, and edits to any listed trigger property rerun the folder and image
 * setup. Design-time HTML comes from the chart itself, and a chart with no version opens the chart
 * wizard, at most once every twenty seconds. Verbs and action lists expose the wizard, a chart
 * designer dialog, layout load and save, a namespace toggle, image recreation and an about box,
 * with the dialogs loaded by assembly name through proxy objects.
 */
#region Using directives

using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;
using System.Reflection;
using System.Web;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using Infragistics.WebUI.Shared;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Resources.Editor;
using Infragistics.UltraChart.Resources;

using Microsoft.Win32;


#endregion

namespace Infragistics.WebUI.UltraWebChart
{
	#region Design-Time

	/// <summary>
	/// Design-time behavior of the UltraWebChart class
	/// </summary>
	/// <remarks>
	/// The UWC designer is used to perform design-time tasks.
	/// <br>Allow user to load the Chart Editor and load and save Chart Layout.</br>
	/// </remarks>
	public class UltraWebChartDesigner : DataBoundControlDesigner
	{
		#region Private Data



		/// <summary>
		/// Display names of properties whose change makes OnComponentChanged rerun SetupDirectories
		/// and rewrite the image files; filled in the constructor.
		/// </summary>
		private ArrayList triggerProps = new ArrayList();

		/// <summary>
		/// Layout dialog created once per designer and reused by each SaveLoadLayout call.
		/// PresentImagePath caches the images folder, and GetPresentPath rebuilds it while
		/// dirtyPath is true.
		/// </summary>
		LayoutWizard Wizard = LayoutWizard.Create();
		ChartWizardProxy ChartWiz = null;
		string PresentImagePath = null;
		bool dirtyPath = true;

		bool checkedWebConfig = false;

		/// <summary>
		/// Set by AddRegisterTagAndPrefix after a successful registration so that later renders
		/// skip it.
		/// </summary>
		bool referencesAdded = false;

		private DesignerActionListCollection _ActionLists;

		/// <summary>
		/// Created on the first read of Verbs and reused by OnEnableIntellisenseClick.
		/// </summary>
		DesignHelperProxy helper = null;

		/// <summary>
		/// Static, so every designer instance in the process shares one throttle for the automatic
		/// wizard.
		/// </summary>
		private static DateTime _LastWizard = DateTime.MinValue;

		#endregion Private Data

		#region Constructor

        public UltraWebChartDesigner()
        {
			this.triggerProps.AddRange( new string[] { "CrossHairColor",  "ChartImagesPath", "EnableScrollBar", "EnableCrossHair", "ScrollBarImage" } );
        }

		#endregion Constructor

        #region Fields
        
        static DateTime LastWizard
        {
            set
            {
                _LastWizard = value;
            }

            get
            {
                return _LastWizard;
            }

        }

        #endregion Fields

        #region GetDesignTimeHtml
        /// <summary>
        /// Returns the HTML markup to render at design in the Microsoft® Visual Studio® development environment.
        /// </summary>
        /// <returns>The HTML markup to render at design time. If no HTML is available, this method returns the value of the Control.ToString method.</returns>
        public override string GetDesignTimeHtml()
        {
            return GetDesignTimeHtml(true);
        }


		#region GetDesignTimeHtml(bool calledFromVSDesigner)
        /// <summary>
        /// Returns the HTML markup to render at design time.
        /// </summary>
        /// <param name="calledFromVSDesigner">True if called from within Microsoft® Visual Studio® Development.</param>
        /// <returns>Returns the HTML markup to render at design time.</returns>
        public string GetDesignTimeHtml(bool calledFromVSDesigner)
        {
            string chartPicture = "design time html not generated.";
            UltraChart g = (UltraChart)Component;
			if (g != null)
			{
				// A chart with a null or empty Version is treated as newly placed; setting the
				// version means this branch runs once per chart. The wizard opens only if the last
				// automatic opening was over 20 seconds ago, so a second chart placed 5 seconds
				// after the first gets no wizard.
				if(g.Version == null || g.Version.Length == 0)
				{
					g.Version = "5.3";
					if (LastWizard < DateTime.Now.AddSeconds(-20))
					{
						LastWizard = DateTime.Now;
						ShowChartWizard(true);
					}
				}
			}

			System.Web.UI.WebControls.Unit g1 = new System.Web.UI.WebControls.Unit( 400 );
			System.Web.UI.WebControls.Unit g2 = new System.Web.UI.WebControls.Unit( 300 );

            // The parameterless overload passes true, so registration is attempted on every normal
            // render; AddRegisterTagAndPrefix limits the actual work to once.
            if (calledFromVSDesigner)
            {
                AddRegisterTagAndPrefix();
            }

            chartPicture = g.GetDesignTimeHtml();

            return chartPicture;
        }
		#endregion GetDesignTimeHtml(bool calledFromVSDesigner)
        #endregion GetDesignTimeHtml


		/// <summary>
		/// Adds the registration of the control to the Visual Studio designer
		/// so that the Registeration in the source code is performed
		/// automatically when the control is dropped from Toolbox.
		/// </summary>
		private void AddRegisterTagAndPrefix()
		{
			// Only do this once. Otherwise, it will result in adding extra registrations tags
			// unnecessarily everytime the GetDesignTimeHtml is called.
			//
			if ( ! referencesAdded )
			{
				// A null reference manager returns before referencesAdded is set, so the next
				// render tries again.
				System.Web.UI.Design.WebFormsReferenceManager refManager =
					this.RootDesigner.ReferenceManager;

				// If not in Visual Studio designer then just return.
				//
				if ( refManager == null )
					return;

				// Registering these placeholder types lets the host add register directives for
				// the chart and data namespaces to the page.
				refManager.RegisterTagPrefix(typeof(_PlaceHolder));
				refManager.RegisterTagPrefix(typeof(Infragistics.UltraChart.Data._PlaceHolder));
			
				referencesAdded = true;
			}
		}

		#region Initialize
        /// <summary>
        /// This method is used to initialize designer support for Design-Time support.
        /// </summary>        
        public override void Initialize(IComponent component)
        {
            // Runs first so that Component, which SetupDirectories casts to the chart, refers to
            // the component being attached.
            base.Initialize(component);

            WebFormsReferenceManager d = RootDesigner.ReferenceManager;
            d.RegisterTagPrefix(typeof(Annotation));
            d.RegisterTagPrefix(typeof(Infragistics.UltraChart.Data.GanttSeries));

            // Prepares the image folder and files as soon as the designer is attached, before any
            // property edit.
            SetupDirectories(component);
        }
		#endregion Initialize

		private void SetupDirectories(IComponent component)
		{
			// The folder must exist before any image is written into it.
			CreateImagesPath();

			IChartComponent chartComp = (IChartComponent)component;
            
			// Both values are read through IChartComponent and cast straight to bool.
			bool sbenable = (bool)chartComp.GetProperty("EnableScrollBar");
			bool chenable = (bool)chartComp.GetProperty("EnableCrossHair");

			// create the default appearance style set
			new Infragistics.UltraChart.Core.Primitives.ScrollBar(false);
			// The ScrollBar constructed on the line above is not kept; only the static skin is
			// read here, and a null skin skips the scroll bar images.
			ASkin sbskin = Infragistics.UltraChart.Core.Primitives.ScrollBar.sbskin;
			UltraChart uc = (UltraChart)Component;

			if (sbskin != null && sbenable)
			{
				CreateSBImageFiles(sbskin, uc.ID);
			}
			// With the crosshair enabled, a one-pixel GIF in CrossHairColor is written; otherwise
			// Remove1x1Image runs.
			if (chenable)
			{
				Create1x1Image();
			}
			else
			{
				Remove1x1Image();
			}
		}

		#region GetEncoderInfo

		/// <summary>
		/// Linear search over the installed encoders with an exact MIME type match; returns null
		/// when none matches.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for (j = 0; j < encoders.Length; ++j)
			{
				if (encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}

		#endregion GetEncoderInfo

		private void CreateSBImageFiles(ASkin skin, string chartID)
		{
			string imgpath = GetPresentPath();

			ImageCodecInfo jpgEncoder = null;

			// Two settings go to the JPEG encoder: quality 90 on its 0 to 100 scale, and
			// compression 0.
			EncoderParameters myEncoderParameters = new EncoderParameters();
			myEncoderParameters.Param = new EncoderParameter[2];
			myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, ((long)90));
			myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, ((long)0));


			jpgEncoder = GetEncoderInfo("image/jpeg");
            
			// Any exception, including a failed save, is swallowed here, so the designer carries
			// on with whatever files were written before the failure.
			try
			{
                
			
				// Keys and Elements are matched by position. Each non-null key writes the same
				// image twice, for example chart ID Chart1 and key K give Chart1_SB1_K.jpg and
				// Chart1_SB2_K.jpg.
				String[] keys = skin.Keys;
				int cnt;
				if (keys != null && keys.Length > 0)
				{
					for (cnt = 0; cnt < keys.Length; cnt++)
					{
						if (keys[cnt]!=null)
						{
							skin.Elements[cnt].Image.Save(imgpath + "\\" + chartID + "_SB1_" + keys[cnt] + ".jpg", jpgEncoder, myEncoderParameters);
							skin.Elements[cnt].Image.Save(imgpath + "\\" + chartID + "_SB2_" + keys[cnt] + ".jpg", jpgEncoder, myEncoderParameters);
						}
					}
				}
			}
			catch (System.Exception)
			{
			}

		}

		/// <summary>
		/// Fills a 1x1 bitmap with CrossHairColor and saves it as 1x1.GIF in the images folder,
		/// replacing any earlier file of that name.
		/// </summary>
		private void Create1x1Image()
		{
			string imgpath = GetPresentPath();

			UltraChart uc = (UltraChart)Component;

			Bitmap bitmp = new Bitmap(1, 1);

			bitmp.SetPixel(0, 0, uc.CrossHairColor);
			bitmp.Save(imgpath + "\\1x1.GIF", ImageFormat.Gif);
			bitmp.Dispose();
		}
        
		private void Remove1x1Image()
		{
			string imgpath = GetPresentPath();

			if (Directory.Exists(imgpath))
			{
				File.Exists(imgpath + "\\1x1.GIF");
			}
		}

		/// <summary>
		/// Creates the folder returned by GetPresentPath, including any missing parent folders; an
		/// existing folder is left alone.
		/// </summary>
		private void CreateImagesPath()
		{
			string imgpath = GetPresentPath();
			if(!Directory.Exists(imgpath))
			{
				Directory.CreateDirectory(imgpath);
			}

		}

		#region OnComponentChanged

		/// <summary>
		/// Null arguments or a change with no member return early, and in that case the base
		/// handler is not called.
		/// </summary>
		public override void OnComponentChanged(object sender, ComponentChangedEventArgs ce)
		{
			if (ce == null)
				return;

			if (ce.Member == null)
				return;

			UltraChart uc = (UltraChart)Component;

			// Reacts only when the new value is non-null and its string differs from the old
			// value.
			if (ce.Member.DisplayName.Equals("ChartImagesPath") && 
				ce.NewValue!=null && 
			    !ce.NewValue.ToString().Equals(ce.OldValue))
			{
				// Marks the cached path stale so the next GetPresentPath rebuilds it from the new
				// value.
				dirtyPath  = true;
				string s = getActiveDocumentPath(uc);
				string message = SR.GetString("SR_2038");
				// The localized message carries {$old} and {$new} placeholders, which are replaced
				// with the old and new folder names.
				message = message.Replace("{$old}", ce.OldValue.ToString());
				message = message.Replace("{$new}", ce.NewValue.ToString());
				DialogResult result = MessageBox.Show(message, SR.GetString("SR_2039"), MessageBoxButtons.YesNo);

				// The new folder is relative to the active document folder, so a document folder
				// C:\Site and the value Img give C:\Site\Img.
				s = s + "\\" + ce.NewValue.ToString();
				switch (result)
				{
					case DialogResult.Yes:
						if (!Directory.Exists(s))
						{
							DialogResult createResult;
						createResult = MessageBox.Show( 
							SR.GetString("SR_2040"),
							SR.GetString("SR_2039"),
							MessageBoxButtons.YesNo);
						// Second prompt: Yes creates the folder, No puts the old value back into
						// ChartImagesPath.
						switch(createResult)
						{
							case DialogResult.Yes:
							{
								CreateImagesPath();
							}
								break;
							case DialogResult.No:
							{
								uc.ChartImagesPath = ce.OldValue.ToString();
							}
								break;
						}
					}
						break;
					// Declining the first prompt restores the previous path.
					case DialogResult.No:
						uc.ChartImagesPath = ce.OldValue.ToString();
						break;
				}
			}

			if (ce.Member.DisplayName.Equals("ID"))
			{
				// create the default appearance style set
				new Infragistics.UltraChart.Core.Primitives.ScrollBar(false);
				ASkin sbskin = Infragistics.UltraChart.Core.Primitives.ScrollBar.sbskin;
			}

			// ChartImagesPath is itself a trigger, so setup runs after the prompts with whatever
			// value they left, and the rebuilt path follows it.
			if (triggerProps.Contains(ce.Member.DisplayName))
			{
				SetupDirectories(uc);
			}

			// The base handler runs last, after the prompts and file writes.
			base.OnComponentChanged(sender, ce);
		}

		#endregion OnComponentChanged

		#region GetPresentPath

		/// <summary>
		/// Joins the active document folder and ChartImagesPath with a backslash. The cached value
		/// is reused only when dirtyPath is false and a path has been computed.
		/// </summary>
		private string GetPresentPath()
		{
			if (dirtyPath || PresentImagePath == null)
			{
				UltraChart uc = (UltraChart)Component;
				string s = getActiveDocumentPath(uc);

				s = s + "\\" + uc.ChartImagesPath;

				PresentImagePath = s;
			}

			return PresentImagePath;
		}

		#endregion GetPresentPath
		#region getActiveDocumentPath
		/// <summary>
		/// Looks up a COM type by a fixed CLSID and asks this designer, then the chart's site, for
		/// a service of that type. It then reads ActiveDocument and its Path through late-bound
		/// reflection.
		/// </summary>
		private string getActiveDocumentPath(object obj)
		{
            
			Guid cmdGuid = new Guid ("04a72314-32e9-48e2-9b87-a63603454f3e");
            
			Type t = Type.GetTypeFromCLSID(cmdGuid, false);
			object s =null;
			if (t!=null)
			{
				object ds = GetService(t);
				if (ds == null && obj is UltraChart)
				{
					UltraChart ucs = (UltraChart) obj;
					ds = ucs.Site.GetService(t);
				}

				if (ds != null)
				{
					object d = t.InvokeMember("ActiveDocument", 
						BindingFlags.Public | 
						BindingFlags.GetProperty | 
						BindingFlags.Instance, 
						null, 
						ds,
						new object[]{});

					if (d != null)
					{
						s = d.GetType().InvokeMember("Path", 
							BindingFlags.Public | 
							BindingFlags.GetProperty | 
							BindingFlags.Instance, 
							null, 
							d, 
							new object[]{});
					}
				}
			}

			// A missing type, service or document, a non-string result or an empty path all fall
			// back to the process's current directory.
			if (s is String && ((string)s).Length>0)
				return (string) s;
			return Directory.GetCurrentDirectory();
		}
		#endregion getActiveDocumentPath

		/// <summary>
		/// Removes from the property grid each property whose name matches the string form of an
		/// entry in the chart's component info list. Names not in the grid are ignored, and the
		/// base filter runs afterwards.
		/// </summary>
		protected override void PostFilterProperties(IDictionary properties)
		{
			ArrayList ar = (ArrayList)((IChartComponent) Component).GetComponentInfo();

			if (ar != null)
			{
				foreach (object s in ar)
				{
					if (properties.Contains(s.ToString()))
						properties.Remove(s.ToString());
				}
			}

			base.PostFilterProperties(properties);
		}

		/// <summary>
		/// Starts the ChartLayout Dialog for loading
		/// and saving chart layouts.
		/// </summary>
		/// <param name="o">Invoking object</param>
		/// <param name="e">Event arguments.</param>
		public void SaveLoadLayout(object o, System.EventArgs e)
		{
			// The same dialog instance is pointed at this chart before each modal showing.
			if (Wizard!=null)
			{
				Wizard.Component = this.Component;
				Wizard.ShowDialog();
			}
		}

		// The name is somewhat misleading, but this quick design
		// is now part of the tray. It is really the "Designer"
		// and the chart wizard is now the "quick design"
		public void QuickDesign(object o, System.EventArgs e)
		{
			// The dialog is built from a separate design assembly named in the string below. The
			// types array must match the constructor it calls: the chart, this designer and a
			// localized title.
			ChartDesignerDialogProxy chartDesignerDialog = null;
			try
			{
				string aname = "Pelvalio.WebUI.UltraChart.v5.3.Design, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";
                Type[] types = new Type[] { typeof(UltraChart), typeof(System.Web.UI.Design.ControlDesigner), typeof(string) };
				object[] args = new object[] { Component as UltraChart, this, SR.GetString("KW_Chart") };

                chartDesignerDialog = new ChartDesignerDialogProxy(aname, types, args);
				if (chartDesignerDialog != null && !chartDesignerDialog.Error)
				{
					// Shown through IUIService when the host offers it, so the host owns the
					// dialog; otherwise it is shown directly. It is disposed in the finally block
					// only when it loaded without error.
					IUIService uiService = GetService(typeof(System.Windows.Forms.Design.IUIService)) as IUIService;
					if (uiService != null)
						uiService.ShowDialog((System.Windows.Forms.Form)chartDesignerDialog.Instance);
					else
						chartDesignerDialog.ShowDialog();
				}
				else
					MessageBox.Show(string.Format(SR.GetString("Message_5959"), chartDesignerDialog.Message));
			}
			finally
			{
				if (chartDesignerDialog != null && !chartDesignerDialog.Error)
					chartDesignerDialog.Dispose();
				chartDesignerDialog = null;
			}
		}
		/// <summary>
		/// Both branches build the proxy the same way and pass outOfBox on. Only the verb path,
		/// with false, reports a load failure in a message box, while the automatic opening from
		/// GetDesignTimeHtml stays silent.
		/// </summary>
		internal void ShowChartWizard(bool outOfBox )
		{
			if (outOfBox)
			{
                ChartWiz = new ChartWizardProxy("Pelvalio.WebUI.UltraChart.v5.3.Design, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb");

				if (ChartWiz != null && !ChartWiz.Error)
					ChartWiz.ShowDialog(Component as IChartComponent, outOfBox);
			}
			else
			{ 
				// because we are coming out of a chart, we need to use the design
				// time service to get at the props and stuff in the chart.
				ChartWiz = new ChartWizardProxy("Pelvalio.WebUI.UltraChart.v5.3.Design, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb");

				if (ChartWiz != null && !ChartWiz.Error)
					ChartWiz.ShowDialog(Component as IChartComponent, outOfBox);
				else
					MessageBox.Show(string.Format(SR.GetString("Message_4949"), ChartWiz.Message));
			}
		}

		/// <summary>
		/// invokes the chart wizard.
		/// </summary>
		/// <param name="o"></param>
		/// <param name="e"></param>
		public void VerbChartWiz(object o, System.EventArgs e)
		{
			this.ShowChartWizard( false );
		}

		/// <summary>
		/// Collection of Designer Verbs for the control
		/// </summary>
		public override DesignerVerbCollection Verbs
		{
			get
			{
				// A new collection is built on each read: base verbs first, then wizard, designer,
				// namespace toggle, image recreation and about, in that order.
				DesignerVerbCollection col = new DesignerVerbCollection();

				col.AddRange( base.Verbs );

				col.Add(new 
					DesignerVerb(
					SR.GetString("Verb_ChartWizard"), 
					new System.EventHandler( VerbChartWiz )));

				col.Add(new 
					DesignerVerb(
					SR.GetString("Verb_QuickDesign"), 
					new System.EventHandler( QuickDesign )));
				// The helper is created on the first read and kept for later reads. The reference
				// manager passed to it may be null when the host lacks that service.
				if (helper == null)
				{
					IWebFormReferenceManager refManager = GetService(typeof(IWebFormReferenceManager)) as IWebFormReferenceManager;
                    helper = new DesignHelperProxy("Pelvalio.WebUI.Design.v5.3, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", "Infragistics.WebUI.Design.DesignerHelper", "GetIntegrationHelper",
						new Type[] { typeof(System.Web.UI.Design.ControlDesigner), typeof(IWebFormReferenceManager) },
						new object[] { this, refManager });

				}

				DesignerVerb ec = new DesignerVerb(SR.GetString("Verb_Intellisense"),
					new System.EventHandler( this.OnEnableIntellisenseClick ));

				// The check mark shows whether the namespace attribute is present on the page; it
				// is false when the helper failed to load.
				ec.Checked = helper != null && !helper.Error && helper.IsXMLNSAttributePresent;
				
				col.Add(ec);
                col.Add(new
                  DesignerVerb(
                  SR.GetString("Verb_ImageCreate"),
                  new System.EventHandler(ReCreateImages)));
				col.Add(new DesignerVerb(
					SR.GetString("SR_ABOUT"),
					new System.EventHandler(ShowAboutBox)));

				return col;
			}
		}

		/// <summary>
		/// Does nothing for components without the licensed-component interface. Otherwise the
		/// dialog is modal and is disposed once it closes.
		/// </summary>
		private void ShowAboutBox(object sender, System.EventArgs e)
		{
			IUltraLicensedComponent iulc = this.Component as IUltraLicensedComponent;
			if (iulc == null)
				return;

			AboutDialog d = new AboutDialog(iulc);
			d.ShowDialog();
			d.Dispose();
		}


		/// <summary>
		/// Flips the verb's check mark first, then adds or removes the namespace tag to match the
		/// new state.
		/// </summary>
		public void OnEnableIntellisenseClick(object sender, System.EventArgs e)
		{
			if (helper != null && !helper.Error)
			{
				DesignerVerb eValue;
				 
				if ((eValue = sender as DesignerVerb) != null
					&& helper != null && !helper.Error)
				{
					eValue.Checked =! eValue.Checked;

					if (eValue.Checked)
						helper.AddXMLNSTag();
					else
						helper.RemoveXMLNSTag();
				}
			}
			else
				MessageBox.Show(string.Format(SR.GetString("Message_6060"), helper.Message));
		}

        /// <summary>
        /// Builds the folder path the same way as GetPresentPath but with a forward slash. If the
        /// folder is missing the user may create it or abort, and then SetupDirectories rewrites
        /// the images.
        /// </summary>
        public void ReCreateImages(object o, System.EventArgs e)
        {
            UltraChart uc = (UltraChart)Component;
            string s = getActiveDocumentPath(uc);
            s = s + "/" + uc.ChartImagesPath;
            if (!Directory.Exists(s))
            {
                DialogResult result = MessageBox.Show(SR.GetString("SR_2040"), SR.GetString("SR_2039"), MessageBoxButtons.YesNo);
                switch (result)
                {
                    case DialogResult.Yes:
                        CreateImagesPath();
                        break;
                    case DialogResult.No:
                        return;
                }
            }
            SetupDirectories(uc);
        }

		/// <summary>
		/// Returns the <see cref="System.ComponentModel.Design.DesignerActionListCollection"/> for the ultra web chart.
		/// </summary>
		public override DesignerActionListCollection ActionLists
		{
			get
			{
				// Built once and cached: the chart's own action list comes first, followed by
				// every list from the base designer.
				if ( _ActionLists == null )
				{
					_ActionLists = new DesignerActionListCollection(
						new DesignerActionList [] { 
                            new UltraChartDesignerActionList( this.Component)
						} 
						);
                    
					foreach( DesignerActionList a in base.ActionLists )
						_ActionLists.Add( a );
				}

				return _ActionLists;
			}
		}

		/// <summary>
		/// Gets whether the data source picker action list is used.
		/// </summary>
		protected override bool UseDataSourcePickerActionList
		{
			get
			{
				// Returns false since the DataSource and the DataMember properties are already
				// available in the UltraWebChart designer action list.
				//
				return false;
			}
		}

	}



	#endregion Design Time
}
