/*
 * Sends mail using SMTP settings read through the current edition's configuration: server, sender,
 * user name, encrypted password, SSL flag and port. Each sender method reads the same settings and
 * decrypts the password with CryptoDES. It defaults the port to 25 and formats the sender as a
 * display name with the configured address in angle brackets. The attachment sender hands off to
 * Email_Net and the plain sender to NetUtil.SmtpSend. An overload taking a user ID first requires
 * that user's EmailStatus to be valid.
 */
using System;
using System.Collections.Generic;

namespace PSVCore.Reporting
{
    public class EmailUtil
    {
        public static bool SendEmailWithAttachments(PsvDatabase pdb, string sEmailAddress, string sSubject, string sHtmlBody, 
            List<EmailAttachments> lstEmailAttachments, int iUserID)
        {
            string sStatus = string.Empty;
            // A missing user row leaves the status empty, which takes the throwing branch.
            if (pdb.DotSql.Select.Fld("EmailStatus").From.Tbl("User").Where.Fld("ID").EQ.Val(iUserID).Read())
                sStatus = pdb.ReadStrE("EmailStatus");

            // The comparison ignores case, so "Valid" and "VALID" also pass; anything else throws
            // instead of sending.
            if (!string.IsNullOrEmpty(sStatus) && sStatus.ToLower() == "valid")
               return SendEmailWithAttachments(pdb, sEmailAddress, sSubject, sHtmlBody, lstEmailAttachments);
            else
                throw new System.Exception("User Email not validated!"); 
        }

        public static bool SendEmailWithAttachments(PsvDatabase pdb, string sEmailAddress, string sSubject, string sHtmlBody, List<EmailAttachments> lstEmailAttachments)
        {
            bool isSSLConnection = false;
            string sMailServer = EditionOption.Current.GetConfigValue(pdb, MailConfig.MailServer);
            string sFromEmail = EditionOption.Current.GetConfigValue(pdb, MailConfig.FromEmail);
            string sUserName = EditionOption.Current.GetConfigValue(pdb, MailConfig.UserName);
            string sPassword = string.Empty;
            string password = EditionOption.Current.GetConfigValue(pdb, MailConfig.Password);
            // An empty configured password stays empty and is not passed to the decryptor.
            if (!string.IsNullOrEmpty(password))
            {
                CryptoDES crypto = new CryptoDES();
                sPassword = crypto.DES_B64_Dec(password);
            }
            string sIsSSL = EditionOption.Current.GetConfigValue(pdb, MailConfig.IsSSLEnabled);
            // Only the exact text "True" turns SSL on; "true" or "1" leave it off.
            if (!string.IsNullOrEmpty(sIsSSL) && sIsSSL == "True")
                isSSLConnection = true;

            int iSMTPPort;
            int.TryParse(EditionOption.Current.GetConfigValue(pdb, MailConfig.SmtpPort), out iSMTPPort);
            // An absent or non-numeric port fails TryParse and leaves 0, as does an explicit "0";
            // either way port 25 is used.
            if (iSMTPPort == 0)
                iSMTPPort = 25;

            Email_Net email = new Email_Net(sMailServer, iSMTPPort, sUserName, sPassword, PSVCore.MailType.Html, isSSLConnection, "PrintSuperVision Service<" + sFromEmail + ">", sSubject, sHtmlBody, false);
            email.Attachments = lstEmailAttachments;
            email.SendOneEmail(sEmailAddress);
            // True is returned once SendOneEmail returns; this method has no other way of
            // reporting a failed send.
            return true;
        }

        public static bool SendEmailToUser(PsvDatabase pdb, string sEmailAddress, string sSubject, string sHtmlBody)
        {
            // Calls the full overload with bHtmlContent false.
            return SendEmailToUser(pdb, sEmailAddress, sSubject, sHtmlBody, false);
        }

        public static bool SendEmailToUser(PsvDatabase pdb, string sEmailAddress, string sSubject, string sHtmlBody, bool bHtmlContent)
        {
            bool isSSLConnection=false;
            string sMailServer = EditionOption.Current.GetConfigValue(pdb, MailConfig.MailServer);
            string sFromEmail = EditionOption.Current.GetConfigValue(pdb, MailConfig.FromEmail);
            string sUserName = EditionOption.Current.GetConfigValue(pdb, MailConfig.UserName);
            string sPassword=string.Empty;
            string password = EditionOption.Current.GetConfigValue(pdb, MailConfig.Password);
            if (!string.IsNullOrEmpty(password))
            {
                CryptoDES crypto = new CryptoDES();
                sPassword = crypto.DES_B64_Dec(password);
            }
            string sIsSSL = EditionOption.Current.GetConfigValue(pdb, MailConfig.IsSSLEnabled);
            if (!string.IsNullOrEmpty(sIsSSL) && sIsSSL == "True")
                isSSLConnection = true;

            int iSMTPPort;
            int.TryParse(EditionOption.Current.GetConfigValue(pdb, MailConfig.SmtpPort), out iSMTPPort);
            if(iSMTPPort==0)
                iSMTPPort=25;

            // The result is whatever NetUtil.SmtpSend returns.
            return NetUtil.SmtpSend(sMailServer, iSMTPPort, sUserName, sPassword, isSSLConnection, 
                    "PrintSuperVision Service<" + sFromEmail + ">", sEmailAddress, sSubject, sHtmlBody, bHtmlContent);
        }
    }
}
