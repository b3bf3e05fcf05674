/*
 * Carries the settings for creating or connecting to a server database: server, database name,
 * file and log folders, express flag, authentication mode, and both user and administrator
 * credentials. It only stores these values and checks none of them. Each constructor fills a
 * subset: the credentials-only one leaves DbName and DbServerName null, and the two longest chain
 * to the dbName constructor before setting the rest. Any property not passed stays at its default,
 * null for strings and false for IsSqlExpress, and can be set later through its public setter.
 */
namespace PSVCore
{
    public class PsvDatabaseParams
    {
        #region constructors
        public PsvDatabaseParams(string dbName)
        {
            DbName = dbName;
        }
        public PsvDatabaseParams(DbAuthenticationType dbAuthType, string dbUserName, string dbPassword, string adminUserName, string adminPassword)
        {
            DbAuthType = dbAuthType;
            DbUserName = dbUserName;
            DbPassword = dbPassword;
            AdminUserName = adminUserName;
            AdminPassword = adminPassword;
        }
        public PsvDatabaseParams(string dbServerName, string dbName, bool isSqlExpress, DbAuthenticationType dbAuthType, string dbUserName, string dbPassword, string adminUserName, string adminPassword)
            : this(dbName)
        {
            DbServerName = dbServerName;
            IsSqlExpress = isSqlExpress;
            DbAuthType = dbAuthType;
            DbUserName = dbUserName;
            DbPassword = dbPassword;
            AdminUserName = adminUserName;
            AdminPassword = adminPassword;
        }
        public PsvDatabaseParams(string dbServerName, string dbName, string dbFileDir, string dbLogDir, bool isSqlExpress, DbAuthenticationType dbAuthType, string dbUserName, string dbPassword, string adminUserName, string adminPassword)
            : this(dbName)
        {
            DbServerName = dbServerName;
            DbFileDir = dbFileDir;
            DbLogDir = dbLogDir;
            IsSqlExpress = isSqlExpress;
            DbAuthType = dbAuthType;
            DbUserName = dbUserName;
            DbPassword = dbPassword;
            AdminUserName = adminUserName;
            AdminPassword = adminPassword;
        }
        #endregion

        #region Properties
        public string DbServerName { get; set; }
        public string DbName { get; set; }
        public string DbFileDir { get; set; }
        public string DbLogDir { get; set; }
        public bool IsSqlExpress { get; set; }
        public DbAuthenticationType DbAuthType { get; set; }
        public string DbUserName { get; set; }
        public string DbPassword { get; set; }
        public string AdminUserName { get; set; }
        public string AdminPassword { get; set; }
        #endregion
    }
}
