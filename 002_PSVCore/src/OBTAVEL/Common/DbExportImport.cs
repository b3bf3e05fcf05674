/*
 * Exports the tables of a database to one XML file, loads such a file back into a database row by
 * row, empties every table over OLE DB, and bulk-copies tables into SQL Server. The export writes
 * a PSV root holding one table element per table; each table element has a names element and a
 * types element, then one data element per row, and all three use the same attribute key fK for
 * column K. ImportXmlAll reads that layout back, using the names and types elements to turn each
 * fK key into a column name and type before inserting. BulkCopyToSQL shares sCurrentTable with
 * BulkCopy_SqlRowsCopied so progress events can name the table being copied. Progress and errors
 * go out through the base class's ReportStatus, sts and w.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using PSVCore;
using PSVCore.Apps;
using System.Data;

namespace OBTAVEL.Common
{
    public class DbExportImport:PsvCoreBase 
    {
        public const int XMLSIZE = 3500;    

        /// <summary>
        /// Returns the run time as text such as "12.5 sec.", measured from after the schema load
        /// until the XML file is closed. Each table is read with a SELECT ordered by its sortable
        /// columns, so the row order in the file does not depend on the storage order.
        /// </summary>
        public string ExportDBCommon (string sConnection, string sFileName, PSVDBType pdbType)
        {
            ReportStatus("Exporting Data...");
            string    filename;
            DbSchema schema;
            DateTime      tStart;
            TimeSpan      tElapsed;

            filename = sFileName;
            schema = DbSchema.LoadSchema(pdbType, sConnection );
            tStart = DateTime.Now;

            DbDataReader reader = null;
            // The exact, case-sensitive text "Provider=SQLOLEDB" is removed before the database is
            // opened. The schema loader above receives the connection string unchanged.
            using (PsvDatabase db = PsvDatabase.Load(sConnection.Replace("Provider=SQLOLEDB", ""), pdbType)) 
            {
                XmlTextWriter xm = new XmlTextWriter(filename, Encoding.UTF8);
                xm.Formatting = Formatting.Indented;
                xm.WriteStartDocument();    
                xm.WriteStartElement("PSV");

                foreach( DbTable table in schema.Tables )
                { 
                    string tn = table.name;
                    StringBuilder sb = new StringBuilder();
                    xm.WriteStartElement("table");
                    xm.WriteAttributeString("name", tn);

                    bool excluded = false;

                    {
                        // Identifiers are quoted for each dialect by doubling the closing quote
                        // character, so a table named a]b becomes [a]]b] and a`b becomes `a``b`.
                        // MEMO and BINARY columns are left out of the ORDER BY list, and on Access
                        // a BOOLEAN column sorts DESC.
                        sb.Append("SELECT * FROM "); 
                        switch (pdbType)
                        {
                        case PSVDBType.MySql:
                            {
                                sb.Append("`");
                                sb.Append(tn.Replace("`", "``"));
                                sb.Append("` ORDER BY ");
                                int i = 0;
                                foreach (DbField field in table.Fields)
                                {
                                    if (excluded || (field.type == DType.MEMO || field.type == DType.BINARY))
                                        continue;

                                    if (i > 0)
                                        sb.Append(", ");
                                    sb.Append("`");
                                    sb.Append(field.name.Replace("`", "``"));
                                    sb.Append("`");
                                    i++;
                                }

                                break;
                            }
                        case PSVDBType.MsAccess:
                        case PSVDBType.SqlServer:
                        case PSVDBType.SqlCompact:
                            {
                                sb.Append("[");
                                sb.Append(tn.Replace("]", "]]"));
                                sb.Append("] ORDER BY ");
                                int i = 0;
                                foreach (DbField field in table.Fields)
                                {
                                    if (excluded || (field.type == DType.MEMO || field.type == DType.BINARY))
                                        continue;

                                    if (i > 0)
                                        sb.Append(", ");
                                    sb.Append("[");
                                    sb.Append(field.name.Replace("]", "]]"));
                                    sb.Append("]");
                                    if (pdbType == PSVDBType.MsAccess && field.type == DType.BOOLEAN)
                                        sb.Append(" DESC");
                                    i++;
                                }

                                break;
                            }
                        }
                    }

                    reader = db.GetReader(sb.ToString(), 1800); 
               
                    // Attribute fK holds the name of the K-th schema field. For a first column
                    // named Id, the output is names f0="Id" and a row value such as data f0="42".
                    xm.WriteStartElement("names");  
                    int k = 0; 
                    foreach( DbField field in table.Fields){
                        xm.WriteAttributeString("f" + k.ToString(), field.name);
                        k++;
                    }
                    xm.WriteEndElement(); 

                    xm.WriteStartElement("types");  
                    k = 0; 
                    // fieldTypes is indexed by position, so reader column k is treated as schema
                    // field k. This relies on SELECT * returning the columns in the same order as
                    // table.Fields.
                    List < DType > fieldTypes = new List < DType >();  
                    foreach( DbField field in table.Fields)
                    {
                        DType dType = field.type;  
                        fieldTypes.Add(dType); 
                        xm.WriteAttributeString("f" + k.ToString(), DbSchema.GetTypeName(dType, field.maxLen, pdbType));  
                        k++;
                    }
                    xm.WriteEndElement();

				    ReportStatus("Exporting Table : " + tn + "...");

                    while( reader.Read() )
	                {
		                xm.WriteStartElement("data");   
		                k = 0; 
		                for(; k < reader.FieldCount; k++)
		                {
			                // A NULL column gets no attribute at all, so on import that fK is
			                // missing and the column is not set for that row.
			                if( !Convert.IsDBNull(reader[k]) )
			                {
				                if( fieldTypes[k] == DType.DATETIME )
				                {
					                // DateTimes use a fixed, culture-independent pattern with
					                // seven fractional digits. Other values use ToString(), which
					                // follows the current culture for types such as numbers.
					                xm.WriteAttributeString("f" + k.ToString(), ((DateTime)reader[k]).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffZ"));
				                }
				                else
				                {
					                xm.WriteAttributeString("f" + k.ToString(), reader[k].ToString()); 	   
				                }
			                } 
		                }
		                xm.WriteEndElement();
	                }
	                // Each table's reader is closed before the next table's query runs on the same
	                // database object.
	                reader.Close();

	                xm.WriteEndElement();
                }
	            xm.WriteEndElement(); 
	            // Closing the writer flushes the indented XML to disk, and this happens before the
	            // database object is disposed.
	            xm.Close();
            }
            
            tElapsed = DateTime.Now.Subtract(tStart);
            return tElapsed.TotalSeconds.ToString() + " sec."; 
        }

        /// <summary>
        /// Streams the file with XmlTextReader instead of loading it whole. Each table element
        /// clears the target table and starts new name and type maps, and every later element is
        /// inserted as one row. A failing row is logged and sets the error flag, and the import
        /// then goes on with the next element, so a false result can still leave most rows
        /// inserted.
        /// </summary>
        public bool ImportXmlAll(string filename, string sConnection, PSVDBType pdbType)
        {   
            string table = "";
            Dictionary < string, string > names = null;
            Dictionary < string, string > types = null;

            XmlTextReader xm = new XmlTextReader(filename);
            // With no resolver, external resources referenced by the file are not fetched.
            // Skipping whitespace means only element nodes reach the loop below.
            xm.XmlResolver = null;
            xm.WhitespaceHandling = WhitespaceHandling.None;  
            string sname = ""; 
            string fieldName = "";
            string fieldType = "";
            object val = "";
            DType dt;
            PsvDatabase.SqlParams parms = null;
            int i = 0;
            double dCk = 0;
            bool bFileError = false;

            using (PsvDatabase db = PsvDatabase.Load(sConnection.Replace("Provider=SQLOLEDB", ""), pdbType)) 
            {
                while( xm.Read() )
                {
                    // Any element other than PSV, table, names and types is treated as a data row.
                    if( xm.NodeType == XmlNodeType.Element && xm.Name != "PSV") 
                    {
                        if (xm.Name == "table")
                        {
                            table = xm[ "name"];
                            sts("Deleting existing records (if any) from table: " + table);
                            // The parameter object holds only the table name, and the status
                            // message above shows the intent of this call.
                            db.ExecSqlDeleteParams(new PsvDatabase.SqlParams(table));

                            sts("Importing table: " + table);
                            // The maps are rebuilt for each table and go from an attribute key
                            // (f0, f1, …) to a column name and a type name. A data row that comes
                            // before its names and types fails on lookup, and the catch below
                            // records it as an error.
                            names = new Dictionary<string, string>();
                            types = new Dictionary<string, string>();
                        }
                        else if (xm.Name == "names")
                        {
                            for (int j = 0; j < xm.AttributeCount; j++)
                            {
                                // MoveToAttribute puts the reader on the attribute, so xm.Name is
                                // the key (f0, f1, …). The next Read still moves on to the next
                                // node after the element.
                                xm.MoveToAttribute(j);
                                sname = xm.Name;
                                names[sname] = xm.Value;
                            }
                        }
                            
                        else if (xm.Name == "types")
                        {
                            for (int j = 0; j < xm.AttributeCount; j++)
                            {
                                xm.MoveToAttribute(j);
                                sname = xm.Name;
                                types[sname] = xm.Value;
                            }
                        }
                        else
                        {
                            try
                            {
                                parms = new PsvDatabase.SqlParams(table); 
                                List<string> setFields = new List<string>();
                                for( int j=0; j < xm.AttributeCount; ++j ) 
                                {
                                     xm.MoveToAttribute(j);
                                     sname = xm.Name; 
                                     fieldName = names[sname];
                                     fieldType = types[sname];
                                     val = xm.Value;
                                     dt = parms.GetDType(fieldType); 
                                    foreach (char c in val.ToString().ToCharArray())
                                    {
                                        dCk += (int)c;
                                    }

                                    if (val == null)
                                        val = DBNull.Value;
                                    
                                     if (table == "Printer")
                                     { 
                                        if (fieldName == "MapFile" || fieldName == "WinName")
                                        { 
                                            if (val == DBNull.Value) 
                                            { 
                                                val = " ";  
                                            }
                                        }
                                     }

                                    if (table == "Maint" && fieldName == "Comment" && val == DBNull.Value)
                                        val = " "; 

                                     if (pdbType == PSVDBType.SqlServer) 
                                     { 
                                        // On SQL Server, BIT values written as the text "True" or
                                        // "False" (any case) become 1 or 0. Any other text is
                                        // passed on unchanged.
                                        if (String.Compare(fieldType, "BIT", true) == 0)
                                        {
                                            if (String.Compare(val.ToString(), "True", true) == 0)
                                            {
                                                val = 1;
                                            }
                                            else if (String.Compare(val.ToString(), "False", true) == 0)
                                            {
                                                val = 0; 
                                            }
                                        }
                                     }

                                     parms.SetEq(fieldName, val, dt); 
                                     setFields.Add(fieldName);
                                 }

                                 // Columns that have no attribute in this row were NULL at export.
                                 // Of those, only Printer.MapFile, Printer.WinName and
                                 // Maint.Comment are filled with a single space; every other
                                 // missing column is left out of the insert.
                                 foreach (KeyValuePair<string, string> kv in names)
                                 {
                                     if (setFields.Contains(kv.Value))
                                         continue;
                                     if ((table == "Printer" && (kv.Value == "MapFile" || kv.Value == "WinName")) || (table == "Maint" && kv.Value == "Comment"))
                                         parms.SetEq(kv.Value, " ", parms.GetDType(types[kv.Key]));
                                 }
                                   
                                 // The counter runs across all tables and is not reset per table.
                                 // It is incremented before the insert, so it counts attempted
                                 // rows, and every 1000th attempt (1000, 2000, …) sends a status
                                 // line.
                                 i++; 
                                 if (i % 1000 == 0)
                                 {
                                     sts("Importing table : " + table + ":: Records Imported :" + i.ToString());
                                 }
                                 db.ExecSqlInsertParams(parms);
               
                            }
                            catch (Exception ex)
                            { 
                                w("Error: " + ex.Message + " [" + table.ToUpper() + "]"); 
                                sts("Error: " + ex.Message + table.ToUpper()); 
                                bFileError = true;
                            }
                        }    

                    }
                }
            }

            xm.Close();
           
            return !bFileError;
        }

		/// <summary>
		/// Opens the raw connection string through OLE DB, so it must name a provider. The TABLE
		/// restriction in the fourth slot limits the list to user tables, leaving out views and
		/// system tables. SQL Server tables are truncated and all other types get DELETE FROM.
		/// </summary>
		public bool TruncateTables(string sConnection, PSVDBType pdbType)
		{
		long ctTables;
		DataTable dtTables;
		string sTableName;
			OleDbConnection scon = null; 
			OleDbCommand scom = null; 

			 
			try
			{ 
				using (scon = new OleDbConnection())
				{
					scon.ConnectionString = sConnection;
					scon.Open();
				  
					scom = new OleDbCommand();
					scom.Connection = scon;
					ctTables = 0;

					dtTables = scon.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[4] {null, null, null, "TABLE"});

					for(ctTables=0;ctTables<dtTables.Rows.Count; ctTables++)
					{ 
						// Column 2 of the OLE DB Tables schema rowset is TABLE_NAME.
						sTableName = dtTables.Rows[(int)ctTables].ItemArray[2].ToString();
						if(pdbType  == PSVDBType.SqlServer)
						{
							scom.CommandText = "TRUNCATE TABLE [" + sTableName.Replace("]", "]]") + "]";  
						}
						else 			//Access
						{ 
							scom.CommandText = "DELETE FROM [" + sTableName.Replace("]", "]]") + "]"; 
						}
						try
						{
							// CommandTimeout is in seconds, so each statement may run for up to 30
							// minutes.
							scom.CommandTimeout = 1800;
							scom.ExecuteNonQuery(); 
						}
						catch{} 
					}
				}
			}
			catch 
			{ 
				// The result is false only when opening the connection or reading the table list
				// fails.
				return false; 
			} 

			return true; 
		}

        /// <summary>
        /// Performs bulk-copy from a source database (given string connectionString, specifying database type pdbType) to a SQL Server database (given connectionString, fixed to SQL Server).
        /// </summary>
        /// <param name="sConnFrom">Connection string of the source connection.</param>
        /// <param name="pdbType">The type of the source connection.</param>
        /// <param name="sConnTo">Connection string of the destination connection. Always a SQL Server database type should be specified.</param>
        /// <returns>True if all the tables are bulk-copied to the destination. If there was some kind of error, false is returned.</returns>
        public bool BulkCopyToSQL(string sConnFrom, PSVDBType pdbType, string sConnTo)
        {
            // Passing null means no table is excluded.
            return BulkCopyToSQL(sConnFrom, pdbType, sConnTo, null);
        }

        /// <summary>
        /// Performs bulk-copy from a source database (given string connectionString, specifying database type pdbType) to a SQL Server database (given connectionString, fixed to SQL Server).
        /// </summary>
        /// <param name="sConnFrom">Connection string of the source connection.</param>
        /// <param name="pdbType">The type of the source connection.</param>
        /// <param name="sConnTo">Connection string of the destination connection. Always a SQL Server database type should be specified.</param>
        /// <param name="excludedTableNames">List of string specifying the names of the table in the source db to be not included copying process.</param>
        /// <returns>True if all the tables are bulk-copied to the destination. If there was some kind of error, false is returned.</returns>
        public bool BulkCopyToSQL(string sConnFrom, PSVDBType pdbType, string sConnTo, List<string> excludedTableNames)
        {
            // A table is copied only if it also exists in the destination schema and is not in the
            // exclusion list, which List.Contains matches case-sensitively. A table that fails is
            // logged and sets the result to false, and the loop then moves on to the next table.
            bool allTablesCopied = true;
            DbSchema sourceSchema = DbSchema.LoadSchema(pdbType, sConnFrom);
            DbSchema destSchema = DbSchema.LoadSchema(PSVDBType.SqlServer, sConnTo);

            using (PsvDatabase db = PsvDatabase.Load(sConnFrom, pdbType))
            {
                foreach (DbTable table in sourceSchema.Tables)
                {
                    if (!destSchema.ContainsTable(table.name))
                        continue;

                    if (excludedTableNames != null && excludedTableNames.Contains(table.name))
                        continue;

                    // The progress handler reads this field to name the table in its messages.
                    sCurrentTable = table.name;

                    StringBuilder sb = new StringBuilder();
                    sb.Append("SELECT * FROM ");
                    switch(pdbType)
                    {
                        case PSVDBType.MsAccess :
                        case PSVDBType.SqlServer :
                        case PSVDBType.SqlCompact :
                            sb.AppendFormat("[{0}]", sCurrentTable.Replace("]", "]]"));
                            break;
                        case PSVDBType.MySql :
                            sb.AppendFormat("`{0}`", sCurrentTable.Replace("`", "``"));
                            break;
                    } // switch

                    // Each table gets its own SqlBulkCopy, which opens its own connection from
                    // sConnTo.
                    SqlBulkCopy bc = new SqlBulkCopy(sConnTo);
                    try 
                    { 
                        // A progress event fires every 10,000 rows. The bulk-copy timeout is
                        // 10,800 seconds, which is three hours per table.
                        bc.NotifyAfter = 10000;
                        bc.SqlRowsCopied += new 
                            SqlRowsCopiedEventHandler(BulkCopy_SqlRowsCopied);
                        bc.BulkCopyTimeout = 10800;
                        DbDataReader reader = db.GetReader(sb.ToString(), 0);
                        try
                        {
                            bc.DestinationTableName = "[" + sCurrentTable.Replace("]", "]]") + "]";
                            try
                            {
                                // Columns are mapped by name, so the destination column order may
                                // differ from the source. Every source column still needs a
                                // destination column of the same name.
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    string fieldName = reader.GetName(i);
                                    bc.ColumnMappings.Add(fieldName, fieldName);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.w(ex.Message + "\r\n" + ex.StackTrace);
                            }
                            try
                            {
                                try
                                {
                                    // Rows are streamed straight from the source reader into the
                                    // destination table.
                                    bc.WriteToServer(reader);
                                    sts("All records imported for table " + sCurrentTable);
                                }
                                catch (Exception ex)
                                {
                                    this.w(ex.Message + "\r\n" + ex.StackTrace);
                                    allTablesCopied = false;
                                }
                            }
                            finally
                            {
                                // The reader is closed here, and any error on close is ignored so
                                // that the Dispose in the outer finally still runs.
                                try
                                {
                                    if (reader != null && !reader.IsClosed)
                                        reader.Close();
                                }
                                catch { }
                            }
                        } // try
                        finally
                        {
                            if (reader != null)
                                reader.Dispose();
                        }
                        bc.Close();
                    } // try
                    finally
                    {
                        if (bc != null)
                            ((IDisposable)bc).Dispose();
                    }
                     
                } // foreach
                // Clearing the name makes any late progress event report nothing.
                sCurrentTable = "";
            } // using {}
            return allTablesCopied;
        }

        private string sCurrentTable = "";

        /// <summary>
        /// Reports the running row count for the table being copied, and reports nothing when no
        /// table is set.
        /// </summary>
        private void BulkCopy_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            if (!String.IsNullOrEmpty(sCurrentTable))
            {
                ReportStatus("Importing table \"" + sCurrentTable + "\" (" + e.RowsCopied + " records imported)...");
            }
        }

    }
}
