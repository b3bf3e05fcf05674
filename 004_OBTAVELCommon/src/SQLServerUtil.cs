/*
 * Creates a SQL Server database for the program and gives Windows accounts logins and db_owner
 * rights in it. SQLServerUtil works in two ways: it runs a script file split on GO lines through
 * ExecuteBatch, or it builds a list of CREATE DATABASE, ALTER DATABASE and grant statements and
 * runs them one by one through a single PSVDB. Its public methods mostly report failures as
 * returned error text instead of throwing, with an empty string meaning success.
 * LookupNetworkService wraps advapi32 calls that turn an account name into a string SID and back.
 * WindowNetworkUser uses them to find the name of the NetworkService account, which
 * AddSqlNetworkUserPermissions then grants access.
 */
global using SvcAPI = OBTAVEL.Common.LookupNetworkService;
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using PSVCore;

namespace OBTAVEL.Common
{
  public class SQLServerUtil
  {
    /// <summary>
    /// Runs the fixed create script under TargetDirectory\Data and returns ExecuteBatch's error
    /// text; the catch only covers exceptions raised outside ExecuteBatch's own handlers.
    /// </summary>
    public static string CreateDatabase(string ConnString, string TargetDirectory)
    {
      string ret = "";
      try
      {
        ret = ExecuteBatch(ConnString, TargetDirectory + @"\Data\PSVSQLDBCreate.sql");
      }
      catch (Exception ex)
      {
        ret = "Error creating database: " + ex.Message;
      }
      return ret;
    }

    /// <summary>
    /// Doubles each single quote so the value stays inside a '...' literal, e.g. a'b becomes a''b;
    /// null stays null, which C# concatenation turns into nothing.
    /// </summary>
    private static string SqlQuote(string value)
    {
      return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Doubles each closing bracket so the value stays inside a [...] identifier, e.g. x]y becomes
    /// x]]y.
    /// </summary>
    private static string SqlBracket(string value)
    {
      return value == null ? null : value.Replace("]", "]]");
    }

    /// <summary>
    /// Used to create runtime user (a.k.a. PIA user)
    /// </summary>
    /// <param name="ConnString"></param>
    /// <param name="dbName"></param>
    /// <param name="sLogin"></param>
    /// <param name="sPwd"></param>
    /// <returns>Error</returns>
    public static string CreateUser(string ConnString, string dbName, string sLogin, string sPwd)
    {
      // Runs every step on one PSVDB in this order: set the password or create the login, grant
      // database access, add the role, add dbcreator, drop sysadmin. Messages are appended with no
      // separator between them.
      using (PSVDB pdb = new PSVDB(ConnString, PSVCore.PSVDBType.SQL))
      {
        string sSQL = "";
        string errors = "";
        // When the login exists only its password is changed, and a failure there returns at once
        // and skips every grant below; later failures only accumulate.
        if (LoginExists(pdb, sLogin))
        {
          // User exists
          sSQL = "EXEC sp_password @loginame = '" + SqlQuote(sLogin) + "',  @new = '" + SqlQuote(sPwd) + "'";
          try
          {
            pdb.db.ExecSql(sSQL);
          }
          catch (Exception e)
          {
            Engine.LogError(e);
            return "Error assigning new password to runtime user: " + e.Message;
          }
        }
        else
        {
          //create the OBTAVEL runtime user
          sSQL = "EXEC master.dbo.sp_addlogin @loginame = N'" + SqlQuote(sLogin) + "', @passwd = N'" + SqlQuote(sPwd) + "', @defdb = N'" + SqlQuote(dbName) + "'";
          try
          {
            pdb.db.ExecSql(sSQL);
          }
          catch (OleDbException oex)
          {
            // Only OleDbException is caught in these steps, so any other exception type leaves
            // CreateUser, with the using block still disposing pdb.
            if (oex.ErrorCode != unchecked((int)0x80040E14)) // Don't care about if user already exists
              errors += oex.Message;
          }
        }

        // USE and EXEC go in one batch so that sp_grantdbaccess runs inside dbName rather than in
        // the connection's current database.
        sSQL = "USE [" + SqlBracket(dbName) + "] ";
        sSQL += "EXEC dbo.sp_grantdbaccess @loginame = N'" + SqlQuote(sLogin) + "', @name_in_db = N'" + SqlQuote(sLogin) + "'";
        try
        {
          pdb.db.ExecSql(sSQL);
        }
        catch (OleDbException oex)
        {
          if (oex.ErrorCode != unchecked((int)0x80040E14)) // Don't care about if user already exists
            errors += oex.Message;
        }

        // Role names are fixed literals, so they are placed into the statement without SqlQuote.
        string[] dbRoles = new string[] { "db_owner" };
        // Hardening SQL Server: assign ONLY db_owner to the user
        foreach (string dbRole in dbRoles)
        {
          sSQL = "USE [" + SqlBracket(dbName) + "] ";
          sSQL += "EXEC sp_addrolemember N'" + dbRole + "', N'" + SqlQuote(sLogin) + "'";
          try
          {
            pdb.db.ExecSql(sSQL);
          }
          catch (OleDbException oex)
          {
            if (oex.ErrorCode != unchecked((int)0x80040E14)) // Don't care about if user already exists
              errors += oex.Message;
          }
        }

        sSQL = "EXEC master..sp_addsrvrolemember @loginame = N'" + SqlQuote(sLogin) + "', @rolename = N'dbcreator'";
        try
        {
          pdb.db.ExecSql(sSQL);
        }
        catch (OleDbException oex)
        {
          if (oex.ErrorCode != unchecked((int)0x80040E14)) // Don't care about if user already exists
            errors += oex.Message;
        }

        // Any failure is ignored here, including the case where the login was never in sysadmin.
        sSQL = "EXEC master..sp_dropsrvrolemember @loginame = N'" + SqlQuote(sLogin) + "', @rolename = N'sysadmin'";
        try
        {
          pdb.db.ExecSql(sSQL);
        }
        catch
        {
          // Don't care about any errors here...just want to remove the user from the sysadmin group.
        }

        // Empty when every step succeeded or failed only with the ignored error code.
        return errors.ToString();
      }
    }

