/*
 * Presents the current user's photos in a maximized window, sorted newest first and grouped by
 * date, with a large viewer for the selected photo and buttons that step or page through the list.
 * A Photos collection is the DataContext, and its default collection view supplies both the
 * sorting and the current position that every navigation handler moves. Each selection change, and
 * each collection change while the window is visible, loads the matching image and then recomputes
 * a PhotoButtonVisibilityState from the count and position. The navigation, delete and empty-list
 * controls are shown or hidden from that state. The stored initial index is applied only when the
 * window becomes visible, so ViewPicture or InitialPhotoIndex must be set before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormPhotos.xaml
    /// </summary>
    public partial class FormPhotos : Window
    {
        #region Private_Fields
        /// <summary>
        /// Built with this window's Dispatcher; it is both the DataContext and the source of
        /// m_view, so list and view always refer to the same photos.
        /// </summary>
        private Photos m_photoList;

        // Bound to XAML stuff
        private ICollectionView m_view;

        /// <summary>
        /// How many thumbnails fit in one screen height; it is the step for the paging buttons and
        /// the list length above which those buttons may appear.
        /// </summary>
        private int m_thumbnailsPerScreenHeight;

        /// <summary>
        /// Position in m_view to select when the window next becomes visible; it is applied only if
        /// it lies between 0 and Count - 1, and both exit buttons reset it to 0.
        /// </summary>
        private int m_initialPhotoIndex = 0;

        /// <summary>
        /// Written by UpdateButtonState and read by UpdateButtons, which is why every caller
        /// invokes the two in that order.
        /// </summary>
        private PhotoButtonVisibilityState m_photoButtonVisibilityState;

        private enum PhotoButtonVisibilityState
        {
            NoPhotos,
            OnePhoto,
            TopOfList,
            MiddleOfList,
            BottomOfList
        };

        /// <summary>
        /// Signature used to queue DeletePhotoFromList on a dispatcher from
        /// DelegateDeletePhotoFromList.
        /// </summary>
        private delegate void DeletePhotoFromListDelegate(string fileName);
        #endregion

        public FormPhotos()
        {
            InitializeComponent();
            WindowState = System.Windows.WindowState.Maximized; // The "all maximizer" line causes the window to seem to not want to appear maximized sometimes unless you explicitly set it

            // Photos and stuff
            m_photoList = new Photos(Dispatcher);

            DataContext = m_photoList;
            m_view = CollectionViewSource.GetDefaultView(m_photoList);

            // Clearing first leaves exactly one sort and one grouping, since the default view is
            // shared by everything bound to m_photoList.
            m_view.SortDescriptions.Clear();
            // Descending DateTime puts the newest photo at position 0, so higher positions are
            // older photos, which the paging and stepping handlers rely on.
            m_view.SortDescriptions.Add(new SortDescription("DateTime", ListSortDirection.Descending));
            m_view.GroupDescriptions.Clear();
            m_view.GroupDescriptions.Add(new PropertyGroupDescription("DateTime", new DateTimeToDateConverter()));

            // Control Events
            IsVisibleChanged += FormPhotos_IsVisibleChanged;
            listBoxPictures.SelectionChanged += pictureBox_SelectionChanged;

            m_initialPhotoIndex = 0;

            // Example: a screen height of 1080 and a thumbnail maximum height of 72 give Floor(15)
            // = 15, so the buttons read "Ahead 15" and "Back 15".
            m_thumbnailsPerScreenHeight = (int)Math.Floor(Global.ScreenHeight / Photos.GetThumbnailMaxHeight());
            buttonScrollDown15.MyText2 = "Ahead " + m_thumbnailsPerScreenHeight;
            buttonScrollUp15.MyText2 = "Back " + m_thumbnailsPerScreenHeight;

            buttons.Width = new GridLength(201);
            thumbnails.Width = new GridLength(161);
        }
        #region Event Handlers

        private void FormPhotos_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == System.Windows.Visibility.Visible)
            {
                // Opens the browse activity that the hidden branch closes with
                // RecordActivityFinish.
                Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID.ToString(), UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "BrowsePhotos", "Using");
                
                // Subscribed on every show and removed on every hide, so only one handler is
                // attached at a time; the -= with a fresh delegate works because delegates compare
                // equal by target and method.
                m_photoList.CollectionChanged += new NotifyCollectionChangedEventHandler(m_photoList_CollectionChanged);

                // Initial selection
                // Generally, this has to be done after the photo stuff has been loaded
                if (m_initialPhotoIndex >= 0 && m_initialPhotoIndex < m_photoList.Count)
                {
                    // The range check stops a stale index from moving the view past its end; an
                    // out-of-range value leaves the current position as it was.
                    m_view.MoveCurrentToPosition(m_initialPhotoIndex);
                }

                UpdateButtonState();
                UpdateButtons();
            }
            else
            {
                // Closes the activity opened when the window became visible, then asks the
                // recorder to post what it has collected.
                Global.ProgramUsage.RecordActivityFinish(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "BrowsePhotos", "Using");
                Global.ProgramUsage.Post();

                m_photoList.CollectionChanged -= new NotifyCollectionChangedEventHandler(m_photoList_CollectionChanged);
            }
        }

        private void m_photoList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This quite possibly might never happen any more.
            if (m_view.CurrentItem == null)
            {
                // Selects the newest photo when the view has no current item, so the button state
                // is computed against a real position.
                m_view.MoveCurrentToFirst();
            }

            UpdateButtonState();
            UpdateButtons();
        }

        /// <summary>
        /// Can be called from any thread: it queues DeletePhotoFromList on Global.PhotosForm's
        /// dispatcher at Send, the highest priority, and returns without waiting; if
        /// Global.PhotosForm is null the request is dropped.
        /// </summary>
        public void DelegateDeletePhotoFromList(string fileName)
        {
            if (Global.PhotosForm != null)
            {
                DeletePhotoFromListDelegate delDeletePhotoFromList = new DeletePhotoFromListDelegate(Global.PhotosForm.DeletePhotoFromList);
                Global.PhotosForm.Dispatcher.BeginInvoke(DispatcherPriority.Send, delDeletePhotoFromList, fileName);
            }
        }

        public void DeletePhotoFromList(string fileName)
        {
            if (m_photoList != null)
            {
                Photo photoToRemove = null;
                // Only the first photo whose Name equals fileName is taken, and the removal is
                // deferred until after the loop so the collection is not modified while foreach is
                // enumerating it.
                foreach (Photo photoInList in m_photoList)
                {
                    if (photoInList.Name == fileName)
                    {
                        photoToRemove = photoInList;
                        break;
                    }
                }
                if (photoToRemove != null)
                {
                    m_photoList.Remove(photoToRemove);
                }
            }
        }

        private void pictureBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_view.CurrentItem != null)
            {
                Photo currentPhoto = m_view.CurrentItem as Photo;

                // Shows the copy in the user's Photos\Optimized folder with the same Name; if the
                // file does not become unlocked, or nothing is current, the bundled photos.png
                // placeholder is shown instead.
                string optimizedPhotoPath = Global.CurrentUserPath + "Photos\\Optimized\\" + currentPhoto.Name;

                if (Global.WaitUntilFileUnlocked(optimizedPhotoPath))
                {
                    UpdateAndResizeImageControl(optimizedPhotoPath);
                }
                else
                {
                    UpdateAndResizeImageControl("pack://application:,,,/Images/photos.png");
                }
            }
            else
            {
                UpdateAndResizeImageControl("pack://application:,,,/Images/photos.png");
            }

            UpdateButtonState();
            UpdateButtons();
        }

        #endregion

        private void UpdateButtonState()
        {
            // Counts are tested before positions because with one photo position 0 is both top and
            // bottom; with 5 photos, position 0 gives TopOfList, 4 gives BottomOfList and 2 gives
            // MiddleOfList, and a position of -1 with two or more photos also falls through to
            // MiddleOfList.
            if (m_photoList.Count == 0)
            {
                m_photoButtonVisibilityState = PhotoButtonVisibilityState.NoPhotos;
            }
            else if (m_photoList.Count == 1)
            {
                m_photoButtonVisibilityState = PhotoButtonVisibilityState.OnePhoto;
            }
            else if (m_view.CurrentPosition == 0)
            {
                m_photoButtonVisibilityState = PhotoButtonVisibilityState.TopOfList;
            }
            else if (m_view.CurrentPosition == m_photoList.Count - 1)
            {
                m_photoButtonVisibilityState = PhotoButtonVisibilityState.BottomOfList;
            }
            else
            {
                m_photoButtonVisibilityState = PhotoButtonVisibilityState.MiddleOfList;
            }
        }

        private void UpdateButtons()
        {
            // Keeps the selected thumbnail on screen after any move or list change.
            listBoxPictures.ScrollIntoView(listBoxPictures.SelectedItem);

            // Every case assigns all nine controls, so no visibility carries over from the
            // previous state; Hidden rather than Collapsed keeps each control's layout space.
            switch (m_photoButtonVisibilityState)
            {
                case PhotoButtonVisibilityState.NoPhotos:
                    buttonScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollDown15.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp15.Visibility = System.Windows.Visibility.Hidden;
                    buttonDelete.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailDelete.Visibility = System.Windows.Visibility.Hidden;
                    labelNoPhotosBox.Visibility = Visibility.Visible;
                    break;

                // With a single photo there is nowhere to move, so only the delete buttons remain.
                case PhotoButtonVisibilityState.OnePhoto:
                    buttonScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollDown15.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp15.Visibility = System.Windows.Visibility.Hidden;
                    buttonDelete.Visibility = System.Windows.Visibility.Visible;
                    buttonFromEmailDelete.Visibility = System.Windows.Visibility.Visible;
                    labelNoPhotosBox.Visibility = Visibility.Hidden;
                    break;

                // Position 0 is the newest photo in the descending sort.
                case PhotoButtonVisibilityState.TopOfList:
                    buttonScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollUp1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp15.Visibility = System.Windows.Visibility.Hidden;

                    buttonDelete.Visibility = Visibility.Visible;
                    buttonFromEmailDelete.Visibility = Visibility.Visible;

                    buttonScrollDown1.Visibility = System.Windows.Visibility.Visible;
                    buttonFromEmailScrollDown1.Visibility = System.Windows.Visibility.Visible;
                    labelNoPhotosBox.Visibility = Visibility.Hidden;

                    // The page button is hidden first and shown only when the list holds more
                    // items than fit on one screen; with 15 per screen, 20 items show it and 15 do
                    // not.
                    buttonScrollDown15.Visibility = System.Windows.Visibility.Hidden;
                    if (listBoxPictures.Items.Count > m_thumbnailsPerScreenHeight)
                    {
                        buttonScrollDown15.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;

                // The last position is the oldest photo.
                case PhotoButtonVisibilityState.BottomOfList:
                    buttonScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonFromEmailScrollDown1.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollDown15.Visibility = System.Windows.Visibility.Hidden;

                    buttonScrollUp1.Visibility = System.Windows.Visibility.Visible;
                    buttonFromEmailScrollUp1.Visibility = System.Windows.Visibility.Visible;
                    buttonDelete.Visibility = Visibility.Visible;
                    buttonFromEmailDelete.Visibility = Visibility.Visible;
                    labelNoPhotosBox.Visibility = Visibility.Hidden;

                    buttonScrollUp15.Visibility = System.Windows.Visibility.Hidden;
                    if (listBoxPictures.Items.Count > m_thumbnailsPerScreenHeight)
                    {
                        buttonScrollUp15.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;

                case PhotoButtonVisibilityState.MiddleOfList:
                    buttonScrollDown1.Visibility = System.Windows.Visibility.Visible;
                    buttonFromEmailScrollDown1.Visibility = System.Windows.Visibility.Visible;
                    buttonFromEmailScrollUp1.Visibility = System.Windows.Visibility.Visible;
                    buttonScrollUp1.Visibility = System.Windows.Visibility.Visible;
                    buttonDelete.Visibility = Visibility.Visible;
                    buttonFromEmailDelete.Visibility = Visibility.Visible;
                    labelNoPhotosBox.Visibility = Visibility.Hidden;

                    buttonScrollDown15.Visibility = System.Windows.Visibility.Hidden;
                    buttonScrollUp15.Visibility = System.Windows.Visibility.Hidden;
                    if (listBoxPictures.Items.Count > m_thumbnailsPerScreenHeight)
                    {
                        buttonScrollDown15.Visibility = System.Windows.Visibility.Visible;
                        buttonScrollUp15.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;
            }
        }

        private void UpdateAndResizeImageControl(string imageFileName)
        {
            // new Uri accepts both the absolute file path built by the selection handler and the
            // pack URI of the placeholder; a relative path would throw UriFormatException.
            BitmapImage imageSource = new BitmapImage(new Uri(imageFileName));

            MainViewer.Source = imageSource;
            // The Image control is sized to the bitmap's own Width and Height, which BitmapImage
            // reports in device-independent units.
            MainViewer.Width = imageSource.Width;
            MainViewer.Height = imageSource.Height;
        }

        /// <summary>
        /// Prepares the window to open on a given photo and shows the email-link controls; only the
        /// file name of picturePath is used, matched against the thumbnail path under the user's
        /// directory, and a missing file changes nothing.
        /// </summary>
        public void ViewPicture(string picturePath)
        {
            if (System.IO.File.Exists(picturePath))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(picturePath);


                string pathToFindTheFile = Global.CurrentUserData.UserDirectoryPath + "Photos\\Thumbnails\\" + file.Name;

                Photo findPhoto = new Photo(pathToFindTheFile);

                // If no list item has the same FullPath, PhotosToListBoxIndex returns 0, so the
                // window opens at position 0.
                m_initialPhotoIndex = PhotosToListBoxIndex(findPhoto);
                gridBrowsingFromAnEmailLink.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Linear scan of listBoxPictures.Items comparing FullPath values; null entries are skipped
        /// and the first match wins. The returned index is later used as a position in m_view, and
        /// 0 is returned both for a match at the top and for no match.
        /// </summary>
        private int PhotosToListBoxIndex(Photo findPhoto)
        {
            // Search contents of listboxphotos to see which one matches the photo
            for (int i = 0; i < listBoxPictures.Items.Count; ++i)
            {
                if (listBoxPictures.Items[i] != null)
                {
                    Photo testPhoto = listBoxPictures.Items[i] as Photo;
                    if (testPhoto.FullPath == findPhoto.FullPath)
                    {
                        return i;
                    }
                }
            }

            return 0;
        }

        #region Button Handling

        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            // Hiding raises IsVisibleChanged, which records the end of the browse activity and
            // unsubscribes from collection changes.
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();
            Hide();

            // The next opening then starts at position 0 unless ViewPicture or InitialPhotoIndex
            // sets another.
            m_initialPhotoIndex = 0;
            gridBrowsingFromAnEmailLink.Visibility = System.Windows.Visibility.Hidden;

            Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "ExitPhotos", "ReturnToHome");
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            if (m_view.CurrentItem != null)
            {
                Photo thePhoto = m_view.CurrentItem as Photo;

                // The prompt shows the optimized copy, falling back to the thumbnail with the same
                // Name when no optimized file exists.
                string optimizedPhotoPath = Global.CurrentUserPath + "Photos\\Optimized\\" + thePhoto.Name;
                if (!System.IO.File.Exists(optimizedPhotoPath))
                {
                    optimizedPhotoPath = Global.CurrentUserPath + "Photos\\Thumbnails\\" + thePhoto.Name;
                }

                // ShowDialog blocks until the prompt closes, so AnswerToPromptIsYes is read only
                // after the user has answered.
                DialogPrompt picPromptWindow = new DialogPrompt(new BitmapImage(new Uri(optimizedPhotoPath)), "Delete this photo?", "Yes", "No", true);
                picPromptWindow.ShowDialog();

                if (picPromptWindow.AnswerToPromptIsYes)
                {
                    if (thePhoto != null)
                    {
                        int index = PhotosToListBoxIndex(thePhoto);
                        string filename = thePhoto.Name;
                        
                        Global.Log("Queueing up to delete photos: " + filename, false);

                        // The photo is marked as deleted and the deletion is handed to Global;
                        // nothing in this handler removes it from m_photoList itself.
                        Global.CurrentUserData.SetPhotosHaveBeenDeleted(filename, true);
                        Global.DeletePhotoForCurrentUser(filename, false);
                        Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "DeletePhoto", "Using");
                    }
                }
            }
        }

        private void buttonOlder_Click(object sender, RoutedEventArgs e)
        {
            if (m_view.CurrentItem != null)
            {
                int currentIndex = m_view.CurrentPosition;
                // Moves a screen's worth toward older photos, clamped to the last; with 40 photos
                // and 15 per screen, position 20 goes to 35, while position 30 fails 30 < 25 and
                // goes to 39.
                if (currentIndex < m_photoList.Count - m_thumbnailsPerScreenHeight)
                {
                    m_view.MoveCurrentToPosition(currentIndex + m_thumbnailsPerScreenHeight);
                }
                else
                {
                    m_view.MoveCurrentToLast();
                }

                Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID.ToString(), UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "PageUpButton", "Incrementor");
            }
        }

        private void buttonNewer_Click(object sender, RoutedEventArgs e)
        {
            if (m_view.CurrentItem != null)
            {
                int currentIndex = m_view.CurrentPosition;
                // Moves a screen's worth toward newer photos, clamped to the first; with 15 per
                // screen, position 20 goes to 5, and any position of 15 or less goes to 0.
                if (currentIndex - m_thumbnailsPerScreenHeight > 0)
                {
                    m_view.MoveCurrentToPosition(currentIndex - m_thumbnailsPerScreenHeight);
                }
                else
                {
                    m_view.MoveCurrentToFirst();
                }

                Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "PageDownButton", "Incrementor");
            }
        }

        private void buttonPrev_Click(object sender, RoutedEventArgs e)
        {
            // Moving next steps toward older photos; from the last item the view passes the end
            // with no current item, so it is pulled back to the last.
            m_view.MoveCurrentToNext();
            if (m_view.IsCurrentAfterLast)
            {
                m_view.MoveCurrentToLast();
            }

            Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "UpButton", "Incrementor");
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            // Moving previous steps toward newer photos; from the first item the view lands before
            // the start, so it is pulled back to the first.
            m_view.MoveCurrentToPrevious();
            if (m_view.IsCurrentBeforeFirst)
            {
                m_view.MoveCurrentToFirst();
            }

            Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "DownButton", "Incrementor");
        }

        private void buttonGoBack_Click(object sender, RoutedEventArgs e)
        {
            // Unlike buttonHome_Click, this only hides the window and does not show the main menu.
            Hide();
            m_initialPhotoIndex = 0;

            gridBrowsingFromAnEmailLink.Visibility = System.Windows.Visibility.Hidden;

            Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.PHOTOS, "ExitPhotos", "ReturnToEmail");
        }


        #endregion

        #region Public Properties

        /// <summary>
        /// Position applied when the window next becomes visible, under the same range check as the
        /// index set by ViewPicture.
        /// </summary>
        public int InitialPhotoIndex
        {
            get { return m_initialPhotoIndex; }
            set { m_initialPhotoIndex = value; }
        }

        #endregion
    }
}
