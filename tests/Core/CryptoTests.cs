using PSVCore;
using Xunit;

namespace Tests.Core
{
    // The settings keep the connection string DES-encrypted (PsvConfig.SaveConnectionString with
    // DES_B64_Enc, GetConnectionString with the static DES_B64_Dec).
    public class CryptoTests
    {
        const string Conn = "Driver={MariaDB Unicode};Socket=/run/mysqld/mysqld.sock;database=psv;User=psv;Password=s3cret;Option=2;";

        [Fact]
        public void ConnectionStringRoundTripsAndIsNotStoredInPlain()
        {
            string stored = null;
            Assert.True(new Crypto().DES_B64_Enc(Conn, "KEY12345", ref stored));

            Assert.DoesNotContain("s3cret", stored);
            Assert.DoesNotContain("MariaDB", stored);
            Assert.Equal(Conn, Crypto.DES_B64_Dec(stored, "KEY12345"));

            // another key does not give the connection string back
            string other = null;
            bool ok = new Crypto().DES_B64_Dec(stored, "OTHERKEY", ref other);
            Assert.False(ok && other == Conn);
        }
    }
}
