using System;
using System.IO;
using System.Xml.Serialization;


namespace FenveRen
{
    /// <summary>
    /// This class/file holds the user's account details (user_settings.xml in the user's folder).
    /// It is synchronized with the server.
    /// </summary>
    [Serializable]
    public class UserSettings
    {
        private string m_emailAddress;          // the user's unique email address
        private string m_userDirectoryPath;     // "Users\Last,First\", relative to the program folder
        private string m_version;
        private bool m_dirty;                   // if true, this class has changes not yet synchronized

        private string m_userID;
        private string m_firstName;
        private string m_lastName;
        private string m_publicPassword;        // the shared password
        private string m_privatePassword;       // kept encrypted, see UserData.GetPrivatePassword
        private string m_loginPassword;
        private string m_passwordType;
        private string m_cityOfResidence;
        private string m_sendCCEmailAddress;    // every sent mail is copied here so the sent mail can be downloaded again
        private uint m_contactsAddedCounter;
        private bool m_useWhiteListSystemForEmail;
        private int m_numberOfDangerousKeysHitSinceLastReset;

        private DateTime m_lastSyncDateTime;    // time of last successful synchronization.

        public UserSettings()
        {
        }

        /// <summary>
        /// Sets up a brand new user. The private password comes in plain and is stored encrypted.
        /// The folder is "Users\Last,First\", the same name Install gives DefaultUser.
        /// </summary>
        public void Initialize(string userID, string firstName, string lastName, string emailAddress,
            string sharedPassword, string privatePassword, string loginPassword,
            uint contactsAddedCount, string passwordType, bool useWhiteListSystemForEmail)
        {
            UserID = userID;
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            PublicPassword = sharedPassword;
            PrivatePassword = Tools.Encrypt(privatePassword);
            LoginPassword = loginPassword;
            ContactsAddedCounter = contactsAddedCount;
            PasswordType = passwordType;
            UseWhiteListSystemForEmail = useWhiteListSystemForEmail;
            UserDirectoryPath = ProgramSettings.UserDirectoryFromUserName(lastName + "," + firstName);

            // "jane@mail.example" gets "jane_sent@mail.example".
            SendCCEmailAddress = null;
            int at = emailAddress.IndexOf('@');
            if (at > 0)
            {
                SendCCEmailAddress = emailAddress.Substring(0, at) + ProgramSettings.USER_SENT_MAIL_CC_SUFIX + emailAddress.Substring(at);
            }

            NumberOfDangerousKeysHitSinceLastReset = 0;
            Dirty = false;
        }

        /// <summary>
        /// Checks a loaded file. Without the email address or the folder the user cannot be used,
        /// so the loaders then give null.
        /// </summary>
        public bool ConfirmInitialize()
        {
            if (EmailAddress == null || EmailAddress == "")
            {
                return false;
            }
            if (UserDirectoryPath == null || UserDirectoryPath == "")
            {
                return false;
            }
            return true;
        }

        public void Save()
        {
            //--Make a copy of the filename using the temporary extension, save it in it, and copy over the original.
            string userDirectory = UserDirectoryPath;
            string filePath = userDirectory + ProgramSettings.USER_SETTINGS_FILENAME;

            bool resave = false;
            int attempt = 0;
            string tmpFilename = filePath + "1";

            try
            {
                if (File.Exists(tmpFilename))
                    File.Delete(tmpFilename);
            }
            catch (Exception ex)
            {
                Global.Log("UserSettings - Save - Error while trying to save settings file. Error = " + ex.Message, true);
            }

            // Retries once a second until a pass raises no exception, up to ten attempts in all.
            do
            {
                FileStream fs = null;
                TextWriter tw = null;

                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
                    if (!Directory.Exists(userDirectory))
                        Directory.CreateDirectory(userDirectory);

                    fs = new FileStream(tmpFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
                    tw = new StreamWriter(fs);
                    serializer.Serialize(tw, this);
                    tw.Close();
                    fs.Close();
                    tw = null;
                    fs = null;

                    File.Copy(tmpFilename, filePath, true);
                    resave = false;
                }
                catch (Exception ex)
                {
                    Global.Log("UserSettings - Save - error while trying to save the UserSettings file. Error = " + ex.Message, true);
                    System.Threading.Thread.Sleep(1000);
                    resave = true;
                    attempt++;
                }
                finally
                {
                    if (tw != null)
                        tw.Close();

                    if (fs != null)
                        fs.Close();
                }
            }
            while (resave && attempt < 10);

            try
            {
                if (File.Exists(tmpFilename))
                    File.Delete(tmpFilename);
            }
            catch (Exception ex)
            {
                Global.Log("UserSettings - Save - Error while trying to save settings file. Error = " + ex.Message, true);
            }
        }

        //***************************************************
        // Properties
        //***************************************************

        public string UserDirectoryPath
        {
            get { return m_userDirectoryPath; }
            set { m_userDirectoryPath = value; }
        }

        public string EmailAddress
        {
            get { return m_emailAddress; }
            set { m_emailAddress = value; }
        }

        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        public bool Dirty
        {
            get { return m_dirty; }
            set { m_dirty = value; }
        }

        public DateTime LastSyncDateTime
        {
            get { return m_lastSyncDateTime; }
            set { m_lastSyncDateTime = value; }
        }

        public string UserID
        {
            get { return m_userID; }
            set { m_userID = value; }
        }

        public string FirstName
        {
            get { return m_firstName; }
            set { m_firstName = value; }
        }

        public string LastName
        {
            get { return m_lastName; }
            set { m_lastName = value; }
        }

        /// <summary>
        /// "First Last"; built from the two names, so it is not written to the file.
        /// </summary>
        public string FullName
        {
            get { return FirstName + " " + LastName; }
        }

        public string PublicPassword
        {
            get { return m_publicPassword; }
            set { m_publicPassword = value; }
        }

        /// <summary>
        /// The encrypted form; UserData.GetPrivatePassword and SetPrivatePassword convert it.
        /// </summary>
        public string PrivatePassword
        {
            get { return m_privatePassword; }
            set { m_privatePassword = value; }
        }

        public string LoginPassword
        {
            get { return m_loginPassword; }
            set { m_loginPassword = value; }
        }

        public string PasswordType
        {
            get { return m_passwordType; }
            set { m_passwordType = value; }
        }

        public string CityOfResidence
        {
            get { return m_cityOfResidence; }
            set { m_cityOfResidence = value; }
        }

        public string SendCCEmailAddress
        {
            get { return m_sendCCEmailAddress; }
            set { m_sendCCEmailAddress = value; }
        }

        public uint ContactsAddedCounter
        {
            get { return m_contactsAddedCounter; }
            set { m_contactsAddedCounter = value; }
        }

        public bool UseWhiteListSystemForEmail
        {
            get { return m_useWhiteListSystemForEmail; }
            set { m_useWhiteListSystemForEmail = value; }
        }

        public int NumberOfDangerousKeysHitSinceLastReset
        {
            get { return m_numberOfDangerousKeysHitSinceLastReset; }
            set { m_numberOfDangerousKeysHitSinceLastReset = value; }
        }
    }
}
