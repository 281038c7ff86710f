/*
 * Shows a maximized window where the user types an email to one contact and sends it. The
 * constructor builds a prompt with the contact's picture and name, scales the layout, and
 * registers the window in Global as the compose form and the current program state; OnClosed
 * undoes those settings. The message box is paged by hand in steps of seven lines: key presses
 * jump to the last page, the page buttons scroll seven lines, and UpdatePageControls redraws the
 * counter and buttons from m_currentPage and m_numberOfPages. Sending appends a footer whose flags
 * are filled from the current user's data, either after the user confirms or, through
 * MessageSendUserIdleTooLong, without asking.
 */
using FenveRen;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;


namespace FenveRen {
    /// <summary>
    /// FormComposeEmail
    /// </summary>
    public partial class FormComposeEmail : System.Windows.Window {
        private Contact m_contactToSendTo;
        /// <summary>
        /// Zero-based index of the page in view. m_numberOfPages below is the index of the last
        /// page, not a count.
        /// </summary>
        private int m_currentPage;
        private int m_numberOfPages;
        /// <summary>
        /// Each tooltip is shown at most once per window, with a sound.
        /// </summary>
        private bool m_showedPreviousPageToolTip;
        private bool m_showedNextPageToolTip;
        // Set by FormReplyEmail: the email this message answers. Null for a new message.
        protected Email m_emailToReplyTo;
        
        public FormComposeEmail(Contact c) {
            this.InitializeComponent();
            this.WindowState = System.Windows.WindowState.Normal;
            this.WindowState = System.Windows.WindowState.Maximized;
            m_contactToSendTo = c;
            Global.DisableContextMenu(this.textBoxMessageBody);
            this.textBoxMessageBody.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.textBoxMessageBody_PreviewKeyDown);
            // The prompt is replaced only when the contact has a name. A null name keeps the
            // prompt from the markup, and an empty name falls back to the address below.
            if (c.Name != null) {
                this.lblPrompt.Document.Blocks.Clear();
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                // The Uri constructor throws on a relative string, so ImagePath must be an
                // absolute path or URI.
                System.Uri myuri = new System.Uri(c.ImagePath);
                img.Source = new System.Windows.Media.Imaging.BitmapImage(myuri);
                System.Windows.Documents.BlockUIContainer blockContainer = new System.Windows.Documents.BlockUIContainer();
                blockContainer.Margin = new System.Windows.Thickness(0, 0, 0, 10);
                blockContainer.Padding = new System.Windows.Thickness(0);
                blockContainer.Child = img;
                System.Windows.Documents.Figure theFigure = new System.Windows.Documents.Figure();
                theFigure.HorizontalAnchor = System.Windows.FigureHorizontalAnchor.ContentRight;
                theFigure.VerticalAnchor = System.Windows.FigureVerticalAnchor.ContentTop;
                theFigure.Padding = new System.Windows.Thickness(0);
                // The picture floats at the top right, a third of the screen wide and high, and
                // the prompt text flows beside it.
                theFigure.Width = new System.Windows.FigureLength(Global.ScreenWidth / 3);
                theFigure.Height = new System.Windows.FigureLength(Global.ScreenHeight / 3);
                theFigure.Blocks.Add(blockContainer);
                System.Windows.Documents.Paragraph p0 = new System.Windows.Documents.Paragraph();
                System.Windows.Documents.Run r;
                System.Windows.Documents.Paragraph p = new System.Windows.Documents.Paragraph();
                p.Margin = new System.Windows.Thickness(0);
                p.Inlines.Add(theFigure);
                r = new System.Windows.Documents.Run("Start typing your message to ");
                r.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                p.Inlines.Add(r);
                string contactName = c.Name;
                if (contactName == "") {
                    contactName = c.Email;
                }
                r = new System.Windows.Documents.Run(contactName);
                r.FontStyle = System.Windows.FontStyles.Italic;
                r.FontWeight = System.Windows.FontWeights.Bold;
                r.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                p.Inlines.Add(r);
                r = new System.Windows.Documents.Run(" below.");
                r.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                p.Inlines.Add(r);
                this.lblPrompt.Document.Blocks.Add(p);
            }
            // Grid width and prompt font scale with screen width, and the message font scales with
            // screen height.
            this.gridScalable.Width = this.gridScalable.Width * Global.ScaleWidthFactor();
            this.promptDocument.FontSize = this.promptDocument.FontSize * Global.ScaleWidthFactor();
            this.textBoxMessageBody.FontSize = this.textBoxMessageBody.FontSize * Global.ScaleHeightFactor();
            // Run once at start so the page controls begin hidden while the message is short or
            // empty.
            this.UpdatePageControls(this.textBoxMessageBody);
            Global.CurrentProgramState = ProgramState.ComposingEmail;
            Global.EmailComposeForm = this;
            Global.WorryAboutDangerousKeys = true;
            Global.OkayToRestartAndUpdate = false;
        }
        
