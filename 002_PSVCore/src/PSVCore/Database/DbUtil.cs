/*
 * Helpers that send SQL Server commands through an ObtavelDatabase: a BULK INSERT from a file, a
 * row count, and SqlBulkInsert. SqlBulkInsert buffers rows in a DataTable and copies them in one
 * SqlBulkCopy pass. Names and literals are quoted by doubling their closing character before they
 * are spliced into the SQL text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace PSVCore.Database
{
	public class DbUtil
	{
		/// <summary>
		/// Performs a bulk load of a file into a table
		/// </summary>
		/// <param name="pdb">The DB for destination</param>
		/// <param name="fileName">The file to import</param>
		/// <param name="tableName">The destination table name</param>
		public static void BulkInsert(ObtavelDatabase pdb, string fileName, string tableName, string fieldTerminator, string rowTerminator, bool unicode) {
			// The file path is read by the SQL Server instance, not by this process. A table named
			// a]b becomes [a]]b].
			string str 
				= "BULK INSERT [" + EscapeIdentifier(tableName) + "] FROM '" + EscapeLiteral(fileName) 
				+ "' WITH ( FIELDTERMINATOR ='" + EscapeLiteral(fieldTerminator) + "', ROWTERMINATOR ='" 
				+ EscapeLiteral(rowTerminator) + "'" + (unicode?", DATAFILETYPE = 'widechar'":"") + ")";
			pdb.ExecSql(str);				
		}

		public void AddDbIndex(ObtavelDatabase pdb, bool bUnique, bool bClustered, string tableName, string indexName, string csvFieldNames)
		{
			string sql = "CREATE"
				+ (bUnique?" UNIQUE":"")
				+ (bClustered?" CLUSTERED":"")
				+ " INDEX ["+ tableName + "_" + indexName +"] ON " 
				+ tableName + " (" + csvFieldNames + ")";
									  
		} 

		/// <summary>
		/// Count records in a table
		/// </summary>
		public static int GetRecordCount( ObtavelDatabase pdb, string table )
		{
			pdb.GetReader("SELECT COUNT(*) AS RecordCount FROM [" + EscapeIdentifier(table) + "]");
			if( ! pdb.Read() ) {
				// -1 means the count query returned no row.
				return -1;
			}
			return pdb.ReadInt0("RecordCount");
		}

		private static string EscapeIdentifier( string name )
		{
			return (name == null) ? "" : name.Replace("]", "]]");
		}

		private static string EscapeLiteral( string value )
		{
			// O'Brien becomes O''Brien, so the quote stays inside the literal.
			return (value == null) ? "" : value.Replace("'", "''");
		}
	}

	public class SqlBulkInsert
	{
		DataTable dtab;
		ObtavelDatabase pdb;
		string tableName;
		/// <summary>
		/// Counts every row ever passed to Add. Insert clears the table but does not reset this
		/// count.
		/// </summary>
		public int countAdd=0;
		public SqlBulkInsert(ObtavelDatabase pdb, string tableName,DataTable dtab)
		{
			this.pdb = pdb;
			this.dtab = dtab;
			this.tableName = tableName;
		} 

		public void Add(object[] data)
		{
			DataRow dr = dtab.NewRow();
			// The array must match the table's columns in count and order.
			dr.ItemArray = data;
			dtab.Rows.Add(dr);
			countAdd++;
		}
		public void Insert()
		{
			// Closes any reader pdb holds before the connection, which must be a SqlConnection, is
			// handed to SqlBulkCopy.
			pdb.CloseReader();
            using (SqlBulkCopy bcp = new SqlBulkCopy((SqlConnection) pdb.Connection))
            {
                bcp.DestinationTableName = tableName;
                bcp.WriteToServer(dtab);
                // Clearing the sent rows lets the same instance collect and send the next batch.
                dtab.Clear();
            }				
		}
	}



}
