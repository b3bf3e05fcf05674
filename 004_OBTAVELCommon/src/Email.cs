/*
 * Sends mail through one of several interchangeable senders and supplies the attachments and
 * recipient lists it uses. Email picks an ISendEmail implementation from a mechanism value at
 * construction, from explicit settings or from configuration. Its Attachments property reads and
 * writes the sender's own list, so attachments added through Email are the ones that get sent.
 * SendEmailStatus runs the send with retries and then clears that list, so attachments must be
 * added again before each send. EmailAttachments holds one attachment as text or bytes, and static
 * helpers check the mail server setting and turn a user or group ID into addresses.
 */
using System;
using System.Collections.Generic;
using System.Web.Mail;

namespace OBTAVEL.Common
{
	public class Email
	{
		/// <summary>
		/// One attachment, where report carries text, content carries bytes and contentType.Name
		/// carries the file name with its extension. Which of report and content is filled depends
		/// on the factory method used.
		/// </summary>
		public class EmailAttachments
		{
			public string report;
			public System.Net.Mime.ContentType contentType;
			/// <summary>
			/// Set by CreateFileFromEmailAttachments only after the file is written, and read by
			/// DeleteFileForAttachment.
			/// </summary>
			public string m_strAttachmentFilePath;
			public byte[] content;
			
			/// <summary>
			/// Writes only the report text to a new file under the attachment directory; the
			/// content bytes are not used here.
			/// </summary>
			public string CreateFileFromEmailAttachments()
			{
				string strAttachmentFileName;
				string strAttachmentFullFilePath;
				// Name is timestamp plus milliseconds, e.g. 20240101093015 followed by 123, and a
				// unique suffix, so attachments made in the same millisecond get their own names.
				strAttachmentFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + DateTime.Now.Millisecond.ToString() + Guid.NewGuid().ToString("N");
				strAttachmentFullFilePath = ObtavelConfig.GetDirectoryForAttachments() + @"\" + strAttachmentFileName;
				// The extension is the text after the last dot of contentType.Name, so
				// "data.final.csv" gives "csv". A name with no dot gives the whole name as the
				// extension.
				string[] arrFileNameExtension = contentType.Name.Split('.');
				string strFileExtension = arrFileNameExtension[arrFileNameExtension.Length - 1];
				strAttachmentFullFilePath += "." + strFileExtension;
				try
				{
					// An existing file is never overwritten.
					if (!System.IO.File.Exists(strAttachmentFullFilePath))
					{
						System.IO.FileStream objFileStreamAttachment = new System.IO.FileStream(strAttachmentFullFilePath, System.IO.FileMode.Create);
						System.IO.StreamWriter objStreamWriterAttachment = new System.IO.StreamWriter(objFileStreamAttachment);
						objStreamWriterAttachment.Write(report);
						objStreamWriterAttachment.Close();
					}
					else
					{
						// This error is caught just below and rethrown, so callers see the generic
						// prefix followed by this message.
						throw new Exception("Error creating Attachment File. File already exists.");
					}
				}
				catch (Exception ex)
				{
					strAttachmentFullFilePath = string.Empty;
					throw new Exception("Error occured when creating file for attachment." + ex.Message);
				}
				m_strAttachmentFilePath = strAttachmentFullFilePath;
				return strAttachmentFullFilePath;
			}

			public void DeleteFileForAttachment()
			{
				// File.Exists returns false for a null or empty path, so this does nothing if no
				// file was created.
				if (System.IO.File.Exists(m_strAttachmentFilePath))
				{
					System.IO.File.Delete(m_strAttachmentFilePath);
				}
			}
			
			
			/// <summary>
			/// Builds a text attachment and leaves content null. The ContentType constructor throws
			/// if strContentType is not a valid MIME type.
			/// </summary>
			public static EmailAttachments CreateAttachment(string strFileNameWithExtension, string strFileContent, string strContentType)
			{
				EmailAttachments objEmailAttachment;
				objEmailAttachment = new EmailAttachments();
				objEmailAttachment.report = strFileContent;
                System.Net.Mime.ContentType objContentType = new System.Net.Mime.ContentType(strContentType);
				objContentType.Name = strFileNameWithExtension;
				objEmailAttachment.contentType = objContentType;
				return objEmailAttachment;
			}

