using System;using System.Data.Common;
namespace PSVCore {
	/// <summary>
	/// Object model for building a SQL statement object.<para />
	/// Use the <code>Sql</code> property to retrieve the SQL statement as a string.<para />
	/// Use the <code>Fill()</code> methods to retrieve a populated data set.<para />
	/// Use the <code>Exec()</code> methods to execute Insert, Update, and Delete statements.<para />
	/// Use the <code>GetReader()</code> method and <code>Read()</code> methods to retrieve a populated data reader.
	/// </summary>
	public class DotSqlBuilder {
		#region Members

		/// <summary>The database provider instance</summary>
		protected PsvDatabase _Db;
		/// <summary>The parameter collection</summary>
		protected PsvDatabase.SqlParams _Params;
		/// <summary>The current command object</summary>
		protected DbCommand _DbCommand;
		/// <summary>The current data adapter</summary>
		protected DbDataAdapter _DbDataAdapter;
		/// <summary>The current sql string</summary>
		protected string _Sql;
		/// <summary>The additional sql helpers object</summary>
		protected DotSqlUtil _Util;

		#endregion Members

		#region Properties

		/// <summary>Gets the constructed query string for this dot sql object</summary>
		public string Sql { get { return _Sql.Trim(); } }
		/// <summary>Gets the utility object for this dot sql object</summary>
		public DotSqlUtil Util { get { return _Util; } }

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Constructor for dot sql query builder
		/// </summary>
		/// <param name="db">The target database instance</param>
		internal DotSqlBuilder(PsvDatabase db) {
			// The builder owns one parameter list for its lifetime, so every Val call appends to
			// the same numbering.
			_Db = db;
			// Parameters are created against this database so their placeholder names match its
			// dialect.
			_Params = new PsvDatabase.SqlParams(_Db);
			_Util = new DotSqlUtil(this);
		}

		#endregion Constructor

		#region Internal

		/// <summary>
		/// Builds the command once and then only refreshes values, which lets UpdateVal re-run the
		/// same statement. The cached command keeps the SQL text it was built with, so SQL added
		/// after the first execution is never sent.
		/// </summary>
		protected DbCommand GetCommand(int timeout) {
			if (_DbCommand == null) {
				_DbCommand = _Db.GetCommand(_Sql);
				// Parameters are added in creation order; the else branch relies on that order to
				// match positions by index.
				for (int i = 0; i < _Params.Count; i++) {
					_DbCommand.Parameters.Add(_Db.AddDtypeParameter(_Params[i].name, _Params[i].value, _Params[i].dtype));
				}
			} else {
				// Only values are copied on reuse: a parameter added after the first build has no
				// slot here and indexing past the command's collection throws.
				for (int i = 0; i < _Params.Count; i++) {
					_DbCommand.Parameters[i].Value = _Params[i].value;
				}
			}
			// Some providers reject a command timeout, so it is set only where the database says
			// it is supported.
			if (_Db.SupportsCommandTimeout) {
				_DbCommand.CommandTimeout = timeout;
			}
			return _DbCommand;
		}

		/// <summary>
		/// Same build-once, refresh-values rule as GetCommand, but for a separate select adapter;
		/// the command and the adapter each cache their own copy of the parameters.
		/// </summary>
		protected DbDataAdapter GetDataAdapter() {
			if (_DbDataAdapter == null) {
				_DbDataAdapter = _Db.GetAdapter(_Sql, "select");
				for (int i = 0; i < _Params.Count; i++) {
					_DbDataAdapter.SelectCommand.Parameters.Add(_Db.AddDtypeParameter(_Params[i].name, _Params[i].value, _Params[i].dtype));
				}
			} else {
				for (int i = 0; i < _Params.Count; i++) {
					_DbDataAdapter.SelectCommand.Parameters[i].Value = _Params[i].value;
				}
			}
			return _DbDataAdapter;
		}

		#endregion Internal

		#region Execute Methods

