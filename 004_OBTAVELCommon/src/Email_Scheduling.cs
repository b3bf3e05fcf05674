using System;
using System.Runtime.CompilerServices;
using OBTAVEL.Common;
using PSVCore;
using System.Xml.Serialization;
using Email = OBTAVEL.Common.Email;


namespace OBTAVEL.Common
{
    /// <summary>
    /// Helper class for Email_Scheduling class
    /// </summary>
    public class Email_Scheduling : CommonBase
    {
        public void EmailScheduleReport(int UserID, string strReport, int iType, string strPageLink, PSVDB pdb)
        {
            // An empty file name means the report text is sent as the message body, not as an
            // attachment.
            EmailScheduleReport(UserID, strReport, iType, strPageLink, pdb, string.Empty);
        }

        /// <summary> Write a report to a file and then email. </summary>
        /// <param name="UserID"> The user email addresses that we are going to send the report to.</param>
        /// <param name="strReport">The report that is going to get sent to the users.</param>
        /// <param name="iType"> The type of report that we are emailing.</param>
        /// <param name="strPageLink"> The page that we are going to link to from the web site.</param>
        /// <param name="pdb">The database to read from.</param>
        /// <param name="strFileName">If not empty, then writes the results to a file first, and then send as an attachment.</param>
        public void EmailScheduleReport(int UserID, string strReport, int iType, string strPageLink, PSVDB pdb, string strFileName)
        {
            // Without a file name, the array holds the raw report string.
            object[] attchSection = new object[] { strReport };
            if (!string.IsNullOrEmpty(strFileName))
            {
                string mime = "application/octet-stream";
                // Replaces the raw string, so the text overload passes exactly one element: either
                // a string or an attachment.
                attchSection = new object[] { Email.EmailAttachments.CreateAttachment(strFileName, strReport, mime) };
            }
            EmailScheduleReport(UserID, attchSection, iType, strPageLink, pdb);
        }


        /// <summary> Allows a variety of attachments to be sent with the message (eg. csv). </summary>
        /// <param name="attachments">Parameters to be passed to Email object; should only be additonal items to be attached.
        /// First element is the name of the attachment, second is the type and third is the content array</param>
        public void EmailScheduleReport(int UserID, object[] attachments, int iType, string strPageLink, PSVDB pdb)
        {
            try
            {
                string sEmailTo = Email.UsersEmails(UserID);

                // Users without an address are logged and skipped, not treated as an error.
                if (String.IsNullOrEmpty(sEmailTo))
                {
                    TraceUtil.LogMessage("User U_ID=" + UserID + " does not have email address assigned; skipping.");
                    return;
                }

                // pull stuff from db
                string strSubject = String.Empty;

                Email e;
                // Types not listed here leave the subject empty. Type 4474 reads string 4475, not
                // 4474. Type 353 uses a fixed English subject, so lang has no effect on it.
                switch (iType)
                {
                    case 1:
                        strSubject = StringName(1836);
                        break;
                    case 2:
                        strSubject = StringName(1837);
                        break;
                    case 3:
                        strSubject = StringName(1838);
                        break;
                    case 4:
                        strSubject = StringName(1839);
                        break;
                    case 5:
                        strSubject = StringName(1840);
                        break;
                    case 7:
                        strSubject = StringName(1841);
                        break;
                    case 353:
                        strSubject = "Results of Scheduled Toner Changes Report From PrintSuperVisor";
                        break;
                    case 3374:
                        strSubject = StringName(3374);
                        break;
                    case 3249:
                        strSubject = StringName(3249);
                        break;
                    case 2855:
                        strSubject = StringName(2855);
                        break;
                    case 4474:
                        strSubject = StringName(4475);
                        break;
                    case 4390://PMI report - "Results of Scheduled PM Report From PrintSuperVisor"
                        strSubject = StringName(4637);
                        break;
                }

                // Types 2, 3 and 7 and all unlisted types fall to the HTML branch.
                switch (iType)
                {
                    case 1:
                    case 5:
                    case 4:
                    case 3374:
                    case 3249:
                    case 2855:
                    case 353:
                    case 4474:
                    case 4390:
                        // Text branch: the body is the fixed string 1842. Only EmailAttachments
                        // items are attached, so a raw string report is dropped here. A null
                        // attachments array throws.
                        e = new Email(sEmailTo, strSubject, StringName(1842), Email.MailType.Text);
                        foreach (Object O in attachments)
                            if (O is Email.EmailAttachments)
                                e.Attachments.Add((Email.EmailAttachments)O);
                        e.SendEmail();
                        break;
                    default:
                        if (attachments != null)
                        {
                            // HTML branch: a string first element becomes the message body. An
                            // attachment object there is attached under the fixed body text.
                            string eMessage = attachments[0] as string;

                            e = new Email(sEmailTo, strSubject, eMessage ?? StringName(1842), Email.MailType.Html);
                            foreach (Object O in attachments)
                                if (O is Email.EmailAttachments)
                                    e.Attachments.Add((Email.EmailAttachments)O);

                            e.SendEmail();
                        }
                        break;
                }


            } catch (System.Exception ex)
            {
                // The error is logged here and then rethrown to the caller.
                Engine.LogError(ex);
                throw ex;
            }
        }
    }
}
