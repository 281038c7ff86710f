/*
 * Shows the current user's contacts in a maximized window as a grid of buttons, three across and
 * two rows visible, sorted by RankOrder, so the user can pick someone to write to or delete. The
 * constructor builds a dispatcher-bound Contacts collection, publishes it through
 * Global.CurrentContactList and binds it as DataContext. Scrolling works by rows: m_row holds the
 * top visible row, GetPositionFromCurrentRow scrolls item m_row*3 into view, and
 * UpdateUpDownScrollButtons sets the arrows from m_row and NumberOfContactRows. currentState
 * switches between select and delete mode, and updateContactForm and
 * UpdateMiscFormElementsVisibility redraw the title and delete button to match. Picking a contact
 * leads through modal dialogs and then hides the window through Global.ContactsForm.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FenveRen;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Text.RegularExpressions;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormContacts.xaml
    /// </summary>
    public partial class FormContacts : Window
    {
        /// <summary>
        /// Decides what a click on a contact button does: start a message in select mode, or ask to
        /// remove that contact in delete mode.
        /// </summary>
        enum ContactFormState
        {
            SELECT_CONTACT = 0,
            DELETE_CONTACT
        }

        /// <summary>
        /// Emails shorter than this are padded with spaces on alternating sides in
        /// OnContactButtonInitialized, which roughly centres them on the button.
        /// </summary>
        private const int minEmailLength = 25;
        /// <summary>
        /// Same padding target as minEmailLength, applied to contact names.
        /// </summary>
        private const int minNameLength = 15;

        public const double CONTACT_BUTTON_HEIGHT = 310;
        public const double CONTACT_BUTTON_WIDTH = 390;

        private Contacts m_contacts;
        private System.ComponentModel.ICollectionView m_view;
        private ContactFormState currentState;

        /// <summary>
        /// Row index that the scroll logic treats as the top visible row; row r starts at item r *
        /// maxHorizontalContacts, so row 2 starts at item 6.
        /// </summary>
        private int m_row;
        private double m_position;
        private Contact currentContactSelected = null;
        private System.Windows.Forms.Timer m_myTimer;
        private bool m_scrollUp;

        /// <summary>
        /// Grid size: 3 columns by 2 visible rows gives maxVisibleContacts = 6, and each button is
        /// sized to a third of the list width and half its height.
        /// </summary>
        private static int maxHorizontalContacts = 3;
        private static int maxVerticalContacts = 2;
        public static int maxVisibleContacts = maxHorizontalContacts * maxVerticalContacts;
       
        /// <summary>
        /// Makes OnRender compute SCROLL_STEPSIZE once, on the first render after layout has given
        /// ContactList a real ActualHeight.
        /// </summary>
        private bool m_heightCalculated = false;
        public static System.Windows.Forms.Padding CONTACT_BUTTON_MARGIN = new System.Windows.Forms.Padding(10);
        /// <summary>
        /// Holds 330 until the first render replaces it with a value derived from the list height.
        /// </summary>
        private double SCROLL_STEPSIZE = 330;

        delegate void NoArgDelegate();

        /// <summary>
        /// initializes contact list box and displays it in the main window
        /// </summary>
        public FormContacts()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;
            // The collection gets this window's dispatcher, is published globally and becomes the
            // DataContext, so the list bindings read the same instance.
            m_contacts = new Contacts(this.Dispatcher);
            Global.CurrentContactList = m_contacts;
            this.DataContext = m_contacts;

            // Both arrows start hidden and the title spans two grid rows, which matches the m_row
            // == 0 case in UpdateUpDownScrollButtons.
            this.buttonTextBoxUp.Visibility = System.Windows.Visibility.Hidden;
            this.buttonTextBoxDown.Visibility = System.Windows.Visibility.Hidden;
            Grid.SetRowSpan(vbTitleText, 2);

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(FormContacts_IsVisibleChanged);

            //Create CollectionView source
            m_view = CollectionViewSource.GetDefaultView(m_contacts);
            // The default view is shared by every binding to m_contacts, so this sort orders the
            // ContactList; clearing first keeps a second sort from stacking on an existing one.
            m_view.SortDescriptions.Clear();
            m_view.SortDescriptions.Add(new System.ComponentModel.SortDescription("RankOrder", System.ComponentModel.ListSortDirection.Ascending));
        }

        /// <summary>
        /// Refreshes the empty-list notice, delete button and arrows after the collection changes;
        /// it reads m_row but never moves it.
        /// </summary>
        public void UpdateListboxDelegate()
        {
            Global.Log("FormContacts - UpdateListboxDelegate - UI's ContactListItems.Count = " + ContactList.Items.Count + " vs. m_contacts.Count=" + m_contacts.Count + "!", false, ProgramSettings.LogLevels.TRACE);
            UpdateMiscFormElementsVisibility();
            UpdateUpDownScrollButtons();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // has to wait until conactlist height is calculated
            if (!m_heightCalculated)
            {
                // For example, a list 690 px tall gives a step of 690 / 2 - 15 = 330.
                SCROLL_STEPSIZE = ContactList.ActualHeight / 2 - 15;
                m_heightCalculated = true;
            }
        }

        private void FormContacts_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the window appears it returns to select mode, and speech and sounds are
            // cancelled before the prompt so they don't overlap. When it is hidden it goes back to
            // row 0, so the next show starts at the top.
            if (this.IsVisible)
            {
                System.Console.WriteLine("FormContacts - visibility changed to Visible");
                currentState = ContactFormState.SELECT_CONTACT;
                this.updateContactForm();
                this.UpdateMiscFormElementsVisibility();
                UpdateUpDownScrollButtons();
                
                Global.SpeakCancelCurrentlySpeaking();
                Global.StopAllSounds();
                Global.Speak("Touch the person you want to write to.", false);
                System.Console.WriteLine("FormContacts - visibility changed finished");
            }
            else // not visible
            {
                ScrollToTop();
            }
        }

        public void ScrollToTop()
        {
            // Only resets the row and view; the arrows are not refreshed here, and an empty list
            // leaves the view alone because of the guard in GetPositionFromCurrentRow.
            m_row = 0;
            GetPositionFromCurrentRow();
        }

        private void updateContactForm()
        {
            // Select mode clears the list selection and shows the list border again; delete mode
            // changes the title, colour and spoken prompt but leaves the border as it is.
            if (currentState == ContactFormState.SELECT_CONTACT)
            {
                txtContactsTitle.Content = "Who are you writing to?";
                txtContactsTitle.Foreground = FindResource("DefaultTextColor") as System.Windows.Media.Brush;
                buttonDeleteContact.Visibility = System.Windows.Visibility.Visible;
                ContactList.SelectedValue = null;
                ContactListBorder.Visibility = System.Windows.Visibility.Visible;
            } 
            else if (currentState == ContactFormState.DELETE_CONTACT)
            {
                txtContactsTitle.Content = "Who do you want to delete?";
                txtContactsTitle.Foreground = FindResource("ErrorTextColor") as System.Windows.Media.Brush;
                buttonDeleteContact.Visibility = System.Windows.Visibility.Hidden;
                Global.Speak("Touch the name you want to delete!", false);
            }
         
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            System.Console.WriteLine("FormContacts - Initialized");

            System.Console.WriteLine("FormContacts - Initialization Finished");
        }

        private void OnContactButtonInitialized(object sender, RoutedEventArgs e)
        {
            ImageAndDoubleTextButton theButton = sender as ImageAndDoubleTextButton;

            // Max size per button is one grid cell minus 50 px; a 1200 px wide list gives 1200 / 3
            // - 50 = 350.
            double newWidth = ContactList.ActualWidth / FormContacts.maxHorizontalContacts - 50;
            double newHeight = ContactList.ActualHeight / FormContacts.maxVerticalContacts - 50;

            theButton.MaxHeight = newHeight;
            theButton.MaxWidth = newWidth;


            Global.Log("Initializing ContactButton " + theButton.MyText + " to a width of " + newWidth + " and a height of " + newHeight + ".", false, ProgramSettings.LogLevels.TRACE);

            string email = theButton.MySubText; 
            string origEmail = theButton.MySubText;

            if (email.Length < minEmailLength)
            {
                // For a 20-character email, i runs from 20 to 24: even i appends and odd i
                // prepends, giving 3 trailing and 2 leading spaces and a length of 25. Emails of
                // 25 or more characters are left unchanged.
                for (int i = email.Length; i < minEmailLength; i++)
                {
                    if (i % 2 == 0)
                        email += " ";
                    else
                        email = " " + email;
                }
                theButton.MySubText = email;

                // The name is set only for short emails: "buttonContact" plus the part before '@'
                // with non-word characters and digits removed, so "jo.doe42@x" becomes
                // "buttonContactjodoe". With no '@' it stays "buttonContact".
                theButton.Name = "buttonContact";
                string trimEmail = email.Trim();
                int ind = trimEmail.IndexOf('@');
                if (ind > -1)
                {
                    string emailName = trimEmail.Substring(0, ind);
                    Regex rgx = new Regex("\\W|[0-9]");
                    emailName = rgx.Replace(emailName, "");

                    theButton.Name += emailName;
                }
            }

            // A null name counts as empty. Named contacts get a padded name and a tooltip with the
            // name. Unnamed ones get a tooltip with the unpadded email.
            string name = theButton.MyText;
            if ( name == null )
                name = "";

            if (name != "")
            {
                theButton.ToolTip = "Click here to select " + name;
                if (name.Length < minNameLength)
                {
                    for (int i = name.Length; i < minNameLength; i++)
                    {
                        if (i % 2 == 0)
                            name += " ";
                        else
                            name = " " + name;
                    }
                    theButton.MyText = name;
                }
            }
            else
                theButton.ToolTip = "Click here to write to " + origEmail;
        }

        public void OnContactButtonClicked(object sender, RoutedEventArgs e)
        {
            // The button's sub text may have been padded, so it is trimmed before it is compared
            // with each Contact.Email; the loop stops at the first match.
            ImageAndDoubleTextButton theButton = sender as ImageAndDoubleTextButton;

            foreach (Contact c in m_contacts)
            {
                if (c.Email.Equals( theButton.MySubText.Trim() ))
                {
                    // The confirmation dialog shows the contact's image if the file exists and a
                    // question mark otherwise. The contact is deleted only on Yes, and either way
                    // the form returns to select mode.
                    if (currentState == ContactFormState.DELETE_CONTACT)
                    {
                        string prompt = "";
                        if (c.Name != null && c.Name != "")
                            prompt = "Do you want to DELETE " + c.Name + "?";
                        else
                            prompt = "Do you want to DELETE this contact: " + c.Email + "?";

                        Global.Log("FormContacts - OnContactButtonClicked - User has selected " + c.Email + " in delete mode.", false, ProgramSettings.LogLevels.INFO);

                        DialogPrompt dlg;
                        if (File.Exists(c.ImagePath))
                            dlg = new DialogPrompt(new BitmapImage(new Uri(c.ImagePath)), prompt, "Yes", "No", true);
                        else
                            dlg = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), prompt, "Yes", "No", true);

                        dlg.ShowDialog();

                        if ( dlg.AnswerToPromptIsYes)
                        {
                            Global.DeleteContactForCurrentUser(c, true);
                        }

                        currentState = ContactFormState.SELECT_CONTACT;
                        updateContactForm();
                        break;
                    }
                    else if (currentState != ContactFormState.SELECT_CONTACT)
                        break;

                    Global.Log("FormContacts - OnContactButtonClicked - User has selected " + c.Email, false, ProgramSettings.LogLevels.INFO);

                    // Mailing-list contacts need an extra confirmation; answering No returns with
                    // the form unchanged.
                    if (c.WarnThisContactIsAMailingList)
                    {
                        DialogPrompt dlg = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/alert.png")), "Your message to " + c.Name +  " will be public and go to everyone on the list.\n\nDo you want write to this mailing list?", "Yes", "No" );

                        dlg.ShowDialog();

                        if (!dlg.AnswerToPromptIsYes)
                            return;
                    }

                    // The grid stays hidden while the modal compose dialog is open. It is shown
                    // again afterwards so it is ready the next time, and then the contacts window
                    // itself is hidden.
                    FormContactsGrid.Visibility = Visibility.Hidden;
                    FormTypeOrVoicemail emailing = new FormTypeOrVoicemail(c, null);

                    emailing.ShowDialog();
                    FormContactsGrid.Visibility = Visibility.Visible;
                    Global.ContactsForm.Hide();

                    break;
                }
            }
        }

        //need to scroll to a newly created contact so the user will see it
        public void ScrollToNewContact(string email)
        {
            try
            {
                // If the looked-up contact is not found in ContactList.Items, index is -1 and
                // nothing scrolls. Any exception is logged rather than thrown.
                Contact c = Contacts.getContact(email, Global.CurrentUserData.UserDirectoryPath);
                int index = ContactList.Items.IndexOf(c);
                if (index > -1)
                {
                    // Index 7 gives row 7 / 3 = 2. If that is the last row, m_row is moved back
                    // one after the scroll, so the two visible rows are the last two and the down
                    // arrow stays hidden.
                    m_row = index / FormContacts.maxHorizontalContacts;
                    GetPositionFromCurrentRow();
                    if (m_row == NumberOfContactRows - 1)
                    {
                        m_row--;
                        if (m_row < 0)
                            m_row = 0;
                    }

                    UpdateUpDownScrollButtons();
                }
            }
            catch (Exception e)
            {
                Global.Log("FormContacts - ScrollToNewContact - Error while trying to scroll to the contact " + email + ". Error = " + e.Message, true);
            }

        }

        /// <summary>
        /// The up arrow shows when m_row &gt; 0, and the title then shrinks to one grid row to make
        /// room for it. The down arrow shows only while rows exist below the two visible ones; with
        /// 5 rows that is m_row 0 to 2.
        /// </summary>
        private void UpdateUpDownScrollButtons()
        {
            if (NumberOfContactRows > 0)
                Global.Log("FormContacts - UpdateUpDownScrollButtons - Current Row is " + m_row + " / " + (NumberOfContactRows - 1), false, ProgramSettings.LogLevels.TRACE);
            else
                Global.Log("FormContacts - UpdateUpDownScrollButtons - Current Row is " + m_row + " / 0", false, ProgramSettings.LogLevels.TRACE);

            if (m_row > 0)
            {
                this.buttonTextBoxUp.Visibility = System.Windows.Visibility.Visible;
                Grid.SetRowSpan(vbTitleText, 1);
            }
            else
            {               
                this.buttonTextBoxUp.Visibility = System.Windows.Visibility.Hidden;
                Grid.SetRowSpan(vbTitleText, 2);
            }

            if (m_row < NumberOfContactRows - 2)
            {
                this.buttonTextBoxDown.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.buttonTextBoxDown.Visibility = System.Windows.Visibility.Hidden;
            }  
        }


        private void UpdateMiscFormElementsVisibility()
        {
           
            Console.WriteLine("FormContacts - updateContactScrollButtons");

            // noContactsBox shows only when there are no contacts. The delete button follows the
            // mode in the same way as updateContactForm.
            if (m_contacts.Count == 0)
                this.noContactsBox.Visibility = System.Windows.Visibility.Visible;
            else
                this.noContactsBox.Visibility = System.Windows.Visibility.Hidden;

            if (currentState == ContactFormState.DELETE_CONTACT)
            {
                buttonDeleteContact.Visibility = System.Windows.Visibility.Hidden;  
                return;
            }
            else
            {
                buttonDeleteContact.Visibility = System.Windows.Visibility.Visible;
            }

        }


        private void ScrollTwoRowsDown()
        {
            // m_row jumps by 3 and is clamped to the last row, and that row is scrolled into view.
            // ScrollIntoView scrolls only as far as needed, so the target ends up as the lower
            // visible row, and m_row is then decremented to name the upper one. With 6 rows from
            // row 0: 3, scroll, then 2, showing rows 2 and 3.
            if (m_row < NumberOfContactRows - 1)
            {
                this.m_row += 3;

                if (m_row > NumberOfContactRows - 1)
                    m_row = NumberOfContactRows - 1;

                GetPositionFromCurrentRow();

                m_row--;

                UpdateUpDownScrollButtons();

            }
        }

        private void ScrollTwoRowsUp()
        {

            // Scrolling up brings the target row to the top edge, so m_row needs no adjustment
            // after the move; it is clamped at 0.
            if (m_row > 0)
            {
                this.m_row -= 2;

                if (m_row < 0)
                    m_row = 0;

                GetPositionFromCurrentRow();

                UpdateUpDownScrollButtons();
            }
        }

        public void UpdateCurrentRowWhenContactDeletedDelegate ()
        {
            Global.Log("FormContacts - UpdateCurrentRowWhenContactDeletedDelegate - called to update the current row when a Contact has been deleted.", false, ProgramSettings.LogLevels.TRACE);
            // just in case the last contact was deleted --> would result in a position 1 element past the end of the listbox
            if (m_row >= NumberOfContactRows - 1)
                m_row--;
            if (m_row < 0)
                m_row = 0;

            UpdateListboxDelegate();
        }

        private void GetPositionFromCurrentRow()
        {
            // Scrolls the first item of row m_row into view. m_row must lie between 0 and
            // NumberOfContactRows - 1, or the Items indexer is out of range. The guard skips an
            // empty list, where Items[0] would not exist.
            if (NumberOfContactRows > 0)
            {
                Global.Log("FormContacts - GetPositionFromCurrentRow - Current Row is = " + m_row + " / " + (NumberOfContactRows - 1), false);
                int index = m_row * FormContacts.maxHorizontalContacts;
                ContactList.ScrollIntoView(ContactList.Items[index]);
            }
        }

        private void buttonUp_Click(object sender, RoutedEventArgs e)
        {
            ScrollTwoRowsUp();
        }
        private void buttonDown_Click(object sender, RoutedEventArgs e)
        {
            ScrollTwoRowsDown();
        }

        private void buttonNewContact_Clicked(object sender, RoutedEventArgs e)
        {
            if (currentState == ContactFormState.DELETE_CONTACT)
            {
                currentState = ContactFormState.SELECT_CONTACT;
                updateContactForm();
            }

            FormContactsGrid.Visibility = Visibility.Hidden;
            DialogNewContact NewContact = new DialogNewContact();
            NewContact.ShowDialog();
            FormContactsGrid.Visibility = Visibility.Visible;
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            currentState = ContactFormState.DELETE_CONTACT;
            updateContactForm();

        }

        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the form in select mode, hides the contacts and emails windows, and brings
            // the main menu to the front.
            currentState = ContactFormState.SELECT_CONTACT;
            this.Hide();
            Global.EmailsForm.Hide();
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();

        }


        private void buttonGoBack_Click(object sender, RoutedEventArgs e)
        {
            // Setting Topmost to true and then back to false brings the emails window to the front
            // without leaving it always on top.
            currentState = ContactFormState.SELECT_CONTACT;
            this.Hide();
            Global.EmailsForm.Show();
            Global.EmailsForm.Topmost = true;
            Global.EmailsForm.Topmost = false;

        }

        /// <summary>
        /// Total number of rows contained in ContactList object
        /// </summary>
        public int NumberOfContactRows
        {
            get
            {
                // A partial last row counts as a row: 7 contacts give ceil(7 / 3) = 3 rows, and 0
                // contacts give 0.
                return (int)Math.Ceiling((double)ContactList.Items.Count / FormContacts.maxHorizontalContacts);
            }
        }
        public int NumberOfContacts
        {
            get
            {
                return ContactList.Items.Count;
            }
        }
        /// <summary>
        /// User can press a key to hear options for this screen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key cancels current speech and sounds and repeats the screen's prompt.
            Global.SpeakCancelCurrentlySpeaking();
            Global.StopAllSounds();
            Global.Speak("Touch the person you want to write to.", false );
        }

    }
}
