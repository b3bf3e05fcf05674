// Stand-in for the SQL Server Compact client (System.Data.SqlServerCe), written from its callers.
// SQL Server Compact is an embedded Windows database engine that no registry serves and that
// does not run here; the program runs on MariaDB. These are the classes that the code names, on
// the System.Data.Common base classes; a connection refuses to open, and so every command, adapter
// and engine call fails with the same clear message.
using System;
using System.Data;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message) { }

        internal static SqlCeException NotAvailable()
        {
            return new SqlCeException("SQL Server Compact is not available here: the program runs on MariaDB (use a MySql connection string).");
        }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        public void CreateDatabase()
        {
            // Always throws, where the real engine creates the database file.
            throw SqlCeException.NotAvailable();
        }

        public void Dispose() { }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        public SqlCeConnection() { }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return ""; } }
        public override string DataSource { get { return ""; } }
        public override string ServerVersion { get { return ""; } }
        /// <summary>
        /// Always Closed here; the real connection reports Open once Open succeeds.
        /// </summary>
        public override ConnectionState State { get { return ConnectionState.Closed; } }

        public override void Open()
        {
            // Always throws, where the real connection opens the database.
            throw SqlCeException.NotAvailable();
        }

        public override void Close() { }

        public override void ChangeDatabase(string databaseName)
        {
            throw SqlCeException.NotAvailable();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw SqlCeException.NotAvailable();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(null, this);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        public SqlCeCommand() { }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlCeConnection Connection { get; set; }
        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlCeConnection)value; }
        }
        protected override DbTransaction DbTransaction { get; set; }
        // a command never runs (the connection does not open), so it holds no parameters
        protected override DbParameterCollection DbParameterCollection
        {
            get { throw SqlCeException.NotAvailable(); }
        }

        public override void Cancel() { }
        public override void Prepare() { throw SqlCeException.NotAvailable(); }
        /// <summary>
        /// These execute calls throw whether or not a connection is set; the real command first
        /// requires an open one.
        /// </summary>
        public override int ExecuteNonQuery() { throw SqlCeException.NotAvailable(); }
        public override object ExecuteScalar() { throw SqlCeException.NotAvailable(); }
        public new SqlCeDataReader ExecuteReader(CommandBehavior behavior) { throw SqlCeException.NotAvailable(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { throw SqlCeException.NotAvailable(); }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlCeParameter();
        }
    }

    /// <summary>Never made: no command runs.</summary>
    public abstract class SqlCeDataReader : DbDataReader
    {
        internal SqlCeDataReader() { }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        public SqlCeParameter() { }

        public SqlCeParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        /// <summary>
        /// Kept apart from DbType here; in the real parameter, setting one also sets the other.
        /// </summary>
        public SqlDbType SqlDbType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }

    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter() { }

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
        {
            SelectCommand = new SqlCeCommand(selectCommandText, selectConnection);
        }
    }

    public sealed class SqlCeCommandBuilder : DbCommandBuilder
    {
        public SqlCeCommandBuilder()
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) { return "@p" + parameterOrdinal; }
        protected override string GetParameterName(string parameterName) { return "@" + parameterName; }
        protected override string GetParameterPlaceholder(int parameterOrdinal) { return "@p" + parameterOrdinal; }
        /// <summary>
        /// Empty, so no update commands are generated on RowUpdating, unlike the real builder.
        /// </summary>
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter) { }
    }
}