        private void buttonNextPage_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Moves only while a later page exists. The box scrolls seven lines, the same page
            // height that GetNumberOfPages assumes.
            if (m_currentPage < m_numberOfPages) {
                m_currentPage = m_currentPage + 1;
                for (int i = 0; i < 7; i++) {
                    this.textBoxMessageBody.LineDown();
                }
                this.UpdatePageControls(this.textBoxMessageBody);
            }
        }
        
        private void buttonPreviousPage_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Scrolls back seven lines, and the tooltip tells the user how to return to the page
            // being typed.
            if (m_currentPage > 0) {
                for (int i = 0; i < 7; i++) {
                    this.textBoxMessageBody.LineUp();
                }
                m_currentPage = m_currentPage - 1;
                this.UpdatePageControls(this.textBoxMessageBody);
                this.ShowNextPageToolTip();
            }
        }
        
        private void UpdatePageControls(System.Windows.Controls.TextBox T) {
            // Everything is hidden first, so with a single page no paging control stays visible.
            buttonPreviousPage.Visibility = System.Windows.Visibility.Collapsed;
            textboxPageNumberString.Visibility = System.Windows.Visibility.Collapsed;
            buttonNextPage.Visibility = System.Windows.Visibility.Collapsed;
            // LineCount is -1 while the box has no layout yet, and that case is treated as a
            // single page.
            if (T.LineCount >= 0) {
                m_numberOfPages = GetNumberOfPages(T);
            }
            else {
                m_numberOfPages = 0;
            }
            // Controls appear from seven lines on. Example: with 15 lines, m_numberOfPages is 2,
            // and on the last page the counter reads Page 3 of 3 with Previous visible and Next
            // hidden.
            if (m_numberOfPages > 0) {
                if (m_currentPage == 0) {
                    buttonPreviousPage.Visibility = System.Windows.Visibility.Collapsed;
                }
                else {
                    buttonPreviousPage.Visibility = System.Windows.Visibility.Visible;
                }
                textboxPageNumberString.Text = (((("Page " 
                            + (m_currentPage + 1)) 
                            + " of ") 
                            + (m_numberOfPages + 1)));
                textboxPageNumberString.Visibility = System.Windows.Visibility.Visible;
                if (m_currentPage == m_numberOfPages) {
                    buttonNextPage.Visibility = System.Windows.Visibility.Collapsed;
                }
                else {
                    this.ShowNextPageToolTip();
                    buttonNextPage.Visibility = System.Windows.Visibility.Visible;
                }
                this.ShowPreviousPageToolTip();
            }
        }
        
        private int GetNumberOfPages(System.Windows.Controls.TextBox T) {
            // Floor of lines over seven: 0 to 6 lines give 0, 7 to 13 give 1, 14 to 20 give 2.
            return (int)System.Math.Floor(T.LineCount / 7d);
        }
        
        private void textBoxMessageBody_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            System.Windows.Controls.TextBox tb = (sender as System.Windows.Controls.TextBox);
            // PreviewKeyDown runs before the key changes the text, so the page comes from the line
            // count before this keystroke. Typing on an earlier page jumps the counter to the last
            // page.
            m_currentPage = (int)System.Math.Floor(tb.LineCount / 7d);
            this.UpdatePageControls(this.textBoxMessageBody);
        }
        
        private void ShowPreviousPageToolTip() {
            // The flag is set after the first showing, so later calls from UpdatePageControls do
            // nothing.
            if (m_showedPreviousPageToolTip == false) {
                Global.PlayAsyncSound(Global.CurrentProgramPath + "Data\\Sounds\\tooltipnotice.wav");
                textblockToolTip.Text = "You have typed in more than a page of text. To see what you have written before" +
                    ", touch \'Previous Page\'";
                m_showedPreviousPageToolTip = true;
            }
        }
        
        private void ShowNextPageToolTip() {
            if (m_showedNextPageToolTip == false) {
                Global.PlayAsyncSound(Global.CurrentProgramPath + "Data\\Sounds\\tooltipnotice.wav");
                textblockToolTip.Text = "You are reading previously typed pages. Touch \'Next Page\' to return to your typi" +
                    "ng.";
                m_showedNextPageToolTip = true;
            }
        }
        
        protected override void OnClosed(EventArgs e) {
            // Restores the global flags the constructor changed, then returns the program to the
            // logged-in state and drops this window from Global.
            Global.WorryAboutDangerousKeys = false;
            Global.OkayToRestartAndUpdate = true;
            base.OnClosed(e);
            Global.CurrentProgramState = ProgramState.UserLoggedIn;
            Global.EmailComposeForm = null;
        }
        
        private void buttonGoBack_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Asks only when something has been typed. An empty box closes at once.
            if (((textBoxMessageBody.Text.Length > 0) 
                        && (Emails.UserSaysCancelWithoutSavingChanges() == false))) {
                return;
            }
            this.Close();
        }
        
        private void buttonHome_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (((textBoxMessageBody.Text.Length > 0) 
                        && (Emails.UserSaysGoHomeWithoutSavingChanges() == false))) {
                return;
            }
            // Brings the main menu forward and hides the email and contact lists before this
            // window closes.
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();
            Global.EmailsForm.Hide();
            Global.ContactsForm.Hide();
            this.Close();
        }
        
        private void textboxLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) {
            // Any loss of keyboard focus sends focus back to the message box, so keystrokes keep
            // going there.
            textBoxMessageBody.Focus();
        }
        
        private void buttonMessageSend_Click(object sender, System.Windows.RoutedEventArgs e) {
            string recipientName = m_contactToSendTo.Name;
            if (recipientName == "") {
                recipientName = m_contactToSendTo.Email;
            }
            string address = m_contactToSendTo.Email;
            // The typed text is trimmed and the footer template appended, with its flags replaced
            // from the recipient's address and the current user's data.
            string message = (textBoxMessageBody.Text.Trim() + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email w" +
                        "as sent by the very easy-to-use FenveRen Computer System \nFind out how to shar" +
                        "e photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOM" +
                        "IZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE" +
                        " \n", m_contactToSendTo.Email, Global.CurrentUserData.FirstName, Global.CurrentUserData.LastName, Global.CurrentUserData.FullName, Global.CurrentUserData.EmailAddress, Global.CurrentUserData.PublicPassword, Global.CurrentUserData.GetPrivatePassword(), Global.CurrentUserData.UserID));
            // The compose grid is hidden while the confirmation is up. If the user declines, it is
            // shown again below and the window stays open.
            this.mainGrid.Visibility = System.Windows.Visibility.Collapsed;
            if (Emails.UserSaysSendTheMessage(message, recipientName)) {
                // The subject is taken from the finished message body. The reply target passes
                // straight through and is null for a new message.
                Emails.SendTheMessage(recipientName, address, message, Email.getSubjectFromMessageBody(message), true, m_emailToReplyTo);
                this.Close();
            }
            this.mainGrid.Visibility = System.Windows.Visibility.Visible;
        }
        
        /// <summary>
        /// Sends the message as typed, without asking for confirmation, then closes and activates
        /// the email list. It passes false where the confirmed send passes true.
        /// </summary>
        public void MessageSendUserIdleTooLong() {
            string recipientName = m_contactToSendTo.Name;
            if (recipientName == "") {
                recipientName = m_contactToSendTo.Email;
            }
            string address = m_contactToSendTo.Email;
            string message = (textBoxMessageBody.Text.Trim() + Emails.ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email w" +
                        "as sent by the very easy-to-use FenveRen Computer System \nFind out how to shar" +
                        "e photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOM" +
                        "IZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE" +
                        " \n", m_contactToSendTo.Email, Global.CurrentUserData.FirstName, Global.CurrentUserData.LastName, Global.CurrentUserData.FullName, Global.CurrentUserData.EmailAddress, Global.CurrentUserData.PublicPassword, Global.CurrentUserData.GetPrivatePassword(), Global.CurrentUserData.UserID));
            Emails.SendTheMessage(recipientName, address, message, Email.getSubjectFromMessageBody(message), false, m_emailToReplyTo);
            this.Close();
            Global.EmailsForm.Activate();
        }
        
        private void buttonMessageCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Same check as Go Back: the user is asked only when the message box is not empty.
            if (((textBoxMessageBody.Text.Length > 0) 
                        && (Emails.UserSaysCancelWithoutSavingChanges() == false))) {
                return;
            }
            this.Close();
        }
    }
}
