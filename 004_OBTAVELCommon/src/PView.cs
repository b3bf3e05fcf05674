using System;
using System.Collections.Generic;
using PSVCore;
using System.Data.Common;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Holds one row of the PView table: static field descriptors define the schema, and a static
    /// list caches every row once it has been read.
    /// </summary>
    class PView
    {
        public static string TableName = "PView";

        public static DbField dfID = new DbField("ID", DType.Int, 4, false);
        public static DbField dfName = new DbField("Name", DType.String, 100, false);
        public static DbField dfPKeys = new DbField("PKeys", DType.String, 255, true);
        public static DbField dfGKey = new DbField("GKey", DType.Int, 4, true);
        public static DbField dfStatus = new DbField("Status", DType.Int, 4, true);
        public static DbField dfUpdated = new DbField("Updated", DType.Date, 8, false);
        public static DbField dfU_ID = new DbField("U_ID", DType.Int, 4, true);

        /// <summary>
        /// Add2Schema passes these arrays, so the table's column list and its primary key (ID
        /// alone) come from here.
        /// </summary>
        public static DbField[] dfaAllFields = new DbField[] { dfID, dfName, dfPKeys, dfGKey, dfStatus, dfUpdated, dfU_ID };
        public static DbField[] dfaPKFields = new DbField[] { dfID };
        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
        {
            DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
        }
        public int ID { get; set; }
        public string Name { get; set; }
        public string PKeys { get; set; }
        public int? GKey { get; set; }
        public int Status { get; set; }
        public int U_ID { get; set; }
        public DateTime Updated { get; set; }
        /// <summary>
        /// Stays null until the first EnumPViews run loads it; Insert appends to it only after
        /// that.
        /// </summary>
        static List<PView> lPViews = null;
        public static IEnumerable<PView> EnumPViews()
        {
            // The table is read once per process; later changes made outside Insert are not seen
            // by the cache.
            if (lPViews == null)
            {
                lPViews = new List<PView>();

                // The connection is disposed as soon as the rows are read, so callers only see the
                // cached list afterwards.
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    pdb.DotSql.Select.All.From.Tbl(TableName).GetReader();
                    while (pdb.Read())
                    {
                        PView pv = new PView();

                        // Updated is not read here, so cached views keep its default value;
                        // Update leaves a default Updated unwritten.
                        pv.ID = pdb.ReadInt0(dfID);
                        pv.Name = pdb.ReadStrN(dfName);
                        pv.PKeys = pdb.ReadStrN(dfPKeys);
                        // GKey is nullable, so a missing value stays null rather than becoming 0.
                        pv.GKey = pdb.ReadIntN(dfGKey.name);
                        pv.Status = pdb.ReadInt0(dfStatus);
                        pv.U_ID = pdb.ReadInt0(dfU_ID);
                        lPViews.Add(pv);
                    }
                }
            }
            // Being an iterator, the load runs on the first MoveNext, not at the call; calling
            // Insert while this loop runs over the loaded list makes List enumeration throw.
            foreach (PView p in lPViews)
            {
                yield return p;
            }
        }
        public void Insert(ObtavelDatabase pdb)
        {
            // The ID comes from GetNextID just before the insert, and Updated is set to the
            // current time, so an inserted row always carries a timestamp.
            ID = pdb.GetNextID(TableName, dfID.name);
            Updated = DateTime.Now;
            // The array alternates field descriptor and value.
            int rowsaffected = pdb.Insert(TableName, new object[] { dfID, ID, dfName, Name, dfPKeys, PKeys,
                dfGKey, GKey, dfStatus, Status, dfUpdated, Updated, dfU_ID, U_ID }).Exec();
            // On any count but one the method throws before the cache is touched.
            if (rowsaffected != 1)
                throw new ApplicationException("DB Insert to " + TableName);
            if (lPViews != null)
                lPViews.Add(this);
        }
        public void Update(ObtavelDatabase pdb)
        {
            // Updated is written as held unless it is still the default, in which case the stored
            // value is kept. Update does not refresh it, and it does not touch the cache.
            object[] flds = Updated == default(DateTime)
                ? new object[] { dfName, Name, dfPKeys, PKeys, dfGKey, GKey, dfStatus, Status, dfU_ID, U_ID }
                : new object[] { dfName, Name, dfPKeys, PKeys, dfGKey, GKey, dfStatus, Status, dfUpdated, Updated, dfU_ID, U_ID };
            // Matches the row by ID; the affected row count is not checked.
            pdb.Update(TableName, flds).
                Where.Fld(dfID.name).EQ.Int(ID).Exec();
        }
    }
}
