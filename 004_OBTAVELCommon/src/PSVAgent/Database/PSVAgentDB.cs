/*
 * Keeps the agent database's schema in line with the running agent version. The constructor
 * supplies an empty Access file from a template when one is needed. VerifyDBSchemaVersion compares
 * the version stored in the Config table with PSVAgentConfig.Local.DisplayVersion. On any
 * difference or read failure it synchronizes the schema from PSVAgentDBSchema, then writes the
 * current version back.
 */
using System;
using System.IO;
using PSVCore;
using System.Data.OleDb;
using PSVCore.PSVAgent;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Common.PSVAgent.Database
{
    /// database schema updator 

    public class PSVAgentDB: PsvCoreBase
    {
        /// <summary>
        /// Config table key under which the schema version text is stored.
        /// </summary>
        const int PSVAgentVersionKey = 4194;

        public PSVAgentDB() : base()
        {

            if (PsvDatabase.GetDbType(PSVAgentEditionOption.DbConnectionString) == PSVDBType.MsAccess && !File.Exists(PSVAgentEditionOption.DBFile))
            {
                // Copies the bundled empty database so that later opens find a file; File.Copy
                // throws if the template is missing.
                File.Copy(PSVAgentConfig.Local.InstallLocation + "\\data\\PSVA_empty.mdb", PSVAgentEditionOption.DBFile);
            }
        }

        /// <summary>
        /// Returns schema version string in PSVAgent Database
        /// </summary>
        /// <returns></returns>
        public string GetSchemaVersion()
        {
            string currentVersion = null;

            using (PsvDatabase db = PSVCore.EditionOption.NewPsvDatabase())
            {
                try
                {
                    db.GetReader("SELECT [Value] FROM [Config] WHERE [Key]=" + PSVAgentVersionKey.ToString());
                    // Only the first matching row is read; with no row the version stays null.
                    if (db.Reader.Read())
                    {
                        currentVersion = db.Reader["Value"].ToString();
                    }
                }
                catch (Exception e)
                {
                    // Failures are rethrown wrapped, with the original as the inner exception.
                    throw new ApplicationException("Failed to load the schema version from the database.", e);
                }
            }

            return currentVersion;
        }

        /// <summary>
        /// Update schema
        /// </summary> 
        public virtual void UpdateSchema(bool dropOldObjects)
        {
            DbSchemaUpdator updator = new DbSchemaUpdator();
            updator.AttachEventsTo(this);
            updator.LoadSchemaCSharpCallback = PSVAgentDBSchema.LoadSchemaCSharp;
            // Synchronizes the live database, whose type comes from the connection string, against
            // the schema returned by PSVAgentDBSchema.LoadSchemaCSharp.
            updator.SynchronizeSchemas(PSVDBType.NONE, null, PsvDatabase.GetDbType(PSVAgentEditionOption.DbConnectionString), PSVAgentEditionOption.DbConnectionString, true, dropOldObjects);
            
            // The version is written only after synchronization returns, so a failed update leaves
            // the old version in place and the next check runs the update again.
            UpdateSchemaVersionInDB();
        }

        public void UpdateSchemaVersionInDB()
        {
            using (PsvDatabase db = PSVCore.EditionOption.NewPsvDatabase())
            {
                try
                {
                    string version = PSVAgentConfig.Local.DisplayVersion;

                    int iUpdated = db.DotSql
                        .Update.Tbl("Config")
                        .Set.Fld("Value").EQ.Val(version).Where.Fld("Key").EQ.Val(PSVAgentVersionKey).Exec();
                    // Zero updated rows means the version row does not exist yet, so it is
                    // inserted; together the two steps act as an upsert.
                    if (iUpdated == 0)
                    {
                        db.DotSql
                            .Insert.Tbl("Config")
                            .LP.Fld("Key").CM.Fld("Desc").CM.Fld("Value").RP.Values
                            .LP.Val(PSVAgentVersionKey).CM.Val("PSV Agent Version").CM.Val(version).RP.Exec();
                    }
                }
                catch (Exception e)
                {
                    throw new ApplicationException("Failed to update the schema version in the database.", e);
                }
            }
        }

        public static void VerifyDBSchemaVersion()
        {
            PSVAgentDB db = new PSVAgentDB();
            string version = null;
            try
            {
                version = db.GetSchemaVersion();
            }
            catch { }

            try
            {
                // Any difference from the running version triggers synchronization, a lower
                // version included; errors are logged and not rethrown.
                if (String.IsNullOrEmpty(version) || version != PSVAgentConfig.Local.DisplayVersion)
                {
                    db.UpdateSchema(true);
                }
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }
        }
    }

}
