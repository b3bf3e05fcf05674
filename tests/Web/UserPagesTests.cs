using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Web
{
    // Operators and operator groups through UserList's buttons (UserForm.aspx, UserGroupForm.aspx),
    // on the running web application; the operator and the group are removed at the end.
    public class UserPagesTests
    {
        [Fact]
        public void OperatorAndGroupAreAddedEditedAndAMemberRemoved()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8), id = null, group = null;
            using (var web = new WebSession())
            try
            {
                Assert.Contains("UserForm.aspx", web.Get("UserList.aspx"));
                Assert.Contains("<tr><td>Telephone:</td>", web.Get("UserForm.aspx"));   // the field's label (key 1260)
                var user = new Dictionary<string, string>
                {
                    { "U_ID", "0" }, { "Username", "op" + tag }, { "Name", "Operator " + tag }, { "Email", tag + "@example.test" },
                    { "Tel", "555" }, { "Password", "secret1" }, { "ConPass", "secret1" }, { "btnSave", "Save" },
                };
                web.Post("UserForm.aspx", user);
                string list = web.Get("UserList.aspx");
                Assert.Contains("Operator " + tag, list);
                id = Regex.Match(list, "UserForm.aspx\\?U_ID=(\\d+)'><img[^>]*></a> </td><td> op" + tag + " ").Groups[1].Value;

                // the same username again is refused
                user["Name"] = "Other";
                Assert.Contains("class=textError", web.Post("UserForm.aspx", user));

                // edited without a password: the name changes
                web.Post("UserForm.aspx", new Dictionary<string, string>
                {
                    { "U_ID", id }, { "Username", "op" + tag }, { "Name", "Edited " + tag }, { "Email", "" }, { "Tel", "" },
                    { "Password", "" }, { "ConPass", "" }, { "btnSave", "Save" },
                });
                Assert.Contains("Edited " + tag, web.Get("UserList.aspx"));

                // a group, renamed, with the operator added and removed
                web.Post("UserForm.aspx", new Dictionary<string, string> { { "mode", "addgroup" }, { "U_ID", "0" }, { "Name", "Group " + tag }, { "btnSave", "Save" } });
                group = Regex.Match(web.Last.Query, "U_ID=(\\d+)").Groups[1].Value;
                web.Post("UserForm.aspx", new Dictionary<string, string> { { "U_ID", group }, { "Name", "Shift " + tag }, { "btnSave", "Save" } });
                Assert.Contains("Shift " + tag, web.Get("UserList.aspx?mode=groups"));
                Assert.Contains("value='" + id + "'", web.Get("UserGroupForm.aspx?ParentU_ID=" + group));
                string members = web.Post("UserGroupForm.aspx", new Dictionary<string, string> { { "ParentU_ID", group }, { "U_ID", id }, { "btnSave", "Save" } });
                Assert.Contains("Edited " + tag, members);
                Assert.Contains("UserGroupForm.aspx?mode=remove&ParentU_ID=" + group, members);
                members = web.Post("UserGroupForm.aspx", new Dictionary<string, string> { { "mode", "remove" }, { "ParentU_ID", group }, { "U_ID", id }, { "btnSave", "Save" } });
                Assert.DoesNotContain("Edited " + tag, members);
            }
            finally
            {
                using (var db = WebSession.Db())
                    foreach (string u in new[] { id, group })
                        if (!string.IsNullOrEmpty(u))
                        {
                            db.ExecSql("DELETE FROM [UserGroup] WHERE U_ID = " + u + " OR ParentU_ID = " + u);
                            db.ExecSql("DELETE FROM [User] WHERE U_ID = " + u);
                        }
            }
        }

        // PasswordForm: the form posts the passwords (they go in no address), and the user logs in
        // with the new one.
        [Fact]
        public void PasswordIsChangedThroughAPostedForm()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int id = PageRulesTests.AddOperator(db);
                try
                {
                    web.Login("op" + id, PageRulesTests.Password);
                    Assert.Matches("<form [^>]*method='post'>", web.Get("PasswordForm.aspx"));
                    web.Post("PasswordForm.aspx", new Dictionary<string, string> { { "OldPass", PageRulesTests.Password }, { "NewPass", "secret2" }, { "ConPass", "secret2" }, { "btnSave", "Save" } });
                    Assert.Contains("Operator " + id, web.Login("op" + id, "secret2"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                }
            }
        }

        // PasswordForm, and the login log an admin reads, show the user's name as text.
        [Fact]
        public void PasswordFormAndLoginLogShowTheUserNameAsText()
        {
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                int id = PageRulesTests.AddOperator(db);
                db.Update("User", "Name", "a\"<b>x").Where.Fld("U_ID").EQ.Int(id).Exec();
                string name = "<td>" + System.Net.WebUtility.HtmlEncode("a\"<b>x") + "</td>";
                try
                {
                    web.Login("op" + id, PageRulesTests.Password);
                    Assert.Contains(name, web.Get("PasswordForm.aspx"));
                    web.Login("admin", "password");
                    Assert.Contains(name, web.Get("LoginLog.aspx"));
                }
                finally
                {
                    db.ExecSql("DELETE FROM [User] WHERE U_ID = " + id);
                }
            }
        }

        // DirUserEdit without an ID starts with every right ticked, as a user without stored rights has them all.
        [Fact]
        public void NewDirectoryUserStartsWithEveryRightTicked()
        {
            using (var web = new WebSession())
                Assert.Equal(6, Regex.Matches(web.Get("DirUserEdit.aspx"), "type=\"checkbox\" name=\"chk\\w+Access\" checked=\"checked\"").Count);
        }

        // DirUserEdit without an ID creates a local directory user with the rights ticked.
        [Fact]
        public void DirectoryUserIsCreatedWithTheRightsTicked()
        {
            string name = "du" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            try
            {
                web.PostBack("DirUserEdit.aspx", web.Get("DirUserEdit.aspx"), new Dictionary<string, string>
                {
                    { "UserNameTextBox", name }, { "NTDomainNameTextBox", "TEST" }, { "chkPrintAccess", "on" }, { "SaveButton", "" },
                });
                Assert.Equal("PRINT", Convert.ToString(db.ExecSqlScalar("SELECT [AccessRights] FROM [DirUser] WHERE [UserName] = '" + name + "'")));
            }
            finally
            {
                db.ExecSql("DELETE FROM [DirUser] WHERE [UserName] = '" + name + "'");
            }
        }

        // UserImportForm: a text file of two good rows imports both, and no row with problems.
        [Fact]
        public void ImportOfGoodRowsShowsNoRowWithProblems()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] rows = System.Text.Encoding.ASCII.GetBytes("ia" + tag + ",Import A,pw1,123,a@example.test\r\nib" + tag + ",Import B,pw2,456,b@example.test\r\n");
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            try
            {
                string page = web.PostBack("UserImportForm.aspx", web.Get("UserImportForm.aspx"), new Dictionary<string, string> { { "Upload", "Import" } }, Tuple.Create("MyFile", "users" + tag + ".txt", rows));
                var counts = Regex.Matches(page, "<TR><TD>[^<]*</TD><TD>: (-?\\d+)</TD></TR>");
                Assert.Equal(new[] { "0", "2" }, new[] { counts[0].Groups[1].Value, counts[1].Groups[1].Value });   // rows with problems, rows imported
            }
            finally
            {
                db.ExecSql("DELETE FROM [User] WHERE Username IN ('ia" + tag + "', 'ib" + tag + "')");
            }
        }

        // UserImportForm: a row without a password is imported with none that is known (not "password");
        // a row with one logs in with it.
        [Fact]
        public void ImportedUserWithoutPasswordCannotLogInWithADefaultOne()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] rows = System.Text.Encoding.ASCII.GetBytes("ic" + tag + ",Import C " + tag + ",pw3\r\nid" + tag + ",Import D " + tag + "\r\n");
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            try
            {
                string page = web.PostBack("UserImportForm.aspx", web.Get("UserImportForm.aspx"), new Dictionary<string, string> { { "Upload", "Import" } }, Tuple.Create("MyFile", "users" + tag + ".txt", rows));
                Assert.Contains("<TR><TD>Number of rows imported</TD><TD>: 2</TD></TR>", page);
                Assert.Contains("Import C " + tag, web.Login("ic" + tag, "pw3"));
                Assert.DoesNotContain("Import D " + tag, web.Login("id" + tag, "password"));
            }
            finally
            {
                db.ExecSql("DELETE FROM [User] WHERE Username IN ('ic" + tag + "', 'id" + tag + "')");
            }
        }
    }
}
