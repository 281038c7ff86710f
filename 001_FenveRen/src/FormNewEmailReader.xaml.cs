/*
 * Shows one email at a time from a shared collection view, splits a long message into pages, and
 * lets the previous and next buttons step by page within a message or by email at its first or
 * last page. Most of the work goes to static AbstractEmailReader methods. The window passes itself
 * as IEmailReader, so those methods read and write the view, message box, page count and current
 * page through the public properties. After every navigation or collection change,
 * UpdateTextViewingState works out two enum states from the page, page count, email count and view
 * position. UpdateTextViewControls must then run to turn those states into button captions and
 * visibility.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Input;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormNewEmailReader.xaml
    /// </summary>
    public partial class FormNewEmailReader : Window, IEmailReader
    {
        /// <summary>
        /// Line-height offset scaled to the screen. Convert.ToInt16 rounds to the nearest whole
        /// number, so a factor of 1.5 gives 12. It is only exposed through
        /// VerticalOffsetToSubtractFromTextbox for the shared reader code.
        /// </summary>
        int m_verticalOffsetToSubtractFromTextbox = Convert.ToInt16(8 * Global.ScaleHeightFactor());
        /// <summary>
        /// Font size scaled the same way, so a factor of 1.5 gives 48. It is also passed to the
        /// textbox height calculation in the Loaded handler.
        /// </summary>
        double m_textSize = 32 * Global.ScaleHeightFactor();

        /// <summary>
        /// This class reads Offset only in the Loaded handler, when it sizes the message box. A
        /// value set after that is not applied here.
        /// </summary>
        public int Offset
        {
            get { return m_offset; }
            set { m_offset = value; }
        }
        int m_offset = 4;

        Emails m_emailList;
        ICollectionView m_view;
        System.Windows.Controls.RichTextBox m_messageBox;
        /// <summary>
        /// Zero-based page index, shown to the user as index + 1. m_pageCount starts at 0 until the
        /// shared reader code sets it through PageCount, so the label can read "Page 1 of 0" before
        /// then.
        /// </summary>
        int m_currentPage = 0;
        int m_pageCount;
        NextPageVersusNextEmailButtonState m_nextPageButtonTextState =
            NextPageVersusNextEmailButtonState.PrevPageNextPage;
        NextPrevPageEmailButtonVisibilityState m_nextPrevButtonVisibilityState =
            NextPrevPageEmailButtonVisibilityState.ShowBoth;

        /// <summary>
        /// The view comes from the emails form, not from emailList. Moving through emails here
        /// therefore moves that form's current item as well. Nothing is displayed yet, because
        /// display waits for the message box's Loaded event.
        /// </summary>
        public FormNewEmailReader(Emails emailList)
        {
            InitializeComponent();

            this.WindowState = WindowState.Maximized;
            // Hidden until UpdateTextViewControls shows it, which happens only when RunningOnVista
            // is true.
            buttonSpeak.Visibility = Visibility.Collapsed;
            m_view = Global.EmailsForm.View;
            m_messageBox = textBoxMessageBody;

            textBoxMessageBody.Loaded += new RoutedEventHandler(textBoxMessageBody_Loaded);
            textBoxMessageBody.PreviewMouseMove +=new System.Windows.Input.MouseEventHandler(textBoxMessageBody_PreviewMouseMove);
            textBoxMessageBody.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(textBoxMessageBody_PreviewMouseWheel);
            m_emailList = emailList;
            this.DataContext = emailList;

            // OnClosed removes this subscription, so a closed window stops reacting to changes in
            // the list.
            m_emailList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(m_emailList_CollectionChanged);
            
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Removing a new delegate instance works because delegates compare equal when their
            // target and method match.
            m_emailList.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(m_emailList_CollectionChanged);
        }

        void m_emailList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // When the first email arrives in an empty list, the view has no current item. Moving
            // to the first one gives the display call something to show.
            if (m_emailList.Count == 1 && m_view.CurrentItem == null)
            {
                m_view.MoveCurrentToFirst();
            }
            // The flag is true when the current item is the last email in the list, for example
            // position 2 of a 3-email list.
            AbstractEmailReader.DisplayEmailInTextBox(this, m_view.CurrentPosition == m_emailList.Count - 1);
            AbstractEmailReader.MarkCurrentEmailRead(this);
            UpdateTextViewingState(textBoxMessageBody);
            UpdateTextViewControls(textBoxMessageBody);
        }


        void textBoxMessageBody_Loaded(object sender, RoutedEventArgs e)
        {
            // Each time Loaded fires, the reader goes back to the first email.
            m_view.MoveCurrentToFirst();
            // The box height is adjusted before the email is displayed, so the display call that
            // follows works with the final height.
            AbstractEmailReader.SetTextboxHeightToMultipleOfIndividualLineHeight(textBoxMessageBody, m_textSize, m_offset);
            AbstractEmailReader.DisplayEmailInTextBox(this, m_view.CurrentPosition == m_emailList.Count - 1);
            AbstractEmailReader.MarkCurrentEmailRead(this);
            UpdateTextViewingState(textBoxMessageBody);
            UpdateTextViewControls(textBoxMessageBody);
        }

        /// <summary>
        /// Chooses the button captions from the page position. One page gives Email on both
        /// buttons. The first of several pages gives previous Email and next Page. The last page
        /// gives previous Page and next Email. Any middle page gives Page on both. With 3 pages on
        /// index 2, the state is PrevPageNextEmail. A page count of 0 fails the first test and
        /// lands on PrevEmailNextPage.
        /// </summary>
        void UpdateTextViewingState(System.Windows.Controls.RichTextBox messageTextBox) {
            if (m_currentPage == 0 && m_pageCount == 1) {
                m_nextPageButtonTextState = NextPageVersusNextEmailButtonState.PrevEmailNextEmail;
            } else if (m_currentPage == 0) {
                m_nextPageButtonTextState = NextPageVersusNextEmailButtonState.PrevEmailNextPage;
            } else if (m_currentPage == m_pageCount - 1) {
                m_nextPageButtonTextState = NextPageVersusNextEmailButtonState.PrevPageNextEmail;
            } else {
                m_nextPageButtonTextState = NextPageVersusNextEmailButtonState.PrevPageNextPage;
            }

            // The tests run in order, so an empty list wins over everything. Otherwise: one email
            // with one page hides both buttons, the first page of the first email shows only next,
            // and the last page of the last email shows only previous. A single email of 3 pages
            // on page 0 gives ShowNextOnly, because its view position is 0.
            if (m_emailList.Count == 0) {
                m_nextPrevButtonVisibilityState = NextPrevPageEmailButtonVisibilityState.ShowNoneNoEmails;
            } else if (m_emailList.Count == 1 && m_pageCount == 1) {
                m_nextPrevButtonVisibilityState = NextPrevPageEmailButtonVisibilityState.ShowNone;
            } else if (m_view.CurrentPosition == 0 && m_currentPage == 0) {
                m_nextPrevButtonVisibilityState = NextPrevPageEmailButtonVisibilityState.ShowNextOnly;
            } else if (m_view.CurrentPosition == m_emailList.Count - 1 && m_currentPage == m_pageCount - 1) {
                m_nextPrevButtonVisibilityState = NextPrevPageEmailButtonVisibilityState.ShowPreviousOnly;
            } else {
                m_nextPrevButtonVisibilityState = NextPrevPageEmailButtonVisibilityState.ShowBoth;
            }
        }

        void UpdateTextViewControls(System.Windows.Controls.RichTextBox messageTextBox)
        {
            switch (m_nextPageButtonTextState) {
                case NextPageVersusNextEmailButtonState.PrevEmailNextEmail:
                    buttonNextPage.MyText2 = "Email";
                    buttonPreviousPage.MyText2 = "Email";
                    break;
                case NextPageVersusNextEmailButtonState.PrevEmailNextPage:
                    buttonNextPage.MyText2 = " Page";
                    buttonPreviousPage.MyText2 = "Email";
                    break;
                case NextPageVersusNextEmailButtonState.PrevPageNextEmail:
                    buttonNextPage.MyText2 = "Email";
                    buttonPreviousPage.MyText2 = " Page";
                    break;
                case NextPageVersusNextEmailButtonState.PrevPageNextPage:
                    buttonNextPage.MyText2 = " Page";
                    buttonPreviousPage.MyText2 = " Page";
                    break;
                default:
                    buttonNextPage.MyText2 = " Page";
                    buttonPreviousPage.MyText2 = " Page";
                    break;
            }

            // Turns the visibility state into control visibility. In every state that has emails,
            // the speak button is shown only on Vista and is never collapsed again. Only
            // ShowNoneNoEmails collapses it.
            switch (m_nextPrevButtonVisibilityState) {
                case NextPrevPageEmailButtonVisibilityState.ShowNoneNoEmails:
                    gridPrevious.Visibility = Visibility.Collapsed;
                    gridNext.Visibility = Visibility.Collapsed;
                    buttonReply.Visibility = Visibility.Collapsed;
                    buttonSpeak.Visibility = Visibility.Collapsed;
                    labelNoMessagesBox.Visibility = Visibility.Visible;
                    textboxPageNumberString.Visibility = Visibility.Collapsed;
                    break;
                case NextPrevPageEmailButtonVisibilityState.ShowNone:
                    gridPrevious.Visibility = Visibility.Collapsed;
                    gridNext.Visibility = Visibility.Collapsed;
                    buttonReply.Visibility = Visibility.Visible;
                    if (Global.RunningOnVista())
                    {
                         buttonSpeak.Visibility = Visibility.Visible;
                    }
                    labelNoMessagesBox.Visibility = Visibility.Collapsed;
                    textboxPageNumberString.Visibility = Visibility.Collapsed;
                    break;
                case NextPrevPageEmailButtonVisibilityState.ShowNextOnly:
                    gridPrevious.Visibility = Visibility.Collapsed;
                    gridNext.Visibility = Visibility.Visible;
                    if (Global.RunningOnVista()) {
                        buttonSpeak.Visibility = Visibility.Visible;
                    }
                    buttonReply.Visibility = Visibility.Visible;
                    labelNoMessagesBox.Visibility = Visibility.Collapsed;
                    textboxPageNumberString.Visibility = Visibility.Visible;
                    break;
                case NextPrevPageEmailButtonVisibilityState.ShowPreviousOnly:
                    gridPrevious.Visibility = Visibility.Visible;
                    gridNext.Visibility = Visibility.Collapsed;
                    if (Global.RunningOnVista())
                    {
                        buttonSpeak.Visibility = Visibility.Visible;
                    }
                    buttonReply.Visibility = Visibility.Visible;
                    labelNoMessagesBox.Visibility = Visibility.Collapsed;
                    textboxPageNumberString.Visibility = Visibility.Visible;
                    break;
                case NextPrevPageEmailButtonVisibilityState.ShowBoth:
                    gridPrevious.Visibility = Visibility.Visible;
                    gridNext.Visibility = Visibility.Visible;
                    if (Global.RunningOnVista())
                    {
                        buttonSpeak.Visibility = Visibility.Visible;
                    }
                    buttonReply.Visibility = Visibility.Visible;
                    labelNoMessagesBox.Visibility = Visibility.Collapsed;
                    textboxPageNumberString.Visibility = Visibility.Visible;
                    break;
                default:
                    gridPrevious.Visibility = Visibility.Visible;
                    gridNext.Visibility = Visibility.Visible;
                    if (Global.RunningOnVista())
                    {
                        buttonSpeak.Visibility = Visibility.Visible;
                    }
                    buttonReply.Visibility = Visibility.Visible;
                    labelNoMessagesBox.Visibility = Visibility.Collapsed;
                    textboxPageNumberString.Visibility = Visibility.Visible;
                    break;
            }

            // This overrides the page-label visibility set in the switch and depends only on the
            // email count. With one single-page email, the label still shows "Page 1 of 1".
            textboxPageNumberString.Text = "Page " + (m_currentPage + 1) + " of " + m_pageCount;
            if (m_emailList.Count > 0)
            {
                textboxPageNumberString.Visibility = Visibility.Visible;
            }
            else
            {
                textboxPageNumberString.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// On the first page, the current email is marked read and the reader moves to the previous
        /// email. Otherwise it goes back one page. The captions are then recalculated for the new
        /// position.
        /// </summary>
        public void buttonPreviousEmail_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            if (m_currentPage == 0)
            {
                AbstractEmailReader.MarkCurrentEmailRead(this);
                AbstractEmailReader.buttonPreviousEmail_MyButtonClicked(this);
            }
            else
            {
                AbstractEmailReader.buttonPreviousPage_MyButtonClicked(this);
            }
            UpdateTextViewingState(textBoxMessageBody);
            UpdateTextViewControls(textBoxMessageBody);
        }

        /// <summary>
        /// On the last page (index == count - 1), the current email is marked read and the reader
        /// moves to the next email. Otherwise it goes forward one page. If the page count is still
        /// 0, the index 0 never equals -1, so the page path is taken.
        /// </summary>
        public void buttonNextEmail_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            if (m_currentPage == m_pageCount - 1)
            {
                AbstractEmailReader.MarkCurrentEmailRead(this);
                AbstractEmailReader.buttonNextEmail_MyButtonClicked(this);
            }
            else
            {
                AbstractEmailReader.buttonNextPage_MyButtonClicked(this);
            }
            UpdateTextViewingState(textBoxMessageBody);
            UpdateTextViewControls(textBoxMessageBody);
        }

        public void buttonAccept_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.buttonAccept_MyButtonClicked(this);
        }

        public void buttonIgnore_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.buttonIgnore_MyButtonClicked(this);
        }

        /// <summary>
        /// The current email is marked read before the window closes. Closing also triggers
        /// OnClosed, which unsubscribes from the list. The main menu is shown and activated, and
        /// the emails form is hidden.
        /// </summary>
        void buttonHome_Click(object sender, RoutedEventArgs e) {
            AbstractEmailReader.MarkCurrentEmailRead(this);
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();
            Global.EmailsForm.Hide();
            this.Close();
        }

        public void buttonReply_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.buttonReply_MyButtonClicked(this);
        }

        public void buttonSpeak_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.buttonSpeak_MyButtonClicked(this);
        }

        public void ImageThumbnail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AbstractEmailReader.ImageThumbnail_MouseDown(sender, e);
        }

        public void voicemailButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.voicemailButton_MyButtonClicked(sender, e, this);
        }

        public void voicemailButtonImageOnLeft_MyButtonClicked(object sender, RoutedEventArgs e) {
            AbstractEmailReader.voicemailButtonImageOnLeft_MyButtonClicked(sender, e, this);
        }

        /// <summary>
        /// Marks the email read before handing the click to the shared photo handler.
        /// </summary>
        public void photoButton_MyButtonClicked(object sender, RoutedEventArgs e) {
            AbstractEmailReader.MarkCurrentEmailRead(this);
            AbstractEmailReader.photoButton_MyButtonClicked(sender, e);
        }

        /// <summary>
        /// Marks the email read before handing the click to the shared link handler.
        /// </summary>
        public void urlButton_MyButtonClicked(object sender, RoutedEventArgs e) {
            AbstractEmailReader.MarkCurrentEmailRead(this);
            AbstractEmailReader.urlButton_MyButtonClicked(sender, e);
        }

        public void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            AbstractEmailReader.HandleRequestNavigate(sender, e);
        }

        /// <summary>
        /// Marking the tunnelling preview event as handled stops the RichTextBox from acting on
        /// mouse movement, such as drag selection.
        /// </summary>
        void textBoxMessageBody_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Swallowing the wheel event stops the box from scrolling away from the page the paging
        /// code placed in view.
        /// </summary>
        void textBoxMessageBody_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The shared reader code uses the properties below to read and change this window's state
        /// through IEmailReader.
        /// </summary>
        public ICollectionView View
        {
            get { return m_view; }
            set { m_view = value; }
        }
        public Emails EmailList
        {
            get { return m_emailList; }
            set { m_emailList = value; }
        }
        public double TextSize
        {
            get { return m_textSize; }
            set { m_textSize = value; }
        }
        public int VerticalOffsetToSubtractFromTextbox
        {
            get { return m_verticalOffsetToSubtractFromTextbox; }
            set { m_verticalOffsetToSubtractFromTextbox = value; }
        }
        public System.Windows.Controls.RichTextBox MessageBox
        {
            get { return m_messageBox; }
            set { m_messageBox = value; }
        }
        /// <summary>
        /// Read-only access to the root grid defined in XAML.
        /// </summary>
        public System.Windows.Controls.Grid MainGrid
        {
            get { return mainGrid; }
        }
        public int PageCount
        {
            get { return m_pageCount; }
            set { m_pageCount = value; }
        }
        public int CurrentPage
        {
            get { return m_currentPage; }
            set { m_currentPage = value; }
        }
        
        /// <summary>
        /// Says, for each of the previous and next buttons, whether it moves by page or by email.
        /// UpdateTextViewControls shows this as the button's second caption line.
        /// </summary>
        public enum NextPageVersusNextEmailButtonState {
            PrevPageNextPage, 
            PrevEmailNextPage,
            PrevPageNextEmail,
            PrevEmailNextEmail
        };

        /// <summary>
        /// ShowNoneNoEmails differs from ShowNone in three ways: it also hides reply and speak, and
        /// it shows the no-messages label.
        /// </summary>
        public enum NextPrevPageEmailButtonVisibilityState {
            ShowBoth,
            ShowPreviousOnly,
            ShowNextOnly,
            ShowNone,
            ShowNoneNoEmails
        };
    }
}