    /// <summary>
    /// Runs sp_helplogins and compares the first row's LoginName with sLoginName, ignoring case;
    /// any exception is logged as info and read as "not found", which sends CreateUser down the
    /// create path.
    /// </summary>
    private static bool LoginExists(PSVDB pdb, string sLoginName)
    {
      try
      {
        string sSQL = @" EXEC sp_helplogins '" + SqlQuote(sLoginName) + "'";
        // The && order means Read and ReadStrN are only reached when GetReader returned a reader.
        if ((pdb.db.GetReader(sSQL) != null) && pdb.db.Read() && (String.Compare(pdb.db.ReadStrN("LoginName"), sLoginName, true) == 0))
        {
          return true;
        }
      }
      catch (Exception ex)
      {
        Engine.LogMessage("Info: " + ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Builds the full create/configure/grant script as a list and runs it on one connection.
    /// dbName is escaped for the brackets and quotes it is placed into.
    /// </summary>
    public static string CreateDatabase(string ConnString, string TargetDirectory, string dbName)
    {
      // Used as the domain part of the ASPNET account; if the lookup fails it is empty and the
      // account becomes \ASPNET.
      string computerName = GetComputerName();
      List<string> lSQL = new List<string>();

      AddSqlCreateDatabase(TargetDirectory, dbName, lSQL);

      AddSqlSetDbProperties(dbName, lSQL);

      // Marker, not SQL: RunSqlStatements returns errors only from the entries before it, so
      // failures of the USE and grant statements below are logged but not returned.
      lSQL.Add("#");
      // A separate list entry, so the grants that follow depend on PSVDB keeping the same session
      // between ExecSql calls.
      lSQL.Add("USE [" + SqlBracket(dbName) + "] ");

      AddSqlDomainUserPermissions(lSQL, dbName, computerName, "ASPNET");

      AddSqlDomainUserPermissions(lSQL, dbName, "NT AUTHORITY", "SYSTEM");

      AddSqlNetworkUserPermissions(dbName, lSQL);

      using (PSVDB pdb = new PSVDB(ConnString, PSVCore.PSVDBType.SQL))
      {
        // Each statement runs on its own, so a failed statement does not stop the ones after it.
        return RunSqlStatements(pdb, lSQL);
      }
    }

    /// <summary>
    /// Returns an empty string after logging the exception if the machine name cannot be read.
    /// </summary>
    private static string GetComputerName()
    {
      var machineName = "";

      try
      {
        machineName = System.Environment.MachineName;
      }
      catch (Exception ex)
      {
        PSVCore.TraceUtil.LogError(ex);
      }

      return machineName;
    }

    /// <summary>
    /// Without a directory the plain CREATE DATABASE lets the server choose file locations. With
    /// one, it trims spaces and one trailing backslash, so "C:\Data\ " gives C:\Data\name.mdf and
    /// C:\Data\name_log.ldf, each 10MB and growing by 10MB.
    /// </summary>
    private static void AddSqlCreateDatabase(string TargetDirectory, string dbName, List<string> lSQL)
    {
      string sSQL = "CREATE DATABASE [" + SqlBracket(dbName) + "]";

      if (TargetDirectory != null && TargetDirectory.Trim() != "")
      {
        TargetDirectory = TargetDirectory.Trim();

        // Only one trailing backslash is removed, so "C:\Data\\" becomes "C:\Data\".
        if (TargetDirectory.LastIndexOf(@"\") == (TargetDirectory.Length - 1))
        {
          TargetDirectory = TargetDirectory.Substring(0, (TargetDirectory.Length - 1));
        }

        string dataFile = TargetDirectory + @"\" + dbName + ".mdf";
        string logFile = TargetDirectory + @"\" + dbName + @"_log.ldf";

        TraceUtil.InstanceLogTrace("== SQL Create Database: Target Directory = " + TargetDirectory);

        // The logical names are bracket-escaped and the physical paths quote-escaped; the log's
        // logical name is dbName plus _log, escaped as a whole.
        sSQL += "\r\n ON \r\n( NAME = [" + SqlBracket(dbName) + "],\r\n   FILENAME = '" + SqlQuote(dataFile) + "',\r\n   SIZE = 10MB,\r\n   FILEGROWTH = 10MB )\r\nLOG ON\r\n( NAME = [" + SqlBracket(dbName + "_log") + "],\r\n   FILENAME = '" + SqlQuote(logFile) + "',\r\n   SIZE = 10MB,\r\n   FILEGROWTH = 10MB )";
      }

      lSQL.Add(sSQL);
    }

    #region Add Sql Set Db Properties
    /// <summary>
    /// Adds to the list of sql statements to execute the statements needed
    /// to set and optimize the newly created OBTAVEL sql database
    /// </summary>
    /// <param name="dbName">the name of the obtavel database</param>
    /// <param name="lSQL">the sql statements</param>
    private static void AddSqlSetDbProperties(string dbName, List<string> lSQL)
    {
      // Escaped once here so every ALTER below uses the bracket-safe name; these statements come
      // before the "#" marker, so their failures are returned to the caller.
      dbName = SqlBracket(dbName);
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET AUTO_CLOSE OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET RECOVERY SIMPLE");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET TORN_PAGE_DETECTION ON");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET READ_WRITE");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET MULTI_USER");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET AUTO_SHRINK ON");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET ANSI_NULL_DEFAULT OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET RECURSIVE_TRIGGERS OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET ANSI_NULLS OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET CONCAT_NULL_YIELDS_NULL OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET CURSOR_CLOSE_ON_COMMIT OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET CURSOR_DEFAULT GLOBAL");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET QUOTED_IDENTIFIER OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET ANSI_WARNINGS OFF");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET AUTO_CREATE_STATISTICS ON");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET AUTO_UPDATE_STATISTICS ON");
      lSQL.Add("ALTER DATABASE [" + dbName + "] SET DISABLE_BROKER");
    }

    private static void AddSqlDomainUserPermissions(List<string> lSQL, string dbName, string domainName, string userName)
    {
      string fullName = domainName + @"\" + userName;

      lSQL.Add(
                "DECLARE @domainuser varchar(50)" +
                " SET @domainuser = '" + fullName + "' " +

                " IF NOT EXISTS (select * from master.dbo.syslogins where loginname = @domainuser) " +
                "   EXEC master.dbo.sp_addlogin @loginame = N'" + fullName + "' " +

                " IF NOT EXISTS (select * from master.dbo.syslogins where loginname = @domainuser) " +
                "    EXEC sp_grantdbaccess @domainuser, N'" + userName + "' " +

                " EXEC sp_grantlogin @domainuser " +
                " EXEC sp_defaultdb @domainuser, N'" + SqlQuote(dbName) + "'" +
                " EXEC sp_defaultlanguage @domainuser, N'us_english'");

      lSQL.Add(
                "DECLARE @domainuser varchar(50)" +
                " SET @domainuser = '" + fullName + "' " +
                " EXEC sp_grantdbaccess @domainuser, N'" + userName + "' ");

      lSQL.Add(" EXEC sp_addrolemember N'db_owner', N'" + userName + "' ");
    }

    /// <summary>
    /// Asks WindowNetworkUser for the domain-qualified NetworkService name; if that lookup fails
    /// the name is empty and the statements are still added with it. Creating WindowNetworkUser
    /// also runs its constructor, which looks up the short name too.
    /// </summary>
    private static void AddSqlNetworkUserPermissions(string dbName, List<string> lSQL)
    {
      WindowNetworkUser wnuNetworkUser = new WindowNetworkUser();
      string networkUser = wnuNetworkUser.NetworkDomainUser;

      TraceUtil.InstanceLogTrace("== SQL Create Database: Domain User = " + networkUser);

      // Login, default database and default language are set only when syslogins has no row with
      // that name, so a second run skips this whole batch.
      lSQL.Add("IF NOT EXISTS (select * from master.dbo.syslogins where loginname = N'" + networkUser + "') " +
                " EXEC sp_grantlogin N'" + networkUser + "' " +
                " EXEC sp_defaultdb N'" + networkUser + "', N'" + SqlQuote(dbName) + "' " +
                " EXEC sp_defaultlanguage N'" + networkUser + "', N'us_english' ");
      // Database access is granted only when sysusers in the current database, chosen by the
      // earlier USE, has no matching row in that uid range.
      lSQL.Add(" IF NOT EXISTS (select * from dbo.sysusers where name = N'" + networkUser + "' and uid < 16382)" +
                " EXEC sp_grantdbaccess N'" + networkUser + "', N'" + networkUser + "' ");
      lSQL.Add(" EXEC sp_addrolemember N'db_owner', N'" + networkUser + "' ");
    }

    /// <summary>
    /// Logs the whole list, then runs each entry in order without stopping. Errors before the "#"
    /// marker are appended with their SQL text; after it they are only logged. An OleDbException
    /// with the code below is never appended but is still logged. Returns an empty string when
    /// nothing was recorded.
    /// </summary>
    private static string RunSqlStatements(PSVDB pdb, List<string> lSQL)
    {
      TraceUtil.InstanceLogTrace("== SQL Create Database:\r\n" + lSQL.Join("\r\n"));

      string errors = "";
      bool isFirstError = true;

      foreach (string sSQL in lSQL)
      {
        // The marker is never sent to the server; any entry equal to "#" would also switch
        // recording off for all later entries.
        if (sSQL == "#")
        {
          isFirstError = false;
          continue;
        }

        try
        {
          pdb.db.ExecSql(sSQL);
        }
        catch (OleDbException oex)
        {
          // Usually means the object already exists
          if (oex.ErrorCode != unchecked((int)0x80040E2F))
          {
            if (isFirstError)
              errors += "\r\nSQL: " + sSQL + "\r\nError: " + oex.Message;
          }
          LogSqlError(sSQL, oex);
        }
        catch (Exception ex)
        {
          if (isFirstError)
            errors += "\r\nSQL: " + sSQL + "\r\nError: " + ex.Message;
          LogSqlError(sSQL, ex);
        }
      }

      if (!string.IsNullOrEmpty(errors))
      {
        TraceUtil.InstanceLogTrace("== SQL Create Database Errors: " + errors);
      }

      return errors;
    }

    /// <summary>
    /// Writes the statement, the message and the stack trace to the trace log; the caller decides
    /// separately whether the error is also returned.
    /// </summary>
    private static void LogSqlError(string sSQL, Exception ex)
    {
      TraceUtil.InstanceLogTrace("== RunSqlStatements()\r\nSQL: " + sSQL + "\r\nError: " + ex.Message + "\r\n" + ex.StackTrace);
    }
    #endregion


    /// <summary>
    /// Execute all batch statements in a file (separated by GO statements) against
    /// a database.
    /// </summary>
    /// <param name="ConnString">The connection string</param>
    /// <param name="ScriptFile">The fully qualified name of the script file</param>
    /// <returns>Empty string if no errors, or error message if errors occurred.</returns>
    public static string ExecuteBatch(string ConnString, string ScriptFile)
    {
      // Reads the file line by line and joins each non-GO line onto the batch with a space, so
      // lines "CREATE TABLE t (a int)" then "GO" send " CREATE TABLE t (a int)". Text after the
      // last GO line is never executed. Each batch's error is appended after a newline; failing to
      // open the connection or the file ends with one "Error creating database" message.
      OleDbConnection oCon = null;
      OleDbCommand Cmd;
      StreamReader ScriptStream = null;
      string sBatch = "";
      string errors = "";

      try
      {
        oCon = new OleDbConnection(ConnString);
        oCon.Open();
        Cmd = new OleDbCommand();
        Cmd.Connection = oCon;
        ScriptStream = new StreamReader(ScriptFile);

        while (ScriptStream.Peek() >= 0)
        {
          string sScriptLine = ScriptStream.ReadLine();
          // ToUpper makes "go" match as well, but a line with spaces around GO does not match and
          // is joined into the batch.
          if (sScriptLine.ToUpper() == "GO")
          {
            try
            {
              Cmd.CommandText = sBatch;
              Cmd.ExecuteNonQuery();
            }

            catch (OleDbException oex)
            {
              // Don't care about warning that the object already exists when creating the db
              if (oex.ErrorCode != unchecked((int)0x80040E2F))
                errors += "\nError executing command: " + oex.Message;
            }

            catch (System.Exception ex)
            {
              errors += "\nError executing command: " + ex.Message;
            }

            // Cleared after success or failure, so each batch starts empty.
            sBatch = "";
          }//go line
          else
          {
            sBatch = sBatch + " " + sScriptLine;
          }
        }
      }
      catch (System.Exception ex)
      {
        errors += "\nError creating database: " + ex.Message;
      }
      finally
      {
        // Closes the connection only if it reached the open state, and the stream only if it was
        // created.
        if (oCon != null)
        {
          if (oCon.State == System.Data.ConnectionState.Open)
          {
            oCon.Close();
          }
        }
        if (ScriptStream != null)
        {
          ScriptStream.Close();
        }
      }
      return errors;
    }

    /// <summary>
    /// Shows the wait cursor, checks sysdatabases for dbName, drops the database if found, then
    /// runs the list-based CreateDatabase. A failed check counts as "not found", so creation is
    /// still attempted. An unexpected exception is shown in a message box and the current error
    /// text is returned.
    /// </summary>
    public static string CreateUpgradeDatabase(string ConnString, string TargetDirectory, string dbName)
    {
      OleDbConnection oCon = null;
      OleDbDataReader rdr = null;
      bool bDBExists = false;
      string error = "";

      try
      {
        Cursor.Current = Cursors.WaitCursor;
        try
        {
          oCon = new OleDbConnection(ConnString);
          oCon.Open();
          OleDbCommand ocmd = new OleDbCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = ?", oCon);
          // OLE DB binds the ? placeholder by position; a null dbName is sent as DBNull, which
          // matches no row.
          ocmd.Parameters.AddWithValue("@name", (object)dbName ?? DBNull.Value);
          rdr = ocmd.ExecuteReader(CommandBehavior.SingleRow);
          if (rdr.Read())
          {
            bDBExists = true;
          }
          else
          {
            bDBExists = false;
          }
        }
        catch
        {
          bDBExists = false;
        }
        finally
        {
          if (rdr != null)
          {
            if (!rdr.IsClosed)
            {
              rdr.Close();
            }
          }
        }

        // The check connection stays open until the outer finally, so it is still open while
        // DropDatabase and CreateDatabase open their own.
        if (bDBExists)
        {
          error = DropDatabase(ConnString, dbName);
          // A failed drop returns before creation; the finally still closes the connection and
          // restores the cursor.
          if (error.Length > 0)
            return error;
        }

        error = CreateDatabase(ConnString, TargetDirectory, dbName);
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("DB Create Error: " + ex.Message);
      }
      finally
      {
        if (oCon != null)
        {
          if (oCon.State == System.Data.ConnectionState.Open)
          {
            oCon.Close();
          }
        }
        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
      }
      return error;
    }

    /// <summary>
    /// Executes a TransactSQL script to kill users assigned to a given database
    /// </summary>
    /// <param name="sConn">Connection to the sql server</param>
    /// <param name="dbName">The database from which to kill users</param>
    public static string KillUsers(string sConn, string dbName)
    {
      // de 17214 & 11619, since we are deleteing the database, we can completely
      // kill any users that might be using it.
      string sSQLTxt = @"
                USE [master]
                declare @execSql varchar(1000), @databaseName varchar(100)   
                set @databaseName = '" + SqlQuote(dbName) + @"'  
                set @execSql = ''    
                select  @execSql = @execSql + 'kill ' + convert(char(10), spid) + ' '  
                from    master.dbo.sysprocesses   
                where   db_name(dbid) = @databaseName   
                     and  
                     DBID <> 0   
                     and  
                     spid <> @@spid   
                exec(@execSql)";
      // The script appends "kill <spid>" for every process whose database is dbName except the
      // current session, then runs the string with exec; char(10) pads each spid, e.g. 53 becomes
      // "kill 53" plus spaces. With no such process the string is empty. Returns the failure
      // message, or an empty string.
      string error = "";
      using (PSVDB pdb = new PSVDB(sConn, PSVCore.PSVDBType.SQL))
      {
        try
        {
          pdb.db.ExecSql(sSQLTxt, 0);
        }
        catch (System.Exception ex)
        {
          error = ex.Message;
        }
        return error;
      }
    }

    /// <summary>
    /// Reads the server's registry settings through xp_instance_regread and prefers DefaultData,
    /// then SQLDataRoot plus \Data, then an empty string. Any exception or an empty result also
    /// yields an empty string.
    /// </summary>
    public static string GetDefaultDataDir(string serverConnStr)
    {
      string sql = @"
                DECLARE @SQLDataRoot NVARCHAR(512)
                DECLARE @DefaultData NVARCHAR(512)
                EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'SOFTWARE\Microsoft\MSSQLServer\Setup', N'SQLDataRoot', @SQLDataRoot OUTPUT
                EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'SOFTWARE\Microsoft\MSSQLServer\MSSQLServer', N'DefaultData', @DefaultData OUTPUT
                SELECT ISNULL(@DefaultData, ISNULL(@SQLDataRoot + N'\Data', N''))";
      try
      {
        using (PSVCore.ObtavelDatabase pdb = PSVCore.ObtavelDatabase.Load(serverConnStr, PSVDBType.SQL))
        {
          pdb.GetReader(sql, 0);

          if (pdb.Reader.Read())
            return pdb.Reader[0].ToString();
        }
      }
      catch
      {
        // Don't want to stop execution if fail
      }

      return "";
    }

    /// <summary>
    /// Disconnects other sessions first; the result of KillUsers is not checked, so the drop is
    /// tried even if that failed.
    /// </summary>
    public static string DropDatabase(string sConn, string dbName)
    {
      // Kill all users connected to the database
      KillUsers(sConn, dbName);

      // USE [master] first so the connection is not using the database being dropped.
      string sSQLTxt = "USE [master] DROP DATABASE [" + SqlBracket(dbName) + "]";
      string error = "";
      using (PSVDB pdb = new PSVDB(sConn, PSVCore.PSVDBType.SQL))
      {
        try
        {
          pdb.db.ExecSql(sSQLTxt, 0);
        }
        catch (System.Exception ex)
        {
          error = ex.Message;
        }
        return error;
      }
    }


    /// <summary>
    /// Returns true when sysdatabases has a row for dbName. Unlike the other methods, exceptions
    /// from opening or querying reach the caller; the finally closes the reader and the connection.
    /// </summary>
    public static bool DatabaseExists(string sConnString, string dbName)
    {
      // Check to see if the database exists in SQL Server.
      // Since SQLOLEDB does not support real connections and sysdatabases query against the master table,
      // the connection string has to change to the normal SQL Server provider.
      if (sConnString.IndexOf("Provider=SQLOLEDB") >= 0)
      {
        // SqlConnection does not accept a Provider keyword in its connection string, so that exact
        // text is removed before use.
        sConnString = sConnString.Replace("Provider=SQLOLEDB", "");
      }

      SqlConnection con = new SqlConnection(sConnString);
      con.Open();
      SqlCommand ocmd = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", con);
      ocmd.Parameters.AddWithValue("@name", (object)dbName ?? DBNull.Value);
      DbDataReader rdr = null;
      bool bDBExists = false;
      try
      {
        rdr = ocmd.ExecuteReader(CommandBehavior.SingleRow);
        if (rdr.Read())
        {
          bDBExists = true;
        }
        else
        {
          bDBExists = false;
        }
      }
      finally
      {
        if (rdr != null)
        {
          rdr.Close();
        }
        con.Close();
      }

      return bDBExists;
    }

    /// <summary>
    /// Same flow as the two-argument CreateDatabase, but runs a different script file under
    /// TargetDirectory\Data.
    /// </summary>
    public static string CreateDatabase1(string ConnString, string TargetDirectory)
    {
      string ret = "";
      try
      {
        ret = ExecuteBatch(ConnString, TargetDirectory + @"\Data\PSVEXPCreate.sql");

      }
      catch (Exception ex)
      {
        ret = "Error creating database: " + ex.Message;
      }
      return ret;
    }

    /// <summary>
    /// Unlike CreateUpgradeDatabase, this closes the check connection before running the script and
    /// never drops anything.
    /// </summary>
    public static string CreateUpgradeDatabase1(string ConnString, string TargetDirectory)
    {
      OleDbConnection oCon = null;
      OleDbDataReader rdr = null;
      bool bDBExists = false;
      string error = "";

      try
      {
        Cursor.Current = Cursors.WaitCursor;
        try
        {
          oCon = new OleDbConnection(ConnString);
          oCon.Open();
          // The database name is fixed as OBTAVEL here. The script runs only when that database
          // is absent, and an existing one is left untouched.
          OleDbCommand ocmd = new OleDbCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = 'OBTAVEL'", oCon);
          rdr = ocmd.ExecuteReader(CommandBehavior.SingleRow);
          if (rdr.Read())
          {
            bDBExists = true;
          }
          else
          {
            bDBExists = false;
          }
        }
        catch
        {
          bDBExists = false;
        }
        finally
        {
          if (rdr != null)
          {
            if (!rdr.IsClosed)
            {
              rdr.Close();
            }
          }
          if (oCon != null)
          {
            if (oCon.State == System.Data.ConnectionState.Open)
            {
              oCon.Close();
            }
          }
        }

        // A failed check counts as absent, so the script still runs in that case.
        if (!bDBExists)
          error = CreateDatabase1(ConnString, TargetDirectory);
      }
      catch (Exception ex)
      {
        error = ex.Message;
        System.Windows.Forms.MessageBox.Show(error, "CreateUpgradeDatabase");
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
      return error;
    }
  }

  /// <summary>
  /// Win32 calls that convert between account names, binary SIDs and their string form; each is
  /// declared with SetLastError so the caller can read the error code.
  /// </summary>
  public class LookupNetworkService
  {
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool LookupAccountSid(
        [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
        IntPtr sid,
        [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name,
        ref int cbName,
        StringBuilder referencedDomainName,
        ref int cbReferencedDomainName,
        out int use);


    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool LookupAccountName(
         [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
         [In, MarshalAs(UnmanagedType.LPTStr)] string accountName,
        IntPtr sid,
        ref int cbSid,
         StringBuilder referencedDomainName,
        ref int cbReferencedDomainName,
        out int use);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool ConvertSidToStringSid(IntPtr sid,
        [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool ConvertStringSidToSid(
        [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
        ref IntPtr sid);

    /// <summary>
    /// Uses the two-call pattern: the first LookupAccountName with zero sizes must fail with the
    /// code below and report the needed SID bytes and domain length; any other result, including
    /// success, throws. The second call fills an unmanaged buffer, which is then converted to its
    /// string form. A null system name means the local computer.
    /// </summary>
    public static string GetSid(string name)
    {
      IntPtr sid = IntPtr.Zero;
      int cbSid = 0;
      int cchReferencedDomainName = 0;
      int peUse;
      StringBuilder referencedDomainName = new StringBuilder();
      int rc = 0;
      string stringSid = "";

      LookupAccountName(null, name, sid, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out peUse);
      rc = Marshal.GetLastWin32Error();

      if (rc != 122) // symbol for insufficient buffer
      {
        throw new System.Exception(new Win32Exception(rc).Message);
      }

      referencedDomainName = new StringBuilder(cchReferencedDomainName);
      // Unmanaged memory: every path after this frees it before returning or throwing.
      sid = Marshal.AllocHGlobal(cbSid);
      bool success = LookupAccountName(null, name, sid, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out peUse);

      if (!success)
      {
        rc = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(sid);
        throw new System.Exception(new Win32Exception(rc).Message);
      }

      success = ConvertSidToStringSid(sid, ref stringSid);

      if (!success)
      {
        rc = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(sid);
        throw new System.Exception(new Win32Exception(rc).Message);
      }

      Marshal.FreeHGlobal(sid);

      return stringSid;
    }

    /// <summary>
    /// Converts the string SID to a binary SID, sizes the buffers with a first LookupAccountSid
    /// call whose result is not checked, then fills them with a second call. Throws with the Win32
    /// message if the conversion or the second lookup fails.
    /// </summary>
    public static string GetName(string sid)
    {
      IntPtr Sid = IntPtr.Zero;
      int cchName = 0;
      int cchReferencedDomainName = 0;
      int peUse;
      StringBuilder name = new StringBuilder();
      int rc = 0;
      StringBuilder referencedDomainName = new StringBuilder();

      bool success = ConvertStringSidToSid(sid, ref Sid);

      if (!success)
      {
        rc = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(Sid);
        throw new System.Exception(new Win32Exception(rc).Message);
      }

      // The locals go into swapped slots: the builder named referencedDomainName receives the
      // account and the one named name receives the domain, so the return value is domain,
      // backslash, account.
      success = LookupAccountSid(null, Sid, referencedDomainName, ref cchName, name, ref cchReferencedDomainName, out peUse);
      name = new StringBuilder(cchReferencedDomainName);
      referencedDomainName = new StringBuilder(cchName);
      success = LookupAccountSid(null, Sid, referencedDomainName, ref cchName, name, ref cchReferencedDomainName, out peUse);

      if (!success)
      {
        rc = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(Sid);
        throw new System.Exception(new Win32Exception(rc).Message);
      }

      Marshal.FreeHGlobal(Sid);

      return name.ToString() + "\\" + referencedDomainName.ToString();
    }
  }


  /// <summary>
  /// Caches the NetworkService lookup: strNativeDomainUser holds domain\account and strNativeUser
  /// only the account part. Empty means not found yet, so a failed lookup is tried again on the
  /// next read.
  /// </summary>
  public class WindowNetworkUser
  {
    private StringBuilder sbPermissions;
    private string strNativeDomainUser = string.Empty;
    private string strNativeUser = string.Empty;
    private string strNativeNetworkSID = string.Empty;
    private SqlConnection connection;
    private StringCollection scCommands;
    /// <summary>
    /// Fixed to the local default instance and the OBTAVEL database with Windows authentication,
    /// whatever the installer was configured with.
    /// </summary>
    private string sConnection = "Data Source=localhost;Initial Catalog=OBTAVEL;Integrated Security=True";

    /// <summary>
    /// Builds the script lines for the ASPNET and NetworkService logins; reading NetworkUser here
    /// performs the SID lookup and caches the result. The connection is created but not opened.
    /// </summary>
    public WindowNetworkUser()
    {
      scCommands = new StringCollection();
      scCommands.Add("DECLARE @domainuser varchar(50)\n");
      scCommands.Add("SET @domainuser = @@SERVERNAME + '\\ASPNET'\n\n");
      scCommands.Add("exec sp_grantlogin @domainuser\n");
      scCommands.Add("exec sp_defaultdb @domainuser, N'OBTAVEL'\n");
      scCommands.Add("exec sp_defaultlanguage @domainuser, N'us_english'\n");

      scCommands.Add("\texec sp_grantlogin N'" + this.NetworkUser + "'\n");
      scCommands.Add("\texec sp_defaultdb N'" + this.NetworkUser + "' , N'OBTAVEL'\n");
      scCommands.Add("\texec sp_defaultlanguage N'" + this.NetworkUser + "', N'us_english'\n");

      try
      {
        connection = new SqlConnection(sConnection);
      }
      catch (System.Exception ex)
      {
        TraceUtil.InstanceLogTrace(ex);
      }
    }

    /// <summary>
    /// Writes each command with WriteLine; since most commands already end in a newline, the file
    /// gets blank lines between them. Only IOException is caught and shown; other exceptions reach
    /// the caller.
    /// </summary>
    public bool SendToFile(string fileName)
    {
      bool bSendToFile = true;
      try
      {
        StreamWriter sw = new StreamWriter(fileName);
        foreach (string line in scCommands)
        {
          sw.WriteLine(line);
        }
        sw.Flush();
        sw.Close();
      }
      catch (IOException ioe)
      {
        MessageBox.Show(ioe.Message);
        bSendToFile = false;
      }
      return bSendToFile;
    }


    /// <summary>
    /// Returns the part after the first backslash, e.g. DOM\acct gives acct, skipping a second
    /// backslash if one follows it. The first branch also fills strNativeDomainUser, so
    /// NetworkDomainUser will not look up again. Lookup failures are swallowed and give an empty
    /// string.
    /// </summary>
    public string NetworkUser
    {
      get
      {
        if (string.IsNullOrEmpty(strNativeUser))
        {
          if (string.IsNullOrEmpty(strNativeDomainUser))
          {
            try
            {
              strNativeDomainUser = string.Empty;
              strNativeNetworkSID = LookupNetworkService.GetSid("NetworkService");
              if (strNativeNetworkSID != null)
              {
                strNativeDomainUser = LookupNetworkService.GetName(strNativeNetworkSID);
                if (strNativeDomainUser != null)
                {
                  int iIndex = strNativeDomainUser.IndexOf("\\");
                  if (iIndex >= 0)
                  {
                    if (strNativeDomainUser[iIndex + 1] == '\\')
                    {
                      iIndex++;
                    }
                    iIndex++;
                    strNativeUser = strNativeDomainUser.Substring(iIndex);
                  }
                  else
                  {
                    strNativeUser = strNativeDomainUser;
                  }
                }
              }
            }
            catch
            {
            }
          }
          else
          {
            int iIndex = strNativeDomainUser.IndexOf('\\');
            if (iIndex >= 0)
            {
              if (strNativeDomainUser[iIndex + 1] == '\\')
              {
                iIndex++;
              }
              iIndex++;
              strNativeUser = strNativeDomainUser.Substring(iIndex);
            }
            else
            {
              strNativeUser = strNativeDomainUser;
            }
          }
        }
        return strNativeUser;
      }
    }

    /// <summary>
    /// Looks up the domain-qualified NetworkService name once and caches it; on failure it returns
    /// an empty string and tries again on the next read.
    /// </summary>
    public string NetworkDomainUser
    {
      get
      {
        if (string.IsNullOrEmpty(strNativeDomainUser))
        {
          try
          {
            strNativeNetworkSID = string.Empty;
            strNativeNetworkSID = LookupNetworkService.GetSid("NetworkService");
            if (strNativeNetworkSID != null)
            {
              strNativeDomainUser = LookupNetworkService.GetName(strNativeNetworkSID);
            }
          }
          catch
          {
          }
        }
        return strNativeDomainUser;
      }
    }

    /// <summary>
    /// Joins the command lines into one batch, rebuilt on every read.
    /// </summary>
    public string Query
    {
      get
      {
        sbPermissions = new StringBuilder();
        foreach (string line in scCommands)
        {
          sbPermissions.Append(line);
        }
        return sbPermissions.ToString();
      }
    }

    /// <summary>
    /// Sends Query as one command through a connection on sConnection; any exception is shown in a
    /// message box and gives false. The connection is closed and set to null afterwards, so the
    /// next call creates a new one.
    /// </summary>
    public bool AuthenicateUser()
    {
      bool bExecuted = true;
      try
      {
        if (connection == null)
        {
          connection = new SqlConnection(sConnection);
        }
        connection.Open();
        SqlCommand command = new SqlCommand(this.Query, connection);
        command.ExecuteNonQuery();
      }
      catch (SqlException sqlEx)
      {
        MessageBox.Show(sqlEx.Message);
        bExecuted = false;
      }
      catch (System.Exception ex)
      {
        MessageBox.Show(ex.Message);
        bExecuted = false;
      }
      finally
      {
        connection.Close();
        connection = null;
      }
      return bExecuted;
    }
  }
}
