/*
 * A maintenance page that always renders a form with a Show button. When bq("cmdShow") is true,
 * ShowList lists users whose R_ID is NULL or 0, ordered by user name, and tracks the largest
 * numeric AccountNum among them. It then gives every listed user with a missing or non-numeric
 * AccountNum the next number above that maximum, one UPDATE per user, and reports each result
 * through w or wError.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using OBTAVEL.Common;
using OBTAVEL.Common.Database;
using OBTAVEL.Common.Database.Tables;
using System.Runtime.Remoting.Messaging;
using System.Collections.Generic;
using System.Security.Principal;
using static OBTAVEL.Common.Engine;
using PSVCore;
using PSVCore.Apps;
using OBTAVEL.Common.Accounting;
using DAMK = OBTAVEL.Common.Database.DataAccessMappingKeys.DataAccessMappingKey<OBTAVEL.Common.Database.DataAccessMappingKeys.DPF>;

namespace OBTAVEL.Web
{
    public partial class DirUsersGroupEdit : PageBase4
    {
        // manually trigger this page using ?cmdShow=1

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(4500);
            ShowForm();
            if (bq("cmdShow"))
            {
                ShowList();
            }
        }

        private void ShowForm()
        {
            // The form sets no method, so the browser submits by GET, and the button adds
            // cmdShow=Show to the query string of this page.
            w("<form action='DirUsersGroupEdit.aspx'>");
            w("<input type=submit name=cmdShow value=Show>");
            w("</form>");
        }

        private void ShowList()
        {
            // Starts at 0, so if no user has a numeric AccountNum the assigned numbers begin at 1.
            int largestAccountNum = 0; // will track the largest value
            List<int> listMissingAccountNums = new List<int>();

            using (PsvDatabase db = EditionOption.NewPsvDatabase())
            {
                // print the table

                db.DotSql
                    .Select.All
                    .From.Tbl(DAMK.DirUser.en)
                    .Where.Fld(DAMK.DirUser.R_ID).Is.Null.Or.Fld(DAMK.DirUser.R_ID).EQ.Int(0)
                    .OrderBy.Fld(DirUser.dfUserName)
                    .GetReader();
                while(db.Read())
                {
                    int fieldId = db.ReadInt0(DAMK.DirUser.ID);
                    string sAccountNum = db.ReadStrN(DAMK.DirUser.AccountNum);
                    int accountNum;
                    // An empty or non-numeric number such as "A12" counts as missing and is
                    // replaced below.
                    if (!String.IsNullOrEmpty(sAccountNum) && Int32.TryParse(sAccountNum, out accountNum))
                    {
                        if (accountNum > largestAccountNum)
                        {
                            largestAccountNum = accountNum;
                        }
                    }
                    else
                    {
                        listMissingAccountNums.Add(fieldId);
                    }
                    // The text values are HTML-encoded; the ID is an integer.
                    w("<li>" + HttpUtility.HtmlEncode(db.ReadStrN(DAMK.DirUser.UserName)) + " : " + HttpUtility.HtmlEncode(db.ReadStrN(DAMK.DirUser.NTDomainName)) + " : " + fieldId + " : " + HttpUtility.HtmlEncode(sAccountNum)); 
                }

                w("<hr>" + StringName(DDK.Max_AccountID) + ": " + largestAccountNum);

                // Numbers go out in listing order: with a maximum of 57 and two missing users,
                // they receive 58 and 59.
                foreach (int fieldId in listMissingAccountNums)
                {
                    // Incremented before the update, so the number is used up even when that row's
                    // update fails.
                    largestAccountNum++;
                    try
                    {
                        int rowsUpdated = db.DotSql
                            .Update.Tbl(DAMK.DirUser.en)
                            .Set.Fld(DAMK.DirUser.AccountNum).EQ.Val(largestAccountNum.ToString())
                            .Where.Fld(DAMK.DirUser.ID).EQ.Int(fieldId)
                            .Exec();
                        // Zero rows updated is reported as an error line; an exception goes to
                        // wError, and the loop continues with the next user.
                        if (rowsUpdated != 0)
                        {
                            w("<li>" + StringName(DDK.DirUser_Updated) + ": " + StringName(DDK.Id) + " = " + fieldId + " " + StringName(DDK.Account_ID) + " = " + largestAccountNum);
                        }
                        else
                        {
                            w("<li>" + StringName(DDK.Error_updating_DirUser_with_ID) + " = " + fieldId);
                        }
                    }
                    catch(Exception ex)
                    {
                        wError(ex); 
                    }
                }
            }
        }
    }
}