		/// <summary>
		/// Method to execute either Insert, Update, or Delete statements
		/// </summary>
		/// <returns>The number of rows affected</returns>
		public int Exec() {
			// A timeout of zero is passed through unchanged to the provider when timeouts are
			// supported.
			return Exec(0);
		}

		/// <summary>
		/// Method to execute either Insert, Update, or Delete statements
		/// </summary>
		/// <param name="timeout">The command timeout</param>
		/// <returns>The number of rows affected</returns>
		public int Exec(int timeout) {
			return _Db.ExecSql(GetCommand(timeout));
		}

		#endregion Execute Methods

		#region Fill Methods

		/// <summary>
		/// Method to populate a data set
		/// </summary>
		/// <param name="dataSet">The dataset to populate</param>
		/// <returns>The number of rows affected</returns>
		public int Fill(System.Data.DataSet dataSet) {
			return GetDataAdapter().Fill(dataSet);
		}

		/// <summary>
		/// Method to populate a data table
		/// </summary>
		/// <param name="dataTable">The datatable to populate</param>
		/// <returns>The number of rows affected</returns>
		public int Fill(System.Data.DataTable dataTable) {
			return GetDataAdapter().Fill(dataTable);
		}

		/// <summary>
		/// Method to populate a data set
		/// </summary>
		/// <param name="dataSet">The dataset to populate</param>
		/// <param name="srcTable">The dataset source table name</param>
		/// <returns>The number of rows affected</returns>
		public int Fill(System.Data.DataSet dataSet, string srcTable) {
			return GetDataAdapter().Fill(dataSet, srcTable);
		}

		#endregion Fill Methods

		#region DataReader Methods

		/// <summary>
		/// Method to retrieve the data reader
		/// </summary>
		/// <returns>the data reader containing the result set</returns>
		public DbDataReader GetReader() {
			// Reuses the cached command with a zero timeout, ignoring any timeout given to an
			// earlier Exec.
			return _Db.GetReader(GetCommand(0));
		}

		/// <summary>
		/// Method to read the next row from the data reader
		/// </summary>
		/// <returns>True if next row was available otherwise false</returns>
		public bool Read() {
			// The first call opens a reader from GetReader; later calls advance the same reader,
			// which is closed once no rows remain.
			if (_DbDataReader == null) {
				_DbDataReader = GetReader();
			}
			bool hasRow = _DbDataReader.Read();
			if (!hasRow) {
				_DbDataReader.Close();
				_DbDataReader = null;
			}
			return hasRow;
		}

		/// <summary>The reader currently being advanced by Read</summary>
		private DbDataReader _DbDataReader;


		#endregion DataReader Methods

		#region Sql Builder Methods

		/// <summary>
		/// General method to add a sql statement to the dot sql object
		/// </summary>
		/// <param name="sql">The sql string to add to the dot sql object</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder AddSql(string sql) {
			// Plain concatenation: keywords carry their own surrounding spaces, while field, table
			// and paren tokens do not, so callers chain them in SQL order.
			_Sql = _Sql + sql;
			return this;
		}

