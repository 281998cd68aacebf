/*
 * Wraps one reusable mail message and SMTP client. The constructor fixes the sender, UTF-8
 * encoding, high priority and login. The Set and SetAttachment calls fill in the subject, body and
 * attachments, and each returns the same instance so calls can be chained. Send then replaces the
 * recipients and transmits, while the content and attachments stay in place for later sends.
 */
using System.Net.Mail;
using System.Text;
using System.IO;

namespace zaldarel
{
    public class Email
    {
        protected MailMessage Message;
        protected SmtpClient Smtp;

        public Email(string smtpHost, int smtpPort, string fromAddress, string mailPassword)
        {
            Message = new MailMessage();
            Message.From = new MailAddress(fromAddress);
            Message.SubjectEncoding = Encoding.UTF8;
            Message.BodyEncoding = Encoding.UTF8;
            Message.Priority = MailPriority.High;

            Smtp = new SmtpClient();
            Smtp.Host = smtpHost;
            Smtp.Port = smtpPort;
            Smtp.UseDefaultCredentials = true;
            // Assigned after UseDefaultCredentials because setting that flag replaces Credentials.
            // The sender address doubles as the login name.
            Smtp.Credentials = new System.Net.NetworkCredential(fromAddress, mailPassword);
        }

        public Email Set(string title, string body, bool isBodyHtml = false)
        {
            Message.Subject = title;
            Message.Body = body;
            Message.IsBodyHtml = isBodyHtml;
            return this;
        }
        public Email SetAttachment(params Attachment[] attachment)
        {
            // Removes earlier attachments without disposing them, so the caller keeps ownership of
            // the given Attachment objects.
            Message.Attachments.Clear();
            foreach (var a in attachment)
                Message.Attachments.Add(a);
            return this;
        }
        public Email SetAttachment(params string[] attachmentPath)
        {
            DisposeAttachments();
            foreach (var a in attachmentPath)
                Message.Attachments.Add(new Attachment(new FileStream(a, FileMode.Open, FileAccess.Read), Path.GetFileName(a)));
            return this;
        }
        public Email Set(string title, string body, bool isBodyHtml, params string[] attachmentPath)
        {
            Message.Subject = title;
            Message.Body = body;
            Message.IsBodyHtml = isBodyHtml;
            DisposeAttachments();
            foreach (var a in attachmentPath)
                Message.Attachments.Add(new Attachment(new FileStream(a, FileMode.Open, FileAccess.Read), Path.GetFileName(a)));
            return this;
        }
        // Closes the files of the attachments being replaced.
        protected void DisposeAttachments()
        {
            foreach (var a in Message.Attachments)
                a.Dispose();
            Message.Attachments.Clear();
        }
        public bool Send(params string[] recipient)
        {
            try
            {
                Message.To.Clear();
                foreach (var r in recipient)
                    if (!string.IsNullOrEmpty(r))
                        Message.To.Add(new MailAddress(r));

                try
                {
                    Smtp.Send(Message);
                    return true;
                }
                catch
                {
                    // SMTP failures are reported only as false, and the exception is discarded.
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

    }
}
