using OBTAVEL.Common.Accounting;
using Xunit;

namespace Tests.Common
{
    // Directory users' groups (accounting: DirUser.UserGroups, edited on DirUserEdit and matched
    // against the groups logged by the printers): any mix of line breaks and ';' is stored as one
    // "; "-separated list, no groups as null.
    public class DirUserTests
    {
        [Fact]
        public void UserGroupsAreStoredInOneFormAndReadBackAsTheSameList()
        {
            var u = new DirUser("alice", "CORP");
            u.UserGroups = "Sales\r\nPrint Admins ;Finance\n";

            Assert.Equal("Sales; Print Admins; Finance", u.UserGroups);
            Assert.Equal(new[] { "Sales", "Print Admins", "Finance" }, WinJobLog.ParseUserGroups(u.UserGroups));
            u.UserGroups = "\r\n";
            Assert.Null(u.UserGroups);
        }
    }
}
