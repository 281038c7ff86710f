/*
 * Wraps a MailKit Pop3Client and turns each email it reads into a System.Net.Mail message. Connect
 * must succeed before any other call. The email ids callers pass are 1-based POP3 message numbers,
 * and every call converts them to MailKit's 0-based index by subtracting 1. Disconnect ends the
 * session with QUIT, which is when emails marked by DeleteEmail are removed. EmailUid pairs a
 * session message number with its unique id, and RxMailMessage.ReadMimeMessage copies the headers,
 * addresses, text parts and attachments of a MimeMessage into the MailMessage properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace Pop3
{
    /// <summary>
    /// POP3 client of the mail threads, on MailKit. An email id is the POP3 message number of the
    /// message in this session (1 is the first message, as UIDL lists them); MailKit counts from 0.
    /// </summary>
    public class Pop3MimeClient
    {
        /// <summary>
        /// GetEmail starts the message of a lost-connection IOException with this text, unless the
        /// message already contains it, so callers can recognise a dropped connection from the
        /// message alone.
        /// </summary>
        private const string TRANSPORT_ERROR = "Unable to read data from the transport connection";

        private Pop3Client m_client = new Pop3Client();
        private string m_host;
        private int m_port;
        private bool m_useSsl;
        private string m_username;
        private string m_password;
        private bool m_isCollectRawEmail = false;
        private bool m_getAttachments = true;

        /// <summary>
        /// With this constructor the connection fields keep their defaults: a null host and null
        /// credentials, port 0 and no SSL.
        /// </summary>
        public Pop3MimeClient()
        {
        }

        public Pop3MimeClient(string host, int port, bool useSsl, string username, string password)
        {
            m_host = host;
            m_port = port;
            m_useSsl = useSsl;
            m_username = username;
            m_password = password;
        }

        //in milliseconds
        public int ReadTimeout
        {
            get
            {
                return m_client.Timeout;
            }
            set
            {
                m_client.Timeout = value;
            }
        }

        //keep the raw headers of each email read so that MailStructure can show them
        public bool IsCollectRawEmail
        {
            get
            {
                return m_isCollectRawEmail;
            }
            set
            {
                m_isCollectRawEmail = value;
            }
        }

        //when false GetEmail reads the headers only
        public bool GetAttachments
        {
            get
            {
                return m_getAttachments;
            }
            set
            {
                m_getAttachments = value;
            }
        }

        public void Connect()
        {
            // With useSsl the connection uses TLS from the first byte (SslOnConnect); otherwise it
            // uses SecureSocketOptions.None, which means no encryption and no STARTTLS upgrade.
            m_client.Connect(m_host, m_port, m_useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);

            try
            {
                m_client.Authenticate(m_username, m_password);
            }
            catch (Exception)
            {
                // If login fails, the socket is closed without sending QUIT and the exception is
                // rethrown, so a failed Connect leaves the client disconnected and ready for
                // another Connect.
                m_client.Disconnect(false);
                throw;
            }
        }

        //QUIT, so that the emails deleted take effect
        public void Disconnect()
        {
            // POP3 removes the emails marked by DeleteEmail only when the session ends with QUIT.
            // If the connection drops without this call, those emails stay on the server.
            m_client.Disconnect(true);
        }

        public bool isConnected()
        {
            // A connection that is open but not logged in counts as not connected.
            return m_client.IsConnected && m_client.IsAuthenticated;
        }

        public bool GetMailboxStats(out int numberOfEmails, out int mailboxSize)
        {
            // The size is the sum of the per-message sizes, so two emails of 1200 and 800 bytes
            // give 2000. MailKit reports errors by throwing, so this method never returns false.
            numberOfEmails = m_client.GetMessageCount();
            mailboxSize = 0;

            foreach (int size in m_client.GetMessageSizes())
            {
                mailboxSize += size;
            }

            return true;
        }

        public bool GetUniqueEmailIdList(out List<EmailUid> emailUids)
        {
            IList<string> uids = m_client.GetMessageUids();

            emailUids = new List<EmailUid>();
            for (int i = 0; i < uids.Count; i++)
            {
                // The UIDs come in message order, so the third UID gets EmailId 3. That number
                // holds only for this session; the UID is the part that lasts across sessions.
                emailUids.Add(new EmailUid(i + 1, uids[i]));
            }

            return true;
        }

        //"Name: value" lines of the headers of the email; false when they could not be read
        public bool GetHeadersCommand(int emailId, ref List<string> headerLines)
        {
            try
            {
                // Id 1 reads MailKit index 0. An id of 0, or one past the message count, throws,
                // and the catch below turns that into false.
                HeaderList headers = m_client.GetMessageHeaders(emailId - 1);

                headerLines = new List<string>();
                foreach (Header header in headers)
                {
                    headerLines.Add(header.Field + ": " + header.Value);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public int GetEmailSize(int emailId)
        {
            // This method and DeleteEmail have no catch, so MailKit errors reach the caller.
            return m_client.GetMessageSize(emailId - 1);
        }

        public void DeleteEmail(int emailId)
        {
            m_client.DeleteMessage(emailId - 1);
        }

        /// <summary>
        /// Reads the email into a new message (headers only when GetAttachments is false). Returns false when the
        /// server refuses the email or it cannot be converted (message then holds what was read). When the connection
        /// is lost it sets reconnectNeeded and throws an IOException whose message starts with
        /// "Unable to read data from the transport connection".
        /// </summary>
        public bool GetEmail(int emailId, ref RxMailMessage message, ref bool reconnectNeeded)
        {
            // The message is replaced before anything is read, so a caller that gets false still
            // holds a non-null message, possibly part-filled by ReadMimeMessage.
            message = new RxMailMessage();

            MimeMessage mimeMessage;

            try
            {
                if (m_getAttachments)
                {
                    mimeMessage = m_client.GetMessage(emailId - 1);
                }
                else
                {
                    // Only the header block is fetched. A MimeMessage built from headers alone has
                    // no body parts, so the result has an empty Body and no views or attachments.
                    mimeMessage = new MimeMessage(m_client.GetMessageHeaders(emailId - 1));
                }
            }
            catch (Exception e)
            {
                // These exception types mean the connection can no longer be used, so the caller
                // is told to reconnect. Any other exception, such as a refusal from the server,
                // gives false and leaves the connection as it is.
                if (e is IOException || e is SocketException || e is TimeoutException || e is ProtocolException ||
                    e is ServiceNotConnectedException || e is OperationCanceledException)
                {
                    reconnectNeeded = true;

                    // For example, "Connection reset" becomes "Unable to read data from the
                    // transport connection: Connection reset". The original exception is kept as
                    // the inner exception.
                    string error = e.Message.Contains(TRANSPORT_ERROR) ? e.Message : TRANSPORT_ERROR + ": " + e.Message;
                    throw new IOException(error, e);
                }

                return false;
            }

            try
            {
                // If conversion fails partway, the message keeps whatever was filled in before the
                // failure.
                message.ReadMimeMessage(mimeMessage, m_isCollectRawEmail);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static string DecodeByteArryToString(byte[] bytes, Encoding encoding)
        {
            return encoding.GetString(bytes);
        }
    }

    /// <summary>
    /// An email on the server: its POP3 message number in this session and its unique id. Two are equal when their
    /// unique ids are.
    /// </summary>
    public class EmailUid
    {
        private int m_emailId;
        private string m_uid;

        public EmailUid(int emailId, string uid)
        {
            m_emailId = emailId;
            m_uid = uid;
        }

        public int EmailId
        {
            get
            {
                return m_emailId;
            }
        }

        public string Uid
        {
            get
            {
                return m_uid;
            }
        }

        public override bool Equals(object obj)
        {
            EmailUid other = obj as EmailUid;
            // EmailId is ignored, so the same email seen in two sessions under different numbers
            // compares equal, and Contains or IndexOf can match lists from different sessions.
            // GetHashCode hashes only the UID, so it agrees with this; two null UIDs are equal and
            // both hash to 0.
            return other != null && other.m_uid == m_uid;
        }

        public override int GetHashCode()
        {
            return m_uid == null ? 0 : m_uid.GetHashCode();
        }
    }

    /// <summary>
    /// An email read from the server. The text parts are the AlternateViews (text/plain first, then text/html,
    /// as utf-8), every other part is an Attachment.
    /// </summary>
    public class RxMailMessage : MailMessage
    {
        private DateTime m_deliveryDate;
        /// <summary>
        /// Stays null unless raw headers were collected; MailStructure then writes a short summary
        /// in its place.
        /// </summary>
        private string m_rawHeaders;

        public DateTime DeliveryDate
        {
            get
            {
                return m_deliveryDate;
            }
        }

        internal void ReadMimeMessage(MimeMessage mimeMessage, bool collectRawHeaders)
        {
            if (collectRawHeaders)
            {
                StringBuilder raw = new StringBuilder();
                foreach (Header header in mimeMessage.Headers)
                {
                    // RawValue is decoded as UTF-8 and appended directly after the colon, with no
                    // separator written between headers.
                    raw.Append(header.Field + ":" + Encoding.UTF8.GetString(header.RawValue));
                }
                m_rawHeaders = raw.ToString();
            }

            foreach (Header header in mimeMessage.Headers)
            {
                try
                {
                    // Headers is a NameValueCollection, so a repeated header such as Received
                    // keeps every value under one name. A header that System.Net.Mail refuses is
                    // skipped, and the loop goes on with the rest.
                    Headers.Add(header.Field, header.Value);
                }
                catch (Exception)
                {
                    //a header name or value that System.Net.Mail does not take
                }
            }

            //no Date header: it was delivered now
            m_deliveryDate = mimeMessage.Date == DateTimeOffset.MinValue ? DateTime.Now : mimeMessage.Date.LocalDateTime;

            if (mimeMessage.Subject != null)
            {
                // MailMessage refuses a subject containing line breaks, so CR is removed and LF
                // becomes a space: "Hello\r\nWorld" becomes "Hello World".
                Subject = mimeMessage.Subject.Replace("\r", "").Replace("\n", " ");
            }

            // From takes the first mailbox that System.Net.Mail accepts. If none is accepted, From
            // stays null.
            foreach (MailboxAddress mailbox in mimeMessage.From.Mailboxes)
            {
                MailAddress address = ToMailAddress(mailbox);
                if (address != null)
                {
                    From = address;
                    break;
                }
            }

            if (mimeMessage.Sender != null)
            {
                // This is null when System.Net.Mail does not accept the address.
                Sender = ToMailAddress(mimeMessage.Sender);
            }

            foreach (MailboxAddress mailbox in mimeMessage.ReplyTo.Mailboxes)
            {
                MailAddress address = ToMailAddress(mailbox);
                if (address != null)
                {
                    ReplyTo = address;
                    break;
                }
            }

            // Every acceptable recipient is added and unacceptable ones are skipped. Cc and Bcc
            // are not copied.
            foreach (MailboxAddress mailbox in mimeMessage.To.Mailboxes)
            {
                MailAddress address = ToMailAddress(mailbox);
                if (address != null)
                {
                    To.Add(address);
                }
            }

            List<TextPart> plainParts = new List<TextPart>();
            List<TextPart> htmlParts = new List<TextPart>();
            List<MimePart> attachedParts = new List<MimePart>();

            // A text part marked as an attachment goes to the attachments, and so does a text part
            // that is neither plain nor HTML, such as text/calendar. An entity that is neither a
            // TextPart nor a MimePart, such as an attached email, is dropped.
            foreach (MimeEntity entity in mimeMessage.BodyParts)
            {
                TextPart text = entity as TextPart;

                if (text != null && !text.IsAttachment && text.IsPlain)
                {
                    plainParts.Add(text);
                }
                else if (text != null && !text.IsAttachment && text.IsHtml)
                {
                    htmlParts.Add(text);
                }
                else if (entity is MimePart)
                {
                    attachedParts.Add((MimePart)entity);
                }
            }

            // All plain views come before all HTML views in AlternateViews, whatever their order
            // in the email.
            foreach (TextPart text in plainParts)
            {
                AddView(text.Text, "text/plain");
            }

            foreach (TextPart text in htmlParts)
            {
                AddView(text.Text, "text/html");
            }

            // Body is the first plain part, else the first HTML part, else an empty string.
            if (plainParts.Count > 0)
            {
                Body = plainParts[0].Text;
                IsBodyHtml = false;
            }
            else if (htmlParts.Count > 0)
            {
                Body = htmlParts[0].Text;
                IsBodyHtml = true;
            }
            else
            {
                Body = "";
            }

            foreach (MimePart part in attachedParts)
            {
                // The decoded content is held in memory and rewound to position 0, so the
                // Attachment reads it from the start. A part with no content gives an empty
                // attachment.
                MemoryStream stream = new MemoryStream();
                if (part.Content != null)
                {
                    part.Content.DecodeTo(stream);
                }
                stream.Position = 0;

                Attachment attachment = new Attachment(stream, new System.Net.Mime.ContentType(part.ContentType.MimeType));

                // The name parameter of Content-Type comes first, and the file name is the
                // fallback.
                string name = part.ContentType.Name ?? part.FileName;
                if (!string.IsNullOrEmpty(name))
                {
                    attachment.Name = name;
                }

                if (!string.IsNullOrEmpty(part.FileName))
                {
                    attachment.ContentDisposition.FileName = part.FileName;
                }

                if (!string.IsNullOrEmpty(part.ContentId))
                {
                    attachment.ContentId = part.ContentId;
                }

                Attachments.Add(attachment);
            }
        }

        private void AddView(string text, string mediaType)
        {
            System.Net.Mime.ContentType contentType = new System.Net.Mime.ContentType(mediaType);
            contentType.CharSet = "utf-8";

            // Text holds the decoded text, so each view is re-encoded as UTF-8 and labelled utf-8,
            // whatever charset the email used.
            AlternateViews.Add(new AlternateView(new MemoryStream(Encoding.UTF8.GetBytes(text)), contentType));
        }

        //null when System.Net.Mail does not take the address
        private static MailAddress ToMailAddress(MailboxAddress mailbox)
        {
            try
            {
                // A missing display name becomes an empty string.
                return new MailAddress(mailbox.Address, mailbox.Name ?? "");
            }
            catch (FormatException)
            {
                return null;
            }
        }

        //The raw headers (when collected) and the parts of this email, for the reports of emails that could not be read
        public string MailStructure()
        {
            StringBuilder structure = new StringBuilder();

            // When raw headers were collected, they replace the From/To/Subject/Date summary. A
            // blank line follows, then one line for each view and each attachment with its length
            // in bytes.
            if (m_rawHeaders != null)
            {
                structure.Append(m_rawHeaders);
            }
            else
            {
                structure.Append("From: " + From + "\r\n");
                structure.Append("To: " + To + "\r\n");
                structure.Append("Subject: " + Subject + "\r\n");
                structure.Append("Date: " + m_deliveryDate + "\r\n");
            }

            structure.Append("\r\n");

            foreach (AlternateView view in AlternateViews)
            {
                structure.Append("View: " + view.ContentType + " (" + view.ContentStream.Length + " bytes)\r\n");
            }

            foreach (Attachment attachment in Attachments)
            {
                structure.Append("Attachment: " + attachment.ContentDisposition.FileName + " " + attachment.ContentType +
                    " (" + attachment.ContentStream.Length + " bytes)\r\n");
            }

            return structure.ToString();
        }
    }
}
