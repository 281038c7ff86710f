/*
 * Asks the user, by speech in a maximized window, whether to type a message or record a voice mail
 * for a contact, optionally as a reply to an existing email. The voice mail choice hands off to
 * Emails.RecordVoiceMail, while the typing choice opens a modal reply or compose window; either
 * way this window closes afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormTypeOrVoicemail.xaml
    /// </summary>
    public partial class FormTypeOrVoicemail : Window
    {
        private Contact m_contactToWrite;
        private Email m_emailToReplyTo;

        public FormTypeOrVoicemail(Contact contactToWriteTo, Email emailToReplyTo)
        {
            InitializeComponent();
            m_contactToWrite = contactToWriteTo;
            m_emailToReplyTo = emailToReplyTo;
            this.WindowState = System.Windows.WindowState.Maximized;

            this.Loaded += new RoutedEventHandler(FormTypeOrVoicemail_Loaded);
        }
        void FormTypeOrVoicemail_Loaded(object sender, RoutedEventArgs e)
        {
            // Current speech and sounds are stopped first so the prompt is not talked over.
            Global.SpeakCancelCurrentlySpeaking();
            Global.StopAllSounds();
            Global.Speak("Do you want to type or send a voice mail.", false);
        }
        private void buttonVoicemail_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            // The choice buttons are hidden while the recording step runs.
            mainGrid.Visibility = Visibility.Hidden;
            Emails.RecordVoiceMail(m_contactToWrite, m_emailToReplyTo);
            Close();
        }
        public void buttonTypeEmail_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = Visibility.Hidden;

            // A null reply target means a new message, so the compose window opens instead of the
            // reply window.
            if (m_emailToReplyTo != null)
            {
                FormReplyEmail repEmail = new FormReplyEmail(m_contactToWrite, m_emailToReplyTo);
                repEmail.ShowDialog();
            }
            else
            {
                FormComposeEmail comEmail = new FormComposeEmail(m_contactToWrite);
                comEmail.ShowDialog();
            }

            Close();
        }
        /// <summary>
        /// Returns to the main menu by hiding the contacts and emails windows before showing and
        /// focusing it.
        /// </summary>
        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            Global.ContactsForm.Hide();
            Global.EmailsForm.Hide();

            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();

            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key acts as the type button; that handler never reads its sender or event
            // arguments.
            buttonTypeEmail_MyButtonClicked(new Object(), new RoutedEventArgs());
        }
    }
}
