/*
 * Implements the SQL Server Compact flavour of PsvDatabase over a single database file. Create
 * makes or replaces that file and returns its connection string, and CreateConnection yields
 * SqlCeConnection objects. The SQL text and parameter methods follow the same "@" naming as the
 * full SQL Server class, but table names carry no schema prefix. The stored procedure members and
 * ConnectionStringBuilder throw, so code shared across database types must not reach them for this
 * type. GetCommand opens the shared connection, and both adapter methods build their commands
 * through it.
 */
global using ObtavelDatabaseSqlCe = PSVCore.PsvDatabaseSqlCe;
using System;
using System.Text;
using PSVCore;
using System.Data;
using System.Globalization;
using System.Data.SqlServerCe;
using System.Data.Common;

namespace PSVCore
{
    /// <summary>
    /// Most properties have over-rides to do SQL Compact specific work but many remain.  For instance,
    /// GetReaderSql() is a base function that uses the vitural classed objects to create the data objects.
    /// </summary>
    /// <remarks>Some features of full Microsoft SQL Server are missing from SQL Compact, such as temporary tables
    /// and stored procedure support.</remarks>
    public class PsvDatabaseSqlCe : PsvDatabase
    {
        /// <summary>
        /// The connection string is passed to the base class, and dbType marks the object as SQL
        /// Compact.
        /// </summary>
        internal PsvDatabaseSqlCe(string connection) : base(connection)
        { 
            dbType = PSVDBType.SqlCompact;
        }

        /// <summary>
        /// Deleting comes before creating: with overwrite, an existing file is removed and then
        /// rebuilt empty. Without it, an existing file is kept and only the connection string is
        /// returned.
        /// </summary>
        public static string Create(string path, bool overwrite) 
        {
            String connectionString = GetConnectionString(path);
            if (overwrite && System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);    //We need this to create a database over-write existing database.  Create DB command only works if database does not exist. 
            }

            if (!System.IO.File.Exists(path)) 
            {
                SqlCeEngine engine = new SqlCeEngine(connectionString);
                engine.CreateDatabase();
            }

            return connectionString;
        }

        public static string GetConnectionString(string path)
        {
            // Max Database Size is given in megabytes. The path "a.sdf" gives "Data Source =
            // a.sdf;Max Database Size=3098;".
            return string.Format("Data Source = {0};Max Database Size=3098;", path);
        }

        protected override DbConnection CreateConnection()
        {
            // SQL Compact refuses to run inside ASP.NET hosting unless this AppDomain flag is set.
            // It is set on every connection creation and stays in effect for the whole AppDomain.
            AppDomain.CurrentDomain.SetData(
              "SQLServerCompactEditionUnderWebHosting", true);

            return new SqlCeConnection(sConnection);
        }

        public override System.Data.Common.DbConnectionStringBuilder ConnectionStringBuilder
        {
            // No builder exists for this type; any read of the property throws.
            get { throw new NotSupportedException(); }
        }

        public override DbCommand GetCommand(string sql)
        {
            this.CreateOpenConnection();

            // No CommandTimeout is set, which matches SupportsCommandTimeout returning false.
            return new SqlCeCommand(sql, (SqlCeConnection)conn);
        }

        public override DbCommand GetCommand(SPParams spParams)
        {
            // This throws NotSupportedException, while ExecSpParam and ExecStoredProc throw plain
            // Exception, so a catch for one type does not catch the other.
            throw new NotSupportedException("unsupported db type for stored procedure");
        }

        public override string QueryParam(string param)
        {
            return "@" + param;
        }

        /// <summary>
        /// Same mapping as the SQL Server class. Unknown names fall back to NVarChar, and a null
        /// name throws on ToLower.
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
        /// Any DType not listed throws, which also makes GetConvertSql and the parameter builders
        /// throw for that type.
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
            // Columns and table are bracketed with no schema prefix. Table "Item" with param A
            // gives "INSERT INTO [Item] ([A]) VALUES (@A)".
            sqlCommand.Append("INSERT INTO [" + parameters.sTableName + "] (");

            int i = 0;
            foreach (SqlParams.Param pCur in parameters.lParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(",");
                }
                sqlCommand.Append("["+pCur.name+"]");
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
            // SET pairs are comma-separated and conditions are joined with AND. For example:
            // "UPDATE [Item] SET [A]=@A WHERE [Id]=@Id".
            sqlCommand.Append("UPDATE [" + parameters.sTableName + "] SET ");
            
            int i = 0;
            foreach (SqlParams.Param pCur in parameters.lParams)
            {
                if (i++ > 0)
                {
                    sqlCommand.Append(",");
                }
                sqlCommand.Append("["+pCur.name+"]=");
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
            sqlCommand.Append("DELETE FROM [" + parameters.sTableName + "] ");

            // WHERE is added only when conditions exist, so an empty lWhereParams deletes every
            // row of the table.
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
                    sqlCommand.Append("["+pCur.name + "]=");
                    sqlCommand.Append("@" + pCur.name);
                }
            }

            return sqlCommand.ToString();
        }

        public override string SqlSelect(SqlParams parameters)
        {
            StringBuilder sqlCommand = new StringBuilder();
            sqlCommand.Append("SELECT * FROM ["+parameters.sTableName+"]");

            // With no where params the text selects every row and column of the table.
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
            throw new Exception("unsupported db type for stored procedure");
        }

        public override int ExecStoredProc(SPParams sp)
        {
            throw new Exception("unsupported db type for stored procedure");
        }

        public override DbParameter AddDtypeParameter(string pName, object sValue, DType dType)
        {
            // Null becomes DBNull so the value is sent as a database NULL; the type comes from
            // DType2SqlDbType.
            return new SqlCeParameter(pName, DType2SqlDbType(dType)) { Value = sValue != null ? sValue : DBNull.Value };            
        }

        public override DbParameter AddParameter(string pName, object sValue, string sType)
        {
            // Same null handling as AddDtypeParameter, but the type is taken from a name string
            // through Str2SqlDbType.
            return new SqlCeParameter(pName, Str2SqlDbType(sType)) { Value = sValue != null ? sValue : DBNull.Value };            
        }

        public override DbDataAdapter GetAdapter(string sql, string commandString)
        {
            // Replaces the shared dataAdap field. The command string is matched
            // case-insensitively, and an unknown string returns an adapter with no commands and no
            // open connection.
            dataAdap = new SqlCeDataAdapter();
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
            dataAdap = new SqlCeDataAdapter();
            // The command is built, and the connection opened, before the command string is
            // checked. A null lParams adds no parameters.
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
            // Each call makes a new builder and stores it in custDB; no adapter is linked to it
            // here.
            this.custDB = new SqlCeCommandBuilder();

            return this.custDB;
        }

        public override string GetConvertSql(DType convertTo)
        {
            // Returns "CONVERT(" plus the SqlDbType enum name and a comma, such as "CONVERT(Int,";
            // the caller adds the expression and ")".
            return "CONVERT(" + DType2SqlDbType(convertTo).ToString() + ",";
        }

        public override bool SupportsCommandTimeout
        {
            get { return false; }
        }
    }
}
