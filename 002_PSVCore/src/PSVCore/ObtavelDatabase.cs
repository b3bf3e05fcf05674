global using PsvDatabase = PSVCore.ObtavelDatabase;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Collections.Generic;

namespace PSVCore
{
    /// <summary>
    /// Abstract base for one database engine. Each instance owns at most one connection, one
    /// current transaction and one current reader, and most execute methods close the current
    /// reader before running.
    /// </summary>
    public abstract class ObtavelDatabase : PeldaDexBase, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this database class supports a "Select Top"-type SQL extension.
        /// </summary>
        /// <value>Returns a Boolean value indicating whether the database supports a SQL "TOP"-type extension.</value>
        public virtual bool SupportsTopKeyword
        {
            get { return false; }
        }
        public string sConnection;
        /// <summary>
        /// The unique identifier of this connection. The ID of each connection has the format "{<var>GUID</var>}".
        /// </summary>
        public string Id
        {
            get
            {
                return _Id;
            }
        }

        
        protected PSVDBType dbType = PSVDBType.Unsupported;

        
        private static int _iOpenConnections = 0;
        /// <summary>
        /// Fixed for the life of the object; the "B" format wraps the GUID in braces.
        /// </summary>
        private string _Id = Guid.NewGuid().ToString("B");
        protected int iConnectionNo;


        public class SqlParams
        {
            private PSVDBType dbType = PSVDBType.Unsupported;
            public string sTableName;
            private ExecMethod eExecMethod = ExecMethod.Unknown;
            public List<Param> lParams;
            public List<Param> lWhereParams;
            public ObtavelDatabase pdb;
            public string sSql;


            public class Param
            {
                public string name;
                public object value;
                public string type;
                public DType dtype;

                public Param(string name, object value, DType dtype)
                {
                    this.name = name;
                    this.value = value;
                    this.dtype = dtype;
                }
                /// <summary>
                /// The DType is inferred from the runtime type of the value. Unrecognised types,
                /// and null, fall back to STRING.
                /// </summary>
                public Param(string name, object value)
                {
                    this.name = name;
                    this.value = value;
                    this.dtype = Obj2DType(value);
                }
                public Param()
                {

                }
            }

            public Param this[int index]
            {
                get
                {
                    return lParams[index];
                }
            }

            public int Count
            {
                get
                {
                    // An instance whose parameter list was never created reports 0 parameters.
                    if (lParams == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return lParams.Count;
                    }
                }
            }

            /// <summary>
            /// This constructor and the next leave lParams and lWhereParams null. NewParam and
            /// SqlEq create lParams when needed, but SetEq and WhereEq expect the lists to exist
            /// already.
            /// </summary>
            public SqlParams(ObtavelDatabase pdb)
            {
                this.pdb = pdb;
                this.dbType = pdb.dbType;
            }
            public SqlParams(PSVDBType dbType)
            {
                this.dbType = dbType;
            }

            public SqlParams(string sTableName)
            {
                this.sTableName = sTableName;
                lParams = new List<Param>();
                lWhereParams = new List<Param>();
            }
            public SqlParams(ObtavelDatabase pdb, string sTableName, ExecMethod eExec)
            {
                this.sTableName = sTableName;
                lParams = new List<Param>();
                lWhereParams = new List<Param>();
                this.pdb = pdb;
                this.dbType = pdb.dbType;
                this.eExecMethod = eExec;
            }

            /// <summary>
            /// The method set at construction picks the statement. Unknown, the default from the
            /// shorter constructors, throws.
            /// </summary>
            public int Exec()
            {
                switch (eExecMethod)
                {
                    case ExecMethod.Insert:
                        return pdb.ExecSqlInsertParams(this);
                    case ExecMethod.Update:
                        return pdb.ExecSqlUpdateParams(this);
                    case ExecMethod.Delete:
                        return pdb.ExecSqlDeleteParams(this);
                    default:
                        throw new System.InvalidOperationException("Invalid ExecMethod");
                }
            }

            public DbDataReader GetReader()
            {
                return pdb.GetReaderParams(sSql, this);
            }

            /// <summary>
            /// The reader is kept inside pdb, so it stays current on pdb until the next query on
            /// that instance closes it. The result is whether a first row exists.
            /// </summary>
            public bool Read()
            {
                pdb.GetReaderParams(sSql, this);
                return pdb.Read();
            }

            /// <summary>
            /// A new adapter is built from sSql and the current parameters on each Fill call.
            /// </summary>
            public int Fill(DataSet dataSet)
            {
                DbDataAdapter dataAdapter = pdb.GetAdapterParams(sSql, this, "select");
                return dataAdapter.Fill(dataSet);
            }
            public int Fill(DataTable dataTable)
            {
                DbDataAdapter dataAdapter = pdb.GetAdapterParams(sSql, this, "select");
                return dataAdapter.Fill(dataTable);
            }
            public int Fill(DataSet dataSet, string srcTable)
            {
                DbDataAdapter dataAdapter = pdb.GetAdapterParams(sSql, this, "select");
                return dataAdapter.Fill(dataSet, srcTable);
            }

            public SqlParams SetEq(string name, object value, DType dtype)
            {
                lParams.Add(new Param(name, value, dtype));
                return this;
            }
            public SqlParams SetEq(string name, object value)
            {
                lParams.Add(new Param(name, value));
                return this;
            }
            public SqlParams SetEq(DataField df, object value)
            {
                lParams.Add(new Param(df.sDbName, value, df.dType));
                return this;
            }

            public SqlParams WhereEq(string name, object value, DType dtype)
            {
                this.lWhereParams.Add(new Param(name, value, dtype));
                return this;
            }
            public SqlParams WhereEq(string name, object value)
            {
                this.lWhereParams.Add(new Param(name, value));
                return this;
            }

