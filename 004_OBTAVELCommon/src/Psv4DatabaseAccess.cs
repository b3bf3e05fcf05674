using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Access wrapper. DbName is the .mdb file path, and that single file is the whole database.
    /// </summary>
    public class Psv4DatabaseAccess : Psv4Database
    {
        /// <summary>
        /// Contructs a Psv4DatabaseAccess instance.
        /// </summary>
        /// <param name="connection">The native database connection string.</param>
        internal Psv4DatabaseAccess(string connection)
            : base(PSVDBType.AccessDb, connection)
        {
            // Keys are looked up in lower case. A connection string without a Data Source throws.
            Dictionary<string, string> params2 = PsvDatabase.GetConnStrParams(connection);

            if (!(params2.ContainsKey("data source")))
            {
                throw new ArgumentException("The connection string must contain a 'Data Source' parameter.");
            }

            // Lowercased with the invariant culture. This also lets a path ending in .MDB match
            // the case-sensitive Replace in CreateSchema.
            _DbName = params2["data source"].ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Contructs a Psv4DatabaseAccess instance.
        /// </summary>
        /// <param name="dbParams">Parameters for new database creation/migration.</param>
        internal Psv4DatabaseAccess(PsvDatabaseParams dbParams)
            : base(PSVDBType.AccessDb, dbParams)
        {
            // Without dbParams the file is psv.mdb in the data directory; otherwise the base
            // constructor takes DbName from dbParams. Either way the connection string is derived
            // from the name.
            if (dbParams == null)
            {
                // new access database at default DB location
                _DbName = PsvConfig.DataDirectory + @"\psv.mdb";
            }
            _ConnectionString = PsvDatabaseAccess.GetConnectionString(DbName);
        }

        /// <summary>
        /// Copies data from another PSV native database to this one, trimming as necessary.
        /// </summary>
        /// <returns>The trimmed database.</returns>
        public override Psv4Database Trim(PsvDatabaseParams dbParams)
        {
            #region Backup

            // Trim works in place: the current file is backed up, recreated and refilled from the
            // backup. The backup path is both the copy source and the restore point if anything
            // below fails.
            string backupPath = Backup();
            #endregion

            try
            {
                #region Copy Data From Source To Copy

                // create schema
                CreateSchema(false, false);

                // copy all data besides VarLog
                //  open backup

                Psv4Database sourceDb = Psv4Database.Load(this.DbType, new PsvDatabaseParams(backupPath));

                sourceDb.AttachEventsTo(this);

                // VarLog is left out here and refilled by CopyTrimmedDataFrom. The copy runs
                // without indexes, and the UpdateSchema(true) call afterwards builds them.
                CopyDataFrom(sourceDb, new List<string>() { "VarLog" });

                // copy from backup
                CopyTrimmedDataFrom(sourceDb);

                // Ensure DirUser3 exists
                UpdateSchema(true);
                #endregion
            }
            catch (System.Exception e)
            {
                #region Restore From Backup
                // Any failure, including a cancelled trim, restores the backup and then rethrows
                // the original exception. A failed restore is only reported.
                try
                {
                    ReportStatus("Reverting back to original database...");
                    Restore(backupPath);
                    ReportStatus("Revert succeeded.");
                }
                catch (System.Exception)
                {
                    ReportStatus("Failed to restore from backup: " + e.Message);
                }
                #endregion //Restore From Backup
                throw (e);
            }

            return (this);
        }

        /// <summary>
        /// Creates a new PSV database instance.
        /// </summary>
        /// <param name="createIndexes">Flag indicating whether to create indexes with the database.</param>
        /// <param name="copyTemplateData">Flag indicating whether to copy template data to the new database.</param>
        internal override void CreateSchema(bool createIndexes, bool copyTemplateData)
        {
            base.ReportStatus("Creating database schema...");

            // The template path swaps .mdb for template.mdb, so ...\psv.mdb becomes
            // ...\psvtemplate.mdb.
            _ConnectionString = PsvDatabaseAccess.Create(this.DbName, this.DbName.Replace(".mdb", "template.mdb"), true);

            DbSchemaUpdator dbs = new DbSchemaUpdator { LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp };
            dbs.AttachEventsTo(this);

            {
                // in this version of Access and SQL Server schema is the same, so do Access first to preserve
                // for some of the following update steps which are not implemented in DB_Schema.cs
                if (!createIndexes)
                {
                    // Indexes from the template file are dropped so the following bulk copy runs
                    // against a bare schema.
                    new DbSchemaUpdator().DropIndexes(DbType, ConnectionString);
                }
                dbs.SynchronizeSchemas(PSVDBType.Schema, null, PSVDBType.AccessDb, this.ConnectionString, createIndexes);
            }
        }

        /// <summary>
        /// Gets the physical paths of files used by the database.
        /// </summary>
        /// <returns>A list of physical paths of files used by the database.</returns>
        public override List<string> GetPhysicalPaths()
        {
            return new List<string>() { this.DbName };
        }

        protected override string GetNativeBackupFilePath()
        {
            return (base.GetBackupFilePath("mdb"));
        }

        public override void UpdateSchema(bool dropOldObjects, bool syncWithDataDict)
        {
            // Backs up before obsolete objects are dropped. MigrateTo passes true, so every
            // migration from Access writes a backup first.
            if (dropOldObjects)
            {
                this.Backup();
            }

            base.UpdateSchema(dropOldObjects, syncWithDataDict);
        }

        /// <summary>
        /// Ensures that this database file exists; creates it if it doesn't.
        /// </summary>
        public void EnsureDbExists()
        {
            // Checks only that the file exists, not that its schema is current.
            if (!(File.Exists(DbName)))
            {
                CreateSchema(true, true);
            }
        }
    }
}
