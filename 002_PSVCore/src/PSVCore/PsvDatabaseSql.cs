/*
 * Implements the SQL Server flavour of PsvDatabase. It builds connection strings, opens
 * SqlConnection objects, and turns SqlParams and SPParams descriptions into SqlCommand objects,
 * parameter lists and bracketed INSERT, UPDATE, DELETE and SELECT text. The methods that run or
 * build commands first call CreateOpenConnection on the shared conn field. If that fails with a
 * SqlException, it clears the connection pool and opens again. Generated SQL names each value "@"
 * plus the parameter name, and the parameter builders use the same prefix, so text from SqlInsert
 * and the others lines up with parameters added by GetAdapterParams or ExecSpParam.
 */
global using ObtavelDatabaseSql = PSVCore.PsvDatabaseSql;
namespace PSVCore
{
#region Using Directives
    using System;
    using System.Data;
    using System.Data.OleDb;
    using PSVCore;
    using System.Globalization;
    using System.Data.SqlClient;
    using System.Text;
    using System.Data.Common;
#endregion

    /// <summary>
    /// Most properties have over-rides to do SQL Server specific work but many remain.  For instance,
    /// GetReaderSql() is a base function that uses the vitural classed objects to create the data objects.
    /// </summary>
    public class PsvDatabaseSql : PsvDatabase
	{
        /// <summary>
        /// Used as the instance part of Data Source when GetConnectionString is asked for an
        /// Express connection and the server name carries no instance of its own.
        /// </summary>
        public const string DEFAULT_SQL_SERVER_EXPRESS_INSTANCE_NAME = "SQLEXPRESS";

        /// <summary>
        /// The connection string is handed to the base class, and dbType records that this object
        /// speaks to SQL Server.
        /// </summary>
        internal PsvDatabaseSql(string connection) : base(connection)
        {
            this.dbType = PSVDBType.SqlServer;
        }

        /// <summary>
        /// Connect to a SQL Server database
        /// </summary>
        /// <param name="dbServerName"></param>
        /// <param name="dbName"></param>
        /// <param name="isSqlExpress"></param>
        /// <param name="isWindowsAuthentication"></param>
        /// <param name="dbUserName"></param>
        /// <param name="dbPassword"></param>
        public static string GetConnectionString(string dbServerName, string dbName, bool isSqlExpress, 
                    bool isWindowsAuthentication, string dbUserName, string dbPassword, bool isOleDb)
        {
            // Each key=value piece is appended with its own trailing ";". For example, server
            // "PC1", Express, Windows authentication, database "Main" and no OLE DB give "Data
            // Source=PC1\SQLEXPRESS;Integrated Security=SSPI;Initial Catalog=Main;".
            string connection = "";
            if (isOleDb)
            {
                // The provider key comes first so the same text can open an OLE DB connection;
                // LoadSchema asks for this form.
                connection = "Provider=" + "SQLOLEDB" + ";";
            }

            if (isSqlExpress)
            {
                int i;
                // The backslash position picks one of three cases. "PC1\" (backslash last) becomes
                // "PC1\SQLEXPRESS". "PC1\INST" is used as given. A name with no backslash, or one
                // starting with it (IndexOf returns 0, which fails the > 0 test), gets
                // "\SQLEXPRESS" appended.
                if ((i = dbServerName.IndexOf("\\")) > 0)
                {
                    if (i == (dbServerName.Length - 1))
                    {
                        connection += "Data Source=" + dbServerName + DEFAULT_SQL_SERVER_EXPRESS_INSTANCE_NAME + ";";
                    }
                    else
                    {
                        connection += "Data Source=" + dbServerName + ";";
                    }

                }
                else
                {
                    connection += "Data Source=" + dbServerName + "\\" + DEFAULT_SQL_SERVER_EXPRESS_INSTANCE_NAME + ";";
                }
            }
            else
            {
                // For a full SQL Server the name is used exactly as supplied, with or without an
                // instance part.
                connection += "Data Source=" + dbServerName + ";";
            }


            if (isWindowsAuthentication)
            {
                connection += "Integrated Security=" + "SSPI" + ";";
            }
            else
            {
                // AppendKeyValuePair writes only key=value and quotes the value when its content
                // needs it, so a password holding ";" or "=" stays one value; the separators are
                // added by hand.
                StringBuilder login = new StringBuilder();
                DbConnectionStringBuilder.AppendKeyValuePair(login, "User Id", dbUserName);
                login.Append(";");
                DbConnectionStringBuilder.AppendKeyValuePair(login, "Password", dbPassword);
                login.Append(";");
                connection += login.ToString();
            }

            // A null or empty name leaves out Initial Catalog, so the login's default database is
            // used.
            if ((!string.IsNullOrEmpty(dbName)))
            {
                connection += "Initial Catalog=" + dbName + ";";
            }

            return connection;
        }

