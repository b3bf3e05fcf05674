/*
 * Wraps a SQL Server Compact database file, whose database name is the file path and which has no
 * server, admin login or user to manage. Schema creation recreates the file and then synchronizes
 * the schema into it. Trimming and schema updates that drop objects take a file backup first, and
 * a failed trim restores from that backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Common
{
    public class Psv4DatabaseSqlCe : Psv4Database
    {
        internal Psv4DatabaseSqlCe(string connection)
            : base(PSVDBType.SQLCE, connection)
        {
            var dict = PsvDatabase.GetConnStrParams(connection);
            if (!dict.ContainsKey("data source"))
                throw new ArgumentException("The connection string must contain a 'Data Source' parameter.");

            // The path is stored lowercased with the invariant culture.
            _DbName = dict["data source"].ToLower(CultureInfo.InvariantCulture);
        }

        internal Psv4DatabaseSqlCe(PsvDatabaseParams dbParams)
            : base(PSVDBType.SQLCE, dbParams)
        {
            // With null parameters, the file defaults to psv.sdf in the configured data directory.
            if (dbParams == null)
                _DbName = PsvConfig.DataDirectory + "\\psv.sdf";

            _ConnectionString = PsvDatabaseSqlCe.GetConnectionString(DbName);
        }

        /// <summary>
        /// Trims in place: backs up the current file, recreates it empty, copies everything except
        /// VarLog back from the backup, adds the trimmed data and updates the schema. On any
        /// failure it tries to restore the backup and rethrows the original error.
        /// </summary>
        public override Psv4Database Trim(PsvDatabaseParams dbParams)
        {
            string currBackupFile = this.Backup();

            try
            {
                this.CreateSchema(false, false);//creates new database file, overwriting the original
                Psv4Database backup = Psv4Database.Load(this.DbType, new PsvDatabaseParams(currBackupFile));

                backup.AttachEventsTo(this);
                CopyDataFrom(backup, new List<string> { "VarLog" });
                CopyTrimmedDataFrom(backup);
                this.UpdateSchema(true);
            }
            catch (Exception err)
            {
                try
                {
                    this.sts("Reverting back to original database...");
                    this.Restore(currBackupFile);
                    this.sts("Revert succeeded.");
                }
                catch (Exception)
                {
                    // The status message carries the original error's message, not the restore
                    // error.
                    this.sts("Failed to restore from backup: " + err.Message);
                }

                throw err;
            }

            return this;
        }

        internal override void CreateSchema(bool createIndexes, bool copyTemplateData)
        {
            Psv4Database templateDb = null;
            if (copyTemplateData)
                templateDb = Psv4Database.LoadAccessTemplate();

            this.sts("Creating database schema...");
            // Create is passed true, and the connection string it returns replaces the current
            // one.
            _ConnectionString = PsvDatabaseSqlCe.Create(this.DbName, true);

            PSVCore.DbSchemaUpdator updator = new PSVCore.DbSchemaUpdator();
            updator.AttachEventsTo(this);
            updator.LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp;
            updator.SynchronizeSchemas(PSVDBType.Any, null, this.DbType, this.ConnectionString, createIndexes);

            if (copyTemplateData)
                CopyDataFrom(templateDb);
        }

        public override List<string> GetPhysicalPaths()
        {
            List<string> paths = new List<string>();
            // The single file path is the only physical path.
            paths.Add(DbName);
            return paths;
        }

        protected override string GetNativeBackupFilePath()
        {
            // Unlike the SQL Server version, no database-name prefix is added to the path.
            return GetBackupFilePath("sdf");
        }

        public override void UpdateSchema(bool dropOldObjects, bool syncWithDataDict)
        {
            // A backup is taken only when old objects will be dropped; its path is not kept.
            if (dropOldObjects)
                this.Backup();//backup before we start messing around with the db file

            base.UpdateSchema(dropOldObjects, syncWithDataDict);
        }
    }
}