		/// <summary>
		/// Method to add a table token to the current query string
		/// </summary>
		/// <param name="name">The table name to use for this table token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Tbl(string name) {
			// Brackets are stripped before wrapping so a name such as "[Jobs]" still yields a
			// single pair, "[Jobs]".
			return AddSql("[" + name.Trim().Replace("[", "").Replace("]", "") + "]");
		}

		/// <summary>
		/// Method to add a field name token to the current query string
		/// </summary>
		/// <param name="df">The "DataField" column to use for this field token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(DataField df) {
			return Fld(df.sDbName);
		}

		/// <summary>
		/// Method to add a field name token to the current query string
		/// </summary>
		/// <param name="df">The "DbField" column to use for this field token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(DbField df) {
			return Fld(df.name);
		}

		/// <summary>
		/// Method to add a field name token to the current query string
		/// </summary>
		/// <param name="name">The column name to use for this field token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string name) {
			// The star is passed through bare because "[*]" would be read as a column named "*".
			if (name == "*") {
				return AddSql("*");
			}
			else {
				// Removing brackets keeps a caller-supplied "]" from closing the quoted identifier
				// early.
				name = name.Trim().Replace("[", "").Replace("]", "");
				return AddSql("[" + name + "]");
			}
		}

		/// <summary>
		/// Method to add a field name token with a table name to the current query string
		/// </summary>
		/// <param name="tblName">The table name to use for this field token</param>
		/// <param name="fldName">The column name to use for this field token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string tblName, string fldName) {
			return Tbl(tblName).AddSql(".").Fld(fldName);
		}

		/// <summary>
		/// Method to add a field name token with a table name, given as { table, field }
		/// </summary>
		/// <param name="tblFld">The table name and the column name</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string[] tblFld) {
			return Fld(tblFld[0], tblFld[1]);
		}

		/// <summary>
		/// Method to add a field name token with a table name to the current query string
		/// </summary>
		/// <param name="tblName">The table name to use for this field token</param>
		/// <param name="df">The "DataField" column to use for this field token</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string tblName, DataField df) {
			return Tbl(tblName).AddSql(".").Fld(df);
		}

		/// <summary>
		/// Method to add a field name token to the current query string 
		/// and convert to a given type using SQL convert statement
		/// </summary>
		/// <param name="fldName">The field name to use for this field token</param>
		/// <param name="convertTo">The "DType" to convert the sql field when retrieved from the database</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string fldName, DType convertTo) {
			// The convert prefix opens a parenthesis that RP closes after the field token.
			return AddSql(_Db.GetConvertSql(convertTo)).Fld(fldName).RP;
		}

		/// <summary>
		/// Method to add a field name token to the current query string 
		/// and convert to a given type using SQL convert statement
		/// </summary>
		/// <param name="df">The "DataField" column to use for this field token</param>
		/// <param name="convertTo">The "DType" to convert the sql field when retrieved from the database</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(DataField df, DType convertTo) {
			return AddSql(_Db.GetConvertSql(convertTo)).Fld(df).RP;
		}

		/// <summary>
		/// Method to add a field name token with a table name to the current query string, 
		/// and convert to a given type using SQL convert statement
		/// </summary>
		/// <param name="tblName">The table name to use for this field token</param>
		/// <param name="fldName">The column name to use for this field token</param>
		/// <param name="convertTo">The "DType" to convert the sql field when retrieved from the database</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string tblName, string fldName, DType convertTo) {
			return AddSql(_Db.GetConvertSql(convertTo)).Fld(tblName, fldName).RP;
		}

		/// <summary>
		/// Method to add a field name token with a table name to the current query string,  
		/// and convert to a given type using SQL convert statement
		/// </summary>
		/// <param name="tblName">The table name to use for this field token</param>
		/// <param name="df">The "DataField" column to use for this field token</param>
		/// <param name="convertTo">The "DType" to convert the sql field when retrieved from the database</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Fld(string tblName, DataField df, DType convertTo) {
			return AddSql(_Db.GetConvertSql(convertTo)).Fld(tblName, df).RP;
		}

		/// <summary>
		/// Method to add a value or parameter placeholder to the current query string
		/// using a datatype inferred from the provided object's type
		/// </summary>
		/// <param name="value">An object to use as the parameter value</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Val(object value) {
			return Val(value, PsvDatabase.Obj2DType(value));
		}

		/// <summary>
		/// Method to add a value or parameter placeholder to the current query string
		/// using a given datatype
		/// </summary>
		/// <param name="value">An object to use as the parameter value</param>
		/// <param name="type">The "DType" to use as the parameter type when performing the Select, Update, Insert, or Delete statement</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Val(object value, DType type) {
			// NewParam records the value and type and returns the placeholder text that goes into
			// the SQL.
			return AddSql(_Params.NewParam(value, type));
		}

		/// <summary>
		/// Method to add a value or parameter placeholder to the current query string
		/// using a datatype inferred from the provided object's type
		/// </summary>
		/// <param name="value">An object to use as the parameter value</param>
		/// <param name="paramIndex">An reference argument that contains the parameter index</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Val(object value, out int paramIndex) {
			return Val(value, PsvDatabase.Obj2DType(value), out paramIndex);
		}

		/// <summary>
		/// Method to add a value or parameter placeholder to the current query string
		/// using a given datatype
		/// </summary>
		/// <param name="value">An object to use as the parameter value</param>
		/// <param name="type">The "DType" to use as the parameter type when performing the Select, Update, Insert, or Delete statement</param>
		/// <param name="paramIndex">An reference argument that contains the parameter index</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder Val(object value, DType type, out int paramIndex) {
			string newParam = _Params.NewParam(value, type);
			// The index is read from the text after the first 'P' in the placeholder, e.g. a
			// placeholder ending "P3" gives 3; this depends on the name format produced by
			// NewParam.
			paramIndex = System.Int32.Parse(newParam.Split('P')[1]);
			return AddSql(newParam);
		}

		/// <summary>
		/// Method to re-use existing queries with new parameter values. The "DType" is not updatable in this manner, nor is the query string.
		/// </summary>
		/// <param name="paramIndex">The index of the parameter. This index is the ZERO-based offset of the parameter in the parameter collection in which it was created.</param>
		/// <param name="value">The new object value to give the parameter</param>
		/// <returns>The current dot sql object to allow method chaining</returns>
		public DotSqlBuilder UpdateVal(int paramIndex, object value) {
			// The index must be one returned by Val; an unknown index fails in the parameter
			// collection. The new value reaches the database at the next GetCommand or
			// GetDataAdapter call.
			_Params[paramIndex].value = value;
			return this;
		}


		#endregion Sql Builder Methods

		#region Common Words

		/// <summary>
		/// Adds SELECT keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Select { get { return AddSql(" SELECT "); } }

		/// <summary>
		/// Adds INSERT INTO keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Insert { get { return AddSql(" INSERT INTO "); } }

		/// <summary>
		/// Adds UPDATE keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Update { get { return AddSql(" UPDATE "); } }

		/// <summary>
		/// Adds DELETE FROM keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Delete { get { return AddSql(" DELETE FROM "); } }

		/// <summary>
		/// Adds DISTINCT keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Distinct { get { return AddSql(" DISTINCT "); } }

		/// <summary>
		/// Adds EQUAL comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder EQ { get { return AddSql(" = "); } }

		/// <summary>
		/// Adds NOT EQUAL comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder NE { get { return AddSql(" <> "); } }

		/// <summary>
		/// Adds LESS THAN comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder LT { get { return AddSql(" < "); } }

		/// <summary>
		/// Adds LESS THAN OR EQUAL comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder LE { get { return AddSql(" <= "); } }

		/// <summary>
		/// Adds GREATER THAN comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder GT { get { return AddSql(" > "); } }

		/// <summary>
		/// Adds GREATER THAN OR EQUAL comparison keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder GE { get { return AddSql(" >= "); } }

		/// <summary>
		/// Adds AND boolean operator keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder And { get { return AddSql(" AND "); } }

		/// <summary>
		/// Adds OR boolean operator keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Or { get { return AddSql(" OR "); } }

		/// <summary>
		/// Adds WHERE keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Where { get { return AddSql(" WHERE "); } }

		/// <summary>
		/// Adds ORDER BY keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder OrderBy { get { return AddSql(" ORDER BY "); } }

		/// <summary>
		/// Adds ASC keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Asc { get { return AddSql(" ASC "); } }

		/// <summary>
		/// Adds DESC keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Desc { get { return AddSql(" DESC "); } }

		/// <summary>
		/// Adds GROUP BY keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder GroupBy { get { return AddSql(" GROUP BY "); } }

		/// <summary>
		/// Adds HAVING keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Having { get { return AddSql(" HAVING "); } }

		/// <summary>
		/// Adds FROM keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder From { get { return AddSql(" FROM "); } }

		/// <summary>
		/// Adds INNER JOIN keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder InnerJoin { get { return AddSql(" INNER JOIN "); } }

		/// <summary>
		/// Adds OUTER JOIN keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder OuterJoin { get { return AddSql(" OUTER JOIN "); } }

		/// <summary>
		/// Adds LEFT JOIN keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder LeftJoin { get { return AddSql(" LEFT JOIN "); } }

		/// <summary>
		/// Adds RIGHT JOIN keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder RightJoin { get { return AddSql(" RIGHT JOIN "); } }

		/// <summary>
		/// Adds ON keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder On { get { return AddSql(" ON "); } }

		/// <summary>
		/// Adds VALUES keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Values { get { return AddSql(" VALUES "); } }

		/// <summary>
		/// Adds IN keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder In { get { return AddSql(" IN "); } }

		/// <summary>
		/// Adds SET keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Set { get { return AddSql(" SET "); } }

		/// <summary>
		/// Adds * (asterisk) wildcard keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder All { get { return AddSql(" * "); } }

		/// <summary>
		/// Adds NULL keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Null { get { return AddSql(" NULL "); } }

		/// <summary>
		/// Adds IS keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Is { get { return AddSql(" IS "); } }

		/// <summary>
		/// Adds NOT keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Not { get { return AddSql(" NOT "); } }

		/// <summary>
		/// Adds COUNT keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Count { get { return AddSql(" COUNT "); } }

		/// <summary>
		/// Adds EXISTS keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder Exists { get { return AddSql(" EXISTS "); } }

		/// <summary>
		/// Adds AS keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder As { get { return AddSql(" AS "); } }

		/// <summary>
		/// Adds LTRIM keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder LTrim { get { return AddSql(" LTRIM "); } }

		/// <summary>
		/// Adds RTRIM keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder RTrim { get { return AddSql(" RTRIM "); } }

		/// <summary>
		/// Adds MAX keyword to the end of the current query string.<para />
		/// Recommended that Alias is called on the subsequent field immediately after this method call.
		/// </summary>
		public DotSqlBuilder Max { get { return AddSql(" MAX "); } }

		/// <summary>
		/// Adds MIN keyword to the end of the current query string.<para />
		/// Recommended that Alias is called on the subsequent field immediately after this method call.
		/// </summary>
		public DotSqlBuilder Min { get { return AddSql(" MIN "); } }

		/// <summary>
		/// Adds ( (left parenthesis) keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder LP { get { return AddSql("("); } }

		/// <summary>
		/// Adds ) (right parenthesis) keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder RP { get { return AddSql(")"); } }

		/// <summary>
		/// Adds , (comma) keyword to the end of the current query string
		/// </summary>
		public DotSqlBuilder CM { get { return AddSql(", "); } }

		/// <summary>
		/// Adds the primitive integer type to the end of the query string
		/// </summary>
		public DotSqlBuilder Int(Int32 n) { return AddSql(" " + n + " "); }

		/// <summary>
		/// Adds an alias name to the end of the current query string
		/// </summary>
		/// <param name="name">The name to alias the current field or table with</param>
		public DotSqlBuilder Alias(string name) {
			// The name is appended as given with no quoting or bracket stripping.
			return AddSql(" " + name + " ");
		}

		/// <summary>
		/// Adds a Top(n) keyword to the end of the current query string,
		/// if the current database dialect supports a Top statement.
		/// </summary>
		/// <param name="n">the value to allow access through the top keyword (if supported)</param>
		public DotSqlBuilder Top(int n) {
			// When TOP is unsupported nothing is written, so the query returns all rows.
			if (!_Db.SupportsTopKeyword) { 
				return this;
			} else {
				// Written as " Top 5 " for n = 5, with spaces on both sides.
				return AddSql(" Top " + n + " ");
			}
		}


		#endregion Common Words
	}
}
