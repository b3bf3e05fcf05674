/*
 * Sends one message through System.Net.Mail with a single SmtpClient built in the constructor and
 * reused for every call. Binary attachments always go in from memory; text attachments are either
 * streamed from memory or written to temporary files and deleted afterwards, as the last
 * constructor argument chooses. The constructor also installs its certificate check as the
 * process-wide ServicePointManager callback, so it governs every TLS connection in the process,
 * not only this client's.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace OBTAVEL.Common
{
    public class Email_Net : ISendEmail
    {
        private string m_sServerName = string.Empty;
        private int m_iPort = 25;
        private string m_sUserName = string.Empty;
        private string m_sPassword = string.Empty;
        private Email.MailType m_mailType = Email.MailType.Text;
        private bool m_bSSL;

        private string m_sFrom = string.Empty;
        private string m_sSubject = string.Empty;
        private string m_sMessage = string.Empty;
        private List<Email.EmailAttachments> m_lstEmailAttachments = new List<Email.EmailAttachments>();
        private bool m_bSendAttachmentUsingStream;
        /// <summary>
        /// Server, port, credentials and SSL are fixed for the life of this sender.
        /// </summary>
        SmtpClient client;

        public Email_Net(string sServerName, int iPort, string sUserName, string sPassword, Email.MailType mailType, bool bSSL, string sFrom, string sSubject, string sMessage, bool bSendAttachmentUsingStream)
        {
            m_sServerName = sServerName;
            m_iPort = iPort;
            m_sUserName = sUserName;
            m_sPassword = sPassword;
            m_mailType = mailType;
            m_bSSL = bSSL;

            m_sFrom = sFrom;
            m_sSubject = sSubject;
            m_sMessage = sMessage;
            m_bSendAttachmentUsingStream = bSendAttachmentUsingStream;
            client = new SmtpClient(m_sServerName, m_iPort);
            // A blank user name means the process's default network credentials are sent instead
            // of a user name and password.
            if (m_sUserName.Trim() == "")
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
            else
                client.Credentials = new System.Net.NetworkCredential(m_sUserName, m_sPassword);
            m_mailType = mailType;

            client.EnableSsl = bSSL;
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCB;
        }
        
        /// <summary>
        /// Accepts a server certificate only when validation reported no policy errors at all.
        /// </summary>
        public bool RemoteCertificateValidationCB(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public void SendOneEmail(string sTo1)
        {
            try
            {
                // Needed because Email.SendEmailStatus splits addresses on commas and leaves any
                // spaces after them.
                sTo1 = sTo1.Trim();
                // Leaving the using block disposes the message and its attachments, closing
                // attached files before the finally block deletes them.
                using (var message = new MailMessage(m_sFrom, sTo1))
                {
                    if (m_bSendAttachmentUsingStream)
                    {
                        foreach (var objEmailAttachment in m_lstEmailAttachments)
                        {
                            if (objEmailAttachment.content != null)
                            {
                                AddBinaryAttachement(message, objEmailAttachment);
                            }
                            else {
                                // In stream mode nothing touches the disk; text becomes bytes
                                // through Encoding.Default.
                                message.Attachments.Add(new Attachment(new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(objEmailAttachment.report)), objEmailAttachment.contentType));
                            }
                        }
                    }
                    else
                    {
                        foreach (var objEmailAttachment in m_lstEmailAttachments)
                        {
                            if (objEmailAttachment.content != null) {
                                AddBinaryAttachement(message, objEmailAttachment);
                            }
                            else {
                                var strFullFilePath = objEmailAttachment.CreateFileFromEmailAttachments();
                                // Attached by path, the name shown is the timestamped file name
                                // rather than the one in contentType.
                                message.Attachments.Add(new Attachment(strFullFilePath));
                            }
                        }
                    }
                    message.Subject = m_sSubject;
                    message.Body = m_sMessage;
                    // Only MailType.Html gives an HTML body, since every other kind shares Text's
                    // value.
                    message.IsBodyHtml = (m_mailType == Email.MailType.Html);
                    message.BodyEncoding = System.Text.Encoding.UTF8;
                    client.Send(message);
                }
            }
            finally
            {
                //For Email Sent using stream, do not delete physical file
                if (!m_bSendAttachmentUsingStream)
                {
                    // In file mode the files are removed even when sending failed.
                    foreach (var objEmailAttachment in m_lstEmailAttachments)
                    {
                        objEmailAttachment.DeleteFileForAttachment();
                    }
                }
            }
        }

        private static void AddBinaryAttachement(MailMessage message, Email.EmailAttachments objAttachment) {
            // The content type is kept, so its Name is the file name the recipient sees.
            message.Attachments.Add(new System.Net.Mail.Attachment(new System.IO.MemoryStream(objAttachment.content), objAttachment.contentType));
        }

        public List<Email.EmailAttachments> Attachments
        {
            get { return m_lstEmailAttachments; }
            set { m_lstEmailAttachments = value; }
        }
    }
}
