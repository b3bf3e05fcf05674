/*
 * Keeps an in-memory catalog of tables, each holding fields and indexes, and moves it between live
 * databases, XML and generated C# text. LoadSchema picks a reader for Access, SQL Server, SQL
 * Server Compact or MySQL. Each reader lists the tables and turns column metadata into DbField
 * objects through GetDType; all but the MySQL reader also group index rowset rows into DbIndex
 * objects. Schema2Xml writes the catalog to an XmlDocument that the XmlDocument constructor or
 * LoadSchemaXml can read back, with String2DType restoring the type names. GetTypeName and
 * GetExportTypeName turn a DType back into column type text. All tables share one dictionary whose
 * keys ignore case, so every add and lookup path reaches the same entry whatever casing it uses.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Globalization;

namespace PSVCore
{
    /// <summary>
    /// Represents a database schema
    /// </summary>
    public class DbSchema
    {
        /// <summary>
        /// Builds a table from field arrays in one call. The table is created through
        /// AddTable(string), so it replaces any table already registered under the same name in any
        /// casing. Every field in dfaAllFields is added in array order, so that array must not be
        /// null. Then the names of dfaPKFields become the primary key through AddPK, and a null or
        /// empty key array leaves the table without one. The returned table is the instance held by
        /// the schema, so later changes to it show in the schema.
        /// </summary>
        public static DbTable Add2Schema(DbSchema dbs, PSVDBType dbtype, string TableName, DbField[] dfaAllFields, DbField[] dfaPKFields)
        {
            // Add a table to the schema
            DbTable dbt = dbs.AddTable(TableName);
            // Add all the fields
            foreach (DbField df in dfaAllFields) dbt.Add(df);
            // Add the primary key as an index
            if (dfaPKFields != null && dfaPKFields.Length > 0)
            {
                // Only the names are passed on. For example, key fields Id and Code give the list
                // [Id, Code], and AddPK receives them in that order.
                List<string> lPKFieldNames = new List<string>();
                foreach (DbField df in dfaPKFields) lPKFieldNames.Add(df.name);
                dbt.AddPK(lPKFieldNames);
            }
            return dbt;
        }

        /// <summary>
        /// Inner dict of tables
        /// </summary>
        public Dictionary<string, DbTable> dTables = new Dictionary<string, DbTable>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Creates an empty schema.
        /// </summary>
        public DbSchema()
        {
        }
        /// <summary>
        /// Gets the Tables
        /// </summary>
        public Dictionary<string, DbTable>.ValueCollection Tables { get { return dTables.Values; } }
        /// <summary>
        /// Passes the name unchanged. The dictionary's case-insensitive comparer makes "Orders" and
        /// "ORDERS" test the same as the upper-cased keys that AddTable writes.
        /// </summary>
        public bool ContainsTable(string s) { return dTables.ContainsKey(s); }
        /// <summary>
        /// Adds a table to the schema.
        /// </summary>
        /// <param name="dbt">The table to add</param>
        public DbSchema AddTable(DbTable dbt)
        {
            // Stores the table under its upper-cased name. An existing table with the same name in
            // any casing is replaced rather than rejected. The schema is returned so that calls
            // can be chained.
            dTables[dbt.name.ToUpper(CultureInfo.InvariantCulture)] = dbt;
            return this;
        }
        /// <summary>
        /// Creates a new table and adds it to the schema.
        /// </summary>
        /// <param name="sTableName">The name of the table to add</param>
        /// <returns></returns>
        public DbTable AddTable(string sTableName)
        {
            // Unlike the overload above, returns the new table instead of the schema so the caller
            // can go on filling it. A same-named table already present is replaced by this empty
            // one.
            DbTable dbt = new DbTable(sTableName);
            dTables[dbt.name.ToUpper(CultureInfo.InvariantCulture)] = dbt;
            return dbt;
        }
        /// <summary>
        /// Gets a table by its name.
        /// </summary>
        /// <param name="name">The name of the table to get</param>
        /// <returns>The table if exists in the schema or NULL otherwise.</returns>
        public DbTable GetTable(string name)
        {
            // Upper-cases with the invariant culture to match how AddTable writes keys. A missing
            // name returns null rather than throwing, while a null name throws here before any
            // lookup.
            string sKey = name.ToUpper(CultureInfo.InvariantCulture);
            if (!dTables.ContainsKey(sKey)) return null;
            return dTables[sKey];
        }
        /// <summary>
        /// Gets a table by its name.
        /// </summary>
        /// <param name="name">The name of the table to get</param>
        /// <param name="dbt">The table is written to this parameter when exists, null otherwise.</param>
        /// <returns>True when the table exists in the schema.</returns>
        public bool TryGetTable(string name, out DbTable dbt)
        {
            // Uses the same key rule as GetTable. On a miss, dbt is set to null and false is
            // returned.
            return dTables.TryGetValue(name.ToUpper(CultureInfo.InvariantCulture), out dbt);
        }

        // SCHEMA STORAGE METHODS ------------------------------------------------------------
        /// <summary>
        /// Creates an XmlDocument representing the schema.
        /// Used when storing the schema in a file.
        /// </summary>
        /// <returns></returns>
        public XmlDocument Schema2Xml()
        {
            // Builds the layout that both the XmlDocument constructor and LoadSchemaXml read: a
            // dbschema root, one table element per table, and inside each table its field elements
            // followed by its index elements.
            XmlDocument xd = new XmlDocument();

            // LoadXml creates the empty root element that every table element is appended to.
            // Table order follows the dictionary's enumeration.
            xd.LoadXml("<dbschema/>");

            foreach (DbTable dbt in this.dTables.Values)
            {
                XmlElement xeTbl = xd.CreateElement("table");
                xeTbl.SetAttribute("name", dbt.name);
                xd.DocumentElement.AppendChild(xeTbl);

                foreach (DbField df in dbt.Fields)
                {
                    XmlElement xeField = xd.CreateElement("field");
                    xeField.SetAttribute("name", df.name);
                    // Writes the enum member name, which String2DType parses back when the
                    // document is loaded.
                    xeField.SetAttribute("type", df.type.ToString());
                    xeField.SetAttribute("maxLen", df.maxLen.ToString());
                    // Booleans are lowered to "true" or "false" so that both the constructor's
                    // lower-case comparison and LoadSchemaXml's bool.Parse read them back.
                    xeField.SetAttribute("nullable", df.nullable.ToString().ToLower(CultureInfo.InvariantCulture));
                    xeTbl.AppendChild(xeField);
                }
                foreach (DbIndex dbi in dbt.Indexes)
                {
                    XmlElement xeIndex = xd.CreateElement("index");
                    xeIndex.SetAttribute("name", dbi.sName);
                    xeIndex.SetAttribute("primaryKey", dbi.bPrimaryKey.ToString().ToLower(CultureInfo.InvariantCulture));
                    xeIndex.SetAttribute("unique", dbi.bUnique.ToString().ToLower(CultureInfo.InvariantCulture));
                    // Index columns are joined with commas, so [Id, Code] becomes "Id,Code". Both
                    // readers split this attribute on commas to rebuild the list.
                    xeIndex.SetAttribute("fields", List2CSV(dbi.lFieldNames));
                    xeTbl.AppendChild(xeIndex);
                }
            }
           
            return xd;
        }
        /// <summary>
        /// Creates a string containing C# source code that create
        /// an instance of a DbSchema in a C# program.
        /// Used for offline schema management.
        /// </summary>
        /// <returns></returns>
        public string Schema2CSharp()
        {
            // Generates statements that recreate this schema when compiled elsewhere. It declares
            // one shared DbSchema and one reused dbt variable. Then, for each table, it emits a
            // constructor call, one AddField line per field, one AddIndex line per index and a
            // final dictionary store.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("DbSchema dbs = new DbSchema();");
            sb.AppendLine("DbTable dbt;");
            foreach (DbTable dbt in this.dTables.Values)
            {
                sb.AppendLine("");
                sb.AppendLine("dbt = new DbTable(\"" + dbt.name + "\");");

                foreach (DbField df in dbt.Fields)
                {
                    // For example, a nullable STRING field Name with maxLen 50 yields
                    // dbt.AddField("Name", DType.STRING, 50, true); with the boolean lowered to
                    // match C# keyword spelling.
                    sb.AppendLine("dbt.AddField(\"" + df.name + "\", DType." + df.type.ToString() + ", " + df.maxLen + ", " + df.nullable.ToString().ToLower(CultureInfo.InvariantCulture) + "); ");
                }
                foreach (DbIndex dbi in dbt.Indexes)
                {
                    // The index columns are embedded as a comma string, which the generated code
                    // turns back into a list through CSV2List.
                    sb.AppendLine("dbt.AddIndex(\"" + dbi.sName + "\"," + dbi.bPrimaryKey.ToString().ToLower(CultureInfo.InvariantCulture) + "," + dbi.bUnique.ToString().ToLower(CultureInfo.InvariantCulture) + ",DbSchema.CSV2List(\"" + List2CSV(dbi.lFieldNames) + "\"));");
                }
                // The emitted store uses the table's own name as the key, not the upper-cased form
                // that AddTable uses. The case-insensitive comparer lets either key find the same
                // entry.
                sb.AppendLine("dbs.dTables[dbt.name] = dbt;");
            }

            return sb.ToString();
        }
        /// <summary>
        /// Creates and fills the schema from an XmlDocument
        /// containing schema an XML definition.
        /// </summary>
        /// <param name="xd">The schema XmlDocument</param>
        public DbSchema(XmlDocument xd)
        {
            // The //table query finds table elements at any depth, not only under the root. Each
            // table is registered before its fields are added. This works because the schema holds
            // the same instance that is then filled.
            foreach (XmlElement xeTbl in xd.SelectNodes("//table"))
            {
                DbTable dbt = new DbTable(xeTbl.GetAttribute("name"));
                this.AddTable(dbt);
                foreach (XmlElement xeField in xeTbl.SelectNodes("field"))
                {
                    DbField df = new DbField();
                    df.name = xeField.GetAttribute("name");
                    // A missing or non-numeric maxLen leaves the length at 0, since TryParse sets
                    // its output to 0 when it fails.
                    int.TryParse(xeField.GetAttribute("maxLen"), out df.maxLen);
                    // GetAttribute returns an empty string for a missing attribute, so an absent
                    // nullable flag reads as false rather than failing.
                    df.nullable = xeField.GetAttribute("nullable").ToLower(CultureInfo.InvariantCulture) == "true";
                    // An unknown type name makes String2DType throw, which stops the whole
                    // constructor.
                    df.type = String2DType(xeField.GetAttribute("type"));
                    dbt.Add(df);
                }
                foreach (XmlElement xeIndex in xeTbl.SelectNodes("index"))
                {
                    DbIndex dbi = new DbIndex();
                    dbi.sName = xeIndex.GetAttribute("name");
                    dbi.bPrimaryKey = xeIndex.GetAttribute("primaryKey").ToLower(CultureInfo.InvariantCulture) == "true";
                    dbi.bUnique = xeIndex.GetAttribute("unique").ToLower(CultureInfo.InvariantCulture) == "true";
                    string sFields = xeIndex.GetAttribute("fields");
                    // Split keeps empty entries, so a missing fields attribute gives one index
                    // column with an empty name.
                    foreach (string s in sFields.Split(','))
                    {
                        dbi.lFieldNames.Add(s);
                    }
                    dbt.AddIndex(dbi);
                }
            }
        }

        public static string List2CSV(List<string> lst)
        {
            // Starting from null puts commas only between items. For example, ["A","B","C"] gives
            // "A,B,C", and a single item comes back unchanged. An empty list returns null rather
            // than an empty string.
            string sresult = null;
            foreach (string s in lst)
            {
                if (sresult != null) sresult += ",";
                sresult += s;
            }
            return sresult;
        }

        public static List<string> CSV2List(string sCSV)
        {
            List<string> lresult = new List<string>();
            // Reverses List2CSV by plain splitting, so "A,B" gives [A, B]. An empty string gives a
            // list with one empty entry, and a null argument throws.
            foreach (string s in sCSV.Split(','))
            {
                lresult.Add(s);
            }
            return lresult;
        }

        // LOAD SCHEMA -----------------------
        public static DbSchema LoadSchema(PSVDBType dbType, string connectionString)
        {
            // Each reader opens its own connection from the string it is given. Any PSVDBType
            // value not listed here throws.
            switch (dbType)
            {
                case PSVDBType.MsAccess:
                    return LoadSchemaAccess(connectionString);
                case PSVDBType.SqlCompact:
                    return LoadSchemaSqlCompact(connectionString);
                case PSVDBType.SqlServer:
                    return LoadSchemaSqlServer(connectionString);
                case PSVDBType.MySql:
                    return LoadSchemaMySql(connectionString);
                default:
                    throw new ApplicationException("Operation not supported for the specified database type.");
            }
        }

        #region "ACCESS"
        /// <summary>
        /// Loads a complete schema from a MsAccess database.
        /// </summary>
        /// <param name="sConnection">The Provider string (Only OleDb drivers were tested)</param>
        /// <returns></returns>
        public static DbSchema LoadSchemaAccess(string sConnection)
        {
            // Opens one OleDb connection for the whole read. The using block closes it even when a
            // query throws.
            DbSchema dbs = new DbSchema();
            using (OleDbConnection conn = new OleDbConnection())
            {
                conn.ConnectionString = sConnection;
                conn.Open();

                // The restriction array filters the Tables rowset by its fourth column, the table
                // type. Only entries of type TABLE are returned, so views and system tables are
                // left out.
                DataTable dtTables = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                // Traverse all non-system tables 
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = conn;

                for (int i = 0; i < dtTables.Rows.Count; i++)
                {
                    // Column 2 of the OLE DB Tables rowset is TABLE_NAME, which follows the
                    // catalog and schema columns.
                    string sTableName = dtTables.Rows[i].ItemArray[2].ToString();
                    // Create a table
                    DbTable dbt = new DbTable(sTableName);
                    dbs.AddTable(dbt);
                    // Only the reader's schema table is used, never its rows, so TOP 1 limits what
                    // the query returns. The table name goes through DbSchemaUpdator.TableName
                    // before it is placed in the SQL.
                    cmd.CommandText = "SELECT TOP 1 * FROM " + DbSchemaUpdator.TableName(PSVDBType.MsAccess, sTableName);
                    // KeyInfo asks the provider to add key and base-column details to the schema
                    // table that GetSchemaTable returns.
                    using (OleDbDataReader rdr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
						DataTable dtSchema = rdr.GetSchemaTable();
						foreach (DataRow dr in dtSchema.Rows)
						{
							DbField fld = new DbField();
							string sname;
							string sval;
							// Each schema row describes one result column, and this loop picks
							// four of its columns by name. GetDType reads fld.maxLen, so the
							// choice between string and memo relies on ColumnSize being visited
							// before DataType in this column order.
							foreach (DataColumn dc in dtSchema.Columns)
							{
								sname = dc.ColumnName;
								sval = dr[dc].ToString();
								if (sname=="ColumnName")
									fld.name = sval;
								else if (sname=="ColumnSize")
									fld.maxLen = Convert.ToInt32(sval);
								else if (sname=="DataType")
                                    fld.type = GetDType(sval, fld.maxLen, PSVDBType.MsAccess);
								else if (sname=="AllowDBNull")
									fld.nullable = Convert.ToBoolean(sval);
							}
                            dbt.Add(fld);
						}
					}
					// The provider's Indexes rowset is restricted by its fifth column to this
					// table. It holds one row per column of each index, so the rows are grouped by
					// index name below.
					DataTable dtIndexes = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[] { null, null, null, null, sTableName });
                    Dictionary<string, DbIndex> dIndexes = new Dictionary<string,DbIndex>();
                    foreach (DataRow dri in dtIndexes.Rows)
                    {
                        string sName = (string)dri["INDEX_NAME"];
                        bool bPrimary = (bool)dri["PRIMARY_KEY"];
                        bool bUnique = (bool)dri["UNIQUE"];
                        string sFieldName = (string)dri["COLUMN_NAME"];
                        // The grouping key is the upper-cased index name. For example, two rows
                        // for PrimaryKey with columns Id and then Code yield one DbIndex with
                        // fields [Id, Code]. The primary and unique flags come only from the first
                        // row of each group.
                        string sKey = sName.ToUpper(CultureInfo.InvariantCulture);
                        DbIndex dbi;
                        if (dIndexes.ContainsKey(sKey)) dbi = dIndexes[sKey];
                        else
                        {
                            dbi = new DbIndex();
                            dbi.sName = sName;
                            dbi.bPrimaryKey = bPrimary;
                            dbi.bUnique = bUnique;
                            dIndexes[sKey] = dbi;
                        }
                        dbi.lFieldNames.Add(sFieldName);
                    }
                    // Indexes are added only after all rows are read, so each one arrives with its
                    // full column list.
                    foreach (DbIndex dbi in dIndexes.Values) dbt.AddIndex(dbi);
                }
            }
            return dbs;
        }
        #endregion "ACCESS"
        #region "MYSQL"
        /// <summary>
        /// Loads a complete schema from a MySql database.
        /// </summary>
        /// <param name="sConnection">The connection string</param>
        /// <returns></returns>
        public static DbSchema LoadSchemaMySql(string sConnection)
        {
            // Several locals are reused across passes. schemaDefinition first holds the joined
            // table list and later each COLUMN_TYPE. pos2 serves both the connection-string parse
            // and the parenthesis search.
            DbSchema ds = new DbSchema();
            DbTable t = null;
            DbField field = null;
            string schemaDefinition = "";
            string dataType = "";
            int size = 0;
            int pos2;
            int pos3 = 0;
            string database = "";
            StringBuilder sbTables = new StringBuilder();
            // The using block disposes the ObtavelDatabase object on every exit path, including
            // the return below.
            using (ObtavelDatabase Pdb = ObtavelDatabase.Load(sConnection, PSVDBType.MySql))
            {
                // Takes the text after "database=". The 9 skips the keyword and the '='. For
                // example, "server=h;database=shop;uid=u" gives "shop". The search ignores
                // case. The name runs to the next ';' or to the end of the string.
                pos2 = sConnection.IndexOf("database", StringComparison.OrdinalIgnoreCase);
                database = sConnection.Substring(pos2 + 9);
                pos2 = database.IndexOf(';');
                if (pos2 > -1) database = database.Substring(0, pos2);
                // Table names are gathered into one comma-joined string first. The reader is then
                // closed before the per-table column queries reuse the same object.
                Pdb.GetReader("SHOW TABLES;");
                int contador = 0;
                while (Pdb.Read())
                {
                    if (contador > 0) sbTables.Append(",");
                    // Column 0 of SHOW TABLES holds the table name. Names are lower-cased here, so
                    // MySQL table names in the schema are lower case whatever the server returns.
                    sbTables.Append(Pdb.ReadStrE(0).ToLower(CultureInfo.InvariantCulture));
                    contador++;
                }
                Pdb.CloseReader();

                // With no tables, the schema comes back empty rather than null.
                if (contador > 0)
                {
                    schemaDefinition = sbTables.ToString();
                    string[] aTables = schemaDefinition.Split(new char[] { ',' });
                    if (aTables.Length == 0) return null;
                    foreach (string table in aTables)
                    {
                        string name = table;

                        // Create a table
                        t = new DbTable(name);

                        // Single quotes in the database and table names are doubled so each name
                        // fits inside its SQL string literal. For example, a'b becomes a''b.
                        dataType = "Select * from INFORMATION_SCHEMA.Columns where TABLE_SCHEMA='" + database.Replace("'", "''") + "' AND TABLE_NAME='" + table.Replace("'", "''") + "';";

                        Pdb.GetReader(dataType);

                        while (Pdb.Read())
                        {
                            field = new DbField();
                            // Column names are lower-cased, like the table names.
                            field.name = Pdb.ReadStrE("COLUMN_NAME").ToLower(CultureInfo.InvariantCulture);

                            // DATA_TYPE holds the bare type name, such as varchar, so GetDType's
                            // plain-name branch decides the type. field.maxLen is still 0 at this
                            // point, and the MySQL branch of GetDType does not read it.
                            field.type = GetDType(Pdb.ReadStrE("DATA_TYPE"),
                                                field.maxLen, PSVDBType.MySql);

                            // The comparison is exact, so only an upper-case YES marks a column
                            // nullable. Any other value gives false.
                            if (Pdb.ReadStrE("IS_NULLABLE") == "YES")
                            {
                                field.nullable = true;
                            }
                            else
                            {
                                field.nullable = false;
                            }

                            // Takes the length from COLUMN_TYPE, for example "varchar(50)" gives
                            // 50. Types without parentheses keep maxLen at 0. Only a single
                            // integer inside the parentheses converts. A list such as "10,2" keeps
                            // maxLen at 0.
                            schemaDefinition = Pdb.ReadStrE("COLUMN_TYPE");

                            pos3 = schemaDefinition.IndexOf(')');
                            if (pos3 > -1)
                            {
                                schemaDefinition = schemaDefinition.Substring(0, pos3);
                                pos2 = schemaDefinition.IndexOf('(');

                                schemaDefinition = schemaDefinition.Substring(pos2 + 1, schemaDefinition.Length - (pos2 + 1));

                                if (int.TryParse(schemaDefinition, out size))
                                    field.maxLen = size;
                            }



                            // The field is added once its length has been parsed from COLUMN_TYPE.
                            t.Add(field);

                        }

                        // The table joins the schema only after all its columns are read. No index
                        // metadata is read in this method, so MySQL tables carry fields only.
                        Pdb.CloseReader();
                        ds.AddTable(t);
                        t = null;
                    }
                }

                return ds;
            }
        }
        #endregion "MYSQL"
        #region "SQLSERVER"
        /// <summary>
        /// Loads a complete schema from a SqlServer database.
        /// </summary>
        /// <param name="sConnection">The connection string (with or without the SQLOLEDB provider)</param>
        /// <returns></returns>
        public static DbSchema LoadSchemaSqlServer(string sConnection)
        {
            // Two connections are used. SqlClient lists the tables and supplies column metadata,
            // and an OLE DB connection supplies the Indexes rowset for each table.
            DbSchema dbs = new DbSchema();
            OleDbConnection oleDbConn = null;
            try
            {
				// Empties the SqlClient pool for this connection string before opening, so the
				// read starts on a new physical connection.
				SqlConnection.ClearPool(new SqlConnection(sConnection.Replace("Provider=SQLOLEDB", "")));
                using (SqlConnection conn = new SqlConnection())
                {
                    // SqlClient rejects a Provider keyword, so the OLE DB provider text is
                    // removed. The replacement matches only this exact casing.
                    conn.ConnectionString = sConnection.Replace("Provider=SQLOLEDB", "");
                    conn.Open();
                    oleDbConn = new OleDbConnection();
                    string sProvider = string.Empty;
                    // The OLE DB connection needs a provider, which is prepended unless the string
                    // already starts with it in any casing. For example, "Data Source=s;Initial
                    // Catalog=d" becomes "Provider=SQLOLEDB;Data Source=s;Initial Catalog=d".
                    if (!sConnection.ToUpper(CultureInfo.InvariantCulture).StartsWith("PROVIDER=SQLOLEDB"))
                    {
                        sProvider = "Provider=SQLOLEDB;";
                    }
                    sProvider += sConnection;
                    oleDbConn.ConnectionString = sProvider;
                    oleDbConn.Open();

                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;

                    // The GetSchema restrictions are catalog, owner, table name and table type.
                    // BASE TABLE keeps views out of the list.
                    DataTable dtTables = conn.GetSchema("Tables", new string[] { null, null, null, "BASE TABLE" });
                    // Traverse all non-system tables 
                    foreach (DataRow dr in dtTables.Rows)
                    {
                        // This inner loop only finds the TABLE_NAME column; every other column of
                        // the row is passed over.
                        foreach (DataColumn dc in dtTables.Columns)
                        {
                            if (dc.ColumnName == "TABLE_NAME")
                            {
                                // The dtproperties table is skipped, using a comparison that
                                // ignores case.
                                if (string.Compare(dr[dc].ToString(), "dtproperties", true) != 0)
                                {
                                    DbTable dbt = new DbTable(dr[dc].ToString());
                                    dbs.AddTable(dbt);

                                    // Add indexes
                                    DataTable dtIndexes = oleDbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[] { null, null, null, null, dbt.name });
                                    // Rows are grouped as in the Access reader: one DbIndex per
                                    // upper-cased index name, with flags from its first row and
                                    // columns in row order. Here the indexes are added before the
                                    // fields.
                                    Dictionary<string, DbIndex> dIndexes = new Dictionary<string, DbIndex>();
                                    foreach (DataRow dri in dtIndexes.Rows)
                                    {
                                        string sName = (string)dri["INDEX_NAME"];
                                        bool bPrimary = (bool)dri["PRIMARY_KEY"];
                                        bool bUnique = (bool)dri["UNIQUE"];
                                        string sFieldName = (string)dri["COLUMN_NAME"];
                                        string sKey = sName.ToUpper(CultureInfo.InvariantCulture);
                                        DbIndex dbi;
                                        if (dIndexes.ContainsKey(sKey)) dbi = dIndexes[sKey];
                                        else
                                        {
                                            dbi = new DbIndex();
                                            dbi.sName = sName;
                                            dbi.bPrimaryKey = bPrimary;
                                            dbi.bUnique = bUnique;
                                            dIndexes[sKey] = dbi;
                                        }
                                        dbi.lFieldNames.Add(sFieldName);
                                    }
                                    foreach (DbIndex dbi in dIndexes.Values) dbt.AddIndex(dbi);

                                    // The name is bracket-quoted with any ] doubled, so a name
                                    // such as a]b becomes [a]]b].
                                    cmd.CommandText = "SELECT TOP 1 * FROM [" + dbt.name.Replace("]", "]]") + "]";

                                    using (SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                                    {
                                        DataTable dtSchema = rdr.GetSchemaTable();
                                        foreach (DataRow drfld in dtSchema.Rows)
                                        {
                                            DbField fld = new DbField();
                                            string sname;
                                            string sval;
                                       
                                            foreach (DataColumn dcfld in dtSchema.Columns)
                                            {
                                                sname = dcfld.ColumnName;
                                                sval = drfld[dcfld].ToString();
                                                // This is the same four-column pick as the Access
                                                // reader. maxLen must be set before DataType is
                                                // visited for GetDType's 4000-character string limit
                                                // to apply.
                                                if (sname == "ColumnName")
                                                    fld.name = sval;
                                                else if (sname == "ColumnSize")
                                                    fld.maxLen = Convert.ToInt32(sval);
                                                else if (sname == "DataType")
                                                    fld.type = GetDType(sval, fld.maxLen, PSVDBType.SqlServer);
                                                else if (sname == "AllowDBNull")
                                                    fld.nullable = Convert.ToBoolean(sval);
                                            }
                                            dbt.Add(fld);
                                        }
                                    }

                                    dbt = null;
                                }
                            }
                        }
                    }
                    // Returning inside the using block closes the SqlConnection. The finally block
                    // below still closes and disposes the OLE DB connection.
                    return dbs;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Errors while closing the OLE DB connection are swallowed, so they cannot replace
                // an exception that is already leaving the method.
                try
                {
                    if (oleDbConn != null)
                    {
                        if (oleDbConn.State != ConnectionState.Closed)
                            oleDbConn.Close();
                        oleDbConn.Dispose();
                    }
                }
                catch { }
            }
        } 
        #endregion "SQLSERVER"
        #region "SQLCOMPACT"
        /// <summary>
        /// Loads a complete schema from a SqlCompact database.
        /// </summary>
        /// <param name="sConnection">The Provider string (Only SqlCEClient driver was tested)</param>
        /// <returns></returns>
        public static DbSchema LoadSchemaSqlCompact(string sConnection)
        {
            DbSchema dbs = new DbSchema();
            OleDbConnection oleDbConn = null;
            try
            {
                using (System.Data.SqlServerCe.SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection())
                {
                    // Only this exact provider text is removed. The rest of the string is passed
                    // to SqlCeConnection unchanged.
                    conn.ConnectionString = sConnection.Replace("Provider=Microsoft.SQLSERVER.MOBILE.OLEDB.3.0","");

                    System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand();
                    cmd.Connection = conn;
                    cmd.Connection.Open();

                    DataTable dtTables = new DataTable();
                    // The table list and all index rows are read once, up front, into DataTables.
                    // Each table's indexes are later picked out of dtIndexes in memory, so only
                    // the column query runs per table.
                    System.Data.SqlServerCe.SqlCeDataAdapter catTables = new System.Data.SqlServerCe.SqlCeDataAdapter("SELECT * FROM INFORMATION_SCHEMA.TABLES", conn);
                    catTables.Fill(dtTables);

                    DataTable dtIndexes = new DataTable();
                    System.Data.SqlServerCe.SqlCeDataAdapter catIndexes = new System.Data.SqlServerCe.SqlCeDataAdapter("SELECT * FROM INFORMATION_SCHEMA.INDEXES", conn);
                    catIndexes.Fill(dtIndexes);

                    // Traverse all non-system tables 
                    foreach (DataRow dr in dtTables.Rows)
                    {
                        foreach (DataColumn dc in dtTables.Columns)
                        {
                            if (dc.ColumnName == "TABLE_NAME")
                            {
                                if (string.Compare(dr[dc].ToString(), "dtproperties", true) != 0)
                                {
                                    DbTable dbt = new DbTable(dr[dc].ToString());
                                    dbs.AddTable(dbt);

                                    // Add indexes
                                    Dictionary<string, DbIndex> dIndexes = new Dictionary<string, DbIndex>();
                                    DataView dvIndexes = new DataView(dtIndexes);
                                    // The filter quotes the table name with doubled single quotes,
                                    // so a'b becomes 'a''b'. The view then holds only that table's
                                    // index rows.
                                    dvIndexes.RowFilter = "TABLE_NAME='" + dbt.name.Replace("'", "''") + "'";
                                    foreach (DataRowView dri in dvIndexes)
                                    {
                                        string sName = (string)dri["INDEX_NAME"];
                                        bool bPrimary = (bool)dri["PRIMARY_KEY"];
                                        bool bUnique = (bool)dri["UNIQUE"];
                                        string sFieldName = (string)dri["COLUMN_NAME"];
                                        string sKey = sName.ToUpper(CultureInfo.InvariantCulture);
                                        DbIndex dbi;
                                        if (dIndexes.ContainsKey(sKey)) dbi = dIndexes[sKey];
                                        else
                                        {
                                            dbi = new DbIndex();
                                            dbi.sName = sName;
                                            dbi.bPrimaryKey = bPrimary;
                                            dbi.bUnique = bUnique;
                                            dIndexes[sKey] = dbi;
                                        }
                                        dbi.lFieldNames.Add(sFieldName);
                                    }
                                    foreach (DbIndex dbi in dIndexes.Values) dbt.AddIndex(dbi);

                                    // Unlike the SQL Server reader, this query has no TOP 1. Only
                                    // the schema table is read, not the rows.
                                    cmd.CommandText = "SELECT * FROM [" + dbt.name.Replace("]", "]]") + "]";

                                    using (System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                                    {
                                        DataTable dtSchema = rdr.GetSchemaTable();
                                        foreach (DataRow drfld in dtSchema.Rows)
                                        {
                                            DbField fld = new DbField();
                                            string sname;
                                            string sval;

                                            foreach (DataColumn dcfld in dtSchema.Columns)
                                            {
                                                sname = dcfld.ColumnName;
                                                sval = drfld[dcfld].ToString();
                                                // The fields are extracted as in the other readers.
                                                // For strings, GetDType applies the 4000-character
                                                // limit for SqlCompact.
                                                if (sname == "ColumnName")
                                                    fld.name = sval;
                                                else if (sname == "ColumnSize")
                                                    fld.maxLen = Convert.ToInt32(sval);
                                                else if (sname == "DataType")
                                                    fld.type = GetDType(sval, fld.maxLen, PSVDBType.SqlCompact);
                                                else if (sname == "AllowDBNull")
                                                    fld.nullable = Convert.ToBoolean(sval);
                                            }
                                            dbt.Add(fld);
                                        }
                                    }
                                    
                                    dbt = null;
                                }
                            }
                        }
                    } 
                    return dbs;
                }
            }
            finally
            {
                try
                {
                    if (oleDbConn != null)
                    {
                        if (oleDbConn.State != ConnectionState.Closed)
                            oleDbConn.Close();
                        oleDbConn.Dispose();
                    }
                }
                catch { }
            }
        } 
        #endregion "SQLCOMPACT"

        #region "XML"
        /// <summary>
        /// Creates and fills the schema from an XML file.
        /// </summary>
        /// <param name="path">The path to the XML file.</param>
        public static DbSchema LoadSchemaXml(string path)
        {
            // Works like the XmlDocument constructor but is strict: it expects the dbschema layout
            // written by Schema2Xml. A missing attribute, or a number or boolean that will not
            // parse, throws instead of falling back to a default.
            DbSchema dbs = new DbSchema();
            XmlDocument xd1 = new XmlDocument();
            xd1.Load(path);
            // The document's first child node must be the root element. Each of its children is
            // cast to XmlElement and read as a table.
            foreach (XmlElement xeTbl in xd1.ChildNodes[0].ChildNodes)
            {
                // table
                DbTable dbt = new DbTable(xeTbl.Attributes["name"].Value);
                foreach (XmlElement xe in xeTbl.ChildNodes)
                {
                    // Children are dispatched by element name; elements other than field and index
                    // are ignored.
                    switch (xe.Name)
                    {
                        // field
                        case "field":
                            DbField dbf = new DbField();
                            dbf.name = xe.Attributes["name"].Value;
                            dbf.type = DbSchema.String2DType(xe.Attributes["type"].Value);
                            // int.Parse and bool.Parse throw on missing or malformed text.
                            // bool.Parse accepts true and false in any casing, which matches the
                            // lower-case values that Schema2Xml writes.
                            dbf.maxLen = int.Parse(xe.Attributes["maxLen"].Value);
                            dbf.nullable = bool.Parse(xe.Attributes["nullable"].Value);
                            dbt.Add(dbf);
                            break;
                        // index
                        case "index":
                            DbIndex dbi = new DbIndex();
                            dbi.sName = xe.Attributes["name"].Value;
                            dbi.bPrimaryKey = bool.Parse(xe.Attributes["primaryKey"].Value);
                            dbi.bUnique = bool.Parse(xe.Attributes["unique"].Value);
                            // The fields attribute is split back into the column list, so
                            // "Id,Code" gives [Id, Code].
                            dbi.lFieldNames = CSV2List(xe.Attributes["fields"].Value);
                            dbt.AddIndex(dbi);
                            break;
                    }
                }
                // The table is stored under its name as written rather than upper-cased. Lookups
                // still reach it through the case-insensitive comparer, and a repeated name
                // replaces the earlier table.
                dbs.dTables[dbt.name] = dbt;
            }
            return dbs;
        } 
        #endregion "XML"
        /// <summary>
        /// Converts a string to its corresponding enumeration value.
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static DType String2DType(string dataType)
        {
            // Names are compared ignoring case, so "string" and "String" both give DType.STRING.
            if (string.Compare(dataType, "STRING", true) == 0) return DType.STRING;
            if (string.Compare(dataType, "MEMO", true) == 0) return DType.MEMO;
            if (string.Compare(dataType, "INT", true) == 0) return DType.INT;
            if (string.Compare(dataType, "SHORT", true) == 0) return DType.SHORT;
            if (string.Compare(dataType, "BOOLEAN", true) == 0) return DType.BOOLEAN;
            if (string.Compare(dataType, "DOUBLE", true) == 0) return DType.DOUBLE;
            if (string.Compare(dataType, "DATETIME", true) == 0) return DType.DATETIME;
            if (string.Compare(dataType, "BINARY", true) == 0) return DType.BINARY;
            // Schema2Xml may write a member's other name (DType.Int, DType.Str, ...).
            if (Enum.IsDefined(typeof(DType), dataType)) return (DType)Enum.Parse(typeof(DType), dataType);
            // Reached when the text matches none of the fixed names and no enum member name
            // exactly. The load that called this method then fails.
            throw new Exception("unknown type: " + dataType);
        }
        /// <summary>
        /// Converts a .net or sql type to its corresponding enumeration value.
        /// </summary>
        /// <param name="dataType">A .net type eg: System.String</param>
        /// <param name="size">The size of the .net type, only used for string types</param>
        /// <returns></returns>
        public static DType GetDType(string dataType, int size, PSVDBType dbType)
        {
            // Falls through to DType.MEMO whenever no case matches, so an unrecognised type is
            // never rejected; it is stored as a memo.
            switch (dbType)
            {
                case PSVDBType.MySql:
                    string myNumber;
                    int iLength;
                    // Start compare with string and length =8 adding 1
                    if (string.Compare("VARCHAR(", 0, dataType, 0, 8, true) == 0
                        && dataType.IndexOf(')') > dataType.IndexOf('('))
                    {
                        // change to substring because i want to be sure of the begining and the end char
                        myNumber = dataType.Substring(dataType.IndexOf('(') + 1, dataType.IndexOf(')') - dataType.IndexOf('(') - 1);
                        // Reached when the text starts with VARCHAR( in any casing and a ) follows
                        // the (. For example, "varchar(50)" extracts "50", which parses and gives
                        // STRING. "varchar(x)" fails to parse and falls through to MEMO.
                        iLength = 0;
                        if (int.TryParse(myNumber, out iLength))
                        {
                            return DType.STRING;
                        }
                    }
                    else
                    {
                        // These bare type names are compared ignoring case. Anything else, such as
                        // BIGINT or DECIMAL, breaks out and becomes MEMO. Text like VARCHAR( with
                        // no closing ) also lands here and matches nothing.
                        if (string.Compare(dataType, "VARCHAR", true) == 0) return DType.STRING;
                        if (string.Compare(dataType, "TEXT", true) == 0) return DType.MEMO;
                        if (string.Compare(dataType, "INT", true) == 0) return DType.INT;
                        if (string.Compare(dataType, "SMALLINT", true) == 0) return DType.SHORT;
                        if (string.Compare(dataType, "BIT", true) == 0) return DType.BOOLEAN;
                        if (string.Compare(dataType, "FLOAT", true) == 0) return DType.DOUBLE;
                        if (string.Compare(dataType, "DATETIME", true) == 0) return DType.DATETIME;
                        if (string.Compare(dataType, "BINARY", true) == 0) return DType.BINARY;
                    }

                    break;
                case PSVDBType.MsAccess:
                case PSVDBType.SqlServer:
                case PSVDBType.SqlCompact:
                    // For these engines, dataType is a .NET type name taken from the reader's
                    // schema table, and it is compared exactly.
                    switch (dataType)
                    {
                        case "System.Int32": return DType.INT;
                        // Strings up to 4000 characters on SQL Server and SQL Compact, or up to
                        // 255 on Access, are STRING; longer ones are MEMO. For example, a
                        // ColumnSize of 300 gives MEMO on Access but STRING on SQL Server.
                        case "System.String": return (size <= (dbType != PSVDBType.MsAccess ? 4000 : 255)) ? DType.STRING : DType.MEMO;
                        case "System.Boolean": return DType.BOOLEAN;
                        case "System.Int16": return DType.SHORT;
                        case "System.Double": return DType.DOUBLE;
                        case "System.DateTime": return DType.DATETIME;
                        case "System.Byte[]": return DType.BINARY;
                    }
                    break;
            }
            // This is the shared fallback for unmatched type names and for engine values that have
            // no case above.
            return DType.MEMO;
        }

        ///<summary>
        ///Used only for offline column redefinitions
        ///</summary>
        public static string GetExportTypeName(DType dType, int size)
        {
            // Gives one fixed label per DType. A DType without a case here yields an empty string.
            switch (dType)
            {
                case DType.INT: return "INT";
                case DType.STRING: return "STRING(" + size.ToString() + ";";
                case DType.BOOLEAN: return "BOOLEAN";
                case DType.SHORT: return "SHORT";
                case DType.DOUBLE: return "DOUBLE";
                case DType.DATETIME: return "DATETIME";
                case DType.MEMO: return "MEMO";
                case DType.BINARY: return "BINARY";
            }

            return "";

        }

        /// <summary>
        /// Converts a System.Data.DbType or very similar sql enumeration value to its corresponding string representation. Used for table creation.
        /// </summary>
        /// <param name="dType"></param>
        /// <returns></returns>
        public static string GetTypeName(DType dType, int size, PSVDBType dbType)
        {
            // Maps a DType to the column type text used for table creation on the given engine.
            // Any DType and engine pair with no case falls through to an empty string.
            switch (dType)
            {
                case DType.INT:
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "Integer";
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "INT";
                    }
                    break;
                case DType.STRING:
                    switch (dbType)
                    {
                        // The size is written into the type, so a size of 50 gives Text(50) on
                        // Access and NVARCHAR(50) on the other engines.
                        case PSVDBType.MsAccess: return "Text(" + size + ")";
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "NVARCHAR(" + size + ")";
                    }
                    break;
                case DType.BOOLEAN:
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "YESNO";
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "BIT";
                    }
                    break;
                case DType.SHORT:
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "SHORT";
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "SMALLINT";
                    }
                    break;
                case DType.DOUBLE:
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "DOUBLE";
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "FLOAT";
                    }
                    break;
                case DType.DATETIME:
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess:
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                        case PSVDBType.MySql:
                            return "DATETIME";
                    }
                    break;
                case DType.MEMO:
                    // SQL Compact gets NTEXT, while SQL Server and MySQL get TEXT.
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "MEMO";
                        case PSVDBType.SqlServer:
                        case PSVDBType.MySql:
                            return "TEXT";
                        case PSVDBType.SqlCompact: return "NTEXT";
                    }
                    break;
                case DType.BINARY:
                    // Each engine has its own binary type name, and SQL Server and SQL Compact
                    // share IMAGE.
                    switch (dbType)
                    {
                        case PSVDBType.MsAccess: return "OLEOBJECT";
                        case PSVDBType.MySql: return "BLOB";
                        case PSVDBType.SqlServer: return "IMAGE";
                        case PSVDBType.SqlCompact: return "IMAGE";
                    }
                    break;
            }

            // An empty result means there is no mapping for this DType and engine pair.
            return "";
        }
    }
}