        /// <summary>
        /// Parses this object's own connection string and rebuilds it in OLE DB form for
        /// DbSchema.LoadSchemaSqlServer.
        /// </summary>
        public override DbSchema LoadSchema()
        {
            SqlConnectionStringBuilder oCSBuilder1;
            oCSBuilder1 = new SqlConnectionStringBuilder(this.sConnection);
            // Express is inferred when the data source contains "xpress" in any case. For example,
            // "PC1\SQLEXPRESS" gives true, and because its backslash is not last,
            // GetConnectionString keeps it unchanged.
            bool bUsingSQLExpress = (oCSBuilder1.DataSource.IndexOf("xpress", 0, StringComparison.InvariantCultureIgnoreCase) == -1 ? false : true);

            // The final true adds the "Provider=SQLOLEDB;" prefix; server, catalog, authentication
            // mode and credentials are carried over from the parsed builder.
            return DbSchema.LoadSchemaSqlServer(PsvDatabaseSql.GetConnectionString(oCSBuilder1.DataSource, oCSBuilder1.InitialCatalog, bUsingSQLExpress, oCSBuilder1.IntegratedSecurity, oCSBuilder1.UserID, oCSBuilder1.Password, true));
        }

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(this.sConnection);
        }

        public override DbConnectionStringBuilder ConnectionStringBuilder
        {
            // The builder is parsed on first access and cached in connStrBuilder, so every later
            // read returns that same object.
            get { return connStrBuilder ?? (connStrBuilder = new SqlConnectionStringBuilder(this.sConnection)); }
        }


        //Connection pooling error recovery
        public override void CreateOpenConnection()
        {
            // The base call opens conn. The inner block then sends a real request to the server:
            // it switches to the database already in use. A broken pooled connection therefore
            // shows up here as a SqlException, not at the caller's first command. An
            // InvalidOperationException from that probe is swallowed, while a SqlException reaches
            // the outer catch.
            try
            {
                base.CreateOpenConnection();
                
                try
                {
                    // The reader on the shared connection is closed before the probe; left open,
                    // it would make the probe fail with InvalidOperationException instead of
                    // reaching the server.
                    if (reader != null && !reader.IsClosed)
                        reader.Close();

                    conn.ChangeDatabase(conn.Database); //HACK: fix for "pending open data reader" strangeness if we don't close the open reader. We don't really want to change databases, just trigger a SQL cmd that will throw an exception. if :(
                }
                catch (InvalidOperationException)   //We don't want to hide the SqlException we were expecting
                { }
            }
            catch (SqlException)    //This error triggers on Win7 SP1 randomly.  It may have to do with Windows Authentication policy in SP1 (maybe NTLM v2 policies)
            {
                // ClearPool drops the pooled connections for this connection string, so the
                // retried Open gets a new physical connection. A second failure here is not caught
                // and reaches the caller.
                SqlConnection.ClearPool((SqlConnection)conn);
                conn.Open();
            }
        }

        public override DbCommand GetCommand(string sql)
        {
            CreateOpenConnection();

            // A CommandTimeout of 0 lets the command run with no time limit.
            return new SqlCommand(sql, (SqlConnection)conn) { CommandTimeout = 0 };
        }

        public override DbCommand GetCommand(SPParams spParams)
        {
            CreateOpenConnection();

            // The command text is the procedure name. Each parameter gets the "@" prefix and its
            // direction, and a null value becomes DBNull through AddDtypeParameter.
            SqlCommand mySqlCommand = new SqlCommand(spParams.sSPName, (SqlConnection)conn);
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            mySqlCommand.CommandTimeout = 0;
            
            foreach (SPParams.Param param in spParams.lParams)
            {
                mySqlCommand.Parameters.Add(AddDtypeParameter("@" + param.name, param.value, param.dtype));
                mySqlCommand.Parameters["@" + param.name].Direction = param.direction;
            }

            return mySqlCommand;
        }