		    /// <summary>
		    /// Bytes-only counterpart of CreateAttachment, which leaves report null.
		    /// </summary>
		    public static EmailAttachments CreateBinaryAttachment(string fileName, byte[] content, string strContentType)
			{
				return new EmailAttachments{content = content, contentType=new System.Net.Mime.ContentType(strContentType){Name = fileName}};
			}
			
			public static EmailAttachments CreateAttachmentFromFile(string strFilePath)
			{
				return CreateAttachmentFromFile(strFilePath, "application/octet-stream");
			}
			/// <summary>
			/// The file is read as text for report and its bytes are kept in content, so binary files
			/// round-trip; the original file name becomes the attachment name.
			/// </summary>
			public static EmailAttachments CreateAttachmentFromFile(string strFilePath, string strContentType)
			{
				System.IO.FileStream objFileStreamAttachment = new System.IO.FileStream(strFilePath, System.IO.FileMode.Open);
				System.IO.StreamReader objStreamReaderAttachment = new System.IO.StreamReader(objFileStreamAttachment);
				string strContent;
				strContent = objStreamReaderAttachment.ReadToEnd();
				objStreamReaderAttachment.Close();
				string strExtension;
				strExtension = System.IO.Path.GetExtension(objFileStreamAttachment.Name);
				EmailAttachments objEmailAttachment = CreateAttachment(System.IO.Path.GetFileName(objFileStreamAttachment.Name), strContent, strContentType);
				objEmailAttachment.content = System.IO.File.ReadAllBytes(strFilePath);
				return objEmailAttachment;
			}

		}
		
		

        /// <summary>
        /// Html is 0 and Text is 1, so a comparison or cast treats Attachment, Test, Custom and csv
        /// exactly as Text.
        /// </summary>
        public enum MailType : int
		{
			Html,
			Text,
			// The pages' kinds of plain-text mail: every kind but Html goes out as text.
			Attachment = Text,
			Test = Text,
			Custom = Text,
			csv = Text
		}
		
		
        /// <summary>
        /// Chosen once by InitializeEmail, and every attachment access and send call goes through
        /// it.
        /// </summary>
        private ISendEmail m_objEmailSender;
		/// <summary>
		/// Recipient string as given, possibly several addresses separated by commas; it is split
		/// only on retries.
		/// </summary>
		private string sTo;
        /// <summary>
        /// Error messages of the last SendEmailStatus call, separated by ';', or null when the
        /// first attempt succeeded.
        /// </summary>
        public string sErrors;

        /// <summary>
        /// Has no backing field here: the list lives on the sender and is emptied after each send.
        /// </summary>
        public List<EmailAttachments> Attachments
		{
			get { return m_objEmailSender.Attachments; }
			set { m_objEmailSender.Attachments = value; }
		}

		public void AddAttachment (string filename, string content, string mimetype)
		{
			// The sender may start with no list, so one is created on the first add.
			if (Attachments == null)
				Attachments = new List<EmailAttachments>();
			Attachments.Add(EmailAttachments.CreateAttachment(filename, content, mimetype));
		}

        public void AddBinaryAttachment(string filename, byte[] content, string mimetype)
        {
            if (Attachments == null)
                Attachments = new List<EmailAttachments>();
            Attachments.Add(EmailAttachments.CreateBinaryAttachment(filename, content, mimetype));
        }


        public Email(string sTo, string sFrom, string sSMTP, string sSubject, string sMessage, MailType mailType, string sUserName, string sPassword, int iPort, bool bSSL, EMailMechanism emailMechanism)
		{
			InitializeEmail(sTo, sFrom, sSMTP, sSubject, sMessage, mailType, sUserName, sPassword, iPort, bSSL, emailMechanism);
		}
		
		/// <summary>
		/// Takes every server setting from configuration. The sender is one configured value
		/// followed by another in angle brackets, and the port defaults to 25. SSL is on only when
		/// its value reads "true" in any letter case.
		/// </summary>
		public Email(string sTo, string sSubject, string sMessage, MailType mailType)
		{
			string sFrom = ObtavelConfig.Read(675) + "<" + ObtavelConfig.Read(671) + ">";
			string sSMTP = ObtavelConfig.Read(670);
			string sUserName = ObtavelConfig.Read(2873);
			string sPassword = ObtavelConfig.Read(2874);
			int iPort = ObtavelConfig.ReadInt(2517, 25);
			string sSSL = ObtavelConfig.Read(3356);
			bool bSSL = sSSL.ToLower() == "true";
			EMailMechanism emailMechanism = (EMailMechanism)ObtavelConfig.EmailMethod;
			InitializeEmail(sTo, sFrom, sSMTP, sSubject, sMessage, mailType, sUserName, sPassword, iPort, bSSL, emailMechanism);
		}
		
