/*
 * Runs the full-screen main menu from which the user opens the email, browser, photo and game
 * windows held in Global, and from which the program is shut down. Clicking a tile stops this
 * window's timers and shows the matching shared form, creating it on first use. When the menu is
 * activated again, it hides those forms, closes the email sub-windows, refreshes the new-email
 * prompt and restarts the idle timer. After four minutes without mouse movement, the idle timer
 * starts the photo screensaver. Other threads report new mail through NewEmailFound, which moves
 * the prompt refresh onto this window's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Speech.Synthesis;

using System.Web;

using System.Windows.Media.Imaging;

namespace FenveRen
{
    public partial class FormMainMenu : Window
    {        
        /// <summary>
        /// Parameterless delegate that NewEmailFound uses to pass UpdateUserInterface to the
        /// dispatcher.
        /// </summary>
        private delegate void NewEmailUpdateDelegate();
        private delegate void PromptRestartProgramDelegate();

        /// <summary>
        /// New-email count as text, set by UpdateUserInterface and placed into the prompt sentence.
        /// </summary>
        private string m_newEmails;
        /// <summary>
        /// Idle timer. StartTimers replaces it on every call. It stays null in multi-user mode,
        /// which is why StopTimers checks for null.
        /// </summary>
        private System.Windows.Forms.Timer m_screenSaverTimer;
        /// <summary>
        /// One-shot timer that stops itself on its first tick, raising the window once about three
        /// seconds after construction.
        /// </summary>
        private System.Windows.Forms.Timer m_bringToFrontTimer;
        private DateTime m_lastActiveTime = DateTime.Now;

        public FormMainMenu()
        {
            InitializeComponent();

            // The menu fills the screen.
            this.WindowState = System.Windows.WindowState.Maximized;

            //set up new email thing
            newEmailBorder.Visibility = System.Windows.Visibility.Hidden;

            // Both shutdown buttons start hidden and the switch reveals one. If no settings are
            // loaded, neither button appears.
            buttonShutdownSingleLine.Visibility = System.Windows.Visibility.Hidden;
            buttonShutdownTwoLine.Visibility = System.Windows.Visibility.Hidden;

            if (Global.CurrentProgramSettings != null)
            {
                switch (Global.CurrentProgramSettings.ShutDownMode)
                {
                    case ProgramSettings.ShutDownOptions.GoToLoginScreen:
                        buttonShutdownSingleLine.Visibility = System.Windows.Visibility.Visible;
                        buttonShutdownSingleLine.MyText = "I'm Done ";
                        break;
                    case ProgramSettings.ShutDownOptions.ExitToWindows:
                        buttonShutdownSingleLine.Visibility = System.Windows.Visibility.Visible;
                        buttonShutdownSingleLine.MyText = "     Exit     ";
                        break;
                    case ProgramSettings.ShutDownOptions.ShutDownComputer:
                        buttonShutdownTwoLine.Visibility = System.Windows.Visibility.Visible;
                        buttonShutdownTwoLine.MyText = " Turn Off ";
                        buttonShutdownTwoLine.MyText2 = "Computer";
                        break;
                    default:
                        buttonShutdownTwoLine.Visibility = System.Windows.Visibility.Visible;
                        buttonShutdownTwoLine.MyText = " Turn Off ";
                        buttonShutdownTwoLine.MyText2 = "FenveRen";
                        break;
                }
            }

            m_bringToFrontTimer = new System.Windows.Forms.Timer();
            m_bringToFrontTimer.Tick += (m_bringToFrontTimer_Tick);
            // Interval is in milliseconds, so 3000 is three seconds.
            m_bringToFrontTimer.Interval = 3000;
            m_bringToFrontTimer.Start();
                
            Global.Log("FormMainMenu finished construction", false, ProgramSettings.LogLevels.TRACE);
        }

        /// <summary>
        /// Setting Topmost to true and then false lifts the window above the others without leaving
        /// it pinned on top. This is skipped in multi-user mode.
        /// </summary>
        private void m_bringToFrontTimer_Tick(object sender, EventArgs e)
        {
            if (!Global.MultiUser)
            {
                Topmost = true;
                Topmost = false;
            }

            m_bringToFrontTimer.Stop();
        }
        
        /// <summary>
        /// UpdateUserInterface reads Global.EmailsForm, so that form must exist before this window
        /// initializes.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);

            StartTimers();
            UpdateUserInterface();
            Global.CurrentProgramState = ProgramState.UserLoggedIn;
            
            Global.Log("FormMainMenu - OnInitialized - completed", false, ProgramSettings.LogLevels.TRACE);
        }

        /// <summary>
        /// Lifts the window to the front once its content has first been drawn.
        /// </summary>
        protected override void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
            Topmost = true;
            Topmost = false;
        }

        /// <summary>
        /// The tile handlers share one pattern: stop the bring-to-front timer so it cannot raise
        /// the menu over the newly opened form, create the shared form if needed, show and activate
        /// it, then stop the idle timer so no screensaver starts while the menu is not in use.
        /// </summary>
        private void Emails_MouseDown(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();

            Global.CurrentProgramSettings.GetLicensePassword();

            if (Global.EmailsForm == null)
            {
                Global.EmailsForm = new FormEmailSelector();
            }
            Global.EmailsForm.Show();
            Global.EmailsForm.Activate();

            StopTimers();
             
        }

        /// <summary>
        /// Handler for the inline button built in UpdateUserInterface. It forwards the click to the
        /// emails form, which must already exist.
        /// </summary>
        void buttonNewEmail_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();

            StopTimers();
            Global.EmailsForm.buttonNewEmail_MyButtonClicked(sender, e);
        }

        private void Browser_MouseDown(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();

            if(Global.BrowserForm == null)	
            {			
                Global.BrowserForm = new Homepage();
            }
            
            Global.BrowserForm.Show();		
            Global.BrowserForm.Activate();

            StopTimers();

            // The browser and games clear OkayToRestartAndUpdate. Activation, mouse movement and
            // the idle tick set it back to true.
            Global.OkayToRestartAndUpdate = false;
        }

        private void Photos_MouseDown(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();

            if(Global.PhotosForm == null)	
            {			
                Global.PhotosForm = new FormPhotos();
            }            

            Global.PhotosForm.Show();		
            Global.PhotosForm.Activate();
    				
            StopTimers();
        }

        private void Games_MouseDown(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();

            Global.Log("FormMainMenu - User has clicked on Games", false);

            if(Global.GamesForm == null)	
            {
                Global.GamesForm = new FormGameSelector();
            }

            Global.GamesForm.Show();		
            Global.GamesForm.Activate();

            StopTimers();

            Global.OkayToRestartAndUpdate = false;
        }

        /// <summary>
        /// If mail is downloading, the user is asked first; answering "Wait" reactivates the menu
        /// and abandons the shutdown. Otherwise "Goodbye" is spoken and shutdown begins.
        /// </summary>
        private void ShutDown_MouseDown(object sender, RoutedEventArgs e)
        {
            m_bringToFrontTimer.Stop();
            
            Global.Log("Shutting down due to mouse click on shutdown button...", false);
            
            if (Global.DownloadingEmailNow)
            {
                DialogPrompt dp = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "We are currently retrieving your new email. This may take a few minutes.\n\nDo you want to wait or turn off now?", "Wait", "Turn Off");
                dp.ShowDialog();

                if (dp.AnswerToPromptIsYes)
                {
                    Global.MainmenuForm.Activate();
                    return;
                }

                Global.SpeakCancelCurrentlySpeaking();
                Global.Speak("Goodbye", true);
                StartShutdown(true, true);
                return;
            }

            Global.SpeakCancelCurrentlySpeaking();
            Global.Speak("Goodbye", true);

            // Holding either Shift key shuts down without the shutting-down screen.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                StartShutdown(true, false);
            }
            else
            {
                StartShutdown(true, true);
            }
        }        

        /// <summary>
        /// Walks the chain of nested game windows, closing each one and then following its
        /// ChildFormGame link, before showing the menu. GamesForm must be non-null here.
        /// </summary>
        public void ShowAndActivateDelegate()
        {
            FormGameSelector fg = Global.GamesForm.ChildFormGame;
            while(fg != null)
            {
                fg.Close();
                fg = fg.ChildFormGame;
            }
            this.Show();
            Activate();                        
        }        

        /// <summary>
        /// Stops any running timer before creating a new one, so each call restarts the full 240000
        /// ms countdown, which is four minutes.
        /// </summary>
        private void StartTimers()
        {
            StopTimers();
            if (!Global.MultiUser)
            {
                m_screenSaverTimer = new System.Windows.Forms.Timer();
                m_screenSaverTimer.Tick += (m_screenSaverTimer_Tick);
                m_screenSaverTimer.Interval = 240000;
                m_screenSaverTimer.Start();
            }
        }

        private void StopTimers()
        {
            if (m_screenSaverTimer != null)
            {
                m_screenSaverTimer.Stop();
            }
        }

        /// <summary>
        /// Stops the timer so the screensaver starts once. A new timer comes with the next mouse
        /// move or activation.
        /// </summary>
        private void m_screenSaverTimer_Tick(object sender, System.EventArgs e)
        {
            Global.OkayToRestartAndUpdate = true;
            if (!Global.MultiUser)
            {
                if (m_screenSaverTimer != null)
                {
                    m_screenSaverTimer.Stop();
                }
                Global.RunPhotoScreensaver(false);
            }
        }

        /// <summary>
        /// Any mouse movement over the menu resets the idle countdown.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            StartTimers();
            Global.OkayToRestartAndUpdate = true;
        }
        
        protected override void OnActivated(System.EventArgs e)
        {
            base.OnActivated(e);
            // During shutdown, activation leaves the other forms untouched.
            if(Global.CurrentProgramState == ProgramState.ShuttingDown)
            {
                return;
            }
            
            Console.WriteLine("------------ MainMenu ACTIVATED.");            
            Global.OkayToRestartAndUpdate = true;
            Global.WorryAboutDangerousKeys = false;

            // Hides the four main forms and closes the reply, compose and email-reader windows,
            // setting them to null so they are created afresh next time. An exception from any
            // step is logged, and the remaining steps in this block are skipped.
            try
            {
                Global.EmailsForm.Hide();
                Global.PhotosForm.Hide();
                Global.BrowserForm.Hide();
                Global.GamesForm.Hide();
                if (Global.EmailReplyForm != null)
                {
                    Global.EmailReplyForm.Close();
                    Global.EmailReplyForm = null;
                }
                if (Global.EmailComposeForm != null)
                {
                    Global.EmailComposeForm.Close();
                    Global.EmailComposeForm = null;
                }
                if (Global.EmailsForm.WindowOldEmail != null)
                {
                    Global.EmailsForm.WindowOldEmail.Close();
                    Global.EmailsForm.WindowOldEmail = null;
                }
                if (Global.EmailsForm.WindowNewEmailReader != null)
                {
                    Global.EmailsForm.WindowNewEmailReader.Close();
                    Global.EmailsForm.WindowNewEmailReader = null;
                }
            }
            catch (Exception ex)
            {
                Global.Log("Tried to hide forms from the main menu when they were in the process of closing. User probably hit ALT-F4. Error = " + ex.Message, false);
            }

            Console.WriteLine("FormMainMenu is activated");
            // The prompt and the idle timer are refreshed only while the menu is visible.
            if (this.IsVisible)
            {
                UpdateUserInterface();
                StartTimers();
            }            
        }
       
        private void WindowKeydown(object sender, KeyEventArgs e)
        {
            // Ctrl with the Oem3 key opens the debug form, which is created on first use.
            if (e.Key == Key.Oem3 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (Global.DebugForm == null)
                {
                    Global.DebugForm = new FormDebug();
                }
                Global.DebugForm.Show();
            }
            // Any key press stops the idle timer until the next mouse move or activation.
            StopTimers();
        }

        /// <summary>
        /// Rebuilds the prompt from the count held by the emails form. A count of 1 gives "You have
        /// 1 new email, touch [this button] to read it!", and a count of 3 gives "...3 new
        /// emails... to read them!".
        /// </summary>
        public void UpdateUserInterface()
        {
            int nNewEmails = Global.EmailsForm.GetNumberOfNewMessages();
            m_newEmails = nNewEmails.ToString();
                        
            Console.WriteLine("Got " + nNewEmails + " newMessages");

            // A count of zero or less hides the notification and returns before the inlines are
            // touched.
            if (nNewEmails <= 0)
            {
                HideEmailNotification();
                return;
            }
            if (newEmailBorder.Visibility == Visibility.Hidden)
            {
                newEmailBorder.Visibility = Visibility.Visible;
            }
            
            string prefix = "";
            string postFix = "";

            if(nNewEmails == 1)
            {
                prefix = "You have " + m_newEmails + " new email, touch ";
                postFix = " to read it!";
            }
            else
            {
                prefix = "You have " + m_newEmails + " new emails, touch ";
                postFix = " to read them!";
            }

            // Clearing first keeps repeated refreshes from stacking duplicate sentences.
            lblPrompt.Inlines.Clear();


            TextButton tb = new TextButton();
            tb.MyText = "this button";
            // Sizes scale with ScaleHeightFactor; for example, a factor of 1.5 gives a width of
            // 255 and a font size of 51.
            tb.Width = 170 * Global.ScaleHeightFactor();
            tb.MyButtonClicked += new RoutedEventHandler(buttonNewEmail_MyButtonClicked);
            tb.Margin = new Thickness(0, 0, 0, 0);

            // The button is embedded inside the text flow, centred on the line's baseline.
            InlineUIContainer btnInline = new InlineUIContainer(tb);
            btnInline.BaselineAlignment = BaselineAlignment.Center;

            Run colored = new Run();
            colored.FontSize = 34 * Global.ScaleHeightFactor();
            colored.FontFamily = new FontFamily("Calibri");
            colored.Text = prefix;

            lblPrompt.Inlines.Add(colored);
            lblPrompt.Inlines.Add(btnInline);
            
            colored = new Run();
            colored.FontSize = 34 * Global.ScaleHeightFactor();
            colored.FontFamily = new FontFamily("Calibri");
            colored.Text = postFix;
            lblPrompt.Inlines.Add(colored);    
        }

        /// <summary>
        /// Can be called from any thread. BeginInvoke queues the refresh at Send priority and
        /// returns at once. Nothing happens if the menu has not been created.
        /// </summary>
        public static void NewEmailFound()
        {
            if (Global.MainmenuForm != null)
            {
                NewEmailUpdateDelegate del = new NewEmailUpdateDelegate(Global.MainmenuForm.UpdateUserInterface);
                Global.MainmenuForm.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, del);
            }
        }

        public void HideEmailNotification()
        {
            newEmailBorder.Visibility = Visibility.Hidden;
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// Stops the idle timer, saves settings and posts usage before the optional modal screen.
        /// ShowDialog blocks until that screen closes, so Global.ShutDown runs afterwards.
        /// </summary>
        protected void StartShutdown(bool userTriggered, bool showShuttingDownScreen)
        {
            StopTimers();
     
            Global.SaveSettings();
            Global.ProgramUsage.Post();

            if (showShuttingDownScreen)
            {
                FormShuttingDown fsd = new FormShuttingDown();
                // The menu content is hidden behind the shutting-down screen.
                this.formMainMenu3.Visibility = Visibility.Hidden;
                fsd.ShowDialog();
            }
            Global.ShutDown(userTriggered, false);
        }
    }
}