        public override string QueryParam(string param)
        {
            // Gives the same "@" placeholder form that SqlInsert, SqlUpdate, SqlDelete and
            // SqlSelect write into their text.
            return "@" + param;
        }

        /// <summary>
        /// The name is lower-cased with the invariant culture, so "Integer" and "INTEGER" both map
        /// to Int. Unknown names, the empty string included, fall back to NVarChar, and a null name
        /// throws on ToLower.
        /// </summary>
        protected SqlDbType Str2SqlDbType(string sType)
        {
            switch (sType.ToLower(CultureInfo.InvariantCulture))
            {
                case "integer": return SqlDbType.Int;
                case "string": return SqlDbType.NVarChar;
                case "datetime": return SqlDbType.DateTime;
                case "boolean": return SqlDbType.Bit;
                case "yesno": return SqlDbType.Bit;
                case "short": return SqlDbType.SmallInt;
                case "memo": return SqlDbType.NText;
                case "double": return SqlDbType.Float;
                default: return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Any DType value not listed throws, so a new DType must be added here before it is used
        /// in parameters or in GetConvertSql.
        /// </summary>
        protected SqlDbType DType2SqlDbType(DType dType)
        {
            switch (dType)
            {
                case DType.INT: return SqlDbType.Int;
                case DType.STRING: return SqlDbType.NVarChar;
                case DType.DATETIME: return SqlDbType.DateTime;
                case DType.BOOLEAN: return SqlDbType.Bit;
                case DType.SHORT: return SqlDbType.SmallInt;
                case DType.MEMO: return SqlDbType.NText;
                case DType.DOUBLE: return SqlDbType.Float;
                case DType.BINARY: return SqlDbType.Image;
                default: throw new Exception("Unsupported DType");
            }
        }

        public override string SqlInsert(SqlParams parameters)
        {
            StringBuilder sqlCommand = new StringBuilder();
            // Table and columns are bracketed under the dbo schema, and values are placeholders
            // filled later from parameters. Table "Item" with params A and B gives "INSERT INTO
            // [dbo].[Item] ([A],[B]) VALUES (@A,@B)".
            sqlCommand.Append("INSERT INTO [dbo].[" + parameters.sTableName + "] (");

            // The post-incremented counter writes a comma before every column except the first; it
            // is reset at 216 for the value list.
            int i = 0;
            foreach (SqlParams.Param pCur in parameters.lParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(",");
                }
                sqlCommand.Append("[" + pCur.name + "]");
            }
            sqlCommand.Append(") VALUES (");

            i = 0;
            foreach (SqlParams.Param pCur in parameters.lParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(",");
                }
                sqlCommand.Append("@" + pCur.name);
            }
            sqlCommand.Append(")");

            return sqlCommand.ToString();
        }

        public override string SqlUpdate(SqlParams parameters)
        {
            StringBuilder sqlCommand = new StringBuilder();
            // For table "Item", param A and where param Id, this gives "UPDATE  [dbo].[Item] SET
            // [A]=@A WHERE [Id]=@Id". Conditions are joined with AND.
            sqlCommand.Append("UPDATE  [dbo].[" + parameters.sTableName + "] SET ");

            int i = 0;
            foreach (SqlParams.Param pCur in parameters.lParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(",");
                }
                sqlCommand.Append("[" + pCur.name + "]=");
                sqlCommand.Append("@" + pCur.name);
            }

            sqlCommand.Append(" WHERE ");

