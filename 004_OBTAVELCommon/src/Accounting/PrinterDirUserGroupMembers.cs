/*
 * Finds the directory users that belong to any of a printer's configured user groups, and syncs
 * the PrinterDirUser rows for those users. EnumUsers parses the printer's group list into dPGroups
 * and then streams the matching users. Match counts how many users hit each group along the way.
 * SyncPrinterDirUsers(pdb, id) turns that membership into Active/ActiveMono/Inactive rows for one
 * printer. SyncPrinterDirUser instead rechecks a single user against every printer.
 */
using System;
using System.Collections.Generic;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
	public class PrinterDirUserGroupMembers
	{
		const int iKeyDirUserGroups = 4269;

		/// <summary>
		/// Lazy iterator: the query runs only when enumeration starts. It reads rows from pdb's
		/// current reader, so the caller must finish with it before issuing another query on pdb. A
		/// null or empty group string yields nothing.
		/// </summary>
		public System.Collections.Generic.IEnumerable<DirUserData> EnumUsers(ObtavelDatabase pdb, string sDirUserGroups)
		{
			if(!string.IsNullOrEmpty(sDirUserGroups))
			{
				// "; " is collapsed before splitting, and entries are trimmed and upper-cased. For
				// example, "Sales; hr;" gives the keys SALES and HR with counts 0, and the empty
				// last piece is dropped.
				string[] saGroups = sDirUserGroups.Replace("; ", ";").Split(';');
				foreach(string sg in saGroups)
				{
					string sgTrim = sg.Trim().ToUpper();
					if(sgTrim != "")
						this.dPGroups[sgTrim] = 0;
				}

				// Only users whose RS_ID is null or 0 are considered, in user-name order.
				pdb.DotSql.Select.All.From.Tbl( "DirUser" )
					.Where.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0)
					.OrderBy.Fld(DirUser.dfUserName).GetReader();

				while(pdb.Read())
				{
					string sUGroups = pdb.ReadStrN( DirUser.dfUserGroups );
					if(string.IsNullOrEmpty(sUGroups))
						continue;
					string[] saUGroups = sUGroups.Replace("; ", ";").Split(';');
					// Group names are compared after the same trim and upper-casing as the
					// printer's list, so matching ignores case.
					if(this.Match(saUGroups))
					{
						DirUserData rUser = new DirUserData();
						rUser.ID = pdb.ReadInt0(DirUser.dfID);
						rUser.UserName = pdb.ReadStrN(DirUser.dfUserName);
						rUser.Name = pdb.ReadStrN(DirUser.dfName);
						rUser.Groups = saUGroups;
						// Caching is opt-in through bCacheUsers, and the dictionary is created on
						// first use. A repeated ID overwrites the earlier entry.
						if(this.bCacheUsers)
						{
							if(this.dUsers == null)
								this.dUsers = new Dictionary<int, DirUserData>();
							this.dUsers[rUser.ID] = rUser;
						}
						rUser.Status = (DirUser.UserStatus)pdb.ReadInt0("Status");
						yield return rUser;
					}
				}
			}
		}

		public class DirUserData
		{
			public int ID;
			public string UserName;
			public string Name;
			public string UserGroups;
			public string[] Groups;
			public DirUser.UserStatus Status;
		};

		public bool bCacheUsers;
		public Dictionary<int, DirUserData> dUsers;

		/// <summary>
		/// Upper-cased printer group name mapped to the number of enumerated users that matched it.
		/// </summary>
		public SortedDictionary<string, int> dPGroups = new SortedDictionary<string, int>();
		private bool bCount = true; //otherwise populate only

		/// <summary>
		/// True if any non-blank user group is in dPGroups. With bCount set, it checks every group
		/// and increments each matching group's count instead of returning at the first hit.
		/// </summary>
		private bool Match(string[] saUGroups)
		{
			bool b = false;
			foreach(string sug in saUGroups)
			{
				string sugu = sug.Trim().ToUpper();
				if(sugu == "")
					continue;
				if(dPGroups.ContainsKey(sugu))
				{
					if(!this.bCount)
						return true;
					b = true;
					dPGroups[sugu] = dPGroups[sugu] + 1;
				}
			}
			return b;
		}
		public static void SyncPrinterDirUsers()
		{
			using(ObtavelDatabase c = EditionOption.Current.GetPsvDatabase())
				foreach(PrinterDevice pd in PrinterDevice.Load(true))
					SyncPrinterDirUsers(c, pd.P_ID);
		}
		public static void SyncPrinterDirUsers(ObtavelDatabase pdb, int iP_ID)
		{
			string sInactiveDecommission = VarValLog.GetVarValue(pdb, iP_ID, 4270);
			// The printer's setting under key 4270 must be "true" or "loggingMFP". Otherwise all
			// of the printer's user rows go inactive through SetInactive.
			if(sInactiveDecommission == "true" || sInactiveDecommission == "loggingMFP")
			{
				PrinterDirUserGroupMembers u = new PrinterDirUserGroupMembers();
				string sPGroups = VarValLog.GetVarValue(pdb, iP_ID, iKeyDirUserGroups);
				Dictionary<int, DirUser.UserStatus> dAccounts = new Dictionary<int, DirUser.UserStatus>();
				// The enumeration is drained into dAccounts before the next query reuses pdb.
				foreach(DirUserData rMember in u.EnumUsers(pdb, sPGroups))
					dAccounts[rMember.ID] = rMember.Status;

				Dictionary<int, PrinterDirUserStatus> dActives = new Dictionary<int, PrinterDirUserStatus>();
				{
					Dictionary<int, DirUser.UserStatus> dAccountStatus = new Dictionary<int, DirUser.UserStatus>();
					pdb.DotSql.Select
						.Fld( "PrinterDirUser", "DirUserID" )
							.CM.Fld( "PrinterDirUser", "Status" ).As.Alias("PrinterDirUserStatus")
							.CM.Fld( "DirUser", "Status" )
						.From.Tbl( "PrinterDirUser" ).InnerJoin.Tbl( "DirUser" )
							.On.Fld( "DirUser", "ID" ).EQ.Fld( "PrinterDirUser", "DirUserID" )
						.Where.Fld( "P_ID" ).EQ.Int( iP_ID ).GetReader();
					while(pdb.Read())
					{
						int iDirUserId = pdb.ReadInt0( "DirUserID" );
						int iActiveStatus = pdb.ReadInt0( "PrinterDirUserStatus" );
						int iAccountStatus = pdb.ReadInt0( "Status" );
						dActives[iDirUserId] = (PrinterDirUserStatus)iActiveStatus;
						dAccountStatus[iDirUserId] = (DirUser.UserStatus)iAccountStatus;
					}
					//set statusses
					bool bIsColorDisabled = PrinterDevice.IsColorDisabled( pdb, iP_ID );
					foreach(int iDirUserId in dAccounts.Keys)
					{
						// A group member with an active account but no row yet gets one. It is
						// ActiveMono when the printer has color disabled, Active otherwise.
						if(!dActives.ContainsKey( iDirUserId ) && dAccounts[iDirUserId] == DirUser.UserStatus.Active)
						{
							PrinterDirUser.SetStatus( pdb, iP_ID, iDirUserId, bIsColorDisabled ? PrinterDirUserStatus.ActiveMono : PrinterDirUserStatus.Active, false );
						}
						else if(dAccounts[iDirUserId] == DirUser.UserStatus.Active)
						{
							// An existing row is rewritten only if it differs from the target
							// status. For example, a row stored as Active on a color-disabled
							// printer becomes ActiveMono.
							if((dActives[iDirUserId] != PrinterDirUserStatus.Active && bIsColorDisabled == false)
								|| (dActives[iDirUserId] != PrinterDirUserStatus.ActiveMono && bIsColorDisabled != false))
							{
								PrinterDirUser.SetStatus( pdb, iP_ID, iDirUserId, bIsColorDisabled ? PrinterDirUserStatus.ActiveMono : PrinterDirUserStatus.Active, true );
							}

						}
					}
					foreach(KeyValuePair<int, PrinterDirUserStatus> kv in dActives)
					{
						if(kv.Value != PrinterDirUserStatus.Inactive)
						{
							// Any non-inactive row is deactivated when its user is no longer a
							// group member or the account is not active.
							if(!dAccounts.ContainsKey( kv.Key ) || !dAccountStatus.ContainsKey( kv.Key ) || dAccountStatus[kv.Key] != DirUser.UserStatus.Active)
							{
								PrinterDirUser.SetStatus( pdb, iP_ID, kv.Key, PrinterDirUserStatus.Inactive, true );
							}
						}
					}
				}
			}
			else
			{
				PrinterDirUser.SetInactive(pdb, iP_ID);
			}
		}
		public static void SyncPrinterDirUser(ObtavelDatabase pdb, int dirUserId)
		{
			DirUser dirUser = DirUser.Load(dirUserId);
			string[] saDirUserGroups = WinJobLog.ParseUserGroups(dirUser.UserGroups);
			foreach(PrinterDevice pd in PrinterDevice.Load(true))
			{
				bool bIsColorDisabled = PrinterDevice.IsColorDisabled( pdb, pd.P_ID );
				PrinterDirUserStatus iActiveStatus = PrinterDirUserStatus.Inactive;
				string[] saLogUserGroup = WinJobLog.ParseUserGroups( VarValLog.GetVarValue(pdb, pd.P_ID, iKeyDirUserGroups ) );
				foreach(string sLogUserGroup in saLogUserGroup)
				{
					foreach(string sDirUserGroup in saDirUserGroups)
					{
						if(string.Compare( sLogUserGroup, sDirUserGroup, true ) == 0)
						{
							// A user in one of the printer's groups gets Inactive if the account
							// is inactive, otherwise ActiveMono or Active depending on color.
							// Users in none of the groups stay Inactive.
							iActiveStatus = dirUser.Status == DirUser.UserStatus.Inactive ? PrinterDirUserStatus.Inactive : bIsColorDisabled ? PrinterDirUserStatus.ActiveMono : PrinterDirUserStatus.Active;
							break;
						}
					}
				}
				bool bIsNew;
				// The status is written only when it differs from what GetStatus returns. The
				// bIsNew reported by GetStatus is passed on to SetStatus.
				if(iActiveStatus != PrinterDirUser.GetStatus( pdb, pd.P_ID, dirUserId, out bIsNew ))
				{
					PrinterDirUser.SetStatus( pdb, pd.P_ID, dirUserId, iActiveStatus, bIsNew );
				}
			}
		}
	};
}
