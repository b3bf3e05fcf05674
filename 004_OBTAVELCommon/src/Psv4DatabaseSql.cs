/*
 * Wraps a SQL Server database for the Psv4Database lifecycle. It keeps two connection strings: a
 * server-level admin string, used to test the server, check that the database exists, create it
 * and create its login user, and a per-database user string that schema synchronization, bulk copy
 * and stored procedure creation connect through. Schema creation runs in a fixed order: create or
 * upgrade the database, create the user and swap in its connection string, synchronize the schema,
 * then recreate the printer view and stored procedures. Migration, change, trim and authentication
 * switches check the admin connection first and rewrite the stored user name, password and
 * connection string as they go.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using PSVCore;

namespace OBTAVEL.Common
{
    public class Psv4DatabaseSql : Psv4Database
    {
        protected string _DbServerName;
        protected string _DbFileDir;
        /// <summary>
        /// Chooses which system catalog GetPhysicalPaths queries, and is passed to every connection
        /// string this class builds.
        /// </summary>
        protected bool _IsSqlExpress;
        protected DbAuthenticationType _DbAuthType;
        protected string _DbUserName;
        /// <summary>
        /// Null under Windows authentication. Under SQL authentication, a null or blank value is
        /// replaced by a random 15-character password before the user is created.
        /// </summary>
        protected string _DbPassword;

        /// <summary>
        /// Server-level connection string, built with no catalog and a true final flag. It is
        /// assigned only by the parameters constructor and ChangeDbAuthTo.
        /// </summary>
        protected string AdminConnectionString { get; set; }

        public string DbServerName
        {
            get { return _DbServerName; }
        }

        public string DbFileDir
        {
            get
            {
                // With no directory given, asks the server for its default data directory through
                // the admin connection on every read; the result is not cached.
                if (string.IsNullOrEmpty(_DbFileDir))
                    return SQLServerUtil.GetDefaultDataDir(AdminConnectionString);

                return _DbFileDir;
            }
        }

        public bool IsSqlExpress
        {
            get { return _IsSqlExpress; }
        }

        public DbAuthenticationType DbAuthType
        {
            get { return _DbAuthType; }
        }

        public string DbUserName
        {
            get { return _DbUserName; }
        }

        public string DbPassword
        {
            get { return _DbPassword; }
        }

        #region constructor
        /// <summary>
        /// Parses an existing connection string and requires a server, a catalog and some form of
        /// credentials; parameter keys are checked in lowercase form.
        /// </summary>
        internal Psv4DatabaseSql(string connection)
            : base(PSVDBType.SQLServer, connection)
        {
            var dict = PsvDatabase.GetConnStrParams(connection);

            if (!dict.ContainsKey("data source"))
                throw new ArgumentException("The connection string must contain a 'Data Source' parameter.");
            if (!dict.ContainsKey("initial catalog"))
                throw new ArgumentException("The connection string must contain an 'Initial Catalog' parameter.");
            // Any one of 'integrated security', 'user id' or 'uid' passes this check; a password
            // is optional.
            if (!dict.ContainsKey("integrated security") &&
                !dict.ContainsKey("user id") &&
                !dict.ContainsKey("uid"))
                throw new ArgumentException("The connection string must contain a 'User Id' parameter.");

            // The single-argument remover returns the name unchanged, so the out flag is set to
            // false here.
            _DbServerName = RemoveSqlExpressFromServerName(dict["data source"], out _IsSqlExpress);
            _DbName = dict["initial catalog"];

            // When the 'integrated security' key is present, Windows authentication is chosen and
            // any user id or password in the string is dropped.
            if (dict.ContainsKey("integrated security"))
            {
                _DbAuthType = DbAuthenticationType.Windows;
                _DbUserName = null;
                _DbPassword = null;
            }
            else
            {
                _DbAuthType = DbAuthenticationType.SQL;
                // 'user id' takes precedence over 'uid'; the earlier check guarantees that one of
                // them exists.
                _DbUserName = dict.ContainsKey("user id") ?
                    dict["user id"] : dict["uid"];
                // 'password' takes precedence over 'pwd'; with neither key, the password stays
                // null.
                _DbPassword = dict.ContainsKey("password") ?
                    dict["password"] : dict.ContainsKey("pwd") ?
                    dict["pwd"] : null;
            }
        }

        /// <summary>
        /// Builds both connection strings from explicit parameters. A null dbParams is rejected,
        /// but only after the base constructor has already received it.
        /// </summary>
        internal Psv4DatabaseSql(PsvDatabaseParams dbParams)
            : base(PSVDBType.SQLServer, dbParams)
        {
            if (dbParams == null)
                throw new ArgumentNullException("For SQL Server, the dbParams argument cannot be null.");

            _DbServerName = RemoveSqlExpressFromServerName(dbParams.DbServerName);
            _DbFileDir = dbParams.DbFileDir;//if this is null then we are connecting to existing db, hence don't waste time calculating default data dir
            _IsSqlExpress = dbParams.IsSqlExpress;
            _DbAuthType = dbParams.DbAuthType;

            // Credentials are kept only for SQL authentication.
            if (_DbAuthType == DbAuthenticationType.SQL)
            {
                _DbUserName = dbParams.DbUserName;
                _DbPassword = dbParams.DbPassword;
            }
            else
            {
                _DbUserName = null;
                _DbPassword = null;
            }

            // Admin string: no catalog and a true final flag. It uses the separate admin
            // credentials under SQL authentication and none under Windows authentication.
            AdminConnectionString = PsvDatabaseSql.GetConnectionString(
                RemoveSqlExpressFromServerName(DbServerName),
                null,
                IsSqlExpress,
                DbAuthType == DbAuthenticationType.Windows,
                DbAuthType == DbAuthenticationType.SQL ? dbParams.AdminUserName : null,
                DbAuthType == DbAuthenticationType.SQL ? dbParams.AdminPassword : null,
                true);

            // User string: targets DbName with the database user's credentials and a false final
            // flag.
            _ConnectionString = PsvDatabaseSql.GetConnectionString(
                RemoveSqlExpressFromServerName(DbServerName),
                DbName,
                IsSqlExpress,
                DbAuthType == DbAuthenticationType.Windows,
                DbUserName,
                DbPassword,
                false);
        }
        #endregion

        #region reports / tests
        /// <summary>
        /// Opens and closes a connection on the admin string to show that the server is reachable
        /// and the admin credentials work. Any exception becomes false plus a status message
        /// instead of propagating.
        /// </summary>
        public bool TestAdminConnection()
        {
            try
            {
                ReportStatus("Testing the connection to the database server...");
                // Releases pooled OLE DB objects first, so the test opens a fresh connection
                // instead of reusing a pooled one.
                OleDbConnection.ReleaseObjectPool();

                OleDbConnection adminConn = new OleDbConnection(AdminConnectionString);
                adminConn.Open();
                adminConn.Close();
                ReportStatus("Database server connection tested successfully.");

                return true;
            }
            catch
            {
                ReportStatus("Database server connection could not be established.");
                return false;
            }
        }

        public override bool TestConnection()
        {
            // Clears the SqlClient pools so the base test cannot reuse a connection opened before
            // a user or password change.
            System.Data.SqlClient.SqlConnection.ClearAllPools();

            if (!base.TestConnection())
            {
                ReportStatus("This may be due to the fact that the database or user account has not yet been created or configured properly.  If you have not yet applied changes, do so now, and click test the connection again afterwards.");
                return false;
            }

            return true;
        }
        #endregion

        #region migration
        internal override void MigrateFrom(Psv4Database db)
        {
            // A reachable server is required before the base migration starts.
            if (!this.TestAdminConnection())
                throw new ApplicationException("The specified database server could not be found.  Please ensure that the database server is running or specify another server.");

            base.MigrateFrom(db);
        }

        /// <summary>
        /// Used to change from an existing (empty) sql database to another database.
        /// </summary>
        internal override void ChangeFrom(Psv4Database db)
        {
            // Unlike CreateSchema, this path expects the database to exist already and only
            // creates or updates its user.
            if (!this.TestAdminConnection())
                throw new ApplicationException("The specified database server could not be found.  Please ensure that the database server is running or specify another server.");
            if (!SQLServerUtil.DatabaseExists(this.AdminConnectionString, this.DbName))
                throw new ApplicationException("The specified database could not be found.  Please specify another database name.");

            if (DbAuthType == DbAuthenticationType.SQL)
            {
                // A null or blank password is replaced with a random 15-character one, so the user
                // never gets an empty password.
                if (_DbPassword == null || _DbPassword.Trim().Length == 0)
                    _DbPassword = Engine.GetRandomPassword(15);

                // CreateUser throws on any error text and returns the user's connection string,
                // which replaces the current one before base.ChangeFrom runs.
                _ConnectionString = CreateUser(DbUserName, DbPassword);
            }
            else
            {
                _DbUserName = null;
                _DbPassword = null;
            }

            base.ChangeFrom(db);
        }

        /// <summary>
        /// Copies this database into a new one described by dbParams, then switches to it. It fails
        /// if the target name already exists on the target server, so an existing database is never
        /// overwritten.
        /// </summary>
        public override Psv4Database Trim(PsvDatabaseParams dbParams)
        {
            Psv4DatabaseSql newDb = (Psv4DatabaseSql)Psv4Database.Load(this.DbType, dbParams);
            newDb.AttachEventsTo(this);

            if (SQLServerUtil.DatabaseExists(newDb.AdminConnectionString, newDb.DbName))
                throw new ApplicationException("The specified database already exists.  Please specify another database name.");

            ReportStatus("Making a copy of the database...");

            //create the database schema and copy all data except varlog
            newDb.CreateSchema(false, false);
            // The schema was created without indexes or template data, so the bulk copy fills bare
            // tables. VarLog is left out here and filled separately by CopyTrimmedDataFrom.
            newDb.CopyDataFrom(this, new List<string>() { "VarLog" });
            newDb.CopyTrimmedDataFrom(this);

            //re-create indexes, update sync with datadict
            newDb.UpdateSchema(true);

            // Returns the result of ChangeTo with this database type, the same parameters and a
            // false flag, not newDb itself.
            return this.ChangeTo(this.DbType, dbParams, false);
        }
        #endregion

        /// <summary>
        /// Returns the name unchanged; the overload below detects a change by comparing the result
        /// with the input.
        /// </summary>
        protected string RemoveSqlExpressFromServerName(string dbServerName)
        {
            return dbServerName;
        }

        protected string RemoveSqlExpressFromServerName(string dbServerName, out bool sqlExpressFound)
        {
            string s = RemoveSqlExpressFromServerName(dbServerName);
            sqlExpressFound = s != dbServerName;
            return s;
        }

        /// <summary>
        /// Order matters here. The database must exist before a user can be mapped to it, and the
        /// user's connection string must be in place before schema synchronization and stored
        /// procedure creation, because both connect through it.
        /// </summary>
        internal override void CreateSchema(bool createIndexes, bool copyTemplateData)
        {
            Psv4Database templateDb = null;
            // The template is loaded before the target database is created or changed.
            if (copyTemplateData)
                templateDb = Psv4Database.LoadAccessTemplate();

            ReportStatus("Creating database schema...");

            string dbOpResult = SQLServerUtil.CreateUpgradeDatabase(
                this.AdminConnectionString,
                this.DbFileDir,
                this.DbName);

            // This exact result text means the user cancelled and becomes
            // OperationCanceledException. Any other non-empty text is an error, and a null or
            // empty result means success.
            if (dbOpResult == "Cancelled by user.")
                throw new OperationCanceledException("Database switch cancelled by user.");

            if (!string.IsNullOrEmpty(dbOpResult))
            {
                ReportError("Errors while creating the SQL Server database: " + dbOpResult, null);
                throw new ApplicationException(dbOpResult);
            }

            if (DbAuthType == DbAuthenticationType.SQL)
            {
                if (_DbPassword == null || _DbPassword.Trim().Length == 0)
                    _DbPassword = Engine.GetRandomPassword(15);

                _ConnectionString = CreateUser(DbUserName, DbPassword);
            }
            else
            {
                _DbUserName = null;
                _DbPassword = null;
            }

            DbSchemaUpdator updator = new DbSchemaUpdator();
            updator.AttachEventsTo(this);
            updator.LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp;
            // A false result from synchronization is turned into an exception.
            if (!updator.SynchronizeSchemas(PSVDBType.Any, null, this.DbType, this.ConnectionString, createIndexes))
                throw new ApplicationException("Error in synchronizing schema");

            // The stored procedures use VarLog and VarVal, so they are created after schema
            // synchronization.
            CreateStoredProcedures();

            // Template data is copied last, into the finished schema.
            if (copyTemplateData)
                CopyDataFrom(templateDb);
        }

        /// <summary>
        /// Runs on the admin connection and throws any non-empty result text as an error. Returns a
        /// SQL-authentication connection string for the user but does not store the name or
        /// password; callers assign those.
        /// </summary>
        protected string CreateUser(string dbUserName, string dbPassword)
        {
            ReportStatus("Creating / updating PSV database user...");
            string s = SQLServerUtil.CreateUser(
                this.AdminConnectionString,
                this.DbName,
                dbUserName,
                dbPassword);

            if (!string.IsNullOrEmpty(s))
                throw new ApplicationException(s);

            return PsvDatabaseSql.GetConnectionString(
                this.DbServerName,
                this.DbName,
                IsSqlExpress,
                false,//authentication is set to SQL
                dbUserName,
                dbPassword,
                false);//not in read-only mode
        }

        internal override void CopyDataFrom(Psv4Database db)
        {
            // Passes no exclusion list.
            CopyDataFrom(db, null);
        }

        /// <summary>
        /// Bulk copies from the source database, whatever its type, into this database over the
        /// user connection, skipping the tables in excludedTableNames.
        /// </summary>
        internal override void CopyDataFrom(Psv4Database db, List<string> excludedTableNames)
        {
            ReportStatus("Performing bulk copy...");

            DbExportImport exportImport = new DbExportImport();
            exportImport.AttachEventsTo(this);
            if (!exportImport.BulkCopyToSQL(db.ConnectionString, db.DbType, this.ConnectionString, excludedTableNames))
                throw new ApplicationException("Bulk copy failed.");

            // Reached only after a successful copy, because a failed copy throws first.
            SyncWithDataDict();
        }

        /// <summary>
        /// Switches the authentication mode of an existing database and saves the new user
        /// connection string to PsvConfig. For SQL, the admin string is rebuilt from dbParams and
        /// tested before the user is created. For Windows, both strings are rebuilt without
        /// credentials and no test is run.
        /// </summary>
        public void ChangeDbAuthTo(PsvDatabaseParams dbParams)
        {
            if (dbParams.DbAuthType == DbAuthenticationType.SQL)
            {
                AdminConnectionString = PsvDatabaseSql.GetConnectionString(
                    this.DbServerName,
                    null,
                    this.IsSqlExpress,
                    false,//authentication is set to SQL
                    dbParams.AdminUserName,
                    dbParams.AdminPassword,
                    true);

                if (!TestAdminConnection())
                    throw new ApplicationException("Failed to apply changes.  Could not connect to the database server using the given admin name and password.");

                if (dbParams.DbPassword == null || dbParams.DbPassword.Trim().Length == 0)
                    dbParams.DbPassword = Engine.GetRandomPassword(15);

                // The name and password fields change only after CreateUser succeeds. If it fails,
                // the old values remain, but AdminConnectionString has already been replaced.
                _ConnectionString = CreateUser(dbParams.DbUserName, dbParams.DbPassword);
                _DbUserName = dbParams.DbUserName;
                _DbPassword = dbParams.DbPassword;
            }
            else //windows integrated
            {
                AdminConnectionString = PsvDatabaseSql.GetConnectionString(
                    this.DbServerName,
                    null,
                    this.IsSqlExpress,
                    true,//authentication is Windows
                    null,
                    null,
                    true);

                _ConnectionString = PsvDatabaseSql.GetConnectionString(
                    this.DbServerName,
                    this.DbName,
                    this.IsSqlExpress,
                    true,//authentication is Windows
                    null,
                    null,
                    false);//not in read-only mode
                _DbUserName = null;
                _DbPassword = null;
            }

            // The mode field changes only after its branch has completed.
            _DbAuthType = dbParams.DbAuthType;

            PsvConfig.ConnectionString = this.ConnectionString;
            PsvConfig.Save();
        }

        public override List<string> GetPhysicalPaths()
        {
            List<string> paths = new List<string>();

            // Connects on the user string, switches to master and reads the file paths of DbName.
            using (PsvDatabase pdb = PsvDatabase.Load(this.ConnectionString, this.DbType))
            {
                string sqlCmd = "use [MASTER]; ";
                // Single quotes are doubled so the name stays inside the N'...' literal, for
                // example a'b becomes a''b; a null name stays null.
                string escapedDbName = DbName == null ? DbName : DbName.Replace("'", "''");

                // The IsSqlExpress flag selects sys.master_files.physical_name or
                // dbo.sysdatabases.filename as the source of the paths.
                if (IsSqlExpress)
                    sqlCmd += "select [physical_name] from  [sys].[master_files] where [database_id] = DB_ID(N'" + escapedDbName + "')";
                else
                    sqlCmd += "select [filename] from  [dbo].[sysdatabases]  where [dbid] = DB_ID(N'" + escapedDbName + "')";

                pdb.GetReader(sqlCmd);

                while (pdb.Reader.Read())
                {
                    if (IsSqlExpress && pdb.Reader["physical_name"] != null)
                        paths.Add(pdb.Reader["physical_name"].ToString());
                    else if (pdb.Reader["filename"] != null)
                        paths.Add(pdb.Reader["filename"].ToString());
                }
            }

            return paths;
        }

        protected override string GetNativeBackupFilePath()
        {
            // Uses the 'dat' extension and replaces every 'psv' in the path with the database
            // name, so the backup file is prefixed with the database it belongs to.
            return GetBackupFilePath("dat").Replace("psv", DbName);
        }

        public override void Restore(string backupPath)
        {
            try
            {
                base.Restore(backupPath);
            }
            catch (ApplicationException e)
            {
                throw new ApplicationException(e.Message + "  It is possible the backup file refers to a different database than that currently used by PSV.  If the backup file was created by this utility, then it should have been prefixed with the name of the database to which it applies.  If so, you should change the PSV configuration to point to that database name (or use PSV to create a database with that name) and then try to restore from the backup file again.");
            }
        }
        #region update schema, stored procedures
        /// <summary>
        /// Logs each SqlException and turns it into an ApplicationException. Two specific error
        /// numbers get their own messages, and all others get a generic one. Stored procedures are
        /// recreated only after a successful update.
        /// </summary>
        public override void UpdateSchema(bool dropOldObjects, bool syncWithDataDict)
        {
            try
            {
                base.UpdateSchema(dropOldObjects, syncWithDataDict);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                TraceUtil.LogError(e);
                switch (e.Number)
                {
                    case 4060:
                        throw new ApplicationException("The database does not exist.");
                    case 18456:
                        throw new ApplicationException("Login failed for the 'PSV' database user, please reset the password");
                    default:
                        throw new ApplicationException("Failed to upgrade the database schema to the current version.");
                }
            }

            CreateStoredProcedures();
        }

        /// <summary>
        /// Recreates the printer view first and throws if that fails, then drops and recreates the
        /// three stored procedures on the user connection.
        /// </summary>
        protected void CreateStoredProcedures()
        {
            using (PSVDB pdb = new PSVDB(this.ConnectionString, this.DbType))
            {
                if (!OBTAVEL.Common.Engine.ReCreatePrinterView(pdb))
                    throw new ApplicationException("Failed to create / recreate the printer view in the database.");

                CreateStoredProcedures(pdb);
            }
        }

        /// <summary>
        /// Does nothing in read-only mode. Each drop is guarded by an existence check, so it also
        /// runs cleanly on a database without these procedures; any SqlException is logged and
        /// rethrown wrapped.
        /// </summary>
        private void DropStoredProcedures(PSVDB pdb)
        {
            if (PsvConfig.ReadOnlyMode)
                return;
            string sqlCmd = "IF  EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[sVarLogInsert]') AND OBJECTPROPERTY(id,N'IsProcedure') = 1)";
            sqlCmd += "DROP PROCEDURE [dbo].[sVarLogInsert]";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.LogError(e);
                throw new ApplicationException("Failed to drop stored procedure \"sVarLogInsert\".", e);
            }

            sqlCmd = "IF  EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[sVarValInsert]')" +
                    " AND OBJECTPROPERTY(id,N'IsProcedure') = 1)";
            sqlCmd += "DROP PROCEDURE [dbo].[sVarValInsert]";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.LogError(e);
                throw new ApplicationException("Failed to drop stored procedure \"sVarValInsert\".", e);
            }

            sqlCmd = "IF  EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[sVarValUpdate]')" +
                    " AND OBJECTPROPERTY(id,N'IsProcedure') = 1)";
            sqlCmd += "DROP PROCEDURE [dbo].[sVarValUpdate]";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.LogError(e);
                throw new ApplicationException("Failed to drop stored procedure \"sVarValUpdate\".", e);
            }
        }

        /// <summary>
        /// Drops the procedures first because CREATE PROCEDURE fails when the name already exists.
        /// Creation stops at the first failing procedure, logging the error without throwing, so
        /// the later procedures are not created.
        /// </summary>
        private void CreateStoredProcedures(PSVDB pdb)
        {
            DropStoredProcedures(pdb);
            string sqlCmd = "CREATE PROCEDURE [dbo].[sVarLogInsert](@Printer INT,@Key INT, @Value CHAR(255)=null, @DateTime datetime ) AS ";
            sqlCmd += "INSERT INTO [VarLog]([Printer],[Key],[Value],[DateTime]) VALUES (@Printer,@Key,@Value,@DateTime);";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e1)
            {
                Engine.LogError(e1);
                return;
            }


            sqlCmd = "CREATE PROCEDURE [dbo].[sVarValInsert](@P_ID INT,@KEY INT ,@VALUE CHAR(255)=null,@DT datetime) AS ";
            sqlCmd += "INSERT INTO [VarVal]([P_ID],[Key],[Value],[DT]) VALUES (@P_ID,@KEY,@VALUE,@DT) ";
            // If the insert sets a non-zero @@error, the existing row with the same P_ID and Key
            // is updated instead.
            sqlCmd += " if (@@error!=0) UPDATE [VarVal] SET [Value]=@VALUE ,[DT]=@DT WHERE [P_ID]=@P_ID AND [Key]=@KEY ";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e2)
            {
                Engine.LogError(e2);
                return;
            }

            // sVarValUpdate only updates. A failure here is logged, the same as the others.
            sqlCmd = "CREATE PROCEDURE [dbo].[sVarValUpdate](@P_ID INT,@KEY INT ,@VALUE CHAR(255)=null ,@DT datetime) AS ";
            sqlCmd += "UPDATE [VarVal] SET [Value]=@VALUE ,[DT]=@DT WHERE [P_ID]=@P_ID AND [Key]=@KEY ; ";
            try
            {
                pdb.db.ExecSql(sqlCmd);
            }
            catch (System.Data.SqlClient.SqlException e3)
            {
                Engine.LogError(e3);
            }

        }
        #endregion
    }
}
