/*
 * A maximized debug window that shows the program version and a timestamped log list, and offers
 * test actions for the current user. From here a user can hide the window, clear the log, erase
 * the user's emails, save a number of numbered test emails, raise the flag that asks for an email
 * check, or start the photo screensaver. Each time the window is shown or hidden, the address box
 * is refilled from the current user data, and Escape hides the window without closing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenveRen
{
   /// <summary>
   /// Interaction logic for FormDebug.xaml
   /// </summary>
   public partial class FormDebug : Window
   {
      public FormDebug()
      {
         InitializeComponent();
         // Maximized is set after InitializeComponent, so it takes effect over whatever the markup
         // sets.
         this.WindowState = System.Windows.WindowState.Maximized;

         //--Setup the event handlers
         buttonDebug.Click += new System.Windows.RoutedEventHandler(buttonDebug_Click);
         buttonClearLog.Click += new System.Windows.RoutedEventHandler(buttonClearLog_Click);
         buttonSendEmail.Click += new System.Windows.RoutedEventHandler(buttonSendEmail_Click);
         buttonClearEmails.Click += new System.Windows.RoutedEventHandler(buttonClearEmails_Click);

         // The version is read once, when the window is built, and is not refreshed later.
         textVersion.Content = Global.GetVersion();

         // IsVisibleChanged fires on hide as well as on show, so the address box is refilled both
         // times.
         this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(FormDebug_IsVisibleChanged);
      }
      //---------------------------------------------------------------
      void buttonClearEmails_Click(object sender, RoutedEventArgs e)
      {
         //--Erase all the emails for the current user
         Global.EraseCurrentUser(Global.CurrentUserData);
      }
      //---------------------------------------------------------------
      void buttonSendEmail_Click(object sender, RoutedEventArgs e)
      {
         // Text that is not a whole number up to 32767, or a value of zero or less, sends nothing.
         short numMessagesToSend;
         short.TryParse(textBoxNumberOfMessagesToSend.Text, out numMessagesToSend);
         for (int i = 0; i < numMessagesToSend; i++)
         {
            EmailToSend emailToSend = new EmailToSend(false, textBoxEmailAddressToSendTo.Text + i, textBoxEmailAddressToSendTo.Text, Convert.ToString(i), Convert.ToString(i), null,
               Global.CurrentUserData.UserDirectoryPath);
            // Each email is saved as soon as it is built, so an exception partway through keeps
            // the emails already saved.
            emailToSend.Save();
         }
      }
      //---------------------------------------------------------------
      void FormDebug_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         // With no user loaded, the box keeps its previous text instead of throwing.
         if (Global.CurrentUserData != null)
            textBoxEmailAddressToSendTo.Text = Global.CurrentUserData.EmailAddress;
      }
      //---------------------------------------------------------------
      public void UpdateLogListbox(String msg)
      {
         // DateTime.Now.ToString() uses the current culture's date and time format.
         listboxLog.Items.Add(System.DateTime.Now.ToString() + " - " + msg);
         // The item just added is the last one, so Count is at least 1 and the index is valid.
         listboxLog.ScrollIntoView(listboxLog.Items[listboxLog.Items.Count - 1]);
      }
      //---------------------------------------------------------------
      private void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
      {
         // Hide keeps the window object alive, so the same instance can be shown again with its
         // log intact.
         if (e.Key == System.Windows.Input.Key.Escape)
            Hide();
      }
      //---------------------------------------------------------------
      private void buttonClearLog_Click(object sender, RoutedEventArgs e)
      {
         listboxLog.Items.Clear();
      }
      //---------------------------------------------------------------
      private void buttonDebug_Click(object sender, RoutedEventArgs e)
      {
         Hide();
      }
      //---------------------------------------------------------------
      private void buttonForceEmail_Clicked(object sender, RoutedEventArgs e)
      {
         // Only the shared flag is set here; no email check runs inside this handler.
         Global.CheckEmailNow = true;
      }
      private void buttonScreensaver_Click(object sender, RoutedEventArgs e)
      {
         Hide();
         // The window is hidden before the screensaver call, so it does not stay on screen during
         // it.
         Global.RunPhotoScreensaver(false);
      }                 
   }
}
