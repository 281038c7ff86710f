using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FenveRen.Keyboards;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for App.xaml. Startup makes the program folders, the server branch and
    /// version, the screen size and the debug form, then runs Install's licence and user setup on
    /// its background worker. When that completes, the worker threads are let go, the user logs
    /// in and the main menu is shown.
    /// </summary>
    public partial class App : Application
    {
        private Install m_install = null;
        private System.Windows.Forms.Timer m_idleTimer = null;
        private string m_chosenUserDirectory = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Install.CreateAllProgramDirectories();
            Global.InitializeGlobalServerBranchAndVersionSettings();

            // The launcher starts FenveRen again with the reason as its only argument.
            if (e.Args.Length > 0)
            {
                if (e.Args[0] == ProgramSettings.FENVEREN_RESTARTED_FROM_NEWUPDATE)
                {
                    Global.Log("App - FenveRen was restarted by the launcher after an update.");
                }
                else if (e.Args[0] == ProgramSettings.FENVEREN_RESTARTED_FROM_CRASH)
                {
                    Global.Log("App - FenveRen was restarted by the launcher after a crash.", true);
                }
                else if (e.Args[0] == ProgramSettings.FENVEREN_RESTARTED_FROM_RESTART)
                {
                    Global.Log("App - FenveRen was restarted by the launcher.");
                }
            }

            // ScaleWidthFactor and ScaleHeightFactor divide these by 1024 and 768.
            Global.ScreenWidth = SystemParameters.PrimaryScreenWidth;
            Global.ScreenHeight = SystemParameters.PrimaryScreenHeight;

            // Made now but shown only on Ctrl + tilde; several screens call Show on it directly.
            Global.DebugForm = new FormDebug();

            if (!Global.LoadProgramSettings() && Global.CurrentProgramSettings == null)
            {
                // An unreadable settings file leaves no settings, and Install needs the licence in them.
                DialogSinglePrompt prompt = new DialogSinglePrompt(new BitmapImage(new Uri("pack://application:,,,/Images/alert.png")), "Could not load the program settings!\nPlease run FenveRenConfigure.", "OK");
                prompt.ShowDialog();
                Shutdown();
                return;
            }
            m_install = new Install(Global.CurrentProgramSettings.LicenseSerialNumber, Global.CurrentProgramSettings.GetLicensePassword());
            m_install.Complete += new EventHandler(install_Complete);
            m_install.Start();
        }

        /// <summary>
        /// Runs on the UI thread when Install's worker ends. INSTALL_OK and the two BUT_CONTINUE
        /// results go on; any other result shows why and ends the program.
        /// </summary>
        private void install_Complete(object sender, EventArgs e)
        {
            Install.InstallReturnValues result = m_install.m_returnValue;
            if (result != Install.InstallReturnValues.INSTALL_OK &&
                result != Install.InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_NETWORK_ERROR &&
                result != Install.InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_EXPIRED)
            {
                Global.Log("App - Install failed with " + result.ToString() + ". " + m_install.m_errorString, true);
                // Several results leave m_errorString empty; their name is shown then.
                string message = (m_install.m_errorString != "") ? m_install.m_errorString : result.ToString();
                DialogSinglePrompt prompt = new DialogSinglePrompt(new BitmapImage(new Uri("pack://application:,,,/Images/alert.png")), message, "OK");
                prompt.ShowDialog();
                Global.ShutDown(false, true);
                return;
            }

            // The worker threads started by Install wait for these. They also serve the users
            // that are not logged in, so they go on while the login screens wait.
            Global.threadEmailWaitEvent.Set();
            Global.threadAdminEmailWaitEvent.Set();
            Global.threadPOSTWaitEvent.Set();
            Global.threadPOSTLowPriorityWaitEvent.Set();

            m_idleTimer = new System.Windows.Forms.Timer();
            m_idleTimer.Interval = 5000;
            m_idleTimer.Tick += new EventHandler(m_idleTimer_Tick);
            m_idleTimer.Start();

            if (Global.MultiUser)
            {
                Global.CurrentUserData = LogInMultiUser();
            }
            else
            {
                // The only user directory there is.
                Global.CurrentUserData = Global.LoadUserData("");
            }

            Install.Login();
            Global.CreateObjects();
            Global.CurrentProgramState = ProgramState.UserLoggedIn;
            Global.MainmenuForm = new FormMainMenu();
            Global.MainmenuForm.Show();
        }

        /// <summary>
        /// Idle time is measured by Global.ComputerIsIdle. A multi-user that is idle is logged out,
        /// and an idle program with an update or a restart pending is restarted, both through
        /// Global.ShutDown and the launcher, which starts FenveRen again.
        /// </summary>
        void m_idleTimer_Tick(object sender, EventArgs e)
        {
            if (!Global.ComputerIsIdle())
            {
                return;
            }
            if (Global.MultiUser && Global.CurrentUserData != null)
            {
                Global.Log("App - The user was idle too long, logging out...");
                Global.ShutDown(false, false);
            }
            else if (Global.IsFenveRenRestartRequired() && Global.OkayToRestartAndUpdate)
            {
                Global.Log("App - Idle with an update or a restart pending, restarting...");
                Global.ShutDown(false, false);
            }
        }

        /// <summary>
        /// Shows the touch-to-begin screen and the name questions until a user is loaded. The
        /// guest text on the first screen loads the guest account instead.
        /// </summary>
        private UserData LogInMultiUser()
        {
            UserData user = null;
            while (user == null)
            {
                Global.LoginForm = new FormLogin();
                if (Global.CurrentProgramSettings.DisableGuestLogin)
                {
                    Global.LoginForm.textBlockGuestLogin.Visibility = Visibility.Collapsed;
                }
                Global.LoginForm.ShowDialog();
                bool useGuestAccount = Global.LoginForm.UseGuestAccount;
                Global.LoginForm = null;

                if (useGuestAccount)
                {
                    user = Global.LoadUserData(ProgramSettings.USER_DIRECTORY + Global.CurrentProgramSettings.GUEST_USER_DIRECTORY);
                }
                else
                {
                    string userDirectory = AskForUserDirectory();
                    if (userDirectory != null)
                    {
                        user = Global.LoadUserData(userDirectory);
                    }
                }
            }
            return user;
        }

        /// <summary>
        /// Asks for the first letter of the last name, then shows the users whose directory name
        /// ("Last,First") starts with it. Returns the directory of the user touched, or null.
        /// </summary>
        private string AskForUserDirectory()
        {
            int textPixelWidth = (int)(Global.ScreenWidth * 0.8);

            // A key of the on-screen keyboard types its letter into this box and closes the
            // question; a key of a real keyboard closes it and leaves its name in Answer.
            TextBox letterTextBox = new TextBox();
            QwertyKeyboard keyboard = new QwertyKeyboard();
            keyboard.TextBoxThatAcceptsKeyboardOutput = letterTextBox;
            DialogAnimatedLoginQuestion.Answer = "";
            DialogAnimatedLoginQuestion letterQuestion = new DialogAnimatedLoginQuestion(keyboard, null, "Touch the first letter of your last name.", 0, "Touch the first letter of your last name.", textPixelWidth);
            letterQuestion.ShowDialog();

            string letter = letterTextBox.Text;
            if (letter == "" && DialogAnimatedLoginQuestion.Answer.Length == 1)
            {
                letter = DialogAnimatedLoginQuestion.Answer;
            }
            if (letter == "")
            {
                return null;
            }

            WrapPanel nameButtons = new WrapPanel();
            nameButtons.HorizontalAlignment = HorizontalAlignment.Center;
            foreach (string userDirectory in Global.GetUserDirectories())
            {
                string userName = ProgramSettings.UserNameFromUserDirectory(userDirectory);
                if (userName.StartsWith(letter, StringComparison.OrdinalIgnoreCase))
                {
                    TextButton nameButton = new TextButton();
                    nameButton.MyText = userName;
                    nameButton.StringData = userDirectory;
                    nameButton.Width = 300 * Global.ScaleWidthFactor();
                    nameButton.Margin = new Thickness(10);
                    nameButton.MyButtonClicked += new RoutedEventHandler(nameButton_MyButtonClicked);
                    nameButtons.Children.Add(nameButton);
                }
            }
            if (nameButtons.Children.Count == 0)
            {
                Global.Log("App - No user's last name starts with " + letter + ".");
                return null;
            }

            Grid namesGrid = new Grid();
            namesGrid.Children.Add(nameButtons);
            m_chosenUserDirectory = null;
            DialogAnimatedLoginQuestion nameQuestion = new DialogAnimatedLoginQuestion(namesGrid, "Touch your name.", 0, "Touch your name.", textPixelWidth);
            nameQuestion.ShowDialog();
            return m_chosenUserDirectory;
        }

        void nameButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            // The full "Users\Last,First\" directory, so LoadUserData matches only this user.
            m_chosenUserDirectory = ((TextButton)sender).StringData;
            Window.GetWindow((TextButton)sender).Close();
        }
    }
}
