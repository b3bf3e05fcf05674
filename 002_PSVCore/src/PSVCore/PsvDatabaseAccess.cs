/*
 * Implements the PsvDatabase operations for an Access database file over OLE DB. Create and
 * GetConnectionString prepare the file and its connection string. Commands open on the connection
 * the base class keeps, and DType values or type names are mapped to OleDbType for parameters. The
 * SqlInsert, SqlUpdate, SqlDelete and SqlSelect builders use bracket-quoted names and positional ?
 * markers, so values must be added in the order the names appear. Stored procedure calls throw,
 * and Data2CSharp turns the rows of each schema table into C# insert code.
 */
global using ObtavelDatabaseAccess = PSVCore.PsvDatabaseAccess;
using System;
using System.Collections;
using System.Text;
using System.Data.OleDb;
using System.Data.Common;
using System.Windows.Forms;
	
namespace PSVCore
{
	public class PsvDatabaseAccess:PsvDatabase
	{
		internal PsvDatabaseAccess(string connection):base(connection)
		{
			this.dbType=PSVDBType.MsAccess;
		}
		/// <summary>
		/// Longest string value this back end reports to callers.
		/// </summary>
		public override int MaxStrLen
		{
			get{return 255;}
		}
       	
		/// <summary>
		/// The connection string is built from the path alone, before any file work. With overwrite
		/// false and a file already present, the existing file is kept as is. Otherwise the
		/// template is copied into place. Attributes are then reset to Normal so that a read-only
		/// flag does not block writing.
		/// </summary>
		public static string Create(string path, string templatePath, bool overwrite)
		{
			string dbcon = GetConnectionString(path);
			if (overwrite && System.IO.File.Exists(path))
			{
				System.IO.File.Delete(path);
			}
			if (!System.IO.File.Exists(path))
			{
				System.IO.File.Copy(templatePath, path);
			}
			System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal);
			return dbcon;
		}

		public static string GetConnectionString(string path)
		{
			return "Provider=Microsoft.Jet.OLEDB.4.0; " +
				"Mode=Share Deny None; Data Source="+path+";" +
				"Jet OLEDB:Database Password="+ "DB_PASSWORD_PLACEHOLDER" + ";";
		}
              
		/// <summary>
		/// Called by the base class whenever it needs a connection, and bound to the stored
		/// connection string.
		/// </summary>
		protected override DbConnection CreateConnection()
		{
			return new OleDbConnection(sConnection);
		}
		
		/// <summary>
		/// Built on first use from the stored connection string and cached in connStrBuilder for
		/// later calls.
		/// </summary>
		public override DbConnectionStringBuilder ConnectionStringBuilder
		{
			get
			{
				if(connStrBuilder==null){
					connStrBuilder=new OleDbConnectionStringBuilder(sConnection);
				}
				return connStrBuilder;
			}
		}
		/// <summary>
		/// Opens the shared connection first, so the command is ready to execute. A timeout of 0
		/// lets it wait without limit.
		/// </summary>
		public override DbCommand GetCommand(string sql)
		{
			CreateOpenConnection();
			DbCommand retCommand=new OleDbCommand(sql,(OleDbConnection)this.conn);
			retCommand.CommandTimeout=0;
			return retCommand;
		}

		public override DbCommand GetCommand(SPParams spParams)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// OLE DB binds parameters by position, so the name is ignored and every marker is the
		/// same.
		/// </summary>
		public override string QueryParam(string param)
		{
			return "?";
		}

