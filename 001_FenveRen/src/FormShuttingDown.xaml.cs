/*
 * Full-screen farewell window that stays up until the program is ready to close it. The
 * constructor picks the message from the shutdown mode and prepares a timer that Loaded starts. In
 * single-user mode Loaded also calls POSTing_Finish, and each tick closes the window once
 * POSTing_IsDone reports true or MultiUser is set. Pressing Shift, or confirming the prompt shown
 * by a click on the viewbox, calls Global.ShutDown(true, true) instead of waiting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormShuttingDown.xaml
    /// </summary>
    public partial class FormShuttingDown : Window
    {
        /// <summary>
        /// Created in the constructor and started only from Loaded, so no tick can close the window
        /// before it has been shown.
        /// </summary>
        Forms.Timer m_shutdownTimer = null;

        public FormShuttingDown()
        {
            InitializeComponent();

            this.WindowState = WindowState.Maximized;

            if (Global.CurrentProgramSettings != null)
            {
                // Both exit modes show the same short text, and any other mode adds the line
                // saying the computer is turning off. With no settings object the text keeps
                // whatever the XAML gives it.
                switch (Global.CurrentProgramSettings.ShutDownMode)
                {
                    case ProgramSettings.ShutDownOptions.ExitToWindows:
                        this.textBoxShutdown.Text = "Thank you for using FenveRen.";
                        break;
                    case ProgramSettings.ShutDownOptions.GoToLoginScreen:
                        this.textBoxShutdown.Text = "Thank you for using FenveRen.";
                        break;
                    default:
                        this.textBoxShutdown.Text = "Thank you for using FenveRen.\nYour computer is turning off...";
                        break;
                }
            }

            this.Loaded += FormShuttingDown_Loaded;
            this.KeyDown += new KeyEventHandler(FormShuttingDown_KeyDown);

            m_shutdownTimer = new Forms.Timer();
            m_shutdownTimer.Tick +=new EventHandler(m_shutdownTimer_Tick);
            // A Forms.Timer keeps ticking every 3000 ms until stopped, so the close condition is
            // checked again every three seconds, not just once.
            m_shutdownTimer.Interval = 3000;//so the timer will be called after 3 seconds

        }
        void FormShuttingDown_KeyDown(object sender, KeyEventArgs e)
        {
            // Either Shift key skips the wait and goes straight to Global.ShutDown.
            if (e.Key == Key.RightShift || e.Key == Key.LeftShift)
            {
                Global.Log("USERCMD: User held down SHIFT in the logout screen.", false);
                Global.ShutDown(true, true);
            }
            // Ctrl plus the Oem3 key opens the debug form. The equality test means Ctrl must be
            // the only modifier held.
            if (e.Key == Key.Oem3 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Global.DebugForm.Show();
            }
        }
        void m_shutdownTimer_Tick(object sender, EventArgs e)
        {
            // In multi-user mode the window closes on the first tick, about three seconds after
            // loading, without checking POSTing_IsDone.
            if (Global.POSTing_IsDone() || Global.MultiUser)
            {
                m_shutdownTimer.Stop();
                this.Close();
            }
        }
        void FormShuttingDown_Loaded(object sender, RoutedEventArgs e)
        {
            m_shutdownTimer.Start();
            if (!Global.MultiUser)
            {
                Global.POSTing_Finish();
            }
        }

        private void Viewbox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the press does not route on to parent elements.
            e.Handled = true;
            DialogPrompt thePrompt = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png", UriKind.Absolute)), "Are you sure you want to quit FenveRen?");
            thePrompt.ShowDialog();
            // Lets pending Windows Forms messages run after the modal prompt closes and before its
            // answer is acted on.
            System.Windows.Forms.Application.DoEvents();
            if (thePrompt.AnswerToPromptIsYes)
            {
                Global.Log("USERCMD: User clicked the ShutDown icon in the multi-user logout screen.", false);
                Global.ShutDown(true, true);
            }
        }
    }
}
