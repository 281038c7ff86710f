/*
 * Turns a message fetched from a mailbox into a record that can be saved as XML. The
 * Pop3.RxMailMessage constructor copies the sender, recipients and body, then gives the message
 * one EmailState: normal, junk, unknown sender, command, or invalid command. It also saves image,
 * sound and .xml attachments into the user's folders and picks a target folder in Path.
 * SaveMessage uses that state to decide whether Save writes the record and whether a reply is
 * queued to the sender. Deserialize reads a saved record back with retries. The state field is
 * read by the Is… properties and by the attachment routing, so command detection and junk testing
 * must run before ProcessAttachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Net.Mime;
using System.Net.Mail;
using System.Xml;
using System.Drawing.Imaging;
using System.ComponentModel;

namespace FenveRen
{
    /// <summary>
    /// Both Equals overloads compare only FileName. Two instances with the same generated file name
    /// are therefore equal whatever their content. An instance that holds only a file name, as the
    /// FileSystemEventArgs constructor builds, matches a fully loaded record. Instances are written
    /// as XML by Save and read back by Deserialize.
    /// </summary>
    [Serializable]
    public class Email : INotifyPropertyChanged, IEquatable<Email>
    {
        /// <summary>
        /// Raised only by the UnRead setter, and with the name "BoldMe" rather than "UnRead". A
        /// binding on BoldMe is refreshed whenever the read flag is assigned, even when the value
        /// does not change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local before the null test. A handler removed by another thread
        /// between the test and the call then cannot cause a null invocation.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler copy = PropertyChanged;
            if (copy != null)
            {
                copy(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// Private classification read by the Is… properties and by ProcessAttachments. Its default
        /// is NORMAL_EMAIL, the first enum member. ProcessSpecialEmailAddresses resets it, then
        /// TestForJunkMail and the property setters may change it; only one state holds at a time.
        /// </summary>
        private EmailState m_emailState;
        private String m_fileName;
        /// <summary>
        /// The extension tests lowercase the name. Images and sounds are matched with Contains, the
        /// special list with EndsWith, so "scan.jpg.zip" counts as an image while "notes.xml.bak"
        /// is not special. ValidAttachmentsMessage quotes the image and sound entries back to
        /// senders, so adding an entry here also changes that reply text.
        /// </summary>
        private static string[] m_imageFileExtensions = { ".jpeg", ".jpg", ".bmp", ".png", ".gif" };
        private static string[] m_soundFileExtensions = { ".mp3" };
        private static string[] m_SpecialFileAttachmentExtensions = { ".xml" };
        private String[] m_mimeImageTypes = { "image/jpeg", "image/pjpeg", "image/bmp", "image/png", "image/gif" };
        private String[] m_mimeSoundTypes = { "audio/mpeg" };
        private String m_path;
        private DateTime m_date;
        private String m_sender;
        private String m_emailAddress;
        private String m_body;
        /// <summary>
        /// Exposed as Message. After the message constructor it holds the body with non-ASCII
        /// characters stripped. For HTML mail read through a charset-tagged view, that is the
        /// StripHTML output, not the raw markup.
        /// </summary>
        private String m_originalBody;
        private string m_originalSubject;
        /// <summary>
        /// Exposed as FilteredBody: the stripped body after Trim and line-wrap removal. The text
        /// and file-event constructors leave it null, and FilteredBody then falls back to Message.
        /// </summary>
        private string m_filteredBody;
        private bool m_isFromMailingList;
        private string m_senderToMailingList_Name;
        private string m_senderToMailingList_Email;
        private string m_unsubscribeMailingList_Email;
        private bool m_isHTML;
        /// <summary>
        /// Null when a received message had no attachments, or when a sent message had none or was
        /// a system message. Otherwise it lists the saved names: full paths under Downloaded Sent
        /// Messages for sent mail, bare unique file names for received images and sounds.
        /// HasAtMinimumOneAttachment checks for the null first.
        /// </summary>
        private List<String> m_attachmentFileNames;
        private string m_contactImagePath;
        private string m_currentEmailContactAddress;
        private string m_currentEmailContactSender;
        /// <summary>
        /// Copied from the settings counter IncrementorForUniqueFilenames, the same value
        /// GenerateEmailFilename appends to the file name. This class only reads the counter and
        /// never advances it.
        /// </summary>
        private int m_uniqueNumberID;
        private string m_emailUID;
        private string m_respondingToEmailUID;
        private bool m_isSentMessage;
        private List<string> m_recipientEmails;
        private List<string> m_recipientNames;
        /// <summary>
        /// Set only for sent mail. When true, SaveMessage skips writing the record and the
        /// constructor drops the attachments. It has no public property, so Save does not write it
        /// to the XML.
        /// </summary>
        private bool m_isSystemSentMessage;
        private bool m_unRead;
        private bool m_replied;
        /// <summary>
        /// The message constructor leaves this at DateTime's default (year 1), which
        /// FormattedDateReplied treats as never replied. The text constructor sets it to the
        /// current time.
        /// </summary>
        private DateTime m_dateReplied;
        /// <summary>
        /// The values exclude each other, so a message cannot be both junk and a command. The six
        /// SPECIAL_ values other than SPECIAL_EMAIL_INVALID_CONTENT make IsSpecialEmailMessage
        /// true. INVALID_CONTENT marks a recognised command sender whose body held no valid
        /// address.
        /// </summary>
        private enum EmailState { NORMAL_EMAIL, JUNK_EMAIL, EMAIL_FROM_UNKNOWN_FENVEREN_USER, EMAIL_FROM_SELF, 
            SPECIAL_EMAIL_VERIFYING_CONTACT, SPECIAL_EMAIL_ADDING_PHOTO_FOR_CONTACT, SPECIAL_EMAIL_ADDING_NEW_CONTACT, 
            SPECIAL_EMAIL_NEW_BOOKMARKS, SPECIAL_EMAIL_NEW_STATE_INFO, SPECIAL_EMAIL_DELETE_CONTACT, SPECIAL_EMAIL_INVALID_CONTENT};
        
         /// <summary>
         /// True only if some listed name yields a non-empty path from
         /// Photos.GetPictureOriginalPath, so names that lookup can't resolve count as no
         /// attachment. A null list returns false before the loop.
         /// </summary>
         public bool HasAtMinimumOneAttachment()
        {
            if (AttachmentFileNames == null) return false;
            foreach (string s in AttachmentFileNames)
            {
                if (Photos.GetPictureOriginalPath(s) != "") return true;
            }
            return false;
        }
        

        /// <summary>
        /// All fields keep their defaults here. XmlSerializer then restores only what is reachable
        /// through public properties with both get and set, so private-only fields such as m_body
        /// and m_isSystemSentMessage come back at their default values.
        /// </summary>
        public Email() //used for Xml Serializer
        {
           
        }

        /// <summary>
        /// Copies text into the sender, body, original body and subject, uses fixed literals for
        /// the address, UID and contact fields, and starts an empty attachment list. Path, date and
        /// file name are left unset. DateReplied is set to now, so FormattedDateReplied reports a
        /// reply although Replied stays false.
        /// </summary>
        public Email(String text) 
        {
            m_dateReplied = DateTime.Now;
            m_attachmentFileNames = new List<String>();
            m_sender = text;
            m_body = text;
            m_emailAddress = "tester@mailbox.example";
            m_originalBody = text;
            m_originalSubject = text;
            m_emailUID = "test";
            m_contactImagePath = "";
            m_currentEmailContactAddress = "sdf";
            m_currentEmailContactSender = "sfds";
        }

        /// <summary>
        /// Sets only the file name from the event, the one field both Equals overloads compare.
        /// This instance therefore equals any loaded record with that name, while every other field
        /// keeps its default.
        /// </summary>
        public Email(FileSystemEventArgs e)
        {
            m_fileName = e.Name;
        }
        
        /// <summary>
        /// First waits for the file to exist: three checks, 500 ms apart. Then it makes up to four
        /// XmlSerializer reads one second apart, opening with FileShare.Read so other readers can
        /// share the file. Once the file has been seen, the outer loop ends whatever the reads did.
        /// The method either returns a record or throws; it never returns null.
        /// </summary>
        public static Email Deserialize(string filename)
        {
            Email email = null;
            for (int tries = 1; tries <= 3; tries++)
            {
                if (File.Exists(filename))
                {
                    // Kept outside the loop so its final value shows the outcome. A successful
                    // read breaks with a value from 1 to 4; four failures leave it at 5.
                    int tries2;
                    for (tries2 = 1; tries2 < 5; tries2++)
                    {
                        try
                        {
                            XmlSerializer ser = new XmlSerializer(typeof(Email));
                            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // The using block closes the stream before break runs, so a
                                // successful read never leaves the file open.
                                email = ((Email)ser.Deserialize(fs));
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Email - Deserialize - Error while trying to access file " + filename + ". Try # " + tries2 + ". Error = " + e.Message, true);
                            Global.Log("Sleeping for 1 second and trying again", true);
                            Thread.Sleep(1000);
                        }
                    }
                    if (tries2 == 5)
                    {
                        Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Email - Deserialize - Could not deserialize the file " + filename + ". Giving up.", true);
                    }
                    break;
                }
                else
                {
                    Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Email - Deserialize - file '" + filename + "' doesn't exist! Waiting half a second and attempting try number " + tries, false);
                    Thread.Sleep(500);
                }
            }
            // Covers both a file that never appeared and one whose four reads all failed. Both end
            // in the same exception type and text, so a caller cannot tell them apart.
            if (email == null)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Email - Deserialize - file '" + filename + "' couldn't be found...throwing an exception!", true);
                throw new Exception("Email file does not exist!");
            }
            return email;
        }


        /// <summary>
        /// Counts the message as list mail only when both the List-Id and Mailing-List headers are
        /// non-empty. In that case the list id becomes Sender. The address comes from the Sender
        /// header, else Reply-To, else the token after "list " in Mailing-List. The
        /// List-Unsubscribe header is copied whether or not the list test passed.
        /// </summary>
        private void CheckForMailingList(Pop3.RxMailMessage msg)
        {
            try
            {
                // A message with List-Id alone is not treated as list mail, though its
                // List-Unsubscribe value is still copied below.
                String listID = msg.Headers.Get("list-id");
                String mailingListType = msg.Headers.Get("mailing-list");
                if (listID != null && listID != "" && mailingListType != null && mailingListType != "")
                {
                    Sender = listID;
                    if (msg.Sender != null)
                    {
                        EmailAddress = msg.Sender.Address;
                    }
                    else if(msg.ReplyTo != null)
                    {
                        EmailAddress = msg.ReplyTo.Address;
                    }
                    else
                    {
                        // Last resort when neither Sender nor Reply-To is set: take the token
                        // after "list " up to whitespace or ';'. Example: "list alpha; contact x"
                        // gives an index of 0+5=5 and the substring "alpha; contact x". The loop
                        // stops at ';', so the address becomes "alpha". Without "list " in the
                        // header the address stays empty.
                        string listStr = mailingListType;
                        int listIndex = listStr.IndexOf("list ");
                        if (listIndex > -1)
                        {
                            listIndex += "list ".Length;
                            // If "list " ends the header, the index moves back onto its trailing
                            // space. The loop below then stops at the first character and leaves
                            // an empty address.
                            if(listIndex >= listStr.Length)
                            {
                                listIndex = listStr.Length - 1;
                            }
                            listStr = listStr.Substring(listIndex);
                            //now we must find everything after the list until the end of the string or a white space
                            int stopIndex = 0;
                            foreach(char c in listStr)
                            {
                                if(Char.IsWhiteSpace(c) || c == ';')
                                {
                                    break;
                                }
                                stopIndex++;
                            }
                            listStr = listStr.Substring(0, stopIndex);
                            EmailAddress = listStr;
                        }
                    }
                    IsFromMailingList = true;
                }
                String unsubscribeValue = msg.Headers.Get("list-unsubscribe");
                if (unsubscribeValue != null && unsubscribeValue != "")
                {
                    UnsubscribeMailingList_Email = msg.Headers["list-unsubscribe"];
                }
            }
            catch(Exception e)
            {
                // Any exception here is logged and swallowed. Fields assigned before it keep their
                // values, and construction carries on.
                Global.Log("Email - CheckForMailingList - Error while trying to evaluate mailing list status. Error = " + e.Message, true);
            }
        }

        /// <summary>
        /// Order matters here. Sender and EmailAddress are filled before the command and junk tests
        /// read them, and m_emailState is settled before ProcessAttachments routes files by it. The
        /// file name is generated from Sender and the delivery date. A failed attachment step
        /// throws, so the caller gets no half-built instance.
        /// </summary>
        public Email(Pop3.RxMailMessage rxMailMessageToConvert, string emailUID, ref UserData checkEmailForThisUser, bool b_isSentMessage)
        {
            EmailUID = emailUID;
            Pop3.RxMailMessage rxMsg = rxMailMessageToConvert;
            if (b_isSentMessage)
            {
                this.IsSentMessage = true;
            }
            else
            {
                this.IsSentMessage = false;
            }

            if (this.IsSentMessage)
            {
                // UserDirectoryPath is joined by plain concatenation, so it must end with a
                // separator. Received mail starts in Emails, and ProcessSpecialEmailAddresses or
                // TestForJunkMail may later move Path to Control History or Junk.
                Path = checkEmailForThisUser.UserDirectoryPath + @"Emails\Downloaded Sent Messages\";
            }
            else
            {
                Path = checkEmailForThisUser.UserDirectoryPath + @"Emails\";
            }

            //get the recipients
            RecipientNames = new List<string>();
            RecipientEmails = new List<string>();
            // Each To address adds one email and one name: the display name, or the local part
            // before '@' when that is empty. This keeps RecipientEmails and RecipientNames the
            // same length and aligned by index.
            if(rxMailMessageToConvert.To.Count > 0)
            {
                foreach(MailAddress address in rxMailMessageToConvert.To)
                {
                    RecipientEmails.Add(address.Address);
                    if(address.DisplayName != "")
                    {
                        RecipientNames.Add(address.DisplayName);
                    }
                    else
                    {
                        RecipientNames.Add(address.User);
                    }
                }
            }
            

            // The counter is only read here. GenerateEmailFilename appends the counter's value at
            // its own call as well, so both match unless something advances the counter in
            // between.
            m_uniqueNumberID = Global.CurrentProgramSettings.IncrementorForUniqueFilenames;
            this.UnRead = true;
            // Empty strings, not null, because the fallback logic below tests Sender == "" and
            // EmailAddress == "" to decide which header fills them.
            this.Sender = "";
            this.EmailAddress = "";

            this.SenderToMailingList_Name = "";
            this.SenderToMailingList_Email = "";

            // Must run before the sender logic. It can set Sender to the list id and set
            // IsFromMailingList, which decides whether From fills the SenderToMailingList fields
            // or Sender and EmailAddress.
            this.CheckForMailingList(rxMsg);

            if (this.IsFromMailingList)
            {
                // For list mail, From names the poster. The display name falls back to the local
                // part when it is empty, and Sender keeps the list id.
                if (rxMsg.From != null)
                {
                    this.SenderToMailingList_Email = rxMsg.From.Address;
                    this.SenderToMailingList_Name = rxMsg.From.DisplayName;
                    if (SenderToMailingList_Name == "")
                    {
                        this.SenderToMailingList_Name = rxMsg.From.User;
                    }
                }
            }
            else
            {
                // The Sender header wins over From for both name and address. From fills only what
                // is still empty, trying the display name before the local part. Example: with no
                // Sender header and a From with an empty display name, Sender becomes From.User
                // and EmailAddress becomes From.Address.
                if (rxMsg.Sender != null)
                {
                    this.Sender = rxMsg.Sender.DisplayName;
                    this.EmailAddress = rxMsg.Sender.Address;
                }

                if (rxMsg.From != null)
                {
                    if (Sender == "")
                    {
                        this.Sender = rxMsg.From.DisplayName;
                    }

                    if (Sender == "")
                    {
                        this.Sender = rxMsg.From.User;
                    }

                    if (EmailAddress == "")
                    {
                        this.EmailAddress = rxMsg.From.Address;
                    }
                }
            }

            // Defaults the command target to the sender. ProcessNewEmailAddressInString replaces
            // it only when a command body holds a valid address. ProcessNewContactInThisEmail
            // compares it with m_emailAddress to decide on a website lookup.
            m_currentEmailContactAddress = m_emailAddress;

            m_originalSubject = rxMsg.Subject;
            // Sent and received mail write to separate logs throughout this class, chosen by
            // IsSentMessage.
            if (IsSentMessage)
            {
                Global.SentMailLog("Email: Processing a new sent message from (Sender=" + m_sender + ",Email=" + m_emailAddress + ") with Subject=" + m_originalSubject, false);
            }
            else
            {
                Global.Log("Email: Processing a new email from (Sender=" + m_sender + ",Email=" + m_emailAddress + ") with Subject=" + m_originalSubject, false);
            }
            //process the different kinds of file formats:
            if (rxMsg.AlternateViews.Count > 0)
            {
                // Only the first alternate view is read. Its stream is rewound first, so earlier
                // reads of the view do not cut off the start of the body.
                rxMsg.AlternateViews[0].ContentStream.Seek(0, SeekOrigin.Begin);
                // The whole view is read into one array sized from the stream length.
                // Convert.ToInt32 throws OverflowException if the length exceeds int.MaxValue
                // bytes.
                int count = Convert.ToInt32(rxMsg.AlternateViews[0].ContentStream.Length);
                Byte[] bytes = new Byte[count];
                rxMsg.AlternateViews[0].ContentStream.Read(bytes, 0, count);
                if (rxMsg.AlternateViews[0].ContentType.CharSet != null)
                {
                    Encoding encoder = Encoding.GetEncoding(rxMsg.AlternateViews[0].ContentType.CharSet);
                    String decodedBody = Pop3.Pop3MimeClient.DecodeByteArryToString(bytes, encoder);
                    if (rxMsg.AlternateViews[0].ContentType.MediaType.Equals("text/plain"))
                    {
                        // m_body is still null here, and C# concatenation treats null as empty, so
                        // += works as a plain assignment.
                        this.m_body += decodedBody;
                        m_originalBody = decodedBody;
                    }
                    else if (rxMsg.AlternateViews[0].ContentType.MediaType.Equals("text/html"))
                    {
                        // m_body gets the StripHTML text while m_originalBody keeps the raw HTML,
                        // but the filtering steps below replace both.
                        this.m_body += this.StripHTML(decodedBody);
                        m_originalBody = decodedBody;
                    }
                }
                else if (rxMsg.AlternateViews[0].ContentType.MediaType != null)
                {
                    if (rxMsg.AlternateViews[0].ContentType.MediaType.Equals("text/plain"))
                    {
                        // Without a charset, plain text is decoded as ASCII. Other media types
                        // without a charset leave both bodies untouched.
                        Encoding encoder = Encoding.ASCII;
                        String decodedBody = Pop3.Pop3MimeClient.DecodeByteArryToString(bytes, encoder);
                        this.m_body += decodedBody;
                        m_originalBody = decodedBody;
                    }
                }
                else
                {
                    // Reached only when both the charset and the media type are null. Both bodies
                    // are set to empty.
                    Global.Log("Email Constructor: Got a message type I don't know how to deal with!", false);
                    this.m_body = "";
                    m_originalBody = "";
                }
            }
            else
            {
                // Without alternate views, Body is used as it is, with no HTML stripping even when
                // IsBodyHtml is set.
                this.m_body += rxMsg.Body;
                m_originalBody = rxMsg.Body;
            }
            // The order of these steps fixes what each field holds. Message (m_originalBody) gets
            // the non-ASCII-stripped text. m_body gets that text with line wrapping removed.
            // FilteredBody gets it trimmed and with line wrapping removed. The raw HTML stored
            // above is overwritten here.
            m_filteredBody = Emails.StripNonASCIICharacters(this.m_body);
            m_body = m_filteredBody;
            m_originalBody = m_filteredBody;
            m_filteredBody = m_filteredBody.Trim();
            m_filteredBody = Emails.StripLineWrapping(m_filteredBody);

            m_body = Emails.StripLineWrapping(m_body);


            // IsBodyHtml only records the flag; the body text was already chosen above.
            // DeliveryDate becomes the record date used for display and in the file name.
            m_isHTML = rxMsg.IsBodyHtml;
            m_date = rxMsg.DeliveryDate;

            // Built from m_sender, which for list mail is the list id. Records from one list
            // therefore share a name prefix and differ only by date and counter.
            this.m_fileName = GenerateEmailFilename(this.m_sender, m_date);

            m_isSystemSentMessage = false;
            if (IsSentMessage)
            {
                // Uses the subject and the recipient list collected above, so both must be filled
                // before this call.
                m_isSystemSentMessage = IsThisSentMessageFromFenveRen(Subject, RecipientEmails);
                // Only the first value of the RespondingToMailUID header is used. A missing, null
                // or empty first value leaves RespondingToEmailUID null.
                String[] respondingToMailUIDs = rxMsg.Headers.GetValues("RespondingToMailUID");
                if (respondingToMailUIDs != null && respondingToMailUIDs.Length > 0 && respondingToMailUIDs[0] != null && respondingToMailUIDs[0] != "")
                {
                    RespondingToEmailUID = respondingToMailUIDs[0];
                }
                // Only sent messages that are not system messages and do have attachments
                // continue. Every other sent message leaves with a null attachment list and skips
                // the received-mail steps below, including command detection, so its state stays
                // NORMAL_EMAIL.
                if (rxMsg.Attachments.Count > 0 && !m_isSystemSentMessage)
                {
                    //processing photos of the sent files if they are there
                    bool b = ProcessSentMailAttachments(rxMsg, ref checkEmailForThisUser);
                    if (!b)
                    {
                        // Turns a false return from ProcessSentMailAttachments into an exception,
                        // so the caller gets no instance for this message.
                        throw new Exception("Error while processing attachments for this email!");
                    }
                }
                else
                {
                    this.m_attachmentFileNames = null;
                    return;
                }
            }

            if (!IsSentMessage)
            {
                // Received mail runs in a fixed order. Command detection sets the state and may
                // add or delete contacts. Junk testing then runs for ordinary mail only.
                // Attachments are routed by the resulting state. Last, the sender's contact
                // details are refreshed.
                ProcessSpecialEmailAddresses(ref checkEmailForThisUser);

                // Junk testing is skipped for command messages, valid or not, so TestForJunkMail
                // never moves a command sender's mail to Junk.
                if (!IsSpecialEmailMessage && !IsInvalidSpecialEmailMessage)
                {
                    TestForJunkMail(rxMsg, checkEmailForThisUser);
                }

                if (rxMsg.Attachments.Count > 0)
                {
                    // ProcessAttachments returns false when an image could not be saved, and that
                    // aborts construction with an exception.
                    bool b = ProcessAttachments(rxMsg, ref checkEmailForThisUser);
                    if (!b)
                    {
                        throw new Exception("Error while processing attachments for this email!");
                    }
                }
                else
                {
                    this.m_attachmentFileNames = null;
                }

                //try to update the contact information if it's a valid contact
                if (!IsSpecialEmailMessage && !IsInvalidSpecialEmailMessage && !IsJunkMail)
                {
                    Contact contact = Contacts.getContact(m_emailAddress, checkEmailForThisUser.UserDirectoryPath);
                    if (contact != null)
                    {
                        m_contactImagePath = contact.RelativeImagePath;
                        // Passes this.Sender. For list mail that is the list id from
                        // CheckForMailingList, paired with the list's address.
                        Contact.UpdateContactDetails(this.Sender, m_emailAddress, checkEmailForThisUser.UserDirectoryPath, checkEmailForThisUser.EmailAddress);
                    }
                }
            }
        } //end Constructor

        /// <summary>
        /// A command needs both parts of a pair to match: the address must equal a
        /// SPECIAL_EMAIL_ADDRESSES entry, and Sender must equal the SPECIAL_EMAIL_SENDERS entry at
        /// the same index. The exact subject then picks the command. For address commands, the
        /// first line of the trimmed body must hold "address" or "address;name".
        /// </summary>
        private void ProcessSpecialEmailAddresses(ref UserData curUserData)
        {
            bool isSpecialEmail = false;

            int index = 0;
            foreach (String specialEmail in ProgramSettings.SPECIAL_EMAIL_ADDRESSES)
            {
                // SPECIAL_EMAIL_SENDERS is read at the same index as the address being tested, so
                // the two arrays pair up by position.
                if (index < ProgramSettings.SPECIAL_EMAIL_SENDERS[index].Length && 
                    this.EmailAddress == specialEmail && this.Sender == ProgramSettings.SPECIAL_EMAIL_SENDERS[index])
                {
                    isSpecialEmail = true;
                }
                index++;
            }

            // The state is reset before the subject test. A recognised sender with an unmatched
            // subject therefore ends as NORMAL_EMAIL but is still filed under Control History.
            m_emailState = EmailState.NORMAL_EMAIL;
            if (isSpecialEmail)
            {
                {
                    // Uses the stripped body and trims it, so leading whitespace does not become
                    // part of the first line parsed as the address.
                    string txtBody = this.m_originalBody.Trim();

                    // Subjects must match exactly, case included. Any other subject leaves the
                    // state at NORMAL_EMAIL.
                    switch (this.m_originalSubject)
                    {
                        // Verification adds the parsed address as a contact at once, with no
                        // image. If ProcessNewEmailAddressInString rejects the body, the state
                        // becomes INVALID_CONTENT and no contact is touched.
                        case "Contact Verification":
                            bool validEmailAddress = this.ProcessNewEmailAddressInString(txtBody);
                            if (validEmailAddress)
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_VERIFYING_CONTACT;
                                ProcessNewContactInThisEmail(null, ref curUserData);
                            }
                            else
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_INVALID_CONTENT;
                            }
                            break;
                        // Contact Photo only records the state and the target. The contact is
                        // updated when ProcessAttachments finds an image; without one, nothing
                        // else happens.
                        case "Contact Photo":
                            validEmailAddress = this.ProcessNewEmailAddressInString(txtBody);
                            if (!validEmailAddress)
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_INVALID_CONTENT;
                            }
                            else
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_ADDING_PHOTO_FOR_CONTACT;
                            }
                            break;
                        // Creates the contact now without an image. If an image is attached,
                        // ProcessAttachments calls ProcessNewContactInThisEmail a second time with
                        // the saved thumbnail path.
                        case "Add Person To Address Book":
                            validEmailAddress = this.ProcessNewEmailAddressInString(txtBody);
                            if (!validEmailAddress)
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_INVALID_CONTENT;
                            }
                            else
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_ADDING_NEW_CONTACT;
                                ProcessNewContactInThisEmail(null, ref curUserData);
                            }
                            break;
                        // Acts at once on the address parsed from the body. It uses the directory
                        // and address of the user being checked, which may differ from the
                        // logged-in user.
                        case "Delete Contact":
                            validEmailAddress = this.ProcessNewEmailAddressInString(txtBody);
                            if (!validEmailAddress)
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_INVALID_CONTENT;
                            }
                            else
                            {
                                m_emailState = EmailState.SPECIAL_EMAIL_DELETE_CONTACT;
                                Global.Log("Email - ProcessSpecialEmailAddresses - Received a special email command - Delete Contact <" + m_currentEmailContactAddress + ">", false);
                                ProcessDeleteContactInThisEmail(m_currentEmailContactAddress, curUserData.UserDirectoryPath, curUserData.EmailAddress);
                            }
                            break;
                        // Bookmark and state-info commands only set the state here.
                        // ProcessAttachments writes the attached .xml file once the state is
                        // known.
                        case "Update Bookmarks":
                            m_emailState = EmailState.SPECIAL_EMAIL_NEW_BOOKMARKS;
                            break;
                        case "Update User State Info":
                            m_emailState = EmailState.SPECIAL_EMAIL_NEW_STATE_INFO;
                            break;
                    }

                    //force the email to be saved in the control email log
                    if (isSpecialEmail)
                    {
                        // Command mail is filed under Control History, replacing the Emails folder
                        // chosen in the constructor.
                        Path = curUserData.UserDirectoryPath + @"Emails\Control History\";
                    }
                }
            }
        }

        /// <summary>
        /// True when any recipient exactly equals an entry of SENT_EMAIL_RECIPIENTS_TO_IGNORE, or
        /// when the subject contains any NOTIFICATION_EMAIL_SUBJECT_LINES entry. Both comparisons
        /// are case-sensitive.
        /// </summary>
        private bool IsThisSentMessageFromFenveRen(string subject, List<string> recipientEmails)
        {
            foreach(string s in recipientEmails)
            {
                foreach(string g in ProgramSettings.SENT_EMAIL_RECIPIENTS_TO_IGNORE)
                {
                    if(s == g) return true;
                }
            }
            foreach(string s in ProgramSettings.NOTIFICATION_EMAIL_SUBJECT_LINES)
            {
                if (subject.Contains(s)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true on every path; only the logging and side effects differ. A sent message is
        /// saved unless it was flagged as system mail. For received mail, invalid commands,
        /// commands and junk are saved. Normal and unknown-sender mail is saved unless its state is
        /// from-self. Junk also triggers the verification reply.
        /// </summary>
        public bool SaveMessage(string emailUID, UserData checkEmailForThisUser) //the email address is the email address that are local are are receiving this email
        {
            if (this.IsSentMessage)
            {
                if (m_isSystemSentMessage)
                {
                    Global.SentMailLog("Email - SaveMessage - Choosing not to save the sent message " + emailUID + " because it was system message. Subject = " + Subject, false);
                }
                else
                {
                    Global.SentMailLog("Email - SaveMessage - Saving Email message that was sent to " + ListOfRecipients + ".", false);
                    this.Save();
                }
            }
            else
            {
                // The whole received-mail decision, including Save and the reply, runs while
                // holding Global.AccessingEmailListLock. Other code that takes the same lock
                // cannot interleave with it.
                lock (Global.AccessingEmailListLock)
                {
                
                    if (!this.IsInvalidSpecialEmailMessage)
                    {
                        if (!this.IsJunkMail)
                        {
                            if (!this.IsSpecialEmailMessage)
                            {
                                // Reached for the normal and unknown-sender states. Only the
                                // from-self state, which only the IsMessageFromCurrentUser setter
                                // sets, is dropped without writing a file.
                                if (!this.IsMessageFromCurrentUser)
                                {
                                    Global.Log("New message received from " + m_emailAddress, false);
                                    this.Save();
                                }
                                else
                                {
                                    Global.Log("Received email from the current user! This will just be confusing, so delete it. Details: " + m_emailAddress + ".", false);
                                }
                            }
                            else
                            {
                                Global.Log("Special email message received from " + m_emailAddress + ".", false);
                                this.Save();
                            }
                        }
                        else
                        {
                            //send a reply back to the sender telling him he's unknown
                            Global.Log("Email: Junk message received from " + m_emailAddress + ".", false);
                            // Junk is still written, to the Junk folder chosen by TestForJunkMail.
                            // The user's data is then told through ReceivedJunkMessage, before
                            // deciding whether to reply.
                            this.Save();
                            checkEmailForThisUser.ReceivedJunkMessage(emailUID, checkEmailForThisUser.EmailAddress, this.EmailAddress);
                            //make sure we're not flooded
                            if (Global.ShouldWeSendMailResponseMessageToSender(emailUID, EmailAddress, "FLAG_USERNAME got your email, but there's one more step!", checkEmailForThisUser))
                            {
                                Global.Log("Email - SaveMessage - POSTing a response message to " + EmailAddress + " saying they are not on the white list.", false);

                                String forwardedMessage = FormatMessageAsForwardString(this, checkEmailForThisUser.EmailAddress);

                                // The FLAG_ tokens in this template are replaced by
                                // Emails.ReplaceFlagsWithProgramConstants on the next line, using
                                // the checked user's data and the sender's address.
                                String response = "\nHi, thanks for contacting FLAG_USERNAME.\n\nPlease validate your email address for FLAG_FIRSTNAME at:\n\n" +
                                    "FLAG_WEB_VALIDATE?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\n" +
                                    "It shouldn't take more than 10 seconds, and you only need to do it once!" +
                                    "\n\nOnce validated you will be able to send emails to FLAG_FIRSTNAME as you would normally, and FLAG_FIRSTNAME won't have to worry about getting SPAM or fraudulent emails." +
                                    "\n\nThanks!\n\n\nP.S. You don't need to re-send your original email (listed below.) As soon as you verify your email address,  we will send your original email to FLAG_FIRSTNAME intact!"
                                    +
                                    "\n\nP.P.S. If you have any trouble whatsoever don't hesitate to contact us at FLAG_SUPPORT_EMAIL_ADDRESS.";

                                response = Emails.ReplaceFlagsWithProgramConstants(response, EmailAddress, checkEmailForThisUser.FirstName, checkEmailForThisUser.LastName, checkEmailForThisUser.FullName, checkEmailForThisUser.EmailAddress, checkEmailForThisUser.PublicPassword, checkEmailForThisUser.GetPrivatePassword(), checkEmailForThisUser.UserID);
                                String subject = "FLAG_USERNAME got your email, but there's one more step!";
                                subject = Emails.ReplaceFlagsWithProgramConstants(subject, EmailAddress, checkEmailForThisUser.FirstName, checkEmailForThisUser.LastName, checkEmailForThisUser.FullName, checkEmailForThisUser.EmailAddress, checkEmailForThisUser.PublicPassword, checkEmailForThisUser.GetPrivatePassword(), checkEmailForThisUser.UserID);
                                // The forwarded original is appended after substitution, so FLAG_
                                // text inside the sender's message is left untouched.
                                response = response + "\n\r\n\r" + forwardedMessage;
                                // The reply goes through
                                // POSTUpdateUser.SendNotificationMessageRequestToServer, not
                                // through a locally saved EmailToSend as in
                                // SendInvalidAttachmentsEmailResponse.
                                POSTUpdateUser.SendNotificationMessageRequestToServer(emailUID, checkEmailForThisUser.EmailAddress, checkEmailForThisUser.FullName, this.EmailAddress, subject, "FLAG_USERNAME got your email, but there's one more step!", response, "");
                            }
                            else Global.Log("Email - SaveMessage - Decided not to send a response message to " + EmailAddress + " with subject = FLAG_USERNAME got your email, but there's one more step!", false, ProgramSettings.LogLevels.INFO);
                        }
                    }
                    else
                    {
                        Global.Log("Email - SaveMessage - Invalid Special Email Message received! Body = " + m_body + "; Subject = " + Subject, true);
                        this.Save();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a plain-text forward block with From, Date and To lines, then Message, which is
        /// the non-ASCII-stripped body. Date is formatted with DateTime's default ToString, so the
        /// text follows the current culture.
        /// </summary>
        public static string FormatMessageAsForwardString(Email msg, string respondToThisEmailAddress)
        {
            //format the message so it looks like a forwarded email
            string message = "---------- Forwarded message ----------\n";
            message = message + "From: " + msg.Sender + " <" + msg.m_emailAddress + ">\n";
            message = message + "Date: " + msg.Date + "\n";
            message = message + "To: " + respondToThisEmailAddress + "\n";
            message = message + "\n\r" + msg.Message;
            return message;
        }

        /// <summary>
        /// Converts HTML to plain text in a fixed sequence of regex passes. It flattens source line
        /// breaks and tabs, drops head, script and style blocks, maps td to a tab and br, li, div,
        /// tr and p to carriage returns, removes all other tags, replaces a few entities and drops
        /// the rest. Finally it collapses runs of breaks and tabs. \r is the only line-break
        /// character in the result.
        /// </summary>
        private String StripHTML(String source)
        {
            try
            {
                string result;
                // Remove HTML Development formatting
                // Replace line breaks with space
                // because browsers inserts space
                result = source.Replace("\r", " ");
                // Replace line breaks with space
                // because browsers inserts space
                result = result.Replace("\n", " ");
                // Remove step-formatting
                result = result.Replace("\t", string.Empty);
                // Remove repeating spaces because browsers ignore them
                result = System.Text.RegularExpressions.Regex.Replace(result,
                                                                      @"( )+", " ");

                // Remove the header (prepare first by clearing attributes)
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*head([^>])*>", "<head>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<( )*(/)( )*head( )*>)", "</head>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The match is greedy, unlike the script and style patterns, so everything from
                // the first <head> to the last </head> goes. It spans the whole text only because
                // \n was replaced above; without RegexOptions.Singleline, '.' stops at \n.
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<head>).*(</head>)", string.Empty,
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // remove all scripts (prepare first by clearing attributes)
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*script([^>])*>", "<script>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<( )*(/)( )*script( )*>)", "</script>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The lazy match removes each script block on its own, so text between two blocks
                // survives.
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<script>).*?(</script>)", string.Empty,
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // remove all styles (prepare first by clearing attributes)
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*style([^>])*>", "<style>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<( )*(/)( )*style( )*>)", "</style>",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(<style>).*?(</style>)", string.Empty,
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // insert tabs in spaces of <td> tags
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*td([^>])*>", "\t",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // insert line breaks in places of <BR> and <LI> tags
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*br( )*>", "\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*li( )*>", "\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // insert line paragraphs (double line breaks) in place
                // if <P>, <DIV> and <TR> tags
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*div([^>])*>", "\r\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*tr([^>])*>", "\r\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<( )*p([^>])*>", "\r\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove remaining tags like <a>, links, images,
                // comments etc - anything that's enclosed inside < >
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"<[^>]*>", string.Empty,
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // replace special characters:
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&nbsp;", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&bull;", " * ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&lsaquo;", "<", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&rsaquo;", ">", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&trade;", "(tm)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&frasl;", "/", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&lt;", "<", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&gt;", ">", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&copy;", "(c)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&reg;", "(r)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove all others.
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"&(.{2,6});", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // make line breaking consistent
                result = result.Replace("\n", "\r");

                // Remove extra line breaks and tabs:
                // replace over 2 breaks with 2 and over 4 tabs with 4. 
                // Prepare first to remove any whitespaces in between
                // the escaped characters and remove redundant tabs in between line breaks
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\r)( )+(\r)", "\r\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\t)( )+(\t)", "\t\t",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\t)( )+(\r)", "\t\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\r)( )+(\t)", "\r\t",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\r)(\t)+(\r)", "\r\r",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result,
                         @"(\r)(\t)+", "\r\t",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove redundant tags
                String breaks = "\r\r\r";
                String tabs = "\t\t\t\t\t";
                for (int index = 0; index < result.Length; index++)
                {
                    result = result.Replace(breaks, "\r\r");
                    result = result.Replace(tabs, "\t\t\t\t");
                    breaks = breaks + "\r";
                    tabs = tabs + "\t";
                }
                return result;
            }
            catch (Exception e)
            {
                // On any exception the input comes back unchanged, so callers still get text, just
                // with its markup.
                Global.Log("StripToHTML encountered an error while stripping string " + source + " error = " + e.Message, true);
                return source;
            }
        }

        /// <summary>
        /// Only the first non-empty line counts. It may be "address" or "address;name"; three or
        /// more ';'-separated parts give no address. Tools.isEmail decides validity. The contact
        /// fields are overwritten only on success, so a failed parse keeps the sender's own address
        /// from the constructor.
        /// </summary>
        private bool ProcessNewEmailAddressInString(string text)
        {
            String[] delimiter1 = { "\n" };
            String[] textEntered = text.Split(delimiter1, StringSplitOptions.RemoveEmptyEntries);

            if (textEntered.Length >= 1)
            {
                String singleEntered = textEntered[0];
                string address = "";
                string friendlyname = "";
                // Example: "someone;Team" gives the address "someone", which must still pass
                // Tools.isEmail, and the name "Team". Parts are not trimmed, so "a; B" yields the
                // name " B". A trailing ';' with no name leaves one part.
                if (singleEntered.Contains(";")) //see if it's a friendly address pair
                {
                    String[] delimiter2 = { ";" };
                    String[] addressPairs = singleEntered.Split(delimiter2, StringSplitOptions.RemoveEmptyEntries);
                    if (addressPairs.Length == 1)
                    {
                        address = addressPairs[0];
                    }
                    else if (addressPairs.Length == 2)
                    {
                        address = addressPairs[0];
                        friendlyname = addressPairs[1];
                    }
                }
                else
                {
                    address = singleEntered;
                }

                //now test if this is an email address:
                if (address != "")
                {
                    if (Tools.isEmail(address))
                    {
                        m_currentEmailContactAddress = address;
                        m_currentEmailContactSender = friendlyname;
                        return true;
                    }
                    else
                    {
                        Global.Log("Email - ProcessNewEmailAddressInString - Invalid email address = " + address + " found in the body of this message!", true);
                        return false;
                    }
                }
            }
            return false;
        }

        /* This function takes in the actual body of a message as opposed to the entire RxMailMessage */
        public static String getSubjectFromMessageBody(String body)
        {
            // Keeps at most 43 characters of the body after Emails.StripOutEmailFooters removes
            // footers, and turns every whitespace character into a space. "..." is appended
            // whenever 43 characters were kept, which includes a body of exactly 43.
            body = Emails.StripOutEmailFooters(body, true);
            int length = Math.Min(body.Length, 43);
            String msgPreview = body.Substring(0, length);
            msgPreview = System.Text.RegularExpressions.Regex.Replace(msgPreview, @"\s", " ");
            if (length == 43)
            {
                msgPreview = msgPreview + "...";
            }
            return msgPreview;
        }

        /// <summary>
        /// Runs only for received mail that is not a command. A sender already among the user's
        /// contacts is never junk. For other senders, the checks below run in order, and the first
        /// one that applies decides the state.
        /// </summary>
        private void TestForJunkMail(Pop3.RxMailMessage msg, UserData curUserData)
        {

            if (!Contact.isUserAContact(this.EmailAddress, curUserData.UserDirectoryPath))
            {
                // Addresses Global.isEmailWeShouldIgnore matches go straight to Junk, before any
                // accept rule is checked.
                if (Global.isEmailWeShouldIgnore(EmailAddress))
                {
                    Path = curUserData.UserDirectoryPath + @"Emails\Junk\";
                    IsJunkMail = true;
                    return;
                }
                else if (Global.TestForEmailsWeShouldAccept(EmailAddress))
                {
                    Contact contactTemp;
                    Contact.AddNewContact(Sender, EmailAddress, null, false, false, out contactTemp, ref curUserData, true, false, EmailUID);
                    return;
                }
                else if (Global.CurrentProgramSettings.AcceptAllNewEmails == true)
                {
                    Contact contactTemp2;
                    Contact.AddNewContact(Sender, EmailAddress, null, false, true, out contactTemp2, ref curUserData, true, false, EmailUID);   
                    return;
                }
                else if (curUserData.UseWhiteListSystemForEmail == false)
                {
                    Contact contactNew;
                    Contact.AddNewContact(Sender, EmailAddress, null, false, true, out contactNew, ref curUserData, true, false, EmailUID);
                    return;
                }
                else
                {
                    //this should avoid SPAM but allow developers to get their emails through
                    if (isOurDomainName(msg, EmailAddress))
                    {
                        // Reached only with the whitelist on. Senders passing the From-header
                        // suffix test become UnknownSender and are still saved normally by
                        // SaveMessage; all others go to Junk.
                        UnknownSender = true;
                    }
                    else
                    {
                        Path = curUserData.UserDirectoryPath + @"Emails\Junk\";
                        IsJunkMail = true;
                    }
                }
            }
            else
            {
                IsJunkMail = false;
            }
        }

        /// <summary>
        /// Starts at true, and only a From header can change it, so a message with no From header
        /// counts as passing. For each key that lowercases to "from", the value under the
        /// lowercased key must contain some EMAIL_ADDRESS_SUFFIX entry as a case-sensitive
        /// substring.
        /// </summary>
        private bool isOurDomainName(Pop3.RxMailMessage msg, string emailAddress)
        {
            bool b_isOurDomainName = true;
            String[] headers = msg.Headers.AllKeys;
            foreach (string header in headers)
            {
                String caseLessHeader = header.ToLower();
                switch (caseLessHeader)
                {
                    case "from":
                        bool foundOneAddress = false;
                        foreach (string ownership in ProgramSettings.EMAIL_ADDRESS_SUFFIX)
                        {
                            if (msg.Headers[caseLessHeader].Contains(ownership))
                            {
                                foundOneAddress = true;
                                break;
                            }
                        }
                        b_isOurDomainName = foundOneAddress;
                        break;
                }
                if (b_isOurDomainName == false) break;
            }
            if (b_isOurDomainName) return true;
            return false;
        }

        //This method saves the attachments only...no real message content.
        private bool ProcessSentMailAttachments(Pop3.RxMailMessage msg, ref UserData curUserData)
        {
            try
            {

                m_attachmentFileNames = new List<string>();
                if (msg != null && msg.Attachments != null)
                {
                    Global.SentMailLog("Email - ProcessSentMailAttachments - Processing " + msg.Attachments.Count + " attachments.", false);
                    for (int i = 0; i < msg.Attachments.Count; i++)
                    {
                        ImageFormat imgFormat = ImageFormat.Jpeg; //default
                        String fileName;
                        if (msg.Attachments[i].ContentDisposition.FileName != null && msg.Attachments[i].ContentDisposition.FileName != "")
                        {
                            fileName = msg.Attachments[i].ContentDisposition.FileName;
                        }
                        else if (msg.Attachments[i].Name != null && msg.Attachments[i].Name != "")
                        {
                            fileName = msg.Attachments[i].Name;
                        }
                        else
                        {
                            fileName = msg.Attachments[i].ContentId;
                            // Content-ID is the last fallback. A part with no name from any of the
                            // three sources is skipped entirely.
                            if (fileName == null || fileName == "") continue;
                        }
                        //now change the invalid characters into "_":
                        char[] invalidFilenameCharacters = System.IO.Path.GetInvalidFileNameChars();
                        foreach (char invalidChar in invalidFilenameCharacters)
                        {
                            fileName = fileName.Replace(invalidChar, '_');
                        }
                        //fix the state of the Media Type
                        if (msg.Attachments[i].ContentType != null && msg.Attachments[i].ContentType.MediaType != null)
                        {
                            String imgExtension = "";
                            imgExtension = GetImageExtensionFromMediaType(msg.Attachments[i].ContentType.MediaType);
                            // For a non-image media type the extension is "", and every string
                            // ends with "", so nothing is appended. Example: image/png with the
                            // name "scan" becomes "scan.png". The check is case-sensitive, so
                            // "scan.PNG" becomes "scan.PNG.png".
                            if (!fileName.EndsWith(imgExtension))
                            {
                                fileName += imgExtension;
                            }
                            if (imgExtension != "" && IsImageFileExtension(fileName))
                            {
                                imgFormat = Contact.getImageFormatFromFilename(fileName);
                            }
                            // The unique name is built after the extension fix. The full path, not
                            // the bare name, is what is stored and compared for duplicates.
                            fileName = Photo.ConvertFilenameToUniqueName(EmailUID, fileName);
                            String curAttachedFile = curUserData.UserDirectoryPath + "Emails\\Downloaded Sent Messages\\Attachments\\" + fileName;
                            if (!this.m_attachmentFileNames.Contains(curAttachedFile))
                            {
                                // The disposition file name passed first is used only in log
                                // lines; the file is written to curAttachedFile.
                                if(SaveStreamToFile(msg.Attachments[i].ContentDisposition.FileName, msg.Attachments[i].ContentStream, curAttachedFile))
                                {
                                    this.m_attachmentFileNames.Add(curAttachedFile);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Global.SentMailLog("Email - ProcessSentMailAttachments - Error while trying to save attachments.", true);
                return false;
            }
        }

        /// <summary>
        /// Handles each received part in turn. It derives a safe name, then classifies the part by
        /// extension, and by media type only if the extension did not mark it as image or sound.
        /// Images and sounds are made unique and deduplicated, then saved as a contact thumbnail,
        /// to Junk, or to Photos or Voicemail. .xml parts are applied only for bookmark or state
        /// commands. Parts of unknown type get one reply.
        /// </summary>
        private bool ProcessAttachments(Pop3.RxMailMessage msg, ref UserData curUserData)
        {
            m_attachmentFileNames = new List<string>();
            if (msg != null && msg.Attachments != null)
            {
                List<String> invalidAttachmentsFound = new List<string>();
                Global.Log("EmailThread: Processing " + msg.Attachments.Count + " attachments.", false);
                for (int i = 0; i < msg.Attachments.Count; i++)
                {
                    // Flags are reset for each part. A name containing several known extensions
                    // can set more than one flag; routing then takes image first, then sound, then
                    // special.
                    bool image, sound, specialFileType;
                    image = false; sound = false; specialFileType = false;
                    ImageFormat imgFormat = ImageFormat.Jpeg; //default
                    String fileName;
                    if (msg.Attachments[i].ContentDisposition.FileName != null && msg.Attachments[i].ContentDisposition.FileName != "")
                    {
                        fileName = msg.Attachments[i].ContentDisposition.FileName;
                    }
                    else if (msg.Attachments[i].Name != null && msg.Attachments[i].Name != "")
                    {
                        fileName = msg.Attachments[i].Name;
                    }
                    else
                    {
                        fileName = msg.Attachments[i].ContentId;
                        if (fileName == null || fileName == "") continue;
                    }

                    //now change the invalid characters into "_":
                    char[] invalidFilenameCharacters = System.IO.Path.GetInvalidFileNameChars();
                    foreach (char invalidChar in invalidFilenameCharacters)
                    {
                        fileName = fileName.Replace(invalidChar, '_');
                    }

                    //do some processing based on the file extension first since we can't trust the media type set in the email message because many older email clients send zip types...etc., and img extensions saved in another format: IE:JPEG.JPG instead of IMAGE/JPEG
                    if (IsImageFileExtension(fileName))
                    {
                        image = true;
                        imgFormat = Contact.getImageFormatFromFilename(fileName);
                    }
                    if (IsSoundFileExtension(fileName))
                    {
                        sound = true;
                    }
                    if (IsValidSpecialFileExtension(fileName))
                    {
                        specialFileType = true;
                    }

                    // The media type is consulted only when the extension gave neither image nor
                    // sound. Example: a part named "photo" with type image/jpeg becomes
                    // "photo.jpeg" and counts as an image.
                    if (!image && !sound && msg.Attachments[i].ContentType != null && msg.Attachments[i].ContentType.MediaType != null)
                    {
                        String imgExtension = "";
                        imgExtension = GetImageExtensionFromMediaType(msg.Attachments[i].ContentType.MediaType);
                        if (!fileName.EndsWith(imgExtension))
                        {
                            fileName += imgExtension;
                        }
                        if(imgExtension != "")
                        {
                            if (IsImageFileExtension(fileName))
                            {
                                image = true;
                                imgFormat = Contact.getImageFormatFromFilename(fileName);
                            }
                            if (IsSoundFileExtension(fileName))
                            {
                                sound = true;
                            }
                        }
                    }

                    bool isValidAttachment = false;
                    // Images and sounds are renamed with EmailUID before the duplicate check, so
                    // the check compares unique names already added for this message.
                    if (image == true || sound == true)
                    {
                        fileName = Photo.ConvertFilenameToUniqueName(EmailUID, fileName);
                        if (!this.m_attachmentFileNames.Contains(fileName))
                        {
                            // When PhotosHaveBeenDeleted is null, image and sound parts are
                            // neither saved nor reported as invalid, because their flags are
                            // already set.
                            if (curUserData.PhotosHaveBeenDeleted != null)
                            {
                                // Unique names listed in PhotosHaveBeenDeleted are skipped.
                                // Because the name is built from the UID, an image the user
                                // deleted is not restored when the same message is processed
                                // again.
                                if (!curUserData.PhotosHaveBeenDeleted.ContainsKey(fileName))
                                {
                                    // A part with an empty stream is dropped without a log entry.
                                    if (msg.Attachments[i].ContentStream.Length > 0)
                                    {
                                        this.m_attachmentFileNames.Add(fileName);
                                        // The unique name is written back into
                                        // ContentDisposition.FileName. Every later save call reads
                                        // that property, so they all use the unique name.
                                        msg.Attachments[i].ContentDisposition.FileName = fileName;
                                        isValidAttachment = true;
                                    }
                                }
                                else
                                {
                                    Global.Log("Email - ProcessAttachments - This photo (" + fileName + ") has already been downloaded and deleted. Ignoring this photo attachment.", false);
                                }
                            }
                        }
                        else
                        {
                            Global.Log("Email - ProcessAttachments - This photo (" + fileName + ") is already contained in the current list of attachments! Ignoring this instance of the attachment.", true);
                        }
                    }
                    else if (specialFileType == true)
                    {
                        isValidAttachment = true;
                    }
                    if (isValidAttachment == true)
                    {
                        if (image == true)
                        {
                            // For images in command mail, only the add-contact and add-photo
                            // states do anything; any other command logs an error and ignores the
                            // image. Both states update the contact through
                            // ProcessNewContactInThisEmail with the thumbnail path.
                            if (IsSpecialEmailMessage)
                            {
                                if (m_emailState == EmailState.SPECIAL_EMAIL_ADDING_NEW_CONTACT ||
                                    m_emailState == EmailState.SPECIAL_EMAIL_ADDING_PHOTO_FOR_CONTACT)
                                {
                                    if (m_emailState == EmailState.SPECIAL_EMAIL_ADDING_NEW_CONTACT)
                                    {
                                        Global.Log("Email: Received an image in a special email address message: Adding A New Contact <" + m_currentEmailContactAddress + ">", false);
                                    }
                                    else if (m_emailState == EmailState.SPECIAL_EMAIL_ADDING_PHOTO_FOR_CONTACT)
                                    {
                                        Global.Log("Email: Received an image in a special email address message: Adding a Photo to an existing Contact <" + m_currentEmailContactAddress + ">", false);
                                    }

                                    String contactImageFile = "";
                                    //write the files directly to the contact's folder
                                    contactImageFile = curUserData.UserDirectoryPath + @"Contacts\" + msg.Attachments[i].ContentDisposition.FileName;
                                    try
                                    {
                                        // Scaled by
                                        // Contacts.ScaleImageToResolutionIndependentContactThumbnail,
                                        // saved, and given the message date as its creation time.
                                        // Any failure here, including inside
                                        // ProcessNewContactInThisEmail, is logged and processing
                                        // continues.
                                        Image I = Image.FromStream(msg.Attachments[i].ContentStream);
                                        Bitmap bmp = Contacts.ScaleImageToResolutionIndependentContactThumbnail(I);
                                        bmp.Save(contactImageFile, imgFormat);
                                        FileInfo fileInfo = new FileInfo(contactImageFile);
                                        fileInfo.CreationTime = this.m_date;
                                        ProcessNewContactInThisEmail(contactImageFile, ref curUserData);
                                    }
                                    catch (Exception e)
                                    {
                                        Global.Log("Email: Error while trying to save the attached image to a special email, error = " + e.Message, true);
                                    }
                                }
                                else
                                {
                                    Global.Log("Email: Error - unknown special email type found!", true);
                                }
                            }
                            else if (IsJunkMail == true || UnknownSender == true)
                            {
                                if (IsJunkMail == true)
                                {
                                    Global.Log("Email: Received an image file in a junk message!", false);
                                }
                                else if (UnknownSender == true)
                                {
                                    Global.Log("Email: Received an image file from an Unknown email on our domain.", false);
                                }
                                // A junk image is copied byte for byte without decoding. A failed
                                // copy fails the whole message.
                                if (SaveFileIntoJunkMail(msg.Attachments[i].ContentDisposition.FileName, msg.Attachments[i].ContentStream, curUserData.UserDirectoryPath) == false)
                                {
                                    Global.Log("Email: Problem while attempting to save the image " + msg.Attachments[i].ContentDisposition.FileName + " into the junk folder!", true);
                                    return false;
                                }
                            }
                            else
                            {
                                Global.Log("Email: Received an image.", false);
                                try
                                {
                                    // Image.FromStream decodes the attachment here, so decoding
                                    // failures land in the catch below rather than inside
                                    // SaveFileIntoPhotos.
                                    if (Email.SaveFileIntoPhotos(msg.Attachments[i].ContentDisposition.FileName, Image.FromStream(msg.Attachments[i].ContentStream), imgFormat, curUserData.UserDirectoryPath) == false)
                                    {
                                        Global.Log("Email: Problem while downloading photo attachment " + msg.Attachments[i].ContentDisposition.FileName, true);
                                        return false;
                                    }
                                }
                                catch (Exception e)
                                {
                                    //for some reason I can't figure out, some images don't download giving me a GDI+ exception
                                    if (e.Message.Contains("GDI+"))
                                    {
                                        Global.Log("Email - ProcessAttachments - Could not convert file " + msg.Attachments[i].ContentDisposition.FileName + " from the stream into an Image. Error = " + e.Message, true);

                                        string tempPath = Global.CurrentProgramPath + @"Admin\Temp\" + msg.Attachments[i].ContentDisposition.FileName;
                                        string subject = "Error when rendering email file attachment " + msg.Attachments[i].ContentDisposition.FileName + " for user " + curUserData.FullName;
                                        string body = "Failure in Email - ProcessAttachments - When trying to convert the file stream to an Image. Error is GDI+ exception due to an invalid file type?\n\rFor email " + curUserData.EmailAddress + "\n\r";
                                        
                                        WriteStreamToFile(tempPath, msg.Attachments[i].ContentStream);

                                        // The report is queued by saving an EmailToSend whose
                                        // attachment path is the dumped file. The method goes on
                                        // afterwards and may still return true.
                                        EmailToSend emailNotify = new EmailToSend(false, "Incompatible Emails", "attachment.reports@mailhost.example", body, subject, tempPath, curUserData.UserDirectoryPath);
                                        emailNotify.Save();
                                        Global.Log("Email - ProcessAttachments - Writing an email about this failure to Incompatible Emails", true);
                                    }
                                    else
                                    {
                                        Global.Log("Email - ProcessAttachments - Error while trying to download photo " + msg.Attachments[i].ContentDisposition.FileName + ". Error = " + e.Message, true);
                                        return false;
                                    }
                                }
                            }
                        }
                        else if (sound == true)
                        {
                            // The return values of the sound saves are ignored, so a failed sound
                            // never fails the message.
                            if (IsJunkMail == true || UnknownSender == true)
                            {
                                if (IsJunkMail == true)
                                {
                                    Global.Log("Email: Received a sound file in a junk message!", false);
                                }
                                else if (UnknownSender == true)
                                {
                                    Global.Log("Email: Received a sound file from an Unknown email on our domain.", false);
                                }
                                SaveFileIntoJunkMail(msg.Attachments[i].ContentDisposition.FileName, msg.Attachments[i].ContentStream, curUserData.UserDirectoryPath);
                            }
                            else
                            {
                                Global.Log("EmailThread: Received a sound.", false);
                                SaveFileIntoSounds(msg.Attachments[i].ContentDisposition.FileName, msg.Attachments[i].ContentStream, curUserData.UserDirectoryPath);
                            }
                        }
                        else if (specialFileType == true)
                        {
                            //Only do something with this file if it's a special email...ignore everything else
                            if (IsSpecialEmailMessage)
                            {
                                if (m_emailState == EmailState.SPECIAL_EMAIL_NEW_BOOKMARKS)
                                {
                                    Global.Log("Email - ProcessAttachments - Received a set of bookmarks in a special email address message to " + curUserData.UserDirectoryPath, false);
                                    // SaveUserFile writes through a temporary file. The bookmarks
                                    // are reloaded only when it returns true.
                                    if (SaveUserFile(curUserData.UserDirectoryPath + "user_bookmarks.xml", curUserData.EmailAddress, msg.Attachments[i].ContentStream))
                                    {
                                        // If the checked user is the logged-in one,
                                        // Global.CurrentUserData updates itself; otherwise the
                                        // file is reloaded into curUserData.userBookmarks.
                                        if (Global.CurrentUserData != null && Global.CurrentUserData.EmailAddress == curUserData.EmailAddress)
                                        {
                                            Global.CurrentUserData.UpdateBookmarksIfCurrentUser(curUserData.EmailAddress);
                                        }
                                        else
                                        {
                                            curUserData.userBookmarks = Global.LoadUserBookmarksFile(curUserData.BookmarksFileFullPath);
                                        }
                                    }
                                }
                                else if (m_emailState == EmailState.SPECIAL_EMAIL_NEW_STATE_INFO)
                                {
                                    Global.Log("Email - ProcessAttachments - Received new user state information in a special email address message to " + curUserData.UserDirectoryPath, false);
                                    // The state info is merged through
                                    // Global.MergeUserStateInfoFile. The state-info branch does
                                    // not check any result.
                                    Global.MergeUserStateInfoFile(curUserData.UserDirectoryPath, curUserData.UserDirectoryPath + "user_state_info.xml", curUserData.EmailAddress, msg.Attachments[i].ContentStream);
                                }
                            }
                        }
                    }
                    // Decided from the flags alone, so a recognised part that was skipped
                    // (duplicate, deleted or empty) is not reported. The reported name is the raw
                    // Content-Disposition file name, not the sanitised one, and may be null.
                    if (!image && !sound && !specialFileType)
                    {
                        Global.Log("EmailThread: Got an attachment with an unknown filetype: " + msg.Attachments[i].ContentDisposition.FileName, false);
                        invalidAttachmentsFound.Add(msg.Attachments[i].ContentDisposition.FileName);
                    }
                }
                if (invalidAttachmentsFound.Count > 0)
                {
                    // One reply covers all unknown parts of the message, sent only after every
                    // part has been handled.
                    SendInvalidAttachmentsEmailResponse(invalidAttachmentsFound, curUserData.UserDirectoryPath, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the reply from a flag-substituted intro, the quoted names joined with ", ", the
        /// accepted-extension list from ValidAttachmentsMessage, a closing line and the forwarded
        /// original. It is queued by saving an EmailToSend addressed to the sender.
        /// </summary>
        private void SendInvalidAttachmentsEmailResponse(List<String> invalidAttachmentsFound, string userDirectoryPath, string userFirstName, string userLastName, string userFullname, string userEmail, string userPublicPassword, string userPrivatePassword, string userID)
        {
            String forwardedMessage = FormatMessageAsForwardString(this, userEmail);


            String response = Emails.ReplaceFlagsWithProgramConstants("Thank you for your email to FLAG_USERNAME.\n\nFLAG_USERNAME is using the FenveRen Computer System to easily manage their computer. \n\rThe email you sent included an attachment that could not be processed by our system. FLAG_USERNAME has received your email with the following attachments removed: ", EmailAddress, userFirstName, userLastName, userFullname, userEmail, userPublicPassword, userPrivatePassword, userID);
            String invalidFilenames = "";
            foreach (String s in invalidAttachmentsFound)
            {
                response = response + "'" + s + "', ";
                // This comma-joined copy of the names is used only in the log line below.
                invalidFilenames = invalidFilenames + s + ",";
            }
            Global.Log("Sending a response message to " + EmailAddress + " saying they have sent invalid attachments: " + invalidFilenames, false);

            //Remove last comma
            int lastCommaIndex = response.LastIndexOf(", ");
            if (lastCommaIndex > -1)
            {
                response = response.Remove(lastCommaIndex, ", ".Length);
            }
            response = response + ".";

            response = response + "" + ValidAttachmentsMessage() + Emails.ReplaceFlagsWithProgramConstants("Sorry for the inconvenience!\n\nP.S. If you have any issues or concerns whatsoever don't hesitate to contact us at FLAG_SUPPORT_EMAIL_ADDRESS.", EmailAddress, userFirstName, userLastName, userFullname, userEmail, userPublicPassword, userPrivatePassword, userID);
            response = response + "\n\r\n\r" + forwardedMessage;
            EmailToSend outgoingEmail = new EmailToSend(false, Sender, EmailAddress,
                response, Emails.ReplaceFlagsWithProgramConstants("Your email was sent with invalid attachments!", EmailAddress, userFirstName, userLastName, userFullname, userEmail, userPublicPassword, userPrivatePassword, userID), null, userDirectoryPath);
            outgoingEmail.Save();
        }

        /// <summary>
        /// Does nothing without a target address. The website lookup is skipped when the command
        /// names the sender's own address. The new-contact notice is skipped when the suffix test
        /// on the address matches. If curUserData says to ignore this addition,
        /// RemoveNewContactAdditionToIgnore is called instead of adding the contact.
        /// </summary>
        private void ProcessNewContactInThisEmail(String imageFile, ref UserData curUserData)
        {
            if (this.m_currentEmailContactAddress != null)
            {
                bool attemptContactLookupViaWebsite = true;
                bool sendEmailSaying_NewContactAddition = true;
                if (this.m_emailAddress == this.m_currentEmailContactAddress)
                {
                    attemptContactLookupViaWebsite = false;
                }
                if (Emails.URLContainsFenveRenEmailSuffix(this.m_currentEmailContactAddress))
                {
                    sendEmailSaying_NewContactAddition = false;
                }
                if (!curUserData.ShouldWeIgnoreThisNewContactAddition(this.m_currentEmailContactAddress))
                {
                    Contact contactTemp;
                    Contact.AddNewContact(this.m_currentEmailContactSender, this.m_currentEmailContactAddress, imageFile, attemptContactLookupViaWebsite, sendEmailSaying_NewContactAddition, out contactTemp, ref curUserData, true, false, EmailUID);
                }
                else
                {
                    curUserData.RemoveNewContactAdditionToIgnore(this.m_currentEmailContactAddress);
                }
            }
        }
        /// <summary>
        /// Looks up the contact by address; a missing contact is logged as already deleted. The
        /// deletion path depends on whether the target user is the one loaded in
        /// Global.CurrentUserData.
        /// </summary>
        private void ProcessDeleteContactInThisEmail(string contactEmailToDelete, string userDirectoryPath, string userEmail)
        {
            Contact deleteThisContact = Contacts.getContact(contactEmailToDelete, userDirectoryPath);
            if (deleteThisContact == null)
            {
                Global.Log("Email - ProcessDeleteContactInThisEmail - Contact " + contactEmailToDelete + " has already been deleted.", false);
                return;
            }
            if(Global.CurrentUserData != null && Global.CurrentUserData.EmailAddress == userEmail)
            {
                Global.DeleteContactForCurrentUser(deleteThisContact, false);
            }
            else
            {
                Global.DeleteContactForNotLoggedInUser(deleteThisContact, userDirectoryPath, userEmail);
            }
        }


        /// <summary>
        /// Moves an existing file into the user's Emails\Voicemail folder under attachmentFilename,
        /// replacing any file already there. It returns false if the source is missing or the move
        /// fails. This static overload takes a path, while the private one below takes a Stream.
        /// </summary>
        public static bool SaveFileIntoSounds(String fullPathToFile, String attachmentFilename, string userDirectoryPath)
        {
            try
            {
                String tempPath = fullPathToFile;
                if (File.Exists(tempPath) == true)
                {
                    String newFile = userDirectoryPath + "Emails\\Voicemail\\" + attachmentFilename;
                    if (File.Exists(newFile) == true)
                    {
                        Global.Log("EmailThread: Tried to save sound file, but filename already existed! Overwriting..." + newFile, true);
                        File.Delete(newFile);
                    }
                    File.Move(tempPath, newFile);
                    Global.Log("EmailThread: Got a sound file. Processing into Sound directories: " + newFile, false);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Global.Log("Email: SaveFileIntoSounds failed for file " + attachmentFilename + ". Error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Deletes any existing file first, because FileMode.OpenOrCreate alone would keep old
        /// bytes past the new length. The stream is rewound so the whole attachment is written even
        /// if it was read before. Any I/O error returns false.
        /// </summary>
        public bool WriteStreamToFile(string outputFile, Stream streamToSave)
        {
            try
            {
                if(File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
                using (FileStream fileToWrite = new FileStream(outputFile, FileMode.OpenOrCreate))
                {
                    byte[] buffer = new byte[32768];
                    int read;
                    streamToSave.Seek(0, SeekOrigin.Begin);
                    while ((read = streamToSave.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileToWrite.Write(buffer, 0, read);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Global.Log("Email - WriteStreamToFile - Error while trying to save stream to " + outputFile + ". Error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Writes the stream, after Global.RemoveEscapeCharactersFromStream, to path + "1" first,
        /// so the old file stays intact if writing fails. The temporary file is then moved over the
        /// target. Example: user_bookmarks.xml is written as user_bookmarks.xml1 first. Once the
        /// temporary file exists the method returns true, even if every move attempt below failed.
        /// </summary>
        private bool SaveUserFile(string path, string userEmail, Stream fileToSave)
        {
            try
            {
                String newFile = path + "1";
                if (File.Exists(newFile) == true)
                {
                    File.Delete(newFile);
                }
                Global.Log("Email - SaveUserFile - Overwriting user file " + path, false);

                try
                {
                    fileToSave = Global.RemoveEscapeCharactersFromStream(fileToSave);
                    fileToSave.Seek(0, SeekOrigin.Begin);
                    // FileMode.CreateNew throws if the file exists, which is why any leftover
                    // temporary file is deleted above.
                    using (FileStream tempFile = new FileStream(newFile, FileMode.CreateNew))
                    {
                        byte[] buffer = new byte[32768];
                        int read;
                        while ((read = fileToSave.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            tempFile.Write(buffer, 0, read);
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.Log("Email - SaveUserFile - Error while trying to write the file = " + newFile + ". Keeping the old file = " + path, true);
                    return false;
                }

                if (File.Exists(newFile))
                {
                    // Up to five delete-and-move attempts, one second apart. The counter reaches 0
                    // only when all five failed.
                    int numberOfRewrites = 5;
                    bool success = false;
                    do
                    {
                        try
                        {
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                            File.Move(newFile, path);
                            success = true;
                        }
                        catch (Exception e)
                        {
                            Global.Log("Email - SaveUserFile - Error while trying to overwrite " + path + " waiting 1 second.", true);
                            Thread.Sleep(1000);
                            numberOfRewrites--;
                        }
                    } while (numberOfRewrites > 0 && success == false);
                    if(numberOfRewrites == 0)
                    {
                        Global.Log("Email - SaveUserFile - Could not overwrite " + path + " giving up.", true);
                    }
                    else
                    {
                        Global.Log("Email - SaveUserFile - Save to " + path + " successful.", false, ProgramSettings.LogLevels.INFO);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Global.Log("Email - SaveUserBookmarkFile - Failed for file " + path + ". Error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Copies from the stream's current position without rewinding, unlike CopyStream and
        /// WriteStreamToFile. An existing file with the same name is deleted first, because
        /// FileMode.CreateNew would otherwise throw.
        /// </summary>
        private bool SaveFileIntoSounds(String attachmentFilename, Stream soundToSave, string userDirectoryPath)
        {
            try
            {
                String newFile = userDirectoryPath + "Emails\\Voicemail\\" + attachmentFilename;

                Global.Log("EmailThread: Got a sound file. Processing into Sound directories: " + newFile, false);
                if (File.Exists(newFile) == true)
                {
                    Global.Log("EmailThread: Tried to save sound file, but filename already existed! Overwriting..." + newFile, true);
                    File.Delete(newFile);
                }
                using (FileStream soundFile = new FileStream(newFile, FileMode.CreateNew))
                {
                    byte[] buffer = new byte[32768];
                    int read;
                    while ((read = soundToSave.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        soundFile.Write(buffer, 0, read);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Global.Log("Email: SaveFileIntoSounds failed for file " + attachmentFilename + ". Error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Writes under Emails\Junk with the given name. FileInfo.Create creates or truncates the
        /// file, and CopyStream rewinds the source before copying. CopyStream catches its own
        /// errors, so the output file is closed either way.
        /// </summary>
        private bool SaveFileIntoJunkMail(String attachmentFilename, Stream fileToSave, String userDirectoryPath)
        {
            try
            {
                Global.Log("Email: Received a file in a junk email message, copying " + attachmentFilename + " to junk mail folder", false);

                String newFile = userDirectoryPath + "Emails\\Junk\\";//is initially set to the junk directory
                newFile += attachmentFilename;
                FileInfo info = new FileInfo(newFile);
                FileStream outFile = info.Create();
                bool returnVal = CopyStream(fileToSave, outFile);
                outFile.Close();
                return returnVal;
            }
            catch (Exception e)
            {
                Global.Log("Email: SaveFileIntoJunkMail failed for attachment " + attachmentFilename + ", error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as SaveFileIntoJunkMail but with a caller-chosen output path.
        /// attachmentFilename is used only in log lines, which go to the sent-mail log when
        /// IsSentMessage is set.
        /// </summary>
        private bool SaveStreamToFile(String attachmentFilename, Stream streamToSave, String outputFile)
        {
            try
            {
                if (this.IsSentMessage)
                {
                    Global.SentMailLog("Email - SaveStreamToFile - Received a file, copying " + attachmentFilename + " to " + outputFile, false);
                }
                else
                {
                    Global.Log("Email - SaveStreamToFile - Received a file, copying " + attachmentFilename + " to " + outputFile, false);
                }
                FileInfo info = new FileInfo(outputFile);
                FileStream outFile = info.Create();
                bool returnVal = CopyStream(streamToSave, outFile);
                outFile.Close();
                return returnVal;
            }
            catch (Exception e)
            {
                if (this.IsSentMessage)
                {
                    Global.SentMailLog("Email - SaveStreamToFile - failed for attachment " + attachmentFilename + ", error = " + e.Message, true);
                }
                else
                {
                    Global.Log("Email - SaveStreamToFile - failed for attachment " + attachmentFilename + ", error = " + e.Message, true);
                }
                return false;
            }
        }

        /// <summary>
        /// An existing output file counts as success without writing. GDI+ errors, recognised by
        /// their message text, are retried: up to four attempts, 100 ms apart. Any other error
        /// returns false at once.
        /// </summary>
        public static bool SaveBitmap(Bitmap bmp, String outputFile, ImageFormat imgFormat)
        {
            int numberTries = 1;
            while (numberTries < 5)
            {
                try
                {
                    if(File.Exists(outputFile))
                    {
                        Global.Log("Email - SaveBitmap - Photo file already exists at " + outputFile + " so we're not going to write it again.", false);
                        return true;
                    }
                    //create a copy of the bitmap and inherit its attributes to remove issues with GDI, then save it to the file
                    Bitmap bitmapCopy = new Bitmap(bmp);
                    bitmapCopy.Save(outputFile, imgFormat);
                    return true;
                }
                catch (Exception e)
                {
                    //there's an issue with jpegs, so just try them multiple times
                    if (e.Message.Contains("GDI+"))
                    {
                        Global.Log("Email - SaveBitmap - GDI+ error while trying to save file " + outputFile + ". Try # " + numberTries, true);
                        Thread.Sleep(100);
                        numberTries++;
                    }
                    else
                    {
                        Global.Log("Email - SaveBitmap - Error while trying to save the file to " + outputFile + ". Error = " + e.Message, true);
                        return false;
                    }
                }
            }
            Global.Log("Email - SaveBitmap - Failure to save the bitmap to " + outputFile, true);
            return false;
        }

        /// <summary>
        /// Saves three files under the same name: the full image to Photos\Originals, a
        /// screen-fitted copy to Photos\Optimized, and a thumbnail to Photos\Thumbnails.
        /// Single-user installs also get a copy in My Pictures, whose failure is ignored. If any of
        /// the three fails, all three are deleted and the method returns false.
        /// </summary>
        public static bool SaveFileIntoPhotos(String attachmentFilename, Image image, ImageFormat imgFormat, string userDirectoryPath)
        {
            bool failure = false;
            Global.Log("EmailThread: Got an image. Processing into Photo directories.", false);
            Global.Log("EmailThread: saving file " + attachmentFilename, false);
            //Assumes that filenames are unique
            String fileName = attachmentFilename;
            //create an original:
            Size finalSizeBounds = new Size();
            // Example: with a 1920×1080 screen the bounds are 1920−201−161−40 = 1518 wide and
            // 1080−40 = 1040 high.
            finalSizeBounds.Width = (int)(Global.ScreenWidth - 201.0 - 161.0 - 40.0);
            finalSizeBounds.Height = (int)Global.ScreenHeight - 40;
            // This Bitmap copy of the decoded image is what is saved to Originals and My Pictures.
            Bitmap bitmap = new Bitmap(image);
            String originalFile = userDirectoryPath + "Photos\\Originals\\" + fileName;
            String savedOriginalFile = originalFile;
            
            Bitmap optimizedBitmap;
            try
            { 
                bitmap.Save(savedOriginalFile, imgFormat);
            }
            catch (Exception e)
            {
                Global.Log("Email: Error while trying to save original image to " + originalFile + ". Error = " + e.Message, true);
                failure = true;
            }

            if(!Global.MultiUser)
            {
                string myPicturesPath = Photos.GetMyPicturesPath() + fileName;
                try
                {
                    bitmap.Save(myPicturesPath, imgFormat);
                }
                catch (Exception e)
                {
                    Global.Log("Email: Error while trying to save image to My Pictures folder, " + originalFile + ". Error = " + e.Message, true);
                }
            }

            //now save it in the Optimized Folder
            originalFile = userDirectoryPath + "Photos\\Optimized\\" + fileName;
            String optimizedFile = originalFile;
            try 
            {
                // Small images are enlarged 2.5 times when both enlarged sides stay inside the
                // bounds. Example: 400×300 becomes 1000×750 within 1518×1040. Larger images are
                // fitted by two ScaleImageToBitmap passes.
                if(image.Width * 2.5 < finalSizeBounds.Width && image.Height * 2.5 < finalSizeBounds.Height)
                {
                    optimizedBitmap = new Bitmap(image, Convert.ToInt32(image.Width * 2.5), Convert.ToInt32(image.Height * 2.5));
                }
                else
                {
                    optimizedBitmap = ScaleImageToBitmap(finalSizeBounds, image);
                    optimizedBitmap = ScaleImageToBitmap(finalSizeBounds, optimizedBitmap);
                }
                // The optimized copy goes through SaveBitmap, which keeps an existing file and
                // retries GDI+ errors. The original and the thumbnail are saved directly.
                if(SaveBitmap(optimizedBitmap, optimizedFile, imgFormat) == false)
                {
                    failure = true;
                }
            }
            catch (Exception e)
            {
                Global.Log("Email: Error while trying to save an image optimized for the screen resolution, " + originalFile + ". Error = " + e.Message, true);
                failure = true;
            }

            //Now save the thumbnail
            originalFile = userDirectoryPath + "Photos\\Thumbnails\\" + fileName;
            String thumbnailFile = originalFile;
            try
            {
                // Thumbnail bounds come from Photos, and the thumbnail is scaled from the decoded
                // image, not from the optimized copy.
                finalSizeBounds.Width = (int)Photos.GetThumbnailMaxWidth();
                finalSizeBounds.Height = (int)Photos.GetThumbnailMaxHeight();
                //must scale several times to remove artifacts
                optimizedBitmap = ScaleImageToBitmap(finalSizeBounds, image);
                optimizedBitmap = ScaleImageToBitmap(finalSizeBounds, optimizedBitmap);
                optimizedBitmap.Save(thumbnailFile, imgFormat);
            }
            catch(Exception e)
            {
                Global.Log("Email: Error while trying to save a thumbnail for " + originalFile + ". Error = " + e.Message, true);
                failure = true;
            }
            
            //final: clean up to avoid GDI+ errors
            if (failure == true)
            {
                Global.Log("Email: Error while trying to save photo! Aborting and deleting all instances of this photo!", true);
                // Each delete has its own try, so one failure does not stop the others; errors
                // here are discarded.
                try
                {
                    if (File.Exists(thumbnailFile))
                    {
                        File.Delete(thumbnailFile);
                    }
                }
                catch (Exception ef)
                {
                }
                try
                {
                    if (File.Exists(optimizedFile))
                    {
                        File.Delete(optimizedFile);
                    }
                }
                catch (Exception ef)
                {
                }
                try
                {
                    if (File.Exists(savedOriginalFile))
                    {
                        File.Delete(savedOriginalFile);
                    }
                }
                catch (Exception ef)
                {
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scales whichever side exceeds its bound by more pixels to exactly that bound and keeps
        /// the aspect ratio. Example: 3000×2000 into 1518×1040 compares 1482 with 960, so the width
        /// becomes 1518 and the height round(2000×0.506) = 1012. If the Bitmap constructor throws,
        /// the error is logged and null is returned.
        /// </summary>
        private static Bitmap ScaleImageToBitmap(Size finalSizeBounds, Image image)
        {
            double widthFactor = (double)finalSizeBounds.Width / image.Width;
            double heightFactor = (double)finalSizeBounds.Height / image.Height;


            Bitmap bitmap = null;
            try
            {
                if (image.Width - finalSizeBounds.Width > image.Height - finalSizeBounds.Height)
                {
                    bitmap = new Bitmap(image, finalSizeBounds.Width, (int)Math.Round(image.Height * widthFactor));
                }
                else
                {
                    bitmap = new Bitmap(image, (int)Math.Round(image.Width * heightFactor), finalSizeBounds.Height);
                }
            }
            catch (Exception e)
            {
                Global.Log("Email: ScaleImageToBitmap failed while trying to scale a bitmap from (" + image.Width.ToString() + "," + image.Height.ToString() + ") to (" + finalSizeBounds.Width + "," + finalSizeBounds.Height + ")", true);
            }

            return bitmap;
        }
        /// <summary>
        /// Rewinds the source, so the source must support seeking. It copies in 64 KB blocks until
        /// a read returns 0; the final zero-length Write does nothing. Exceptions are logged and
        /// returned as false. The destination is not closed here; callers close it.
        /// </summary>
        public static bool CopyStream(Stream source, Stream dest)
        {
            try
            {
                byte[] buffer = new byte[65536];
                int read;
                source.Seek(0, SeekOrigin.Begin);
                do
                {
                    read = source.Read(buffer, 0, buffer.Length);
                    dest.Write(buffer, 0, read);
                } while (read != 0);

                return true;
            }
            catch (Exception e)
            {
                Global.Log("Email: CopyStream error, error = " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Writes the whole object as XML to Path + FileName, so Path must end with a separator.
        /// XmlSerializer stores only public read-write properties, so computed ones such as the
        /// Formatted… strings or IsSpecialEmailMessage are not saved. Errors are logged, not
        /// thrown, so callers cannot tell a failed save.
        /// </summary>
        public void Save()
        {
            String fullpath = Path + this.m_fileName;

            if (!File.Exists(fullpath))
            {
                try
                {
                    XmlSerializer s = new XmlSerializer(typeof(Email));
                    using (FileStream f = new FileStream(fullpath, FileMode.Create))
                    {
                        s.Serialize(f, this);
                    }
                }
                catch (Exception e)
                {
                    if (this.IsSentMessage)
                    {
                        Global.SentMailLog("Email - Save - Error while trying to serialize the new file " + fullpath + ". Error = " + e.Message, false);
                    }
                    else
                    {
                        Global.Log("Email - Save - Error while trying to serialize the new file " + fullpath + ". Error = " + e.Message, false);
                    }
                }
            }
            else
            {
                // A failed delete is only logged, and the rewrite is still attempted.
                // FileMode.Create truncates an existing file anyway.
                try
                {
                    File.Delete(fullpath);
                }
                catch(Exception e)
                {
                    Global.Log(e.Message, true);
                }
                try
                {
                    using (FileStream f = new FileStream(fullpath, FileMode.Create))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(Email));
                        s.Serialize(f, this);
                        if (this.IsSentMessage)
                        {
                            Global.SentMailLog("Email - Save - Saved the email record: " + fullpath, false);
                        }
                        else
                        {
                            Global.Log("Successfuly updated an email record: " + fullpath, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (this.IsSentMessage)
                    {
                        Global.SentMailLog("Email - Save - Error while trying to overwrite an existing file. Error = " + e.Message, true);
                    }
                    else
                    {
                        Global.Log("Email - Save - Error while trying to overwrite an existing file. Error = " + e.Message, true);
                    }
                }
            }
        }

        public static String GenerateEmailFilename(string name, DateTime date)
        {
            // Joins the name, the date and the settings counter, then
            // RemoveInvalidFilenameCharacters deletes invalid characters and turns spaces into
            // '_'. The pattern puts the day before the month and uses a 12-hour clock with no
            // AM/PM. Example: "Team News" at 14:07:09 on day 5 of month 3, with counter 12, gives
            // "Team_News_YYYY-05-03_02.07.09_12.xml", where YYYY is the year.
            String fileName = name + "_" + date.ToString("yyyy-dd-MM_hh.mm.ss_") + Global.CurrentProgramSettings.IncrementorForUniqueFilenames + ".xml";
            fileName = Email.RemoveInvalidFilenameCharacters(fileName);
            return fileName;
        }

        public static string FormatAsEmailFilename(String name)
        {
            String fileName = name;
            fileName = Email.RemoveInvalidFilenameCharacters(fileName);
            return fileName;
        }

        /// <summary>
        /// Deletes each character from Path.GetInvalidFileNameChars, then replaces spaces with '_'.
        /// Example on Windows: "a/b c" becomes "ab_c".
        /// </summary>
        public static String RemoveInvalidFilenameCharacters(String file)
        {
            String newName = file;
            char[] invalidFilenameCharacters = System.IO.Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidFilenameCharacters)
            {
                String badChar = "" + invalidChar;
                newName = newName.Replace(badChar, "");
            }
            newName = newName.Replace(' ', '_');
            return newName;
        }

        /// <summary>
        /// Example: "Holiday.JPG" is lowercased and matches ".jpg". Because the test is Contains,
        /// "x.pngfile" also counts as an image.
        /// </summary>
        public static bool IsImageFileExtension(String file)
        {
            file = file.ToLower();
            foreach (String s in m_imageFileExtensions)
            {
                if (file.Contains(s))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match on the media type; image/pjpeg also maps to ".jpeg". An
        /// unknown type gives "", which callers treat as no extension.
        /// </summary>
        private String GetImageExtensionFromMediaType(String mediaType)
        {
            switch (mediaType)
            {
                case ("image/jpeg"):
                    return ".jpeg";
                case ("image/bmp"):
                    return ".bmp";
                case ("image/pjpeg"):
                    return ".jpeg";
                case ("image/png"):
                    return ".png";
                case ("image/gif"):
                    return ".gif";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only the name's ending counts, after lowercasing, so "DATA.XML" is special but
        /// "data.xml.txt" is not.
        /// </summary>
        public static bool IsValidSpecialFileExtension(String file)
        {
            file = file.ToLower();
            foreach (String s in m_SpecialFileAttachmentExtensions)
            {
                if (file.EndsWith(s))
                    return true;
            }
            return false;
        }

        public static bool IsSoundFileExtension(String file)
        {
            file = file.ToLower();
            foreach (String s in m_soundFileExtensions)
            {
                if (file.Contains(s))
                    return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            // Objects that are not an Email fail the as cast and compare unequal. Two instances
            // with null file names compare equal.
            Email email = obj as Email;
            if (email != null)
            {
                if (email.FileName == this.FileName) return true;
                else return false;
            }
            else
            {
                return false;
            }
        }

        public bool Equals(Email other)
        {
            if (other != null)
            {
                if (other.FileName == this.FileName) return true;
                else return false;
            }
            else
            {
                return false;
            }
        }
        /////////////Public Accessors 

        public bool Replied
        {
            get { return m_replied; }
            set { m_replied = value; }
        }

        /// <summary>
        /// Year 1 is DateTime's default, meaning never set. Otherwise the text is the first three
        /// letters of the culture's full month name and a two-digit day, e.g. "You replied Mar 05"
        /// in an English culture.
        /// </summary>
        public string FormattedDateReplied
        {
            get {
                String text = "";
                if (this.m_dateReplied.Year != 1)
                {
                    text = "You replied " + m_dateReplied.ToString("MMMM").Substring(0, 3) + " ";
                    text = text + m_dateReplied.ToString("dd");
                    return text; 
                }
                return "";
            }
        }
        
        public System.DateTime DateReplied
        {
            get { return m_dateReplied; }
            set { m_dateReplied = value; }
        }

        public String FormattedReplied
        {
            get
            {
                String replied = "";
                if (this.m_replied) /*You replied to this*/
                {
                    replied = "You replied to this";
                }
                // Padded to 17 × ScaleWidthFactor characters, truncated to int. With a factor of
                // 1.0, the 19-character "You replied to this" is returned as it is, and an empty
                // string becomes 17 spaces.
                return replied.PadRight((int)(17.0 * Global.ScaleWidthFactor()));
            }
        }

        public bool UnRead 
        { 
            get { return m_unRead; }
            set { 
                m_unRead = value;
                OnPropertyChanged("BoldMe");
            }
        }
        public String FormattedUnRead
        {
            get
            {
                String unRead = "";
                if (this.m_unRead)
                {
                    unRead = "This email is new!";
                }
                return unRead;
            }
        }
        public int SortableUnRead
        {
            get
            {
                // Gives unread messages 1 and read ones 0, so a descending sort puts unread mail
                // first.
                if (this.m_unRead) return 1;
                return 0;
            }
        }

        public String EmailAddress
        {
            get { return m_emailAddress; }
            set { m_emailAddress = value; }
        }

        public String ContactImagePath
        {
            get { return m_contactImagePath; }
            set { m_contactImagePath = value; }
        }

        public int UniqueNumberID
        {
            get { return m_uniqueNumberID; }
            set { m_uniqueNumberID = value; }
        }

        public String FormattedDate
        {
            get
            {
                String formatDate;
                // nowTimespan is the time elapsed since midnight today. The test holds when the
                // message is dated after midnight 364 days ago; such messages show month, day and
                // time, older ones month, day and year. The result is padded to 25.5 ×
                // ScaleWidthFactor, e.g. 25 characters with a factor of 1.0.
                TimeSpan nowTimespan = DateTime.Now.Subtract(DateTime.Today);
                TimeSpan msgTimeSpan = DateTime.Now.Subtract(m_date);
                if (msgTimeSpan < nowTimespan.Add(TimeSpan.FromDays(364)))
                {
                    //start the formatdate off with the MM/dd 5:36 PM format
                    formatDate = m_date.ToString("MMMM dd") + ", " + m_date.ToShortTimeString();
                }
                else
                {
                    formatDate = m_date.ToString("MMMM dd, yyyy");
                }
                return formatDate.PadRight((int)(25.5 * Global.ScaleWidthFactor()));
            }
        }

        /// <summary>
        /// Quotes every image and then every sound extension, comma-separated, and removes the
        /// final ", ". With the current arrays: '.jpeg', '.jpg', '.bmp', '.png', '.gif', '.mp3'.
        /// The special .xml type is not listed.
        /// </summary>
        public String ValidAttachmentsMessage()
        {
            String response = "\n\rThe current list of accepted file attachments are: ";
            foreach (string image in m_imageFileExtensions)
            {
                response = response + "'" + image + "', ";
            }
            foreach (string sound in m_soundFileExtensions)
            {
                response = response + "'" + sound + "', ";
            }
            //Remove last comma
            int lastCommaIndex = response.LastIndexOf(", ");
            if (lastCommaIndex > -1)
            {
                response = response.Remove(lastCommaIndex, ", ".Length);
            }
            response = response + ".\n\r";

            return response;
        }

        /*
         * For use in the DetailList View in the program
         */
        public String FormattedDateTopString
        {
            get
            {
                String formatDate;
                TimeSpan nowTimespan = DateTime.Now.Subtract(DateTime.Today);
                TimeSpan msgTimeSpan = DateTime.Now.Subtract(m_date);
                // Month and day with a trailing comma. FormattedDateBottomString supplies the year
                // and short time for the second line.
                formatDate = m_date.ToString("MMMM dd") + ",";
                return formatDate.PadRight((int)(17.0 * Global.ScaleWidthFactor()));
            }
        }
        public String FormattedDateBottomString
        {
            get
            {
                String formatDate;
                TimeSpan nowTimespan = DateTime.Now.Subtract(DateTime.Today);
                TimeSpan msgTimeSpan = DateTime.Now.Subtract(m_date);
                formatDate = m_date.ToString("yyyy") + ". " + m_date.ToShortTimeString();
                return formatDate.PadRight((int)(17.0 * Global.ScaleWidthFactor()));
            }
        }
        public String LongDateTime
        {
            get
            {
                return m_date.ToLongDateString() + " " + m_date.ToLongTimeString();
            }
        }
        public String Sender
        {
            get { return m_sender; }
            set { m_sender = value; }
        }

        public String FormattedSender
        {
            get
            {
                String text = m_sender;
                return text.PadRight((int)(25.5 * Global.ScaleWidthFactor()));
            }
        }

        public String FormattedSenderWithFrom
        {
            get
            {
                String text = "From: " + m_sender;
                return text.PadRight((int)(25.5 * Global.ScaleWidthFactor()));
            }
        }
        public String Sender_FirstName
        {
            get
            {
                // First space-separated token of Sender. An empty Sender gives "", and a sender
                // without spaces comes back whole.
                String sender = m_sender;
                String[] splitResults = sender.Split(' ');
                return splitResults[0];
            }
        }
        public String MessagePreview
        {
            //protect against empty messages!
            get
            {
                try
                {
                    // Takes at most 80 characters of Message and turns \n into spaces (\r is
                    // left). "..." is always appended, even when nothing was cut.
                    int length = Math.Min(Message.Length, 80);
                    String msgPreview = Message.Substring(0, length);
                    return msgPreview.Replace("\n", " ") + "...";
                }
                catch (ArgumentOutOfRangeException e)
                {
                    Global.Log("MessagePreview error: " + e.Message, true);
                    return "";
                }
            }
        }
        public String FilteredBody
        {
            get
            {
                // Falls back to Message when no filtered body was stored, as with the text and
                // file-event constructors.
                if (m_filteredBody != null)
                {
                    return m_filteredBody;
                }
                else
                {
                    return this.Message;
                }
            }
            set { m_filteredBody = value; }
        }
        public String Message
        {
            get { return m_originalBody; }
            set { m_originalBody = value; }
        }
        public DateTime Date
        {
            get { return m_date; }
            set { m_date = value; }
        }

        public String FullPath
        {
            get
            {
                // Uses Path.Combine, which adds a separator when Path lacks one. Save concatenates
                // directly instead.
                return System.IO.Path.Combine(Path, FileName);
            }
        }
        public String FileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }

        /// <summary>
        /// A second accessor for the same field as FileName, so setting either one changes both.
        /// </summary>
        public String Name
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }
        

        public String Path
        {
            get { return m_path; }
            set { m_path = value; }
        }

        public bool IsJunkMail
        {
            get
            {
                if (this.m_emailState == EmailState.JUNK_EMAIL)
                {
                    return true;
                }
                return false;
            }
            // Setting false does nothing, so a junk message stays junk through this property.
            // UnknownSender = false resets the state to NORMAL_EMAIL instead.
            set
            {
                if (value)
                {
                    this.m_emailState = EmailState.JUNK_EMAIL;
                }
            }
        }

        public bool IsNormalEmail
        {
            get
            {
                if (this.m_emailState == EmailState.NORMAL_EMAIL)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsSpecialEmailMessage
        {
            get
            {
                // Every SPECIAL_ state except SPECIAL_EMAIL_INVALID_CONTENT, which
                // IsInvalidSpecialEmailMessage reports separately.
                if (this.m_emailState == EmailState.SPECIAL_EMAIL_ADDING_NEW_CONTACT ||
                    this.m_emailState == EmailState.SPECIAL_EMAIL_ADDING_PHOTO_FOR_CONTACT ||
                    this.m_emailState == EmailState.SPECIAL_EMAIL_NEW_BOOKMARKS ||
                    this.m_emailState == EmailState.SPECIAL_EMAIL_NEW_STATE_INFO ||
                    this.m_emailState == EmailState.SPECIAL_EMAIL_VERIFYING_CONTACT ||
                    this.m_emailState == EmailState.SPECIAL_EMAIL_DELETE_CONTACT)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsInvalidSpecialEmailMessage
        {
            get
            {
                if (this.m_emailState == EmailState.SPECIAL_EMAIL_INVALID_CONTENT)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsMessageFromCurrentUser
        {
            get
            {
                if (this.m_emailState == EmailState.EMAIL_FROM_SELF)
                {
                    return true;
                }
                return false;
            }
            // Only true has an effect: it sets the from-self state, which SaveMessage drops
            // without saving.
            set
            {
                if (value)
                {
                    this.m_emailState = EmailState.EMAIL_FROM_SELF;
                }
            }
        }

        public bool UnknownSender
        {
            get
            {
                if (this.m_emailState == EmailState.EMAIL_FROM_UNKNOWN_FENVEREN_USER)
                {
                    return true;
                }
                return false;
            }
            // Setting false forces NORMAL_EMAIL, which overwrites any junk or command state as
            // well.
            set
            {
                if (value)
                {
                    this.m_emailState = EmailState.EMAIL_FROM_UNKNOWN_FENVEREN_USER;
                }
                else
                {
                    this.m_emailState = EmailState.NORMAL_EMAIL;
                }
            }
        }

        public List<String> AttachmentFileNames
        {
            get
            {
                return m_attachmentFileNames;
            }
            set
            {
                m_attachmentFileNames = value;
            }
        }

        public String Subject
        {
            get
            {
                return this.m_originalSubject;
            }
            set
            {
                this.m_originalSubject = value;
            }
        }

        public String EmailUID
        {
            get { return m_emailUID; }
            set { m_emailUID = value; }
        }


        public String SenderToMailingList_Name
        {
            get { return this.m_senderToMailingList_Name; }
            set { this.m_senderToMailingList_Name = value; }
        }

        public String SenderToMailingList_Email
        {
            get { return this.m_senderToMailingList_Email; }
            set { this.m_senderToMailingList_Email = value; }
        }

        public bool IsFromMailingList
        {
            get { return this.m_isFromMailingList; }
            set { this.m_isFromMailingList = value; }
        }

        public String UnsubscribeMailingList_Email
        {
            get
            {
                return this.m_unsubscribeMailingList_Email;
            }
            set
            {
                this.m_unsubscribeMailingList_Email = value;
            }
        }

        public String RespondingToEmailUID
        {
            get { return m_respondingToEmailUID; }
            set { m_respondingToEmailUID = value; }
        }

        public bool IsSentMessage 
        { 
            get { return m_isSentMessage; }
            set
            {
                m_isSentMessage = value;
            }
        }

        public List<String> RecipientNames 
        { 
            get 
            { 
                return m_recipientNames;
            }
            set
            {
                m_recipientNames = value;

            }
        }

        public List<String> RecipientEmails 
        { 
            get
            {
                return m_recipientEmails;
            }
            set
            {
                m_recipientEmails = value;
            }
        }

        public String ListOfRecipients
        {
            get
            {
                string s = "";
                // Joins the recipient addresses with ", ". The two constructors that don't take a
                // message leave RecipientEmails null, and foreach over null throws.
                foreach(string email in RecipientEmails)
                {
                    if (s != "") s += ", ";
                    s += email;
                }
                return s;
            }
        }
    }
    
    //end of class
}
