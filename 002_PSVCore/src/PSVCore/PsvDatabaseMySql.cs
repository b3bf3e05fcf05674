/*
 * Implements the PsvDatabase operations for MySQL through ODBC, mirroring the Access version.
 * GetCommand rewrites bracket-quoted names in incoming SQL into backtick quoting, so SQL written
 * in the bracket style still runs. The statement builders quote column names with backticks but
 * leave the table name bare, and they use positional ? markers. DType values and type names are
 * mapped to OdbcType for parameters and for CONVERT expressions, and stored procedure calls throw.
 */
global using ObtavelDatabaseMySql = PSVCore.PsvDatabaseMySql;
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
namespace PSVCore
{
	public class PsvDatabaseMySql:PsvDatabase
	{
		internal PsvDatabaseMySql(string connection):base(connection)
		{
			this.dbType=PSVDBType.MySql;
		}

		/// <summary>
		/// Called by the base class whenever it needs a connection, using the stored connection
		/// string.
		/// </summary>
		protected override DbConnection CreateConnection()
		{
			return new OdbcConnection(sConnection);
		}

		// Mono's ODBC reader crashes looking up key information through SQLStatistics when
		// the query's columns leave out the table's primary key, so readers run without it.
		protected override System.Data.CommandBehavior ReaderBehavior
		{
			get { return System.Data.CommandBehavior.Default; }
		}
		
		/// <summary>
		/// Created on first access and cached in connStrBuilder.
		/// </summary>
		public override DbConnectionStringBuilder ConnectionStringBuilder
		{
			get
			{
				if(connStrBuilder==null){
					connStrBuilder=new OdbcConnectionStringBuilder(sConnection);
				}
				return connStrBuilder;
			}
		}

		/// <summary>
		/// Opens the shared connection, then turns every [ and ] into a backtick. For example,
		/// SELECT [a] FROM [T] runs as SELECT `a` FROM `T`. A timeout of 0 means no limit.
		/// </summary>
		public override DbCommand GetCommand(string sql)
		{
			CreateOpenConnection();
			string sqlConv=sql.Replace("[","`").Replace("]","`");
			DbCommand retCommand=new OdbcCommand(sqlConv,(OdbcConnection)this.conn);
			retCommand.CommandTimeout=0;
			return retCommand;
		}

		public override DbCommand GetCommand(SPParams spParams)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// ODBC markers are positional, so the parameter name plays no part.
		/// </summary>
		public override string QueryParam(string param)
		{
			return "?";
		}

