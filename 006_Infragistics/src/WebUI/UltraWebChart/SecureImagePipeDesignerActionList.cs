using System.ComponentModel;
using System.ComponentModel.Design;
using Infragistics.UltraChart.Shared.Styles;
using System.Windows.Forms.Design;
using Infragistics.UltraChart.Resources;
namespace Infragistics.WebUI.UltraWebChart
{
	/// <summary>
	/// SecureImagePipeDesignerActionList adds SecureImagePipe property handling to SecureImageDesigner ActionList support
	/// </summary>
	public class SecureImagePipeDesignerActionList : DesignerActionList
	{

		/// <summary>
		/// The component the smart-tag panel edits.
		/// </summary>
		private SecureImagePipe _SecureImagePipe;
		private DesignerActionService _DesignerActionService;

		private DesignerActionService DesignerActionService
		{
			get{return _DesignerActionService;}
			set{_DesignerActionService = value;}
		}

		public SecureImagePipeDesignerActionList(SecureImagePipe component) : base(component)
		{

			_SecureImagePipe = component;
			// May be null if the host offers no DesignerActionService; nothing in this class uses
			// the field.
			this.DesignerActionService = GetService(typeof(DesignerActionService)) as DesignerActionService;

		}

		/// <summary>
		/// GetSortedActionItems override to provide ActionLists support
		/// </summary>
		public override DesignerActionItemCollection GetSortedActionItems()
		{
			DesignerActionItemCollection items = new DesignerActionItemCollection();

			items.Add(new DesignerActionHeaderItem("Behavior"));

			// The first argument must match a public property on this class by name, or the
			// designer cannot bind the item.
			items.Add(new DesignerActionPropertyItem("ImageType", "ImageType", "Behavior", "Changes the ImageType on content type of the stream."));
			items.Add(new DesignerActionPropertyItem("PragmaNoCache", "PragmaNoCache", "Behavior", "Changes the HTTP Header:PragmaNoCache on the response stream."));
			return items;
		}

		#region DesignerActionPropertyItem methods

		/// <summary>
		/// Gets or sets the type of image that will be transmitted
		/// </summary>
		public SupportedImageType ImageType 
		{
			get 
			{
				return this._SecureImagePipe.ImageType;
			}
			set 
			{
				// Setting through the TypeDescriptor instead of directly lets the designer record
				// the change for undo and mark the component dirty.
				TypeDescriptor.GetProperties( _SecureImagePipe )["ImageType"].SetValue( _SecureImagePipe, value );
			}
		}

		/// <summary>
		/// Gets or sets if the chart is allowed to be cached by the client browser
		/// </summary>
		public bool PragmaNoCache
		{
			get
			{
				return this._SecureImagePipe.PragmaNoCache;
			}
			set
			{
				// Same route as ImageType, so the change is persisted into the page markup.
				TypeDescriptor.GetProperties( _SecureImagePipe )["PragmaNoCache"].SetValue( _SecureImagePipe, value );
			}
		}

		#endregion
	}
}
