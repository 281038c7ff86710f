/*
 * Keeps an observable list of photos from the current user's thumbnail folder in step with the
 * disk, and supplies static path and size helpers. A generic base collection sends add, remove and
 * contains calls to the dispatcher given to its constructor, so other threads can change the list
 * while bound UI reads it. Photos fills itself once through ReloadList, then a FileSystemWatcher's
 * created and deleted events pass single photos through those dispatcher-bound methods. The static
 * helpers look up a picture name in the thumbnail, optimized or original folders and size
 * thumbnails from the screen height.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using System.IO;
using System.Threading;

namespace FenveRen
{
    /**
     * This class represents the threadsafe ObservableCollection of the Pictures.
     */ 
    public class ObservableCollectionOneThreadSafe<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Set only by the constructor that takes a dispatcher; each ThreadSafe method below checks
        /// and calls through it.
        /// </summary>
        private Dispatcher dispatcherUIThread;  // this is the dispatcher of the thread where this class was instantiated

        public ObservableCollectionOneThreadSafe() { }
        public ObservableCollectionOneThreadSafe(Dispatcher dispatcherOfUIThread)
        {
            this.dispatcherUIThread = dispatcherOfUIThread;
        }

        /// <summary>
        /// On the dispatcher's own thread the item is added directly; otherwise Invoke runs Add on
        /// that thread at Send priority and blocks the caller until it returns, so the collection
        /// change is raised on the dispatcher thread.
        /// </summary>
        public void AddThreadSafe(T item)
        {
            if (this.dispatcherUIThread.CheckAccess())
            {
                this.Add(item);
            }
            else
            {
                this.dispatcherUIThread.Invoke(DispatcherPriority.Send, new AddThreadSafeCallback(this.Add), item);
            }
        }

        public bool RemoveThreadSafe(T item)
        {
            if (this.dispatcherUIThread.CheckAccess())
            {
                return this.Remove(item);
            }
            else
            {
                // Invoke hands back the callback's result as an object, so the bool returned by
                // Remove is unboxed here.
                return (bool)this.dispatcherUIThread.Invoke(DispatcherPriority.Send, new RemoveThreadSafeCallback(this.Remove), item);
            }
        }

        public bool ContainsThreadSafe(T item)
        {
            if (this.dispatcherUIThread.CheckAccess())
            {
                return this.Contains(item);
            }
            else
            {
                return (bool)this.dispatcherUIThread.Invoke(DispatcherPriority.Send, new ContainsThreadSafeCallback(this.Contains), item);
            }
        }

        /// <summary>
        /// Typed delegates let Dispatcher.Invoke pass the single item argument to the base
        /// collection's methods.
        /// </summary>
        private delegate void AddThreadSafeCallback(T item);
        private delegate bool RemoveThreadSafeCallback(T item);
        private delegate bool ContainsThreadSafeCallback(T item);
    }

    public class Photos : ObservableCollectionOneThreadSafe<Photo>
    {
        private FileSystemWatcher m_photoWatcher;
        private string m_savedPhotosPath;

        public Photos(Dispatcher dispatcherOfUIThread) : base(dispatcherOfUIThread)
        {
            // Built with a trailing backslash, e.g. the user path followed by Photos\Thumbnails\,
            // so file names can be appended directly.
            this.m_savedPhotosPath = Global.CurrentUserPath + "Photos" + "\\" + "Thumbnails" + "\\";
            // Load the list with photos
            ReloadList();
            // The list is filled before the watcher is created. The "*" filter reports every file
            // in the folder, not only image extensions.
            m_photoWatcher = new FileSystemWatcher(m_savedPhotosPath, "*");
            m_photoWatcher.Created += new FileSystemEventHandler(OnPhotoCreated);
            m_photoWatcher.Deleted += new FileSystemEventHandler(OnPhotoDeleted);
            // FileSystemWatcher raises its events on thread-pool threads, which is why both
            // handlers go through the ThreadSafe methods.
            m_photoWatcher.EnableRaisingEvents = true;
        }

        // anyone can modify the database folder!
        private void OnPhotoCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                // The duplicate test relies on Photo's own equality. Any failure while building
                // the Photo or marshaling to the dispatcher is logged, and the event is dropped.
                Photo photo = new Photo(e.FullPath);
                if (!this.ContainsThreadSafe(photo))
                {
                    this.AddThreadSafe(photo);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Photos - OnPhotoCreated - failed to add the email " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }
        }
        // anyone can modify the database folder!
        private void OnPhotoDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                // A new Photo is built from the deleted path, so the listed entry is found only
                // through Photo's equality, not by reference.
                Photo photo = new Photo(e.FullPath);
                if (this.ContainsThreadSafe(photo))
                {
                    this.RemoveThreadSafe(photo);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + Thread.CurrentThread.ManagedThreadId + " Photos - OnPhotoDeleted - failed to delete the email " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }
        }


        public void ReloadList()
        {
            // Clear runs on the calling thread, before the scan starts.
            Clear();
            DateTime startTime = DateTime.Now;
            // Add all the photos found
            try
            {
                Photo photo;
                foreach (string file_extension in ProgramSettings.IMAGE_EXTENSIONS)
                {
                    // One directory scan runs per extension. A file matched by more than one
                    // pattern is added once because of the contains test. Any exception ends the
                    // whole scan and keeps the photos found so far.
                    foreach (String path in Directory.GetFiles(this.m_savedPhotosPath, "*" + file_extension))
                    {
                        photo = new Photo(path);
                        if (!this.ContainsThreadSafe(photo))
                        {
                            this.AddThreadSafe(photo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.Log("FormPhotos: Error while adding photos from folder = " + this.m_savedPhotosPath + " error = " + e.Message, true);
            }
            // The elapsed time is logged even when the scan failed partway.
            TimeSpan elapsed = DateTime.Now.Subtract(startTime);
            Global.Log("FormPhotos - AddPhotosInFolder took " + (int)elapsed.TotalMilliseconds + "ms", false);
        }

        public static string GetPicturePath(string picturePath)
        {
            // A path that already exists, absolute or relative to the working directory, is
            // returned unchanged. Otherwise the value is tried as a name inside the thumbnails
            // folder, and "" means neither path exists.
            if (File.Exists(picturePath))
            {
                return picturePath;
            }
            string tempPath = Global.CurrentUserData.UserDirectoryPath + "Photos" + "\\" + "Thumbnails" + "\\" + picturePath;
            if (File.Exists(tempPath))
            {
                return tempPath;
            }
            return "";
        }
        public static string GetOptimizedPicturePath(string picturePath)
        {
            // Unlike the other two lookups, the value is never tried as a path on its own, only
            // inside the Optimized folder.
            string tempPath = Global.CurrentUserData.UserDirectoryPath + "Photos" + "\\" + "Optimized" + "\\" + picturePath;
            if (File.Exists(tempPath))
            {
                return tempPath;
            }
            return "";
        }
        public static string GetPictureOriginalPath(string picturePath)
        {
            if (File.Exists(picturePath))
            {
                return picturePath;
            }
            string tempPath = Global.CurrentUserData.UserDirectoryPath + "Photos" + "\\" + "Originals" + "\\" + picturePath;
            if (File.Exists(tempPath))
            {
                return tempPath;
            }
            return "";
        }

        public static void Initialize()
        {

        }

        public static double GetThumbnailMaxHeight()
        {
            // One seventh of the screen height, e.g. 1080 / 7 ≈ 154.29.
            return Global.ScreenHeight / 7d;
        }
        public static double GetThumbnailMaxWidth()
        {
            return Global.ScreenHeight / 7d;
        }

        public static string GetMyPicturesPath()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Ensures a trailing backslash so callers can append a file name, e.g. ...\Pictures
            // becomes ...\Pictures\.
            if (!(directory).EndsWith("\\"))
            {
                directory += "\\";
            }
            return directory;
        }
    }
}