            i = 0;
            foreach (SqlParams.Param pCur in parameters.lWhereParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(" AND ");
                }
                sqlCommand.Append("[" + pCur.name + "]=");
                sqlCommand.Append("@" + pCur.name);
            }

            return sqlCommand.ToString();
        }

        public override string SqlDelete(SqlParams parameters)
        {
            StringBuilder sqlCommand = new StringBuilder();
            // WHERE is added only when there are conditions, so an empty lWhereParams yields a
            // statement that deletes every row of the table.
            sqlCommand.Append("DELETE FROM [dbo].[" + parameters.sTableName + "] ");

            if (parameters.lWhereParams.Count > 0)
            {
                sqlCommand.Append(" WHERE ");

                int i = 0;
                foreach (SqlParams.Param pCur in parameters.lWhereParams)
                {
                    if (i++ > 0)
                    {
                        sqlCommand.Append(" AND ");
                    }
                    sqlCommand.Append("[" + pCur.name + "]=");
                    sqlCommand.Append("@" + pCur.name);
                }
            }

            return sqlCommand.ToString();
        }

        public override string SqlSelect(SqlParams parameters)
        {
            StringBuilder sqlCommand = new StringBuilder();
            // All columns are returned. With no where params the text is just "SELECT * FROM
            // [dbo].[Item]" and matches every row.
            sqlCommand.Append("SELECT * FROM [dbo].[" + parameters.sTableName + "]");

            if (parameters.lWhereParams.Count > 0)
            {
                sqlCommand.Append(" WHERE ");

                int i = 0;
                foreach (SqlParams.Param pCur in parameters.lWhereParams)
                {
                    if (i++ > 0)
                    {
                        sqlCommand.Append(" AND ");
                    }
                    sqlCommand.Append("[" + pCur.name + "]=");
                    sqlCommand.Append("@" + pCur.name);
                }
            }


            return sqlCommand.ToString();
        }

        public override int ExecSpParam(SqlParams sp, string spText)
        {
            // The reader on the shared connection is closed before the procedure runs on it.
            CreateOpenConnection();
            this.CloseReader();

            SqlCommand mySqlCommand = new SqlCommand();
            mySqlCommand.Connection = (SqlConnection)conn;
            
            // Values are added first, then conditions, all as input parameters with the "@" prefix
            // and types from DType2SqlDbType.
            foreach (SqlParams.Param pCur in sp.lParams)
            {
                mySqlCommand.Parameters.Add(new SqlParameter("@" + pCur.name, DType2SqlDbType(pCur.dtype)));
                // As in AddDtypeParameter, a null value is turned into DBNull.
                mySqlCommand.Parameters["@" + pCur.name].Value = pCur.value != null ? pCur.value : DBNull.Value;
            }
            foreach (SqlParams.Param pCur in sp.lWhereParams)
            {
                mySqlCommand.Parameters.Add(new SqlParameter("@" + pCur.name, DType2SqlDbType(pCur.dtype)));
                mySqlCommand.Parameters["@" + pCur.name].Value = pCur.value != null ? pCur.value : DBNull.Value;
            }

            mySqlCommand.CommandType = CommandType.StoredProcedure;
            mySqlCommand.CommandText = spText;
            // No CommandTimeout is set here, so the provider default applies, unlike the commands
            // from GetCommand. The result is ExecuteNonQuery's row count.
            int retVal = mySqlCommand.ExecuteNonQuery();
            
            return retVal;
        }

        public override int ExecStoredProc(SPParams sp)
        {
            CreateOpenConnection();
            this.CloseReader();

            SqlCommand mySqlCommand = new SqlCommand();
            mySqlCommand.Connection = (SqlConnection)conn;
            mySqlCommand.CommandText = sp.sSPName;
            mySqlCommand.CommandType = CommandType.StoredProcedure;

            foreach (SPParams.Param pCur in sp.lParams)
            {
                mySqlCommand.Parameters.Add(AddDtypeParameter("@" + pCur.name, pCur.value, pCur.dtype));
                mySqlCommand.Parameters["@" + pCur.name].Direction = pCur.direction;
            }

            int retVal = mySqlCommand.ExecuteNonQuery();
            // After execution, output, input-output and return-value parameters are copied back
            // into the SPParams entries, so the caller reads results from sp.lParams.
            foreach (SPParams.Param pCur in sp.lParams)
            {
                if (pCur.direction == ParameterDirection.InputOutput || pCur.direction == ParameterDirection.Output || pCur.direction == ParameterDirection.ReturnValue)
                {
                    pCur.value = mySqlCommand.Parameters["@" + pCur.name].Value;
                }
            }

            return retVal;
        }

        public override DbParameter AddDtypeParameter(string pName, object sValue, DType dType)
        {
            // Null becomes DBNull because SqlClient treats a parameter whose Value is null as not
            // supplied, not as SQL NULL.
            return new SqlParameter(pName, DType2SqlDbType(dType)) { Value = sValue != null ? sValue : DBNull.Value };            
        }


        public override DbParameter AddParameter(string pName, object sValue, string sType)
        {
            return new SqlParameter(pName, Str2SqlDbType(sType)) { Value = sValue != null ? sValue : DBNull.Value };            
        }

        public override DbDataAdapter GetAdapter(string sql, string commandString)
        {
            // Each call replaces the shared dataAdap field. The command string is compared
            // case-insensitively, and only the matching command slot is filled. An unknown string
            // returns an adapter with no commands and never calls GetCommand.
            dataAdap = new SqlDataAdapter();
            if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "select")
            {
                dataAdap.SelectCommand = this.GetCommand(sql);
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "insert")
            {
                dataAdap.InsertCommand = this.GetCommand(sql);
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "update")
            {
                dataAdap.UpdateCommand = this.GetCommand(sql);
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "delete")
            {
                dataAdap.DeleteCommand = this.GetCommand(sql);
            }
            else
            {
                //not supported command string
            }

            return dataAdap;
        }

        public override DbDataAdapter GetAdapterParams(string sql, SqlParams sp, string commandString)
        {
            // Unlike GetAdapter, the command is built before the command string is checked, so the
            // connection is opened even when the string matches none of the four names. A null
            // lParams adds no parameters.
            dataAdap = new SqlDataAdapter();
            DbCommand mySqlCommand = GetCommand(sql);

            if (sp.lParams != null)
            {
                foreach (SqlParams.Param param in sp.lParams)
                {
                    mySqlCommand.Parameters.Add(AddDtypeParameter("@" + param.name, param.value, param.dtype));
                }
            }

            if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "select")
            {
                dataAdap.SelectCommand = mySqlCommand;
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "insert")
            {
                dataAdap.InsertCommand = mySqlCommand;
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "update")
            {
                dataAdap.UpdateCommand = mySqlCommand;
            }
            else if (commandString.ToLower(CultureInfo.InvariantCulture).ToString() == "delete")
            {
                dataAdap.DeleteCommand = mySqlCommand;
            }
            else
            {
                //not supported command string
            }

            return dataAdap;
        }

        public override DbCommandBuilder GetCommandBuilder()
        {
            // Each call makes a new builder and stores it in custDB; no DataAdapter is assigned to
            // it here.
            this.custDB = new SqlCommandBuilder();

            return this.custDB;
        }

        public int GetMaxMemoryUsage() 
        {
            this.CreateOpenConnection();

            // sp_configure only reports "max server memory (MB)" while advanced options are shown,
            // so they are switched on first. This method leaves them on.
            ExecSql("USE MASTER; EXEC sp_configure 'show advanced options', 1; RECONFIGURE WITH OVERRIDE;");
            SPParams sp = new SPParams("sp_configure");
            sp.AddParam("configname", "max server memory (MB)", DType.STRING);
            sp.AddParam("configvalue", null, DType.INT);
            // GetReader fills the shared reader field. The value is taken from the config_value
            // column of the first row, and an empty result throws ApplicationException.
            this.GetReader(sp);
            if (reader.Read()) 
            {
                return reader.GetInt32(reader.GetOrdinal("config_value"));
            }
            else 
            {
                throw new ApplicationException("Unable to retrieve maximum memory usage from SQL Server.");
            }
        }

        public void SetMaxMemoryUsage(int maxMemoryMb) 
        {
            this.CreateOpenConnection();

            string cmd = "USE master; EXEC sp_configure 'show advanced options', 1 ; RECONFIGURE WITH OVERRIDE ;";
            // One batch turns advanced options on, sets the limit in megabytes, applies it, and
            // turns the options off again. For example, 4096 produces "EXEC sp_configure 'max
            // server memory (MB)', 4096; RECONFIGURE WITH OVERRIDE" in the middle.
            cmd += "USE master ; EXEC sp_configure 'max server memory (MB)', " + maxMemoryMb.ToString();
            cmd += "; RECONFIGURE WITH OVERRIDE ";
            cmd += "USE master; EXEC sp_configure 'show advanced options', 0 ; RECONFIGURE WITH OVERRIDE ;";

            this.ExecSql(cmd, 0);
        }

	    public override bool SupportsTopKeyword
		{
			get { return true; }
		}

        public override string GetConvertSql(DType convertTo)
        {
            // Returns only the opening of a CONVERT call; the caller appends the expression and
            // ")". The type is the SqlDbType enum name, so DType.INT gives "CONVERT(Int," and
            // DType.STRING gives "CONVERT(NVarChar," with no length, which SQL Server treats as
            // length 30.
            return "CONVERT(" + DType2SqlDbType(convertTo).ToString() + ",";
        }
    }
}
