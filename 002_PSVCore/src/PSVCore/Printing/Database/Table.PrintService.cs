/*
 * Describes the PrintService database table (its name, typed columns and primary key) and a hook
 * that registers it in a DbSchema, next to instance fields holding one print service's settings.
 * Add2Schema hands the static column arrays to DbSchema.Add2Schema. Static initializers run in
 * textual order, so those arrays are filled before any call can use them.
 */
using System;

namespace PSVCore.Printing.Database
{
    public class PrintService
    {
        #region Table Information #####################
        public static string TableName = "PrintService";

        public static DbField dfID = new DbField("ID", DType.INT, 4, false);
        public static DbField dfName = new DbField("Name", DType.STRING, 100, false);
        public static DbField dfPKeys = new DbField("PKeys", DType.STRING, 255, true);
        public static DbField dfGKey = new DbField("GKey", DType.INT, 4, true);
        public static DbField dfStatus = new DbField("Status", DType.INT, 4, true);
        public static DbField dfUpdated = new DbField("Updated", DType.DATETIME, 8, false);
        public static DbField dfU_ID = new DbField("U_ID", DType.INT, 4, true);

        /// <summary>
        /// Only columns listed here, in this order, reach the schema, so a new DbField declared
        /// above is ignored until it is added.
        /// </summary>
        public static DbField[] dfaAllFields =  { dfID, dfName, dfPKeys, dfGKey, dfStatus, dfUpdated, dfU_ID };
        public static DbField[] dfaPKFields =   { dfID };

        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype) {
            DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
        }

        public enum States { Active, Inactive }
        #endregion Table Information #####################

        public int AgentID;
        public int ServiceID;
        public string UserNames;
        public string ComputerNames;

        public string Models;
        public int P_ID;
        /// <summary>
        /// Starts at 9100 unless the caller assigns another port.
        /// </summary>
        public int Port = 9100;
        /// <summary>
        /// Active is the enum's zero value, so a new instance starts as Active.
        /// </summary>
        public PrintService.States State;

        public DateTime Updated;
    }
}
