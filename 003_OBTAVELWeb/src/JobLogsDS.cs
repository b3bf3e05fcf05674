/*
 * Builds report tables of printer job logs, with either one row per job or totals grouped by
 * printer or by user. Each public method composes a nested query with the same site, printer, user
 * and date filters, fills a DataSet, patches null site names and sheet counts, and adds a computed
 * Cost column. The PSVData given to the constructor expands printer groups into ID lists and
 * supplies per-printer report property values.
 */
using System;
using System.Data;
using System.Globalization;

using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Web
{
	public class JobLogsDS
	{
		/// <summary>
		/// Printer source used by GetPrintersInGroup and by the property columns of the printer
		/// summary.
		/// </summary>
		PSVData m_d;
		public JobLogsDS(PSVData d)
		{
			m_d=d;
		}
	
		/// <summary>
		/// Returns one row per job, ordered by retrieval time and then end time. An inner query
		/// joins job log, job user and printer rows and applies the filters. It is aliased LOG and
		/// left-joined to RemoteSite, so jobs without a site still appear.
		/// </summary>
		public DataTable GetJobLogs(int iP_ID,string strdtFrom,string strdtTo, int iJobLogUserID, string strMaxItems, string strCostPerPage, string strCostPerSheet, int iRS_ID)
		{
			DataSet ds = new DataSet();

			DateTime dtFrom = DateTime.MinValue;
			DateTime dtTo = DateTime.MaxValue;

			// A missing or non-numeric maximum becomes 0, which adds no TOP limit.
			int maxItems = 0;
			if (!Int32.TryParse(strMaxItems, out maxItems))
				maxItems = 0;

			using (PSVCore.ObtavelDatabase pdb=PSVCore.EditionOption.Current.GetPsvDatabase())
			{
				PSVCore.DotSqlBuilder sql;
				string listPrinters = string.Empty;

				// The printer list is fetched only when a site filter is set, because printer
				// conditions are added only inside that block.
				if(-1 != iRS_ID && iP_ID != 0)
				{
					listPrinters = GetPrintersInGroup(iP_ID,pdb);
				}

				sql =	pdb.DotSql.Select 
					.Fld("RemoteSite","Name").CM
					.Fld("LOG","*")
					.From
					.LP
				
					.Select;
				if( maxItems != 0 )
					sql = sql.Top(maxItems);

				sql = sql.Fld(DevJobLog.TableName,"P_ID").CM 
					.Fld("Printer","Address").CM
					.Fld("Printer","Model").CM
					.Fld("UserID").CM
					.Fld("JobLogUser","Username").CM
					.Fld("JobName").CM
					.Fld("Sheets").CM
					.Fld("Pages").CM
					.Fld("Simplex").CM
					.Fld("Duplex").CM
					.Fld("Color").CM
					.Fld("Mono").CM
					.Fld("Retrieved").CM
					.Fld("JobType").CM
					.Fld("Printer","RS_ID").CM
					.Fld("starttime").CM
					.Fld("endtime")
					.From
					.Tbl(DevJobLog.TableName).CM
					.Tbl(JobLogUser.TableName).CM
					.Tbl("Printer")
					.Where
					.Fld(DevJobLog.TableName,DevJobLog.dfUserID.name)
					.EQ.Fld(JobLogUser.TableName,JobLogUser.dfID.name)
					.And.Fld(DevJobLog.TableName,DevJobLog.dfP_ID.name)
					.EQ.Fld("Printer","P_ID");				
					// With iRS_ID -1, no site or printer condition is added. Otherwise both the
					// printer and the job user must belong to the site, and site 0 also matches
					// null, as in (Printer.RS_ID = 0 OR Printer.RS_ID IS NULL).
					if(iRS_ID != -1)
					{
						sql = sql.And
						      .LP.Fld("Printer","RS_ID").EQ.Val(iRS_ID);
						if(iRS_ID == 0)
						{
							sql = sql.Or.Fld("Printer","RS_ID").Is.Null;
						}
						sql = sql.RP.And
							      .LP.Fld(JobLogUser.TableName,"RS_ID").EQ.Val(iRS_ID);
						if(iRS_ID == 0)
						{
							sql = sql.Or.Fld(JobLogUser.TableName,"RS_ID").Is.Null;
						}
						sql = sql.RP;
						// A group yields a comma-separated ID list for IN, and a plain printer
						// yields its own ID. The equality branch therefore runs only when that
						// list comes back empty.
						if (!string.IsNullOrEmpty(listPrinters))
						{
							sql = sql.And.Fld(DevJobLog.TableName,"P_ID").In.AddSql(" ("+listPrinters+")");
						}
						else if (iP_ID != 0)
						{
							sql = sql.And.Fld(DevJobLog.TableName,"P_ID").EQ.Int(iP_ID);
						}
					}
				if ( !string.IsNullOrEmpty(strdtFrom) )
				{
					dtFrom = Engine.DateTimeParse(strdtFrom);
					sql = sql.And.Fld("Retrieved").GE.Val(dtFrom);
				}
				if ( !string.IsNullOrEmpty(strdtTo) )
				{
					DateTime dt = Engine.DateTimeParse(strdtTo);
					// One day is added to make the To date inclusive. A To date at midnight of day
					// N admits jobs retrieved up to midnight of day N+1.
					dtTo = dt.AddDays(1);
					sql = sql.And.Fld("Retrieved").LE.Val(dtTo);
				}
				if ( iJobLogUserID != 0 )
					sql = sql.And.Fld("UserID").EQ.Val(iJobLogUserID);

				// Closes the parenthesis opened after FROM, names the inner query LOG, and
				// left-joins RemoteSite on its RS_ID.
				sql = sql.RP.As.Tbl("LOG");
				sql = sql.LeftJoin.Tbl("RemoteSite").On.Fld("LOG","RS_ID").EQ.Fld("RemoteSite","RS_ID");
				sql = sql.OrderBy.Fld("Retrieved").CM.Fld("endtime");
				sql.Fill(ds);

				// Costs that fail to parse become 0, so an empty cost field drops that term from
				// Cost.
				double dCostPerPage = 0.0;
				if ( ! double.TryParse(strCostPerPage, out dCostPerPage))
					dCostPerPage = 0.0;
				double dCostPerSheet = 0.0;
				if ( ! double.TryParse(strCostPerSheet, out dCostPerSheet ))
					dCostPerSheet = 0.0;
				// Null site names, from jobs with no matching RemoteSite, get dictionary entry
				// 1881. Null sheet counts become 0 so Cost has a number to multiply.
				foreach(DataRow dr in ds.Tables[0].Rows)
				{
					if( dr["Name"] is System.DBNull )
					{
						dr["Name"] = PsvConfig.datadict.StringName(1881, 11);
					}
					if( dr["Sheets"] is System.DBNull )
					{
						dr["Sheets"] = 0;
					}
				}
				

				// Cost is a DataColumn expression evaluated per row. Pages 10 and Sheets 5 at 0.05
				// per page and 0.1 per sheet give 0.5 + 0.5 = 1.0. Invariant formatting keeps a
				// period as the decimal point in the expression.
				ds.Tables[0].Columns.Add("Cost",typeof(double), " (Pages * " + dCostPerPage.ToString(CultureInfo.InvariantCulture) +" ) + (Sheets * " + dCostPerSheet.ToString(CultureInfo.InvariantCulture) +") " );

			}
			return ds.Tables[0];
		}

		/// <summary>
		/// Returns one row per printer with summed counts, ordered by address. The innermost query
		/// sums filtered job logs per printer ID as PG. The middle query joins Printer for address
		/// and site as LOG, and the outer query left-joins RemoteSite.
		/// </summary>
		public DataTable GetJobLogsSummaryByPrinter(
			int iP_ID,string strdtFrom,string strdtTo, int iJobLogUserID, string strCostPerPage, string strCostPerSheet, int iRS_ID)
		{
			DataSet ds = new DataSet();

			DateTime dtFrom = DateTime.MinValue;
			DateTime dtTo = DateTime.MaxValue;

			using (PSVCore.ObtavelDatabase pdb=PSVCore.EditionOption.Current.GetPsvDatabase())
			{

				string listPrinters = string.Empty;

				if(iP_ID != 0)
				{
					listPrinters = GetPrintersInGroup(iP_ID,pdb);
				}
				PSVCore.DotSqlBuilder sql;
				sql =	pdb.DotSql.Select
					.Fld("RemoteSite","Name").As.Fld("Site Name").CM
					.Fld("LOG", "P ID").CM
					.Fld("LOG",       "Address").CM
					.Fld( "LOG", "Pages").CM
					.Fld( "LOG", "Sheets").CM
					.Fld( "LOG", "Simplex").CM
					.Fld( "LOG", "Duplex").CM
					.Fld( "LOG", "Color").CM
					.Fld( "LOG", "Mono")
					.From
					.LP
				
					.Select .Fld("P ID").CM
					.Fld("Printer","Address").CM
					.Fld("PG","P1").As.Fld("Pages").CM
					.Fld("PG","S1").As.Fld("Sheets").CM
					.Fld("PG","Simplex1").As.Fld("Simplex").CM
					.Fld("PG","Duplex1").As.Fld("Duplex").CM
					.Fld("PG","Color1").As.Fld("Color").CM
					.Fld("PG","Mono1").As.Fld("Mono").CM
					.Fld("Printer","RS_ID")
					.From
					.LP
				
					.Select .Fld(DevJobLog.TableName,DevJobLog.dfP_ID.name).As.Fld("P ID").CM
					.AddSql(	 " sum(Pages) "	   ).As.Fld( "P1").CM
					.AddSql(	 " sum(Sheets) "	   ).As.Fld( "S1").CM
					.AddSql(	 " sum(Simplex) "	   ).As.Fld( "Simplex1").CM
					.AddSql(	 " sum(Duplex) "	   ).As.Fld( "Duplex1").CM
					.AddSql(	 " sum(Color) "	   ).As.Fld( "Color1").CM
					.AddSql(	 " sum(Mono) "	   ).As.Fld( "Mono1")
					
					.From
					.Tbl(DevJobLog.TableName).CM
					.Tbl("Printer")
					.Where
					.Fld(DevJobLog.TableName,DevJobLog.dfP_ID.name)
					.EQ.Fld("Printer","P_ID");
					
					if(iRS_ID != -1)
					{
						sql = sql.And.LP.Fld("Printer","RS_ID").EQ.Val(iRS_ID);
						if(iRS_ID == 0)
						{
							sql = sql.Or.Fld("Printer","RS_ID").Is.Null;
						}
						sql = sql.RP;
						if (!string.IsNullOrEmpty(listPrinters))
						{
							sql = sql.And.Fld(DevJobLog.TableName,"P_ID").In.AddSql(" ("+listPrinters+")");
						}
						else if (iP_ID != 0)
						{
							sql = sql.And.Fld(DevJobLog.TableName,"P_ID").EQ.Int(iP_ID);
						}
					}
				if ( iJobLogUserID != 0 ) 
					sql = sql.And.Fld("UserID").EQ.Val(iJobLogUserID);
				if ( !string.IsNullOrEmpty(strdtFrom) )
				{
					dtFrom = Engine.DateTimeParse(strdtFrom);
					sql = sql.And.Fld("Retrieved").GE.Val(dtFrom);
				}
				if ( !string.IsNullOrEmpty(strdtTo) )
				{
					// No day is added here, so the To bound is the parsed value itself, unlike the
					// per-job report.
					dtTo = Engine.DateTimeParse(strdtTo);
					sql = sql.And.Fld("Retrieved").LE.Val(dtTo);
				}

				sql = sql.GroupBy.Fld(DevJobLog.TableName,DevJobLog.dfP_ID.name);
				

				// Closes the grouped query as PG and joins it to Printer by ID to pick up address
				// and RS_ID. The next RP closes that level as LOG.
				sql = sql.RP.As.Tbl("PG");
				sql = sql.CM.Tbl("Printer").Where.Fld("PG","P ID").EQ.Fld("Printer","P_ID");
				
				sql = sql.RP.As.Tbl("LOG");
				sql = sql.LeftJoin.Tbl("RemoteSite")	.On.Fld("LOG","RS_ID").EQ.Fld("RemoteSite","RS_ID");
				sql = sql.OrderBy.Fld("LOG","Address");
				string strs = sql.Sql;
				sql.Fill(ds);

				double dCostPerPage = 0.0;
				if ( ! double.TryParse(strCostPerPage, out dCostPerPage))
					dCostPerPage = 0.0;
				double dCostPerSheet = 0.0;
				if ( ! double.TryParse(strCostPerSheet, out dCostPerSheet ))
					dCostPerSheet = 0.0;
				
				ds.Tables[0].Columns.Add("Cost",typeof(double), " (Pages * " + dCostPerPage.ToString(CultureInfo.InvariantCulture) +" ) + (Sheets * " + dCostPerSheet.ToString(CultureInfo.InvariantCulture) +") " );

				
				// Adds one column per configured report property, named by its dictionary string.
				// The values are filled per row below.
				var props = PsvConfig.ReportProperties;
				foreach(int prop in props) 
				{
					ds.Tables[0].Columns.Add(PsvConfig.datadict.StringName(prop, 11));
				}
				// Rows whose printer is not found by m_d keep their returned values without
				// defaults or property values. The cast requires P ID to hold an int.
				foreach(DataRow dr in ds.Tables[0].Rows)
				{
					PSVPrinter p = m_d.GetPrinter((int)dr["P ID"]);
					if(p != null)
					{
						// The site name default applies only without a site filter, since the Site
						// Name column is dropped otherwise.
						if(iRS_ID == -1 && dr["Site Name"] is System.DBNull)
						{
							dr["Site Name"] = PsvConfig.datadict.StringName(1881, 11);
						}
						if(dr["Sheets"] is System.DBNull)
						{
							dr["Sheets"] = 0;
						}
                        foreach (int prop2 in PsvConfig.ReportProperties)
						{
							string propName = PsvConfig.datadict.StringName(prop2, 11);
							if(!string.IsNullOrEmpty(propName))
							{
								dr[propName] = p.VarValQC100E(prop2, false);
							}
						}
					}
				}
				if(iRS_ID != -1)
				{
					ds.Tables[0].Columns.Remove("Site Name");
				}

			}
			return ds.Tables[0];
		}
		/// <summary>
		/// Returns one row per job user with summed counts, ordered by username. The innermost
		/// query sums per UserID as UG, the middle query joins JobLogUser for name and site as LOG,
		/// and the outer query left-joins RemoteSite.
		/// </summary>
		public DataTable GetJobLogsSummaryByUser(int iP_ID,string strdtFrom,string strdtTo, int iJobLogUserID, string strCostPerPage, string strCostPerSheet, int iRS_ID)
		{
			DataSet ds = new DataSet();

			DateTime dtFrom = DateTime.MinValue;
			DateTime dtTo = DateTime.MaxValue;

			using (PSVCore.ObtavelDatabase pdb=PSVCore.EditionOption.Current.GetPsvDatabase())
			{

				string listPrinters = string.Empty;

				if(iP_ID != 0)
				{
					listPrinters = GetPrintersInGroup(iP_ID,pdb);
				}

				PSVCore.DotSqlBuilder sql;
				sql =	pdb.DotSql.Select
					.Fld("RemoteSite","Name").CM
					.Fld("LOG", "UserID").CM
					.Fld("LOG", "Username").CM
					.Fld( "LOG", "Pages").CM
					.Fld( "LOG", "Sheets").CM
					.Fld( "LOG", "Simplex").CM
					.Fld( "LOG", "Duplex").CM
					.Fld( "LOG", "Color").CM
					.Fld( "LOG", "Mono")
					.From
					.LP	
				
					.Select .Fld("UserID").CM
					.Fld("Username").CM
					.Fld("UG","P1").As.Fld("Pages").CM
					.Fld("UG","S1").As.Fld("Sheets").CM
					.Fld("UG","Simplex1").As.Fld("Simplex").CM
					.Fld("UG","Duplex1").As.Fld("Duplex").CM
					.Fld("UG","Color1").As.Fld("Color").CM
					.Fld("UG","Mono1").As.Fld("Mono").CM
					.Fld("JobLogUser","RS_ID")
					.From
					.LP

					.Select .Fld("UserID").CM
					.AddSql(	 " sum(Pages) "	   ).As.Fld( "P1").CM
					.AddSql(	 " sum(Sheets) "	   ).As.Fld( "S1").CM
					.AddSql(	 " sum(Simplex) "	   ).As.Fld( "Simplex1").CM
					.AddSql(	 " sum(Duplex) "	   ).As.Fld( "Duplex1").CM
					.AddSql(	 " sum(Color) "	   ).As.Fld( "Color1").CM
					.AddSql(	 " sum(Mono) "	   ).As.Fld( "Mono1")
					
					.From
					.Tbl(DevJobLog.TableName).CM
					.Tbl(JobLogUser.TableName)
					.Where
					.Fld(DevJobLog.TableName,"UserID")
					.EQ.Fld(JobLogUser.TableName,"ID");
					
				// The site filter checks the job user's RS_ID, not the printer's, and site 0 also
				// matches null.
				if(iRS_ID != -1)
				{
					sql = sql.And.LP.Fld(JobLogUser.TableName,"RS_ID").EQ.Val(iRS_ID);
					if(iRS_ID == 0)
					{
						sql = sql.Or.Fld(JobLogUser.TableName,"RS_ID").Is.Null;
					}
					sql = sql.RP;
					if (!string.IsNullOrEmpty(listPrinters))
					{
						sql = sql.And.Fld(DevJobLog.TableName,"P_ID").In.AddSql(" ("+listPrinters+")");
					}
					else if (iP_ID != 0)
					{
						sql = sql.And.Fld(DevJobLog.TableName,"P_ID").EQ.Int(iP_ID);
					}
				}
				if ( !string.IsNullOrEmpty(strdtFrom) )
				{
					dtFrom = Engine.DateTimeParse(strdtFrom);
					sql = sql.And.Fld("Retrieved").GE.Val(dtFrom);
				}
				if ( !string.IsNullOrEmpty(strdtTo) )
				{
					dtTo = Engine.DateTimeParse(strdtTo);
					sql = sql.And.Fld("Retrieved").LE.Val(dtTo);
				}

				sql = sql.GroupBy.Fld("UserID");
				// The user filter runs after grouping, as HAVING on UserID, so only that user's
				// totals row remains.
				if ( iJobLogUserID != 0 )
					sql = sql.Having.Fld("UserID").EQ.Val(iJobLogUserID);

				sql = sql.RP.As.Tbl("UG");
				sql = sql.CM.Tbl("JobLogUser").Where.Fld("UG","UserID").EQ.Fld("JobLogUser","ID");

				sql = sql.RP.As.Tbl("LOG");
				sql = sql.LeftJoin.Tbl("RemoteSite").On.Fld("LOG","RS_ID").EQ.Fld("RemoteSite","RS_ID");
				sql = sql.OrderBy.Fld("Username");
				string strs = sql.Sql;
				sql.Fill(ds);
				double dCostPerPage = 0.0;
				if ( ! double.TryParse(strCostPerPage, out dCostPerPage))
					dCostPerPage = 0.0;
				double dCostPerSheet = 0.0;
				if ( ! double.TryParse(strCostPerSheet, out dCostPerSheet ))
					dCostPerSheet = 0.0;
				
				
				foreach(DataRow dr in ds.Tables[0].Rows)
				{
					if( dr["Name"] is System.DBNull )
					{
						dr["Name"] = PsvConfig.datadict.StringName(1881, 11);
					}
					if( dr["Sheets"] is System.DBNull )
					{
						dr["Sheets"] = 0;
					}
				}
				ds.Tables[0].Columns.Add("Cost",typeof(double), " (Pages * " + dCostPerPage.ToString(CultureInfo.InvariantCulture) +" ) + (Sheets * " + dCostPerSheet.ToString(CultureInfo.InvariantCulture) +") " );

			}
			return ds.Tables[0];
		}
		/// <summary>
		/// Expands a printer ID for an IN list. A printer whose Type is non-zero returns its
		/// PrintersCSV list, and any other printer returns its own ID as text, so 42 gives "42".
		/// </summary>
		string GetPrintersInGroup(int iP_ID,PSVCore.ObtavelDatabase pdb)
		{
			
			PSVPrinter printer = m_d.GetPrinter(iP_ID);
			if(printer.Type != 0)
				return printer.PrintersCSV();
			else
				return iP_ID.ToString();
		}


	}
}
