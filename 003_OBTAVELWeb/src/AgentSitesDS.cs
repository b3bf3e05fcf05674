/*
 * Builds the agent-site table for one site filter, then finishes and filters it in memory.
 * GetAgentSites reads distinct rows from AgentSite and adds two text columns. It then works out,
 * for each row, the days since its latest data post and whether that counts as active. Rows that
 * fail the name search or the chosen activity option are removed before the table is returned.
 */
using System;
using System.Collections.Generic;
using PSVCore;
using System.Data;
using OBTAVEL.Common;
using OBTAVEL.Common.Database.Tables;
using Strings = PSVCore.DDK;

namespace OBTAVEL.Web
{
    class AgentSitesDS
    {
		PsvDatabase m_objPDB;
		private int m_iLanguageId = 0;

		public AgentSitesDS(PsvDatabase pdb, int languageId)
		{
            this.m_objPDB = pdb;
			this.m_iLanguageId = languageId;
		}

		public DataTable GetAgentSites(string strSearch, int iDaysForActivityCriteria, int iActivityOptionSelected, int iSite)
		{
			DataSet objDS = new DataSet();

			var objSql = m_objPDB.DotSql.Select.Distinct.Fld("ComputerName").CM.Fld("ID").CM.Fld("Version").CM.Fld("FirstDataPosted").CM.Fld("LatestDataPosted").From.Tbl("AgentSite");
   			// Filter by Site
			if (iSite != 0)
			{
                objSql = objSql.Where.Fld("RS_ID").EQ.Val(iSite);
			}
			else
			{
                // With no site chosen (0), rows whose RS_ID is 0 or NULL are kept, so both mean
                // "no site" here.
                objSql = objSql.Where.Fld("RS_ID").EQ.Val(0).Or.Fld("RS_ID").Is.Null;
			}
			objSql.Fill(objDS);
			objDS.Tables[0].Columns.Add("Days Since");
			objDS.Tables[0].Columns.Add("Active");
			bool bRemove = false;
			// Walking backwards means removing row i never shifts a row that is still to be
			// visited.
			for (int i = objDS.Tables[0].Rows.Count-1; i >= 0; i--)
			{
				bRemove = false;
				//Remove if not matching serach criteria
				if (!string.IsNullOrEmpty(strSearch))
				{
					if (objDS.Tables[0].Rows[i]["ComputerName"] == null || ((string)objDS.Tables[0].Rows[i]["ComputerName"]).IndexOf(strSearch, StringComparison.InvariantCultureIgnoreCase) < 0)
					{
						bRemove = true;
					}
				}
				// Check Acitivity
				int? iDaysSince = null;
				DateTime dtLatestDataPosted = DateTime.MinValue;
				bool bActive = false;
				if (!(objDS.Tables[0].Rows[i]["LatestDataPosted"] is DBNull))
				{
					dtLatestDataPosted = (DateTime)objDS.Tables[0].Rows[i]["LatestDataPosted"];
					TimeSpan objTimeSpan = DateTime.Now - dtLatestDataPosted;

					iDaysSince = objTimeSpan.Days;
					// TimeSpan.Days truncates. With a criteria of 7, a post 7 days 23 hours ago is
					// active and one 8 days ago is not. Rows that never posted stay inactive with
					// a blank Days Since.
					if (iDaysSince <= iDaysForActivityCriteria && iDaysSince.HasValue) bActive = true;
				}
				
				objDS.Tables[0].Rows[i]["Days Since"] = !iDaysSince.HasValue ? string.Empty : iDaysSince.Value.ToString();
				if (bActive)
				{
					objDS.Tables[0].Rows[i]["Active"] = PsvConfig.StringName((int)Strings.Yes_Active,this.m_iLanguageId);
				}
				else
				{
					objDS.Tables[0].Rows[i]["Active"] = PsvConfig.StringName((int)Strings.No_Inactive, this.m_iLanguageId);
				}
				//Check Activity filter
				if ( (iActivityOptionSelected == 1 && !bActive) ||
                     (iActivityOptionSelected == 2 && bActive != false) )
				{
					bRemove = true;
				}
				//Object is no longer valid => remove
				if (bRemove) objDS.Tables[0].Rows.Remove(objDS.Tables[0].Rows[i]);
			}
			return objDS.Tables[0];

		}
    }
}
