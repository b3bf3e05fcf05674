using System;
using PSVCore;

namespace PSVCore.PSVAgent
{
	public class PSVAgentEditionOption : EditionOption
	{
		/// <summary>
		/// Static initialiser reads the registry through PSVAgentConfig.Local the first time this
		/// type is used, so the path is fixed for the life of the process.
		/// </summary>
		public static String DBFile =
			PSVAgentConfig.Local.InstallLocation + @"\data\PSVA.mdb";

		private static string _connectionString;
		public static string DbConnectionString
		{
			get
			{
				// Built once and cached; later changes to InstallLocation do not affect the
				// connection string.
				if (_connectionString == null)
				{
					string s = PSVAgentConfig.Local.InstallLocation;
					_connectionString = PsvDatabaseAccess.GetConnectionString(DBFile);
				}
				return _connectionString;
			}
			// the agent's start gives its database here (one on MariaDB, see README) in place of
			// the Access file
			set { _connectionString = value; }
		}

		/// <summary>
		/// Get the database appropriate for this edition
		/// </summary>
		public override PsvDatabase GetPsvDatabase()
		{
			return PsvDatabase.Load(DbConnectionString, PsvDatabase.GetDbType(DbConnectionString));
		}

		public override string ApplicationPath
		{
			get { return PSVAgentConfig.Local.InstallLocation; }
		}
	}
}