		private void InitializeEmail(string sTo, string sFrom, string sSMTP, string sSubject, string sMessage, MailType mailType, string sUserName, string sPassword, int iPort, bool bSSL, EMailMechanism emailMechanism)
		{
			this.sTo = sTo;
			// NetFile and the default case both use Email_Net and differ only in the final flag:
			// false for NetFile, true otherwise. Any value not listed falls into the default. The
			// IPWorks sender gets no credentials, SSL flag or mail type.
			switch (emailMechanism)
			{
				case EMailMechanism.NetFile:
					m_objEmailSender = new Email_Net(sSMTP, iPort, sUserName, sPassword, mailType, bSSL, sFrom, sSubject, sMessage, false);
					break;
				case EMailMechanism.IPWorks:
					m_objEmailSender = new Email_IPWorks(sSMTP, iPort, sFrom, sSubject, sMessage);
					break;
				case EMailMechanism.WebFile:
					m_objEmailSender = new Email_Web(sSMTP, iPort, mailType, sFrom, sSubject, sMessage);
					break;
				default: // NetStream:
					m_objEmailSender = new Email_Net(sSMTP, iPort, sUserName, sPassword, mailType, bSSL, sFrom, sSubject, sMessage, true);
					break;
			}
		}
		
		
        /// <summary>
        /// Sends a fixed sample table as three attachments (.htm, .csv and .xml), all as
        /// application/octet-stream. This replaces any attachments already added, and it throws
        /// through SendEmail if sending fails.
        /// </summary>
        public void SendTestEmail()
        {
            PSVCore.FormatDataTable objFormatDataTable = new PSVCore.FormatDataTable();
            objFormatDataTable.AddTestData();
            string strContent = objFormatDataTable.HtmlTable(true, false);
            string strMimeType = "application/octet-stream";
            string strFileName;
            List<EmailAttachments> lstEmailAttachments;
            strFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + DateTime.Now.Millisecond.ToString() + ".htm";
            lstEmailAttachments = new List<EmailAttachments>();
            lstEmailAttachments.Add(EmailAttachments.CreateAttachment(strFileName, strContent, strMimeType));
            strContent = objFormatDataTable.GetCSV();
            strFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + DateTime.Now.Millisecond.ToString() + ".csv";
            lstEmailAttachments.Add(EmailAttachments.CreateAttachment(strFileName, strContent, strMimeType));
            strContent = objFormatDataTable.GetXML(null);
            strFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + DateTime.Now.Millisecond.ToString() + ".xml";
            lstEmailAttachments.Add(EmailAttachments.CreateAttachment(strFileName, strContent, strMimeType));
            Attachments = lstEmailAttachments;
            SendEmail();
        }

        /// <summary>
        /// Throws ApplicationException carrying the joined error messages whenever SendEmailStatus
        /// returns any.
        /// </summary>
        public void SendEmail()
        {
	        var sStatus = SendEmailStatus();
	        if (!string.IsNullOrEmpty(sStatus))
		        throw new ApplicationException(sStatus);
        }
		
		/// <summary>
		/// Tries up to EmailMaxRetry + 1 times and stops at the first attempt that throws nothing.
		/// The first attempt passes sTo whole to the sender. Each retry splits it on ',' and sends
		/// to every address, and a failure on any one repeats the whole list on the next retry. For
		/// example, with EmailMaxRetry 2 and "a,b", attempt one sends "a,b"; if that fails, attempt
		/// two sends "a" then "b". Messages from failed attempts stay in the returned text even
		/// when a later attempt succeeds.
		/// </summary>
		public string SendEmailStatus()
		{
            sErrors = null;
            for (int i = 0; i <= ObtavelConfig.EmailMaxRetry; i++)
            {
                try
                {
                    if (i == 0)
                        m_objEmailSender.SendOneEmail(sTo);
                    else
                    {
                        foreach (var sToSrv in sTo.Split(','))
                            m_objEmailSender.SendOneEmail(sToSrv);
                    }
                }
                catch (Exception ex)
                {
                    if (sErrors != null)
                        sErrors += ';';
                    sErrors += ex.Message;
                    Engine.LogError(ex);
                    continue;
                }
                break;
            }
            // Runs whether or not sending succeeded, so a resend needs its attachments added
            // again.
            Attachments.Clear();
            return sErrors;
		}
		
