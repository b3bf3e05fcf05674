/*
 * Sends one message through the System.Web.Mail classes. Like Email_IPWorks it attaches by path,
 * so each attachment is written to disk before sending and deleted in the finally block whether or
 * not the send succeeded. The server goes into the static SmtpMail.SmtpServer, shared by all code
 * in the process.
 */
using System.Collections.Generic;

namespace OBTAVEL.Common
{
    public class Email_Web : ISendEmail
    {
        private string m_sServerName = string.Empty;
        private int m_iPort = 25;
        private Email.MailType m_mailType = Email.MailType.Text;

        private string m_sFrom = string.Empty;
        private string m_sSubject = string.Empty;
        private string m_sMessage = string.Empty;
        private List<Email.EmailAttachments> m_lstEmailAttachments = new List<Email.EmailAttachments>();

        public Email_Web(string sServerName, int iPort, Email.MailType mailType, string sFrom, string sSubject, string sMessage)
        {
            m_sServerName = sServerName;
            m_iPort = iPort;
            m_mailType = mailType;

            m_sFrom = sFrom;
            m_sSubject = sSubject;
            m_sMessage = sMessage;
        }

        public List<Email.EmailAttachments> Attachments
        {
            get { return m_lstEmailAttachments; }
            set { m_lstEmailAttachments = value; }
        }


        public void  SendOneEmail(string sTo)
        {
            try
            {
                System.Web.Mail.MailMessage objMailMessage = new System.Web.Mail.MailMessage();
                objMailMessage.From = m_sFrom;
                objMailMessage.To = sTo;
                objMailMessage.Subject = m_sSubject;
				
				// Only MailType.Html gives an HTML body; every other kind is plain text.
				objMailMessage.BodyFormat = (m_mailType == Email.MailType.Html ? System.Web.Mail.MailFormat.Html : System.Web.Mail.MailFormat.Text);
                
                objMailMessage.Body = m_sMessage;
                foreach (Email.EmailAttachments objEmailAttachment in m_lstEmailAttachments)
                {
                    string strFullFilePath = objEmailAttachment.CreateFileFromEmailAttachments();
                    objMailMessage.Attachments.Add(new System.Web.Mail.MailAttachment(strFullFilePath));
                }

                // Assigned right before Send, since any other code in the process can change this
                // static value.
                System.Web.Mail.SmtpMail.SmtpServer = m_sServerName;
                System.Web.Mail.SmtpMail.Send(objMailMessage);
            }
            finally
            {
                // Attachments with no file on disk are ignored by DeleteFileForAttachment, so this
                // is harmless after a partial failure.
                foreach (Email.EmailAttachments objEmailAttachment in m_lstEmailAttachments)
                {
                    objEmailAttachment.DeleteFileForAttachment();
                }
            }
        }
    }
}
