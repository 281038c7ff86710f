using System;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

using System.Windows.Threading;


using System.ComponentModel;

namespace FenveRen {
    /// <summary>
    /// Interaction logic for FormEmailSelector.xaml
    /// </summary>
    public partial class FormEmailSelector : Window {

        #region Private Variables

        private Emails m_emails;
        private ICollectionView m_view;
        private List<Email> m_emailListToMarkRead;
        private FormEmail m_windowOldEmail;
        private FormNewEmailReader m_windowNewEmailReader;

        #endregion

        #region Public Properties

        public FormNewEmailReader WindowNewEmailReader {
            get { return m_windowNewEmailReader; }
            set { m_windowNewEmailReader = value; }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public FormEmailSelector() {

            InitializeComponent();

            // Maximize the WPF window.
            this.WindowState = WindowState.Maximized;

            // Set up the emails and view.

            m_emails = new Emails(this.Dispatcher);
            // The default view is shared by every binding to m_emails, so the sorts set by the
            // buttons below show up in any reader bound to this collection.
            m_view = CollectionViewSource.GetDefaultView(m_emails);

            // Emails viewed in the readers are added here through EmailListToMarkRead, and the
            // list is cleared each time they are marked.
            m_emailListToMarkRead = new List<Email>();

            // Re-showing the grid on activation undoes the hide done when the address book opens.
            this.Activated += new EventHandler(FormEmailSelector_Activated);

            // Only non-guest accounts show their address. This reads Global.CurrentUserData
            // without a null check.
            if (Global.CurrentUserData.IsGuestAccount == false) {

                Run EmailAddressRun = new Run(Global.CurrentUserData.EmailAddress);
                EmailAddressRun.FontWeight = FontWeights.Normal;
                EmailAddressRun.FontStyle = FontStyles.Italic;

                this.tbEmailAddress.Inlines.Clear();
                this.tbEmailAddress.Inlines.Add(new Run("Your Email Address: "));
                this.tbEmailAddress.Inlines.Add(EmailAddressRun);
                this.tbEmailAddress.Visibility = Visibility.Visible;

            } else {

                // Hidden, unlike Collapsed, keeps the bottom row's space, so the buttons do not
                // move for guest accounts.
                this.tbEmailAddress.Visibility = Visibility.Hidden;
            }
        }

        #region Events

        void FormEmailSelector_Activated(object sender, EventArgs e) {
            mainGrid.Visibility = Visibility.Visible;
        }

        // Get the number of new emails.
        public int GetNumberOfNewMessages() {
            return m_emails.GetNumberOfNewMessages();
        }


        private void buttonAddressBook_MyButtonClicked(object sender, RoutedEventArgs e) {
            Global.ContactsForm.Show();
            Global.ContactsForm.Activate();
            // The grid stays hidden until this window is activated again, when
            // FormEmailSelector_Activated shows it.
            mainGrid.Visibility = Visibility.Hidden;
        }

        // Open the reader for new emails.
        public void buttonNewEmail_MyButtonClicked(object sender, RoutedEventArgs e) {

            // Clear any previous sorting before applying the new one.
            m_view.SortDescriptions.Clear();

            // Unread first, then newest first within the unread and read groups.
            m_view.SortDescriptions.Add(new SortDescription("SortableUnRead", ListSortDirection.Descending));
            m_view.SortDescriptions.Add(new SortDescription("Date", ListSortDirection.Descending));

            // Each click opens a new reader. The field then refers only to the latest one.
            m_windowNewEmailReader = new FormNewEmailReader(m_emails);
            m_windowNewEmailReader.Closed += new EventHandler(m_windowNewEmailReader_Closed);
            m_windowNewEmailReader.Show();
        }

        // Open the form listing older emails.
        private void buttonOldEmail_MyButtonClicked(object sender, RoutedEventArgs e) {

            // Clear any previous sorting before applying the new one.
            m_view.SortDescriptions.Clear();

            m_view.SortDescriptions.Add(new SortDescription("Date", ListSortDirection.Descending));

            m_windowOldEmail = new FormEmail(m_emails);
            m_windowOldEmail.Closed += new EventHandler(m_windowOldEmail_Closed);
            m_windowOldEmail.Show();
        }

        private void m_windowNewEmailReader_Closed(object sender, EventArgs e) {

            mainGrid.Visibility = Visibility.Visible;
            m_windowNewEmailReader = null; // Release the window from memory

            // Marks are saved before FormMainMenu.NewEmailFound is called.
            MarkEmailsOnListRead();

            FormMainMenu.NewEmailFound();
        }

        private void m_windowOldEmail_Closed(object sender, EventArgs e) {

            mainGrid.Visibility = Visibility.Visible;
            m_windowOldEmail = null; // Release the window from memory

            MarkEmailsOnListRead();

            FormMainMenu.NewEmailFound();
        }

        #endregion

        #region Event Handlers

        // Send the user back to the main menu
        private void buttonHome_Click(object sender, RoutedEventArgs e) {
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();
            this.Hide();
        }

        // Delegate to synchronize the email list with the user state info file. This call needs to be done in the GUI thread.
        public void DelegateSynchronizeEmailListWithUserStateInfo() {

            // If our EmailsForm doesnt exist yet, we dont need to run this.
            if (Global.EmailsForm == null) {
                return;
            }

            // This wraps the method of Global.EmailsForm, not necessarily this instance, so the
            // sync always acts on the shared email form's list.
            SynchronizeEmailWithUserStateInfoDelegate d = new SynchronizeEmailWithUserStateInfoDelegate(Global.EmailsForm.SynchronizeEmailListWithUserStateInfo);
            // BeginInvoke queues the call and returns at once, so the caller never waits for the
            // sync. Send priority runs it ahead of other pending work on that dispatcher.
            Global.PhotosForm.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, d);
        }


