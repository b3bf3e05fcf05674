using System;
using System.Data;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The print queues page's data: the queues that the agents report (PrintQueue table), each
    /// with its agent's computer name.
    /// </summary>
    class PrintQueueDS
    {
		PsvDatabase m_objPDB;
		private int m_iLanguageId = 0;

		public PrintQueueDS(PsvDatabase pdb, int languageId)
		{
			this.m_objPDB = pdb;
			this.m_iLanguageId = languageId;
		}

		/// <summary>
		/// The queues of a site (0 the local one, which takes the queues with no site too), of one
		/// agent when iAgentSite is above 0, and with bActiveOnly only those the agent still
		/// reports (QueueStatus 0).
		/// </summary>
		public DataTable GetPrintQueues(int iSite, int iAgentSite, bool bActiveOnly)
		{
			DataSet objDS = new DataSet();
			string q = WinJobLog.sQueueTable;
			var objSql = m_objPDB.DotSql.Select.Fld(q, "*").CM.Fld("AgentSite", "ComputerName")
				.From.Tbl(q).LeftJoin.Tbl("AgentSite").On.Fld(q, "AgentSite").EQ.Fld("AgentSite", "ID")
				.Where.LP.Fld(q, "RS_ID").EQ.Val(iSite);
			if (iSite == 0)
			{
				objSql = objSql.Or.Fld(q, "RS_ID").Is.Null;
			}
			objSql = objSql.RP;
			if (iAgentSite > 0)
			{
				objSql = objSql.And.Fld(q, "AgentSite").EQ.Val(iAgentSite);
			}
			if (bActiveOnly)
			{
				objSql = objSql.And.Fld(q, "QueueStatus").EQ.Val(0);
			}
			objSql.Fill(objDS);
			return objDS.Tables[0];
		}
    }
}
