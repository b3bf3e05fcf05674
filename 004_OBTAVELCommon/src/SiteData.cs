/*
 * Queues received data in the SiteData table and later imports it. SaveReceivedData adds a row
 * with Processed 0. ProcessSiteData takes rows with Processed null or 0, sets them to 1, passes
 * the data to DataServiceUtil.ImportDataXml, then sets them to 2. Afterwards it deletes rows that
 * reached 2 and were received more than seven days earlier. A row left at 1 by a failed import is
 * not picked up again, because the select only takes null or 0.
 */
using System;

using PSVCore;

namespace OBTAVEL.Common
{
    public class SiteData
    {
        const string sTable = "SiteData";

        public static void Add2Schema(DbSchema dbs)
        {
            DbTable dbt = new DbTable(sTable);

            dbt.AddField("ID", DType.Int, 4, false);
            dbt.AddField("RS_ID", DType.Int, 4, true);
            dbt.AddField("Received", DType.DateTime, 8, false);
            dbt.AddField("Processed", DType.Int, 4, true);
            dbt.AddField("Data", DType.Text, 1000000, false);

            dbs.AddTable(dbt);
        }

        public static void SaveReceivedData(string strCompressedData, int iRS_ID)
        {
            using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                // The ID comes from GetNextID before the insert, because the ID column is filled
                // explicitly.
                int iID = pdb.GetNextID(sTable, "ID");
                //insert the data
                pdb.DotSql.Insert.Tbl(sTable)
                                    .LP.Fld("ID").CM.Fld("RS_ID").CM.Fld("Received").CM.Fld("Processed").CM.Fld("Data").RP
                                  .Values.LP.Val(iID).CM.Val(iRS_ID).CM.Val(DateTime.Now).CM.Val(0).CM.Val(strCompressedData).RP
                                  .Exec();
            }
        }

        public static void ProcessSiteData()
        {
            TraceUtil.InstanceLogTrace("ProcessSiteData: Called");
            try
            {
                using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    //get the new data
                    pdb.DotSql.Select.All.From.Tbl(sTable)
                        .Where.Fld("Processed").Is.Null.Or.Fld("Processed").EQ.Val(0)
                        .GetReader();

                    // The select's reader stays open on pdb for the whole loop, so updates and the
                    // import go through a separate handle.
                    while (pdb.Read())
                    {
                        int iID = pdb.ReadInt0("ID");
                        using (ObtavelDatabase dbEp = EditionOption.Current.GetPsvDatabase())
                        {
                            string strData = pdb.ReadStrE("Data");

                            //mark as processing
                            if (iID != 0)
                                dbEp.DotSql.Update.Tbl(sTable).Set.Fld("Processed").EQ.Val(1)
                                        .Where.Fld("ID").EQ.Val(iID).Exec();

                            // If the import throws, the row stays at 1 and the catch below ends
                            // the whole run, leaving later rows for the next call.
                            DataServiceUtil.ImportDataXml(dbEp, strData);

                            //mark as processed
                            if (iID != 0)
                                dbEp.DotSql.Update.Tbl(sTable).Set.Fld("Processed").EQ.Val(2)
                                        .Where.Fld("ID").EQ.Val(iID).Exec();
                        }
                    }
                    // For example, a run now removes finished rows received more than seven days
                    // ago. Rows still at 0 or 1 are kept whatever their age.
                    pdb.DotSql.Delete.Tbl(sTable).
                            Where.Fld("Received").LT.Val(DateTime.Now.AddDays(-7)).
                            And.Fld("Processed").EQ.Val(2)
                            .Exec();
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced, never rethrown, so callers cannot tell a failed run from
                // a successful one.
                TraceUtil.InstanceLogTrace("Error occurred while processing Data from SiteData Table" + ex.Message);
            }
        }
    }
}
