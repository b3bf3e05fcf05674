/*
 * Persists alert events in the AlertEventLog table, where each row ties an alert (A_ID) and a
 * printer (P_ID) to an E_ID, an event Key and a Value, and Status tracks whether the event is
 * active or cleared. GetSchema describes the table. Select and GetActive look up existing events,
 * and Insert and Update write an AlertEventLog_Data row. ClearAlert finds the newest row for an
 * alert, printer and key and hands its ID to ClearAlertById, while UpdateStatus changes every
 * still-active event of one alert at once. Enum4PrinterDateRange streams events for a printer and
 * date range. All methods are static and share no state; each works through the database object
 * passed in, and the read helpers take values from that object's current reader row.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace OBTAVEL.Common
{
    public class AlertEventLog : CommonBase
    {
        /// <summary>
        /// Row Status of a usage alert whose supply change is checked on the next match: the row
        /// still active (a cleared one gives way to a new event).
        /// </summary>
        public enum States
        {
            Verified = (int)AlertEventStatus.Active
        }

        /// <summary>
        /// An alert's AlertType as AlertForm stores it: 0 e-mail to a user, 1 a program run at
        /// the alert's Location (the list shows it as "Run: location").
        /// </summary>
        public enum AlertEventAlertType
        {
            User = MsvAlerts.Types.Email,
            RemoteSite = MsvAlerts.Types.ProgramOrLog
        }

        #region Schema

        public const string TableName = "AlertEventLog";

        /// <summary>
        /// Only PageCount, Updated, VarKey, VarVal100, SupplyChanged and SupplyChangeKey are
        /// nullable; every other column is required, so inserts must supply them.
        /// </summary>
        public static PSVCore.DbTable GetSchema()
        {
            PSVCore.DbTable dbtEvent = new PSVCore.DbTable(TableName);
            dbtEvent.AddField("ID", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("A_ID", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("P_ID", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("E_ID", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("Key", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("Value", PSVCore.DType.Str, 50, false);
            dbtEvent.AddField("PageCount", PSVCore.DType.Int, 4, Nullable: true);
            dbtEvent.AddField("Detected", PSVCore.DType.DateTime, 8, false);
            dbtEvent.AddField("Updated", PSVCore.DType.DateTime, 8, Nullable: true);
            dbtEvent.AddField("Repeat", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("Status", PSVCore.DType.Int, 4, false);
            dbtEvent.AddField("VarKey", PSVCore.DType.Int, 4, Nullable: true);
            dbtEvent.AddField("VarVal100", PSVCore.DType.Int, 4, Nullable: true);
            dbtEvent.AddField("SupplyChanged", PSVCore.DType.DateTime, 8, Nullable: true);
            dbtEvent.AddField("SupplyChangeKey", PSVCore.DType.Int, 4, Nullable: true);

            // There is one single-column index each on ID, A_ID and P_ID, matching the lookups
            // below by row ID, alert and printer.
            dbtEvent.AddIndex("ID", false, false, PSVCore.DbSchema.CSV2List("ID"));
            dbtEvent.AddIndex("A_ID", false, false, PSVCore.DbSchema.CSV2List("A_ID"));
            dbtEvent.AddIndex("P_ID", false, false, PSVCore.DbSchema.CSV2List("P_ID"));

            return dbtEvent;
        }

        #endregion

        #region Database level operations

        /// <summary>
        /// Returns the newest event (highest ID) for this printer, E_ID, A_ID and key, whatever its
        /// Status. It returns null when no row matches or when the query throws; in that case the
        /// exception is passed to Engine.LogError.
        /// </summary>
        internal static AlertEventLog_Data Select(PSVCore.ObtavelDatabase pdb, int iPrinterID, 
            StatusAlerts.PSVAlert objAlert, int iAlertEventKey, string strValue, bool bOnlyActive)
        {
            try
            {
                PSVCore.DotSqlBuilder dsb = pdb.DotSql.Select.Top(1).All
                            .From.Tbl(TableName)
                            .Where.Fld("P_ID").EQ.Val(iPrinterID).And.Fld("E_ID").EQ.Val(objAlert.iE_ID).And
                                .Fld("A_ID").EQ.Val(objAlert.iA_ID).And.Fld("Key").EQ.Val(iAlertEventKey);

                dsb = dsb.OrderBy.Fld("ID").Desc;
                dsb.GetReader();

                if (dsb.Read())
                {
                    // ReadOneRecord takes its values from pdb's current row, so it is called only
                    // after a successful Read on the same database object.
                    return ReadOneRecord(pdb);
                }
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);

            }
            return null;
        }

        /// <summary>
        /// Builds the data object from the row pdb is positioned on. VarKey and VarVal100 are read
        /// with ReadIntN, the other integers with ReadInt0, and SupplyChanged and SupplyChangeKey
        /// are not read.
        /// </summary>
        private static AlertEventLog_Data ReadOneRecord(PSVCore.ObtavelDatabase pdb)
        {

            return new AlertEventLog_Data(pdb.ReadInt0("ID"), pdb.ReadInt0("A_ID"),
                    pdb.ReadInt0("P_ID"), pdb.ReadInt0("E_ID"), pdb.ReadInt0("Key"),
                    pdb.ReadStrE("Value"), pdb.ReadInt0("PageCount"), pdb.ReadDt("Detected"),
                    pdb.ReadDt("Updated"), pdb.ReadInt0("Repeat"), pdb.ReadInt0("Status"),
                    pdb.ReadIntN("VarKey"), pdb.ReadIntN("VarVal100"));
        }

        /// <summary>
        /// Rewrites only Value, PageCount, Detected, Updated, Repeat and Status of the row with the
        /// object's ID; the A_ID, P_ID, E_ID, Key and Var columns keep their inserted values.
        /// </summary>
        internal static void Update(PSVCore.ObtavelDatabase pdb, AlertEventLog_Data objAlertEvent)
        {
            PSVCore.TraceUtil.TryLog(delegate()
            {
                pdb.DotSql.Update.Tbl(TableName)
                    .Set.Fld("Value").EQ.Val(objAlertEvent.Value)
                        .CM.Fld("PageCount").EQ.Val(objAlertEvent.PageCount)
                        .CM.Fld("Detected").EQ.Val(objAlertEvent.Detected)
                        .CM.Fld("Updated").EQ.Val(objAlertEvent.Updated)
                        .CM.Fld("Repeat").EQ.Val(objAlertEvent.Repeat)
                        .CM.Fld("Status").EQ.Val(objAlertEvent.Status)
                    .Where.Fld("ID").EQ.Val(objAlertEvent.ID).Exec();
            });
        }

        /// <summary>
        /// The ID column is written from the object rather than generated here, so the caller
        /// chooses it. SupplyChanged and SupplyChangeKey are not part of the insert.
        /// </summary>
        internal static void Insert(PSVCore.ObtavelDatabase pdb, AlertEventLog_Data objAlertEvent)
        {
            PSVCore.TraceUtil.TryLog(delegate()
            {
                pdb.DotSql.Insert.Tbl(TableName)
                        .LP.Fld("ID").CM.Fld("A_ID").CM.Fld("P_ID").CM.Fld("E_ID")
                                .CM.Fld("Key").CM.Fld("Value").CM.Fld("PageCount")
                                .CM.Fld("Detected").CM.Fld("Updated").CM.Fld("Repeat")
                                .CM.Fld("Status").CM.Fld("VarKey").CM.Fld("VarVal100").RP
                    .Values.LP.Val(objAlertEvent.ID).CM.Val(objAlertEvent.A_ID).
                    CM.Val(objAlertEvent.P_ID).CM.Val(objAlertEvent.E_ID).
                    CM.Val(objAlertEvent.AlertEventKey).CM.Val(objAlertEvent.Value).
                    CM.Val(objAlertEvent.PageCount).CM.Val(objAlertEvent.Detected).
                    CM.Val(objAlertEvent.Updated).CM.Val(objAlertEvent.Repeat).
                    CM.Val(objAlertEvent.Status).CM.Val(objAlertEvent.VarKey).
                    CM.Val(objAlertEvent.VarVal100).RP
                    .Exec();
            });
        }

        /// <summary>
        /// Moves every Active event of alert iA_ID, across all printers, to eAlertStatus. The
        /// Status condition leaves rows that are already in another state untouched.
        /// </summary>
        public static void UpdateStatus(PSVDB pdb, int iA_ID, AlertEventLog_Status eAlertStatus)
        {
            PSVCore.TraceUtil.TryLog(delegate()
            {
                pdb.db.DotSql.Update.Tbl(TableName).Set.Fld("Status").EQ.Val((int)eAlertStatus)
                            .Where.Fld("A_ID").EQ.Val(iA_ID).And.Fld("Status").EQ.Val((int)AlertEventLog_Status.Active).Exec();
            });
        }

        #endregion

        /// <summary>
        /// Clears the newest event row for this alert, printer and key. It returns the count
        /// ClearAlertById gives, or 0 when it returns early or no row matches.
        /// </summary>
        public static int ClearAlert(PSVCore.ObtavelDatabase pdb, int iPrinterID, int iKey, 
                    string strValue, bool bAllDataCollected, bool bUsageAlert, StatusAlerts.PSVAlert objAlert)
        {
            int changed = 0;
            PSVCore.TraceUtil.TryLog(delegate()
            {
                //check if the printer is actually printing something before we clear the alert
                int i = 0;
                // For example, strValue "-1" with bAllDataCollected false returns 0 and leaves the
                // row as it is. "-1" with bAllDataCollected true, "15" and any non-numeric text
                // all go on to the clear step.
                if (int.TryParse(strValue, out i))
                {
                    if (i < 0 && !bAllDataCollected)
                    {
                        return;
                    }
                }

                // The newest row is picked regardless of its Status, so a row that is already
                // cleared gets its Updated time set again.
                pdb.DotSql.Select.Top(1).Fld("ID")
                            .From.Tbl(TableName)
                            .Where.Fld("A_ID").EQ.Int(objAlert.iA_ID).And.Fld("P_ID").EQ.Val(iPrinterID)
                                .And.Fld("Key").EQ.Val(iKey)
                            .OrderBy.Fld("ID").Desc
                            .GetReader();

                if (pdb.Read())
                {
                    int id = pdb.ReadInt0("ID");
                    changed = AlertEventLog.ClearAlertById(pdb, id, null, null);
                }

            });
            return changed;
        }

        /// <summary>
        /// Sets Status to Cleared and Updated to the local current time, and writes the supply
        /// change time and key only when they are given. Passing nulls therefore keeps any earlier
        /// supply values; the method returns what Exec returns for the update.
        /// </summary>
        public static int ClearAlertById(PSVCore.ObtavelDatabase pdb, int alertEventLogid, DateTime? SupplyChanged = null, int? SupplyChangeKey = null)
        {
            PSVCore.DotSqlBuilder dsb = pdb.DotSql.Update.Tbl(TableName)
                .Set.Fld("Status").EQ.Val((int)AlertEventLog_Status.Cleared)
                .CM.Fld("Updated").EQ.Val(DateTime.Now);
            if (SupplyChanged != null)
                dsb = dsb.CM.Fld("SupplyChanged").EQ.Val(SupplyChanged);

            if (SupplyChangeKey != null)
                dsb = dsb.CM.Fld("SupplyChangeKey").EQ.Val(SupplyChangeKey);

            dsb = dsb.Where.Fld("ID").EQ.Int(alertEventLogid);

            return dsb.Exec();
        }

        public static Dictionary<string, int> GetActive(PSVCore.ObtavelDatabase pdb, int iP_ID, 
                    bool bIncludeValue, StatusAlerts.PSVAlert objAlert)
        {
            Dictionary<string, int> dActiveAlerts = new Dictionary<string, int>();

            PSVCore.TraceUtil.TryLog(delegate()
            {
                // Maps each Active event of this printer and alert to its ID, keyed by the Key
                // number alone or, with bIncludeValue, by Key and Value joined with a comma. For
                // example, Key 5 with Value "80" gives "5" or "5,80". The query has no ORDER BY,
                // so when two active rows produce the same string, the one read last wins.
                DbDataReader dbr = pdb.DotSql.Select.Fld("Key").CM.Fld("Value").CM.Fld("ID")
                    .From.Tbl(TableName).Where.Fld("Status").EQ.Val((int)AlertEventLog_Status.Active)
                        .And.Fld("P_ID").EQ.Val(iP_ID).And.Fld("A_ID").EQ.Val(objAlert.iA_ID).GetReader();
                while (dbr.Read())
                {
                    string s = pdb.ReadInt0("Key").ToString();
                    if (bIncludeValue)
                        s = s + "," + dbr.GetValue(1).ToString();
                    dActiveAlerts[s] = pdb.ReadInt0("ID");
                }
            });

            return dActiveAlerts;
        }

        /// <summary>
        /// As an iterator, this runs nothing until enumeration starts. Events are then read one at
        /// a time as the caller advances, through pdb's reader.
        /// </summary>
        public static IEnumerable<AlertEventLog_Data> Enum4PrinterDateRange(PSVCore.ObtavelDatabase pdb, int iP_ID, DateTime? dtFrom, DateTime? dtTo)
        {
            List<int> deletedAlerts = new List<int>();
            // Collects the A_ID of each Alert row whose State is not NOT_SAVED or is null.
            DbDataReader dbr = pdb.DotSql.Select.Fld("A_ID").From.Tbl("Alert").Where.Fld("State").NE.Val((int)AlertState.NOT_SAVED).Or.Fld("State").Is.Null.GetReader();
            while (dbr.Read())
            {
                int iID = dbr.GetInt32(0);
                deletedAlerts.Add(iID);
            }
            PSVCore.DotSqlBuilder dsb = pdb.DotSql.Select.All.From.Tbl(TableName);


            // An iP_ID of 0 adds no printer filter. Each bound that is given adds an inclusive
            // condition on Detected, so equal from and to values return only events detected at
            // exactly that time.
            if (iP_ID != 0)
            {
                dsb = dsb.Util.AndWhere().Fld("P_ID").EQ.Int(iP_ID);
            }

            if (dtFrom != null)
            {
                dsb = dsb.Util.AndWhere().Fld("Detected").GE.Val(dtFrom);
            }
            if (dtTo != null)
            {
                dsb = dsb.Util.AndWhere().Fld("Detected").LE.Val(dtTo);
            }

            dsb = dsb.OrderBy.Fld("Detected");
            dsb.GetReader();

            while (pdb.Read())
            {
                AlertEventLog_Data aed = ReadOneRecord(pdb);
                // An event whose A_ID was not collected above is yielded with Status set to 2 in
                // the returned object only; the table row is not changed.
                if (!deletedAlerts.Contains(aed.A_ID) && aed.Status != 2)
                {
                    aed.Status = 2;
                }
                yield return aed;
            }
        }
    }
}