            public string NewParam(object oValue)
            {
                return NewParam(oValue, Obj2DType(oValue));

            }
            public string NewParam(object oValue, DType dType)
            {
                if (lParams == null)
                {
                    lParams = new List<Param>();
                }
                // Names come from the current list size, so they run P0, P1, P2 in the order
                // added. For example, with two parameters already added, the next call returns "
                // @P2 " on SQL Server.
                string sPName = "P" + lParams.Count.ToString();
                Param p = new Param();
                p.name = sPName;
                // Null is stored as DBNull.Value so providers send SQL NULL.
                if (oValue == null)
                {
                    p.value = DBNull.Value;
                }
                else
                {
                    p.value = oValue;
                }

                p.dtype = dType;
                lParams.Add(p);
                // SQL Server and SQL Compact bind by name, so the marker is "@P<n>". Access and
                // MySql bind by position with "?", so parameters must be added in the same order
                // their markers appear in the SQL text.
                if (dbType== PSVDBType.SqlServer || dbType== PSVDBType.SqlCompact)
                    return " @" + sPName +" ";
                else if ((dbType == PSVDBType.MsAccess) ||(dbType == PSVDBType.MySql))
                    return " ? ";
                else
                    throw new Exception("unsuported dtype");
            }
            [Obsolete]
            public string SqlEq(string name, object value)
            {
                return SqlEq(name, value, Obj2DType(value));
            }

            public string SqlEq(string sname, object value, DType dtype)
            {
                if (lParams == null)
                {
                    lParams = new List<Param>();
                }
                string sName = "P" + lParams.Count.ToString();
                lParams.Add(new Param( sName, value, dtype));
                // The column name is wrapped in brackets as given, with no escaping. The value is
                // bound as the next positional name, e.g. "[Qty]=@P3" when three parameters
                // already exist.
                if (dbType == PSVDBType.SqlServer || dbType == PSVDBType.SqlCompact)
                    return "[" + sname + "]=@" + sName;
                else if (dbType == PSVDBType.MsAccess || dbType == PSVDBType.MySql)
                    return "[" + sname + "]=?";
                else
                    throw new Exception("unsuported db type");

            }

            /// <summary>
            /// The match ignores case. "yesno" and "boolean" both map to BOOLEAN, and any unknown
            /// name falls back to STRING.
            /// </summary>
            public DType GetDType(string type)
            {
                if (type.ToLower(CultureInfo.InvariantCulture) =="string")
                    return DType.STRING;
                else if (type.ToLower(CultureInfo.InvariantCulture) =="integer")
                    return DType.INT;
                else if (type.ToLower(CultureInfo .InvariantCulture)=="datetime")
                    return DType.DATETIME;
                else if (type.ToLower(CultureInfo.InvariantCulture) =="memo")
                    return DType.MEMO;
                else if (type.ToLower(CultureInfo.InvariantCulture) =="yesno" ||type.ToLower(CultureInfo.InvariantCulture).ToString() =="boolean")
                    return DType.BOOLEAN;
                else if (type.ToLower(CultureInfo .InvariantCulture)=="short")
                    return DType.SHORT;
                else if (type.ToLower(CultureInfo .InvariantCulture)=="double")
                    return DType.DOUBLE;
                else if (type.ToLower(CultureInfo .InvariantCulture)=="binary")
                    return DType.BINARY;
                else
                    return DType.STRING;




            }
        }

        public class SPParams
        {
            public string sSPName;
            public List<Param> lParams;
            /// <summary>
            /// Use for the return value of the stored procedure (use this when the return value is something other than an integer).
            /// </summary>
            public object returnVal;


            public SPParams(string sSPName)
            {
                this.sSPName = sSPName;
                lParams = new List<Param>();
            }

            public void AddParam(string name, object value, DType dtype)
            {
                AddParam(name, value, dtype, ParameterDirection.Input);
            }
            public void AddParam(string name, object value, DType dtype, ParameterDirection direction)
            {
                Param p = new Param();
                p.name = name;
                p.value = value;
                p.dtype = dtype;
                p.direction = direction;
                lParams.Add(p);
            }

            /// <summary>
            /// Throws if no parameter has this name or if its DType is not INT. A DBNull value
            /// gives null, and an exact name match is required.
            /// </summary>
            public int? GetParamIN(string name)
            {
                foreach (Param p in lParams)
                {
                    if (p.name == name)
                    {
                        if (p.dtype != DType.INT)
                            throw new Exception("Wrong datatype for parameter: " + name);
                        if (p.value is DBNull)
                            return null;
                        else
                            return (int?)(p.value);
                    }
                }
                throw new Exception("Wrong parameter: " + name);
            }

            public class Param
            {
                public string name;
                public object value;
                public DType dtype;
                public ParameterDirection direction;
            }
        }


        public abstract DbConnectionStringBuilder ConnectionStringBuilder
        {
            get;
        }
        protected DbConnection conn;
        protected DbTransaction transaction;
        protected DbConnectionStringBuilder connStrBuilder;
        protected DbDataReader reader;
        private DbCommand spReaderCmd;
        private SPParams spReaderParams;
        protected DbDataAdapter dataAdap;
        protected DbCommandBuilder custDB;
        protected abstract DbConnection CreateConnection();
        public abstract DbCommand GetCommand(string sql);
        public abstract DbCommand GetCommand(SPParams spParams);
        public abstract string QueryParam(string param);
        public abstract string SqlInsert(SqlParams parameters);
        public abstract string SqlUpdate(SqlParams parameters);
        public abstract string SqlDelete(SqlParams parameters);
        public abstract string SqlSelect(SqlParams parameters);
        public abstract int ExecSpParam(SqlParams sp, string spText);
        public abstract int ExecStoredProc(SPParams sp);


        public abstract DbParameter AddDtypeParameter(string pName, object sValue, DType dType);

        public abstract DbParameter AddParameter(string pName, object sValue, string sType);

        public abstract DbDataAdapter GetAdapter(string sql, string commandString);

        public abstract DbDataAdapter GetAdapterParams(string sql, SqlParams sp, string commandString);

        public abstract DbCommandBuilder GetCommandBuilder();
        public abstract string GetConvertSql(DType convertTo);

