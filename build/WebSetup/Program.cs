// The start's settings step, run by build/web-start.sh: what an installer of the web application
// leaves behind, done through the code's own setters and classes.
// Usage: mono WebSetup.exe <install folder> <connection string>
//        mono WebSetup.exe --engine <site address> <engine program>
using System;
using System.Xml;
using OBTAVEL.Common;
using PSVCore;

namespace WebSetup
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args[0] == "--engine")
            {
                // The web application's address, at which the engine requests the scheduled
                // reports, and the engine as a Windows service's installer leaves it in the
                // registry (read by the service manager's stand-in, stubs/ServiceManager) under
                // the two names that the code asks
                PsvConfig.InternalSiteUrl = args[1];
                foreach (string service in new[] { "PrintSuperVision Engine", ServiceUtil.PSVisor })
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
                        key.SetValue("ImagePath", args[2]);
                return 0;
            }
            string installDir = args[0], connection = args[1];

            // The install folder (www\ the web root, Data\ the data directory): PsvConfig.TargetDirectory
            PsvConfig.SetRegistryValueU("InstallLocation", installDir, RegistryDataType.String);
            // The version that the shipped Data\Region.txt names: PsvConfig.Version
            string region, edition, version;
            int brand;
            Engine.ReadRegionTxt(installDir + @"\Data", out region, out brand, out edition, out version);
            PsvConfig.SetRegistryValueU("DisplayVersion", version, RegistryDataType.String);
            // The database: stored by PsvConfig.Save as SQLConnectionS
            PsvConfig.ConnectionString = connection;
            PsvConfig.Save();
            PsvConfig.ClearCache();
            EditionOption.Current = new PSVEditionOption();

            // The tables: the code's schema updater with its schema
            DbSchemaUpdator updator = new DbSchemaUpdator { LoadSchemaCSharpCallback = Psv4Schema.LoadSchemaCSharp };
            updator.SynchronizeSchemas(PSVDBType.CSharp, null, PsvConfig.DbType, PsvConfig.ConnectionString, true);

            // The first rows that no code makes (Data\FirstRows.xml): one element a row, its
            // attributes the columns; a row whose first column's value is there already is kept.
            XmlDocument rows = new XmlDocument();
            rows.Load(PsvConfig.DataDirectory + @"\FirstRows.xml");
            using (PSVDB pdb = new PSVDB())
            {
                foreach (XmlElement row in rows.DocumentElement.SelectNodes("*"))
                {
                    XmlAttribute first = row.Attributes[0];
                    ObtavelDatabase.SqlParams where = new ObtavelDatabase.SqlParams(pdb.dbType);
                    pdb.db.GetReaderParams("SELECT * FROM [" + row.Name + "] WHERE " + where.SqlEq(first.Name, first.Value, DType.STRING), where);
                    bool there = pdb.db.Read();
                    pdb.db.CloseReader();
                    if (there)
                        continue;
                    ObtavelDatabase.SqlParams sp = new ObtavelDatabase.SqlParams(row.Name);
                    foreach (XmlAttribute a in row.Attributes)
                    {
                        int i;
                        if (row.Name == "User" && a.Name == "Password")
                            sp.SetEq(a.Name, Engine.GetEncodedString(a.Value), DType.STRING);   // as the code stores passwords
                        else if (int.TryParse(a.Value, out i))
                            sp.SetEq(a.Name, i, DType.INT);
                        else
                            sp.SetEq(a.Name, a.Value, DType.STRING);
                    }
                    pdb.db.ExecSqlInsertParams(sp);
                }
            }

            // The data dictionary's status codes and printer variables into their tables
            // (StatusCode, VarKey), as the code's database updates do (DD2DB, Psv4Database.SyncWithDataDict)
            using (PSVDB pdb = new PSVDB())
            {
                DD2DB dd2db = new DD2DB();
                dd2db.StatusCodes(PsvConfig.datadict, pdb);
                dd2db.VarKeys(PsvConfig.datadict, pdb);
            }

            // The Config rows that the code makes on first read
            Console.WriteLine("Site: " + PsvConfig.SiteGUID);
            Console.WriteLine("Settings, tables and first rows in place (" + PsvConfig.DbType + ")");
            return 0;
        }
    }
}