        // Synchronize the current email list with the user state info file.
        public void SynchronizeEmailListWithUserStateInfo() {

            // If current user data is null, do nothing. (Happens in normal guest accounts..)
            if (Global.CurrentUserData == null)
                return;

            Global.Log("FormEmailSelector - SynchronizeEmailListWithUserStateInfo - Attempting to synchronize the current email list with the new user state info file.", false);

            // Iterate through our Emails vector
            foreach (Email CurrentEmail in this.m_emails) {

                // Sanity check in case there is no UID.
                if ((CurrentEmail.EmailUID == null) || (CurrentEmail.EmailUID == ""))
                    continue;

                bool NeedToSave = false; // Do we need to save this email after we are done?

                // See if this email's UID is in the UserStateInfo.UnreadList.  If it is not, and unread is set to true, we need to set it to false.
                if (CurrentEmail.UnRead == true) {
                    // This only clears UnRead. An email is never set back to unread here, even if
                    // its UID is still in the unread list.
                    if (!Global.CurrentUserData.userStateInfo.DownloadedEmailUnreadList.ContainsKey(CurrentEmail.EmailUID)) {
                        CurrentEmail.UnRead = false;
                        NeedToSave = true;
                    }
                }

                // See if this email's UID is in the UserStateInfo.EmailReplyList.  If it is, lets mark it so.
                if (Global.CurrentUserData.userStateInfo.EmailReplyDate.ContainsKey(CurrentEmail.EmailUID)) {
                    CurrentEmail.Replied = true;
                    CurrentEmail.DateReplied = Global.CurrentUserData.userStateInfo.EmailReplyDate[CurrentEmail.EmailUID];
                    NeedToSave = true;
                }

                // Re-save this email and make the changes permanent if we need to..
                if (NeedToSave) {
                    Global.Log("FormEmailSelector - SynchronizeEmailListWithUserStateInfo - Email UID = " + CurrentEmail.EmailUID + ", Sender = " + CurrentEmail.Sender + ", Subject = " + CurrentEmail.Subject + " was changed, re-saving.", false);
                    CurrentEmail.Save();
                }

                // Remove email if it is supposed to be removed..
                if (Global.CurrentUserData.userStateInfo.EmailHasBeenDeleted.ContainsKey(CurrentEmail.EmailUID)) {
                    Global.Log("FormEmailSelector - SynchronizeEmailListWithUserStateInfo - Email " + CurrentEmail.EmailUID + " has been found that should be deleted. Removing now.", false, ProgramSettings.LogLevels.INFO);
                    Emails.RecycleEmail(CurrentEmail, Global.CurrentUserData.UserDirectoryPath);
                }

            }

            Global.Log("FormEmailSelector - SynchronizeEmailListWithUserStateInfo - Done synchronizing the current email list with the new user state info file.", false);
        }


        public void MarkEmailsOnListRead() {

            // With nothing to mark, the user state info file is not rewritten.
            if (m_emailListToMarkRead.Count > 0) {

                // A duplicate entry is harmless. After the first pass it is no longer UnRead, so
                // it is not saved twice.
                foreach (Email toMarkEmail in m_emailListToMarkRead) {

                    // Contains and IndexOf match by the collection's equality, and the stored
                    // instance is the one that gets marked and saved.
                    if (m_emails.Contains(toMarkEmail)) {

                        // Get the list index of this email, then get the appropriate email from m_emails in case it has changed.
                        int indexToMark = m_emails.IndexOf(toMarkEmail);
                        if (indexToMark >= 0 && indexToMark < m_emails.Count) {

                            Email markedThisEmail = m_emails[indexToMark];

                            // Emails already read are not saved again.
                            if (markedThisEmail.UnRead == true) {
                                Global.Log("FormEmailSelector: Marking an email read: " + markedThisEmail.EmailUID, false);

                                // Unread, mark it and save
                                markedThisEmail.UnRead = false;
                                markedThisEmail.Save();

                                // Also remove it from our download unread list if it's there.. (This could happen if someone marks an unread email as read from a second device.
                                if (Global.CurrentUserData.DownloadedEmailUnreadList.ContainsKey(markedThisEmail.EmailUID)) {
                                    Global.CurrentUserData.DownloadedEmailUnreadList.Remove(markedThisEmail.EmailUID);
                                }
                            }
                        }
                    }
                }

                // Finally, update our user state info file.
                Global.CurrentUserData.UpdateUserStateInfo();
            }

            // Clear our list..
            m_emailListToMarkRead.Clear();
            Console.WriteLine("MarkEmailsRead - DONE");
        }

        #endregion

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            // Any key at all opens the address book, the same as its button.
            buttonAddressBook_MyButtonClicked(new object(), new RoutedEventArgs());
        }


        // Define the delegate type.
        private delegate void SynchronizeEmailWithUserStateInfoDelegate();


        #region Public Properties

        public Emails Emails {
            get { return m_emails; }
            set { m_emails = value; }
        }

        public ICollectionView View {
            get { return m_view; }
            set { m_view = value; }
        }

        public FormEmail WindowOldEmail {
            get { return m_windowOldEmail; }
            set { m_windowOldEmail = value; }
        }

        public List<Email> EmailListToMarkRead {
            get { return m_emailListToMarkRead; }
            // Replacing the list drops any emails still waiting to be marked read.
            set { m_emailListToMarkRead = value; }
        }
        #endregion

    }
}