        /// <summary>
        /// When ObtavelDatabaseTrace is enabled, reads return the number of open traces but writes
        /// still go to _iOpenConnections. So iOpenConnections++ stores the trace count plus one in
        /// the field, not the field plus one.
        /// </summary>
        public static int iOpenConnections
        {
            get
            {
                if (ObtavelDatabaseTrace.Enabled)
                {
                    return ObtavelDatabaseTrace.OpenDatabaseTraces.Count;
                }
                else
                {
                    return _iOpenConnections;
                }


            }
            set { _iOpenConnections = value; }
        }
        public virtual DbSchema LoadSchema()
        {
            return DbSchema.LoadSchema(this.dbType, this.Connection.ConnectionString);
        }
        /// <summary>
        /// Gets an integer value indicating the maximum number of characters stored by a string or memo data type.
        /// </summary>
        /// <value>An integer value indicating the maximum number of characters stored by a string or memo data type.</value>
        public virtual int MaxStrLen
        {
            get
            {
                return 4000;
            }
        }
        /// <summary>
        /// Access text columns hold at most 255 characters; every other engine uses 4000 here.
        /// </summary>
        public static int MaxStringSize(PSVDBType dbtype)
        {
            if (dbtype == PSVDBType.MsAccess)
            {
                return 255;
            }
            else
            {
                return 4000;
            }
        }
        public DbConnection Connection
        {
            get
            {
                return conn;
            }
        }

        public DbDataReader Reader
        {
            get { return reader; }
        }
        public DbDataAdapter DataAdapter
        {
            get
            {
                return this.dataAdap;
            }
        }

        public DbCommandBuilder CommandBuilder
        {
            get
            {
                return this.custDB;
            }
        }
        public PSVDBType DBType
        {
            get { return this.dbType; }
        }

        public virtual bool SupportsCommandTimeout
        {
            get { return true; }


        }

        /// <summary>
        /// How the readers run their query: with key information, unless the provider can't.
        /// </summary>
        protected virtual CommandBehavior ReaderBehavior
        {
            get { return CommandBehavior.KeyInfo; }
        }

        internal static event EventHandler DatabaseObjectCreated;
        internal static event EventHandler DatabaseObjectDisposed;
        internal static event EventHandler DatabaseConnectionOpened;
        internal static event EventHandler DatabaseConnectionClosed;

        internal ObtavelDatabase(string connection)
        {
            this.sConnection = connection;
            if (DatabaseObjectCreated != null)
            {
                DatabaseObjectCreated(this, new EventArgs());
            }

        }
        /// <summary>
        /// Returns the type of the database for the specified connection string.
        /// </summary>
        /// <param name="connectionString">The connectionString to identify the database type for.</param>
        /// <returns>A <see cref="PSVDBType">PSVDBType</see> value indicating the type of database that the specified connection string is for.</returns>
        public static PSVDBType GetDbType(string connectionString)
        {
            // Checks run in this order, so a string containing both "mysql" and ".sdf" is treated
            // as MySql. Anything that matches none of the checks is assumed to be SQL Server.
            if (connectionString.ToLower(CultureInfo.InvariantCulture).Contains("mysql"))
                return PSVDBType.MySql;
            else if (connectionString.ToLower(CultureInfo.InvariantCulture).Contains(".sdf"))
                return PSVDBType.SqlCompact;
            else if (connectionString.ToLower(CultureInfo.InvariantCulture).Contains(".mdb"))
                return PSVDBType.MsAccess;
            else
                return PSVDBType.SqlServer;
        }

        public static ObtavelDatabase Load(string connection, PSVDBType dbType)
        {
            switch (dbType)
            {
                case PSVDBType.SqlServer:
                    return new ObtavelDatabaseSql(connection);
                case PSVDBType.SqlCompact:
                    return new ObtavelDatabaseSqlCe(connection);
                case PSVDBType.MySql:
                    return new ObtavelDatabaseMySql(connection);
                case PSVDBType.MsAccess:
                    return new ObtavelDatabaseAccess(connection);
                default:
                    throw new ArgumentException("The specified database type is unsupported.");
            }
        }

