/*
 * Sends plain-text or HTML mail through an SMTP server, with attachments either streamed from
 * memory or written to temporary files. The constructor sets up one SmtpClient with credentials
 * and SSL and installs a process-wide certificate check. SendOneEmail then builds one message for
 * one recipient from the stored sender, subject and body and the shared Attachments list.
 * EmailAttachments holds an attachment's content as text (report) or bytes, plus a content type
 * whose Name gives the file name and extension. In file mode each send writes every attachment to
 * a tmp folder and deletes the files afterwards, so the same list can be sent again.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Generic;

namespace PSVCore
{
    public class Email_Net
    {
        string m_sServerName = string.Empty;
        int m_iPort = 25;
        string m_sUserName = string.Empty;
        string m_sPassword = string.Empty;
        MailType m_mailType = MailType.Text;
        Boolean m_bSSL = false;
        String m_sFrom = string.Empty;
        String m_sSubject = string.Empty;
        String m_sMessage = string.Empty;
        List<EmailAttachments> m_lstEmailAttachments = new List<EmailAttachments>();
        private Boolean m_bSendAttachmentUsingStream = false;

        SmtpClient client = null;
        public Email_Net(string sServerName, int iPort, string sUserName, string sPassword, MailType mailType, Boolean bSSL, string sFrom, string sSubject, string sMessage, Boolean bSendAttachmentUsingStream)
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

            // An empty or whitespace user name falls back to the process's default network
            // credentials; otherwise the given user and password are used.
            client = new SmtpClient(m_sServerName, m_iPort);
            if (m_sUserName.Trim() == "")
            {
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
            {
                client.Credentials = new NetworkCredential(m_sUserName, m_sPassword);
            }
            m_mailType = mailType;
            client.EnableSsl = bSSL;


            // The callback is static on ServicePointManager, so it applies to every SSL connection
            // in the process and replaces any earlier callback. It accepts a certificate only when
            // there are no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidationCB);
        }
        public bool RemoteCertificateValidationCB(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
		
        public void SendOneEmail(string sTo1)
        {
            try
            {
                // MailMessage parses the from and to addresses here and throws FormatException on
                // a malformed one.
                sTo1 = sTo1.Trim();
				MailMessage message = new MailMessage(m_sFrom, sTo1);
				try
				{
					if (m_bSendAttachmentUsingStream)
					{
						foreach (EmailAttachments emailAttachments in m_lstEmailAttachments)
						{
							// Bytes loaded by CreateAttachmentFromFile take precedence; otherwise
							// the report text is encoded with Encoding.Default, so how non-ASCII
							// text comes out depends on the machine.
							byte[] data = emailAttachments.m_fileBytes ?? System.Text.Encoding.Default.GetBytes(emailAttachments.report);
							message.Attachments.Add(new Attachment(new System.IO.MemoryStream(data), emailAttachments.contentType));
						}
					}
					else
					{
						foreach (EmailAttachments emailAttachments in m_lstEmailAttachments)
						{
							// Each send writes a fresh temporary file per attachment, and its path
							// is stored on the attachment so the outer finally can delete it.
							string strFilePath = emailAttachments.CreateFileFromEmailAttachments();
							message.Attachments.Add(new Attachment(strFilePath));
						}
					}

					message.Subject = m_sSubject;
					message.Body = m_sMessage;
					message.IsBodyHtml = (m_mailType == MailType.Html) ? true : false;
					message.BodyEncoding = System.Text.Encoding.UTF8;

					client.Send(message);
				} finally
				{
					// Disposing the message also disposes its attachments, which releases the
					// memory streams or the open temporary files before they are deleted below.
					if (message != null) message.Dispose();
				}
            }
            finally
            {
                // This runs even when building or sending fails, so any temp files written so far
                // are removed. Stream mode writes no files and skips it.
                if (!m_bSendAttachmentUsingStream)
                {
                    foreach (EmailAttachments emailAttachments in m_lstEmailAttachments)
                    {
                        emailAttachments.DeleteFileForAttachment();
                    }
                }
            }
        }
        /// <summary>
        /// The list is shared, not copied: setting it replaces the list used by later sends, and
        /// changes made to the returned list affect them too.
        /// </summary>
        public List<EmailAttachments> Attachments
        {
            get { return this.m_lstEmailAttachments; }
            set { this.m_lstEmailAttachments = value; }
        }
    }
    public class EmailAttachments
    {
        public string report;
        public ContentType contentType;
        public string m_strAttachmentFilePath;
        internal byte[] m_fileBytes;
        public string CreateFileFromEmailAttachments()
        {
            String strFileName;
            String strFilePath;
            System.DateTime date = System.DateTime.Now;

            // Names are second-resolution time plus milliseconds and a unique suffix; "hh" is a
            // 12 hour clock, so the time part alone does not distinguish morning and evening.
            strFileName = date.ToString("yyyyMMddhhmmss") + System.DateTime.Now.Millisecond.ToString() + Guid.NewGuid().ToString("N");
            // Example: a content type named "usage.csv" gives a path like
            // <tmp>\<timestamp><ms><guid>.csv. The extension is the text after the last dot, so a
            // name with no dot becomes its own extension.
            strFilePath = GetDirectoryForAttachments() + @"\" + strFileName;
            // extension for file name
            string[] strBreakupFileName = contentType.Name.Split('.');
            string strFileExt = strBreakupFileName[strBreakupFileName.Length -1];
            strFilePath = strFilePath + "." + strFileExt;

            try
            {
                // An existing file is treated as an error rather than overwritten. That exception
                // and any I/O error are rethrown as a plain Exception with the original message
                // appended.
                if (!System.IO.File.Exists(strFilePath))
                {
                    System.IO.FileStream fileStream = new System.IO.FileStream(strFilePath, System.IO.FileMode.Create);
                    System.IO.StreamWriter stringWriter = new System.IO.StreamWriter(fileStream);
                    // Bytes go straight to the file stream and text goes through the writer.
                    // Closing the writer flushes it and also closes the file stream.
                    if (m_fileBytes != null) fileStream.Write(m_fileBytes, 0, m_fileBytes.Length);
                    else stringWriter.Write(report);
                    stringWriter.Close();
                }
                else
                {
                    throw new Exception("Error creating Attachment File. File already exists.");
                }
            }
            catch (Exception ex)
            {
                strFilePath = string.Empty;
                throw new Exception("Error occured when creating file for attachment." + ex.Message);
            }
            // Set only on success, so DeleteFileForAttachment acts on the last file written for
            // this attachment.
            m_strAttachmentFilePath = strFilePath;
            return strFilePath;
        }
        public void DeleteFileForAttachment()
        {
            if (System.IO.File.Exists(m_strAttachmentFilePath))
            {
                System.IO.File.Delete(m_strAttachmentFilePath);
            }
        }
        /// <summary>
        /// Under ASP.NET this resolves a tmp folder next to the current request path; otherwise it
        /// resolves one next to the process working directory. The folder is created if it is
        /// missing.
        /// </summary>
        public static string GetDirectoryForAttachments()
        {
            string filepath = string.Empty;
            if (System.Web.HttpContext.Current != null)
            {
                filepath = System.Web.HttpContext.Current.Server.MapPath(".") + "\\..\\tmp";
            }
            else
            {
                filepath = System.Environment.CurrentDirectory + "\\..\\tmp";

            }
            if (!System.IO.Directory.Exists(filepath))
            {
                System.IO.Directory.CreateDirectory(filepath);
            }
            return filepath;
        }
        public static EmailAttachments CreateAttachment(string strFileNameWithExtension, string strFileContent, string strContentType)
        {
            EmailAttachments emailAttachments = new EmailAttachments();
            emailAttachments.report = strFileContent;
            // The ContentType constructor parses the media type string and throws FormatException
            // if it is invalid. Name carries the file name that supplies the attachment's
            // extension.
            System.Net.Mime.ContentType contentType = new System.Net.Mime.ContentType(strContentType);
            contentType.Name = strFileNameWithExtension;
            emailAttachments.contentType = contentType;
            return emailAttachments;
        }
        public static EmailAttachments CreateAttachmentFromFile(string strFilePath)
        {
            // Closing the reader also closes the file stream. The bytes are then read again
            // separately, and both send modes use them. The media type is always
            // application/octet-stream.
            System.IO.FileStream fileStream = new System.IO.FileStream(strFilePath, System.IO.FileMode.Open);
            System.IO.StreamReader stringReader = new System.IO.StreamReader(fileStream);
            // Content is also read as text for the report field; the raw bytes are kept for sending.
            string strFileContent = stringReader.ReadToEnd();
            stringReader.Close();
            string strExt = System.IO.Path.GetExtension(fileStream.Name);
            string contentType = "application/octet-stream";

            EmailAttachments emailAttachments = CreateAttachment(System.IO.Path.GetFileName(fileStream.Name), strFileContent, contentType);
            emailAttachments.m_fileBytes = System.IO.File.ReadAllBytes(strFilePath);
            return emailAttachments;
        }
    }
}
