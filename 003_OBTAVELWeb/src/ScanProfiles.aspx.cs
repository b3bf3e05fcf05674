/*
 * Lists, edits, adds and syncs the scan profiles of one device, in a single page whose display is
 * driven by posted values. Page_Load runs in a fixed order: it reads the mode, view and folder
 * flags into fields, resolves the device id, draws the device picker, saves if asked, renders the
 * profile list or edit form, then syncs if asked. The shared fields sMode, sView, bShowFolder and
 * inP_ID carry that state between the steps. SaveProfile clears sMode after a successful save, so
 * the ShowProfiles call that follows shows the list instead of the edit form.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;

using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Scanning;

namespace OBTAVEL.Web
{
	public class ScanProfiles : PageBase4
	{
		const string sAspx = "ScanProfiles.aspx";
		const int TYPE_PRINTER = 0;
		/// <summary>
		/// These names serve as form input names, database column names, list headers and saved
		/// fields all at once, so adding one here affects every one of those places.
		/// </summary>
		string[] aFields = new string[]{"Name", "Keywords"};
		/// <summary>
		/// Only printers whose Model exactly equals one of these strings appear in the device
		/// dropdown.
		/// </summary>
		static string[] aMFPs =
		{
			"MC860", "MC360", "MC560", "Xerox 3635 MFP", "OKI 1145 MFP",
			"MB460", "MB470", "MB480", "TOSHIBA e-STUDIO451c"
		};
		PSVPrinter pGroup;
		PSVPrinter p;
		string sMode;
		string sView;
		bool bShowFolder;
		SortedDictionary<string, int> dMfpModels;
		/// <summary>
		/// Null when no device id was given; ShowProfiles and SyncNow then return silently, and
		/// SaveProfile reports an error.
		/// </summary>
		int? inP_ID;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				ShowPageHeader((int)DDK.ScanProfiles);
				
				sMode = q( "mode" );
				sView = q( "view" );
				bShowFolder = bq( "ShowFolder" );

				// Cancel drops edit mode, so the list is shown instead of the edit form.
				if( bq( "cmdCancel" ) )
					sMode = null;

				w ("<form action=ScanProfiles.aspx name=pgform>" );

				GetP_ID();

				ShowForm();

				// Saving happens before ShowProfiles, so the list already contains the new or
				// changed row and sees the cleared mode.
				if( bq( "cmdSave" ) )
					SaveProfile();

				ShowProfiles();

				if( bq( "cmdSync" ) )
					SyncNow();


				w ("</form>" );
			}
			catch( Exception x )
			{
				w( "Error: " + x.Message + "<br>" + x.GetType() + "<br>" + x.StackTrace );
			}
		}

		void wtr1()
		{
			w ("<tr bgcolor=#f0f0f0 valign=top>" );
		}

		/// <summary>
		/// Built once per page instance from aMFPs; only the keys matter, and they serve as a
		/// lookup set for printer models.
		/// </summary>
		SortedDictionary<string, int> MfpModels
		{
			get
			{
				if( dMfpModels == null )
				{
					dMfpModels = new SortedDictionary<string, int>();
					foreach( string s in aMFPs ) dMfpModels[s] = 0;
				}
				return dMfpModels;
			}
		}


		void ShowForm()
		{
			w ( "<table cellspacing=1>" );
				wtr1();
				w( "<td>" );
					w ("Group:</td><td>" );
					pGroup = wPrinterGroupSelect( "GroupP_ID", "document.pgform.submit();", false );
				w ("" );

				// This printer is used only to mark the matching dropdown option as selected; the
				// device whose profiles are shown comes from GetP_ID.
				string s = q( "P_ID" );
				int P_ID;
				if( !string.IsNullOrEmpty( s ) && int.TryParse( s, out P_ID ) )
					p = d.GetPrinter( P_ID );

				wtr1();
				w ( "" );
					string sOnChange = " onChange='document.pgform.submit();'";
					w( "<select name=P_ID" + sOnChange + ">" );
						w( "<option></option>" );

						// The loop variable shadows the field p, which is why the comparison below
						// uses this.p.
						foreach( PSVPrinter p in pGroup.Printers.Values )
							if( !string.IsNullOrEmpty( p.Model ) &&  MfpModels.ContainsKey ( p.Model ) )
							{
								w( "<option value='" + p.P_ID + "'" );
									if( this.p != null && this.p.P_ID == p.P_ID ) w( " selected" );
									w(">" );
										w( HttpUtility.HtmlEncode( p.Address ) );
										if( p.Protocol == "DNS" ) w( " : " + HttpUtility.HtmlEncode( p.IPaddress ) );
										w( " : " + HttpUtility.HtmlEncode( p.Model ) );
										if ( !string.IsNullOrEmpty(p.Name) ) w ( " : " + HttpUtility.HtmlEncode( p.Name ) );
										if ( !string.IsNullOrEmpty(p.Location) ) w ( " : " + HttpUtility.HtmlEncode( p.Location ) );
									w("</option>");
							}
					w ( "</select>" );
				w( "" );
				wtr1();

				w ( "" );
					w ( "<input type=radio name='view' value='active'" + (sView != "all"?" checked":"") + sOnChange + ">Active" );
					w ( "<input type=radio name='view' value='all'" + (sView=="all"?" checked":"") + sOnChange + ">All" );
					wDistance();
					w ( "<input type=checkbox name='showFolder'" + (bShowFolder?" checked":"") + sOnChange + ">Folder,Actions" );
				w ( "" );
				wtr1();
				w ( "" );
					w ( "<input type=submit name='cmdShow' value='Show' class=menubutton>" );
				w ( "" );
			w ( "</table>" );
		}

		void EditProfile( PSVPrinter p )
		{
			int id = qi0("id");

			using( PsvDatabase db = EditionOption.NewPsvDatabase() )
			{
				db.DotSql.Select.All.From.Tbl(ScanProfile.TableName).Where.Fld(ScanProfile.dfID).EQ.Int(id).GetReader();
				// When no row has the requested id, only the message is written and no table or
				// Cancel/Save buttons appear.
				if( !db.Read() ) 
				{
					w( "No data?" );
					return;
				}

				w( "<p><table broder=0 cellspacing=1 cellpadding=3 bgcolor=silver>" );

				w( "<tr bgcolor=white>" );
				wtd( "<input type=hidden name=mode value=edit>Edit" );
				wtd( "<input type=hidden name=id value=" + id + ">" + id);
				w( "" );


				object o;
				foreach( string s in aFields )
				{
					o = db.ReadObjN( s );
					wtr( "white" );
						wtd( s );
						w( "<td><input name='" + s + "' value='" + HttpUtility.HtmlEncode( o ) + "'></td>" );
					w( "" );
				}

				wtr( "white" );
					wtd( "Status:" );
					// Status 0 means Active and 1 Inactive; any other stored value leaves neither
					// option preselected.
					int status = db.ReadInt0( ScanProfile.dfStatus );
					w( "<td><select name=status>" );
					w( "<option value=0 " + (status == 0 ? " selected" : "") + ">Active</option>" );
					w( "<option value=1 " + (status == 1 ? " selected" : "") + ">Inactive</option>" );
					w( "</select></td>" );
				w( "" );

				wtr( "white" );
					wtd( "Folder:" );
					// The folder is shown read-only because SaveProfile sets it only when a
					// profile is inserted.
					wtdx( db.ReadStrE( ScanProfile.dfFolder.name ) );
				w( "" );

				// The label doubles as the textarea name, so its content posts as "Actions", which
				// SaveProfile reads.
				wtdxte( "Actions", db.ReadStrE( ScanProfile.dfActions.name ) );

			}
			w ( "</table>" );

			ShowCancelSaveButtons();
		}
		void wtdx( string s )
		{
			// Encodes the text, then puts a line break after every encoded ">", so "<a><b>"
			// displays as "<a>" and "<b>" on separate lines.
			wtd( Server.HtmlEncode( s ).Replace( "&gt;", "&gt;<br>" ) );
		}

		void wtdxte( string name, string value )
		{
			wtr( "white" );
			wtd( name );
			wtd( "<textarea cols=70 rows=5 name=" + name + ">" + Server.HtmlEncode( value.Replace( "&gt;", "&gt;<br>" ) ) + "</textarea>" );
			w ( "" );
		}

		void ShowProfiles()
		{
			if( !inP_ID.HasValue ) return;

			PSVPrinter p = d.GetPrinter( inP_ID.Value );
			// Profiles exist only for devices of type 0; groups and other types show nothing.
			if( p == null || p.Type != TYPE_PRINTER ) return;

			if( sMode == "edit" )
			{
				EditProfile( p );
				return;
			}

			w ( "<p><table broder=0 cellspacing=1 cellpadding=3 bgcolor=silver><tr bgcolor='#f0f0f0'>" );
			w ( "" );
			foreach( string s in aFields ) w ( "<th>" + s + "</th>" );

			if( sView == "all" ) wth ( "Status" );

			if( bShowFolder )
			{
				wth ( "Folder" );
				wth ( "Actions" );
			}
			w ( "" );

			object o;

			using( PsvDatabase db = EditionOption.NewPsvDatabase() )
			{
				DotSqlBuilder Sql = db.DotSql.Select.All.From.Tbl(ScanProfile.TableName).Where.Fld(ScanProfile.dfP_ID).EQ.Int(inP_ID.Value);
				// The active view keeps rows whose status is 0 or NULL, so a profile that was
				// never given a status counts as active.
				if( sView != "all" ) Sql = Sql.And.LP.Fld( ScanProfile.dfStatus).EQ.Int(0).Or.Fld( ScanProfile.dfStatus ).Is.Null.RP;
				Sql.OrderBy.Fld( ScanProfile.dfName ).GetReader();

				while( db.Read() ) 
				{
					db.ReadInt0( "Id" );

					w( "<tr bgcolor=white>" );
					int id = db.ReadInt0( "Id" );
					// The Edit link carries the device, view and folder flag, so the edit page
					// keeps the same display options.
					w ( "<td><a title='Edit' href='ScanProfiles.aspx?mode=edit&p_id=" + inP_ID + "&id=" + id + "&view=" + HttpUtility.UrlEncode( sView ) + ( bShowFolder ? "&ShowFolder=on" : "") + "'>Edit</a></td>" );

					foreach( string s in aFields )
					{
						o = db.ReadObjN( s );
						w ( "<td>" + HttpUtility.HtmlEncode( o ) + "</td>" );
					}

					int iStatus = db.ReadInt0( ScanProfile.dfStatus );
					if( sView == "all" )
						wtd( iStatus == 0 ? "Active" : "Inactive");

					if( bShowFolder )
					{
						wtdx( db.ReadStrE( ScanProfile.dfFolder.name ) );
						wtdx( db.ReadStrE( ScanProfile.dfActions.name ) );
					}
					w( "" );
				}
			}

			// A trailing row of empty inputs lets a new profile be entered; the blank cells keep
			// columns aligned with the optional Status, Folder and Actions headers.
			if( sMode != "edit" )
			{
				wtr( "white" );
				w ( "" );
				foreach( string s in aFields )
				{
					if( s == "Id" ) continue;
					string val = "";
					w( "<td><input name='" + s + "' value='" + val + "'></td>" );
				}

				if( sView == "all" )
					wtd( "" );

				if( bShowFolder )
				{
					wtd( "" );
					wtd( "" );
				}
				w( "" );
			}
			w ( "</table>" );
			ShowCancelSaveButtons();

			if( p.Type == TYPE_PRINTER )
			{
				wDistance(10);
				w ( "<input type=submit name='cmdSync' value='Sync Now'>" );
			}
		}

		void ShowCancelSaveButtons()
		{
			w ( "<input type=submit name='cmdCancel' value='Cancel'>" );
			wDistance(10);
			w ( "<input type=submit name='cmdSave' value='Save'>" );
		}

		void GetP_ID()
		{
			// P_ID takes precedence; the group selector's GroupP_ID is used only when P_ID yields
			// no value.
			inP_ID = qiN( "P_ID" );
			if( !inP_ID.HasValue ) inP_ID = qiN( "GroupP_ID" );
		}

		void SaveProfile()
		{
			try
			{
				if( !inP_ID.HasValue ) throw new ApplicationException( "Device/Group ID?" );

				using( PsvDatabase db = EditionOption.NewPsvDatabase() )
				{
					bool bEdit =  sMode == "edit";

					// An edit reuses the posted id, while a new profile takes the next free id
					// from the table; an id of 0 is rejected.
					int iID = bEdit ? qi0( "id" ) : db.GetNextID(ScanProfile.TableName, ScanProfile.dfID.ToString());
					if( iID == 0 ) throw new ApplicationException( "ID?" );

					string sName = q( "name" );
					if( string.IsNullOrEmpty( sName ) ) throw new ApplicationException( "Name?" );

					string actions = q( "Actions" );

					// The actions text is parsed inside a single <a> root only to validate it;
					// malformed markup throws, the catch below reports it, and nothing is saved.
					// With a null resolver, no external resources are fetched while parsing.
					XmlDocument debugXml = new XmlDocument ();
					debugXml.XmlResolver = null;
					debugXml.LoadXml( "<a>" + actions + "</a>" );

					DbData dbdata = new DbData();

					if( !bEdit )
						dbdata.Add( ScanProfile.dfID, iID );

					dbdata.Add( ScanProfile.dfP_ID, inP_ID.Value );
					dbdata.Add( ScanProfile.dfUpdated, DateTime.Now );

					string s;
					foreach( string n in aFields )
					{
						s = q( n );
						// Fields that were not posted are skipped, so an update leaves those
						// columns unchanged.
						if( s == null) continue;
						dbdata.Add( n, s );
					}

					dbdata.Add( ScanProfile.dfActions, actions );

					if( bEdit )
					{
						string sStatus = q( "status" );
						if( !string.IsNullOrEmpty(sStatus) )
						dbdata.Add( ScanProfile.dfStatus, sStatus == "0" ? 0 : 1 );

						// Exactly one row must change; zero rows, or more than one, are treated as
						// a failure.
						if( 1 != db.Update( ScanProfile.TableName, dbdata.Array()).Where.Fld( ScanProfile.dfID).EQ.Int( iID ).Exec() )
							throw new ApplicationException( "ScanProfile Update" );
					}
					else
					{
						// The folder is built from the device and profile ids, so device 7 with
						// profile 42 gives "scan/7/42". It is set only here, so edits never move
						// it.
						string folder = "scan/" + inP_ID + "/" + iID;
						dbdata.Add( ScanProfile.dfFolder, folder );

						if( 1 != db.Insert( ScanProfile.TableName, dbdata.Array()).Exec() )
							throw new ApplicationException( "ScanProfile Insert" );
					}
				}

				w( "Saved." );
				// An empty mode makes the following ShowProfiles render the list rather than the
				// edit form.
				sMode = "";
			}
			catch( Exception x )
			{
				wError( x );
			}
		}

		void SyncNow()
		{
			if( !inP_ID.HasValue ) return;

			PSVPrinter p = d.GetPrinter( inP_ID.Value );
			// The device is fetched again here, and only type 0 devices are synced.
			if( p == null || p.Type != TYPE_PRINTER ) return;

			// The progress line is written before the sync starts; any error from
			// SyncScanProfiles.SyncNow is then reported after it.
			wf( "<p>Synchronzing with " + HttpUtility.HtmlEncode( p.Model ) + " at " + HttpUtility.HtmlEncode( p.Address ) + "...<br />" );

			try
			{
				SyncScanProfiles.SyncNow( p );
				w( "Done!" );
			}
			catch( Exception x ) { wError( x ); }

		}

	}
}
