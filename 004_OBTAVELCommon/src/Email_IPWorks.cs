/*
 * Sends one message through the IPWorks Filemailer component, building a new mailer for each call.
 * Attachments are attached by path, so each is written to disk just before the send and deleted in
 * the finally block whether or not sending succeeded.
 */
using System.Collections.Generic;

namespace OBTAVEL.Common
{
    public class Email_IPWorks : ISendEmail
    {
        private string m_sServerName = string.Empty;
        private int m_iPort = 25;

        private string m_sFrom = string.Empty;
        private string m_sSubject = string.Empty;
        private string m_sMessage = string.Empty;
        private List<Email.EmailAttachments> m_lstEmailAttachments = new List<Email.EmailAttachments>();

        public Email_IPWorks(string sServerName, int iPort, string sFrom, string sSubject, string sMessage)
        {
            m_sServerName = sServerName;
            m_iPort = iPort;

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
                // A fresh mailer per call means nothing carries over between the retries made by
                // Email.SendEmailStatus.
                nsoftware.IPWorks.Filemailer objFilemailer = new nsoftware.IPWorks.Filemailer();
                objFilemailer.AuthMechanism = nsoftware.IPWorks.FilemailerAuthMechanisms.amUserPassword;
                objFilemailer.MailPort = m_iPort;
                objFilemailer.MailServer = m_sServerName;
                objFilemailer.From = m_sFrom;
                objFilemailer.SendTo = sTo;
                objFilemailer.Subject = m_sSubject;
                objFilemailer.MessageText = m_sMessage;

                foreach (Email.EmailAttachments objEmailAttachment in m_lstEmailAttachments)
                {
                    // Each call writes a new timestamped file, so a retry never reuses the file of
                    // a failed attempt.
                    string strFullFilePath = objEmailAttachment.CreateFileFromEmailAttachments();
                    objFilemailer.AddAttachment(strFullFilePath);
                }


                objFilemailer.Send();


            }
            finally
            {
                // Attachments with no file on disk are left alone by DeleteFileForAttachment, so a
                // failure halfway through writing files is handled.
                foreach (Email.EmailAttachments objEmailAttachment in m_lstEmailAttachments)
                {
                    objEmailAttachment.DeleteFileForAttachment();
                }
            }
        }
    }
}
