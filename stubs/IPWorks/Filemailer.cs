// Working replacement of the IPWorks file mailer component (nsoftware.IPWorks.Filemailer),
// written from its callers: one message with file attachments, sent through
// System.Net.Mail.SmtpClient.
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Mail;

namespace nsoftware.IPWorks
{
    public enum FilemailerAuthMechanisms { amUserPassword = 0 }

    public class Filemailer : Component
    {
        readonly List<string> attachments = new List<string>();

        /// <summary>Kept: the callers give no user, so the mail is sent without logging on.</summary>
        public FilemailerAuthMechanisms AuthMechanism { get; set; }
        public string MailServer { get; set; }
        public int MailPort { get; set; } = 25;
        public string From { get; set; }
        /// <summary>Recipients, separated by commas.</summary>
        public string SendTo { get; set; }
        public string Subject { get; set; }
        public string MessageText { get; set; }

        public void AddAttachment(string fileName)
        {
            attachments.Add(fileName);
        }

        public void Send()
        {
            using (MailMessage msg = new MailMessage())
            {
                msg.From = new MailAddress(From);
                msg.To.Add(SendTo);
                msg.Subject = Subject;
                msg.Body = MessageText;
                foreach (string file in attachments) msg.Attachments.Add(new Attachment(file));
                using (SmtpClient client = new SmtpClient(MailServer, MailPort))
                {
                    try { client.Send(msg); }
                    catch (SmtpException e) { throw new IPWorksException((int)e.StatusCode, e.Message); }
                }
            }
        }
    }
}
