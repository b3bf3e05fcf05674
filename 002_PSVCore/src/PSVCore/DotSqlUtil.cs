namespace PSVCore {
	/// <summary>
	/// Additional sql helper methods
	/// </summary>
	public class DotSqlUtil {
		#region Members

		/// <summary>The dot sql object for this utility object</summary>
		protected DotSqlBuilder _DotSql;
		/// <summary>
		/// Tracks whether WHERE has been written, so the first condition gets WHERE and later ones
		/// AND or OR.
		/// </summary>
		protected bool _WhereStarted = false;

		#endregion Members

		#region Properties

		/// <summary>The dot sql object for this utility object</summary>
		public DotSqlBuilder DotSql { get { return _DotSql; } }

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Constructor for the DotSqlUtil object
		/// </summary>
		/// <param name="dotSqlBuilder">The instance of the DotSqlBuilder object to use for this utility object</param>
		internal DotSqlUtil(DotSqlBuilder dotSqlBuilder) {
			_DotSql = dotSqlBuilder;
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// A utility method for building insert statements
		/// </summary>
		/// <param name="tblName">The name of the table to insert values into</param>
		/// <param name="fields">An alternating array of field names (strings or DataFields) and value objects.</param>
		/// <returns>The dot sql object to allow method chaining</returns>
		public DotSqlBuilder Insert(string tblName, object[] fields) {
			// An empty array would produce "INSERT INTO [t]() VALUES ()".
			if (fields.Length == 0) {
				throw new System.ArgumentException("The fields array must contain one or more name, value combinations.", "fields");
			}
			// Names and values alternate, so an odd length leaves a name without a value.
			if (fields.Length % 2 != 0) {
				throw new System.ArgumentException("The fields array must contain an even number of elements, which consist of name, value combinations.", "fields");
			}
			_DotSql = _DotSql.Insert.Tbl(tblName);
			_DotSql = _DotSql.LP;
			for (int i = 0; i < fields.Length; i = i + 2) {
				// ToString is used for the name, so a DbField or DataField must render its column
				// name through ToString.
				_DotSql.Fld(fields[i].ToString());
				// For 4 elements, i runs 0 and 2; a comma follows only the name at 0.
				if (i < fields.Length - 2) {
					_DotSql = _DotSql.CM;
				}
			}
			_DotSql = _DotSql.RP;
			_DotSql = _DotSql.Values.LP;
			for (int i = 1; i < fields.Length; i = i + 2) {
				// When the name is a DbField its declared type is used, otherwise the type is
				// inferred from the value.
				if (fields[i - 1] is DbField) {
					_DotSql.Val(fields[i], (fields[i - 1] as DbField).type);
				} else {
					_DotSql.Val(fields[i]);
				}
				// For 4 elements, i runs 1 and 3; a comma follows only the value at 1.
				if (i < fields.Length - 1) {
					_DotSql = _DotSql.CM;
				}
			}
			_DotSql = _DotSql.RP;
			return _DotSql;
		}

		/// <summary>
		/// A utility method for building insert statements
		/// </summary>
		/// <param name="tblName">The name of the table to insert values into</param>
		/// <param name="fields">An array of DbFields.</param>
		/// <returns>The dot sql object to allow method chaining</returns>
		public DotSqlBuilder Insert(string tblName, DbField[] fields) {
			if (fields.Length == 0) {
				throw new System.ArgumentException("The fields array must contain one or more database fields.", "fields");
			}
			_DotSql = _DotSql.Insert.Tbl(tblName);
			_DotSql = _DotSql.LP;
			for (int i = 0; i < fields.Length; i = i + 1) {
				_DotSql.Fld(fields[i].name);
				if (i < fields.Length - 1) {
					_DotSql = _DotSql.CM;
				}
			}
			_DotSql = _DotSql.RP;
			_DotSql = _DotSql.Values.LP;
			for (int i = 0; i < fields.Length; i = i + 1) {
				// Values start as null placeholders; callers set them later through UpdateVal with
				// indexes in field order, assuming no parameters were added before.
				_DotSql.Val(null, fields[i].type);
				if (i < fields.Length - 1) {
					_DotSql = _DotSql.CM;
				}
			}
			_DotSql = _DotSql.RP;
			return _DotSql;
		}

		/// <summary>
		/// A utility method for building update statements
		/// </summary>
		/// <param name="tblName">The name of the table for updating values</param>
		/// <param name="fields">An alternating array of field names (strings or DataFields) and value objects.</param>
		/// <returns>The dot sql object to allow method chaining</returns>
		public DotSqlBuilder Update(string tblName, object[] fields) {
			if (fields.Length == 0) {
				throw new System.ArgumentException("The fields array must contain one or more name, value combinations.", "fields");
			}
			if (fields.Length % 2 != 0) {
				throw new System.ArgumentException("The fields array must contain an even number of elements, which consist of name, value combinations.", "fields");
			}
			_DotSql = _DotSql.Update.Tbl(tblName).Set;
			for (int i = 0; i < fields.Length; i = i + 2) {
				if (fields[i] is DbField) {
					// One assignment per pair, e.g. 4 elements give "[a] = p, [b] = p".
					_DotSql.Fld(fields[i].ToString()).EQ.Val(fields[i + 1], (fields[i] as DbField).type);
				} else {
					_DotSql.Fld(fields[i].ToString()).EQ.Val(fields[i + 1]);
				}
				if (i < fields.Length - 2) {
					_DotSql = _DotSql.CM;
				}
			}
			return _DotSql;
		}

		/// <summary>
		/// Begins the WHERE clause or joins the next condition with AND.
		/// </summary>
		public DotSqlBuilder AndWhere() {
			if (_WhereStarted) {
				_DotSql = _DotSql.And;
			}
			else {
				_DotSql = _DotSql.Where;
				_WhereStarted = true;
			}
			return _DotSql;
		}

		/// <summary>
		/// Joins with OR after the first condition, so mixing with AndWhere gets no parentheses.
		/// </summary>
		public DotSqlBuilder OrWhere() {
			if (_WhereStarted) {
				_DotSql = _DotSql.Or;
			}
			else {
				_DotSql = _DotSql.Where;
				_WhereStarted = true;
			}
			return _DotSql;
		}

		/// <summary>
		/// The value is always sent as a parameter and its type is inferred from the object.
		/// </summary>
		public DotSqlUtil WhereLt(string field, object value) {
			AndWhere().Fld(field).LT.Val(value);
			return this;
		}

		public DotSqlUtil WhereGt(string field, object value) {
			AndWhere().Fld(field).GT.Val(value);
			return this;
		}

		public DotSqlUtil WhereEq(string field, object value) {
			AndWhere().Fld(field).EQ.Val(value);
			return this;
		}

		public DotSqlBuilder GetSql() {
			return _DotSql;
		}

		#endregion Methods
	}
}
