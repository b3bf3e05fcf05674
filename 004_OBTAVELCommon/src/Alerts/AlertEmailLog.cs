/*
 * Maps rows of the AlertEmailLog table to and from a Data object through the PSVCore query
 * builder, with one row for each attempt to email an alert event to a user. Fields creates one
 * shared DbField per column, and those definitions drive the schema, the insert and update
 * statements and the row reader. A row is identified by alert event, user and attempt time
 * together, so Update must be given the same Attempted value that Insert wrote. Select and
 * SelectStatus return only the newest attempt, while Enum4PrinterDateRange streams every attempt
 * in a range with user and event columns attached.
 */
using System;
using System.Collections.Generic;
using PSVCore;
using System.Collections;
using System.Data.SqlClient;

namespace OBTAVEL.Common.Alerts
{
    public class AlertEmailLog : ObtavelCoreBase
    {
        public const string _TableName = "AlertEmailLog";

        #region Fields

        /// <summary>
        /// Each property builds its DbField on first access and then returns the cached instance;
        /// the 255 given for Error is the maxLen that TrimStr cuts to.
        /// </summary>
        public class Fields
        {
            public static DbField AlertEventLogID { get { return _AlertEventLogID ?? (_AlertEventLogID = new DbField("AlertEventLogID", DType.Int, 4)); } }
            public static DbField U_ID { get { return _U_ID ?? (_U_ID = new DbField("U_ID", DType.Int, 4)); } }
            public static DbField Attempted { get { return _Attempted ?? (_Attempted = new DbField("Attempted", DType.DateTime, 8)); } }
            public static DbField State { get { return _Status ?? (_Status = new DbField("State", DType.Int, 4)); } }
            public static DbField Error { get { return _Error ?? (_Error = new DbField("Error", DType.NVarChar, 255, true)); } }

            private static DbField _AlertEventLogID;
            private static DbField _U_ID;
            private static DbField _Attempted;
            private static DbField _Status;
            private static DbField _Error;
        }

        #endregion

        #region Data

        public class Data
        {
            public int AlertEventLogID;
            public int U_ID;
            public DateTime Attempted;
            public States State;
            public string Error;

            /// <summary>
            /// Stays null until Other is first read, so rows without extra columns allocate no
            /// dictionary.
            /// </summary>
            Dictionary<string, object> _other;
            /// <summary>
            /// To add other columns to this object, so that they can be accessed from the 
            /// end user
            /// </summary>
            public Dictionary<string, object> Other { get { return _other ?? (_other = new Dictionary<string, object>()); } }

            public Data(int AlertEventLogID, int U_ID, DateTime Attempted, States State, string Error)
            {
                this.AlertEventLogID = AlertEventLogID;
                this.U_ID = U_ID;
                this.Attempted = Attempted;
                this.State = State;
                this.Error = Error;
            }

            public Data()
            {
            }

            /// <summary>
            /// Null or empty text marks the attempt Sent and any other text marks it Failed; this
            /// method never sets Attempt.
            /// </summary>
            public void UpdateErrorStatus(string Error)
            {
                this.Error = Error;
                State = string.IsNullOrEmpty(Error) ? States.Sent : States.Failed;
            }
        }

        #endregion

        #region Opers

        /// <summary>
        /// The index named PK spans three columns, so two attempts for the same event and user are
        /// told apart only by their Attempted value.
        /// </summary>
        public static PSVCore.DbTable GetSchema()
        {
            return new PSVCore.DbTable(_TableName)
                .Add(Fields.AlertEventLogID)
                .Add(Fields.U_ID)
                .Add(Fields.Attempted)
                .Add(Fields.State)
                .Add(Fields.Error)
                .AddIndex("PK", true, true, new List<string>() { Fields.AlertEventLogID.name, Fields.U_ID.name, Fields.Attempted.name });
        }

        /// <summary>
        /// Writes all five columns and returns whatever Exec returns; the error text is shortened
        /// by TrimStr first.
        /// </summary>
        public static int Insert(ObtavelDatabase pdb, Data data)
        {
            return pdb
                .Insert(_TableName
                    , Fields.AlertEventLogID, data.AlertEventLogID
                    , Fields.U_ID, data.U_ID
                    , Fields.Attempted, data.Attempted
                    , Fields.State, data.State
                    , Fields.Error, TrimStr(Fields.Error, data.Error)
                    )
                .Exec();
        }

        /// <summary>
        /// Only State and Error change, and only on the row whose event, user and attempt time all
        /// match, so Attempted must equal the stored value exactly.
        /// </summary>
        public static int Update(ObtavelDatabase pdb, Data data)
        {
            return pdb
                .Update(_TableName
                    , Fields.State, data.State
                    , Fields.Error, TrimStr(Fields.Error, data.Error)
                    )
                .Where.Fld(Fields.AlertEventLogID).EQ.Int(data.AlertEventLogID)
                .And.Fld(Fields.U_ID).EQ.Val(data.U_ID)
                .And.Fld(Fields.Attempted).EQ.Val(data.Attempted)
                .Exec();
        }