		/// <summary>
		/// Looks only at the Config row with key 670, which the configuration-based constructor
		/// reads as the SMTP server. A missing row, a database null, an empty value or any
		/// exception gives false.
		/// </summary>
		public static bool IsEmailConfigured(PSVDB pdb)
        {
            try
            {
                var sSql = "SELECT * FROM Config WHERE [Key] = 670";
                pdb.db.GetReader(sSql);
                if (!pdb.db.Read())
                {
                    return false;
                }
                if (Convert.IsDBNull(pdb.db.ReadStrN("Value")))
                {
                    return false;
                }
                if (pdb.db.ReadStrE("Value") == "")
                {
                    return false;
                }
                pdb.db.CloseReader();
                return true;
            }
            catch (Exception)
            {
              return false;
            }
        }

        /// <summary>
        /// Returns null when the user ID is not found; otherwise it passes the addresses to Join
        /// with a comma.
        /// </summary>
        public static string UsersEmails(int UserID)
        {
            using (PSVCore.ObtavelDatabase pdb = PSVCore.EditionOption.NewPsvDatabase())
            {
                var userEmails = GetEmailsOfUsers(UserID, pdb);
                return userEmails == null? null: userEmails.Join(",");
            }
        }

        /// <summary>
        /// Returns null for an unknown ID. A group yields the non-empty addresses of members whose
        /// UserGroup row has the group's ID as ParentU_ID. Any other user yields its own address,
        /// even when it is empty.
        /// </summary>
        public static List<string> GetEmailsOfUsers(int U_ID, PSVCore.ObtavelDatabase pdb)
        {
            pdb.GetReader("SELECT * FROM [User] Where U_ID = " + U_ID);
            if (!pdb.Read()) return null;

            var listOfEmails = new List<string>();
            if (pdb.ReadInt0("Type") == (int)USER_TYPES.GROUP)
            {
                pdb.GetReader("SELECT Email FROM [User] INNER JOIN [UserGroup] ON [User].U_ID = [UserGroup].U_ID Where [UserGroup].ParentU_ID = " + U_ID);
                while (pdb.Read())
                {
                    var email = pdb.ReadStrE("Email");
                    if (!string.IsNullOrEmpty(email))
                        listOfEmails.Add(email);
                }
            }
            else
            {
                listOfEmails.Add(pdb.ReadStrE("Email"));
            }
            return listOfEmails;
        }

        /// <summary>
        /// Same lookup as GetEmailsOfUsers but on its own database connection, and it never returns
        /// null. An unknown ID gives an empty list, empty addresses are skipped for single users
        /// too, and each address is trimmed.
        /// </summary>
        public static List<string> UsersEmailsList(int UserID)
        {
            var lstEmails = new List<string>();
            using (PSVCore.ObtavelDatabase pdb = PSVDB.New())
            {
                pdb.GetReader("SELECT * FROM [User] Where U_ID = " + UserID);
                if (pdb.Read()){
                    if (pdb.ReadInt0("Type") == (int)USER_TYPES.GROUP)
                    {
                        pdb.GetReader("SELECT Email FROM [User] INNER JOIN [UserGroup] ON [User].U_ID = [UserGroup].U_ID Where [UserGroup].ParentU_ID = " + UserID);
                        while (pdb.Read())
                        {
                            var sEmail = pdb.ReadStrE("Email");
                            if (!string.IsNullOrEmpty(sEmail))
                                lstEmails.Add(sEmail.Trim());
                        }
                    }
                    else{
                        var sEmail = pdb.ReadStrE("Email");
                        if (!string.IsNullOrEmpty(sEmail))
                        lstEmails.Add(sEmail.Trim());
                    }
                }
            }
            return lstEmails;
        }
    }

    /// <summary>
    /// One way of sending the message that Email holds (Email_Net, Email_Web, Email_IPWorks).
    /// </summary>
    public interface ISendEmail
    {
        /// <summary>
        /// Email's Attachments property reads and writes this list directly.
        /// </summary>
        List<Email.EmailAttachments> Attachments { get; set; }
        /// <summary>
        /// Called by Email either with the full comma-separated recipient string or, on retries,
        /// with one address at a time.
        /// </summary>
        void SendOneEmail(string sTo);
    }
}
