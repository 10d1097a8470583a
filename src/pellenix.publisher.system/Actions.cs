/*
 * Defines the job-file actions run around a conversion: ActionBase gives two Execute overloads,
 * one before the conversion and one after it that may add events to the publishing result.
 * ActionEMail is built from an email element by FromXml, may be given its own SMTP server by
 * SetSMTPInfo, and routes both overloads through Send. Before publishing the mail body is empty;
 * after it the body is the result XML and a notification event is added on success. Failures
 * return false and leave the reason in LastErrorMessage rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Xml.Linq;

using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.system
{
    /// <summary>
    /// An action of the job file, run before the conversion (pre-publishing) or after it (post-publishing)
    /// </summary>
    public abstract class ActionBase
    {
        #region Members

        protected String m_name;
        /// <summary>
        /// ActionEMail sets this only when a send fails and never clears it, so after a success it
        /// may still hold an older message.
        /// </summary>
        protected String m_lastErrorMessage;

        #endregion

        #region Properties

        public String Name { get { return m_name; } }
        public String LastErrorMessage { get { return m_lastErrorMessage; } }

        #endregion

        #region Functions

        /// <summary>
        /// Pre-publishing execution
        /// </summary>
        public abstract Boolean Execute(PublishingJob job);

        /// <summary>
        /// Post-publishing execution: the action may add events to the result
        /// </summary>
        public abstract Boolean Execute(PublishingJob job, ref PublishingResult result);

        #endregion
    }

    /// <summary>
    /// Sends an e-mail through an SMTP server; after publishing, the mail carries the publishing result XML
    /// </summary>
    public class ActionEMail : ActionBase
    {
        #region Members

        private String m_from;
        private List<String> m_to;
        private String m_subject;
        private String m_smtpServerName;
        private Int32 m_smtpPort;
        /// <summary>
        /// When null or empty, Send sets no credentials on the client.
        /// </summary>
        private String m_smtpPassword;

        #endregion

        #region Constructors

        public ActionEMail(String name, String from, List<String> to, String subject)
        {
            m_name = name;
            m_from = from;
            m_to = to;
            m_subject = subject;
        }

        /// <summary>
        /// The e-mail action of the job file: &lt;email name=".."&gt;&lt;from/&gt;&lt;to/&gt;...&lt;subject/&gt;&lt;/email&gt;
        /// </summary>
        public static ActionEMail FromXml(XElement email)
        {
            // Missing name, from or subject give null; each to element becomes one recipient, and
            // none gives an empty list.
            return new ActionEMail((String)email.Attribute("name"), (String)email.Element("from"),
                                   email.Elements("to").Select(to => to.Value).ToList(), (String)email.Element("subject"));
        }

        #endregion

        #region Functions

        /// <summary>
        /// After this call Send uses this server and port instead of the job's; the password is
        /// paired with the sender address as user name.
        /// </summary>
        public void SetSMTPInfo(String server, Int32 port, String password)
        {
            m_smtpServerName = server;
            m_smtpPort = port;
            m_smtpPassword = password;
        }

        public override Boolean Execute(PublishingJob job)
        {
            return Send(job, String.Empty);
        }

        public override Boolean Execute(PublishingJob job, ref PublishingResult result)
        {
            // The event is added only after the send succeeds, so a failed mail leaves the result
            // unchanged.
            if (Send(job, result.XML.ToString()) == false)
                return false;

            result.AddEvent(PublishingResult.EventType.Notification, PublishingResult.EventSource.PostPublishing, ErrorsAndWarnings.NoError,
                            String.Format("e-mail {0} sent to {1}", m_name, String.Join(", ", m_to)));
            return true;
        }

        /// <summary>
        /// Sends the mail through the SMTP server given by SetSMTPInfo, else through the job's
        /// </summary>
        private Boolean Send(PublishingJob job, String body)
        {
            try
            {
                using (MailMessage mail = new MailMessage())
                using (SmtpClient client = m_smtpServerName == null ? new SmtpClient(job.SMTPServerName, job.SMTPServerPort) : new SmtpClient(m_smtpServerName, m_smtpPort))
                {
                    mail.From = new MailAddress(m_from);
                    foreach (String to in m_to)
                        mail.To.Add(to);
                    mail.Subject = m_subject;
                    mail.Body = body;

                    // Without a password the client keeps its default credentials.
                    if (String.IsNullOrEmpty(m_smtpPassword) == false)
                        client.Credentials = new NetworkCredential(m_from, m_smtpPassword);

                    client.Send(mail);
                }
            }
            catch (Exception ex)
            {
                // Joins the exception's message with its inner exception's message, separated by a
                // space, so a wrapped cause is kept.
                m_lastErrorMessage = ex.InnerException == null ? ex.Message : String.Format("{0} {1}", ex.Message, ex.InnerException.Message);
                return false;
            }

            return true;
        }

        #endregion
    }
}