        /// <summary>
        /// Null and empty values pass through unchanged; for example, a 300-character error becomes
        /// its first 255 characters for the Error column.
        /// </summary>
        private static string TrimStr(DbField df, string value)
        {
            if (!string.IsNullOrEmpty(value) && value.Length > df.maxLen)
                return value.Left(df.maxLen);
            return value;
        }

        /// <summary>
        /// Top(1) with Attempted descending picks the newest attempt; returns null when the event
        /// and user have no rows.
        /// </summary>
        public static Data Select(ObtavelDatabase pdb, int AlertEventLogID, int U_ID)
        {
            pdb.DotSql.Select.Top(1).All
                .From.Tbl(_TableName)
                .Where.Fld(Fields.AlertEventLogID).EQ.Int(AlertEventLogID)
                .And.Fld(Fields.U_ID).EQ.Int(U_ID)
                .OrderBy.Fld(Fields.Attempted).Desc
                .GetReader();
            // Read takes its values from the reader that GetReader just opened on the same pdb.
            if (pdb.Read()) return Read(pdb);
            return null;
        }

        /// <summary>
        /// State is cast from the stored int without a range check, so a number outside the enum
        /// becomes an undeclared States value.
        /// </summary>
        private static Data Read(ObtavelDatabase pdb)
        {
            return new Data()
            {
                AlertEventLogID = pdb.ReadInt0(Fields.AlertEventLogID),
                U_ID = pdb.ReadInt0(Fields.U_ID),
                Attempted = pdb.ReadDt(Fields.Attempted),
                State = (States)pdb.ReadInt0(Fields.State),
                Error = pdb.ReadStrN(Fields.Error),
            };
        }

        /// <summary>
        /// When there are several attempts, the status of the newest one is returned.
        /// </summary>
        public static int? SelectStatus(ObtavelDatabase pdb, int AlertEventLogID, int U_ID)
        {
            pdb.DotSql.Select.Top(1).Fld(Fields.State)
                .From.Tbl(_TableName)
                .Where.Fld(Fields.AlertEventLogID).EQ.Int(AlertEventLogID)
                .And.Fld(Fields.U_ID).EQ.Int(U_ID)
                .OrderBy.Fld(Fields.Attempted).Desc
                .GetReader();
            // Returns the state as an int, not as States, so callers compare it with a cast such
            // as (int)States.Sent.
            if (pdb.Read()) return pdb.ReadIntN(Fields.State.name);
            return null;
        }

        /// <summary>
        /// As an iterator, this method builds and runs no query until enumeration starts, and it
        /// produces rows one at a time.
        /// </summary>
        public static IEnumerable<Data> Enum4PrinterDateRange(ObtavelDatabase pdb, int iP_ID, DateTime? dtFrom, DateTime? dtTo)
        {
            DotSqlBuilder sql = pdb.DotSql.Select.All
                .From.Tbl(_TableName);

            // Left joins keep attempts whose user or event row is missing, so Name and Value may
            // have nothing to read.
            sql = sql.LeftJoin.Tbl("User").On.Fld("User", "U_ID").EQ.Fld(_TableName, "U_ID");

            // A P_ID of 0 means every printer; the printer filter is only added when
            // filtering by printer.
            sql = sql.LeftJoin.Tbl("AlertEventLog").On.Fld(_TableName, Fields.AlertEventLogID.name).EQ.Fld("AlertEventLog", "ID");
            if (iP_ID != 0)
            {
                sql = sql.Util.AndWhere().Fld("AlertEventLog", "P_ID").EQ.Int(iP_ID);
            }
            if (dtFrom.HasValue)
            {
                // Both bounds are optional and inclusive; with neither given, no date filter is
                // added.
                sql = sql.Util.AndWhere().Fld(_TableName, Fields.Attempted.name).GE.Val(dtFrom);
            }
            if (dtTo != null)
            {
                sql = sql.Util.AndWhere().Fld(_TableName, Fields.Attempted.name).LE.Val(dtTo);
            }
            // Sorts oldest first, the reverse of the order Select and SelectStatus use.
            sql = sql.OrderBy.Fld(_TableName, Fields.Attempted.name);

            sql.GetReader();
            while (pdb.Read())
            {
                Data ael = Read(pdb);
                // Callers look up the joined columns by these exact keys in Other.
                ael.Other["User.Name"] = pdb.ReadStrE("Name");
                ael.Other["AlertEventLog.Value"] = pdb.ReadStrE("Value");
                yield return ael;
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// Stored in the State column as its underlying int: Attempt is 0, Sent is 1 and Failed is
        /// 2. Reordering these members would change what existing rows mean.
        /// </summary>
        public enum States
        {
            /// <summary>
            /// Email processor has picked up an alert event, and is trying to deliver the event
            /// </summary>
            Attempt,
            /// <summary>
            /// The email has been sent successfully
            /// </summary>
            Sent,
            /// <summary>
            /// There was an error sending email.  In this case, <see cref="Error"/> will contain 
            /// the error message in human-readable form.
            /// </summary>
            Failed,
        }

        #endregion
    }
}
