/*
 * Copies data between databases and brings a target database's tables, columns and indexes in line
 * with a template schema. Schemas are loaded as DbSchema objects built from DbTable, DbField and
 * DbIndex and compared in memory. Each difference becomes a DDL or DML string run through
 * ExecSqlLog, which logs a failure and returns false, so callers keep going and fold every outcome
 * into one result flag. SynchronizeSchemas loads the template from Access, XML or the
 * LoadSchemaCSharpCallback delegate and passes both schemas to UpdateTargetSchema. Identifier
 * quoting for each database type lives in TableName, ObjectName and FieldName. OLE DB Provider
 * keywords are stripped from connection strings before they reach the managed providers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
 
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Threading;

namespace PSVCore
{
    /// <summary>
    /// Progress and errors are reported through sts, w and wError, which this class calls but does
    /// not define.
    /// </summary>
    public class DbSchemaUpdator : PeldaDexBase
    {
        #region Delegate Declaration for Loading Schema from C#
        /// <summary>
        /// Supplies a template schema built in code. SynchronizeSchemas invokes it with the target
        /// database type when the template type is CSharp, so it must be assigned before such a
        /// call.
        /// </summary>
        public delegate DbSchema LoadSchemaCSharpDelegate(PSVDBType dbType);
        public LoadSchemaCSharpDelegate LoadSchemaCSharpCallback;
        #endregion

        /// <summary>
        /// Copies every table listed in dbs, except EventLog, from the database sOldDbName on the
        /// same SQL Server into the database reached by sNewDbConn, using one INSERT ... SELECT *
        /// per table. A failed table is logged and sets the result to false, but the remaining
        /// tables are still copied. Only failures outside the per-table steps, such as opening the
        /// connection, return false at once.
        /// </summary>
        public bool CopyDb(DbSchema dbs, string sOldDbName, string sNewDbName, string sNewDbConn)
        {
            try
            {
                bool res = true;
                using (SqlConnection conn = new SqlConnection())
                {
                    // SqlConnection rejects the OLE DB Provider keyword, so known provider
                    // prefixes are removed before the string is used.
                    conn.ConnectionString = sNewDbConn.Replace("Provider=SQLOLEDB;", "").Replace("Provider=Microsoft.SQLSERVER.MOBILE.OLEDB.3.0", "");
                    conn.Open();

                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    //Specifies wait time before terminating the attempt to execute a command and generating an error.
                    cmd.CommandTimeout = 0;

                    foreach (DbTable dbt in dbs.Tables)
                    {
                        if (dbt.name == "EventLog")
                            continue;
                        
                        // The three-part name reads the old database on the same server, and a ']'
                        // inside that name is doubled so it stays inside the brackets. SELECT *
                        // relies on both tables having their columns in the same order with
                        // compatible types.
                        string sql = "insert into [" + dbt.name + "] select * from [" + sOldDbName.Replace("]", "]]") + "].[dbo].[" + dbt.name + "]";
                        // VarLog rows are limited to those newer than a fixed DateTime cutoff.
                        if (dbt.name == "VarLog") sql += " where [DateTime] > '11/1/2006'";
                        cmd.CommandText = sql;
                        try
                        {
                            // x is the number of rows inserted, which is reported in the status
                            // line.
                            int x=cmd.ExecuteNonQuery(); 
                            sts("Table: " + dbt.name + " copied " + x + " records");
                        }
                        catch (Exception ex)
                        {
                            // The message includes the failing SQL text along with the error.
                            sts("Error copying table: " + dbt.name + "\r\n" + ex.Message + "\r\n" + sql);
                            res = false;
                        }

                        // Shrinks the new database's log file after each table, assuming its
                        // logical name is the database name plus "_log". A quote in the name is
                        // doubled for the N'' literal. A shrink failure is only reported and does
                        // not change the result.
                        string tdsql = "DBCC SHRINKFILE (N'" + sNewDbName.Replace("'", "''") + "_log' , 0, TRUNCATEONLY)";
                        cmd.CommandText = tdsql;
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            sts("Error shrinking log file: " + ex.Message + "\r\n");
                        }

                        // Pauses three seconds after each table, so copying 20 tables adds a full
                        // minute.
                        Thread.Sleep(3000);
                    }
                }
                // False if any table insert failed. Shrink failures don't count.
                return res;
            }
            catch (Exception e)
            {
                sts("Error: " + e.Message);
                wError(e);
                return false;
            }
        }

        public bool CopyDb(PSVDBType srcDbType, string srcConnString, PSVDBType destDbType, string destConnString)
        {
            // Passes a null exclusion list, so every table that both databases share is copied.
            return CopyDb(srcDbType, srcConnString, destDbType, destConnString, null);
        }

        /// <summary>
        /// Copies the data from a database to another database.
        /// The two databases can be of different types.
        /// For example: from MS SQL Server to MS Access.
        /// The destination database must exist with its schema already 
        /// set up prior to calling this method.
        /// </summary>
        public bool CopyDb(PSVDBType srcDbType, string srcConnString, PSVDBType destDbType, 
            string destConnString, List<string> excludedTableNames)
        {
            // Only the SQLOLEDB provider keyword is removed here.
            srcConnString = srcConnString.Replace("Provider=SQLOLEDB;", "");
            destConnString = destConnString.Replace("Provider=SQLOLEDB;", "");
            if (srcDbType.ToString() != destDbType.ToString())
                sts("Copying the data from the " + srcDbType.ToString() +
                    " database to the " + destDbType.ToString() + " database...");
            else
                sts("Copying the data from the database...");
            sts(" "); //print empty line

            try
            {
                // Both schemas are loaded first, and the table and field lists they hold drive the
                // loops below.
                DbSchema dStructSrc = DbSchema.LoadSchema(srcDbType, srcConnString);
                DbSchema dStructDest = DbSchema.LoadSchema(destDbType, destConnString);

                //Create connection object and ALWAYS RELEASE IT after use.
                ObtavelDatabase srcDb = ObtavelDatabase.Load(srcConnString, srcDbType);
                try
                {
                    //Create connection object and ALWAYS RELEASE IT after use.
                    ObtavelDatabase destDb = ObtavelDatabase.Load(destConnString, destDbType);
                    try
                    {
                        // Perform the copy operation for each table
                        // found in both the source and the destination database.
                        foreach (DbTable dbtDest in dStructDest.Tables)
                        {
                            foreach (DbTable dbtSrc in dStructSrc.Tables)
                            {
                                if (dbtSrc.name != dbtDest.name)
                                {
                                    continue;
                                }

                                //Clear records, if any, from the destination table
                                //before copying operation begins.
                                sts("Deleting records, if any, from table '" + dbtDest.name +
                                    "' in the destination database...");
                                // This runs before the exclusion and field checks, so an excluded
                                // table, or one whose fields don't match, ends up emptied and not
                                // refilled.
                                destDb.DotSql.Delete.Tbl(dbtDest.name).Exec();

                                // Excluded tables are only emptied. All other tables go on to the
                                // field check and the copy.
                                if (excludedTableNames == null ||
                                    !excludedTableNames.Contains(dbtDest.name))
                                {
                                    sts("Copying table '" + dbtDest.name + "'...");

                                    // make sure destination table has all fields from source table
                                    string strInvalidFieldNames = null;
                                    // Every source field must exist in the destination with the
                                    // same type. Extra destination fields are allowed.
                                    bool bRightFields = true;
                                    foreach (DbField dbfSrc in dbtSrc.Fields)
                                    {
                                        //for tables we are looping through, make sure it contains the same fields.
                                        bool bFound = false;
                                        foreach (DbField dbfDest in dbtDest.Fields)
                                        {
                                            // A source field matches only if some destination
                                            // field has the same name, ignoring case, and the same
                                            // DType.
                                            if (string.Compare(dbfDest.name, dbfSrc.name, StringComparison.InvariantCultureIgnoreCase) == 0 && 	// '=='
                                                dbfDest.type == dbfSrc.type)
                                            {
                                                bFound = true;
                                                break;
                                            }                                        
                                        }

                                        if (!bFound)
                                        {
                                            bRightFields = false;
                                            // The loop stops at the first mismatch, so this string
                                            // holds a single field name.
                                            strInvalidFieldNames += (strInvalidFieldNames != null ? "," : null) + dbfSrc.name;
                                            break;
                                        }
                                    }

                                    if (!bRightFields)
                                    {
                                        string strInfo = "Warning: May not be able to copy data " +
                                            "because the source table [" + dbtSrc.name + "] contains field(s) [" +
                                            strInvalidFieldNames + "] that not found or not the same data type " +
                                            "in the destination table.";
                                        TraceUtil.LogMessage(strInfo);
                                        sts(strInfo);
                                        sts(" "); //print empty line

                                        // Leaves the source-table loop, so "Done." is not printed
                                        // and the copy moves on to the next destination table.
                                        break;
                                    }

                                    // Opens a reader over the whole source table. Its rows are
                                    // then read through srcDb.Reader.
                                    srcDb.DotSql.Select.All.From.Tbl(dbtDest.name).GetReader();

                                    //The ordering of the fields is critical:
                                    //values are set by their index in the source table's field list.
                                    DotSqlBuilder bldInsertSql = destDb.Insert(dbtDest.name, dbtSrc.Fields);

                                    int cnt1 = 0;
                                    while (srcDb.Reader.Read())
                                    {
                                        int idx = 0;
                                        foreach (DbField dbfSrc in dbtSrc.Fields)
                                        {
                                            // Values are fetched by column name, so the physical
                                            // column order of the source does not matter.
                                            object srcVal = srcDb.Reader[dbfSrc.name];
                                            //copy string values up to the maximum string length of the destination database
                                            //to prevent "string or binary data would be truncated" error
                                            if (dbfSrc.type == DType.STRING && !object.ReferenceEquals(srcVal, System.DBNull.Value))
                                            {
                                                // Non-null strings are cut to destDb.MaxStrLen.
                                                // DBNull is passed through unchanged.
                                                srcVal = ((string) srcVal).Left(destDb.MaxStrLen);                                            
                                            }

                                            bldInsertSql.UpdateVal(idx++, srcVal);
                                        }
                                        
                                        // One INSERT is executed per source row.
                                        bldInsertSql.Exec();

                                        // cnt1 is checked before it is incremented, so "10000
                                        // records copied so far" appears after the 10001st row.
                                        // The first condition keeps the message from firing on the
                                        // first row, when cnt1 is 0.
                                        if (cnt1 >= 10000 && cnt1 % 10000 == 0)
                                            sts(cnt1.ToString() + " records copied so far...");
                                        cnt1++;
                                    }

                                    // The reader and source connection are closed after each
                                    // table, before the next table's reader is opened.
                                    srcDb.Reader.Close();
                                    srcDb.Connection.Close();

                                    sts((cnt1).ToString() + " records copied.");
                                }

                                sts("Done.");
                                sts(" "); //print empty line

                               // Once the matching source table has been handled, the search over
                               // source tables stops.
                               break;
                            }
                        }
                    }
                    finally
                    {
                        // Dispose runs even when a table copy throws.
                        if (destDb != null) destDb.Dispose();
                    }

                    //release objects for source db
                    if (!srcDb.Reader.IsClosed)
                    {
                        srcDb.Reader.Close();
                    }
                    if (srcDb.Connection.State == ConnectionState.Open)
                    {
                        srcDb.Connection.Close();
                    }
                }
                finally
                {
                    // The source database is disposed on every path, including exceptions thrown
                    // from the destination block.
                    if (srcDb != null) srcDb.Dispose();
                }
                sts("Database copy completed.");
                sts(" "); //print empty line 
                
                return true;

            }
            catch (Exception e)
            {
                // Any exception ends the rest of the copy, and the destination may already hold
                // some copied tables.
                wError(e);
                return false;
            }
        }

        /// <summary>
        /// Synchronizes the target (to be modified) database ( pointed to by "sConnection" )
        /// to the template database
        /// </summary>
        /// <param name="templateDbType">The template database type -PSVDBType</param>
        /// <param name="templatePath">The template database path</param>
        /// <param name="dbType">The target database type - PSVDBType </param>
        /// <param name="sConnection">The target database connection string </param>
        /// <param name="createIndexes">Set true for index creation</param>
        /// <returns></returns>
        public bool SynchronizeSchemas(PSVDBType templateDbType, string templatePath,
            PSVDBType dbType, string sConnection, bool createIndexes)
        {
            // Objects absent from the template are kept.
            return SynchronizeSchemas(templateDbType, templatePath, dbType, sConnection, createIndexes, false);
        }

        public bool SynchronizeSchemas(PSVDBType templateDbType, string templatePath,
            PSVDBType dbType, string sConnection)
        {
            // By default indexes are created and objects absent from the template are kept.
            return SynchronizeSchemas(templateDbType, templatePath, dbType, sConnection, true);
        }



        /// <summary>
        /// Loads the template schema from the source chosen by templateDbType and the target schema
        /// from the live database. UpdateTargetSchema then creates tables and columns, alters
        /// changed columns, drops mismatched indexes and recreates missing ones. dropOldObjects
        /// additionally drops target tables and columns absent from the template. Exceptions raised
        /// while loading reach the caller, while failures inside UpdateTargetSchema come back as
        /// false.
        /// </summary>
        public bool SynchronizeSchemas(PSVDBType templateDbType, string templatePath,
            PSVDBType dbType, string sConnection, bool createIndexes, bool dropOldObjects)
        {
            try
            {
                DbSchema dTemplateSchema = null;

                switch (templateDbType)
                {
                    case PSVDBType.MsAccess:

                        //Removing the "Mode=Share Deny None" argument avoids an ArgumentException
                        //("Format of the initialization string does not conform to specification").
                        dTemplateSchema = DbSchema.LoadSchemaAccess(ObtavelDatabaseAccess.GetConnectionString(templatePath).
                            Replace("Mode=Share Deny None;", string.Empty));

                        break;
                    case PSVDBType.CSharp:

                        // The callback receives the target's database type, not the template's.
                        dTemplateSchema = LoadSchemaCSharpCallback.Invoke(dbType);
                        
                        break;
                    case PSVDBType.Xml:

                        dTemplateSchema = DbSchema.LoadSchemaXml(templatePath);

                        break;
                    default:
                        // Any other template type is rejected.
                        throw new NotSupportedException("This database type is not supported as a template database.");
                }

                // A null schema from any loader is turned into an exception, which the handler
                // below passes on to the caller.
                if (dTemplateSchema == null)
                    throw new Exception("Loading template database schema failed");

                DbSchema dTargetSchema = DbSchema.LoadSchema(dbType, sConnection);

                if (dTargetSchema == null)
                    throw new Exception("loading target database schema failed");

                // Here tables are always created and mismatched indexes always dropped. Only index
                // creation and dropping of old objects are left to the caller.
                bool res = UpdateTargetSchema(dTemplateSchema, dTargetSchema, dbType, 
                    sConnection, true, createIndexes, true, dropOldObjects);

                return res;

            }
            catch (Exception e)
            {
                // Rethrows, so load failures surface as exceptions instead of a false return.
                throw e;
            }
        }

        /// <summary>
        /// Builds a Jet 4.0 OLE DB connection string in shared mode, with the database password
        /// formed by joining a and b.
        /// </summary>
        public static string GetAccessConnectionString(string path)
        {
            // new CE4 password...
            String a = "<ACCESS_DB_PASSWORD_PART1>";
            String b = "<ACCESS_DB_PASSWORD_PART2>";

            return "Provider=Microsoft.Jet.OLEDB.4.0; Mode=Share Deny None; Data Source=" + path +
                ";Jet OLEDB:Database Password=" + a + b + ";";
            
        }

        /// <summary>
        /// Max Database Size is given in megabytes. The path is wrapped in single quotes so it may
        /// contain spaces.
        /// </summary>
        public static string GetSqlCompactConnectionString(string path)
        {
            // Create SQL CE connection string...
            return string.Format("Data Source='{0}'; Max Database Size=4091;", path);
        }

        /// <summary>
        /// Turns any exception from ExecSql into a logged false return. Callers can then combine
        /// results with &amp;= and carry on with the remaining statements.
        /// </summary>
        public bool ExecSqlLog(ObtavelDatabase pdb, string sql)
        {
            try
            {
                pdb.ExecSql(sql, 0);
                return true;
            }
            catch (Exception e)
            {
                w("SQL: " + sql + "\r\nError: " + e.Message);
                wError(e);
                return false;
            }
        }

        #region SQL Definition Support
        //used only on server databases
        public static string FieldList2CSV(PSVDBType dbType, List<string> lst)
        {
            string s = null;
            foreach (string field in lst)
            {
                if (s != null) s += ",";
                s += FieldName(dbType, field);
            }
            return s;
        }
        /// <summary>
        /// SqlServer gets a [dbo]. schema prefix, as in "[dbo].[Orders]". MySql gets backticks, as
        /// in "`Orders`". Every other type gets plain brackets.
        /// </summary>
        public static string TableName(PSVDBType dbType, string name) {

            string bracket = "";
            if (dbType == PSVDBType.SqlServer)
            {
                //for sql 2005+, we may want to append a dbo. prefix to the table name
                bracket = "[dbo].";
            }
            if (dbType == PSVDBType.MySql)
            {
                //backtick AND NOT single-quote 'cause MySQL can't parse it.
                bracket += "`" + name + "`";
            }
            else
            {
                bracket += "[" + name + "]";
            }

            return bracket;
        }

        // works for Index and Field
        public static string ObjectName(PSVDBType dbType, string name)
        {
            if (dbType == PSVDBType.MySql)
            {
                //backtick AND NOT single-quotes 'cause MySQL can't parse it.
                return "`" + name + "`";
            }

            return "[" + name + "]";
        }

        /// <summary>
        /// The trailing space lets a type name be appended directly, as in "[Qty] " followed by the
        /// result of GetTypeName.
        /// </summary>
        public static string FieldName(PSVDBType dbType, string name)
        {
            if (dbType == PSVDBType.MySql)
            {
                return "`" + name + "` ";
            }

            return "[" + name + "] ";
        }

        #endregion // End of SQL Definition Support

        /// <summary>
        /// Updates the target schema (the database to be modified) pointed to by 
        /// sConnection string using the referenced-source schema dTables0.
        /// This is also the core functionality of the whole Database Structure Synchronization process.
        /// For now, there is no support for Triggers, Views and other objects.
        /// </summary>
        /// <param name="dTables0">Referenced schema which is also the template database</param>
        /// <param name="dTables1">Target schema and the target database is the database to be modified.</param>
        /// <param name="dbType">The target database type</param>
        /// <param name="sConnection">Target database connection string</param>
        /// <param name="bCreateTables">Indicates whether or not tables to be created in the target database</param>
        /// <param name="bCreateIndexes">Indicates whether or not indices to be created in the target database</param>
        /// <param name="bDropIndexes">Indicates if the indices from the target database should be dropped</param>
        /// <param name="bDropOldData">Indicates if the data from the target schema should be dropped</param>
        /// <returns>Returns true if specified operation/-s were/was carried out successfully; otherwise false</returns>
        public bool UpdateTargetSchema(
            DbSchema dTables0, DbSchema dTables1,
            PSVDBType dbType, string sConnection,
            bool bCreateTables, bool bCreateIndexes, 
            bool bDropIndexes, bool bDropOldData)
        {
            // Holds the statement being built, which is reused for every DDL command below.
            string strSqlQuery = null;
            bool result = true;

            try
            {
                // Managed providers reject OLE DB Provider keywords, so each type's provider
                // prefix is stripped.
                if (dbType == PSVDBType.SqlServer)
                    sConnection = sConnection.Replace("Provider=SQLOLEDB;", "");

                if (dbType == PSVDBType.SqlCompact)
                    sConnection = sConnection.Replace("Provider=Microsoft.SQLSERVER.MOBILE.OLEDB.3.0;", "");
                
                // One connection serves all the DDL and is disposed when the method returns or
                // throws.
                using (ObtavelDatabase pdb = ObtavelDatabase.Load(sConnection, dbType))
                {
                    //delete any tables not found in template
                    if (bDropOldData)
                    {
                        // Target tables missing from the template are dropped, along with their
                        // data, before any other change.
                        foreach (DbTable dbt in dTables1.Tables)
                        {
                            if (!dTables0.ContainsTable(dbt.name))
                            {
                                //drop table
                                strSqlQuery = "DROP TABLE " + TableName(dbType, dbt.name);
                                result &= ExecSqlLog(pdb, strSqlQuery);
                            }
                        }
                    }

                    //for each table, check structures are a match
                    foreach (DbTable dbtSrc in dTables0.Tables)
                    {
                        DbTable dbtDest = null;

                        //When "dbtDest" is null after calling TryGetTable(), it means the table
                        //is not found in the specified DbSchema object. 
                        if (!dTables1.TryGetTable(dbtSrc.name.ToUpper(System.Globalization.CultureInfo.InvariantCulture), out dbtDest))
                        {
                            if (bCreateTables)
                            {
                                // create a new table
                                strSqlQuery = "CREATE TABLE " +
                                    TableName(dbType, dbtSrc.name);

                                // bFirstField becomes true after the first column is written. It
                                // chooses between " (" before the first column and "," before the
                                // rest, giving for example "CREATE TABLE [dbo].[T] ([A] ... NOT
                                // NULL,[B] ... NULL)".
                                bool bFirstField = false;
                                foreach (DbField dbfSrc in dbtSrc.Fields)
                                {
                                    if (bFirstField)
                                        strSqlQuery += ",";
                                    else
                                        strSqlQuery += " (";
                                    strSqlQuery += FieldName(dbType, dbfSrc.name);
                                    strSqlQuery += DbSchema.GetTypeName(dbfSrc.type, dbfSrc.maxLen, dbType);
                                    strSqlQuery += dbfSrc.nullable ? " NULL" : " NOT NULL";
                                    bFirstField = true;
                                }
                                strSqlQuery += ")";

                                result &= ExecSqlLog(pdb, strSqlQuery);
                            }
                        } //End: if (!dTables1.TryGetTable(...
                        else //the table exists; make its structure match the template
                        {
                            //if the table name is already found, check it for indexes and drop if necessary
                            if (bDropIndexes)
                            {
                                // A target index is dropped when no template index covers the same
                                // columns, or when one does but differs in its primary key or
                                // unique flag. The index can then be recreated below with the
                                // template's flags.
                                foreach (DbIndex dbi in dbtDest.Indexes)
                                {
                                    bool bDrop = false;
                                    if (!dbtSrc.ContainsIndex(dbi.IndexKey))
                                        bDrop = true;
                                    else
                                    {
                                        DbIndex template_index = dbtSrc.GetIndex(dbi.IndexKey);
                                        if ((template_index.bPrimaryKey != dbi.bPrimaryKey) ||
                                            (template_index.bUnique != dbi.bUnique))
                                            bDrop = true;
                                    }

                                    if (bDrop)
                                    {
                                        //drop index
                                        if (dbi.bPrimaryKey)
                                        {
                                            strSqlQuery = "ALTER TABLE " + TableName(dbType, dbtDest.name) +
                                                " DROP CONSTRAINT ";
                                            // For Access, the constraint is named PRIMARYKEY
                                            // literally.
                                            if (dbType == PSVDBType.MsAccess)
                                            {
                                                strSqlQuery += " PRIMARYKEY ";
                                            }
                                            else if (dbType == PSVDBType.SqlServer || dbType == PSVDBType.SqlCompact)
                                            {
                                                // get the pk name, example 'PK__valtable__7F71B025'
                                                string qry = "SELECT DISTINCT cu.CONSTRAINT_NAME " +
                                                    "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE cu " +
                                                    "WHERE EXISTS ( " +
                                                    "SELECT tc.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc " +
                                                    "WHERE	tc.TABLE_NAME = '" + dbtDest.name.Replace("'", "''") +
                                                    "' AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND tc.CONSTRAINT_NAME = cu.CONSTRAINT_NAME)";
                                                try
                                                {
                                                    string ret = (string)pdb.ExecSqlScalar(qry);
                                                    if (ret != null && ret != "")
                                                    {
                                                        strSqlQuery += ret;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    w("SQL: " + qry + "\r\nError: " + ex.Message);
                                                    wError(ex);
                                                }
                                            }

                                            else
                                            {
                                                // For other types the statement ends in PRIMARY KEY
                                                // in place of a constraint name.
                                                strSqlQuery += " PRIMARY KEY";
                                            }
                                        }
                                        else
                                        {
                                            strSqlQuery = "DROP INDEX ";
                                            if (dbType == PSVDBType.SqlServer || dbType == PSVDBType.SqlCompact)
                                            {
                                                // The SQL Server form is DROP INDEX
                                                // [dbo].[Table].[Index].
                                                strSqlQuery +=
                                                    TableName(dbType, dbtSrc.name) + "." + ObjectName(dbType, dbi.sName);
                                            }
                                            else if (dbType == PSVDBType.MsAccess)
                                            {
                                                // The Access form is DROP INDEX [Index] ON [Table].
                                                strSqlQuery +=
                                                    TableName(dbType, dbi.sName) + " ON " + TableName(dbType, dbtSrc.name);
                                            }
                                            else
                                            {
                                                // Caught by the outer handler, which ends the whole
                                                // update with false.
                                                throw new Exception("unsupported db");
                                            }
                                        }

                                        // A null name marks the index as dropped, so the
                                        // index-creation step below treats its key as missing and
                                        // recreates it. This is set whether or not the DROP
                                        // succeeds.
                                        dbi.sName = null;
                                        result &= ExecSqlLog(pdb, strSqlQuery);
                                    } //END: if (bDrop)
                                } //End: foreach (DbIndex dbi in dbtDest.Indexes)
                            } //End: if (bDropIndexes)...

                            //End of drop indexes

                            //delete any unused columns
                            if (bDropOldData)
                            {
                                // Columns absent from the template are dropped, together with
                                // their data.
                                foreach (DbField dbf1 in dbtDest.Fields)
                                {
                                    if (!dbtSrc.ContainsField(dbf1.name))
                                    {
                                        //drop column
                                        strSqlQuery = "ALTER TABLE " + TableName(dbType, dbtDest.name) +
                                            " DROP COLUMN " + FieldName(dbType, dbf1.name);

                                        result &= ExecSqlLog(pdb, strSqlQuery);
                                    }
                                }
                            }

                            //End of column drops

                            //check for new columns or resized/nullified columns
                            if (bCreateTables)
                            {
                                foreach (DbField dbf0 in dbtSrc.Fields)
                                {
                                    DbField dbf1;
                                    // Missing columns are added with the template's type, length
                                    // and nullability.
                                    if (!dbtDest.TryGetField(dbf0.name, out dbf1))
                                    {
                                        strSqlQuery = "ALTER TABLE " + TableName(dbType, dbtDest.name) + " ADD " + FieldName(dbType, dbf0.name);
                                        strSqlQuery += " " + DbSchema.GetTypeName(dbf0.type, dbf0.maxLen, dbType);
                                        if (dbf0.nullable) strSqlQuery += " NULL";
                                        else strSqlQuery += " NOT NULL";

                                        result &= ExecSqlLog(pdb, strSqlQuery);
                                    }
                                    else if (dbf0.nullable != dbf1.nullable || 
                                        (dbf0.type == DType.STRING && dbf0.maxLen != dbf1.maxLen || dbf0.type != dbf1.type))
                                    {
                                        //alter a column
                                        strSqlQuery = "ALTER TABLE " + TableName(dbType, dbtDest.name);
                                        // MySql uses MODIFY where the other types use ALTER
                                        // COLUMN.
                                        if (dbType == PSVDBType.MySql)
                                        {
                                            strSqlQuery += " MODIFY ";
                                        }
                                        else
                                        {
                                            strSqlQuery += " ALTER COLUMN ";
                                        }
                                        strSqlQuery += FieldName(dbType, dbf0.name);
                                        string sTypeName = DbSchema.GetTypeName(dbf0.type, dbf0.maxLen, dbType);
                                        strSqlQuery += sTypeName;
                                        if (dbf0.nullable) strSqlQuery += " NULL";
                                        else strSqlQuery += " NOT NULL";

                                        //Ignore failures when altering TEXT columns.
                                        bool r = ExecSqlLog(pdb, strSqlQuery);
                                        // A failed ALTER on a TEXT column is still logged but does
                                        // not make the result false.
                                        if (sTypeName != "TEXT")
                                            result &= r;
                                    } //END ELSE-If-Statement
                                } // END "foreach (DbField dbf0.." Loop
                            } //END IF: if (bCreateTables)...
                        }

                        //Now we are back to the source table iteration ...

                        //check for missing/unmatched indexes
                        if (bCreateIndexes)
                        {
                            // Runs for new and existing tables alike. A template index is created
                            // when the target table was just created, has no index on the same
                            // columns, or had that index dropped above.
                            foreach (DbIndex dbi1 in dbtSrc.Indexes)
                            {
                                //add indexes
                                if (dbtDest == null || !dbtDest.ContainsIndex(dbi1.IndexKey) || 
                                    dbtDest.GetIndex(dbi1.IndexKey).sName == null)
                                {
                                    if (dbi1.bPrimaryKey)
                                    {
                                        // Primary keys are added as an unnamed constraint over the
                                        // index columns.
                                        strSqlQuery = "ALTER TABLE " + TableName(dbType, dbtSrc.name) + " ADD ";
                                        
                                        strSqlQuery += "PRIMARY KEY(" +
                                            FieldList2CSV(dbType, dbi1.lFieldNames) + ")";
                                    }
                                    else
                                    {
                                        strSqlQuery = "CREATE ";
                                        if (dbi1.bUnique) strSqlQuery += " UNIQUE";
                                        // The index is named table + "_" + template index name,
                                        // such as Orders_IX for table Orders and index IX. The
                                        // table is quoted with FieldName, so no dbo prefix is
                                        // added.
                                        strSqlQuery += " INDEX " + ObjectName(dbType, dbtSrc.name + "_" + dbi1.sName) + " ON " + FieldName(dbType, dbtSrc.name) + " (" +
                                            FieldList2CSV(dbType, dbi1.lFieldNames) + ")";
                                    }

                                    result &= ExecSqlLog(pdb, strSqlQuery);
                                }
                            }
                        }
                    }
                    // True only if every statement run through ExecSqlLog succeeded, not counting
                    // TEXT column alterations.
                    return result;
                } //END: "Using(ObtavelDatabase pdb = ObtavelDatabase.Load(sConnection, dbType))"
            }
            catch (Exception e)
            {
                // An error that reaches here stops processing of all remaining tables.
                w("Error: " + e.Message);
                wError(e);

                return false;
            }
        }

        /// <summary>
        /// Drops all indexes and primary keys found in the database;
        /// does nothing if no index is found.
        /// </summary>
        /// <param name="dbType"></param>
        /// <param name="sConn"></param>
        public void DropIndexes(PSVDBType dbType, string sConn) 
        {
            // Only the SQLOLEDB keyword is stripped.
            sConn = sConn.Replace("Provider=SQLOLEDB;", "");
        
            // The schema is first read from the same database, and its index list decides which
            // statements are run.
            DbSchema dTables = DbSchema.LoadSchema(dbType, sConn);

            using (ObtavelDatabase pdb=ObtavelDatabase.Load(sConn, dbType))
            {

                foreach (DbTable dbt in dTables.Tables)
                {
                    foreach (DbIndex dbi in dbt.Indexes)
                    {
                        string strSql;
                        if (dbi.bPrimaryKey)
                        {
                            // Primary key drops follow the same per-type rules as in
                            // UpdateTargetSchema.
                            strSql = "ALTER TABLE " + TableName(dbType, dbt.name) +
                                " DROP CONSTRAINT ";
                            if (dbType == PSVDBType.MsAccess)
                            {
                                strSql += " PRIMARYKEY ";
                            }
                            else if (dbType == PSVDBType.SqlServer || dbType == PSVDBType.SqlCompact)
                            {
                                // get the pk name
                                string qry = "SELECT DISTINCT cu.CONSTRAINT_NAME " +
                                    "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE cu " +
                                    "WHERE EXISTS ( " +
                                    "SELECT tc.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc " +
                                    "WHERE	tc.TABLE_NAME = '" + dbt.name.Replace("'", "''") +
                                    "' AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND tc.CONSTRAINT_NAME = cu.CONSTRAINT_NAME)";
                                try
                                {
                                    string ret = (string)pdb.ExecSqlScalar(qry);
                                    if (ret != null && ret != "")
                                    {
                                        strSql += ret;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    w("SQL: " + qry + "\r\nError: " + ex.Message);
                                    wError(ex);
                                }
                            }
                            else
                            {
                                strSql += " PRIMARY KEY";
                            }
                        }
                        else
                        {
                            // For non-primary indexes, any type other than SqlServer, SqlCompact
                            // or MsAccess throws. That exception leaves the method, since nothing
                            // here catches it.
                            strSql = "DROP INDEX ";
                            if (dbType == PSVDBType.SqlServer || dbType == PSVDBType.SqlCompact)
                            {
                                strSql +=
                                    TableName(dbType, dbt.name) + "." + ObjectName(dbType, dbi.sName);
                            }
                            else if (dbType == PSVDBType.MsAccess)
                            {
                                strSql +=TableName(dbType, dbi.sName) + " ON " + 
                                    TableName(dbType, dbt.name);
                            }
                            else
                                throw new Exception("unsupported db");
                        }
                        // Clears the name only on the freshly loaded schema object, which is not
                        // returned.
                        dbi.sName = null;
                        // The result is ignored, so failed drops are only logged.
                        ExecSqlLog(pdb, strSql);
                    } // End: foreach ( dbi
                }  // End: foreach ( dbt 
            } // End: using
        }
    }
}
