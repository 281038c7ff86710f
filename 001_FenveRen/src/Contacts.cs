/*
 * Keeps a UI-bound collection of contacts in step with the XML files in the current user's
 * Contacts folder. The constructor loads every file once, then turns on a file watcher whose
 * change and delete handlers run on watcher threads. Those handlers update the collection and a
 * static file-name lookup under Global.AccessingContactListLock, then queue list refreshes on the
 * contacts form's dispatcher. getContact reads that lookup for the current user and otherwise
 * falls back to loading the file from disk. Static helpers scale a photo into a white thumbnail a
 * third of the screen's size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Threading;
using System.Windows;
using System.Drawing;

namespace FenveRen
{
    public class Contacts : ObservableCollectionOneThreadSafe<Contact>
    {
        /// <summary>
        /// Only Deleted and Changed are hooked, and it only watches files matching *.xml.
        /// </summary>
        private FileSystemWatcher m_contactWatcher;
        private string m_savedContactsPath;
        /// <summary>
        /// Static, so every instance shares it and getContact can use it without an instance; keyed
        /// by the contact's file name.
        /// </summary>
        private static Dictionary<string, Contact> m_contactLookupList;

        public Contacts(Dispatcher dispatcherOfUIThread) : base(dispatcherOfUIThread)
        {
            // Plain concatenation, so CurrentUserPath must already end with a backslash.
            m_savedContactsPath = Global.CurrentUserPath + @"Contacts\";
            m_contactWatcher = new FileSystemWatcher(m_savedContactsPath, "*.xml");
            m_contactWatcher.Deleted += new FileSystemEventHandler(OnContactDeleted);
            m_contactWatcher.Changed += new FileSystemEventHandler(OnContactChanged);
            // Runs before EnableRaisingEvents is set, so the initial scan cannot race with watcher
            // callbacks. The lookup is filled only by change events, not by this scan.
            ReloadList();
            // Each construction replaces the shared lookup with an empty one, dropping any entries
            // from an earlier instance.
            m_contactLookupList = new Dictionary<string, Contact>();
            m_contactWatcher.EnableRaisingEvents = true;
        }

        private void OnContactChanged(object sender, FileSystemEventArgs e)
        {
            // Lookup size before this event, read outside the lock; the refresh test at the end
            // compares against it.
            int count = m_contactLookupList.Keys.Count;

            try
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactChanged - " + e.Name + " was changed!", false, ProgramSettings.LogLevels.TRACE);
                Contact newContact;
                lock(Global.AccessingContactListLock)
                {
                    // If the file cannot be read into a contact, the exception reaches the catch
                    // below, and the lookup and collection stay as they were.
                    newContact = new Contact(e.FullPath, Global.CurrentUserData.UserDirectoryPath);

                    // here we make sure not to have multiple entries of the same contact in the lookup list
                    if (m_contactLookupList.ContainsKey(newContact.FileName))
                    {
                        m_contactLookupList.Remove(newContact.FileName);
                    }
                    m_contactLookupList.Add(newContact.FileName, newContact);

                    // The old copy is replaced, so a changed contact shows its new data.
                    if (ContainsThreadSafe(newContact))
                    {
                        // Removing and then adding moves the contact to the end of the collection,
                        // so bound views see a remove followed by an add.
                        RemoveThreadSafe(newContact);
                    }
                    AddThreadSafe(newContact);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactChanged - failed to process the contact " + e.Name + " to the current collection! Error = " + ex.Message, true);
            }

            // A refresh is queued only when the lookup size crosses a page boundary of
            // maxVisibleContacts. If that were 10, growing from 20 to 21 entries qualifies (20 %
            // 10 == 0). Shrinking from 21 to 20 also qualifies (21 % 10 == 1). A change that
            // replaces an existing entry leaves the size unchanged and queues nothing.
            if (((count % FormContacts.maxVisibleContacts) == 0 && (m_contactLookupList.Keys.Count > count)) || ((count % FormContacts.maxVisibleContacts == 1) && (m_contactLookupList.Keys.Count < count)))
            {
                if(Global.ContactsForm != null)
                    Global.ContactsForm.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new NoArgDelegate(Global.ContactsForm.UpdateListboxDelegate));
            }            
        }

        private void OnContactDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactDeleted - trying to delete the contact " + e.FullPath, false, ProgramSettings.LogLevels.TRACE);
                Contact deletedContact;
                lock (Global.AccessingContactListLock)
                {
                    // Built from the event data alone, because the file no longer exists to be
                    // read.
                    deletedContact = new Contact(e);
                    // Dictionary.Remove returns false for a missing key rather than throwing, so
                    // deleting an uncached contact is fine.
                    m_contactLookupList.Remove(deletedContact.FileName);
                    if (ContainsThreadSafe(deletedContact))
                    {
                        RemoveThreadSafe(deletedContact);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactDeleted - failed to delete the contact " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }

            // Queued even when the removal above failed and was logged.
            if(Global.ContactsForm != null)
                Global.ContactsForm.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new NoArgDelegate(Global.ContactsForm.UpdateCurrentRowWhenContactDeletedDelegate));
        }

        private void OnContactCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactCreated - trying to add the contact " + e.FullPath + " to the current collection.", false);
                Contact newContact;
                lock(Global.AccessingContactListLock)
                {
                    newContact = new Contact(e.FullPath, Global.CurrentUserData.UserDirectoryPath);
                    if (!ContainsThreadSafe(newContact))
                    {
                        AddThreadSafe(newContact);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - OnContactCreated - failed to add the contact " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }

            if(Global.ContactsForm != null)
                Global.ContactsForm.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new NoArgDelegate(Global.ContactsForm.UpdateListboxDelegate));
        }

        public void ReloadList()
        {
            // Empties the collection first, so a reload drops contacts whose files are gone.
            this.Clear();
            Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - ReloadList - Trying to reload contacts.", false);
            foreach (var contactFile in Directory.GetFiles(m_savedContactsPath, "*.xml"))
            {
                Contact contact = null;

                try
                {
                    contact = new Contact(contactFile, Global.CurrentUserData.UserDirectoryPath);
                }
                catch (Exception ex)
                {
                    Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Contacts - ReloadList - Error while trying to reload contacts. Error = " + ex.Message, true);
                    // A file that fails to load is logged and skipped, so one bad file does not
                    // stop the rest from loading.
                    continue;
                }

                if (!ContainsThreadSafe(contact))
                {
                    AddThreadSafe(contact);
                }
            }
        }

        public static double GetPhotoMaxHeight()
        {
            // A third of the screen height; for example 1080 gives 360.
            return Global.ScreenHeight / 3d;
        }

        public static double GetPhotoMaxWidth()
        {
            return Global.ScreenWidth / 3d;
        }

        /// <summary>
        /// Scales the image so it fits the box, then centres it on a white background. For a
        /// 640×360 box, a 1280×360 image gives ratios 2 and 1. The larger ratio, 2, is used,
        /// producing 640×180 drawn at (0, 90). Smaller images are enlarged the same way. The caller
        /// owns the returned bitmap.
        /// </summary>
        public static Bitmap ScaleImageToResolutionIndependentContactThumbnail(Image image)
        {
            double iWidthRatio, iHeightRatio;

            // Return a cloned image sized according to the max width/height,
            //  resolution independent.
            Bitmap bmp = new Bitmap(
                Convert.ToInt32(GetPhotoMaxWidth()),
                Convert.ToInt32(GetPhotoMaxHeight())
                );

            iWidthRatio = Convert.ToDouble(image.Width) / GetPhotoMaxWidth();
            iHeightRatio = Convert.ToDouble(image.Height) / GetPhotoMaxHeight();

            double ratio = iWidthRatio;
            // Using the larger ratio keeps both scaled dimensions inside the box while preserving
            // the aspect ratio.
            if (iHeightRatio > iWidthRatio)
            {
                ratio = iHeightRatio;
            }

            Graphics graph = Graphics.FromImage(bmp);

            // Fills the whole box first, so the bands left around a letterboxed image are white.
            graph.FillRectangle(Brushes.White, 0, 0, Convert.ToInt32(GetPhotoMaxWidth()), Convert.ToInt32(GetPhotoMaxHeight()));

            Bitmap tmpBmp = new Bitmap(image, Convert.ToInt32(image.Width / ratio), Convert.ToInt32(image.Height / ratio));
            double xPos = (GetPhotoMaxWidth() - tmpBmp.Width) / 2;
            double yPos = (GetPhotoMaxHeight() - tmpBmp.Height) / 2;
            graph.DrawImage(tmpBmp, (float)xPos, (float)yPos);
            // Only the temporary bitmap and the Graphics are disposed; bmp is returned intact.
            tmpBmp.Dispose();
            graph.Dispose();

            return bmp;
        }
        
        public static Contact getContact(string email, string userDirectoryPath)
        {
            Contact contact = null;
            string filename = Contact.ConvertEmailToFilename(email);
            // The cache holds only the current user's contacts, so it is consulted only when the
            // requested directory matches that user's.
            if (Global.CurrentUserData != null && Global.CurrentUserData.UserDirectoryPath == userDirectoryPath)
            {
                Global.Log("Contact - getContact - attempting to get the contact <" + email + "> for the current user.", false);
                if (m_contactLookupList.ContainsKey(filename))
                {
                    contact = m_contactLookupList[filename];
                }
                else
                {
                    Global.Log("Contact - getContact - this contact is NOT in the m_contactLookupList!", false, ProgramSettings.LogLevels.TRACE);
                }
            }

            if(contact == null)
            {
                // if we are not the current user or the contact is not in our pre-loaded cache
                // we then need to check if the contact is on disk. If so we create a contact object from the xml file,
                // otherwise we return null.
                string contactPath = userDirectoryPath + "Contacts\\";
                // userDirectoryPath must end with a separator, because the path is built by
                // concatenation.
                string fullPath = contactPath + filename;
                Global.Log("Contact - getContact - attempting to get the contact from their filename " + fullPath, false);
                if(File.Exists(fullPath))
                {
                    // Reads the file directly without touching the cache; a failure in the
                    // constructor propagates to the caller.
                    contact = new Contact(fullPath, userDirectoryPath);
                }
                else
                {
                    return null;
                }                
            }  
          
            return contact;
        }

        /// <summary>
        /// Parameterless signature used with Dispatcher.BeginInvoke, which queues the form update
        /// on its UI thread without waiting for it.
        /// </summary>
        private delegate void NoArgDelegate();
    }
}
