/*
 * Keeps one user's per-mail and per-photo flags in string-keyed dictionaries, along with the
 * address, the directory path, a version string and the last sync time, and writes them all as XML
 * with XmlSerializer. The Set methods write straight into their dictionary, so ConfirmInitialize
 * or Initialize has to run first; a new object, or a file that lacks an element, leaves that
 * dictionary null. Save serializes to a side file and then copies it over the real state file,
 * retrying on failure. Dirty is a public property, so it is written into the file and read back
 * with everything else.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace FenveRen
{
    /// <summary>
    /// This class/file holds the state of the user's mail and photos (user_state_info.xml in the
    /// user's folder). It is synchronized with the server, and a copy can come back in an
    /// "Update User State Info" mail that Global.MergeUserStateInfoFile reads.
    /// </summary>
    [Serializable]
    public class UserStateInfo
    {
        /// <summary>
        /// Every public read/write property below is serialized by XmlSerializer, so renaming one
        /// changes the element name in saved files.
        /// </summary>
        private string m_emailAddress;
        private string m_userDirectoryPath;     // kept with its backslashes doubled, see UserDirectoryPath
        private string m_version;
        private bool m_dirty;

        /// <summary>
        /// Each dictionary maps a mail UID to a flag; m_emailReplyDate maps a UID to a time
        /// instead. The Set methods write through the indexer, so a UID seen before has its value
        /// replaced rather than added twice.
        /// </summary>
        private SerializableDictionary<string, bool> m_downloadedEmailIdList;
        private SerializableDictionary<string, bool> m_downloadedEmailUnreadList;   // holds the UIDs still unread
        private SerializableDictionary<string, bool> m_problemEmailIdList;
        private SerializableDictionary<string, bool> m_emailHasBeenDeleted;
        private SerializableDictionary<string, bool> m_emailHasBeenRepliedTo;
        private SerializableDictionary<string, bool> m_photosHaveBeenDeleted;       // keyed by photo file name
        private SerializableDictionary<string, bool> m_downloadTheseEmailsLast;
        private SerializableDictionary<string, DateTime> m_emailReplyDate;

        private DateTime m_lastSyncDateTime;    // time of last successful synchronization.

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. It leaves every dictionary
        /// null, so Initialize or ConfirmInitialize must follow before any Set method is called.
        /// </summary>
        public UserStateInfo()
        {
        }

        /// <summary>
        /// Creates the lists that are missing and clears Dirty. Lists already loaded are kept.
        /// </summary>
        public void Initialize()
        {
            ConfirmInitialize();
            // Cleared last, so the object starts out unchanged even when empty lists were just
            // created.
            Dirty = false;
        }

        /// <summary>
        /// Runs the same null checks without touching Dirty. It can therefore be called on a loaded
        /// object to make sure each dictionary exists while keeping a pending change flag.
        /// </summary>
        public void ConfirmInitialize()
        {
            if (DownloadedEmailIdList == null)
                DownloadedEmailIdList = new SerializableDictionary<string, bool>();

            if (DownloadedEmailUnreadList == null)
                DownloadedEmailUnreadList = new SerializableDictionary<string, bool>();

            if (ProblemEmailIdList == null)
                ProblemEmailIdList = new SerializableDictionary<string, bool>();

            if (EmailHasBeenDeleted == null)
                EmailHasBeenDeleted = new SerializableDictionary<string, bool>();

            if (EmailHasBeenRepliedTo == null)
                EmailHasBeenRepliedTo = new SerializableDictionary<string, bool>();

            if (PhotosHaveBeenDeleted == null)
                PhotosHaveBeenDeleted = new SerializableDictionary<string, bool>();

            if (DownloadTheseEmailsLast == null)
                DownloadTheseEmailsLast = new SerializableDictionary<string, bool>();

            if (EmailReplyDate == null)
                EmailReplyDate = new SerializableDictionary<string, DateTime>();
        }

        //---------------------------------------------------------------------------
        public void SetDownloadedEmailIdList(string emailUID, bool value)
        {
            // None of the Set methods sets Dirty. Each throws a NullReferenceException if its
            // dictionary was never created.
            DownloadedEmailIdList[emailUID] = value;
        }

        public void SetDownloadedEmailUnreadList(string emailUID, bool value)
        {
            DownloadedEmailUnreadList[emailUID] = value;
        }

        public void SetProblemEmailIdList(string emailUID, bool value)
        {
            ProblemEmailIdList[emailUID] = value;
        }

        public void SetEmailHasBeenDeleted(string emailUID, bool value)
        {
            EmailHasBeenDeleted[emailUID] = value;
        }

        public void SetEmailHasBeenRepliedTo(string emailUID, bool value)
        {
            EmailHasBeenRepliedTo[emailUID] = value;
        }

        public void SetEmailReplyDate(string emailUID, DateTime value)
        {
            // Kept apart from EmailHasBeenRepliedTo; setting one does not set the other.
            EmailReplyDate[emailUID] = value;
        }

        public void SetPhotosHaveBeenDeleted(string photoFile, bool value)
        {
            PhotosHaveBeenDeleted[photoFile] = value;
        }

        public void SetDownloadTheseEmailsLast(string emailUID, bool value)
        {
            DownloadTheseEmailsLast[emailUID] = value;
        }

        /// <summary>
        /// True when the UID was in the list and has been taken out.
        /// </summary>
        public bool RemoveDownloadTheseEmailsLast(string emailUID)
        {
            // Unlike the Set methods, this takes the key out instead of storing false, so a later
            // lookup finds no entry at all.
            return DownloadTheseEmailsLast.Remove(emailUID);
        }

        //---------------------------------------------------------------------------
        public void Save()
        {
            //--Make a copy of the filename using the temporary extension, save it in it, and copy over the original.
            string userDirectory = Tools.RestoreFilePathForSerializingToXML(UserDirectoryPath);
            // The stored path has doubled backslashes, so it is restored to a plain path first.
            // The file name is appended with no separator, so the plain path has to end in one.
            string filePath = userDirectory + ProgramSettings.USER_STATE_INFO_FILENAME;

            bool resave = false;
            int attempt = 0;
            // For a state file named user_state_info.xml the side file is user_state_info.xml1.
            string tmpFilename = filePath + "1";

            try
            {
                // A side file left behind by an earlier interrupted save is removed first. If that
                // fails, it is only logged; FileMode.Create truncates the file anyway.
                if (File.Exists(tmpFilename))
                    File.Delete(tmpFilename);
            }
            catch (Exception ex)
            {
                Global.Log("UserStateInfo - Save - Error while trying to save state info file. Error = " + ex.Message, true);
            }

            // Retries once a second until a pass raises no exception, up to ten attempts in all.
            do
            {
                FileStream fs = null;
                TextWriter tw = null;

                try
                {
                    // Creating the serializer inside the try means a failure there is retried like
                    // a write failure.
                    XmlSerializer serializer = new XmlSerializer(typeof(UserStateInfo));
                    // Lets the first save for a new user succeed before the folder exists.
                    if (!Directory.Exists(userDirectory))
                        Directory.CreateDirectory(userDirectory);

                    fs = new FileStream(tmpFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
                    tw = new StreamWriter(fs);
                    serializer.Serialize(tw, this);
                    // Both are closed before the copy so that the data is flushed and the file
                    // unlocked. They are nulled so the finally block does not close them a second
                    // time.
                    tw.Close();
                    fs.Close();
                    tw = null;
                    fs = null;

                    // The real file is only ever overwritten by a complete side file, so an
                    // exception while serializing leaves the previous state file as it was.
                    File.Copy(tmpFilename, filePath, true);
                    resave = false;
                }
                catch (Exception ex)
                {
                    Global.Log("UserStateInfo - Save - error while trying to save the UserStateInfo file. Error = " + ex.Message, true);
                    // When all ten attempts fail, the loop ends and Save returns without throwing;
                    // the failures appear only in the log.
                    System.Threading.Thread.Sleep(1000);
                    resave = true;
                    attempt++;
                }
                finally
                {
                    // Closes the writer and stream only when an exception cut the pass short
                    // before they were closed above.
                    if (tw != null)
                        tw.Close();

                    if (fs != null)
                        fs.Close();
                }
            }
            while (resave && attempt < 10);

            try
            {
                // The side file is removed after the loop whether the save succeeded or not.
                if (File.Exists(tmpFilename))
                    File.Delete(tmpFilename);
            }
            catch (Exception ex)
            {
                Global.Log("UserStateInfo - Save - Error while trying to save state info file. Error = " + ex.Message, true);
            }
        }

        //***************************************************
        // Properties
        //***************************************************

        /// <summary>
        /// Held and written with every backslash doubled ("Users\\Last,First\\"), because
        /// Global.LoadUserStateInfoStream unescapes the file text before reading it and a single
        /// backslash would not survive that. Any value set is brought to that form, whether it
        /// comes in plain or already doubled; Save restores the plain path.
        /// </summary>
        public string UserDirectoryPath
        {
            get { return m_userDirectoryPath; }
            // Restore-then-escape makes repeated assignment stable: XmlSerializer passes the
            // doubled text it reads back through this setter, and it stays doubled rather than
            // being doubled again.
            set { m_userDirectoryPath = Tools.EscapeFilePathForSerializingToXML(Tools.RestoreFilePathForSerializingToXML(value)); }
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

        /// <summary>
        /// Holds DateTime.MinValue until a value is set or loaded.
        /// </summary>
        public DateTime LastSyncDateTime
        {
            get { return m_lastSyncDateTime; }
            set { m_lastSyncDateTime = value; }
        }

        /// <summary>
        /// The getters hand out the live dictionaries, so changes made through them go straight
        /// into the state that Save writes. The setters let ConfirmInitialize and XmlSerializer
        /// replace a whole dictionary.
        /// </summary>
        public SerializableDictionary<string, bool> DownloadedEmailIdList
        {
            get { return m_downloadedEmailIdList; }
            set { m_downloadedEmailIdList = value; }
        }

        public SerializableDictionary<string, bool> DownloadedEmailUnreadList
        {
            get { return m_downloadedEmailUnreadList; }
            set { m_downloadedEmailUnreadList = value; }
        }

        public SerializableDictionary<string, bool> ProblemEmailIdList
        {
            get { return m_problemEmailIdList; }
            set { m_problemEmailIdList = value; }
        }

        public SerializableDictionary<string, bool> EmailHasBeenDeleted
        {
            get { return m_emailHasBeenDeleted; }
            set { m_emailHasBeenDeleted = value; }
        }

        public SerializableDictionary<string, bool> EmailHasBeenRepliedTo
        {
            get { return m_emailHasBeenRepliedTo; }
            set { m_emailHasBeenRepliedTo = value; }
        }

        public SerializableDictionary<string, bool> PhotosHaveBeenDeleted
        {
            get { return m_photosHaveBeenDeleted; }
            set { m_photosHaveBeenDeleted = value; }
        }

        public SerializableDictionary<string, bool> DownloadTheseEmailsLast
        {
            get { return m_downloadTheseEmailsLast; }
            set { m_downloadTheseEmailsLast = value; }
        }

        public SerializableDictionary<string, DateTime> EmailReplyDate
        {
            get { return m_emailReplyDate; }
            set { m_emailReplyDate = value; }
        }
    }
}
