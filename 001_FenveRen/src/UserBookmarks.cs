using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Schema;


namespace FenveRen
{
    /// <summary>
    /// This class/file is used to hold all user specific bookmark data
    /// </summary>
    [System.Serializable]
    public class UserBookmarks
    {
        string m_emailAddress;          // the user's unique email address as used in "pops3://<m_emailAddress>/INBOX"
        string m_userDirectoryPath;     // the path to the user's directory that holds user_bookmarks.xml
        string m_version;
        bool m_dirty;                   // if true, this class has unsaved changes and should be saved after a suitable delay

        List<WebLink> m_bookmarkList;   // list of web pages the user has specifically selected to save as favorites.
                                        // root parent folder always has ID of -1, so sub items can't use ID of -1
        List<WebLink> m_last10List;     // last 10 visited web pages from the browser via the Go button/enter URL actions
        List<WebLink> m_fromEmailList;  // list of web pages in order of consolidated most recently received in an email from a given friendly sender, e.g. Microsoft


        string m_browserFontSizeString;

        DateTime m_lastSyncDateTime;    // time of last successful synchronization.


        //***************************************************
        // Properties
        //***************************************************

        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        //***************************************************
        // Constructors
        //***************************************************

        public UserBookmarks()
        {
        }

        /// <summary>
        /// This should be called by the main app to initialize any object due to
        /// how XmlSerializer works. It's not guaranteed any code here will run
        /// when important are sure to init here.
        /// </summary>
        public void Initialize()
        {
            // Replaces any existing lists, so calling this after a load discards the loaded
            // bookmarks.
            BookmarkList = new List<WebLink>();
            Last10List = new List<WebLink>();
            FromEmailList = new List<WebLink>();

            Dirty = false;
        }

        /// <summary>
        /// Matching is by URL only. An existing entry keeps its own object and other fields, takes
        /// the new title and moves to index 0. A new entry is appended at the end, not the top.
        /// </summary>
        public void SaveBookmark(WebLink wl)
        {
            // An empty title is rejected. A null title is not equal to "" and passes this check.
            if (wl.Title == "")
            {
                Global.Log("UserSettings - SaveBookmark - no title specified! Ignoring.", true);
                return;
            }

            // if already in list, move it to the top
            foreach (WebLink w in BookmarkList)
            {
                if (w.URL == wl.URL)
                {
                    // Removing during foreach works only because the method returns straight
                    // after. Letting the loop carry on would throw InvalidOperationException.
                    BookmarkList.Remove(w);

                    // use the title (may have changed)
                    w.Title = wl.Title;

                    BookmarkList.Insert(0, w);
                    return;
                }
            }

            // wasn't in the list so just add it
            BookmarkList.Add(wl);
        }

        /// <summary>
        /// Any exception, not only a lock, repeats the whole attempt after one second, up to ten
        /// attempts in all. After the last failure the previously saved file stays as it was.
        /// </summary>
        public void Save()
        {
            string userDir = UserDirectoryPath;
            string userBookmarkFileName = userDir + "user_bookmarks.xml";

            bool fileIsLocked = false;
            int attempt = 0;

            do
            {
                try
                {
                    // write to a separate temp file then copy over existing file.
                    // The copy attempts to lock the file, fails since other thread has already locked the file.
                    // If the file gets copied over without locking it first, then the file in memory is still
                    // referring to the original lock file even after a new xml file is created.
                    string tempFileName = userBookmarkFileName + "1";
                    XmlSerializer userBookmarkSerializer = new XmlSerializer(typeof(UserBookmarks));

                    // need to create the directory path if it doesn't already exist,
                    // e.g. 1st time this user has run this app on this machine.
                    if (!Directory.Exists(userDir))
                    {
                        Directory.CreateDirectory(userDir);
                    }

                    // FileMode.Create truncates a temp file left by an earlier failed attempt.
                    // FileShare.Read still lets others open it for reading while it is written.
                    using (FileStream fileWrite = new FileStream(tempFileName,
                                         System.IO.FileMode.Create,
                                         System.IO.FileAccess.Write,
                                         System.IO.FileShare.Read))
                    // write the file
                    using (TextWriter writer = new StreamWriter(fileWrite))
                    {
                        // XmlSerializer writes every public read/write property, so UserDirectoryPath,
                        // EmailAddress and Dirty go into the file along with the lists.
                        userBookmarkSerializer.Serialize(writer, this);
                    }

                    // The real file is overwritten only after the temp file is fully written and
                    // closed. A failure during serialization leaves the previously saved file
                    // untouched.
                    System.IO.File.Copy(tempFileName, userBookmarkFileName, true);
                    System.IO.File.Delete(tempFileName);
                    fileIsLocked = false;
                }
                catch (System.Exception e)
                {
                    Global.Log("UserBookmarks - Save - error while trying to save the UserBookmarks file. Error = "
                        + e.Message, true);

                    // relax (sleep) about how often we try to save this file, unless whatever's locking the file is a 
                    // persisently annoying transient file?
                    Thread.Sleep(1000);

                    fileIsLocked = true;
                    attempt++;
                }
            } while (fileIsLocked && attempt < 10);
        }

        /// <summary>
        /// Its use it to ensure some initializations don't happen in case we restored an
        /// instance from the stored xml file.
        /// </summary>
        public void ConfirmInitialize()
        {
            // Only these two lists get a default. FromEmailList keeps whatever the file gave it,
            // including null.
            if (BookmarkList == null)
            {
                BookmarkList = new List<WebLink>();
            }
            if (Last10List == null)
            {
                Last10List = new List<WebLink>();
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

        public List<WebLink> BookmarkList
        {
            get { return m_bookmarkList; }
            set { m_bookmarkList = value; }
        }

        public List<WebLink> Last10List
        {
            get { return m_last10List; }
            set { m_last10List = value; }
        }

        public List<WebLink> FromEmailList
        {
            get { return m_fromEmailList; }
            set { m_fromEmailList = value; }
        }

        public string EmailAddress
        {
            get { return m_emailAddress; }
            set { m_emailAddress = value; }
        }
        
        public string BrowserFontSizeString
        {
            get { return m_browserFontSizeString; }
            set { m_browserFontSizeString = value; }
        }

        public DateTime LastSyncDateTime
        {
            get { return m_lastSyncDateTime; }
            set { m_lastSyncDateTime = value; }
        }

        public bool Dirty
        {
            get { return m_dirty; }
            set { m_dirty = value; }
        }
    }
}