		/// <summary>
		/// Matching ignores case, and "boolean" and "yesno" give the same type. Any unknown name
		/// becomes VarWChar rather than failing.
		/// </summary>
		protected OleDbType Str2OleDbType(string sType)
		{
			switch(sType.ToLower(System.Globalization.CultureInfo.InvariantCulture)){
				case "integer": return OleDbType.Integer;
				case "string": return OleDbType.VarWChar;
				case "datetime": return OleDbType.Date;
				case "boolean": return OleDbType.Boolean;
				case "yesno": return OleDbType.Boolean;
				case "short": return OleDbType.SmallInt;
				case "memo": return OleDbType.LongVarWChar;
				case "double": return OleDbType.Double;
				case "binary": return OleDbType.LongVarBinary;
				default: return OleDbType.VarWChar;
			}
		}
		/// <summary>
		/// Unlike the string mapping, an unlisted DType throws.
		/// </summary>
		protected OleDbType DType2OleDbType(DType dType)
		{
			switch(dType){
				case DType.INT: return OleDbType.Integer;
				case DType.STRING: return OleDbType.VarWChar;
				case DType.DATETIME: return OleDbType.Date;
				case DType.BOOLEAN: return OleDbType.Boolean;
				case DType.SHORT: return OleDbType.SmallInt;
				case DType.MEMO: return OleDbType.LongVarWChar;
				case DType.DOUBLE: return OleDbType.Double;
				case DType.BINARY: return OleDbType.LongVarBinary;
				default: throw new Exception("Unsupported DType");
			}
		}
		/// <summary>
		/// For table T with params a and b this yields INSERT INTO [T] ([a],[b]) VALUES (?,?). The
		/// column list and the markers come from the same list, so their counts always match.
		/// </summary>
		public override string SqlInsert(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("INSERT INTO ["+parameters.sTableName+"] (");
			int i=0;
			foreach(SqlParams.Param param in parameters.lParams){
				if(i++>0){
					sql.Append(",");
				}
				sql.Append("["+param.name+"]");
			}
			sql.Append(") VALUES (");
			i=0;
			foreach(SqlParams.Param param in parameters.lParams){
				if(i++>0){
					sql.Append(",");
				}
				sql.Append("?");
			}
			sql.Append(")");
			return sql.ToString();
		}

		/// <summary>
		/// Markers run through the SET columns first and then the WHERE columns. Parameter values
		/// must be added in that same order.
		/// </summary>
		public override string SqlUpdate(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("UPDATE ["+parameters.sTableName+"] SET ");
			int i=0;
			foreach(SqlParams.Param param in parameters.lParams){
				if(i++>0){
					sql.Append(",");
				}
				sql.Append("["+param.name+"]=");
				sql.Append("?");
			}
			sql.Append(" WHERE ");
			i=0;
			foreach(SqlParams.Param param in parameters.lWhereParams){
				if(i++>0){
					sql.Append(" AND ");
				}
				sql.Append("["+param.name+"]=");
				sql.Append("?");
			}
			return sql.ToString();
		}

		/// <summary>
		/// If there are no where params, no WHERE clause is added and the statement covers every
		/// row of the table.
		/// </summary>
		public override string SqlDelete(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("DELETE FROM ["+parameters.sTableName+"] ");
			if(parameters.lWhereParams.Count>0){
				sql.Append(" WHERE ");
				int i=0;
				foreach(SqlParams.Param param in parameters.lWhereParams){
					if(i++>0){
						sql.Append(" AND ");
					}
					sql.Append("["+param.name+"]=");
					sql.Append("?");
				}
			}
			return sql.ToString();
		}

		public override string SqlSelect(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("SELECT * FROM ["+parameters.sTableName+"]");
			if(parameters.lWhereParams.Count>0){
				sql.Append(" WHERE ");
				int i=0;
				foreach(SqlParams.Param param in parameters.lWhereParams){
					if(i++>0){
						sql.Append(" AND ");
					}
					sql.Append("["+param.name+"]=");
					sql.Append("?");
				}
			}
			return sql.ToString();
		}

		public override int ExecSpParam(SqlParams sp, string spText)
		{
			throw new Exception("unsupported db type for stored procedure");
		}


		public override int ExecStoredProc(SPParams sp)
		{
			throw new Exception("unsupported db type for stored procedure");
		}

		/// <summary>
		/// A null value becomes DBNull.Value, so that it is sent as a database NULL.
		/// </summary>
		public override DbParameter AddDtypeParameter(string pName, object sValue, DType dType)
		{
			return new OleDbParameter(pName, DType2OleDbType(dType)){ Value = sValue!=null?sValue:DBNull.Value};
		}

