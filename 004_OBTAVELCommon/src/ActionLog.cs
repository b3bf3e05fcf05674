/*
 * Records runs of scheduled actions in the ActionLog table. InsertStart adds a row with status 0
 * and returns its ID, then UpdateDone or UpdateError sets the final status and message. Insert and
 * Update log database errors and swallow them. A failed insert returns 0, which Update then
 * ignores.
 */
using System;
using PSVCore;

namespace OBTAVEL.Common
{
    public class ActionLog
    {
        public int ID;
        public int iType;
        public int SC_ID;
        public string SiteName;

        public int Status; // 0=Running, 1=Done, -1=Error
        public string Message;
        public System.DateTime? Started;
        public System.DateTime? Finished;

        /// <summary>
        /// Maps the reader's current row; the DateTime column is read as Finished, and SiteName is
        /// read only when the query selected it.
        /// </summary>
        public static ActionLog Read(ObtavelDatabase pdb, bool readSiteName)
        {
            return new ActionLog
            {
                ID = pdb.ReadInt0("Id"),
                Started = pdb.ReadDtn("Started"),
                Finished = pdb.ReadDtn("DateTime"),
                SC_ID = pdb.ReadInt0("SC_ID"),
                iType = pdb.ReadInt0("Type"),
                Status = pdb.ReadInt0("Status"),
                Message = pdb.ReadStrE("Message"),
                SiteName = readSiteName ? pdb.ReadStrE("SiteName") : null
            };
        }

        private static string TrimString(string s, int len)
        {
            return s == null ? null : s.Left(len);
        }

        public static int Insert(ObtavelDatabase pdb, int SiteID, int SC_ID, int Type, int Status, string Message)
        {
            try
            {
                int iID = pdb.GetNextID("ActionLog", "ID");
                System.DateTime dt = System.DateTime.Now;
                // Started and DateTime both get the insert time, and Update later moves only
                // DateTime. The message passes through TrimString with a 255 limit, and null stays
                // null.
                pdb.Insert("ActionLog", "ID", iID, "Started", dt, "DateTime", dt,
                    "RS_ID", SiteID, "SC_ID", SC_ID, "Type", Type,
                    "Status", Status, "Message", TrimString(Message, 255)).Exec();
                return iID;
            }
            catch (System.Exception e)
            {
                TraceUtil.LogError(e);
                return 0;
            }
        }

        public static void Update(ObtavelDatabase pdb, int id, int Status, string Message)
        {
            try
            {
                // ID 0 is what Insert returns on failure, so there is no row to update.
                if (id == 0) return;
                pdb.DotSql.Update.Tbl("ActionLog").Set.Fld("DateTime").EQ.Val(System.DateTime.Now).CM.Fld("Status").EQ.Val(Status).CM.Fld("Message").EQ.Val(TrimString(Message, 255)).Where.Fld("ID").EQ.Val(id).Exec();
            }
            catch (System.Exception e)
            {
                TraceUtil.LogError(e);
            }
        }

        public static int InsertStart(ObtavelDatabase pdb, int scheduleId, int type)
        {
            // Site 0, status 0 and no message.
            return Insert(pdb, 0, scheduleId, type, 0, null);
        }

        public static void UpdateDone(ObtavelDatabase pdb, int id)
        {
            Update(pdb, id, 1, null);
        }

        public static void UpdateError(ObtavelDatabase pdb, int id, System.Exception ex)
        {
            Update(pdb, id, -1, ex.Message);
        }
    }
}
