using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using PSVCore;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Base for the engine wrappers. Subclasses fill _DbName and _ConnectionString in their
    /// constructors, and the static Load methods pick the subclass from PSVDBType.
    /// </summary>
    public abstract class Psv4Database : PsvCoreBase
    {
        #region Properties

        protected string _ConnectionString;
        /// <summary>
        /// Gets the native database connection string used by this database object.
        /// </summary>
        public string ConnectionString
        {
            get { return _ConnectionString; }
        }

        protected string _DbName;
        /// <summary>
        /// Gets the name of the native database.  In the case of Access, this is the physical path
        /// to the .mdb file.  In the case of SQL Server, this is the database name only.
        /// </summary>
        public string DbName
        {
            get { return _DbName; }
        }

        private PSVDBType _DbType;
        /// <summary>
        /// Gets the type of this database object (that is, the database engine
        /// that it targets).
        /// </summary>
        public PSVDBType DbType
        {
            get { return _DbType; }
        }

        #endregion // Properties

        #region Constructor

        /// <summary>
        /// Contructs a Psv4Database instance of the given type.
        /// </summary>
        /// <param name="dbType">The database to use.</param>
        /// <param name="connection">The native database connection string.</param>
        internal Psv4Database(PSVCore.PSVDBType dbType, string connection)
        {
            // This overload leaves _DbName unset for the subclass to derive from the connection
            // string.
            _DbType = dbType;
            _ConnectionString = connection;
        }

        /// <summary>
        /// Contructs a Psv4Database instance of the given type.
        /// </summary>
        /// <param name="dbType">The database to use.</param>
        /// <param name="dbParams">Parameters for new database creation/migration.</param>
        internal Psv4Database(PSVCore.PSVDBType dbType, PsvDatabaseParams dbParams)
        {
            // This overload leaves _ConnectionString unset for the subclass to build. A null
            // dbParams also leaves _DbName null, and the subclass picks its own default.
            _DbType = dbType;
            if (dbParams != null)
            {
                _DbName = dbParams.DbName;
            }
        }

        /// <summary>
        /// Trim passes createIndexes false before its bulk copy. ChangeTo and EnsureDbExists pass
        /// true for both flags when a new, empty database is created.
        /// </summary>
        abstract internal void CreateSchema(bool createIndexes, bool copyTemplateData);

        /// <summary>
        /// Copies data to a trimmed database.
        /// </summary>
        /// <param name="dbParams">Parameters for the trimmed database.</param>
        /// <returns>The trimmed database.</returns>
        public abstract Psv4Database Trim(PsvDatabaseParams dbParams);

        /// <summary>
        /// Gets the physical paths of files used by the database.
        /// </summary>
        /// <returns>A list of physical paths of files used by the database.</returns>
        public abstract List<string> GetPhysicalPaths();

        /// <summary>
        /// Gets the path of the native backup file.
        /// </summary>
        /// <returns>The path of the native backup file.</returns>
        protected abstract string GetNativeBackupFilePath();

        #endregion // Constructor

        #region Load

        /// <summary>
        /// Loads a database engine instance into a Psv4Database object that gives
        /// higher-level access to its schema and data.
        /// </summary>
        /// <param name="dbType">Database type to load.</param>
        /// <param name="connection">Native database connection string to load.</param>
        /// <returns>A Psv4Database instance for the given database type and connection.</returns>
        public static Psv4Database Load(PSVCore.PSVDBType dbType, string connection)
        {
            // Only these three engines have a wrapper. Any other PSVDBType value, including
            // Schema, throws ArgumentException.
            switch (dbType)
            {
                case PSVCore.PSVDBType.SqlDb:
                    return new Psv4DatabaseSql(connection);
                case PSVCore.PSVDBType.SqlCe:
                    return new Psv4DatabaseSqlCe(connection);
                case PSVCore.PSVDBType.AccessDb:
                    return new Psv4DatabaseAccess(connection);
                default:
                    throw new ArgumentException("The specified database type is unsupported.");
            }
        }

        /// <summary>
        /// Loads a database engine instance into a Psv4Database object that gives
        /// higher-level access to its schema and data.
        /// </summary>
        /// <param name="dbType">Database type to load.</param>
        /// <param name="dbParams">Parameters for new database creation/migration.</param>
        /// <returns>A Psv4Database instance for the given database type and parameters.</returns>
        public static Psv4Database Load(PSVCore.PSVDBType dbType, PsvDatabaseParams dbParams)
        {
            switch (dbType)
            {
                case PSVCore.PSVDBType.SqlDb:
                    return new Psv4DatabaseSql(dbParams);
                case PSVCore.PSVDBType.SqlCe:
                    return new Psv4DatabaseSqlCe(dbParams);
                case PSVCore.PSVDBType.AccessDb:
                    return new Psv4DatabaseAccess(dbParams);
                default:
                    throw new ArgumentException("The specified database type is unsupported.");
            }
        }

        /// <summary>
        /// Loads the current application database into a Psv4Database object.
        /// </summary>
        public static Psv4Database Load()
        {
            // Any failure to load the configured database is logged and answered by copying the
            // template to psv.mdb and loading again. File.Copy does not overwrite, so an existing
            // psv.mdb makes the copy throw out of this method, as does a second failed Load.
            try
            {
                return Load(PsvConfig.DbType, PsvConfig.ConnectionString);
            }
            catch (System.Exception e)
            {
                PSVCore.TraceUtil.LogError(e);
                System.IO.File.Copy(PsvConfig.DataDirectory + "\\PSVTemplate.mdb", PsvConfig.DataDirectory + "\\psv.mdb");
                // File.Copy keeps the template's attributes, so a read-only flag is cleared here
                // so the new file can be written.
                System.IO.File.SetAttributes(PsvConfig.DataDirectory + "\\psv.mdb", System.IO.FileAttributes.Normal);
                return Load(PsvConfig.DbType, PsvConfig.ConnectionString);
            }
        }

        /// <summary>
        /// Loads the template Access database into a Psv4Database instance.
        /// </summary>
        /// <returns>The template Access database.</returns>
        internal static Psv4Database LoadAccessTemplate()
        {
            // Clears any read-only flag on the template before it is opened.
            System.IO.File.SetAttributes(PsvConfig.DataDirectory + "\\PSVTemplate.mdb", System.IO.FileAttributes.Normal);
            return Load(PSVDBType.AccessDb, PSVCore.PsvDatabaseAccess.GetConnectionString(PsvConfig.DataDirectory + "\\PSVTemplate.mdb"));
        }

        #endregion // Load

        #region TestDb

        /// <summary>
        /// Tests a connection to the native database represented by this Psv4Database instance.
        /// </summary>
        public virtual bool TestConnection()
        {
            // Connection failures never throw. Load, open and close all sit inside the try, so a
            // bad connection string is logged and returned as false.
            try
            {
                ReportStatus("Testing the connection to the database...");

                using (PSVCore.ObtavelDatabase testDb = PSVCore.ObtavelDatabase.Load(this.ConnectionString, this.DbType))
                {
                    testDb.CreateOpenConnection();
                    testDb.CloseConnection();
                }

                ReportStatus("Database connection tested successfully.");
                return (true);
            }
            catch (System.Exception e)
            {
                PSVCore.TraceUtil.LogError(e);
                ReportStatus("Database connection could not be established.");
            }

            return (false);
        }

        #endregion // TestDb

        #region Change/Migrate

        /// <summary>
        /// Migrates the data represented by this Psv4Database object to 
        /// the specified database.
        /// </summary>
        /// <param name="dbType">Target database type.</param>
        /// <param name="dbParams">Parameters for new database creation/migration.</param>
        /// <returns>A Psv4Database object that represents the new database.</returns>
        public virtual Psv4Database MigrateTo(PSVCore.PSVDBType dbType, PsvDatabaseParams dbParams)
        {
            // bring this db up to date before migrating
            UpdateSchema(true, false);

            // The target comes from dbParams, not from this database. With null dbParams the
            // subclass chooses its default, which for Access is psv.mdb in the data directory.
            Psv4Database newDb = Psv4Database.Load(dbType, dbParams);
            newDb.AttachEventsTo(this);
            newDb.MigrateFrom(this);

            return (newDb);
        }

        /// <summary>
        /// Migrates the data represented by this Psv4Database object to 
        /// the specified database.
        /// </summary>
        /// <param name="dbType">Target database type.</param>
        /// <returns>A Psv4Database object that represents the new database.</returns>
        public Psv4Database MigrateTo(PSVCore.PSVDBType dbType)
        {
            return (MigrateTo(dbType, null));
        }

        /// <summary>
        /// Changes the underlying databasebeing used by this Psv4Database object to 
        /// the specified database.
        /// </summary>
        /// <param name="dbType">Target database type.</param>
        /// <param name="dbParams">Parameters for new database.</param>
        /// <param name="createNewDatabase">True if this is a new, empty database</param>
        /// <returns>A Psv4Database object that represents the new database.</returns>
        public virtual Psv4Database ChangeTo(PSVCore.PSVDBType dbType, PsvDatabaseParams dbParams, bool createNewDatabase)
        {
            // Unlike MigrateTo, this copies no data and does not update the source schema. With
            // createNewDatabase false the target must already hold a usable database.
            Psv4Database newDb = Psv4Database.Load(dbType, dbParams);
            newDb.AttachEventsTo(this);
            if (createNewDatabase)
            {
                newDb.CreateSchema(true, true);
            }
            newDb.ChangeFrom(this);

            return (newDb);
        }

        /// <summary>
        /// Changes the underlying databasebeing used by this Psv4Database object to 
        /// the specified database.
        /// </summary>
        /// <param name="dbType">Target database type.</param>
        /// <param name="createNewDatabase">True if this is a new, empty database</param>
        /// <returns>A Psv4Database object that represents the new database.</returns>
        /// <remarks>
        /// If createNewDatabase is false, you must have already removed any existing database
        /// before calling this function.
        /// </remarks>
        public Psv4Database ChangeTo(PSVCore.PSVDBType dbType, bool createNewDatabase)
        {
            return (ChangeTo(dbType, null, createNewDatabase));
        }

        /// <summary>
        /// Migrates a database from another Psv4Database instance.
        /// </summary>
        /// <param name="db">The database to migrate from.</param>
        /// <remarks>The caller must redirect the software to use psv4Db after calling this routine.</remarks>
        internal virtual void MigrateFrom(Psv4Database db)
        {
            // The source is checked before CreateSchema so an unreachable source does not leave a
            // newly created, empty target behind.
            if (!(db.TestConnection()))
            {
                throw new System.ApplicationException("Cannot migrate the source database because a connection to that database could not be established.");
            }

            // Schema with indexes first, then the data, then the data dictionary sync. The
            // configuration is switched only after all of them succeed, so any exception leaves
            // the application on the old database.
            CreateSchema(true, false);
            CopyDataFrom(db);
            SyncWithDataDict();

            PsvConfig.ConnectionString = this.ConnectionString;
            PsvConfig.Save();
        }

        /// <summary>
        /// Changes a database from another Psv4Database instance.
        /// </summary>
        /// <param name="db">The database to change from.</param>
        /// <remarks>
        /// The caller must have properly initialized this database (by calling CreateSchema and/or CopyDataFrom)
        /// before calling this routine.  The caller must redirect the software to use psv4Db after calling this routine.</remarks>
        internal virtual void ChangeFrom(Psv4Database db)
        {
            ReportStatus("Changing to new database...");
            SyncWithDataDict();

            PsvConfig.ConnectionString = this.ConnectionString;
            PsvConfig.Save();
        }

        #endregion // Change/Migrate

        #region Copy Data

        /// <summary>
        /// Updates the native database schema to the PSV schema version represented
        /// by the caller.
        /// </summary>
        internal virtual void UpdateSchema(bool createIndexes)
        {
            //PSV versions prior to 3.0.2023 didn't upgrade PSVdb.mdb properly (since it was implemented outside of PSVDataUpdate.). Hence we have to patch the PSVdb first. Data migration will fail prematurely if we don't do that first.
            PSVCore.DbSchemaUpdator dbs = new DbSchemaUpdator() { LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp };

            // Unlike UpdateSchema(bool, bool), this overload reports no status, attaches no events
            // and never syncs with the data dictionary. It is not overridden, so the Access backup
            // before dropping objects does not run here.
            dbs.SynchronizeSchemas(PSVDBType.Schema, null, this.DbType, this.ConnectionString, createIndexes);
        }

        /// <summary>
        /// Copies data from another PSV native database to this one.
        /// </summary>
        /// <param name="db">The database to copy data from.</param>
        internal virtual void CopyDataFrom(Psv4Database db, List<string> excludedTableNames)
        {
            DbSchemaUpdator dbs = new DbSchemaUpdator();
            dbs.stsEvent += base.sts;
            dbs.wEvent += base.w;

            // Tables named in excludedTableNames are skipped; Trim uses this to leave VarLog for
            // the trimmed copy. A false result becomes an exception, which keeps MigrateFrom from
            // switching the configuration to a partial copy.
            if (!(dbs.CopyDb(db.DbType, db.ConnectionString, this.DbType, this.ConnectionString, excludedTableNames)))
            {
                throw new System.ApplicationException("Failed to copy data from the source database.");
            }

            SyncWithDataDict();
        }

        internal virtual void CopyDataFrom(Psv4Database db)
        {
            CopyDataFrom(db, null);
        }

        #endregion // Copy Data

        #region Trim Db

        /// <summary>
        /// Copies data from another PSV native database to this one, trimming as necessary.
        /// </summary>
        /// <returns>The trimmed database.</returns>
        /// <remarks>The caller must redirect the software to use psv4Db after calling this routine.</remarks>
        public Psv4Database Trim()
        {
            return (this.Trim(null));
        }

        /// <summary>
        /// Copies trimmed variable log data from another PSV native database to this one.
        /// </summary>
        /// <param name="sourceDb">The database to copy data from.</param>
        internal void CopyTrimmedDataFrom(Psv4Database sourceDb)
        {
            // Keeps one VarLog row per printer, key and day: the latest one by timestamp. For each
            // printer and key the latest row of the current day is held in logs, and it is written
            // when a row from another day arrives. Example: printer 3, key 7 at day N 08:00, day N
            // 17:00 and day N+1 09:00 give two rows, N 17:00 and N+1 09:00.
            ReportStatus("Beginning database trim...");
            TraceUtil.LogMessage("CopyTrimmedDataFrom VarLog started");

            // Set through ReportProgress. Once true, the loop stops and the final flush is
            // skipped, but rows already inserted are still committed.
            bool canceled = false;

            using (PSVDB sourcePsvDB = new PSVDB(sourceDb.ConnectionString, sourceDb.DbType))
            using (PSVDB targetPsvDB = new PSVDB(this.ConnectionString, this.DbType))
            {
                //create transaction for bulk insert into local database 
                targetPsvDB.db.BeginTransaction();

                // Printer id, then key, then held row. Entries are never removed, so memory grows
                // with the number of distinct printer and key pairs, not with the row count.
                SortedDictionary<int, SortedDictionary<int, LogVal>> logs = new SortedDictionary<int, SortedDictionary<int, LogVal>>();
                LogVal currVal;
                int numRecords = 0;
                int numTotalRecords = 0;

                //read total number of records to be processed in varlog for showing processed vs remaining
                sourcePsvDB.db.GetReader("SELECT COUNT(*) AS RecordCount FROM VarLog");
                // numTotalRecords stays 0 if the count returns no row. It only feeds the progress
                // report.
                if (sourcePsvDB.db.Read())
                {
                    numTotalRecords = sourcePsvDB.db.ReadInt0("RecordCount");
                }

                //important -> sort by printer,tag,timestamp to clean VarLog correctly
                sourcePsvDB.db.GetReader("SELECT * FROM VarLog ORDER BY [Printer],[Key],[DateTime]");
                numRecords = 0;
                // The flush compares only against the held row's day, so it relies on each printer
                // and key arriving in time order. If the rows were out of order, a day seen again
                // later would be written a second time.
                while (sourcePsvDB.db.Read() && !(canceled))
                {
                    int printer = sourcePsvDB.db.ReadInt0("Printer");
                    int key = sourcePsvDB.db.ReadInt0("Key");
                    DateTime dt = sourcePsvDB.db.ReadDt("DateTime");
                    // Whole days since DateTime.MinValue, truncated. A day holds 864,000,000,000
                    // ticks, so 1.75 days of ticks gives day 1. The Kind and time zone of dt are
                    // ignored.
                    int day = (int)TimeSpan.FromTicks(dt.Ticks).TotalDays; //current timestamp in days
                    string value = sourcePsvDB.db.ReadStr("Value", "");

                    //get the entry for that printer and tag
                    SortedDictionary<int, LogVal> dctDBPrinter;
                    if (logs.ContainsKey(printer))
                    {
                        dctDBPrinter = logs[printer];
                    }
                    else
                    {
                        dctDBPrinter = new SortedDictionary<int, LogVal>();
                        logs[printer] = dctDBPrinter;
                    }

                    if (dctDBPrinter.ContainsKey(key))
                    {
                        //  val is in dictionary
                        currVal = dctDBPrinter[key];

                        // On the same day nothing is written. The held row is overwritten below,
                        // so earlier readings of that day are dropped.
                        if (currVal.Day != day)
                        {
                            //day is different, insert the currency stored value from dictionary (last value for this tag,this day)
                            targetPsvDB.db.ExecSqlInsertParams(new PsvDatabase.SqlParams("VarLog").
                                                SetEq("Printer", printer).
                                                SetEq("Key", key).
                                                SetEq("DateTime", currVal.DT).
                                                SetEq("Value", currVal.Value));
                        }
                    }
                    else
                    {
                        //val is not in dictionary
                        currVal = new LogVal();
                        // First row for this pair, so there is nothing to flush yet.
                        dctDBPrinter[key] = currVal;
                    }

                    //add this record to database later
                    currVal.DT = dt;
                    currVal.Day = day;
                    currVal.Value = value;

                    //commit and flush a batch of 10,000 records
                    if (numRecords % (10000) == 0)
                    {
                        // numRecords is incremented after these checks, so the first commit fires
                        // on the very first row (0 % 10000 == 0). After that it fires every 10,000
                        // source rows, counted by rows read, not rows inserted.
                        targetPsvDB.db.CommitTransaction();

                        if (this.DbType == PSVDBType.SqlDb)
                        {
                            // Truncates the target's log file between batches. The logical name is
                            // taken as DbName + "_log", with single quotes doubled inside the
                            // literal; a null DbName gives just "_log".
                            targetPsvDB.db.ExecSql("DBCC SHRINKFILE (N'" + (DbName ?? string.Empty).Replace("'", "''") + "_log', 0, TRUNCATEONLY)");
                        }

                        //start another transaction after committing
                        targetPsvDB.db.BeginTransaction();

                    }

                    if (numRecords % 1000 == 0)
                    {
                        // Example: 25,000 of 100,000 rows gives 25. The double division keeps the
                        // ratio from truncating to 0.
                        int percentComplete = (int)(((double)numRecords / (double)numTotalRecords) * (double)100);
                        string strAction = "Working (" + numRecords + " of " + numTotalRecords + " records processed)...";

                        ReportProgress("TrimDb", percentComplete, strAction, ref canceled);
                    }

                    numRecords++;
                }

                // Writes each pair's held row, which is its last day. The loop itself never
                // flushes that row.
                if (!(canceled))
                {
                    //be sure to add the last value from each tag in dictionary
                    foreach (KeyValuePair<int, SortedDictionary<int, LogVal>> printer in logs)
                    {
                        foreach (KeyValuePair<int, LogVal> tagValue in printer.Value)
                        {
                            targetPsvDB.db.ExecSqlInsertParams(new PsvDatabase.SqlParams("VarLog").
                                                SetEq("Printer", printer.Key).
                                                SetEq("Key", tagValue.Key).
                                                SetEq("DateTime", tagValue.Value.DT).
                                                SetEq("Value", tagValue.Value.Value));
                        }
                    }

                    ReportProgress("TrimDb", 100, "Finalizing...", ref canceled);
                }

                //commit final transaction            
                targetPsvDB.db.CommitTransaction();

                // This also runs after a cancel, once the partial work has been committed.
                if (this.DbType == PSVDBType.SqlDb)
                {
                    //shrink the database back and clean transaction logs
                    targetPsvDB.db.ExecSql("DBCC SHRINKFILE (N'" + (DbName ?? string.Empty).Replace("'", "''") + "_log', 0, TRUNCATEONLY)");
                    // Doubling ] keeps the name a single bracketed identifier.
                    targetPsvDB.db.ExecSql("DBCC SHRINKDATABASE ([" + (DbName ?? string.Empty).Replace("]", "]]") + "])");
                }

                if ((sourcePsvDB.db.Reader != null) && ((!(sourcePsvDB.db.Reader.IsClosed))))
                {
                    sourcePsvDB.db.Reader.Close();
                }

                if ((sourcePsvDB.db.Connection != null) && (sourcePsvDB.db.Connection.State == ConnectionState.Open))
                {
                    sourcePsvDB.db.Connection.Close();
                }
                if ((targetPsvDB.db.Connection != null) && (targetPsvDB.db.Connection.State == ConnectionState.Open))
                {
                    targetPsvDB.db.Connection.Close();
                }

            }

            TraceUtil.LogMessage("CopyTrimmedDataFrom VarLog exit, canceled=" + canceled);

            // Thrown only after both PSVDB objects are disposed, so the target is already
            // committed up to the last row processed.
            if (canceled)
            {
                throw new OperationCanceledException();
            }
        }

        #endregion

        #region Unchanged Internals

        /// <summary>
        /// Synchronizes this database with the PSV data dictionary.
        /// </summary>
        protected void SyncWithDataDict()
        {
            using (PSVDB db = new PSVDB(ConnectionString, DbType))
            {
                DataDictReader reader = DataDictReader.GetDataDict();
                DD2DB dd2DB = new DD2DB();
                dd2DB.Synchronize(reader, PsvConfig.Version, db);
            }
        }

        /// <summary>
        /// Gets a time-stamped backup file path with the given extension.
        /// </summary>
        /// <returns>The path of the backup file.</returns>
        protected virtual string GetBackupFilePath(string fileExtension)
        {
            // The name follows psv_backup_yyMMdd_HHmmss.<ext> under TargetDirectory\Backup, in
            // local time. The folder is not created here, so callers create it first. Two calls
            // within the same second return the same path.
            return string.Format(PsvConfig.TargetDirectory + @"\Backup\psv_backup_{0}_{1}.{2}",
                DateTime.Now.ToString("yyMMdd"),
                DateTime.Now.ToString("HHmmss"),
                fileExtension);
        }

        public void BackupToXml()
        {
            DbExportImport backup = new DbExportImport();
            backup.AttachEventsTo(this);

            // The folder is created here because GetBackupFilePath does not create it.
            if (!Directory.Exists(PsvConfig.TargetDirectory + @"\Backup"))
            {
                Directory.CreateDirectory(PsvConfig.TargetDirectory + @"\Backup");
            }

            string path = GetBackupFilePath("xml");
            ReportStatus("Backing up to XML file \"" + path + "\"...");
            string elapsed = backup.ExportDBCommon(ConnectionString, path, DbType);
            ReportStatus("Time elapsed: " + elapsed + ".");
        }

        public void RestoreFromXml(string backupPath)
        {
            DbExportImport restore = new DbExportImport();
            restore.AttachEventsTo(this);

            ReportStatus("Restoring from XML file \"" + backupPath + "\"...");
            // A false result becomes an exception. The database may already be partly overwritten,
            // which is why the message advises a native restore.
            if (!restore.ImportXmlAll(backupPath, ConnectionString, DbType))
            {
                throw new ApplicationException("Failed to restore the database from XML.  It is recommended that you restore from a native backup at this point.");
            }
        }

        /// <summary>
        /// Backs up a database to native database backup file.
        /// </summary>
        public string Backup()
        {
            if (!System.IO.Directory.Exists(PsvConfig.TargetDirectory + @"\Backup"))
            {
                System.IO.Directory.CreateDirectory(PsvConfig.TargetDirectory + @"\Backup");
            }

            // The path comes from the subclass; for Access it is a time-stamped .mdb in the Backup
            // folder. It is returned so that Trim can restore from it.
            string path = GetNativeBackupFilePath();

            ReportStatus("Backing up to file \"" + path + "\"...");

            using (PSVDB db = new PSVDB(this.ConnectionString, this.DbType))
            {
                db.AttachEventsTo(this);
                if (!db.NativeBackup(path))
                {
                    throw new ApplicationException("Failed to backup the database.");
                }
            }

            return path;
        }

        /// <summary>
        /// Restores a database from native database backup file.
        /// </summary>
        public virtual void Restore(string backupPath)
        {
            using (PSVDB db = new PSVDB(this.ConnectionString, this.DbType))
            {
                db.AttachEventsTo(this);

                ReportStatus("Restoring from file \"" + backupPath + "\"...");
                if (!db.NativeRestore(backupPath))
                {
                    throw new ApplicationException("Failed to restore the database.");
                }
            }
        }

        /// <summary>
        /// Gets the schema version of this PSV native database.
        /// </summary>
        /// <returns>The schema version of this PSV native database.</returns>
        public string GetSchemaVersion()
        {
            // Returns null when PSVsystem has no DDVersion row. Any failure, such as a missing
            // table, is logged and rethrown as ApplicationException with the original as the inner
            // exception.
            string ddVersion = null;

            using (PsvDatabase db = PsvDatabase.Load(this.ConnectionString, this.DbType))
            {
                try
                {
                    db.GetReader("SELECT [Value] FROM [PSVsystem] WHERE [Name]='DDVersion'");
                    if (db.Reader.Read())
                    {
                        ddVersion = db.Reader["Value"].ToString();
                    }
                }
                catch (System.Exception e)
                {
                    PSVCore.TraceUtil.LogError(e);
                    throw (new ApplicationException("Failed to load the schema version from the database.", e));
                }
            }

            return ddVersion;
        }

        /// <summary>
        /// Updates this Psv4Database instance's native database schema to the current
        /// application schema version.
        /// </summary>
        /// <param name="dropOldObjects">Flag indicating whether obsolete database objects should be dropped.</param>
        /// <param name="syncWithDataDict">Flag indicating whether the database should be synchronized with the data dictionary.</param>
        public virtual void UpdateSchema(bool dropOldObjects, bool syncWithDataDict)
        {

            // dropOldObjects is passed through to SynchronizeSchemas, and the Access override
            // backs up first when it is true. The data dictionary sync runs only after the schema
            // sync returns.
            ReportStatus("Updating the database schema...");

            PSVCore.DbSchemaUpdator dbs = new DbSchemaUpdator { LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp };
            dbs.AttachEventsTo(this);

            // use MODE 4 because MODE 3 doesn't catch data type update from nvarchar to varchar.
            dbs.SynchronizeSchemas(PSVDBType.Schema, null, this.DbType, this.ConnectionString, true, dropOldObjects);

            if (syncWithDataDict)
            {
                this.SyncWithDataDict();
            }
        }

        #endregion
        /// <summary>
        /// The DirUser cleanup runs only when that table exists, so schemas without it are left as
        /// they are.
        /// </summary>
        private void CleanupData()
        {
            PSVCore.DbSchema schema = PSVCore.DbSchema.LoadSchema(this.DbType, this.ConnectionString);

            if (schema.dTables.ContainsKey("DirUser"))
            {
                this.CleanupDirUserData();
            }
        }

        /// <summary>
        /// Splits out Domain names to their own column.
        /// </summary>
        private void CleanupDirUserData()
        {
            // Two connections are used because readDb keeps a reader open while writeDb runs the
            // updates. A single ADO.NET connection with an open reader generally cannot run
            // another command.
            using (PsvDatabase readDb = PsvDatabase.Load(this.ConnectionString, this.DbType))
            using (PsvDatabase writeDb = PsvDatabase.Load(this.ConnectionString, this.DbType))
            {
                readDb.DotSql.
                    Select.Fld("ID").CM.Fld("UserName").From.Tbl("DirUser").Where.Fld("UserName").AddSql(" LIKE '%\\%' ").GetReader();

                while (readDb.Read())
                {
                    // Splits at the first backslash only: A\b\c gives domain A and user b\c.
                    var domain_user = readDb.ReadStrE("UserName").Split(new char[] { '\\' }, 2);

                    // If it contains the domain-user split, otherwise it was improperly formatted and will be cleaned in the migration to DirUser3
                    if (domain_user.Length > 1)
                    {
                        // The domain goes to NTDomainName, and UserName keeps only the part after
                        // the first backslash.
                        writeDb.Update("DirUser", "NTDomainName", domain_user[0], "UserName", domain_user[1]).
                            Where.Fld("ID").EQ.Int(readDb.ReadInt0("ID")).Exec();
                    }
                }
            }
        }


        /// <summary>
        /// Fixes up printer status for database upgrade from 2.4
        /// </summary>
        public void UpdatePrinterStatusForUpgradeFrom24()
        {
            using (PsvDatabase db = PSVCore.ObtavelDatabase.Load(this.ConnectionString, this.DbType))
            {
                try
                {
                    // Every Redirected status becomes Unknown; all other statuses are untouched.
                    db.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Val((int)PSVPrinterStatus.Unknown).
                        Where.Fld("Status").EQ.Val((int)PSVPrinterStatus.Redirected).Exec();
                }
                catch (System.Exception e)
                {
                    PSVCore.TraceUtil.LogError(e);
                    throw (new ApplicationException("Failed to update printer status in database.", e));
                }
            }
        }
    }

    /// <summary>
    /// Helper class for log
    /// </summary>
    internal class LogVal
    {
        /// <summary>
        /// DT and Value belong to the latest row seen for one printer and key. Day is DT in whole
        /// days and decides when that row is written.
        /// </summary>
        public DateTime DT { get; set; }

        public int Day { get; set; }

        public string Value { get; set; }
    }
}