		/// <summary>
		/// Case-insensitive. There is no "binary" entry, so that name falls to the NVarChar default
		/// like any unknown name.
		/// </summary>
		protected OdbcType Str2OdbcType(string sType)
		{
			switch(sType.ToLower(System.Globalization.CultureInfo.InvariantCulture)){
				case "integer": return OdbcType.Int;
				case "string": return OdbcType.NVarChar;
				case "datetime": return OdbcType.DateTime;
				case "boolean": return OdbcType.Bit;
				case "yesno": return OdbcType.Bit;
				case "short": return OdbcType.SmallInt;
				case "memo": return OdbcType.NText;
				case "double": return OdbcType.Double;
				default: return OdbcType.NVarChar;
			}
		}
		/// <summary>
		/// BINARY maps to Image here, and any unlisted DType throws.
		/// </summary>
		protected OdbcType DType2OdbcType(DType dType)
		{
			switch(dType){
				case DType.INT: return OdbcType.Int;
				case DType.STRING: return OdbcType.NVarChar;
				case DType.DATETIME: return OdbcType.DateTime;
				case DType.BOOLEAN: return OdbcType.Bit;
				case DType.SHORT: return OdbcType.SmallInt;
				case DType.MEMO: return OdbcType.NText;
				case DType.DOUBLE: return OdbcType.Double;
				case DType.BINARY: return OdbcType.Image;
				default: throw new Exception("Unsupported DType");
			}
		}
		/// <summary>
		/// For table T with params a and b this yields INSERT INTO T (`a`,`b`) VALUES (?,?).
		/// </summary>
		public override string SqlInsert(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("INSERT INTO "+parameters.sTableName+" (");
			int i=0;
			foreach(SqlParams.Param param in parameters.lParams){
				if(i++>0){
					sql.Append(",");
				}
				sql.Append("`"+param.name+"`");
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
		/// The SET markers come before the WHERE markers, and values must be bound in that order.
		/// </summary>
		public override string SqlUpdate(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("UPDATE "+parameters.sTableName+" SET ");
			int i=0;
			foreach(SqlParams.Param param in parameters.lParams){
				if(i++>0){
					sql.Append(",");
				}
				sql.Append("`"+param.name+"`=");
				sql.Append("?");
			}
			sql.Append(" WHERE ");
			i=0;
			foreach(SqlParams.Param param in parameters.lWhereParams){
				if(i++>0){
					sql.Append(" AND ");
				}
				sql.Append("`"+param.name+"`=");
				sql.Append("?");
			}
			return sql.ToString();
		}

		/// <summary>
		/// With no where params, no WHERE clause is added and every row is targeted.
		/// </summary>
		public override string SqlDelete(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("DELETE FROM "+parameters.sTableName+" ");
			if(parameters.lWhereParams.Count>0){
				sql.Append(" WHERE ");
				int i=0;
				foreach(SqlParams.Param param in parameters.lWhereParams){
					if(i++>0){
						sql.Append(" AND ");
					}
					sql.Append("`"+param.name+"`=");
					sql.Append("?");
				}
			}
			return sql.ToString();
		}

		/// <summary>
		/// Only the WHERE columns are backtick-quoted, and the table name is appended as given.
		/// </summary>
		public override string SqlSelect(SqlParams parameters)
		{
			StringBuilder sql=new StringBuilder();
			sql.Append("SELECT * FROM ");
			sql.Append(parameters.sTableName);
			if(parameters.lWhereParams.Count>0){
				sql.Append(" WHERE ");
				int i=0;
				foreach(SqlParams.Param param in parameters.lWhereParams){
					if(i++>0){
						sql.Append(" AND ");
					}
					sql.Append("`"+param.name+"`=");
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
		/// A null value is sent as DBNull.Value.
		/// </summary>
		public override DbParameter AddDtypeParameter(string pName, object sValue, DType dType)
		{
			return new OdbcParameter(pName, this.DType2OdbcType(dType)){ Value = sValue!=null?sValue:DBNull.Value };
		}

		public override DbParameter AddParameter(string pName, object sValue, string sType)
		{
			return new OdbcParameter(pName, this.Str2OdbcType(sType)){ Value = sValue!=null?sValue:DBNull.Value };
		}
		/// <summary>
		/// Replaces the stored adapter on each call. An unrecognised commandString leaves every
		/// command unset.
		/// </summary>
		public override DbDataAdapter GetAdapter(string sql, string commandString)
		{
			this.dataAdap=new OdbcDataAdapter();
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
		/// The "@" names are only labels, because binding follows the order of lParams against the
		/// ? markers.
		/// </summary>
		public override DbDataAdapter GetAdapterParams(string sql, SqlParams sp, string commandString)
		{
			this.dataAdap=new OdbcDataAdapter();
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

		public override DbCommandBuilder GetCommandBuilder()
		{
			custDB=new OdbcCommandBuilder();
			return custDB;
		}		

		/// <summary>
		/// Uses the OdbcType enum name, so DType.INT gives "CONVERT(Int,". The caller supplies the
		/// expression and the closing ")". An unsupported DType throws through DType2OdbcType.
		/// </summary>
		public override string GetConvertSql(DType convertTo)
		{
			return "CONVERT("+this.DType2OdbcType(convertTo).ToString()+",";
		}
	}
}
