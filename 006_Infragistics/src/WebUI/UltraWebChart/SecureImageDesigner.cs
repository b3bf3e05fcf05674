using System.ComponentModel.Design;
using System.ComponentModel;
using System.Web.UI.Design;
using System.Windows.Forms.Design;

namespace Infragistics.WebUI.UltraWebChart
{
	/// <summary>
	/// ControlDesigner for the SecureImagePipe class
	/// </summary>
	public class SecureImageDesigner : System.Web.UI.Design.ControlDesigner
	{

		/// <summary>
		/// ActionLists property support
		/// </summary>
		public override DesignerActionListCollection ActionLists
		{
			// Built once per designer. This designer's list comes first, followed by the base
			// designer's lists.
			get
			{

				// build the action lists once, then append those of the base
				if (_ActionLists == null )
				{
					// create new action lists collection
					_ActionLists = new DesignerActionListCollection( new DesignerActionList[] { 
						new SecureImagePipeDesignerActionList( this.Component as SecureImagePipe)
					});

					foreach ( DesignerActionList myActionList in base.ActionLists )
						_ActionLists.Add( myActionList );
				}

				return _ActionLists;
			}
		}

		private DesignerActionListCollection _ActionLists;
	}
}
