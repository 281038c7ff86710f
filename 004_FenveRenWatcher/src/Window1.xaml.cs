using System;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using FenveRen;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;


namespace FenveRenWatcher {
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window {

        // Externals
        private const string EXE_NAME = @"FenveRen.exe";
        private const string PROCESS_NAME = @"FenveRen";
        // SECONDS
        private const int TIMER_CHECK_FENVEREN_STATUS_INTERVAL_SEC = 300;
        private const int TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC = 60;
        private const string STATE_DIR = @"Admin\";
        private const string STATE_FILENAME = @"WatcherState.txt";
        private const string LOG_DIR = @"Logs\";
        private const string LOG_FILENAME = @"Watcher";
        private const string NO_OLD_IP_FOUND  = "no old address";
        private const string TIME_LEFT_TO_SLEEP_FILENAME = @"WatcherMinutesLeftToSleep.txt";

    

        // Internals
        // Local read-writable cache
        public DateTime		m_timeStartedSleeping;
        private System.Windows.Forms.Timer m_timerMainWatch;
        private System.Windows.Forms.Timer m_timerWaitToSeeIfUserGivesInstruction;
        private System.Windows.Forms.Timer m_timerUserToldWatcherToSleep;
        private System.Windows.Forms.Timer m_timerAskUserCountdownSecondsUpdateTextbox;

        // System tray
        NotifyIcon m_notifyIcon;
        System.Windows.WindowState m_storedWindowState = System.Windows.WindowState.Normal;
        bool m_formClosing;


        /// <summary>
        /// WatcherStartingUp never stays in use, because Window1_Loaded replaces it with the saved
        /// state or FenveRenRunningFine.
        /// </summary>
        public WatcherState m_stateCurrent = WatcherState.WatcherStartingUp;
        /// <summary>
        /// This holds the seconds shown in the countdown. It is reset to 60 each time a countdown
        /// starts.
        /// </summary>
        private int m_userCountDownCount = TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC;
        
        // CONSTRUCTOR
        public Window1() {

            InitializeComponent();

       
            try {

                // Get Icon from Embedded Resource
                Assembly assm = Assembly.GetExecutingAssembly();
                // A missing resource returns a null stream. BitmapFrame.Create then throws, which
                // is caught here, but the tray icon lookup below has no catch.
                Stream iconStream = assm.GetManifestResourceStream("FenveRenWatcher.fenveren.ico");
                this.Icon = BitmapFrame.Create(iconStream);
            }
            catch (Exception) {
                Log("Error getting proper program icon.");
            }

            // Set button to display correctly
            this.buttonRemovePermanently.Content = "Disable Permanently";


            // The time to wait to see if the user wants to do something different than restart the program.
            m_timerWaitToSeeIfUserGivesInstruction = new System.Windows.Forms.Timer();
            m_timerWaitToSeeIfUserGivesInstruction.Interval = (TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC * 1000);
            m_timerWaitToSeeIfUserGivesInstruction.Tick += new EventHandler(this.m_waitToSeeIfUserGivesInstructionTimer_Tick);

            // Currently watches every 5 minutes to see if fenveren.exe is running
            m_timerMainWatch = new System.Windows.Forms.Timer();
            m_timerMainWatch.Interval = (TIMER_CHECK_FENVEREN_STATUS_INTERVAL_SEC * 1000);
            m_timerMainWatch.Tick += new EventHandler(this.m_mainWatchTimer_Tick);

            // Update countdown number displayed
            m_timerAskUserCountdownSecondsUpdateTextbox = new System.Windows.Forms.Timer();
            m_timerAskUserCountdownSecondsUpdateTextbox.Interval = 1000;
            m_timerAskUserCountdownSecondsUpdateTextbox.Tick += new EventHandler(this.m_askUserCountdownSecondsTimer_Tick);

            m_timerUserToldWatcherToSleep = new System.Windows.Forms.Timer();
            m_timerUserToldWatcherToSleep.Tick += new EventHandler(this.m_userToldWatcherToSleepTime_Tick);




        #region
            // SYSTEM TRAY ICON STUFF

            // Create a simple tray menu.
            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            m_notifyIcon.Text = "FenveRenWatcher: Auto-restarting FenveRen if a crash occurs.";
            m_notifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("FenveRenWatcher.fenveren.ico"));
            m_notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(m_notifyIcon_MouseClick);

            System.Windows.Forms.ContextMenu tray_menu = new System.Windows.Forms.ContextMenu();
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("More Options...", new System.EventHandler(Maximize_Click)));
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("-"));
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("Restart in 30m", new System.EventHandler(RestartMinutes_Click)));
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("Restart Now", new System.EventHandler(RestartNow_Click)));
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("-"));
            tray_menu.MenuItems.Add(new System.Windows.Forms.MenuItem("Close", new System.EventHandler(Exit_Click)));
            m_notifyIcon.ContextMenu = tray_menu;
        #endregion

            // CLEAR 
            textBlockCountdown.Text = "";

            // Clear out ListBox
            try {
                listBoxStatus.Items.Clear();
            }
            catch (Exception) {
                Log("Error clearing listbox of events.");
            }

            // The window starts minimized and hidden, and the tray icon is shown below. The window
            // appears only on a failure or a user click.
            this.WindowState = System.Windows.WindowState.Minimized; 
            this.Hide();

			// Watch for the window load event to read the saved state and start up.
			this.Loaded += new RoutedEventHandler(Window1_Loaded);

            // Default state of tray icon should be hidden from taskbar and in system tray
            this.ShowTrayIcon(true);

            // Begin the normal watching timer immediately
            m_timerMainWatch.Start();
        }


        private void AbortIfAnotherInstanceAlreadyRunning() {

            // Check the process list a few times; only exit if another instance is seen every time.
            // Only one watcher is allowed to run.
            for (int i = 0; i < 10; i++) {
                Process[] watcherProcesses = Process.GetProcessesByName("FenveRenWatcher");
                if (watcherProcesses.Length <= 1) {
                    return;
                }
            }
            Environment.Exit(0);

        }


        protected override void OnInitialized(EventArgs e) {
            
            base.OnInitialized(e);
            // This runs during construction, before Loaded, so a second instance exits before it
            // reads or writes any state file.
            AbortIfAnotherInstanceAlreadyRunning();
        }


        private void Window1_Loaded(object sender, System.Windows.RoutedEventArgs e) {

            if (!Directory.Exists(STATE_DIR)) {
                Directory.CreateDirectory(STATE_DIR);
            }

            if (!Directory.Exists(LOG_DIR)) {
                Directory.CreateDirectory(LOG_DIR);
            }

            m_stateCurrent = ReadState();


            // These three states must survive a restart of the watcher. JustRebootedComputer tells
            // the next failed check that a reboot was already tried, so the watcher gives up
            // instead of looping through reboots. A user's sleep or disable also carries over. Any
            // other saved state is reset to FenveRenRunningFine.
            if (  (m_stateCurrent != WatcherState.JustRebootedComputer) && 
                  (m_stateCurrent != WatcherState.UserToldWatcherToSleep) &&
                  (m_stateCurrent != WatcherState.WatcherDisabled)
                ) // If it just rebooted, don't erase that state
                ChangeWatcherState(WatcherState.FenveRenRunningFine);

            Log("");
            Log("");

            Log("FenveRenWatcher started up!");
            Log("  watching: " + EXE_NAME);
            Log("  interval: " + TIMER_CHECK_FENVEREN_STATUS_INTERVAL_SEC + "s");
            Log("  state   : " + m_stateCurrent.ToString());


            // Here the main watch timer, which the constructor started, is stopped again. Only the
            // sleep timer runs, for the minutes left over from before the watcher shut down.
            if (m_stateCurrent == WatcherState.UserToldWatcherToSleep) {
                // Keeps quietly sleeping until it's time to check again.
                // Therefore, all timers need to be off here!!!
                StopAllTimers();

                m_timeStartedSleeping = DateTime.Now;
                int minutesLeft = ReadSleepTime();
                Log("Continuing sleep for " + minutesLeft + " more minutes.");
                // ReadSleepTime returns whole minutes, and this multiplies them by 60 s and then
                // by 1000 ms. Example: 90 minutes left gives 90 * 60 * 1000 = 5,400,000 ms. A
                // result of 0 minutes or less (under a minute was left, or the file could not be
                // read) sleeps 1 minute, because Windows Forms rejects an interval below 1.
                m_timerUserToldWatcherToSleep.Interval = Math.Max(1, minutesLeft) * TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC * 1000;
                m_timerUserToldWatcherToSleep.Start();
            }

            // A disabled watcher keeps every timer off, or the first check that finds FenveRen
            // running would set it back to FenveRenRunningFine.
            else if (m_stateCurrent == WatcherState.WatcherDisabled) {
                StopAllTimers();
                // The button then offers re-enabling, which also puts back the Startup item that
                // Disable Permanently removed before exiting.
                this.buttonRemovePermanently.Content = "Re-enable Watcher";
            }
            else {
                Log("Waiting and watching...");
            }

        }



        void m_mainWatchTimer_Tick(object sender, EventArgs e) {

            if (!m_formClosing) {

                CheckForNewIPAddress();

                // A successful check resets the escalation from any restart state back to
                // FenveRenRunningFine. Only failures on consecutive checks step it toward a
                // reboot.
                if (FenveRenCurrentlyRunning()) {
                    // Normal state, so program running is ok do nothing
                    Log("FenveRen.exe is running.");
                    ChangeWatcherState(WatcherState.FenveRenRunningFine);
                    return;
                }


                // Each case pauses the main watch and starts the 60-second countdown. The action
                // itself happens in m_waitToSeeIfUserGivesInstructionTimer_Tick, based on the
                // state at that moment. That gives the user a chance to choose a button instead.
                // Other states, such as WatcherDisabled, fall through with no timers changed.
                switch (m_stateCurrent) {

                    case WatcherState.FenveRenRunningFine:
                        Log ("FenveRen.exe not running! Trying to restart it for FIRST time....");
                        m_timerMainWatch.Stop();
                        m_userCountDownCount = TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC;
                        m_timerWaitToSeeIfUserGivesInstruction.Start();
                        m_timerAskUserCountdownSecondsUpdateTextbox.Start();
                        break;

                    case WatcherState.JustRestartedFenveRenFirstTime :
                        Log ("FenveRen.exe not running! Trying to restart it SECOND time....");
                        m_timerMainWatch.Stop();
                        m_userCountDownCount = TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC;
                        m_timerWaitToSeeIfUserGivesInstruction.Start();
                        m_timerAskUserCountdownSecondsUpdateTextbox.Start();
                        break;

                    case WatcherState.JustRestartedFenveRenSecondTime :
                        Log ("FenveRen.exe not running! Will try to REBOOT computer....");
                        m_timerMainWatch.Stop();
                        m_userCountDownCount = TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC;
                        m_timerWaitToSeeIfUserGivesInstruction.Start();
                        m_timerAskUserCountdownSecondsUpdateTextbox.Start();
                        break;

                    case WatcherState.JustRebootedComputer :
                        Log ("FenveRen.exe not running! Already tried a reboot, so now give up. Sending Email to FenveRen, then sleep for half a day. ");
                        m_timerMainWatch.Stop();
                        m_userCountDownCount = TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC;
                        m_timerWaitToSeeIfUserGivesInstruction.Start();
                        m_timerAskUserCountdownSecondsUpdateTextbox.Start();
                        break;
                }

                // The window is brought to the front so the user can see the countdown and pick
                // another action. Setting Topmost to true and then false raises the window once
                // without pinning it on top.
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
                this.Topmost = true;
                this.Topmost = false;
            }
        }


        // Timer ticks every TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC amount of time (seconds)
        void m_waitToSeeIfUserGivesInstructionTimer_Tick(object sender, EventArgs e) {
            if (!m_formClosing) {
                textBlockCountdown.Text = "";
                
                // Stop every timer so none of them fires again while the next step is taken.
                StopAllTimers();

                // State sequence: RunningFine → first restart → second restart → reboot → give up
                // and sleep 6 hours. Each state change is written to disk, so the sequence
                // survives the reboot.
                switch (m_stateCurrent) {
 
                    case WatcherState.FenveRenRunningFine :
                       Log ("Restarting FenveRen for the 1st time... then sleeping " + TIMER_CHECK_FENVEREN_STATUS_INTERVAL_SEC + " seconds to see if it's still running.");

                        StartFenveRen();
                        ChangeWatcherState(WatcherState.JustRestartedFenveRenFirstTime); // Write new state as first thing that happens
                        m_timerMainWatch.Start();
                        this.WindowState = System.Windows.WindowState.Minimized;
                        break;

                    case WatcherState.JustRestartedFenveRenFirstTime :
                        Log ("Restarting FenveRen for the 2nd time... then sleeping " + TIMER_CHECK_FENVEREN_STATUS_INTERVAL_SEC + " seconds to see if it's still running.");
                        StartFenveRen();
                        ChangeWatcherState(WatcherState.JustRestartedFenveRenSecondTime); // Write new state as first thing that happens
                        m_timerMainWatch.Start();
                        this.WindowState = System.Windows.WindowState.Minimized;
                        break;

                    case WatcherState.JustRestartedFenveRenSecondTime :
                        Log ("2nd time start didn't work. Trying to reboot!");
                        // Before rebooting, set state machine earlier state so the program knows it rebooted because of the watcher (and tried to restart twice).
                        ChangeWatcherState(WatcherState.JustRebootedComputer);	// Just to be safe! Don't want to lose the new state.
                        System.Diagnostics.Process.Start("shutdown","-r -f -t 0");
                        // Nothing after this line runs, because Environment.Exit does not return.
                        Environment.Exit(0);
                        this.WindowState = System.Windows.WindowState.Minimized; 
                        break;

                    // NothingLeftToDo... is not one of the states Window1_Loaded keeps, so if the
                    // watcher starts again it resets to FenveRenRunningFine. This wait lasts 6
                    // hours, which differs from the half-day mentioned in the log message on the
                    // check tick.
                    case WatcherState.JustRebootedComputer :
                        StopAllTimers();
                        Log("Sleeping for 6 hours because reboot didn't work.");
                        // 6 h × 3600 s × 1000 ms = 21,600,000 ms.
                        m_timerUserToldWatcherToSleep.Interval = 6 * 3600 * 1000;
                        m_timerUserToldWatcherToSleep.Start();
                        ChangeWatcherState(WatcherState.NothingLeftToDoExceptSleepUntilProblemFixedAndFenveRenIsRunningAgain);
                       
                        SendReportEmail();

                        break;
                }
            }

        }

        private void DisplayText(string text) {
            this.texBlockLatestStatus.Text = text;

            // Add to text box list
            text = DateTime.Now.ToString() + " - " + text;
            int i=0;
            try {
                i = this.listBoxStatus.Items.Add(text);
            }
            catch (Exception) {
            }

            // If Items.Add throws, i stays 0, and this scrolls to the first item.
            listBoxStatus.ScrollIntoView(listBoxStatus.Items[i]);
        }


        private void SendReportEmail() {
            Log("Trying to send report email....");
            string currentLogFilename = "";
            try {
                currentLogFilename = FenveRen.Global.GetCurrentLogfile(LOG_FILENAME, ".txt");
            }
            catch (Exception e) {
                Log("Could retrieve watcher log filename for sending in an email: " + e.Message);
            }
            string logfileContents = "";
            // If the filename lookup above fails, currentLogFilename is still "", and the
            // StreamReader constructor throws outside the try.
            using (StreamReader sr = new StreamReader(currentLogFilename, true)) {
                try {
                    // Read into a string because it's easier.
                    logfileContents = sr.ReadToEnd();
                }
                catch (Exception e) {
                    Log("Couldn't read watcher logfile: " + e.Message);
                }
            }

            int startPosition;
            // Only the end of the log is kept. Example: a 10,000-character log is sent from
            // character 5600 onward.
            if (4400 < logfileContents.Length)      // Send only the last 4,400 ish characters.
                startPosition = logfileContents.Length - 4400;
            else
                startPosition = 0;

            string contentsToSend = "";
            try{
                // The length passed also drops the final character, which is usually the last line
                // break.
                contentsToSend  = logfileContents.Substring(startPosition, logfileContents.Length - startPosition  - 1);
            }
            catch (Exception e) {
                Log (e.Message);
            }

            string subject = "FenveRenWatcher found FenveRen down on " + Tools.GetExternalIp() + " - " + FenveRen.Tools.GetUniqueEthernetMAChostNameHDserial();

            SendEmail("errors@reports.example", subject, contentsToSend);

        }

        private void SendEmail(string toAddress, string subject, string body) {

            // Want to make this program as standalone as possible, but it's short so will just use the settings out of there.
            MailMessage message = null;

            string programSettingsPath = "Admin\\program_settings.xml";

            if (File.Exists(programSettingsPath)) {
                
                try {
                    // Deserialize program setting
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ProgramSettings));
                    ProgramSettings ps;
                    using (FileStream xmlFileStream = new FileStream(programSettingsPath, System.IO.FileMode.Open)) {
                        ps = (ProgramSettings)xmlSerializer.Deserialize(xmlFileStream);
                    }


                    // Create Client (Server)
                    SmtpClient client = new SmtpClient("reports.example", ps.SMTPPort);

                    // Create Credentials
                    client = new SmtpClient("reports.example", ps.SMTPPort);
                    client.UseDefaultCredentials = false;
                    client.Credentials = new System.Net.NetworkCredential(ps.LicenseEmailAccount, ps.GetLicensePassword());

                    // Create Login
                    MailAddress from = new MailAddress(ps.LicenseEmailAccount, ps.LicenseEmailAccount);
                    MailAddress to = new MailAddress(toAddress, toAddress);

                    // Create Message
                    message = new MailMessage(from, to);
                    message.Subject = subject;
                    message.Body = body;

                    // Create Email & Send
                    client.Send(message);

                    Log("Email: " + subject + " sent successfuly." );
                    message.Dispose();
                }
                catch (Exception e) {
                    Log("Error sending error message: " + e.Message );
                }
            }
            else
                Log("Error: Program settings does not exist!");
        }

        
        private void ChangeWatcherState(WatcherState newState) {
            Console.WriteLine("Change state: " + newState.ToString());

            m_stateCurrent = newState;
            WriteState(newState);
        }
        
        private bool FenveRenCurrentlyRunning() {
            try {
                Process[] myProcesses = Process.GetProcessesByName(PROCESS_NAME);
                if (myProcesses.Length > 0) {
                    return true;
                }
            }
            catch (Exception e) {
                Log("Could not get running processes: " + e.Message );
            }

            return false;
        }
        

        private int ReadSleepTime() {	
            // Default to zero 
            if (File.Exists(STATE_DIR + TIME_LEFT_TO_SLEEP_FILENAME)) {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(int));
                try {
                    using (FileStream xmlFileStream = new FileStream(STATE_DIR + TIME_LEFT_TO_SLEEP_FILENAME, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        return (int)xmlSerializer.Deserialize(xmlFileStream);
                    }
                }
                catch (Exception e) {
                    Log("Could not read sleep time: " + e.Message );
                }
            }
            return 0;
        }
        

        /// <summary>
        /// ReadSleepTime reads the minutes back as a whole number, saved in XML form.
        /// </summary>
        private void WriteSleepTime(int minutesToSleep) {

            Log("Writing time left to sleep in minutes to file: " + minutesToSleep);

            if (!Directory.Exists(STATE_DIR)) {
                // Don't write a log message because we are trying to write this to the log directory, and so this would be saying we can't write the log directory because it doesn't exist.
                System.IO.Directory.CreateDirectory(STATE_DIR);
            }

            if (File.Exists(STATE_DIR + TIME_LEFT_TO_SLEEP_FILENAME)) {
                File.Delete(STATE_DIR + TIME_LEFT_TO_SLEEP_FILENAME);
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Int32));
            FileStream xmlFileStream = null;
            TextWriter xmlTextWriter = null;

            try {
                xmlFileStream = new FileStream(STATE_DIR + TIME_LEFT_TO_SLEEP_FILENAME, FileMode.Create, FileAccess.Write, FileShare.Read);
                xmlTextWriter = new StreamWriter(xmlFileStream);
                xmlSerializer.Serialize(xmlTextWriter, minutesToSleep);
            }
            catch (Exception e) {
                Log("Could not write sleep time: " + e.Message);
            }

            if (xmlTextWriter != null) {
                xmlTextWriter.Close();
            }

            if (xmlFileStream != null) {
                xmlFileStream.Close();
            }
        }
        

        private WatcherState ReadState() {	
            // Default Window state
            if (File.Exists(STATE_DIR + STATE_FILENAME)) {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(WatcherState));
                try {
                    using (FileStream xmlFileStream = new FileStream(STATE_DIR + STATE_FILENAME, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        return (WatcherState)xmlSerializer.Deserialize(xmlFileStream);
                    }
                }
                catch (Exception e) {
                    Log("Could not read state: " + e.Message );
                }
            }
            // No file, or one that cannot be read, defaults to normal watching.
            return WatcherState.FenveRenRunningFine;
        }
        

        private void WriteState(WatcherState state) {
            if (!Directory.Exists(STATE_DIR)) {
                // Don't write a log message because we are trying to write this to the log directory, and so this would be saying we can't write the log directory because it doesn't exist.
                System.IO.Directory.CreateDirectory(STATE_DIR);
            }

            // The old file is deleted first, so a failed write leaves no state file, and ReadState
            // then falls back to FenveRenRunningFine.
            if (File.Exists(STATE_DIR + STATE_FILENAME)) {
                File.Delete(STATE_DIR + STATE_FILENAME);
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(WatcherState));
            try {
                using (FileStream xmlFileStream = new FileStream(STATE_DIR + STATE_FILENAME, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (TextWriter xmlTextWriter = new StreamWriter(xmlFileStream)) {
                    xmlSerializer.Serialize(xmlTextWriter, state);
                }
            }
            catch (Exception e) {
                Log("Could not write watcher state: " + e.Message );
            }
        }
        private void StartFenveRen()  {
		
            Process process = new Process();
            process.StartInfo.FileName = EXE_NAME;
            try {
                process.Start();
            }
            catch (Exception e) {
                Log ("Could start up fenveren executable: " + e.Message );
            }
            
		}

        // Amount of time left before fenveren.exe gets restarted if user has not chosen something else.
        void m_askUserCountdownSecondsTimer_Tick(object sender, EventArgs e) {
            if (!m_formClosing) {
                // Both timers start together, and the 60-second timer normally fires around the
                // time this count reaches 0. The count is not clamped at 0.
                m_userCountDownCount--;
                textBlockCountdown.Text = "Restarting FenveRen automatically in " + (m_userCountDownCount) + " seconds.";
            }
        }

        void m_userToldWatcherToSleepTime_Tick(object sender, EventArgs e) {
            if (!m_formClosing) {
                Log("Woke up from induced sleep by " + m_stateCurrent.ToString() + ". Starting to monitor again...");
                m_timerUserToldWatcherToSleep.Stop();
                ChangeWatcherState(WatcherState.FenveRenRunningFine);
                // Waking always resets to FenveRenRunningFine, so a failure found after a sleep
                // starts again with a first restart.
                m_timerMainWatch.Start();
            }
        }

        private void StopAllTimers() {
            m_timerMainWatch.Stop();
            m_timerAskUserCountdownSecondsUpdateTextbox.Stop();
            m_timerUserToldWatcherToSleep.Stop();
            m_timerWaitToSeeIfUserGivesInstruction.Stop();
        }

        private void Log(string text) {
            try {
                // Text on screen
                                
                DisplayText(text);

                // Text in log file
                string currentLogFilename = FenveRen.Global.GetCurrentLogfile(LOG_FILENAME, ".txt");
                using (StreamWriter sw = new StreamWriter(currentLogFilename, true)) {
                    sw.WriteLine( DateTime.Now.ToString() +" "+ "- " + text);
                }
            }
            catch (Exception) {
            }
        }
        
        protected override void OnClosing(CancelEventArgs e) {

            // The flag is set before the modal dialog opens, because timers keep ticking while it
            // is shown. Each tick handler checks this flag and does nothing. Answering No clears
            // the flag, so watching continues.
            m_formClosing = true;

            MessageBoxResult result = System.Windows.MessageBox.Show("Are you sure you want to close FenveRen Watcher?\n\nYou could just disable it for a couple of hours instead.\n\nShutdown the Watcher?",
                "ShutDown Watcher?",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No) {
                m_formClosing = false;
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }


        protected override void OnClosed(EventArgs e) {


            m_notifyIcon.Dispose();
            m_notifyIcon = null;


            // Writes sleep time out 
            if (m_stateCurrent == WatcherState.UserToldWatcherToSleep) {
                // Timer.Interval is in milliseconds, so dividing by 1000 gives seconds. Example: a
                // 2-hour sleep is 7,200,000 ms, which is 7200 s.
                int totalSleepTimeSeconds = m_timerUserToldWatcherToSleep.Interval / 1000;
                // This only gives a meaningful remaining time if m_timeStartedSleeping was set
                // when the current sleep began. Every sleep path sets it before starting the sleep
                // timer.
                int timeleftToSleep = totalSleepTimeSeconds - (int) DateTime.Now.Subtract(m_timeStartedSleeping).TotalSeconds;	
                // The seconds left are divided by 60 to give the whole minutes that ReadSleepTime
                // expects at the next start. The leftover seconds are dropped. Example: 7200 s
                // total minus 1830 s already slept is 5370 s, which gives 89 minutes.
                WriteSleepTime ( timeleftToSleep / TIMER_ASK_USER_BEFORE_STARTING_PROGRAM_AGAIN_SEC);
            }

            // m_notifyIcon is disposed and set to null first, so ShowTrayIcon checks for null when
            // IsVisibleChanged fires during close.
            Log("Watcher shut down.");
            Log("");
            base.OnClosed(e);

        }
        
		private string GetOldExternalIPAddress() {
            // If reading throws, "" is returned, and it compares as different from any real IP.
            string oldIP = "";            
            try {
                string oldIPFilename = FenveRen.Global.CurrentProgramPath + "Admin\\ipaddress.txt";

                if (File.Exists(oldIPFilename)) {
                    StreamReader SR = new StreamReader(oldIPFilename);
                    oldIP = SR.ReadLine();
                    SR.Close();
                }
                else
                    oldIP = NO_OLD_IP_FOUND ;
            }
            catch (Exception e) {
                Log ("GetOldExternalIPAddress - Failed to read the old IP address from Admin\\ipaddress.txt. Error = " + e.Message);
            }

            return oldIP;
		}


		private void SetExternalIPAddress(string IPaddress) {
            // write the IP address line to a file admin\ipaddress.txt
            
            try {
                string oldIPFilename = FenveRen.Global.CurrentProgramPath + "Admin\\ipaddress.txt";
                StreamWriter SW = new StreamWriter(oldIPFilename);
                SW.WriteLine(IPaddress);
                SW.Close();
            }
            catch (Exception e) {
                Log("SetExternalIPAddress - Failure to write " + IPaddress + " to Admin\\ipaddress.txt. Error = " + e.Message);
            }
		}	


        private void CheckForNewIPAddress() {
            string oldIP = this.GetOldExternalIPAddress();
            string currentIP = Tools.GetExternalIp();

            // Lookup failures that return "" or null are ignored. The saved IP then stays the
            // same, and the next check tries again. When no file exists, NO_OLD_IP_FOUND never
            // equals a real address, so the first IP found is always reported.
            if ( (oldIP != currentIP) && ((currentIP!="") && (currentIP!=null) )) {
                Log ("IP address changed from " + oldIP + " to " + currentIP);
                SendEmail("ipaddress@reports.example", "MAC: "+FenveRen.Tools.GetUniqueEthernetMAChostNameHDserial() + "New IP = " + currentIP, "");
                this.SetExternalIPAddress(currentIP);
            }
        }


        protected void Exit_Click(Object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// The tray menu uses the same handlers as the window buttons, so both paths lead to the
        /// same state changes.
        /// </summary>
        protected void RestartNow_Click(Object sender, EventArgs e) {
            buttonRestartNow_Click(new object(), new RoutedEventArgs());
        }

        protected void RestartMinutes_Click(Object sender, EventArgs e) {
            buttonRestartMinute_Click(new object(), new RoutedEventArgs());
        }

        protected void Maximize_Click(Object sender, EventArgs e) {

            this.WindowState = System.Windows.WindowState.Normal;
            this.Show();
            this.Topmost = true;
            this.Topmost = false;
        }

        /// <summary>
        /// Restart FenveRen now and resume watching
        /// </summary>
        private void buttonRestartNow_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();

            m_timeStartedSleeping = DateTime.Now;
            Log("User requested restart FenveRen now.");
            StartFenveRen();
            textBlockCountdown.Text = "";
            // A manual restart clears any escalation, so the next failure starts from the first
            // restart again.
            ChangeWatcherState(WatcherState.FenveRenRunningFine);
            this.WindowState = System.Windows.WindowState.Minimized;
            m_timerMainWatch.Start();		// Restart main watch loop
        }

        /// <summary>
        /// The watcher sleeps for 30 minutes
        /// </summary>
        private void buttonRestartMinute_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();

            m_timeStartedSleeping = DateTime.Now;
            textBlockCountdown.Text = "";
            Log("User requested sleep for 30 minutes.");
            this.WindowState = System.Windows.WindowState.Minimized;
            m_timerUserToldWatcherToSleep.Interval = 30 * 60 * 1000;	// 30 minutes
            m_timerUserToldWatcherToSleep.Start();
            ChangeWatcherState(WatcherState.UserToldWatcherToSleep);
        }

        /// <summary>
        /// The watcher sleeps for 2 hours
        /// </summary>
        private void buttonRestartHour_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();

            m_timeStartedSleeping = DateTime.Now;
            Log("User requested sleep for 2 hours.");
            textBlockCountdown.Text = "";
            this.WindowState = System.Windows.WindowState.Minimized;
            m_timerUserToldWatcherToSleep.Interval =  2 * 60 *60 * 1000;	// 2 hour;
            m_timerUserToldWatcherToSleep.Start();
            ChangeWatcherState(WatcherState.UserToldWatcherToSleep);
        }

        /// <summary>
        /// The watcher sleeps for 12 hours
        /// </summary>
        private void buttonRestartDay_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();

            m_timeStartedSleeping = DateTime.Now;
            Log("User requested sleep for 12 hours.");
            this.WindowState = System.Windows.WindowState.Minimized;
            m_timerUserToldWatcherToSleep.Interval =  12 * 60 * 60 * 1000;	// 12 hours
            m_timerUserToldWatcherToSleep.Start();
            textBlockCountdown.Text = "";
            ChangeWatcherState(WatcherState.UserToldWatcherToSleep);
        }

        /// <summary>
        /// Don't restart watcher anymore
        /// </summary>
        private void buttonRestartNever_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();

            Log("User requested disable watcher completely.");
            textBlockCountdown.Text = "";
            this.WindowState = System.Windows.WindowState.Minimized;
            // Only the state changes here. The watcher stays running with every timer stopped, and
            // this state is kept across restarts.
            ChangeWatcherState(WatcherState.WatcherDisabled);
        }
 
        /// <summary>
        /// Delete the Watcher from Start-up folder & kill app.
        /// </summary>
        private void buttonRemovePermanently_Click(object sender, RoutedEventArgs e) {
            StopAllTimers();
            
            textBlockCountdown.Text = "";


            try {
            // The button caption doubles as the mode flag. It is set to "Disable Permanently" in
            // the constructor, to "Re-enable Watcher" in Window1_Loaded for a disabled watcher,
            // and flipped after each action. Any caption change must keep these
            // two strings in step.
            if (buttonRemovePermanently.Content.ToString() == "Disable Permanently" ) {
                // Disable permanently fully 

                MessageBoxResult result = System.Windows.MessageBox.Show("Are you sure you want to permanently remove the FenveRen Watcher?\n\nThis will remove it form the Start Menu and you will have to run it manually from the FenveRen folder to restore this functionality.\n\nDisable FenveRen Watcher permanently?",
                                                        "Disable FenveRenWatcher",
                                                         MessageBoxButton.YesNo);
    
                if (result == MessageBoxResult.No) {
                    return; // Don't change, just return
                }


                // Delete only the watcher item from the Startup folder.
                string startup_folder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\Startup\\";

                if ((Directory.Exists(startup_folder)) && (File.Exists (startup_folder + "FenveRen Watcher.lnk"))) {
                    File.Delete(startup_folder + "FenveRen Watcher.lnk");
                }

                // WatcherDisabled is written to disk, so if the watcher is started by hand,
                // Window1_Loaded keeps it disabled until the user re-enables it.
                ChangeWatcherState(WatcherState.WatcherDisabled);
                // The caption change never shows, because the process exits on the next line. A
                // restarted watcher reads WatcherDisabled, and Window1_Loaded sets this caption.
                this.buttonRemovePermanently.Content = "Re-enable Watcher";

                // Exit from the program so the user can see the result!
                Environment.Exit(0);
            }
            else if(buttonRemovePermanently.Content.ToString() == "Re-enable Watcher") {


                // Put the watcher item back into the Startup folder.
                string startup_folder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\Startup\\";

                if ((Directory.Exists(startup_folder)) ) {

                    // Create a short cut link
                    IWshRuntimeLibrary.WshShellClass wshShell = new IWshRuntimeLibrary.WshShellClass();
                    IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(startup_folder + "FenveRen Watcher.lnk");
                    // The shortcut paths come from the current directory, which is also the base
                    // for the relative Admin\ and Logs\ folders.
                    shortcut.TargetPath = Environment.CurrentDirectory + "\\FenveRenWatcher.exe";
                    shortcut.WorkingDirectory = Environment.CurrentDirectory + "\\";
                    shortcut.IconLocation = Environment.CurrentDirectory + "\\fenveren.ico";
                    shortcut.Save();
                }

                System.Windows.MessageBox.Show("FenveRen Watcher re-enabled. It will now run automatically on system startup. ",
                                "Enable FenveRenWatcher",
                                 MessageBoxButton.OK);

                ChangeWatcherState(WatcherState.FenveRenRunningFine);
                // This picks up the watching loop that StopAllTimers halted at the top of this
                // handler.
                m_timerMainWatch.Start();		// Restart main watch loop
                this.buttonRemovePermanently.Content = "Disable Permanently";
            }
            }
            catch (Exception ex) {
                Log("Difficulty removing permanently the watcher: " + ex.Message);
            }
        }

        private void OnStateChanged(object sender, EventArgs args)
        {
            // Minimizing hides the window, and IsVisibleChanged then shows the tray icon.
            // m_storedWindowState keeps the last non-minimized state so a tray click can restore
            // it.
            if (this.WindowState == System.Windows.WindowState.Minimized)
                this.Hide();
            else
                m_storedWindowState = this.WindowState;
        }


        private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs args)
        {
            CheckTrayIcon();
        }

        /// <summary>
        /// Single left click, restores the main gui window
        /// </summary>
        void m_notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
            // Reset Always on Top

            if (e.Button == System.Windows.Forms.MouseButtons.Left) {
                Show();
                // Show() is called before the window state is set back, because a hidden window is
                // not restored by WindowState alone.
                this.WindowState = m_storedWindowState;
                this.Topmost = true;
                this.Topmost = false;
            }
        }


        void CheckTrayIcon()
        {
            // The tray icon is shown only while the window is hidden.
            ShowTrayIcon(!this.IsVisible);
        }

        void ShowTrayIcon(bool show)
        {
            if (m_notifyIcon != null)
                m_notifyIcon.Visible = show;
        }


        /// <summary>
        /// These values are saved to disk by name through XmlSerializer, so renaming a member makes
        /// older state files fail to read, and they fall back to FenveRenRunningFine.
        /// </summary>
        public enum WatcherState {
            FenveRenRunningFine,
            RebootingComputerDidNotWorkSoGivingUpAndSleeping12Hours,
            JustRestartedFenveRenFirstTime ,
            JustRestartedFenveRenSecondTime,
            JustRebootedComputer,
            NothingLeftToDoExceptSleepUntilProblemFixedAndFenveRenIsRunningAgain,
            WatcherStartingUp,
            UserToldWatcherToSleep,
            WatcherDisabled
        }
    } // Class 
} // Namespace
