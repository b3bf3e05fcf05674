/*
 * Lets a user choose and order the property keys a view shows, then stores that choice for the
 * view. Page_Load sets iView from the request. On first load it fills the link and the template
 * list; on postback it saves the posted selection. It then always rebuilds both list boxes through
 * GetSelectedProperties, which prefers a loaded template over the stored selection. A per-user
 * save is accepted only while the cookie written on first load still matches the session value.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Data;
using System.Data.OleDb;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class PViews : PageBase4
	{
		private const string PVIEW_COOKIE = "PViewCookie";

		protected HtmlForm	pgform;

		protected Literal		lnkPrinter;
		protected Literal 		literalEdit;
		protected HtmlSelect 	selTemplate;
		protected Button		btnLoadTemplate;
		protected Label 		lblAllProperties;
		protected HtmlSelect	AllPro;

		protected HtmlInputButton	btnAdd;	
		protected HtmlInputButton	btnRemove;

		protected Label 		lblSelectedProperties;
		protected HtmlSelect	SelPro;

		protected HtmlInputButton	btnUp;	
		protected HtmlInputButton	btnDown;
		protected HtmlInputButton	btnSave;

		private int iView;

		private List<int> lLocal;

		protected void Page_Load(Object sender, System.EventArgs e)
		{
			this.ShowPageHeader(4624);

			btnSave.Value = SN(809);
			btnAdd.Value = SN(824);
			btnRemove.Value = SN(812);
			btnUp.Value = this.s("Up");
			btnDown.Value = this.s("Down");

			string sView = q("View");
			if(!string.IsNullOrEmpty(sView))
			{
				Int32.TryParse(sView, out iView);
			}

			// SaveKeys must run before ShowProperties so that a user list just saved into lLocal
			// is what the boxes show in this same response.
			if(!IsPostBack)
			{
				ShowLink();
				PopulateDefaults();
			}
			else
			{
				SaveKeys();
			}
			ShowProperties();
		}

		private bool ReadTestCookie()
		{
			if(Request.Cookies != null && Request.Cookies[PVIEW_COOKIE] != null)
			{
				string sCookie = Request.Cookies[PVIEW_COOKIE].Value;
				string sTest = (string)Session["CookieTest"];
				if(sCookie == sTest)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// The same UTC time string goes into a 40-minute cookie and into the session.
		/// ReadTestCookie later requires them to be equal, so an expired or missing cookie or a
		/// lost session fails the check.
		/// </summary>
		private void SaveTestCookie()
		{
			DateTime now = DateTime.UtcNow;
			Response.Cookies[PVIEW_COOKIE].Value = now.ToString();
			Response.Cookies[PVIEW_COOKIE].Expires = now.AddMinutes(40);
			Session["CookieTest"] = now.ToString();
		}

		

		private void ShowLink()
		{
			string sLink = string.Empty, sEdit = string.Empty, sTitle = string.Empty, sRefer = string.Empty;
			// 756 and 3384 get fixed links. Any other value, including 0 when View was absent or
			// unparsable, also arms the cookie test that SaveProperties later requires.
			switch(iView)
			{

				case 756:
					this.GetString(4628, ref sEdit, ref sTitle);
					sLink = "<a href='EmailConfig.aspx'>"+StringName(855)+"</a>";
					break;

				case 3384:
					this.GetString(iView, ref sEdit, ref sTitle);
					sLink = "<a href='intro.aspx?menu=reports'>"+StringName(104)+"</a>";
					break;

				default:
					SaveTestCookie();
					this.GetString(4627, ref sEdit, ref sTitle);
					sLink = "<a href='printers.aspx'>"+StringName(2956)+"</a>";
					break;
			}

			lnkPrinter.Text = StringName(4639)+": "+sLink;
			literalEdit.Text = StringName(713)+": <b>"+sEdit+"</b>: "+sTitle;
		}

		private List<int> GetSelectedProperties()
		{
			List<int> lSelectedProperties = null;
			// A template overrides the stored selection only when its value parses to an integer
			// whose data dictionary entry has subkeys. The blank first option fails the parse and
			// falls through to the switch.
			if(true == bq("btnLoadTemplate"))
			{
				string s = q("selTemplate");
				int i;
				if(Int32.TryParse(s, out i))
				{
					var ki = this.DataDict.GetKey(i);
					if(ki != null && ki.alSubkeys != null)
					{
						lSelectedProperties = new List<int>();
						foreach(KeyElement k in ki.alSubkeys)//For each possible property
						{
							if(k.iType == 3 || k.iType == 7)
							{
								lSelectedProperties.Add(k.iKey);
							}
						}
						return lSelectedProperties;
					}
				}
			}
			switch(iView)
			{
				case 756:
					lSelectedProperties = PsvConfig.EmailProperties;
					break;

				case 3384:
					lSelectedProperties = PsvConfig.ReportProperties;
					break;

				default:
					if(lLocal != null)
					{
						lSelectedProperties = lLocal;
					}
					else
					{
						int iKey;
						int.TryParse(this.iU_ID , out iKey);
						lSelectedProperties = PsvConfig.GetUserProfileProperties(iKey);
					}
					break;
			}
			return lSelectedProperties;
		}

		private void ShowProperties()
		{
			var lSelectedProperties = GetSelectedProperties();
			ShowSelectedProperties(lSelectedProperties);							 
		}
		private void ShowSelectedProperties(List<int> lSelectedProperties)
		{
			AllPro.Items.Clear();
			SelPro.Items.Clear();

			var PrinterAttr = this.DataDict.GetKey(756);
			var PrintJobAttr = this.DataDict.GetKey(3251);
			var d = new Dictionary<int, string>();

			// AllPro gets each candidate not already selected: printer subkeys of type 3 or 7, the
			// fixed keys 1878 and 474, print-job subkeys marked "S", and PSVVarKey.EnumAttr
			// entries marked "U".
			foreach(KeyElement k in PrinterAttr.alSubkeys)//For each possible property
			{
				if(k.iType == 3 || k.iType == 7)
					AddProperty(lSelectedProperties, k.iKey, StringName(k.iKey), null);
			}
			AddProperty(lSelectedProperties, 1878, StringName(1878), null);
			AddProperty(lSelectedProperties, 474, StringName(474), null);

			foreach(KeyElement k in PrintJobAttr.alSubkeys)//For each possible property
			{
				if(k.iType == 3 || k.iType == 7)
				{
					AddProperty(lSelectedProperties, k.iKey, StringName(k.iKey), "S");
					// Records the mark so the selected list can label the same key. A later "U"
					// entry for the same key overwrites it.
					d[k.iKey] = "S";
				}
			}
			
			foreach(var a in PSVVarKey.EnumAttr())
			{
				AddProperty(lSelectedProperties, a.key, a.name, "U");
				d[a.key] = "U";
			}

			///In order SelPro
			foreach(int iKey in lSelectedProperties)
			{
				// SelPro follows the stored order, not the candidate order. A name from Key2VarKey
				// takes precedence over StringName.
				string sName;
				if(PSVVarKey.Key2VarKey.ContainsKey(iKey))
				{
					sName = PSVVarKey.Key2VarKey[iKey].name;
				}
				else
				{
					sName = StringName(iKey);
				}

				// Without braces this if governs only the suffix, so the item is added to SelPro
				// even when its name is empty.
				if(false == string.IsNullOrEmpty(sName))
					if(d.ContainsKey(iKey))
					{
						sName +=  "(" + d[iKey] + ")";
					}
				SelPro.Items.Add(new ListItem( sName, iKey.ToString()));
			}

			AllPro.Size = 30;
			SelPro.Size = 30;
		}
		private void AddProperty(List<int> lSelectedProperties, int iKey, string sName, string sType)
		{
			if(false == string.IsNullOrEmpty(sType))
				sName=sName+" ("+sType+")";
			
			ListItem li = new ListItem(sName, iKey.ToString());
			// Selected keys are left out so a chosen property is not offered again in AllPro.
			if(false == lSelectedProperties.Contains(iKey))
				AllPro.Items.Add(li);
		}

		protected void SaveKeys()
		{
			string sCustomize = q("SelKeys");
			if(string.IsNullOrEmpty(sCustomize))
				return;

			if(SaveProperties(sCustomize))
			{
				w("<p><b>Saved!</b>");	
			}
		}

		private void PopulateDefaults()
		{
			int[] aKeys = {755, 756, 4625, 4626};

			selTemplate.Items.Add(new ListItem("", ""));
			foreach(int i in aKeys)
			{
				var li = new ListItem(SN(i), i.ToString());
				selTemplate.Items.Add(li);
			}
		}

		private bool SaveProperties(string sCustomize)
		{
			switch(iView)
			{
				case 756:
					PsvConfig.SetEmailProperties = sCustomize;
					break;

				case 3384:
					PsvConfig.SetReportProperties = sCustomize;
					break;

				default:
					// A failed cookie test writes a warning and returns false. lLocal then stays
					// null, so the stored profile is shown.
					if(false == this.ReadTestCookie())
					{
						w("<font color='red'>"+StringName(4638)+"</font>");
						return false;
					}
					int iKey;
					int.TryParse(this.iU_ID , out iKey);
					// The returned list is kept in lLocal so ShowProperties displays it without
					// another read.
					lLocal = PsvConfig.SaveUserProfileProperties(iKey, sCustomize);
					break;
			}
			return true;
		}
	}
}