        public static Dictionary<string, string> GetConnStrParams(string connStr)
        {
            Dictionary<string, string> parms = new Dictionary<string, string>();
            // Empty segments are skipped. Keys are trimmed and lowercased, and a later duplicate
            // key overwrites an earlier one. Only the text between the first and second "=" is
            // kept, so "a=b=c" maps "a" to "b", and a segment with no "=" maps its key to null.
            foreach (string parm in connStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] split = parm.Split(new char[] { '=' });
                parms[split[0].Trim().ToLower(CultureInfo .InvariantCulture )] = (split.Length > 1 ? (split[1].Trim()) : (null ));
            }
            return parms;
        }

        public virtual void CreateOpenConnection()
        {

            if (conn == null)
            {
                conn = this.CreateConnection();

            }

            // The counter is incremented and the event raised only on an actual transition to
            // Open, so repeated calls on an open connection do not count twice.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
                iOpenConnections++;
                if (DatabaseConnectionOpened != null)
                {
                    DatabaseConnectionOpened(this, new EventArgs());
                }
            }

        }

        public void BeginTransaction()
        {
            // Calling this while a transaction is already active rolls the old one back first, so
            // its uncommitted work is discarded rather than nested.
            this.CreateOpenConnection();
            if (this.transaction != null)
            {
                this.RollbackTransaction();
            }
            this.transaction = this.Connection.BeginTransaction();
        }
        public void CommitTransaction()
        {
            if (this.transaction == null)
            {
                throw new InvalidOperationException("No transaction has been started.  Use the BeginTransaction method to create a transaction.");
            }
            this.transaction.Commit();
            this.transaction.Dispose();
            this.transaction = null;
        }
        public void RollbackTransaction()
        {
            if (this.transaction == null)
            {
                throw new InvalidOperationException("No transaction has been started.  Use the BeginTransaction method to create a transaction.");
            }
            this.transaction.Rollback();
            this.transaction.Dispose();
            this.transaction = null;
        }


        /// <summary>
        /// Executes a query with an ArrayList of parameters and returns the number of records affected by the query.  
        /// To manually construct the DbParameter objects, use the service provider's AddParameter methods (<see cref="ObtavelDatabaseSql.AddParameter"/>, <see cref="ObtavelDatabaseMySql.AddParameter"/>, 
        /// or <see cref="ObtavelDatabaseAccess.AddParameter"/>).
        /// <seealso cref="ObtavelDatabaseSql.AddParameter"/>
        /// </summary>
        /// <param name="sql">The query to execute.</param>
        /// <param name="al">An ArrayList containing the parameters for the query.</param>
        /// <returns>An integer containing the number of records affected by the query.</returns>
        public int ExecParamSql(string sql, ArrayList al)
        {

            return this.GetParamCommand(sql, al).ExecuteNonQuery();
        }
        /// <summary>
        /// Executes a query with an ArrayList of parameters and returns the first column of the
        /// first row of the results.  
        /// To manually construct the DbParameter objects, use the service provider's AddParameter methods (<see cref="ObtavelDatabaseSql.AddParameter"/>, <see cref="ObtavelDatabaseMySql.AddParameter"/>, 
        /// or <see cref="ObtavelDatabaseAccess.AddParameter"/>).
        /// <seealso cref="ObtavelDatabaseSql.AddParameter"/>	
        /// </summary>
        /// <param name="sql">The query to execute.</param>
        /// <param name="al">An ArrayList containing the parameters for the query.</param>
        /// <returns>The value of first column of the first row of the results.</returns>
        public object ExecParamSqlScalar(string sql, ArrayList al)
        {
            return this.GetParamCommand(sql, al).ExecuteScalar();
        }
        /// <summary>
        /// Executes a query with an ArrayList of parameters and returns a forward-only data reader over the results.
        /// To manually construct the DbParameter objects, use the service provider's AddParameter methods (<see cref="ObtavelDatabaseSql.AddParameter"/>, <see cref="ObtavelDatabaseMySql.AddParameter"/>, 
        /// or <see cref="ObtavelDatabaseAccess.AddParameter"/>).
        /// <seealso cref="ObtavelDatabaseSql.AddParameter"/>	
        /// </summary>
        /// <param name="sql">The query to execute.</param>
        /// <param name="al">An ArrayList containing the parameters for the query.</param>
        /// <returns>A forward-only data reader over the results.</returns>
        public DbDataReader ExecParamReader(string sql, ArrayList al)
        {
            return this.GetParamCommand(sql, al).ExecuteReader();
        }
        /// <summary>
        /// Gets a <see cref="DotSqlBuilder">DotSqlBuilder</see> instance for creating a SQL insert query.
        /// </summary>
        /// <value>A <see cref="DotSqlBuilder">DotSqlBuilder</see> instance for creating a SQL insert query.</value>
        public DotSqlBuilder DotSql
        {
            get
            {
                return new DotSqlBuilder(this);
            }
        }
        /// <summary>
        /// Returns the insert SQL query for the spcified table.
        /// </summary>
        /// <param name="sTableName">The table to insert data into.</param>
        /// <returns>A SQL insert query.</returns>
        [Obsolete("Use DotSql or the Insert(string tableName, object[] fields) method instead.")]
        public SqlParams Insert(string sTableName)
        {
            SqlParams sqlParams;
            sqlParams = new SqlParams(this, sTableName, ExecMethod.Insert);
            return sqlParams;
        }
        /// <summary>
        /// Returns the insert SQL query with parameters for the specified table using the values of the specified fields as the parameter values.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="fields">An array of DbField objects containing the field name and values for the SQL insert query.</param>
        /// <returns></returns>
        public DotSqlBuilder Insert(string tableName, params object[] fields)
        {
            return DotSql.Util.Insert(tableName, fields);
        }
        public DotSqlBuilder Insert(string tableName, Dictionary<string, DbField>.ValueCollection fields)
        {
            DbField[] fieldsArray = new DbField[fields.Count];
            fields.CopyTo(fieldsArray, 0);
            return DotSql.Util.Insert(tableName, fieldsArray);
        }
        public DotSqlBuilder Update(string tableName, params object[] fields)
        {
            return DotSql.Util.Update(tableName, fields);
        }

        public int GetNextID(string TableName, string ColumnName)
        {
            int iNextID = 0;
            string sql = null;
            int x = 0;
            object obj = null;

            // Any "]" in the names is doubled so a name cannot end the bracketed identifier early.
            // A null or negative maximum gives 1; for example, a maximum of 41 gives 42. Two
            // callers reading the same maximum get the same id.
            sql = "SELECT Max([" + (ColumnName == null ? null : ColumnName.Replace("]", "]]")) + "]) FROM [" + (TableName == null ? null : TableName.Replace("]", "]]")) + "] ";
            obj = this.ExecSqlScalar(sql);

            if (System.Convert.IsDBNull(obj))
            {
                x = 0;
            }
            else
            {
                x = Convert.ToInt32(obj);
                if (x < 0)
                {
                    x = 0;
                }
            }
            iNextID = x + 1;
            return iNextID;


        }

        /// <summary>
        /// The smallest positive id that the column does not hold yet (1, or the first gap), for
        /// callers that must reuse freed ids instead of growing past the maximum.
        /// </summary>
        public int GetNextMinID(string TableName, string ColumnName)
        {
            DotSql.Select.Fld(ColumnName).From.Tbl(TableName).Where.Fld(ColumnName).GT.Val(0).OrderBy.Fld(ColumnName).GetReader();
            int iNextID = 1;
            while (Read())
            {
                int id = ReadInt0(ColumnName);
                if (id > iNextID)
                    break;
                iNextID = id + 1;
            }
            return iNextID;
        }

        [Obsolete("Use DotSql instead.")]
        public SqlParams Update(string sTableName)
        {
            SqlParams sqlParams;
            sqlParams = new SqlParams(this, sTableName, ExecMethod.Update);
            return sqlParams;
        }
        [Obsolete("Use DotSql instead.")]
        public SqlParams Delete(string sTableName)
        {
            SqlParams sqlParams;
            sqlParams = new SqlParams(this, sTableName, ExecMethod.Delete);
            return sqlParams;
        }

        /// <summary>
        /// Only these exact runtime types are recognised. Types such as long, decimal or float, and
        /// null, are all treated as STRING.
        /// </summary>
        public static DType Obj2DType(object value)
        {
            if (value is string)
                return DType.STRING;
            else if (value is int)
                return DType.INT;
            else if (value is DateTime)
                return DType.DATETIME;
            else if (value is double)
                return DType.DOUBLE;
            else if (value is bool)
                return DType.BOOLEAN;
            else if (value is Int16)
                return DType.SHORT;
            else if (value is byte[])
                return DType.BINARY;
            else
                return DType.STRING;
        }

        /// <summary> 
        /// Executes the insert SQL query constructed from the SqlParams object.
        /// </summary>
        /// <param name="sp">A SqlParams object containing the parameters for the insert query.</param>
        /// <returns>An integer containing the number of records affected by the query.</returns>
        public int ExecSqlInsertParams(SqlParams sp)
        {
            return this.ExecSqlInsertParams(sp, null);



        }
        public int ExecSqlInsertParams(SqlParams sp, DbTransaction trans)
        {
            this.CloseReader();
            this.CreateOpenConnection();
            string sql;
            sql = this.SqlInsert(sp);
            DbCommand cmd = this.GetCommand(sql);
            // An explicit trans argument takes precedence over the instance transaction. The
            // instance transaction is used only when none is passed.
            if (this.transaction != null && trans == null)
            {
                cmd.Transaction = this.transaction;
            }
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            foreach (SqlParams.Param p in sp.lParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }


            return cmd.ExecuteNonQuery();
        }
        /// <summary> 
        /// Executes the update SQL query constructed from the SqlParams object.
        /// </summary>
        /// <param name="sp">A SqlParams object containing the parameters for the update query.</param>
        /// <returns>An integer containing the number of records affected by the query.</returns>


        public int ExecSqlUpdateParams(SqlParams sp)
        {
            this.CloseReader();
            this.CreateOpenConnection();
            string sql;
            sql = this.SqlUpdate(sp);
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            // Set parameters are added before where parameters. Positional providers bind by this
            // order, so SqlUpdate must emit the SET markers before the WHERE markers.
            foreach (SqlParams.Param p in sp.lParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }
            foreach (SqlParams.Param p in sp.lWhereParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }



            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes the delete SQL query constructed from the SqlParams object.
        /// </summary>
        /// <param name="sp">A SqlParams object containing the parameters for the delete query.</param>
        /// <returns>An integer containing the number of records affected by the query.</returns>
        public int ExecSqlDeleteParams(SqlParams sp)
        {
            this.CloseReader();
            this.CreateOpenConnection();
            string sql;
            sql = this.SqlDelete(sp);
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            foreach (SqlParams.Param p in sp.lWhereParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }

            return cmd.ExecuteNonQuery();

        }

        public DbDataReader ExecSqlSelectParams(SqlParams sp)
        {
            this.CloseReader();
            this.CreateOpenConnection();
            string sql;
            sql = this.SqlSelect(sp);
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            foreach (SqlParams.Param p in sp.lParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }
            foreach (SqlParams.Param p in sp.lWhereParams)
            {
                cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
            }
            this.reader = cmd.ExecuteReader();
            return reader;
        }

        /// <summary>
        /// Returns a forward-only datareader.
        /// </summary>
        /// <param name="sql">A query.</param>
        /// <param name="sp">A <see cref="SqlParams">SqlParams</see> object containing the parameters for the query.</param>
        /// <returns>A forward-only <see cref="DbDataReader"/>.</returns>
        /// 
        public DbDataReader GetReaderParams(string sql, SqlParams sp)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            if (sp.lParams != null)
            {
                foreach (SqlParams.Param p in sp.lParams)
                {
                    cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
                }
            }


            this.reader = cmd.ExecuteReader(ReaderBehavior);
            return this.reader;
        }
        /// <summary>
        /// Returns a forward-only datareader.
        /// </summary>
        /// <param name="sql">A query.</param>
        /// <param name="sp">A <see cref="SqlParams">SqlParams</see> object containing the parameters for the query.</param>
        /// <param name="iTimeout">A timeout in seconds</param>
        /// <returns>A forward-only <see cref="DbDataReader"/>.</returns>
        public DbDataReader GetReaderParams(string sql, SqlParams sp, int iTimeout)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (transaction != null)
            {
                cmd.Transaction = this.transaction;
            }

            if (this.SupportsCommandTimeout)
            {
                cmd.CommandTimeout = iTimeout;
            }

            if (sp.lParams != null)
            {
                foreach (SqlParams.Param p in sp.lParams)
                {
                    cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
                }
            }
            this.reader = cmd.ExecuteReader(ReaderBehavior);
            return this.reader;
        }

        private DbCommand GetParamCommand(string sql, ArrayList al)
        {
            this.CreateOpenConnection();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            for (int i = 0; i < al.Count; i++)
            {
                cmd.Parameters.Add(al[i]);
            }
            return cmd;
        }
        /// <summary>
        /// Executes the specified query.
        /// </summary>
        /// <param name="sql">The query to execute.</param>
        /// <returns>An integer containing the number of records affected by the query.</returns>
        public int ExecSql(string sql)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            return cmd.ExecuteNonQuery();
        }

        public int ExecSql(DbCommand cmd)
        {
            this.CloseReader();
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }

            return cmd.ExecuteNonQuery();
        }
        public void TraceExec()
        {

        }
        public int ExecSql(string sql, int iTimeout)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (SupportsCommandTimeout)
            {
                cmd.CommandTimeout = iTimeout;
            }
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes a parameterized query and returns the number of rows affected by the query.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sp"></param>
        /// <returns></returns>
        public int ExecSqlParams(string sql, SqlParams sp)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            if (sp.lParams != null)
            {
                foreach (SqlParams.Param p in sp.lParams)
                {
                    cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
                }
            }
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Executes a parameterized query and returns the number of rows affected by the update.
        /// </summary>
        /// <param name="sql">The query to be executed.</param>
        /// <param name="sp">A SqlParams object containing the parameters for the query.</param>
        /// <param name="iTimeout">A timeout in seconds.</param>
        /// <returns></returns>
        public int ExecSqlParams(String sql, SqlParams sp, int iTimeout)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            if (this.SupportsCommandTimeout)
            {
                cmd.CommandTimeout = iTimeout;
            }
            if (sp.lParams != null)
            {
                foreach (SqlParams.Param p in sp.lParams)
                {
                    cmd.Parameters.Add(this.AddDtypeParameter("@" + p.name, p.value, p.dtype));
                }
            }
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Executes a query and returns the first column of the first row of the results that it returns.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object ExecSqlScalar(String sql)
        {
            this.CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            return cmd.ExecuteScalar();
        }
        /// <summary>
        /// Returns a forward-only datareader. The database connection is closed when the reader is closed.
        /// </summary>
        /// <param name="sql">A query.</param>
        /// <returns>A forward-only <see cref="DbDataReader"/>.</returns>
        public DbDataReader GetReader(String sql)
        {
            // The default timeout is 180 seconds.
            return this.GetReader(sql, 180);
        }
        /// <summary>
        /// Returns a forward-only datareader. The database connection is closed when the reader is closed.
        /// </summary>
        /// <param name="sql">A query.</param>
        /// <param name="iTimeout">A timeout in seconds.</param>
        /// <returns>A forward-only <see cref="DbDataReader"/>.</returns>
        public DbDataReader GetReader(String sql, int iTimeout)
        {
            CloseReader();
            DbCommand cmd = this.GetCommand(sql);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            // Some providers throw when CommandTimeout is set, so the error is ignored and the
            // provider's default timeout applies.
            try
            {
                if (this.SupportsCommandTimeout)
                {
                    cmd.CommandTimeout = iTimeout;
                }
            }
            catch
            {
                // eat error - ODBC doesnt support the timeout
            }
            // KeyInfo makes the provider return key and column metadata along with the rows, which
            // schema-aware callers of the reader can use.
            reader = cmd.ExecuteReader(ReaderBehavior);
            return reader;
        }
        /// <summary>
        /// Returns a forward-only datareader using the specified database command.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public DbDataReader GetReader(DbCommand cmd)
        {
            CloseReader();
            this.open();
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            reader = cmd.ExecuteReader(ReaderBehavior);
            return reader;
        }
        /// <summary>
        /// Returns a forward-only datareader using the specified database command.  Does not dispose or close the connection when closed.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public DbDataReader GetLocalReader(DbCommand cmd)
        {
            this.open();
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            return cmd.ExecuteReader(ReaderBehavior);
        }

        public DbDataReader GetReader(SPParams spParams)
        {
            CloseReader();
            DbCommand cmd = this.GetCommand(spParams);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            reader = cmd.ExecuteReader();
            this.spReaderCmd = cmd;
            this.spReaderParams = spParams;
            // Output, InputOutput and ReturnValue values are copied back into spParams, and
            // copied again when CloseReader runs, since providers fill them once the reader is
            // closed. The command parameter is looked up as "@" plus the name, so
            // GetCommand(SPParams) must register parameters under that prefixed name.
            foreach (SPParams.Param p in spParams.lParams)
            {
                if (p.direction == ParameterDirection.InputOutput || p.direction == ParameterDirection.Output || p.direction == ParameterDirection.ReturnValue)
                    p.value = cmd.Parameters["@" + p.name].Value;
            }


            return reader;
        }

        public DbDataReader GetReader(SPParams spParams, int iTimeout)
        {
            CloseReader();
            DbCommand cmd = this.GetCommand(spParams);
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            try
            {
                if (this.SupportsCommandTimeout)
                {
                    cmd.CommandTimeout = iTimeout;
                }
            }
            catch (Exception)
            {
                // eat error - odbc doesnt support timeouts
            }
            reader = cmd.ExecuteReader();
            this.spReaderCmd = cmd;
            this.spReaderParams = spParams;
            foreach (SPParams.Param p in spParams.lParams)
            {
                if (p.direction == ParameterDirection.InputOutput || p.direction == ParameterDirection.Output || p.direction == ParameterDirection.ReturnValue)
                    p.value = cmd.Parameters["@" + p.name].Value;
            }

            return reader;
        }
        /// <summary>
        /// Closes the specified data reader.
        /// </summary>
        public void CloseReader()
        {
            // Errors from closing are ignored, and the field is always cleared, so the next query
            // can start even if the old reader was broken.
            if ((this.reader != null) && (!this.reader.IsClosed))
            {
                try
                {
                    this.reader.Close();
                }
                catch
                {

                }
            }
            this.CopySpReaderOutputs();
            this.reader = null;
            return;
        }

        private void CopySpReaderOutputs()
        {
            if (this.spReaderCmd != null && this.spReaderParams != null)
            {
                foreach (SPParams.Param p in this.spReaderParams.lParams)
                {
                    if (p.direction == ParameterDirection.InputOutput || p.direction == ParameterDirection.Output || p.direction == ParameterDirection.ReturnValue)
                        p.value = this.spReaderCmd.Parameters["@" + p.name].Value;
                }
            }
            this.spReaderCmd = null;
            this.spReaderParams = null;
        }

        public int Fill(ref DataTable dt)
        {
            return this.dataAdap.Fill(dt);
        }
        public int Fill(ref DataSet ds)
        {
            return this.dataAdap.Fill(ds);
        }
        public int Fill(ref DataSet ds, string tableName)
        {
            return this.dataAdap.Fill(ds, tableName);
        }


        public void Update(DataSet ds)
        {
            this.dataAdap.Update(ds);

        }

        /// <summary>
        /// Only the pool of the provider behind the given engine is cleared; MySql goes through
        /// ODBC and Access through OleDb here. SQL Compact has no pool to release, so nothing is
        /// done.
        /// </summary>
        public static void ResetConnectionPool(PSVDBType dbType)
        {
            switch (dbType)
            {
                case PSVDBType.SqlServer:
                    SqlConnection.ClearAllPools();
                    break;
                case PSVDBType.MySql:
                    OdbcConnection.ReleaseObjectPool();
                    break;
                case PSVDBType.MsAccess:
                    OleDbConnection.ReleaseObjectPool();
                    break;
                case PSVDBType.SqlCompact:
                    break;
                default:
                    throw new Exception("Invalid database type");
            }

        }
        public void LogTrace(string strMessage)
        {
        }
        /// <summary>
        /// Closes the database connection.
        /// </summary>
        public void CloseConnection()
        {
            if (this.conn != null)
            {
                // The reader and transaction are closed before the connection closes. A
                // transaction still pending here is rolled back, never committed.
                this.CloseReader();
                if (this.transaction != null)
                {
                    this.RollbackTransaction();
                }
                if (this.conn.State != ConnectionState.Closed)
                {
                    this.conn.Close();
                    if (DatabaseConnectionClosed != null)
                    {
                        DatabaseConnectionClosed(this, new EventArgs());
                    }
                }
                // This decrement runs whenever conn is non-null, whether or not the connection was
                // open at this point.
                iOpenConnections--;
                this.LogTrace("Closing Connection");


                // The connection is disposed and set to null, so the next CreateOpenConnection
                // builds a new one from CreateConnection.
                this.conn.Dispose();
                this.conn = null;

            }
        }

        /// <summary>
        /// Closes the database connection (leaves the object to be reused).
        /// </summary>
        public void CloseConnectionOnly()
        {
            if (this.conn != null)
            {
                try
                {
                    {
                        this.CloseReader();
                        if (this.transaction != null)
                        {
                            this.RollbackTransaction();
                        }
                        if (this.conn.State != ConnectionState.Closed)
                        {
                            this.conn.Close();
                            iOpenConnections--;
                            this.LogTrace("Closing Connection");
                            if (DatabaseConnectionClosed != null)
                            {
                                DatabaseConnectionClosed(this, new EventArgs());
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reopens an existing connection only. If conn is null it does nothing, and any failure to
        /// open is swallowed, so the following ExecuteReader surfaces the error instead.
        /// </summary>
        public void open()
        {
            try
            {
                if (this.conn != null)
                {
                    if (this.conn.State != ConnectionState.Open)
                    {
                        this.conn.Open();
                        iOpenConnections++;
                        // Records the counter value at the moment this connection opened, for
                        // tracing.
                        this.iConnectionNo = iOpenConnections;
                        this.LogTrace("Opening Connection");
                        if (DatabaseConnectionOpened != null)
                        {
                            DatabaseConnectionOpened(this, new EventArgs());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The connection is closed and disposed before listeners hear about disposal, so handlers
        /// see this instance already closed.
        /// </summary>
        public void Dispose()
        {
            this.CloseConnection();
            if (DatabaseObjectDisposed != null)
            {
                DatabaseObjectDisposed(this, new EventArgs());
            }
        }
        public object ReadObjN(DataField df)
        {
            return ReadObjN(df.sDbName);
        }
        public object ReadObjN(string name)
        {
            if (reader[name] != System.DBNull.Value)
                return reader[name];
            else
                return null;
        }



        /// <summary>
        /// A DBNull value gives 0, so a NULL column cannot be told apart from a stored 0.
        /// </summary>
        public int ReadInt0(DataField df)
        {
            return ReadInt0(df.sDbName);



        }
        /// <summary>
        /// Returns the column value as an int.  Returns 0 if the column value is null.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int ReadInt0(string name)
        {
            if (reader[name] == DBNull.Value)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(reader[name]);
            }
        }
        /// <summary>
        /// Returns the column value as an int.  Returns 0 if the column value is null.
        /// </summary>
        /// <param name="df"></param>
        /// <returns></returns>
        public int ReadInt0(DbField df)
        {
            return ReadInt0(df.name);
        }

        /// <summary>
        /// Returns the column value as an int.
        /// </summary>
        /// <param name="df"></param>
        /// <returns></returns>
        public int ReadInt(DbField df)
        {
            // No DBNull check here, so a NULL column makes Convert.ToInt32 throw.
            return Convert.ToInt32(reader[df.name]);
        }

        /// <summary>
        /// Returns the column value as an int.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int ReadInt(string name)
        {
            return Convert.ToInt32(reader[name]);
        }

        public int? ReadIntN(string name)
        {
            if (reader[name] == System.DBNull.Value)
                return null;
            else
                return Convert.ToInt32(reader[name]);
        }

        /// <summary>
        /// A NULL column gives 0; otherwise the value is converted to a 16-bit integer, which
        /// throws if it is out of range.
        /// </summary>
        public Int16 ReadInt160(string name)
        {
            if (reader[name] == DBNull.Value)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt16(reader[name]);
            }
        }
        /// <summary>
        /// Returns a bool with a default of "bDefault" if the value is null.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ReadBool(string name, bool bDefault)
        {
            if (reader[name] == DBNull.Value)
            {
                return bDefault;
            }
            else
            {
                return Convert.ToBoolean(reader[name]);
            }
        }
        /// <summary>
        /// Returns strDefault if null
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string ReadStr(string name, string sDefault)
        {
            if (reader[name] == DBNull.Value)
            {

                return sDefault;
            }
            else
            {
                return reader[name].ToString();
            }
        }
        public string ReadStrN(DataField df)
        {
            return ReadStrN(df.sDbName);
        }
        public string ReadStrN(DbField df)
        {
            return ReadStrN(df.name);
        }
        /// <summary>
        /// Returns null if the value is null.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string ReadStrN(string name)
        {
            if (reader[name] == DBNull.Value)
            {

                return null;
            }
            else
            {
                return reader[name].ToString();
            }
        }
        /// <summary>
        /// Returns String.Empty if null
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string ReadStrE(string name)
        {
            if (reader[name] == DBNull.Value)
            {

                return String.Empty;
            }
            else
            {
                return reader[name].ToString();
            }
        }
        public string ReadStrE(int ordinal)
        {
            if (reader[ordinal] == DBNull.Value)
            {

                return String.Empty;
            }
            else
            {
                return reader[ordinal].ToString();
            }
        }
        /// <summary>
        /// Returns DateTime.MinValue if null
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DateTime ReadDt(string name)
        {
            if (reader[name] == DBNull.Value)
            {

                // DateTime.MinValue stands for NULL here, so callers must test for it rather than
                // for null.
                return DateTime.MinValue;
            }
            else
            {
                return (DateTime)reader[name];
            }
        }

        public DateTime? ReadDtn(string name)
        {
            if (reader[name] == DBNull.Value)
            {

                return null;
            }
            else
            {
                return (DateTime)reader[name];
            }
        }
        public DateTime? ReadDtn(DbField df)
        {
            return ReadDtn(df.name);
        }
        /// <summary>
        /// Unlike ReadDt(string), this casts directly and throws on a NULL column.
        /// </summary>
        public DateTime ReadDt(DbField df)
        {
            return (DateTime)reader[df.name];
        }
        /// <summary>
        /// Returns true if the reader is ready for reading.  Use this in a while statement.
        /// </summary>
        /// <example>This example reads all records in a database table. <code language="cs">
        /// string sql;
        /// int recs;
        /// psvdb.GetReader(sql);
        /// while(psvdb.Read())
        /// {
        /// recs++;
        /// }
        /// </code><code language="vb">
        /// Dim sql As String
        /// Dim recs As Integer
        /// psvdb.GetReader(sql)
        /// While psvdb.Read()
        /// recs += 1
        /// End While
        /// </code></example>
        /// <returns>True if there are more records, on false if there are no more records.</returns>
        public bool Read()
        {
            // Throws when no query has produced a reader yet, or after CloseReader has cleared it.
            if (this.reader == null)
            {
                throw new Exception(" database reader missing");
            }
            return this.reader.Read();
        }
        /// <summary>
        /// Gets the number of fields in the returned dataset
        /// </summary>
        /// <returns></returns>
        /// <example>This example reads all records in a database table. <code language="cs">
        /// psvdb.GetReader("SELECT * FROM myTable");
        /// if (psvdb.Read())
        /// {
        /// for (int i = 0; i &lt; fieldCount; i++)
        /// {
        /// Console.Write(psvdb.FieldCount());
        /// }
        /// }
        /// </code><code language="vb">
        /// psvdb.GetReader("SELECT * FROM myTable")
        /// If psvdb.Read() Then
        /// For i As Integer = 0 To fieldCount - 1
        /// Console.Write(psvdb.FieldCount)
        /// Next
        /// End If
        /// </code></example>
        public int FieldCount()
        {
            if (this.reader == null)
            {
                throw new Exception(" database reader missing");
            }
            return this.reader.FieldCount;
        }
        /// <summary>
        /// Gets the name of the column at the specified ordinal position.
        /// </summary>
        /// <param name="ord"></param>
        /// <returns></returns>
        /// <example>This example reads all records in a database table. <code language="cs">
        /// psvdb.GetReader("SELECT * FROM myTable");
        /// if (psvdb.Read())
        /// {
        /// for (int i = 0; i &lt; fieldCount; i++)
        /// {
        /// Console.Write(psvdb.FieldCount());
        /// }
        /// }
        /// </code><code language="vb">
        /// psvdb.GetReader("SELECT * FROM myTable")
        /// If psvdb.Read() Then
        /// For i As Integer = 0 To fieldCount - 1
        /// Console.Write(psvdb.FieldCount)
        /// Next
        /// End If
        /// </code></example>
        public string GetName(int ord)
        {
            if (this.reader == null)
            {
                throw new Exception(" database reader missing");
            }
            return this.reader.GetName(ord);
        }

        /// <summary>
        /// Sanitizes a string value.
        /// </summary>
        /// <param name="str">The string value to sanitize.</param>
        /// <returns>A sanitized versin of the input string.</returns>
        /// <remarks>Use sanitize when manually creating SQL queries to prevent SQL-injection-type attacks.  
        /// This method is especially useful if your application accepts text input from users.</remarks>
        public string sanitize(String str)
        {
            // Single quotes are doubled and surrounding spaces trimmed, and null or empty input
            // gives an empty string. For example, " O'Brien " becomes "O''Brien". This helps only
            // inside single-quoted SQL literals.
            if (str == null || str.Equals(String.Empty))
            {
                return String.Empty;
            }
            else
            {
                return str.Replace("'", "''").Trim();
            }


        }

        /// <summary>
        /// True only for digits alone containing at least one non-zero digit. For example, "007" is
        /// true, while "000", "" and "-5" are false.
        /// </summary>
        private bool IsNumeric(string sValue)
        {
            Regex nonNumericalRegex = new Regex("[^0-9]");
            Regex firstBlockRegex = new Regex("0*[1-9][0-9]*");

            return !nonNumericalRegex.IsMatch(sValue) &&
                firstBlockRegex.IsMatch(sValue);
        }

        /// <summary>
        /// SaveType is independent of ExecMethod; SqlParams.Exec only dispatches on ExecMethod.
        /// </summary>
        public enum SaveType { Insert, Update, INSERT = Insert, UPDATE = Update, ADD = Insert, EDIT = Update }
        public enum ExecMethod { Insert, Update, Delete, Unknown }

    }
}