		public override DbParameter AddParameter(string pName, object sValue, string sType)
		{
			return new OleDbParameter(pName, Str2OleDbType(sType)){ Value = sValue!=null?sValue:DBNull.Value};
		}
		/// <summary>
		/// Each call replaces the adapter stored in dataAdap. commandString is compared
		/// case-insensitively. Any word other than select, insert, update or delete returns an
		/// adapter with no command set.
		/// </summary>
		public override DbDataAdapter GetAdapter(string sql, string commandString)
		{
			dataAdap=new OleDbDataAdapter();
			if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "select"){
				this.dataAdap.SelectCommand=this.GetCommand(sql);
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "insert"){
				this.dataAdap.InsertCommand=this.GetCommand(sql);
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "update"){
				this.dataAdap.UpdateCommand= this.GetCommand(sql);
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "delete"){
				this.dataAdap.DeleteCommand= this.GetCommand(sql);
			}
			return this.dataAdap;					
		}

		/// <summary>
		/// Parameters get "@" names, but the ? markers are positional, so lParams must follow the
		/// marker order of the sql. A null lParams adds no parameters.
		/// </summary>
		public override DbDataAdapter GetAdapterParams(string sql, SqlParams sp, string commandString)
		{
			this.dataAdap=new OleDbDataAdapter();
			DbCommand cmd=this.GetCommand(sql);
			if(sp.lParams!=null){
				foreach(SqlParams.Param param in sp.lParams){
					cmd.Parameters.Add(this.AddDtypeParameter("@"+param.name,param.value,param.dtype));	
				}
			}
			if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "select"){
				this.dataAdap.SelectCommand = cmd;
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "insert"){
				this.dataAdap.InsertCommand= cmd;
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "update"){
				this.dataAdap.UpdateCommand = cmd;
			}else if(commandString.ToLower(System.Globalization.CultureInfo.InvariantCulture).ToString() == "delete"){
				this.dataAdap.DeleteCommand = cmd;
			}
			return this.dataAdap;
		}

		/// <summary>
		/// Each call stores a new builder in custDB without attaching an adapter to it.
		/// </summary>
		public override DbCommandBuilder GetCommandBuilder()
		{
			custDB=new OleDbCommandBuilder();
			return custDB;
		}

		/// <summary>
		/// For each row it emits a new SqlParams line, one AddParam line per schema field, and an
		/// ExecSqlInsertParams call. Each value is written as the text of reader[field] between
		/// quotes, and each DType name comes from field.type.
		/// </summary>
		public string Data2CSharp()
		{
			DbSchema schema=DbSchema.LoadSchemaAccess(sConnection);
			StringBuilder sb=new StringBuilder();
			sb.Append("SqlParams parameters = null;\n\n");
			foreach(DbTable table in schema.Tables){
				OleDbDataReader reader=(OleDbDataReader)ExecParamReader("SELECT * FROM ["+table.name+"]",new ArrayList());
				while(reader.Read()){
					sb.Append("parameters = new SqlParams(\""+table.name+"\");\n");
					foreach(DbField field in table.Fields){
						sb.Append("parameters.AddParam(\""+field.name+"\", \""+reader[field.name]+"\", DType."+field.type.ToString()+");\n");
					}
					sb.Append("ExecSqlInsertParams(parameters);\n\n");
				}
			}
			return sb.ToString();
		}

		public override bool SupportsTopKeyword
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Returns only the function name and its opening parenthesis. The caller appends the
		/// expression and the closing ")", for example STR( + x + ). Any type other than STRING or
		/// DATETIME uses VAL(.
		/// </summary>
		public override string GetConvertSql(DType convertTo)
		{
			switch(convertTo){
				case DType.STRING: return "STR(";
				case DType.DATETIME: return "CDate(";
				default: return "VAL(";
			}
		}
	}

}
