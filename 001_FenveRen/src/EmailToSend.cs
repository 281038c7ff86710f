namespace FenveRen
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Xml.Serialization;


    /// <summary>
    /// XmlSerializer writes public read/write properties and public fields, including the
    /// attachment list. It skips private fields and get-only properties such as FormattedDate,
    /// FullPath and IsAReponseEmail.
    /// </summary>
    [Serializable()]
    public class EmailToSend
    {
        // internal
        private string m_name; // file name
        private string m_path; // folder path

        // berfore sending - to create the MIME request
        private DateTime m_date;
        private string m_recipientName;
        private string m_recipientEmail;
        private string m_body;
        private string m_subject;
        private string m_respondingToEmailUID; // keep track if this is a response to an email (useful for sending external emails)
        public List<string> m_attachmentFileNames;

        public EmailToSend()
        {
            // must have a default constructor for serialization. explicit default here serves as a
            // reminder to actually have parameter-free constructor for this case
        }
        
        public static EmailToSend Deserialize(string filename)
        {
            EmailToSend email;
            if (File.Exists(filename))
            {
                FenveRen.Global.WaitUntilFileUnlocked(filename);
                XmlSerializer ser = new XmlSerializer(typeof(EmailToSend));
                using (System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open))
                {
                    email = (EmailToSend)ser.Deserialize(stream);
                }
                // A private field is not restored by XmlSerializer, so the flag is set explicitly
                // for every mail loaded from the outbox.
                email.isControlMessage_flag = false;
            }
            else
            {
                throw new System.Exception("Email file does not exist!");
            }
            return email;
        }

        public EmailToSend(bool isAdminEmail,
                           string recipientName,
                           string recipientEmail, 
                           string body,
                           string subject,
                           string attachment,
                           string userDirectoryPath)
        {
            if (isAdminEmail)
            {
                // The path ends with a backslash because Save joins folder and file name by plain
                // concatenation.
                this.m_path = FenveRen.Global.CurrentProgramPath + @"Admin\AdminEmails\Outgoing\";
            }
            else
            {
                this.m_path = FenveRen.Global.CurrentProgramPath + userDirectoryPath + @"Emails\Outbox\";
            }

            // A null body becomes "", so Message is never null right after this constructor.
            if (body == null)
            {
                body = "";
            }
            
             this.m_body = body;
            this.m_subject = subject;
            this.RecipientEmail = recipientEmail;
            this.RecipientName = recipientName;
            this.m_date = DateTime.Now;
            this.m_name = Email.GenerateEmailFilename(this.RecipientEmail, this.m_date);

            // The list stays null when no existing file is given, so readers of the attachment
            // list must allow for null.
            if (File.Exists(attachment))
            {
                m_attachmentFileNames = new List<string>();
                m_attachmentFileNames.Add(attachment); // to populate the UI
            }
            
        }

        public void Save()
        {
            // save to outbox folder
            string fullpath = m_path + m_name;
            // An existing file of the same name is never overwritten. The name comes from the
            // recipient and the creation time.
            if (!File.Exists(fullpath))
            {
                XmlSerializer ser = new XmlSerializer(typeof(EmailToSend));
                using (System.IO.FileStream stream = new System.IO.FileStream(fullpath, System.IO.FileMode.Create))
                {
                    ser.Serialize(stream, this);
                }
            }
        }
        
        public string FormattedDate
        {
            get
            {
                // This compares the calendar day, so a mail from 23:00 read at 10:00 the next day
                // shows its date.
                if (this.m_date.Date == DateTime.Today)
                {
                    return "Today, " + this.m_date.ToShortTimeString();
                }
                return this.m_date.ToString("MMMM dd, yyyy");
            }
        }
        // Non serialized class variables
        string[] mimeImageTypes = {"image/jpeg", "image/gif"};

        private bool isControlMessage_flag = false; // this is a flag that should not be serialized;

        /// <summary>
        /// this is a flag that should not be serialized unlike IControlMessage
        ///  used to flag false when deserializing in outbox
        /// </summary>
        /// <returns></returns>
        public bool isControlMessage() { return this.isControlMessage_flag; }
        public string Subject
        {
            get { return this.m_subject; }
            set { this.m_subject = value; }
        }
        public string Message
        {
            get { return this.m_body; }
            set { this.m_body = value; }
        }
        public DateTime Date
        {
            get { return this.m_date; }
            set { m_date = value; }
        }
        public string FullPath
        {
            get { return System.IO.Path.Combine(this.Path, this.Name); }
        }
        
        public string Name
        {
            get { return m_name; }
            set { this.m_name = value; }
        }
        public string RecipientEmail
        {
            get { return m_recipientEmail; }
            set { this.m_recipientEmail = value; }
        }
        
        public string Path
        {
            get { return m_path; }
            set { this.m_path = value; }
        }
                                
        public string RecipientName
        {
            get { return m_recipientName; }
            set { this.m_recipientName = value; }
        }
        public string RespondingToEmailUID
        {
            get { return m_respondingToEmailUID; }
            set { this.m_respondingToEmailUID = value; }
        }
        public bool IsAReponseEmail
        {
            get
            {
                // A null UID and an empty UID both count as not a response.
                if ((this.RespondingToEmailUID != null) && (this.RespondingToEmailUID != ""))
                    return true;
                else
                    return false;
            }
        }
        
    }
}
