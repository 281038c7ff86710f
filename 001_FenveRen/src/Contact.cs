/*
 * Keeps one address-book entry (name, email, image path, date added, mailing-list warning,
 * keep-name flag and rank) and stores it as an XML file in the user directory's "Contacts\"
 * folder. The file name comes from the email through ConvertEmailToFilename. Constructors build an
 * entry from values or by deserializing such a file with retries, and Save writes it back with
 * XmlSerializer. AddNewContact and UpdateContactDetails use isUserAContact and Contacts.getContact
 * to find an existing entry, build a fresh Contact with merged values, save it and pass it to
 * POSTUpdateUser. When AddNewContact creates an entry, it also moves recent mail from that address
 * out of the Junk folder through ScanForJunkMailFromThisUser. Two contacts are equal when their
 * FileName values match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Forms;

namespace FenveRen
{
    /// <summary>
    /// XmlSerializer writes the public read/write properties: DateAdded, FileName, Name, Email,
    /// Path, Image, WarnThisContactIsAMailingList, KeepNameGivenOnCreation and RankOrder. The
    /// get-only properties RelativeImagePath, RelativeFilePath, ImagePath and ImageFileName are not
    /// written, and the parameterless constructor is what the serializer uses to rebuild an
    /// instance.
    /// </summary>
    [Serializable]
    public class Contact
    {
        //*********************************************************************
        /// <summary>
        /// The filename of the Contact XML file.
        /// </summary>
        //*********************************************************************
        private string m_file;

        //*********************************************************************
        /// <summary>
        /// The path to the Contact XML file.
        /// </summary>
        //*********************************************************************
        private string m_path;

        //*********************************************************************
        /// <summary>
        /// The name of the contact that is contained in the Contact XML file.
        /// </summary>
        //*********************************************************************
        private string m_name;

        //*********************************************************************
        /// <summary>
        /// The email address of the contact.
        /// </summary>
        //*********************************************************************
        private string m_email;

        //*********************************************************************
        /// <summary>
        /// The local path to the image file of the contact.
        /// </summary>
        //*********************************************************************
        private string m_image;

        //*********************************************************************
        /// <summary>
        /// Turn this feature on if you do not want the contact's name to update
        /// everytime they email you
        /// </summary>
        //*********************************************************************
        private bool m_keepNameGivenOnCreation;

        //*********************************************************************
        /// <summary>
        /// Let the user know when their about to email someone who might be a mailing list
        /// </summary>
        //*********************************************************************
        private bool m_warnThisContactIsAMailingList;

        //*********************************************************************
        /// <summary>
        /// When this contact was added to the users ContactsList
        /// </summary>
        //*********************************************************************
        private DateTime m_dateAdded;

        //*********************************************************************
        /// <summary>
        /// If we are using a rank order to sort these, store it here
        /// </summary>
        //*********************************************************************
        private uint m_rankOrder;
        #region Constructors

        //*********************************************************************
        /// <summary>
        /// Creates a new instance of the Contact class.  This method is used
        /// by the XML Serializer.
        /// </summary>
        //*********************************************************************
        public Contact()
        { }

        //*********************************************************************
        /// <summary>
        /// Used to create contact in see if we have a new email contact 
        /// </summary>
        /// 
        /// <param name="e"></param>
        //*********************************************************************
        public Contact(FileSystemEventArgs e)
        {
            // Only FileName is set, to the event's Name, which is the file name relative to the
            // watched folder. All other members keep their defaults: null strings, false flags,
            // rank 0 and DateTime.MinValue. Equals compares FileName alone, so this partial object
            // can still be matched against fully loaded contacts.
            this.FileName = e.Name;
        }

        //*********************************************************************
        /// <summary>
        /// Used to create a contact form a filename
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="userDirectoryPath"></param>
        //*********************************************************************
        public Contact(string filename, string userDirectoryPath)
        {
            // fi is only used for the trace message. If the FileInfo constructor throws, for
            // example on a null or malformed path, the failure is logged and construction goes on,
            // and the same path then fails again in the retry loop below.
            FileInfo fi;
            try
            {
                fi = new FileInfo(filename);
                Global.Log("Contact constructor - instantiating contact from " + fi.Name, false, ProgramSettings.LogLevels.TRACE);
            }
            catch (Exception)
            {
                Global.Log("Contact constructor - failure while trying to create Contact from " + filename, true);
            }

            bool bSuccess = false;
            int iAttempts = 0;
            // The loop ends after a successful read, or rethrows the error at the fifth failed
            // attempt. A first sharing-violation failure, or any failure whose message contains
            // "error", retries at once without logging or waiting. Every other failure logs and
            // waits one second before the next attempt.
            while (!bSuccess)
            {
                Stream sr = null;
                try
                {
                    // FileMode.Open throws when the file is missing. FileShare.Read lets other
                    // readers open the file at the same time, but fails while another handle has
                    // it open for writing.
                    sr = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
                    // The serializer creates a temporary Contact through the parameterless
                    // constructor and its public setters. A constructor cannot replace this, so
                    // the values are copied across field by field below.
                    XmlSerializer s = new XmlSerializer(typeof(Contact));

                    Contact contact = (Contact)s.Deserialize(sr);
                    // Name and m_image are read straight from the temporary object's fields, while
                    // the rest go through its getters. Each getter returns its field unchanged, so
                    // the result is the same either way.
                    this.Name = contact.m_name;
                    this.Email = contact.Email;
                    this.m_image = contact.m_image;
                    this.DateAdded = contact.DateAdded;
                    this.m_keepNameGivenOnCreation = contact.KeepNameGivenOnCreation;
                    this.m_warnThisContactIsAMailingList = contact.WarnThisContactIsAMailingList;
                    this.RankOrder = contact.RankOrder;

                    // We don't want these to be overridden with old values
                    this.FileName = Contact.ConvertEmailToFilename(this.Email);
                    // The stored Path from the XML is discarded and rebuilt from the caller's
                    // userDirectoryPath, which is joined by plain concatenation and so must end
                    // with a separator. For example, a directory value ending in "\User1\" gives a
                    // path ending in "\User1\Contacts\".
                    this.m_path = userDirectoryPath + "Contacts\\";

                    // Success is flagged only after every value has been copied, so a partial read
                    // never ends the loop.
                    bSuccess = true;
                    Global.Log("Contact - created Contact from " + filename, false, ProgramSettings.LogLevels.INFO);
                }
                catch (Exception ex)
                {
                    // The counter rises on every failure of the open, the deserialize or the copy,
                    // so the fifth failure in a row ends construction.
                    iAttempts++;
                    if (iAttempts == 5)
                    {
                        Global.Log("Contact - Could not create contact from: " + filename + ". Giving up. Error = " + ex.Message, true);
                        // A bare throw rethrows the original exception with its stack trace, so
                        // the caller sees the real cause of the last failed attempt.
                        throw;
                    }
                    bool bKillWhileLoop = false;

                    // The choice is made on the exception's message text. A sharing violation
                    // skips the one-second wait only on the first attempt, and later sharing
                    // violations wait like any other failure.
                    if (ex.Message.Contains("it is being used by another process"))
                    {
                        if (iAttempts == 1)
                        {
                            bKillWhileLoop = true;
                        }
                    }
                    else if (ex.Message.Contains("error"))
                    {
                        // The Contains check is case-sensitive, so only messages with lowercase
                        // "error" take this no-wait path.
                        bKillWhileLoop = true;
                    }

                    if (!bKillWhileLoop)
                    {
                        Global.Log("Contact - Error occured while trying to create contact from: " + filename + " error = " + ex.Message, true);
                        Global.Log("Contact - Failure # " + iAttempts + ". Waiting 1 second and trying again...", true);
                        // Sleep blocks the calling thread for the full second between attempts.
                        System.Threading.Thread.Sleep(1000);
                    }

                }
                finally
                {
                    // The stream is closed after every attempt, successful or not, so the next
                    // attempt can reopen the file and no handle is left behind. sr stays null when
                    // the FileStream constructor itself threw.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
            }
        }

        //*********************************************************************
        /// <summary>
        /// Constructor used to create a local contact
        /// </summary>
        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <param name="image"></param>
        /// <param name="dateAdded"></param>
        /// <param name="mailingList"></param>
        /// <param name="keepName"></param>
        /// <param name="rankOrder"></param>
        /// <param name="userDirectoryPath"></param>
        //*********************************************************************
        public Contact(string name, string email, string image, DateTime dateAdded, bool mailingList, bool keepName, uint rankOrder, string userDirectoryPath)
        {
            // An empty name leaves Name unset, so it is null on a newly built object. A null name
            // is assigned as null.
            if (name != "")
            {
                this.Name = name;
            }

            // This test is true both for the empty and the null case, but the inner check derives
            // a name only when the argument was exactly "". A null name therefore stays null.
            if (this.Name == "" || this.Name == null)
            {
                if (name == "")
                {
                    // The text before the first "@" becomes the name. For example, if "@" is at
                    // index 4, Substring(0, 4) takes the first four characters. Without an "@" the
                    // name stays "", and a null email throws here when name is "".
                    int atIndex = email.IndexOf("@");
                    if (atIndex > -1)
                    {
                        name = email.Substring(0, atIndex);
                        this.Name = name;
                    }
                }
            }

            this.Email = email;
            Global.Log("Contact constructor - setting contact (Name=" + this.Name + ",Email=" + this.Email + ")", false, ProgramSettings.LogLevels.TRACE);

            this.Image = image;
            this.DateAdded = dateAdded;
            this.m_warnThisContactIsAMailingList = mailingList;
            this.m_keepNameGivenOnCreation = keepName;
            this.RankOrder = rankOrder;

            // File.Exists returns false for null, empty or missing paths, and relative paths are
            // resolved against the current directory. In all those cases the image is replaced by
            // the relative placeholder path.
            if (!System.IO.File.Exists(this.Image))
            {
                this.Image = @"Data\Graphics\UnknownContact.png";
            }

            Global.Log("Contact constructor - contact image = " + this.Image, false, ProgramSettings.LogLevels.INFO);

            // The file name comes from the email argument, so a null email throws inside
            // ConvertEmailToFilename. Two contacts with the same email map to the same file, and
            // saving one overwrites the other.
            this.FileName = ConvertEmailToFilename(email);
            // Built the same way as in the file constructor, so userDirectoryPath must end with a
            // separator for the result to be a folder path.
            this.m_path = userDirectoryPath + "Contacts\\";
        }

        #endregion


        /// <summary>
        /// Each "@" becomes "-", each "." becomes "_", and ".xml" is appended. For example, "a.b@c"
        /// becomes "a_b-c.xml". Letter case is kept, and a null email throws a
        /// NullReferenceException on the first Replace.
        /// </summary>
        public static string ConvertEmailToFilename(string email)
        {
            string substituteFile = email.Replace('@', '-');
            substituteFile = substituteFile.Replace('.', '_');
            substituteFile += ".xml";
            return substituteFile;
        }


        //*********************************************************************
        /// <summary>
        /// Method that finds all contacts in all users contact folders.
        /// </summary>
        //*********************************************************************
        public static void Initialize()
        {
        }


        //*********************************************************************
        /// <summary>
        /// Method tells us if this email address already exists in the users contact list
        /// </summary>
        /// <param name="email"></param>
        /// <param name="userDirectoryPath"></param>
        /// <returns>A bool set to true if the email exists in the local data</returns>
        //*********************************************************************
        public static bool isUserAContact(string email, string userDirectoryPath)
        {
            // The folder is built by concatenation, so userDirectoryPath must end with a
            // separator. Directory.GetFiles throws DirectoryNotFoundException when the Contacts
            // folder does not exist.
            string fullPath = userDirectoryPath + "Contacts\\";

            string filename = ConvertEmailToFilename(email);

            // The "@" before fullPath is the C# verbatim-identifier prefix and does not change the
            // value. The "*.xml" pattern can also match longer extensions, but the exact name
            // comparison below filters those out.
            string[] files = System.IO.Directory.GetFiles(@fullPath, "*.xml");

            foreach (string s in files)
            {
                FileInfo fi = new FileInfo(s);
                // FileInfo.Name is the file name without its folder, and == is an ordinal,
                // case-sensitive comparison. An email differing only in letter case from a stored
                // one is therefore reported as not a contact.
                if (fi.Name == filename)
                {
                    return true;
                }
            }
            return false;
        }

        //*********************************************************************
        ///<summary>
        ///Method that changes an existing contact
        ///</summary>
        ///<param name="name">name of contact</param>
        ///<param name="email">email of our contact</param>
        ///<param name="userDirectoryPath">the location of the current users contact list</param>
        ///<param name="userEmail">The email of the current user</param>
        ///<returns>A bool set to true if a valid contact was updated</returns>
        //*********************************************************************
        public static bool UpdateContactDetails(string name, string email, string userDirectoryPath, string userEmail)
        {
            // Returns false in three cases: the address has no file, the file cannot be loaded, or
            // neither name nor email differs. It returns true only after a rebuilt contact has
            // been saved and handed to the upload call.
            if (Contact.isUserAContact(email, userDirectoryPath))
            {
                Global.Log("UpdateContactDetails: Looking up " + email + " with the name " + name, false);
                
                //Go find the contact info
                Contact c = Contacts.getContact(email, userDirectoryPath);
                if (c == null)
                {
                    return false;
                }

                // The stored file was found by the file name derived from this email, so the email
                // usually matches and a change of name is what triggers the update.
                if (c.Name == name && c.Email == email)
                {
                    return false; // no change required
                }

                Contact curContact;
                // With the keep-name flag set, the stored name is reused. A differing incoming
                // name still leads to a save, an upload and a true result, even though the stored
                // content does not change.
                if (c.KeepNameGivenOnCreation)
                {
                    Global.Log("UpdateContactDetails: NO! This contact is set to NOT have its NAME updated.", false);
                    // Image, date added, mailing-list flag, keep-name flag and rank are carried
                    // over from the stored contact. The constructor swaps in the placeholder path
                    // if the stored image file no longer exists.
                    curContact = new Contact(c.Name, email, c.m_image, c.m_dateAdded, c.WarnThisContactIsAMailingList, c.KeepNameGivenOnCreation, c.RankOrder, userDirectoryPath);
                }
                else
                {
                    Global.Log("UpdateContactDetails: Overwriting the Contact info for " + email + " with the name " + name, false);
                    curContact = new Contact(name, email, c.m_image, c.m_dateAdded, c.WarnThisContactIsAMailingList, c.KeepNameGivenOnCreation, c.RankOrder, userDirectoryPath);
                }

                // The local file is written before the upload call, at the same derived file name,
                // which overwrites the previous version of this contact.
                curContact.Save();

                // Now update the webserver
                POSTUpdateUser.UploadLocalContact(userEmail, curContact);
                return true;
            }

            return false;

        }
        #region Add New Contact

        ///<summary>
        ///Method that adds a new contact
        ///</summary>
        ///<param name="name">name of contact</param>
        ///<param name="email">email of our contact</param>
        ///<param name="image">path to our contacts image</param>
        ///<param name="contactAddedBySomeoneElse">if this contact is already on the net - who added them</param>
        ///<param name="bSendNotificationEmail">Send an email to the sender if this is a new contact</param>
        ///<param name="curUserData">The userdata object that represents the email client who is being modified</param>
        ///<param name="updateDatabase">This is used by the server utitlies program and the software itself - NOT by the client servers to the master DB server</param>
        ///<returns>A bool set to true if a valid contact was added</returns>
        //*********************************************************************
        public static bool AddNewContact(string name, string email, string image, 
            bool contactAddedBySomeoneElse, bool bSendNotificationEmail, out Contact contactCreated, ref UserData curUserData,
            bool updateDatabase, bool bSendEmailAboutThisContact, string emailUID)
        {
            // bAddedNewContact becomes false only when a contact file exists and loads. A file
            // that is listed but fails to load falls through to the new-contact path, which
            // assigns a new rank and may send notifications.
            bool bAddedNewContact = true;
            bool bNameIsDifferent = false;
            // New contacts are dated now. Existing ones keep their stored date, which replaces
            // this value below.
            DateTime dateAdded = DateTime.Now;
            string oldName = "";
            bool currentMailingList = false;
            bool keepName = false;
            Contact curContact = null;

            uint curRank = 0;

            if (Contact.isUserAContact(email, curUserData.UserDirectoryPath))
            {
                Global.Log("AddNewContact: This is a contact we already know " + email, false);

                // getContact can return null even though isUserAContact found the file, and that
                // case is handled in the else branch below.
                curContact = Contacts.getContact(email, curUserData.UserDirectoryPath);

                if (curContact != null)
                {
                    keepName = curContact.KeepNameGivenOnCreation;
                    currentMailingList = curContact.WarnThisContactIsAMailingList;
                    Global.Log("AddNewContact: Overwriting the Contact info for " + email, false);
                    dateAdded = curContact.DateAdded;
                    oldName = curContact.Name;

                    // An empty or null image argument keeps the existing image path, so callers
                    // may pass "" when only the name is being refreshed.
                    if (image == null || image == "")
                    {
                        Global.Log("AddNewContact: No new contact image specified, continuing to use the existing contact image", false);
                        image = curContact.m_image;
                    }
                    else
                    {
                        Global.Log("AddNewContact: new image specified for this contact = "+image, false);

                        // A thank-you message for the new photo is requested only when
                        // Global.TestForEmailsWeShouldAccept returns false for this address and
                        // ShouldWeSendMailResponseMessageToSender allows it for this emailUID and
                        // subject.
                        if (!Global.TestForEmailsWeShouldAccept(email))
                        {
                            if (Global.ShouldWeSendMailResponseMessageToSender(emailUID,email,"We got your custom address book photo - thanks!",curUserData))
                            {
                                // The body is built from two templates whose FLAG_ tokens
                                // Emails.ReplaceFlagsWithProgramConstants fills with the sender's
                                // address and the current user's details.
                                string message_plain = Emails.ReplaceFlagsWithProgramConstants("Hi!\n\nThis is the FenveRen Computer System writing on behalf of FLAG_USERNAME to let you know that we received your new address book photo. Next time FLAG_FIRSTNAME gets an email from you it will be tagged with your photo.\n\nTo change your photo in the future (it's really easy) just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\nP.S. Your current address book photo is attached to this message.", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID) + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \nFind out how to share photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                                string message_subject = Emails.ReplaceFlagsWithProgramConstants("We got your custom address book photo - thanks!", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);

                                // The new image path is passed as the last argument, and the
                                // unreplaced subject text is passed alongside the filled subject.
                                POSTUpdateUser.SendNotificationMessageRequestToServer(emailUID, curUserData.EmailAddress, curUserData.FullName, email, message_subject, "We got your custom address book photo - thanks!", message_plain, image);
                            }
                            else
                            {
                                Global.Log("Contact - AddNewContact - Decided not to send another notification message to " + email + " with subject = We got your custom address book photo - thanks!", false, ProgramSettings.LogLevels.INFO);
                            }
                        }
                    }

                    // Reached only when curContact is non-null. This guarantees the
                    // existing-contact branch further down can read curContact.RankOrder.
                    bAddedNewContact = false;
                }
                else
                {
                    Global.Log("Contact - AddNewContact - Contact file was not found...will now create a contact entry.", false);
                }
            }
            else
            {
                Global.Log("Contact - AddNewContact - creating a new Contact entry for " + email, false);
            }
            
            //New contact, update the db
            if (bAddedNewContact == true)
            {
                string message_plain = "";
                string message_subject = "";

                // The rank is the counter's value before it is incremented. For example, a counter
                // of 7 gives this contact rank 7 and leaves the counter at 8. UpdateUserSettings
                // runs at once, so the counter stays advanced even if a later step throws.
                curRank = curUserData.ContactsAddedCounter;
                curUserData.ContactsAddedCounter++;
                curUserData.UpdateUserSettings();

                // A null, empty or missing image is replaced by a JPEG thumbnail of the
                // placeholder graphic, saved in the user's Contacts folder under a name that
                // includes the current IncrementorForUniqueFilenames value.
                if (!System.IO.File.Exists(image))
                {
                    string tempFileName = "";

                    tempFileName = curUserData.UserDirectoryPath + "Contacts\\UnknownContact" + Global.CurrentProgramSettings.IncrementorForUniqueFilenames + ".jpg";

                    ImageFormat format = ImageFormat.Jpeg;
                    // Image.FromFile keeps the source file open until the image is disposed. Both
                    // the thumbnail and the loaded image are therefore disposed right after the
                    // save.
                    System.Drawing.Image tempImage = System.Drawing.Image.FromFile(@"Data\Graphics\UnknownContact.png");

                    Bitmap newContactThumbnail = Contacts.ScaleImageToResolutionIndependentContactThumbnail(tempImage); //scale appropriately
                    newContactThumbnail.Save(@tempFileName, format);
                    newContactThumbnail.Dispose();
                    tempImage.Dispose();

                    // From here on image names an existing file, either the caller's own image or
                    // the generated thumbnail.
                    image = tempFileName;
                }

                string subjectTemplate = "";

                if (contactAddedBySomeoneElse)
                {
                    // A missing image was already replaced above, so this match holds only when
                    // the caller passed exactly this relative placeholder path and that file
                    // exists relative to the current directory.
                    if (image == @"Data\Graphics\UnknownContact.png")
                    {
                        message_plain = Emails.ReplaceFlagsWithProgramConstants("\nHi, this is a message to let you know that FLAG_USERNAME is on the Internet!\n\nFLAG_FIRSTNAME is using a visual address book to make it easy to read and write email. Each person in FLAG_FIRSTNAME's address book has a photo to identify them. It would be great if you had one too!\n\nTo add your photo (it's really easy) just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\nP.S. Your current address book photo is attached to this message.", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID) + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \nFind out how to share photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                    }
                    else
                    {
                        message_plain = Emails.ReplaceFlagsWithProgramConstants("\nHi, this is a message to let you know that FLAG_USERNAME is on the Internet!\n\nFLAG_FIRSTNAME is using the FenveRen Computer System that uses a Visual Address Book to make it easy for FLAG_FIRSTNAME to read and write email.\n\nTo make things easier for FLAG_FIRSTNAME, each person in the Address Book has an identifying photo. Attached to this message is your current photo. If you want to change it to something else, it's really easy, just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID) + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \nFind out how to share photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                    }

                    // The subject is filled with a null sender address. subjectTemplate keeps the
                    // raw template, which is what goes to ShouldWeSendMailResponseMessageToSender
                    // and, with the filled subject, to the server.
                    message_subject = Emails.ReplaceFlagsWithProgramConstants("You have been added to FLAG_USERNAME's address book", null, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                    subjectTemplate = "You have been added to FLAG_USERNAME's address book";
                }
                else
                {
                    message_plain = Emails.ReplaceFlagsWithProgramConstants("\nHi, this message is to let you know that FLAG_USERNAME is on the Internet and that you have been added to their address book!\n\nYou may now email FLAG_FIRSTNAME normally, just as you would anyone else. If you sent an email prior to this one it will automatically be delivered to FLAG_FIRSTNAME, so you don't have to write it again!\n\nTo make things easier for FLAG_FIRSTNAME, each person in the Address Book has an identifying photo. Attached to this message is your current photo. If you want to change it to something else, it's really easy, just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID) + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \nFind out how to share photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n", email, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);

                    message_subject = Emails.ReplaceFlagsWithProgramConstants("You have been added to FLAG_USERNAME's address book", null, curUserData.FirstName, curUserData.LastName, curUserData.FullName, curUserData.EmailAddress, curUserData.PublicPassword, curUserData.GetPrivatePassword(), curUserData.UserID);
                    subjectTemplate = "You have been added to FLAG_USERNAME's address book";
                }

                // The notification goes out only when the caller asks for it,
                // Global.TestForEmailsWeShouldAccept returns false and
                // ShouldWeSendMailResponseMessageToSender allows it for this emailUID and
                // template.
                if (bSendNotificationEmail)
                {
                    if (!Global.TestForEmailsWeShouldAccept(email))
                    {
                        if (Global.ShouldWeSendMailResponseMessageToSender(emailUID, email, subjectTemplate, curUserData))
                        {
                            POSTUpdateUser.SendNotificationMessageRequestToServer(emailUID, curUserData.EmailAddress, curUserData.FullName, email, message_subject, subjectTemplate, message_plain, image);
                        }
                        else
                        {
                            Global.Log("Contact - AddNewContact - Decided not to send another notification message to " + email + " regarding message with subject = " + subjectTemplate, false, ProgramSettings.LogLevels.INFO);
                        }
                    }
                }
            }
            else
            {
                // For an existing contact, an empty incoming name or the keep-name flag restores
                // the stored name, so a blank name never overwrites a known one.
                if (name == "" || keepName)
                {
                    name = oldName;
                }

                // bNameIsDifferent decides below whether a new-contact message is sent. It
                // compares the final name with the stored one, so a name kept by the keep-name
                // flag counts as unchanged.
                if (curContact!=null && curContact.Name == name)
                {
                    bNameIsDifferent = false;
                }
                else
                {
                    bNameIsDifferent = true;
                }

                // An existing contact keeps its rank, and the user's counter is not touched.
                curRank = curContact.RankOrder;
            }

            // For a new contact the mailing-list and keep-name flags are false and the date is
            // now. For an existing one they come from the stored contact.
            contactCreated = new Contact(name, email, image, dateAdded, currentMailingList, keepName, curRank, curUserData.UserDirectoryPath);
            // Save writes to the file derived from the email, overwriting any previous version of
            // this contact.
            contactCreated.Save();
            
            if (updateDatabase == true)
            {
                POSTUpdateUser.UploadLocalContact(curUserData.EmailAddress, contactCreated);
            }
            
            // The new-contact message is sent only when the caller asks for it and the contact is
            // new or its name changed.
            if (bSendEmailAboutThisContact == true)
            {
                if (bAddedNewContact == true || bNameIsDifferent == true)
                {
                    POSTUpdateUser.SendNewContactMessage(curUserData.EmailAddress, contactCreated.Email, contactCreated.Name);
                }
            }

            if (bAddedNewContact == true)
            {
                // The name argument is passed as received, not contactCreated.Name, so for a new
                // contact it may be empty even when the constructor derived a name from the email.
                ScanForJunkMailFromThisUser(name, email, curUserData, contactCreated);
            }

            // true means a new contact was created. false means an existing one was rewritten.
            return bAddedNewContact;
        }

        //*********************************************************************
        ///<summary>
        ///Method that adds a new contact
        ///</summary>
        ///<param name="name">name of contact</param>
        ///<param name="email">email of our contact</param>
        ///<param name="image">path to our contacts image</param>
        ///<param name="contactAddedDate">When this contact was added</param>
        ///<param name="mailingList">Are they a mailing list - show a warning if so</param>
        ///<param name="keepName">Don't change this name ever</param>
        ///<param name="rankOrder">The rank order of this contact</param>
        ///<param name="userDirectoryPath">the location of the current users data</param>
        //*********************************************************************
        public void AddOrUpdateLocalContact(string name, string email, string image, DateTime contactAddedDate, bool mailingList, bool keepName, uint rankOrder, string userDirectoryPath)
        {           
            // The values of this instance are not read or changed. A separate Contact is built
            // from the arguments and saved, overwriting any file with the same email-derived name.
            Contact contactCreated = new Contact(name, email, image, contactAddedDate,mailingList,keepName,rankOrder, userDirectoryPath);   
            contactCreated.Save();
        }

        ///<summary>
        ///Method that restores the junk mail of a newly added contact
        ///</summary>
        ///<param name="name">The sender's name</param>
        ///<param name="newEmail">email of our sender</param>
        ///<param name="curUserData">The user data of our client who recieved this whitelist request from one of our server scripts</param>
        ///<param name="restoreEmailFromThisContact">the contact who we will prepend to the junk emails we find as we scan through</param>
        //*********************************************************************
        private static void ScanForJunkMailFromThisUser(string name, string newEmail, UserData curUserData, Contact restoreEmailFromThisContact)
        {
            // Collects candidate emails first from the Junk folder and, for addresses with the
            // program's suffix, from the main Emails folder. Candidates are chosen by file-name
            // prefix, and the exact address check comes later.
            List<Email> listOfJunkEmail = new List<Email>();

            int restoredCount = 0;

            // Set once any email has been restored. It triggers RemovedJunkMessage at the end,
            // even if a later step failed.
            bool moveJunkToReal = false;

            try
            {
                Global.Log("Contact - ScanForJunkMailFromThisUser - Attempting to restore all old mail from " + name + " <" + newEmail + "> for " + curUserData.UserDirectoryPath, false);
                
                // The sender name is converted with FenveRen.Email.FormatAsEmailFilename and used
                // as the file-name prefix in the search patterns below.
                name = FenveRen.Email.FormatAsEmailFilename(name);

                string fullPath = curUserData.UserDirectoryPath + "Emails\\Junk\\";

                // GetFiles throws when the Junk folder is missing. The outer catch logs that, and
                // nothing is restored.
                string[] files = System.IO.Directory.GetFiles(@fullPath, name + "*.xml");

                foreach (string junkFile in files)
                {
                    // Any file that fails to deserialize aborts the whole scan through the outer
                    // catch, before anything has been moved.
                    listOfJunkEmail.Add(FenveRen.Email.Deserialize(junkFile));
                }
                //add in actual emails from users too - guess if they are from this user based on the filename

                if (Emails.URLContainsFenveRenEmailSuffix(newEmail))
                {
                    //get emails from main box as well
                    fullPath = curUserData.UserDirectoryPath + "Emails\\";
                    // For addresses with the FenveRen suffix the main folder is searched as well.
                    // Those files are already in place, so they are re-saved but never deleted,
                    // because only paths under the junk folder are queued for deletion.
                    string[] inboxFiles = System.IO.Directory.GetFiles(@fullPath, name + "*.xml");

                    foreach (string inboxFile in inboxFiles)
                    {
                        listOfJunkEmail.Add(FenveRen.Email.Deserialize(inboxFile));
                    }
                }

                // Deletions wait until every email has been processed, so a failure partway leaves
                // the remaining source files in place.
                List<string> listOfFilesToDeleteLater = new List<string>();
                
                try
                {
                    foreach (Email curEmail in listOfJunkEmail)
                    {
                        // Exact, case-sensitive address comparison. Emails that only share the
                        // name prefix are skipped.
                        if (curEmail.EmailAddress == newEmail)
                        {
                            DateTime emailDate = curEmail.Date;

                            TimeSpan totalTimePassed = DateTime.Now - emailDate;

                            // Only emails less than 90 days old are restored. For example, an
                            // email dated 100 days ago is skipped, while one dated in the future
                            // gives a negative span and passes.
                            if (totalTimePassed.TotalDays < 90.0)
                            {
                                string pathToMove = curUserData.UserDirectoryPath + "Emails\\";

                                string fileFrom = curEmail.FullPath;
                                string fileNameToCopy = curEmail.FileName;

                                FileInfo fi = new FileInfo(fileFrom);
                                // An email whose source file no longer exists is skipped without
                                // counting as restored.
                                if (fi.Exists)
                                {
                                    // The email's Path is set to the main Emails folder, and it
                                    // gets this contact's image path and is marked as a known
                                    // sender before Save is called.
                                    curEmail.Path = pathToMove;
                                    curEmail.ContactImagePath = restoreEmailFromThisContact.RelativeImagePath;
                                    curEmail.UnknownSender = false;

                                    foreach (String curFile in curEmail.AttachmentFileNames)
                                    {
                                        // Attachment names are resolved inside the Junk folder.
                                        // IsFileInsideFolder rejects any name that resolves
                                        // elsewhere, for example one containing "..\", and that
                                        // attachment is skipped.
                                        String junkFolder = curUserData.UserDirectoryPath + "Emails\\Junk\\";
                                        String fullPathOfAttachment = junkFolder + curFile;
                                        if (!IsFileInsideFolder(junkFolder, fullPathOfAttachment))
                                        {
                                            Global.Log("Contact - ScanForJunkMailFromThisUser - skipping attachment outside of the junk folder: " + curFile, true);
                                            continue;
                                        }
                                        FileInfo fiAttachment = new FileInfo(fullPathOfAttachment);
                                        if (fiAttachment.Exists)
                                        {
                                            // The lowercased name is used only for the extension
                                            // tests. getImageFormatFromFilename lowercases its own
                                            // argument.
                                            string lowerFileName = curFile.ToLower();

                                            if (FenveRen.Email.IsImageFileExtension(lowerFileName))
                                            {
                                                // The attachment is loaded, copied into the user's
                                                // photos and disposed to release the file. Its Junk
                                                // copy is then queued for deletion on the next
                                                // startup rather than deleted now.
                                                System.Drawing.Image img = System.Drawing.Image.FromFile(fullPathOfAttachment);
                                                ImageFormat format = Contact.getImageFormatFromFilename(curFile);
                                                FenveRen.Email.SaveFileIntoPhotos(curFile, img, format, curUserData.UserDirectoryPath);
                                                img.Dispose();
                                                
                                                //get rid of the temp files
                                                Global.CurrentProgramSettings.FilesToDeleteOnStartupQueue.Add(fullPathOfAttachment);
                                            }
                                            else if (FenveRen.Email.IsSoundFileExtension(lowerFileName))
                                            {
                                                // Sound attachments are handed to
                                                // SaveFileIntoSounds, and their Junk copies are not
                                                // queued for deletion here.
                                                FenveRen.Email.SaveFileIntoSounds(fullPathOfAttachment, lowerFileName,curUserData.UserDirectoryPath);
                                            }
                                        }
                                    }

                                    moveJunkToReal = true;

                                    // Save runs after the attachments are handled. If any
                                    // attachment step throws, this email is neither saved nor
                                    // counted, and the remaining emails are not processed.
                                    curEmail.Save();

                                    restoredCount++;


                                    // The contact may be renamed here to the email's Sender unless
                                    // its keep-name flag is set. A rename saves and uploads the
                                    // contact again.
                                    UpdateContactDetails(curEmail.Sender, curEmail.EmailAddress, curUserData.UserDirectoryPath,curUserData.EmailAddress);

                                    // Only source files under the Junk folder are queued. The
                                    // match is a case-sensitive substring test on the full path.
                                    if (fi.FullName.Contains(curUserData.UserDirectoryPath + "Emails\\Junk\\"))
                                    {
                                        listOfFilesToDeleteLater.Add(fi.FullName);
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception ef)
                {
                    // A failure stops processing of the remaining emails, but the deletions
                    // already queued still run below.
                    Global.Log("Contact - ProcessNewEmailContact - Error while attempting to copy Junk Mail over to real mail, error = " + ef.Message, true);
                }

                // Each deletion is tried separately. A failure is logged and the next file is
                // still attempted.
                foreach (string fileToDelete in listOfFilesToDeleteLater)
                {
                    if (File.Exists(fileToDelete))
                    {
                        try
                        {
                            File.Delete(fileToDelete);
                        }
                        catch (Exception)
                        {
                            Global.Log("Contact - ProcessNewEmailContact error while trying to Delete the file + " + fileToDelete, true);
                        }
                    }
                }

                //refresh inboxes if theres new emails

                if (restoredCount > 0)
                {
                    // Setting the static NewEmailsFound flag tells ThreadCheckEmail that mail has
                    // appeared. It is set only when at least one email was restored.
                    ThreadCheckEmail.NewEmailsFound = true;
                }
            }
            catch (Exception e)
            {
                // Catches failures before the processing loop, such as a missing folder or an
                // unreadable email file. Nothing is rethrown.
                Global.Log("Contact - ProcessNewEmailContact - General Error while attempting to copy Junk Mail over to real mail, error = " + e.Message, true);
            }

            if (moveJunkToReal)
            {
                curUserData.RemovedJunkMessage(curUserData.EmailAddress, newEmail);
            }
        }
        #endregion

        /// <summary>
        /// Returns true only when the file resolves to a location inside the folder. GetFullPath
        /// resolves ".." segments, and the trailing separator stops a sibling such as "Junk2" from
        /// passing as inside "Junk". For example, "...\Junk\..\x.jpg" resolves to "...\x.jpg" and
        /// fails. The comparison ignores case, and any path error returns false.
        /// </summary>
        private static bool IsFileInsideFolder(string folder, string file)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(folder);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    root += System.IO.Path.DirectorySeparatorChar;
                }
                string full = System.IO.Path.GetFullPath(file);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches by substring, not by ending, in the order .jpg, .bmp, .gif, .jpeg, .png. For
        /// example, "a.bmp.gif" gives Bmp, and ".jpeg" does not contain ".jpg", so it reaches its
        /// own branch. Returns null when none match.
        /// </summary>
        public static ImageFormat getImageFormatFromFilename(string file)
        {
            ImageFormat format = null;
            file = file.ToLower();
            if (file.Contains(".jpg"))
            {
                format = ImageFormat.Jpeg;
            }
            else if (file.Contains(".bmp"))
            {
                format = ImageFormat.Bmp;
            }
            else if (file.Contains(".gif"))
            {
                format = ImageFormat.Gif;
            }
            else if (file.Contains(".jpeg"))
            {
                format = ImageFormat.Jpeg;
            }
            else if (file.Contains(".png"))
            {
                format = ImageFormat.Png;
            }
            return format;
        }


        //*********************************************************************
        /// <summary>
        /// Helper method to save the current contact to XML.
        /// </summary>
        //*********************************************************************
        public void Save()
        {           
            // Plain concatenation, so m_path must end with a separator. With a null m_path the
            // result is just FileName, resolved against the current directory.
            string path = m_path + FileName;

            try
            {
                System.IO.File.Exists(this.RelativeFilePath);
            }
            catch (Exception)
            {
                Global.Log("Contact - Save - Error while trying to erase the existing Contact "+this.RelativeFilePath, false);

            }

            XmlSerializer s = new XmlSerializer(typeof(Contact));

            // Waits only when the file already exists, so that the truncating open below does not
            // fail on a file another handle still has open.
            if (File.Exists(path))
            {
                //wait for the file to be free writer
                Global.WaitUntilFileUnlocked(path);
            }

            try
            {
                // FileMode.Create truncates an existing file or creates a new one. Any failure
                // here is logged and swallowed, so callers cannot tell that the save did not
                // happen.
                System.IO.FileStream streamW = File.Open(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);

                s.Serialize(streamW, this);

                streamW.Close();

                Global.Log("Contact - Save - serialized the contact " + this.FileName, false, ProgramSettings.LogLevels.INFO);
            }
            catch (Exception e)
            {
                Global.Log("Contact - Save - Error while trying to serialize " + path +". Error = "+ e.Message,true);
            }
        }


        //*********************************************************************
        /// <summary>
        /// Method to compare 2 contact objects.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        //*********************************************************************
        public override bool Equals(object obj)
        {
            // Equality rests on FileName alone, which comes from the email. Two contacts with the
            // same email but different names are equal, and two with null FileName are equal too.
            // A non-Contact or null argument gives false.
            Contact other = obj as Contact;

            if (other != null)
            {
                if (other.FileName == this.FileName)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        //*********************************************************************
        /// <summary>
        /// Gets when this contact was added, converted from the xml serializer
        /// </summary>
        //*********************************************************************
        public DateTime DateAdded
        {
            get { return m_dateAdded; }
            set { m_dateAdded = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the file's name.
        /// </summary>
        //*********************************************************************
        public string FileName
        {
            get { return m_file; }
            set { m_file = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the contact's name.
        /// </summary>
        //*********************************************************************
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the contact's email address.
        /// </summary>
        //*********************************************************************
        public string Email
        {
            get { return m_email; }
            set { m_email = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the contact's image path.
        /// </summary>
        //*********************************************************************
        public string RelativeImagePath
        {
            // Returns the stored image path unchanged, whether relative or absolute. Being
            // get-only, it is not written by XmlSerializer.
            get { return m_image; }
        }


        //*********************************************************************
        /// <summary>
        /// Gets the path of the contact's XML file relative to the program path.
        /// </summary>
        //*********************************************************************
        public string RelativeFilePath
        {
            get
            {
                // When the program path appears in m_path, that many leading characters are
                // removed. For example, a program path of "C:\App\" with m_path
                // "C:\App\U\Contacts\" gives "U\Contacts\" plus FileName. A null m_path throws
                // here.
                if (m_path.Contains(Global.CurrentProgramPath))
                {
                    string relativePath = m_path.Remove(0, Global.CurrentProgramPath.Length);
                    return System.IO.Path.Combine(relativePath, this.FileName);
                }
                return System.IO.Path.Combine(m_path, this.FileName);
            }
        }

        //*********************************************************************
        /// <summary>
        /// Checks whether this is a contact photo or that we made one up
        /// </summary>
        //*********************************************************************
        public string ImagePath
        {
            get {
                // Returns the full path of the stored image if it exists, otherwise the full path
                // of the placeholder resolved against the current directory, otherwise null. A
                // null m_image makes the FileInfo constructor throw.
                FileInfo fi = new FileInfo(m_image);
                if (fi.Exists)
                {
                    return fi.FullName;
                }
                else
                {
                    fi = new FileInfo(@"Data\Graphics\UnknownContact.png");
                    if (fi.Exists)
                    {
                        return fi.FullName;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        //*********************************************************************
        /// <summary>
        /// Checks whether this is a contact photo or that we made one up
        /// </summary>
        //*********************************************************************
        public string ImageFileName
        {
            get
            {
                // Returns only the file name of the stored image, or "" when that file does not
                // exist. There is no placeholder fallback.
                FileInfo fi = new FileInfo(m_image);
                if (fi.Exists)
                {
                    return fi.Name;
                }
                else
                {
                    return "";
                }
            }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the directory path to the file.
        /// </summary>
        //*********************************************************************
        public string Path
        {
            // Written to the XML by the serializer, but the file constructor replaces it with a
            // path built from its userDirectoryPath argument.
            get { return m_path; }
            set { m_path = value; }
        }
        //*********************************************************************
        /// <summary>
        /// Gets the direct path to the local contact image file.
        /// </summary>
        //*********************************************************************
        public string Image
        {
            // Shares its field with RelativeImagePath. Its setter is what makes the image path
            // part of the XML.
            get { return m_image; }
            set { m_image = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets whether to warn that this contact might be a mailing list.
        /// </summary>
        //*********************************************************************
        public bool WarnThisContactIsAMailingList
        {
            get { return m_warnThisContactIsAMailingList; }
            set { m_warnThisContactIsAMailingList = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets whether the contact's name is kept as given on creation.
        /// </summary>
        //*********************************************************************
        public bool KeepNameGivenOnCreation
        {
            get { return m_keepNameGivenOnCreation; }
            set { m_keepNameGivenOnCreation = value; }
        }

        //*********************************************************************
        /// <summary>
        /// Gets the rank order used to sort the contacts.
        /// </summary>
        //*********************************************************************
        public uint RankOrder
        {
            // AddNewContact sets this from the user's ContactsAddedCounter when a contact is
            // created, and every later rebuild carries it over unchanged.
            get { return m_rankOrder; }
            set { m_rankOrder = value; }
        }

    }
}
