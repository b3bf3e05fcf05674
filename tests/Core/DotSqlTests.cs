using System;
using PSVCore;
using Xunit;

namespace Tests.Core
{
    // SQL built for the database that the connection string names (MariaDB here), without a
    // server: the MySql provider binds by position, so every value is a "?" in field order.
    public class DotSqlTests
    {
        const string Conn = "Driver={MariaDB Unicode};Socket=/run/mysqld/mysqld.sock;database=psv;User=psv;Password=psv;Option=2;";

        [Fact]
        public void InsertForMySqlHasPositionalMarkersAndRefusesAFieldWithoutValue()
        {
            using (ObtavelDatabase db = ObtavelDatabase.Load(Conn, ObtavelDatabase.GetDbType(Conn)))
            {
                Assert.Equal(PSVDBType.MySql, db.DBType);
                Assert.Equal("INSERT INTO [VarLog]([Printer], [Key], [Value]) VALUES ( ? ,  ? ,  ? )",
                    db.Insert("VarLog", "Printer", 5, "Key", 12, "Value", "x").Sql);
                Assert.Throws<ArgumentException>(() => db.Insert("VarLog", "Printer", 5, "Key"));
            }
        }
    }
}
